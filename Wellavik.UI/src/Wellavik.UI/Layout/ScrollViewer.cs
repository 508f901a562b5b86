using System;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Zeigt einen Ausschnitt seines <see cref="Content">Inhalts</see> und rollt ihn mit Leisten, Rad,
/// Tasten und Finger. Ein gewöhnlicher Inhalt wird in voller Größe gemessen und verschoben; ein
/// <see cref="IScrollInhalt"/> bekommt nur den Ausschnitt und rollt selbst: der Bereich liest seine
/// Ausdehnung und setzt seinen Versatz.
/// </summary>
/// <remarks>Jede Änderung von Versatz, Ausdehnung oder Ausschnitt meldet nach dem Anordnen <see cref="ScrollChanged"/>.</remarks>
[ContentProperty(nameof(Content))]
public class ScrollViewer : FrameworkElement
{
	/// <summary>Die Breite einer Bildlaufleiste.</summary>
	private const double Leistenbreite = 16;

	/// <summary>Der Weg eines Pfeiltasten-Schritts.</summary>
	private const double Zeilenschritt = 16;

	/// <summary>Der Weg einer Rastung des Rades.</summary>
	private const double Radschritt = 48;

	/// <summary>Versatz, Ausdehnung oder Ausschnitt haben sich geändert.</summary>
	public static readonly RoutedEvent<ScrollChangedEventArgs> ScrollChangedEvent =
		EventManager.Register<ScrollChangedEventArgs>(nameof(ScrollChanged), RoutingStrategy.Bubble, typeof(ScrollViewer));

	public static readonly WellavikProperty<ScrollBarVisibility> HorizontalScrollBarVisibilityProperty =
		WellavikProperty.Register<ScrollViewer, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility),
			new PropertyMetadata<ScrollBarVisibility>(ScrollBarVisibility.Disabled)
			{
				Validierung = static v => v <= ScrollBarVisibility.Visible,
				Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
			});

	public static readonly WellavikProperty<ScrollBarVisibility> VerticalScrollBarVisibilityProperty =
		WellavikProperty.Register<ScrollViewer, ScrollBarVisibility>(nameof(VerticalScrollBarVisibility),
			new PropertyMetadata<ScrollBarVisibility>(ScrollBarVisibility.Auto)
			{
				Validierung = static v => v <= ScrollBarVisibility.Visible,
				Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
			});

	private UIElement? _inhalt;
	private ScrollBar? _waagrecht;
	private ScrollBar? _senkrecht;
	private bool _zeigeWaagrecht;
	private bool _zeigeSenkrecht;
	private bool _stelltLeisten;
	private bool _angeordnet;

	/// <summary>Der Versatz eines gewöhnlichen Inhalts; ein <see cref="IScrollInhalt"/> hält ihn selbst.</summary>
	private Point _versatz;
	private Size _ausdehnung;

	private Point _gemeldetVersatz;
	private Size _gemeldetAusdehnung;
	private Size _gemeldetSicht;

	// Der Finger, der den Inhalt schiebt oder schieben könnte.
	private bool _fingerDa;
	private bool _schiebt;
	private uint _finger;
	private Point _fingerStart;
	private Point _versatzStart;

	static ScrollViewer()
	{
		EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(ScrollViewer), PointerWheelChangedEvent,
			static (s, e) => ((ScrollViewer)s).Rad(e), false);
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ScrollViewer), KeyDownEvent,
			static (s, e) => ((ScrollViewer)s).Taste(e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ScrollViewer), PointerPressedEvent,
			static (s, e) => ((ScrollViewer)s).Gedrueckt(e), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ScrollViewer), PointerMovedEvent,
			static (s, e) => ((ScrollViewer)s).Bewegt(e), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ScrollViewer), PointerReleasedEvent,
			static (s, e) => ((ScrollViewer)s).Losgelassen(e), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ScrollViewer), PointerCaptureLostEvent,
			static (s, e) => ((ScrollViewer)s).FangVerloren(e), true);
	}

	public ScrollViewer()
	{
		ClipToBounds = true;
	}

	/// <summary>Meldet jede Änderung von Versatz, Ausdehnung oder Ausschnitt.</summary>
	public event RoutedEventHandler<ScrollChangedEventArgs> ScrollChanged
	{
		add => AddHandler(ScrollChangedEvent, value);
		remove => RemoveHandler(ScrollChangedEvent, value);
	}

	/// <summary>Der gerollte Inhalt; er ist unmittelbares Kind des Bereichs.</summary>
	public UIElement? Content
	{
		get => _inhalt;
		set
		{
			PruefeZugriff();
			if (ReferenceEquals(value, _inhalt)) return;
			if (value is not null) InsertVisualChild(0, value);
			if (_inhalt is not null) RemoveVisualChild(_inhalt);
			_inhalt = value;
			_versatz = default;
			InvalidateMeasure();
		}
	}

	/// <summary>Die waagrechte Leiste; <see cref="ScrollBarVisibility.Disabled"/> (Vorgabe) hält den Inhalt in der Breite des Ausschnitts.</summary>
	public ScrollBarVisibility HorizontalScrollBarVisibility
	{
		get => GetValue(HorizontalScrollBarVisibilityProperty);
		set => SetValue(HorizontalScrollBarVisibilityProperty, value);
	}

	/// <summary>Die senkrechte Leiste; Vorgabe <see cref="ScrollBarVisibility.Auto"/>.</summary>
	public ScrollBarVisibility VerticalScrollBarVisibility
	{
		get => GetValue(VerticalScrollBarVisibilityProperty);
		set => SetValue(VerticalScrollBarVisibilityProperty, value);
	}

	/// <summary>Der Versatz des Ausschnitts im Inhalt.</summary>
	public Point Offset => _inhalt is IScrollInhalt rollt ? rollt.Offset : _versatz;

	/// <summary>Die Größe des ganzen Inhalts.</summary>
	public Size ExtentSize => _inhalt is IScrollInhalt rollt ? rollt.ExtentSize : _ausdehnung;

	/// <summary>Die Größe des sichtbaren Ausschnitts, ohne die Leisten.</summary>
	public Size ViewportSize { get; private set; }

	/// <summary>Der senkrechte Versatz.</summary>
	public double VerticalOffset => Offset.Y;

	/// <summary>Die Breite des Ausschnitts.</summary>
	public double ViewportWidth => ViewportSize.Width;

	/// <summary>Die Höhe des Ausschnitts.</summary>
	public double ViewportHeight => ViewportSize.Height;

	/// <summary>
	/// Rollt zu <paramref name="ziel"/>; <see cref="double.NaN"/> lässt eine Achse stehen. Der Versatz
	/// bleibt zwischen null und Ausdehnung minus Ausschnitt.
	/// </summary>
	public void ScrolleZu(Point ziel)
	{
		PruefeZugriff();
		if (_inhalt is IScrollInhalt rollt)
		{
			rollt.Offset = ziel;
			return;
		}
		// Vor dem ersten Anordnen ist die Ausdehnung unbekannt; das Anordnen begrenzt dann nach.
		Size ausdehnung = _angeordnet ? _ausdehnung : new Size(double.PositiveInfinity, double.PositiveInfinity);
		var neu = new Point(
			double.IsNaN(ziel.X) ? _versatz.X : Begrenze(ziel.X, ausdehnung.Width, ViewportSize.Width, HorizontalScrollBarVisibility),
			double.IsNaN(ziel.Y) ? _versatz.Y : Begrenze(ziel.Y, ausdehnung.Height, ViewportSize.Height, VerticalScrollBarVisibility));
		if (neu == _versatz) return;
		_versatz = neu;
		InvalidateArrange();
	}

	/// <summary>Rollt um <paramref name="dx"/> und <paramref name="dy"/>.</summary>
	public void ScrolleUm(double dx, double dy)
	{
		Point jetzt = Offset;
		ScrolleZu(new Point(jetzt.X + dx, jetzt.Y + dy));
	}

	/// <summary>Rollt senkrecht zu <paramref name="versatz"/>.</summary>
	public void ScrollToVerticalOffset(double versatz) => ScrolleZu(new Point(double.NaN, versatz));

	/// <summary>Rollt so wenig wie nötig, bis <paramref name="bereich"/> (in Koordinaten des Inhalts) im Ausschnitt liegt.</summary>
	public void ScrollIntoView(Rect bereich)
	{
		Point jetzt = Offset;
		// Ein selbst rollender Inhalt liegt im Ausschnitt: seine Koordinaten sind schon verschoben.
		if (_inhalt is IScrollInhalt)
			bereich = new Rect(bereich.X + jetzt.X, bereich.Y + jetzt.Y, bereich.Width, bereich.Height);
		Size sicht = ViewportSize;
		double x = jetzt.X;
		double y = jetzt.Y;
		if (bereich.Right > x + sicht.Width) x = bereich.Right - sicht.Width;
		if (bereich.Left < x) x = bereich.Left;
		if (bereich.Bottom > y + sicht.Height) y = bereich.Bottom - sicht.Height;
		if (bereich.Top < y) y = bereich.Top;
		ScrolleZu(new Point(x, y));
	}

	/// <summary>Ob der Bereich gerade mit dem Finger <paramref name="zeigerId"/> schiebt.</summary>
	public bool SchiebtFinger(uint zeigerId) => _schiebt && _finger == zeigerId;

	/// <summary>
	/// Ob der Bereich den Finger des Ereignisses schiebt, oder ihn jetzt fängt, weil er über die Schwelle
	/// in eine Richtung zieht, in der es zu rollen gibt.
	/// </summary>
	public bool SchiebtOderFaengtFinger(PointerEventArgs e)
	{
		ArgumentNullException.ThrowIfNull(e);
		return SchiebtFinger(e.ZeigerId) || (_fingerDa && !_schiebt && e.ZeigerId == _finger && Fange(e));
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new ScrollViewerAutomationPeer(this);

	private static double Begrenze(double wert, double ausdehnung, double sicht, ScrollBarVisibility leiste)
	{
		if (leiste == ScrollBarVisibility.Disabled || !double.IsFinite(wert))
			return 0;
		return Math.Max(0, Math.Min(wert, ausdehnung - sicht));
	}

	// ---- Messen und Anordnen ----

	protected override Size MeasureOverride(Size verfuegbar)
	{
		ScrollBarVisibility waagrecht = HorizontalScrollBarVisibility;
		ScrollBarVisibility senkrecht = VerticalScrollBarVisibility;
		bool zeigeW = waagrecht == ScrollBarVisibility.Visible;
		bool zeigeS = senkrecht == ScrollBarVisibility.Visible;
		Size ausdehnung = default;
		// Eine gezeigte Leiste nimmt Platz und kann die andere nötig machen: höchstens drei Läufe.
		for (int lauf = 0; lauf < 3; lauf++)
		{
			Size sicht = Ausschnitt(verfuegbar, zeigeW, zeigeS);
			ausdehnung = Miss(sicht, waagrecht, senkrecht);
			bool neuW = waagrecht == ScrollBarVisibility.Visible
				|| (waagrecht == ScrollBarVisibility.Auto && ausdehnung.Width > sicht.Width);
			bool neuS = senkrecht == ScrollBarVisibility.Visible
				|| (senkrecht == ScrollBarVisibility.Auto && ausdehnung.Height > sicht.Height);
			if (neuW == zeigeW && neuS == zeigeS) break;
			zeigeW = neuW;
			zeigeS = neuS;
		}
		_zeigeWaagrecht = zeigeW;
		_zeigeSenkrecht = zeigeS;
		Leiste(ref _waagrecht, Orientation.Horizontal, zeigeW)?.Measure(verfuegbar);
		Leiste(ref _senkrecht, Orientation.Vertical, zeigeS)?.Measure(verfuegbar);

		double leisteS = zeigeS ? Leistenbreite : 0;
		double leisteW = zeigeW ? Leistenbreite : 0;
		Size gewuenscht = _inhalt is IScrollInhalt ? _inhalt.DesiredSize : ausdehnung;
		return new Size(Math.Min(gewuenscht.Width + leisteS, verfuegbar.Width),
			Math.Min(gewuenscht.Height + leisteW, verfuegbar.Height));
	}

	/// <summary>Misst den Inhalt für den Ausschnitt <paramref name="sicht"/> und liefert seine Ausdehnung.</summary>
	private Size Miss(Size sicht, ScrollBarVisibility waagrecht, ScrollBarVisibility senkrecht)
	{
		if (_inhalt is null)
			return default;
		if (_inhalt is IScrollInhalt rollt)
		{
			_inhalt.Measure(sicht);
			return rollt.ExtentSize;
		}
		_inhalt.Measure(new Size(
			waagrecht == ScrollBarVisibility.Disabled ? sicht.Width : double.PositiveInfinity,
			senkrecht == ScrollBarVisibility.Disabled ? sicht.Height : double.PositiveInfinity));
		return _inhalt.DesiredSize;
	}

	private static Size Ausschnitt(Size groesse, bool zeigeW, bool zeigeS) => new(
		Math.Max(0, groesse.Width - (zeigeS ? Leistenbreite : 0)),
		Math.Max(0, groesse.Height - (zeigeW ? Leistenbreite : 0)));

	protected override Size ArrangeOverride(Size endgroesse)
	{
		Size sicht = Ausschnitt(endgroesse, _zeigeWaagrecht, _zeigeSenkrecht);
		ViewportSize = sicht;
		if (_inhalt is IScrollInhalt)
		{
			_inhalt.Arrange(new Rect(0, 0, sicht.Width, sicht.Height));
		}
		else if (_inhalt is not null)
		{
			_ausdehnung = _inhalt.DesiredSize;
			_versatz = new Point(
				Begrenze(_versatz.X, _ausdehnung.Width, sicht.Width, HorizontalScrollBarVisibility),
				Begrenze(_versatz.Y, _ausdehnung.Height, sicht.Height, VerticalScrollBarVisibility));
			double breite = HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled ? sicht.Width : Math.Max(_ausdehnung.Width, sicht.Width);
			double hoehe = VerticalScrollBarVisibility == ScrollBarVisibility.Disabled ? sicht.Height : Math.Max(_ausdehnung.Height, sicht.Height);
			_inhalt.Arrange(new Rect(-_versatz.X, -_versatz.Y, breite, hoehe));
		}
		_angeordnet = true;

		Point versatz = Offset;
		Size ausdehnung = ExtentSize;
		_stelltLeisten = true;
		try
		{
			if (_zeigeWaagrecht && _waagrecht is not null)
			{
				Stelle(_waagrecht, ausdehnung.Width, sicht.Width, versatz.X);
				_waagrecht.Arrange(new Rect(0, sicht.Height, sicht.Width, Leistenbreite));
			}
			if (_zeigeSenkrecht && _senkrecht is not null)
			{
				Stelle(_senkrecht, ausdehnung.Height, sicht.Height, versatz.Y);
				_senkrecht.Arrange(new Rect(sicht.Width, 0, Leistenbreite, sicht.Height));
			}
		}
		finally
		{
			_stelltLeisten = false;
		}

		// Verlangt ein selbst rollender Inhalt nach dem Anordnen andere Leisten, misst der Bereich neu.
		if (_inhalt is IScrollInhalt
			&& (Noetig(HorizontalScrollBarVisibility, ausdehnung.Width, sicht.Width, _zeigeWaagrecht)
				|| Noetig(VerticalScrollBarVisibility, ausdehnung.Height, sicht.Height, _zeigeSenkrecht)))
			InvalidateMeasure();

		Melde(versatz, ausdehnung, sicht);
		return endgroesse;
	}

	/// <summary>Ob eine Leiste mit <see cref="ScrollBarVisibility.Auto"/> jetzt anders stehen muss.</summary>
	private static bool Noetig(ScrollBarVisibility leiste, double ausdehnung, double sicht, bool gezeigt)
		=> leiste == ScrollBarVisibility.Auto && (ausdehnung > sicht) != gezeigt;

	private static void Stelle(ScrollBar leiste, double ausdehnung, double sicht, double versatz)
	{
		leiste.Maximum = Math.Max(0, ausdehnung - sicht);
		leiste.ViewportSize = sicht;
		leiste.LargeChange = sicht;
		leiste.SmallChange = Zeilenschritt;
		leiste.Value = versatz;
	}

	/// <summary>Die Leiste einer Richtung; beim ersten Zeigen wird sie angelegt, sonst bleibt sie weg.</summary>
	private ScrollBar? Leiste(ref ScrollBar? leiste, Orientation richtung, bool zeigen)
	{
		if (leiste is null)
		{
			if (!zeigen) return null;
			leiste = new ScrollBar { Orientation = richtung };
			leiste.ValueChanged += richtung == Orientation.Horizontal
				? (_, a) => { if (!_stelltLeisten) ScrolleZu(new Point(a.Neu, double.NaN)); }
				: (_, a) => { if (!_stelltLeisten) ScrolleZu(new Point(double.NaN, a.Neu)); };
			AddVisualChild(leiste);
		}
		leiste.Visibility = zeigen ? Visibility.Visible : Visibility.Collapsed;
		return zeigen ? leiste : null;
	}

	/// <summary>Meldet <see cref="ScrollChanged"/>, wenn sich seit der letzten Meldung etwas geändert hat.</summary>
	private void Melde(Point versatz, Size ausdehnung, Size sicht)
	{
		if (versatz == _gemeldetVersatz && ausdehnung == _gemeldetAusdehnung && sicht == _gemeldetSicht)
			return;
		var args = new ScrollChangedEventArgs();
		args.Setze(versatz, ausdehnung, sicht, _gemeldetVersatz, _gemeldetAusdehnung, _gemeldetSicht);
		_gemeldetVersatz = versatz;
		_gemeldetAusdehnung = ausdehnung;
		_gemeldetSicht = sicht;
		RaiseEvent(args);
	}

	// ---- Rad, Tasten und Finger ----

	private void Rad(PointerWheelEventArgs e)
	{
		if (e.Handled) return;
		double dx = -e.RadX * Radschritt;
		double dy = -e.RadY * Radschritt;
		// Mit Umschalt rollt das senkrechte Rad waagrecht.
		if ((e.Modifikatoren & ModifierKeys.Shift) != 0 && dx == 0)
			(dx, dy) = (dy, 0);
		e.Handled = Rolle(dx, dy);
	}

	private void Taste(KeyEventArgs e)
	{
		if (e.Handled) return;
		Size sicht = ViewportSize;
		e.Handled = e.Key switch
		{
			Key.Up => Rolle(0, -Zeilenschritt),
			Key.Down => Rolle(0, Zeilenschritt),
			Key.Left => Rolle(-Zeilenschritt, 0),
			Key.Right => Rolle(Zeilenschritt, 0),
			Key.PageUp => Rolle(0, -sicht.Height),
			Key.PageDown => Rolle(0, sicht.Height),
			Key.Home => Rolle(0, -Offset.Y),
			Key.End => Rolle(0, ExtentSize.Height - Offset.Y),
			_ => false,
		};
	}

	/// <summary>Rollt um den Weg und sagt, ob sich der Versatz bewegt hat.</summary>
	private bool Rolle(double dx, double dy)
	{
		if (dx == 0 && dy == 0) return false;
		Point vorher = Offset;
		ScrolleUm(dx, dy);
		return Offset != vorher;
	}

	private void Gedrueckt(PointerEventArgs e)
	{
		if (e.ZeigerArt != ZeigerArt.Touch || _schiebt) return;
		_fingerDa = true;
		_schiebt = false;
		_finger = e.ZeigerId;
		_fingerStart = e.Position;
		_versatzStart = Offset;
	}

	private void Bewegt(PointerEventArgs e)
	{
		if (!_fingerDa || e.ZeigerId != _finger) return;
		if (!_schiebt && !Fange(e)) return;
		Point weg = Gesten.WegIn(new Point(e.Position.X - _fingerStart.X, e.Position.Y - _fingerStart.Y), this);
		ScrolleZu(new Point(_versatzStart.X - weg.X, _versatzStart.Y - weg.Y));
		e.Handled = true;
	}

	/// <summary>Fängt den Finger, wenn er über die Schwelle in eine Richtung zieht, in der es zu rollen gibt.</summary>
	private bool Fange(PointerEventArgs e)
	{
		Point weg = Gesten.WegIn(new Point(e.Position.X - _fingerStart.X, e.Position.Y - _fingerStart.Y), this);
		bool waagrecht = Math.Abs(weg.X) > Gesten.Schwelle && ExtentSize.Width > ViewportSize.Width;
		bool senkrecht = Math.Abs(weg.Y) > Gesten.Schwelle && ExtentSize.Height > ViewportSize.Height;
		if (!waagrecht && !senkrecht) return false;
		if (!CapturePointer(_finger)) return false;
		_schiebt = true;
		// Ab hier folgt der Inhalt dem Finger ohne Sprung um die Schwelle.
		_fingerStart = e.Position;
		_versatzStart = Offset;
		return true;
	}

	private void Losgelassen(PointerEventArgs e)
	{
		if (!_fingerDa || e.ZeigerId != _finger) return;
		bool schob = _schiebt;
		_fingerDa = false;
		_schiebt = false;
		if (schob)
		{
			ReleasePointerCapture(e.ZeigerId);
			e.Handled = true;
		}
	}

	private void FangVerloren(PointerEventArgs e)
	{
		if (_fingerDa && e.ZeigerId == _finger)
		{
			_fingerDa = false;
			_schiebt = false;
		}
	}
}

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Innenfenster in einem <see cref="MdiClient"/> mit Titelleiste, Inhalt und
/// Knöpfen aus der Vorlage. Verschoben wird es über die Titelleiste, vergrößert
/// über den Rand, aktiviert per Klick.
/// </summary>
[DefaultEvent(nameof(Activated))]
public class MdiChildWindow : ContentControl
{
	/// <summary>Titeltext in der Titelleiste.</summary>
	public static readonly WellavikProperty<string> TitleProperty = WellavikProperty.Register<MdiChildWindow, string>(
		nameof(Title), new PropertyMetadata<string>("")
		{
			Geaendert = (o, _, _) =>
			{
				((MdiChildWindow)o).TitelGeaendert();
			}
		});

	/// <summary>Normal, minimiert oder maximiert.</summary>
	public static readonly WellavikProperty<WindowState> WindowStateProperty = WellavikProperty.Register<MdiChildWindow, WindowState>(
		nameof(WindowState), new PropertyMetadata<WindowState>(WindowState.Normal)
		{
			Validierung = z => (byte)z <= (byte)WindowState.Maximized,
			Geaendert = (o, _, _) =>
			{
				((MdiChildWindow)o).ZustandGeaendert();
			}
		});

	/// <summary>
	/// Linke Kante im <see cref="MdiClient"/>, oder <c>NaN</c>, wenn nicht gesetzt.
	/// </summary>
	public static readonly WellavikProperty<double> LeftProperty = Lage(nameof(Left));

	/// <summary>Obere Kante im <see cref="MdiClient"/>, oder <c>NaN</c>.</summary>
	public static readonly WellavikProperty<double> TopProperty = Lage(nameof(Top));

	/// <summary>Das aktive Kind liegt obenauf und bekommt eine hervorgehobene Titelleiste.</summary>
	public static readonly WellavikProperty<bool> IsActiveProperty = WellavikProperty.Register<MdiChildWindow, bool>(
		nameof(IsActive), new PropertyMetadata<bool>(false)
		{
			Geaendert = (o, _, _) => ((MdiChildWindow)o).Aktualisiere()
		});

	/// <summary>Ob der Minimieren-Knopf da ist.</summary>
	public static readonly WellavikProperty<bool> MinimizeBoxProperty = Knopf(nameof(MinimizeBox));

	/// <summary>Ob der Maximieren-Knopf da ist.</summary>
	public static readonly WellavikProperty<bool> MaximizeBoxProperty = Knopf(nameof(MaximizeBox));

	/// <summary>Ob die Knöpfe überhaupt da sind.</summary>
	public static readonly WellavikProperty<bool> ControlBoxProperty = Knopf(nameof(ControlBox));

	/// <summary>Standardbreite, wenn keine Breite gesetzt ist.</summary>
	public const double StandardBreite = 320;
	/// <summary>Standardhöhe, wenn keine Höhe gesetzt ist.</summary>
	public const double StandardHoehe = 220;
	/// <summary>Untergrenze der Breite beim Vergrößern.</summary>
	public const double MinBreite = 120;
	/// <summary>Untergrenze der Höhe beim Vergrößern.</summary>
	public const double MinHoehe = 60;
	/// <summary>Wie viel vom Rand der Zeiger sein muss, damit er sich verwandelt.</summary>
	public const double RandGriff = 6;
	/// <summary>Höhe der Titelleiste in der Standardvorlage.</summary>
	public const double Titelhoehe = 28;

	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<MdiChildWindow>((_, k) =>
	{
		var zu = TitelKnopf("PART_Schliessen", Symbole.Schliessen, k);
		var gross = TitelKnopf("PART_Maximieren", Symbole.Maximieren, k);
		var klein = TitelKnopf("PART_Minimieren", Symbole.Minus, k);
		// The buttons are docked right ahead of the title, so the title gets the remaining width.
		foreach (var knopf in new Button[] { zu, gross, klein })
		{
			DockPanel.SetDock(knopf, Dock.Right);
		}

		var titel = k.Teil("PART_Titel", new TextBlock
		{
			VerticalAlignment = Wellavik.UI.VerticalAlignment.Center,
			Margin = new Thickness(8, 0, 0, 0),
			TextTrimming = TextTrimming.CharacterEllipsis
		});
		var titelleiste = k.Teil("PART_Titelleiste", new Border
		{
			Height = Titelhoehe,
			Child = new DockPanel { Children = { zu, gross, klein, titel } }
		});
		// IsActiveProperty is listed as a dependency so the colour is re-evaluated whenever
		// activation changes.
		k.Binde(titelleiste, Border.BackgroundProperty,
			c => c.FindResource<Brush>(((MdiChildWindow)c).IsActive ? ThemeFarben.AndockTitelAktiv : ThemeFarben.AndockTitel),
			null, IsActiveProperty);
		k.Binde(titelleiste, TextElement.ForegroundProperty,
			c => c.FindResource<Brush>(((MdiChildWindow)c).IsActive ? ThemeFarben.AndockTitelAktivText : ThemeFarben.Text),
			null, IsActiveProperty);
		DockPanel.SetDock(titelleiste, Dock.Top);

		var inhalt = k.Teil("PART_Inhalt", new ContentPresenter());
		k.Binde(inhalt, ContentPresenter.ContentProperty, ContentControl.ContentProperty);

		var rahmen = new Border
		{
			BorderThickness = new Thickness(1),
			Child = new DockPanel { Children = { titelleiste, inhalt } }
		};
		k.Binde(rahmen, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Flaeche));
		k.Binde(rahmen, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.RandStark));
		return rahmen;
	});

	static MdiChildWindow()
	{
		// Activation uses the preview pass with handled events included, so a click on any child
		// still brings the window forward. The move handler also sees handled events, so the
		// cursor keeps updating over children.
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiChildWindow), UIElement.PreviewPointerPressedEvent,
			(s, _) => ((MdiChildWindow)s).Activate(), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiChildWindow), UIElement.PointerPressedEvent,
			(s, e) => ((MdiChildWindow)s).Gedrueckt(e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiChildWindow), UIElement.PointerMovedEvent,
			(s, e) => ((MdiChildWindow)s).Bewegt(e), true);
	}

	private Border? _titelleiste;
	private TextBlock? _titel;
	private ContentPresenter? _inhalt;
	private Button? _zu;
	private Button? _gross;
	private Button? _klein;
	private Point _letzteLage;
	private long _letzterDruck = long.MinValue;
	private bool _imReiter;

	/// <summary>Erstellt ein Fenster ohne Kind und ohne Vorlage.</summary>
	public MdiChildWindow()
	{
		Automation.Rolle = AutomationRolle.Fenster;
		// The window itself takes no focus; the title buttons are unfocusable too.
		Focusable = false;
	}

	/// <summary>Der Titeltext in der Titelleiste.</summary>
	public string Title
	{
		get => GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	/// <summary>Normal, minimiert oder maximiert.</summary>
	public WindowState WindowState
	{
		get => GetValue(WindowStateProperty);
		set => SetValue(WindowStateProperty, value);
	}

	/// <summary>
	/// Linke Kante im <see cref="MdiClient"/>, oder <c>NaN</c>, wenn nicht gesetzt.
	/// </summary>
	public double Left
	{
		get => GetValue(LeftProperty);
		set => SetValue(LeftProperty, value);
	}

	/// <summary>Obere Kante im <see cref="MdiClient"/>, oder <c>NaN</c>.</summary>
	public double Top
	{
		get => GetValue(TopProperty);
		set => SetValue(TopProperty, value);
	}

	/// <summary>Das aktive Kind liegt obenauf und bekommt eine hervorgehobene Titelleiste.</summary>
	public bool IsActive
	{
		get => GetValue(IsActiveProperty);
		internal set => SetValue(IsActiveProperty, value);
	}

	/// <summary>Ob der Minimieren-Knopf da ist.</summary>
	public bool MinimizeBox
	{
		get => GetValue(MinimizeBoxProperty);
		set => SetValue(MinimizeBoxProperty, value);
	}

	/// <summary>Ob der Maximieren-Knopf da ist.</summary>
	public bool MaximizeBox
	{
		get => GetValue(MaximizeBoxProperty);
		set => SetValue(MaximizeBoxProperty, value);
	}

	/// <summary>Ob die Knöpfe überhaupt da sind.</summary>
	public bool ControlBox
	{
		get => GetValue(ControlBoxProperty);
		set => SetValue(ControlBoxProperty, value);
	}

	/// <summary>Der <see cref="MdiClient"/>, in dem es liegt; <c>null</c> außerhalb.</summary>
	public MdiClient? MdiParent { get; internal set; }

	/// <summary>
	/// Lage und Größe des Fensters im Normalzustand; fehlende Werte werden durch 0
	/// bzw. die Standardgröße ersetzt.
	/// </summary>
	public Rect RestoreBounds =>
		new(double.IsNaN(Left) ? 0 : Left, double.IsNaN(Top) ? 0 : Top,
			double.IsNaN(Width) ? StandardBreite : Width,
			double.IsNaN(Height) ? StandardHoehe : Height);

	/// <summary>Die Titelleiste; schon nach dem Vorlagenauslauf, sonst eine Ausnahme.</summary>
	public FrameworkElement TitleBar =>
		_titelleiste ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

	/// <summary>Der Schließen-Knopf; schon nach dem Vorlagenauslauf, sonst eine Ausnahme.</summary>
	public Button CloseButton =>
		_zu ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

	/// <summary>Der Maximieren-Knopf; schon nach dem Vorlagenauslauf, sonst eine Ausnahme.</summary>
	public Button MaximizeButton =>
		_gross ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

	/// <summary>Der Minimieren-Knopf; schon nach dem Vorlagenauslauf, sonst eine Ausnahme.</summary>
	public Button MinimizeButton =>
		_klein ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

	/// <summary>Das Fenster liegt obenauf.</summary>
	public event EventHandler? Activated;

	/// <summary>Das Fenster liegt nicht mehr obenauf.</summary>
	public event EventHandler? Deactivate;

	/// <summary>Ehe das Fenster schließt; abbrechen über <c>e.Cancel</c>.</summary>
	public event EventHandler<CancelEventArgs>? Closing;

	/// <summary>Das Fenster wurde aus seinem <see cref="MdiClient"/> genommen.</summary>
	public event EventHandler? Closed;

	/// <inheritdoc/>
	protected override ControlTemplate StandardVorlage => Standard;

	/// <summary>
	/// Bringt das Fenster im <see cref="MdiClient"/> nach vorn und macht es aktiv;
	/// ohne Vater passiert nichts und kein Ereignis.
	/// </summary>
	public void Activate()
	{
		MdiParent?.ActivateMdiChild(this);
	}

	/// <summary>
	/// Schließt das Fenster: <see cref="Closing"/> kann das abbrechen, danach ist es
	/// aus dem <see cref="MdiClient.MdiChildren"/> und <see cref="Closed"/> läuft.
	/// Der Rückgabewert sagt, ob es weg ist.
	/// </summary>
	public bool Close()
	{
		CancelEventArgs arg = new();
		Closing?.Invoke(this, arg);
		if (arg.Cancel)
		{
			return false;
		}
		// Closed fires after removal, so handlers no longer find the window among MdiChildren.
		// Without a parent it still fires and returns true.
		MdiParent?.MdiChildren.Remove(this);
		Closed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// Meldet aktiv/inaktiv an das Fenster und löst dann <see cref="Activated"/>
	/// oder <see cref="Deactivate"/> aus; nur bei Änderung, und immer <em>nach</em>
	/// <see cref="IsActive"/>, damit die Handler schon den neuen Zustand vorfinden.
	/// Nur der <see cref="MdiClient"/> ruft das.
	/// </summary>
	internal void MeldeAktiv(bool aktiv)
	{
		if (IsActive == aktiv)
		{
			return;
		}
		IsActive = aktiv;
		(aktiv ? Activated : Deactivate)?.Invoke(this, EventArgs.Empty);
	}

	/// <inheritdoc/>
	protected override bool HitTestCore(Point lokal)
	{
		// Das Kind sticht über die Größe hinaus und darf keinen Treffer für das
		// Innenfenster darunter abfangen.
		return lokal.X >= 0 && lokal.Y >= 0
			&& lokal.X <= Bounds.Width && lokal.Y <= Bounds.Height;
	}

	/// <inheritdoc/>
	protected override void OnApplyTemplate()
	{
		_titelleiste = GetTemplateChild<Border>("PART_Titelleiste");
		_titel = GetTemplateChild<TextBlock>("PART_Titel");
		_inhalt = GetTemplateChild<ContentPresenter>("PART_Inhalt");
		// Handlers are removed from the previous buttons before the parts are looked up again. A
		// second template pass then neither doubles the handlers nor keeps old buttons wired.
		if (_zu != null)
		{
			_zu.Click -= SchliessenGeklickt;
		}
		_zu = GetTemplateChild<Button>("PART_Schliessen");
		if (_zu != null)
		{
			_zu.Click += SchliessenGeklickt;
		}
		if (_gross != null)
		{
			_gross.Click -= MaximierenGeklickt;
		}
		_gross = GetTemplateChild<Button>("PART_Maximieren");
		if (_gross != null)
		{
			_gross.Click += MaximierenGeklickt;
		}
		if (_klein != null)
		{
			_klein.Click -= MinimierenGeklickt;
		}
		_klein = GetTemplateChild<Button>("PART_Minimieren");
		if (_klein != null)
		{
			_klein.Click += MinimierenGeklickt;
		}
		Aktualisiere();
	}

	private void SchliessenGeklickt(object? sender, RoutedEventArgs e) => Close();

	private void MaximierenGeklickt(object? sender, RoutedEventArgs e)
		=> WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

	private void MinimierenGeklickt(object? sender, RoutedEventArgs e)
		=> WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState.Minimized;

	/// <summary>
	/// Wird vom <see cref="MdiClient"/> gesetzt: im Reiter verschwindet die
	/// Titelleiste, und der Inhalt bleibt auch minimiert sichtbar.
	/// </summary>
	internal bool ImReiter
	{
		get => _imReiter;
		set
		{
			// Aktualisiere runs only on an actual change.
			if (_imReiter == value)
			{
				return;
			}
			_imReiter = value;
			Aktualisiere();
		}
	}

	private void TitelGeaendert()
	{
		Aktualisiere();
		// The parent is told after the window has updated its own title text.
		MdiParent?.TitelGeaendert();
	}

	private void ZustandGeaendert()
	{
		Aktualisiere();
		MdiParent?.KindZustandGeaendert(this);
	}

	private void Aktualisiere()
	{
		// The automation name follows the title even before a template is applied.
		Automation.Name = Title;
		if (_titel != null)
		{
			_titel.Text = Title;
		}
		// Im Reiter ist das Fenster nur sein Inhalt: keine Titelleiste.
		if (_titelleiste != null)
		{
			_titelleiste.Visibility = ImReiter ? Visibility.Collapsed : Visibility.Visible;
		}
		if (_inhalt != null)
		{
			// A minimized window shows only its title bar, except in a tab, where the content
			// stays visible.
			_inhalt.Visibility = WindowState == WindowState.Minimized && !ImReiter
				? Visibility.Collapsed : Visibility.Visible;
		}
		if (_zu != null)
		{
			_zu.Visibility = ControlBox ? Visibility.Visible : Visibility.Collapsed;
			_zu.Automation.Name = Standardtexte.Text(Standardtext.Schliessen);
		}
		if (_gross != null)
		{
			_gross.Visibility = ControlBox && MaximizeBox ? Visibility.Visible : Visibility.Collapsed;
			((PathIcon)_gross.Content).Data = WindowState == WindowState.Maximized ? Symbole.Wiederherstellen : Symbole.Maximieren;
			_gross.Automation.Name = Standardtexte.Text(WindowState == WindowState.Maximized ? Standardtext.Wiederherstellen : Standardtext.Maximieren);
		}
		if (_klein != null)
		{
			_klein.Visibility = ControlBox && MinimizeBox ? Visibility.Visible : Visibility.Collapsed;
			((PathIcon)_klein.Content).Data = WindowState == WindowState.Minimized ? Symbole.Wiederherstellen : Symbole.Minus;
			_klein.Automation.Name = Standardtexte.Text(WindowState == WindowState.Minimized ? Standardtext.Wiederherstellen : Standardtext.Minimieren);
		}
	}

	// Der Rand holt sich den Zug, die Titelleiste den Doppelklick.
	private void Gedrueckt(PointerEventArgs e)
	{
		// Only a fresh left press that no child has handled counts, for example not a press
		// handled by a title button. Without a parent there is no drag.
		if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || MdiParent is not MdiClient mdi)
		{
			return;
		}
		// Edges are tested before the title bar because the top RandGriff strip lies inside the
		// title bar. A press there resizes rather than moves. Edges are ignored unless the state
		// is Normal.
		Kanten k = WindowState == WindowState.Normal
			? KantenBei(e.PositionIn(this)) : Kanten.Keine;
		if (k != Kanten.Keine)
		{
			e.Handled = true;
			mdi.BeginneZug(this, k, e);
		}
		else if (_titelleiste != null && Innerhalb(e.Source, _titelleiste))
		{
			e.Handled = true;
			Point p = e.Position;
			// The press counts as the second half of a double-click only if it comes 0 to 500
			// units of e.Zeit after the last press and lies within 4 of it on each axis. With the
			// long.MinValue start value, the subtraction wraps to a negative number for any
			// non-negative time in unchecked arithmetic, so the first press never qualifies.
			if (e.Zeit - _letzterDruck is >= 0 and <= 500
				&& Math.Abs(p.X - _letzteLage.X) <= 4
				&& Math.Abs(p.Y - _letzteLage.Y) <= 4)
			{
				// Resetting the last press means a third quick click starts a new pair instead of
				// toggling the state again.
				_letzterDruck = long.MinValue;
				// A double-click maximizes only from Normal with MaximizeBox set. From Maximized
				// or Minimized it restores. In Normal without MaximizeBox it stays Normal.
				WindowState = WindowState == WindowState.Normal && MaximizeBox
					? WindowState.Maximized : WindowState.Normal;
				return;
			}
			_letzterDruck = e.Zeit;
			_letzteLage = p;
			// Only a normal window can be dragged. A maximized or minimized one just records the
			// press for a possible double-click.
			if (WindowState == WindowState.Normal)
			{
				mdi.BeginneZug(this, Kanten.Keine, e);
			}
		}
	}

	private void Bewegt(PointerEventArgs e)
	{
		Kanten k = WindowState == WindowState.Normal ? KantenBei(e.PositionIn(this)) : Kanten.Keine;
		Cursor = k switch
		{
			Kanten.Links or Kanten.Rechts => Cursors.SizeWE,
			Kanten.Oben or Kanten.Unten => Cursors.SizeNS,
			(Kanten.Links | Kanten.Oben) or (Kanten.Rechts | Kanten.Unten) => Cursors.SizeNWSE,
			(Kanten.Oben | Kanten.Rechts) or (Kanten.Links | Kanten.Unten) => Cursors.SizeNESW,
			_ => null
		};
	}

	private Kanten KantenBei(Point p)
	{
		double w = Bounds.Width, h = Bounds.Height;
		// Points outside the window bounds give no edge, so moves reported from beyond the window
		// reset the cursor.
		if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h)
		{
			return Kanten.Keine;
		}
		Kanten kanten = Kanten.Keine;
		// The else-if lets at most one horizontal and one vertical edge be set, so a corner is
		// always a pair and never left and right together. On a window 12 or narrower, left wins.
		// Example: width 320 and X 316 gives Rechts, since 316 >= 314.
		if (p.X <= RandGriff)
		{
			kanten |= Kanten.Links;
		}
		else if (p.X >= w - RandGriff)
		{
			kanten |= Kanten.Rechts;
		}
		if (p.Y <= RandGriff)
		{
			kanten |= Kanten.Oben;
		}
		else if (p.Y >= h - RandGriff)
		{
			kanten |= Kanten.Unten;
		}
		return kanten;
	}

	/// <summary>
	/// Rechnet einen Zug in das entstehende Rechteck um. <see cref="Kanten.Keine"/>
	/// ist das Verschieben über die Titelleiste; die obere Kante bleibt nie unter 0,
	/// Breite und Höhe nie unter <see cref="MinBreite"/> und <see cref="MinHoehe"/>.
	/// </summary>
	internal static Rect Gezogen(Rect start, Kanten kanten, double dx, double dy)
	{
		if (kanten == Kanten.Keine)
		{
			// A move keeps its size. X is free, but Y never goes below 0, so the title bar stays
			// reachable.
			return start with { X = start.X + dx, Y = Math.Max(0, start.Y + dy) };
		}
		double l = start.Left, o = start.Top, r = start.Right, u = start.Bottom;
		if ((kanten & Kanten.Links) != 0)
		{
			// The left edge stops MinBreite short of the fixed right edge. Example: Left 100,
			// Right 420, dx 250 gives min(350, 300) = 300, leaving width 120.
			l = Math.Min(start.Left + dx, r - MinBreite);
		}
		if ((kanten & Kanten.Rechts) != 0)
		{
			// This uses l, which a left drag could have moved, but KantenBei never sets Links and
			// Rechts together.
			r = Math.Max(start.Right + dx, l + MinBreite);
		}
		if ((kanten & Kanten.Oben) != 0)
		{
			// The top edge is clamped twice: it stays at or below 0 of the client and at least
			// MinHoehe above the bottom.
			o = Math.Max(0, Math.Min(start.Top + dy, u - MinHoehe));
		}
		if ((kanten & Kanten.Unten) != 0)
		{
			u = Math.Max(start.Bottom + dy, o + MinHoehe);
		}
		return new Rect(l, o, r - l, u - o);
	}

	[Flags]
	internal enum Kanten : byte
	{
		Keine = 0,
		Links = 1,
		Oben = 2,
		Rechts = 4,
		Unten = 8
	}

	private static bool Innerhalb(object? quelle, Visual element)
	{
		// Walks up from the event source. A source that is not a Visual never counts as inside.
		for (Visual? v = quelle as Visual; v != null; v = v.VisualParent)
		{
			if (ReferenceEquals(v, element))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// NaN means "not set" and is allowed; infinities are rejected. Any change makes the parent
	/// arrange again.
	/// </summary>
	private static WellavikProperty<double> Lage(string name) => WellavikProperty.Register<MdiChildWindow, double>(
		name, new PropertyMetadata<double>(double.NaN)
		{
			Validierung = w => double.IsNaN(w) || double.IsFinite(w),
			Geaendert = (o, _, _) => ((MdiChildWindow)o).MdiParent?.InvalidateArrange()
		});

	/// <summary>
	/// All title buttons default to shown.
	/// </summary>
	private static WellavikProperty<bool> Knopf(string name) => WellavikProperty.Register<MdiChildWindow, bool>(
		name, new PropertyMetadata<bool>(true)
		{
			Geaendert = (o, _, _) => ((MdiChildWindow)o).Aktualisiere()
		});

	private static Button TitelKnopf(string teil, PathGeometry symbol, VorlagenKontext k) => k.Teil(teil, new Button
	{
		Content = new PathIcon { Data = symbol, Width = 10, Height = 10 },
		Padding = new Thickness(8, 4, 8, 4),
		Focusable = false
	});
}

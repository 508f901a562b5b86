/*
 * Draws a row of dots, one per item, fills the dot at Position with the selected colour, and lets
 * arrow keys and left clicks move Position. Count can be set directly, or counted from
 * ItemsSource, or mirrored from a Selector linked with Verbinde. When Count comes from
 * ItemsSource, the source is recounted on each change notification. When a Selector is linked, its
 * selection follows Position both ways. When Count exceeds MaximumVisible, only a window of dots
 * starting at ErsterSichtbarer is drawn, kept near Position. Measuring, hit-testing, PunktBei and
 * OnRender share one geometry: slots of IndicatorSize plus Zwischenraum, centred in the arranged
 * width.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Medien = Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Zeigt, wie viele Punkte es gibt und welcher der aktuelle ist.</summary>
public sealed class IndicatorView : Control
{
	/// <summary>Abhängige Eigenschaft für <see cref="Count"/>.</summary>
	public static readonly WellavikProperty<int> CountProperty = WellavikProperty.Register<IndicatorView, int>("Count", new PropertyMetadata<int>(0) { Validierung = n => n >= 0, Geaendert = (o, _, _) => ((IndicatorView)o).Neu() });

	/// <summary>Abhängige Eigenschaft für <see cref="Position"/>.</summary>
	public static readonly WellavikProperty<int> PositionProperty = WellavikProperty.Register<IndicatorView, int>("Position", new PropertyMetadata<int>(0) { Begrenzung = (o, p) => Math.Clamp(p, 0, Math.Max(((IndicatorView)o).Count - 1, 0)), Geaendert = (o, _, neu) => ((IndicatorView)o).Gewaehlt(neu) });

	/// <summary>Abhängige Eigenschaft für <see cref="IndicatorColor"/>.</summary>
	public static readonly WellavikProperty<Medien.Brush?> IndicatorColorProperty = Farbe("IndicatorColor");

	/// <summary>Abhängige Eigenschaft für <see cref="SelectedIndicatorColor"/>.</summary>
	public static readonly WellavikProperty<Medien.Brush?> SelectedIndicatorColorProperty = Farbe("SelectedIndicatorColor");

	/// <summary>Abhängige Eigenschaft für <see cref="IndicatorSize"/>.</summary>
	public static readonly WellavikProperty<double> IndicatorSizeProperty = WellavikProperty.Register<IndicatorView, double>("IndicatorSize", new PropertyMetadata<double>(6) { Validierung = g => double.IsFinite(g) && g > 0 && g <= 1000, Geaendert = (o, _, _) => ((IndicatorView)o).InvalidateMeasure() });

	/// <summary>Abhängige Eigenschaft für <see cref="IndicatorsShape"/>.</summary>
	public static readonly WellavikProperty<IndicatorShape> IndicatorsShapeProperty = WellavikProperty.Register<IndicatorView, IndicatorShape>("IndicatorsShape", new PropertyMetadata<IndicatorShape>(IndicatorShape.Circle) { Validierung = f => f is IndicatorShape.Circle or IndicatorShape.Square, Geaendert = (o, _, _) => ((IndicatorView)o).InvalidateVisual() });

	/// <summary>Abhängige Eigenschaft für <see cref="MaximumVisible"/>.</summary>
	public static readonly WellavikProperty<int> MaximumVisibleProperty = WellavikProperty.Register<IndicatorView, int>("MaximumVisible", new PropertyMetadata<int>(int.MaxValue) { Validierung = n => n >= 0, Geaendert = (o, _, _) => ((IndicatorView)o).InvalidateMeasure() });

	/// <summary>Abhängige Eigenschaft für <see cref="HideSingle"/>.</summary>
	public static readonly WellavikProperty<bool> HideSingleProperty = WellavikProperty.Register<IndicatorView, bool>("HideSingle", new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((IndicatorView)o).InvalidateMeasure() });

	/// <summary>Abhängige Eigenschaft für <see cref="ItemsSource"/>.</summary>
	public static readonly WellavikProperty<IEnumerable?> ItemsSourceProperty = WellavikProperty.Register<IndicatorView, IEnumerable?>("ItemsSource", new PropertyMetadata<IEnumerable?>(null) { Geaendert = (o, alt, neu) => ((IndicatorView)o).QuelleGewechselt(alt, neu) });

	/// <summary>Zwischenraum zwischen zwei Punkten, zum Punktmaß hinzu.</summary>
	public const double Zwischenraum = 6;

	/// <summary>Erstellt einen IndicatorView.</summary>
	public IndicatorView()
	{
		// The control is announced to automation with the slider role and is horizontally centred
		// by default.
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Schieberegler;
		HorizontalAlignment = HorizontalAlignment.Center;
	}

	static IndicatorView()
	{
		// The control is focusable by default so that it can receive the KeyDown events handled
		// below.
		FocusableProperty.OverrideMetadata(typeof(IndicatorView), true);
		// Left and Right move Position by one after Schreibrichtung.Waagrecht maps the key, and
		// any modifier or an already handled event is ignored. There is no wrap-around: at the
		// first or last dot the key is left unhandled, so it can go on to other handlers.
		Ereignisse.EventManager.RegisterClassHandler<KeyEventArgs>(typeof(IndicatorView), KeyDownEvent, (s, e) =>
		{
			IndicatorView ansicht = (IndicatorView)s;
			if (e.Handled || e.Modifikatoren != ModifierKeys.None)
				return;
			// Keys other than Left and Right map to −1, which the range check below rejects,
			// together with moves past either end.
			int ziel = Schreibrichtung.Waagrecht(ansicht, e.Key) switch { Key.Left => ansicht.Position - 1, Key.Right => ansicht.Position + 1, _ => -1 };
			if (ziel is < 0 || ziel >= ansicht.Count)
				return;
			ansicht.Position = ziel;
			e.Handled = true;
		});
		// A left press selects the dot under the pointer, and presses in the margins beside the
		// row are left unhandled.
		Ereignisse.EventManager.RegisterClassHandler<PointerEventArgs>(typeof(IndicatorView), PointerPressedEvent, (s, e) =>
		{
			IndicatorView ansicht = (IndicatorView)s;
			if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
				return;
			int ziel = ansicht.PunktBei(e.PositionIn(ansicht).X);
			if (ziel < 0)
				return;
			ansicht.Position = ziel;
			e.Handled = true;
		});
	}

	/// <summary>Anzahl der Punkte.</summary>
	public int Count { get => GetValue(CountProperty); set => SetValue(CountProperty, value); }

	/// <summary>Nummer des Punktes, der voll dargestellt wird.</summary>
	public int Position { get => GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

	/// <summary>Farbe der nicht gewählten Punkte; bei NULL die halbtransparente Variante der Farbe des gewählten Punktes.</summary>
	public Medien.Brush? IndicatorColor { get => GetValue(IndicatorColorProperty); set => SetValue(IndicatorColorProperty, value); }

	/// <summary>Farbe des gewählten Punktes; bei NULL der <see cref="FrameworkElement.Foreground"/>.</summary>
	public Medien.Brush? SelectedIndicatorColor { get => GetValue(SelectedIndicatorColorProperty); set => SetValue(SelectedIndicatorColorProperty, value); }

	/// <summary>Durchmesser eines Punktes in DIP.</summary>
	public double IndicatorSize { get => GetValue(IndicatorSizeProperty); set => SetValue(IndicatorSizeProperty, value); }

	/// <summary>Form der Punkte.</summary>
	public IndicatorShape IndicatorsShape { get => GetValue(IndicatorsShapeProperty); set => SetValue(IndicatorsShapeProperty, value); }

	/// <summary>Größte Anzahl der gleichzeitig gezeichneten Punkte; mehr werden um den gewählten zusammengeschoben.</summary>
	public int MaximumVisible { get => GetValue(MaximumVisibleProperty); set => SetValue(MaximumVisibleProperty, value); }

	/// <summary>Verbirgt die Leiste bei nur einem Punkt.</summary>
	public bool HideSingle { get => GetValue(HideSingleProperty); set => SetValue(HideSingleProperty, value); }

	/// <summary>Quelle, deren Anzahl Elemente als <see cref="Count"/> gilt.</summary>
	public IEnumerable? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

	/// <summary>Index des ersten dargestellten Punktes.</summary>
	public int ErsterSichtbarer
	{
		get
		{
			int anzahl = Count, sichtbar = Sichtbar;
			// The window of sichtbar dots is centred on Position and clamped so that it never runs
			// past either end. Example: Count 10, MaximumVisible 5 and Position 7 give 7 − 2 = 5,
			// clamped to [0, 5], so dots 5 to 9 show; Position 1 gives −1, which is clamped to 0.
			return anzahl <= sichtbar ? 0 : Math.Clamp(Position - sichtbar / 2, 0, anzahl - sichtbar);
		}
	}

	/// <summary>
	/// This is the number of dots actually drawn: zero for a single dot when HideSingle is set,
	/// otherwise Count capped by MaximumVisible. A Count of 0 also gives zero.
	/// </summary>
	private int Sichtbar => Count == 1 && HideSingle ? 0 : Math.Min(Count, MaximumVisible);

	/// <summary>
	/// This is the width of one slot, a dot plus one gap; the defaults give 6 + 6 = 12.
	/// </summary>
	private double Abstand => IndicatorSize + Zwischenraum;

	/// <summary>
	/// This is the selector linked by Verbinde; its item count and selection are mirrored into
	/// Count and Position.
	/// </summary>
	private Selector? _ziel;
	/// <summary>
	/// The flag is true while Uebernimm copies from the selector, so the resulting Position change
	/// is not written back to the selector.
	/// </summary>
	private bool _uebernimmt;
	/// <summary>
	/// This caches the faded brush made by Blass, so a render pass reuses it while its colour stays
	/// the same.
	/// </summary>
	private Medien.SolidColorBrush? _blass;

	internal void Verbinde(Selector ziel)
	{
		// Relinking the same selector does nothing. Otherwise the handlers on the old selector are
		// removed first, so its events no longer reach this view.
		if (ReferenceEquals(_ziel, ziel))
			return;
		if (_ziel is not null)
		{
			_ziel.SelectionChanged -= ZielGewaehlt;
			_ziel.Items.CollectionChanged -= ZielElemente;
		}
		_ziel = ziel;
		if (_ziel is null)
			return;
		_ziel.SelectionChanged += ZielGewaehlt;
		_ziel.Items.CollectionChanged += ZielElemente;
		// The selector's current state is copied at once rather than on its next event.
		Uebernimm();
	}

	protected override Medien.Size MeasureOverride(Medien.Size verfuegbar)
	{
		int sichtbar = Sichtbar;
		// The width is one slot per visible dot and the height is one slot, both zero when nothing
		// is shown. Five dots at the default size measure 60 × 12.
		return new Medien.Size(sichtbar * Abstand, sichtbar == 0 ? 0 : IndicatorSize + Zwischenraum);
	}

	/// <summary>
	/// The control takes whatever size it is given; PunktBei and OnRender centre the row inside it.
	/// </summary>
	protected override Medien.Size ArrangeOverride(Medien.Size endgroesse) => endgroesse;

	/// <summary>
	/// The whole bounds count as a hit, including the gaps between dots, so pointer presses reach
	/// the class handler and PunktBei decides which dot was hit.
	/// </summary>
	protected override bool HitTestCore(Medien.Point lokal) => lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

	/// <summary>Index des Punktes an der Zeigerstelle; <c>−1</c> außerhalb der Punkte.</summary>
	public int PunktBei(double x)
	{
		int sichtbar = Sichtbar;
		// This is the left edge of the row, centred the same way as in OnRender. Example: width
		// 100 and five slots of 12 give (100 − 60) / 2 = 20; x = 45 then gives floor(25 / 12) = 2,
		// the third visible dot.
		double anfang = (Bounds.Width - sichtbar * Abstand) / 2;
		// Math.Floor is used instead of a cast so that points just left of the row stay negative.
		// Example: x = 15 gives floor(−0.42) = −1, whereas truncation would give slot 0.
		int slot = (int)Math.Floor((x - anfang) / Abstand);
		// The slot is turned back into an item index by adding the start of the visible window.
		return slot < 0 || slot >= sichtbar ? -1 : ErsterSichtbarer + slot;
	}

	protected override void OnRender(Medien.DrawingContext dc)
	{
		base.OnRender(dc);
		// Without a selected brush nothing is drawn, not even the unselected dots, because their
		// default colour is derived from it.
		Medien.Brush? gewaehlt = SelectedIndicatorColor ?? Foreground;
		if (gewaehlt is null)
			return;
		Medien.Brush leer = IndicatorColor ?? Blass(gewaehlt);
		int sichtbar = Sichtbar;
		double abstand = Abstand;
		double anfang = (Bounds.Width - sichtbar * abstand) / 2;
		double mitte = Bounds.Height / 2;
		double durchmesser = IndicatorSize;
		for (int i = 0; i < sichtbar; i++)
		{
			// The item index, not the slot, is compared with Position, because the window may
			// start after item 0.
			Medien.Brush pinsel = (ErsterSichtbarer + i) == Position ? gewaehlt : leer;
			// Each dot's centre sits in the middle of its slot, matching the slot boundaries that
			// PunktBei uses.
			double x = anfang + i * abstand + abstand / 2;
			if (IndicatorsShape == IndicatorShape.Square)
				dc.DrawRectangle(pinsel, null, new Rect(x - durchmesser / 2, mitte - durchmesser / 2, durchmesser, durchmesser));
			else
				dc.DrawEllipse(pinsel, null, new Point(x, mitte), durchmesser / 2, durchmesser / 2);
		}
	}

	private Medien.Brush Blass(Medien.Brush pinsel)
	{
		// A solid brush keeps its colour with the alpha replaced by 0x66. Any other brush type
		// falls back to a fixed grey with the same alpha.
		Medien.Color farbe = pinsel is Medien.SolidColorBrush solid ? solid.Color with { A = 0x66 } : Medien.Color.FromArgb(0x66, 0x80, 0x80, 0x80);
		// A new brush is created only when the faded colour differs from the cached one.
		if (_blass is null || _blass.Color != farbe)
			_blass = new Medien.SolidColorBrush(farbe);
		return _blass;
	}

	/// <summary>
	/// This registers a brush property whose changes need only a redraw, not a new measure.
	/// </summary>
	private static WellavikProperty<Medien.Brush?> Farbe(string name) => WellavikProperty.Register<IndicatorView, Medien.Brush?>(name, new PropertyMetadata<Medien.Brush?>(null) { Geaendert = (o, _, _) => ((IndicatorView)o).InvalidateVisual() });

	private void Neu()
	{
		// Position must be coerced again because its clamp depends on Count: dropping Count from
		// 10 to 3 with Position 7 moves Position to 2. The width depends on the visible count, so
		// a new measure follows.
		this.CoerceValue(PositionProperty);
		InvalidateMeasure();
		InvalidateVisual();
	}

	private void Gewaehlt(int position)
	{
		InvalidateVisual();
		// Position changes that come from the selector are not sent back to it.
		if (_uebernimmt)
			return;
		Selector? ziel = _ziel;
		// Positions at or beyond the selector's item count are not sent to it.
		if (ziel is not null && position < ziel.Items.Count)
			ziel.SelectedIndex = position;
	}

	private void QuelleGewechselt(IEnumerable? alt, IEnumerable? neu)
	{
		// The change subscription moves from the old source to the new one. Sources without change
		// notification are counted only once, here.
		if (alt is INotifyCollectionChanged ausgang)
			ausgang.CollectionChanged -= QuelleGeaendert;
		if (neu is INotifyCollectionChanged eingang)
			eingang.CollectionChanged += QuelleGeaendert;
		Zaehle();
	}

	private void QuelleGeaendert(object? sender, NotifyCollectionChangedEventArgs e) => Zaehle();

	/// <summary>Zählt die Quelle aus, höchstens eine Million.</summary>
	private void Zaehle()
	{
		IEnumerable? quelle = ItemsSource;
		// A null source leaves Count unchanged.
		if (quelle is null)
			return;
		int anzahl = 0;
		foreach (object? element in quelle)
			if (++anzahl >= 1_000_000)
				break;
		Count = anzahl;
	}

	private void ZielGewaehlt(object? sender, SelectionChangedEventArgs e) => Uebernimm();

	private void ZielElemente(object? sender, NotifyCollectionChangedEventArgs e) => Uebernimm();

	private void Uebernimm()
	{
		Selector? ziel = _ziel;
		if (ziel is null)
			return;
		_uebernimmt = true;
		try
		{
			// Count is set before Position, so Position is clamped against the new count.
			Count = ziel.Items.Count;
			// When the selector has no selection (−1), the first dot is shown as selected.
			Position = Math.Max(ziel.SelectedIndex, 0);
		}
		finally
		{
			// The finally block clears the flag even if a setter throws, so later Position changes
			// still reach the selector.
			_uebernimmt = false;
		}
	}
}

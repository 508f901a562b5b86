/*
 * Lays out visible ToolBar children in bands stacked across the tray's orientation, with each band
 * holding its bars end to end in Band then BandIndex order, and lets a bar be dragged by its Griff
 * into another band or slot. Measure sorts the bars into _sortiert and records each bar's length
 * in _laenge and each band's thickness in _bandLage. Arrange reuses those arrays, so it depends on
 * a preceding Measure. Thumb drag events reaching the tray find the bar, pick a target band and
 * slot, then renumber every bar's Band and BandIndex. The ToolBars collection mirrors its edits
 * into Children.
 */
using System.Collections.ObjectModel;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ordnet die Werkzeugleisten — <see cref="ToolBar"/> — unter- und
/// nebeneinander, in der Reihenfolge ihrer <see cref="ToolBar.Band"/>-Zahl und
/// darin ihrer <see cref="ToolBar.BandIndex"/>. Die Leisten lassen sich am Griff
/// auf ein anderes Band ziehen; gesperrt (<see cref="IsLocked"/>) bleibt die
/// Aufteilung.
/// </summary>
[ContentProperty(nameof(ToolBars))]
public class ToolBarTray : Panel
{
    /// <summary>
    /// Only the enum values 0 and 1 pass validation. A change re-runs measure, which also copies
    /// the new orientation onto each visible bar.
    /// </summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty =
            WellavikProperty.Register<ToolBarTray, Orientation>(nameof(Orientation),
                new PropertyMetadata<Orientation>(Orientation.Horizontal)
                {
                    Validierung = o => (int)o is 0 or 1,
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
                });

    /// <summary>
    /// A change invalidates measure on every child and on the tray. While locked, a drag can still
    /// start, but its deltas are left unhandled and nothing moves.
    /// </summary>
    public static readonly WellavikProperty<bool> IsLockedProperty =
            WellavikProperty.Register<ToolBarTray, bool>(nameof(IsLocked),
                new PropertyMetadata<bool>(false)
                {
                    Geaendert = (o, _, _) => ((ToolBarTray)o).Gesperrt()
                });

    /// <summary>Die Werkzeugleisten; <see cref="ToolBar.Band"/> und
    /// <see cref="ToolBar.BandIndex"/> bestimmen ihren Platz.</summary>
    public Collection<ToolBar> ToolBars { get; }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public bool IsLocked
    {
        get => GetValue(IsLockedProperty);
        set => SetValue(IsLockedProperty, value);
    }

    /// <summary>
    /// Number of visible bars at the front of _sortiert, and number of bands found by the last
    /// measure.
    /// </summary>
    private int _anzahl;
    private int _baender;
    /// <summary>
    /// The dragged bar and its top-left corner relative to the tray when the drag began; each drag
    /// delta is added to this start point.
    /// </summary>
    private ToolBar? _gezogen;
    private Point _start;
    private int _startBand;
    /// <summary>
    /// _sortiert and _laenge are indexed by sorted position, _bandLage by band ordinal. Ordne grows
    /// them but never shrinks them.
    /// </summary>
    private ToolBar[] _sortiert = [];
    private double[] _laenge = [];
    private double[] _bandLage = [];

    static ToolBarTray()
    {
        // These class handlers run for drag events routed to any tray. Completion clears the drag
        // even if it did not start on a bar's grip.
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(ToolBarTray),
                Thumb.DragStartedEvent, (s, e) => ((ToolBarTray)s).ZiehenBeginnt(e));
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(ToolBarTray),
                Thumb.DragDeltaEvent, (s, e) => ((ToolBarTray)s).Zieht(e));
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(ToolBarTray),
                Thumb.DragCompletedEvent, (s, e) => ((ToolBarTray)s)._gezogen = null);
    }

    public ToolBarTray()
    {
        ToolBars = new Leistensammlung(this);
    }

    // -- Anordnen -----------------------------------------------------------

    protected override Size MeasureOverride(Size verfuegbar)
    {
        bool hori = Orientation == Orientation.Horizontal;
        // Ordne rebuilds _sortiert from Children, so a changed Band or BandIndex only takes effect
        // at the next measure.
        Ordne();

        double quer = hori ? verfuegbar.Width : verfuegbar.Height;
        double gesamt = 0.0;
        double breiteste = 0.0;
        int baender = 0;

        // Sorted bars with the same Band number form one contiguous group, and i jumps from the
        // start of one group to the next.
        for (int i = 0; i < _anzahl;)
        {
            // Die Leisten eines Bandes, in der Reihenfolge ihres BandIndex.
            int ende = i;
            while (ende < _anzahl && _sortiert[ende].Band == _sortiert[i].Band) ende++;

            double summe = 0.0;
            double hoechste = 0.0;

            // Die natürlichen Längen.
            for (int k = i; k < ende; k++)
            {
                ToolBar leiste = _sortiert[k];
                if (leiste.Orientation != Orientation)
                    leiste.Orientation = Orientation;
                // The first pass measures with unlimited length to get each bar's natural length.
                leiste.Measure(hori
                        ? new Size(double.PositiveInfinity, verfuegbar.Height)
                        : new Size(verfuegbar.Width, double.PositiveInfinity));
                _laenge[k] = hori ? leiste.DesiredSize.Width : leiste.DesiredSize.Height;
                summe += _laenge[k];
            }

            // Zu schmaler Streifen: von hinten geben die Leisten bis zu ihrer
            // Mindestlänge nach.
            double zuviel = summe - quer;
            // Example: available 100, natural lengths 60 and 70, Mindestlaenge 50 each. The excess
            // is 30; the last bar gives 20 to reach 50, and the first gives the remaining 10, so
            // both end at 50. If the minimums cannot absorb the excess, the band stays too long.
            // With infinite space the excess is negative and nothing shrinks.
            for (int k = ende - 1; k >= i && zuviel > 0; k--)
            {
                double moeglich = Math.Min(zuviel, Math.Max(0, _laenge[k] - _sortiert[k].Mindestlaenge));
                _laenge[k] -= moeglich;
                zuviel -= moeglich;
            }

            // Mit der verbliebenen Länge neu messen; die höchste Leiste gibt die
            // Höhe des Bandes.
            double breite = 0.0;
            for (int k = i; k < ende; k++)
            {
                ToolBar leiste = _sortiert[k];
                // The second pass limits each bar to its final length, and the largest cross size
                // becomes the band's thickness.
                leiste.Measure(hori
                        ? new Size(_laenge[k], verfuegbar.Height)
                        : new Size(verfuegbar.Width, _laenge[k]));
                breite += _laenge[k];
                hoechste = Math.Max(hoechste, hori ? leiste.DesiredSize.Height : leiste.DesiredSize.Width);
            }

            _bandLage[baender] = hoechste;
            gesamt += hoechste;
            breiteste = Math.Max(breiteste, breite);

            i = ende;
            baender++;
        }

        _baender = baender;
        // The desired size is the longest band by the sum of all thicknesses, with the axes
        // swapped for vertical.
        return hori ? new Size(breiteste, gesamt) : new Size(gesamt, breiteste);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        bool hori = Orientation == Orientation.Horizontal;

        // y runs across the bands and x along a band; in vertical orientation the two are swapped
        // when each Rect is built. Lengths and thicknesses come from the last measure, not from
        // endgroesse.
        double y = 0.0;
        int band = 0;

        for (int i = 0; i < _anzahl;)
        {
            int ende = i;
            while (ende < _anzahl && _sortiert[ende].Band == _sortiert[i].Band) ende++;

            double hoehe = _bandLage[band];
            double x = 0.0;

            for (int k = i; k < ende; k++)
            {
                _sortiert[k].Arrange(hori
                        ? new Rect(x, y, _laenge[k], hoehe)
                        : new Rect(y, x, hoehe, _laenge[k]));
                x += _laenge[k];
            }

            y += hoehe;
            i = ende;
            band++;
        }

        return endgroesse;
    }

    private void Ordne()
    {
        int n = 0;
        int anzahl = Children.Count;
        // The arrays are reallocated only when there are more children than slots, and _bandLage
        // can then hold one band per bar.
        if (_sortiert.Length < anzahl)
        {
            _sortiert = new ToolBar[anzahl];
            _laenge = new double[anzahl];
            _bandLage = new double[anzahl];
        }

        for (int i = 0; i < anzahl; i++)
        {
            // Non-bars and collapsed bars get a zero-size measure and are left out of layout and
            // dragging.
            if (Children[i] is ToolBar leiste && leiste.Visibility != Visibility.Collapsed)
                _sortiert[n++] = leiste;
            else
                Children[i].Measure(default);
        }
        // Trailing slots are cleared so that bars no longer present are not kept referenced.
        for (int i = n; i < _sortiert.Length; i++)
            _sortiert[i] = null!;
        _anzahl = n;

        // Einfügen; gleiche Stelle in Reihenfolge der Aufnahme.
        for (int i = 1; i < n; i++)
        {
            ToolBar leiste = _sortiert[i];
            int j = i - 1;
            while (j >= 0 && Vor(leiste, _sortiert[j]))
            {
                _sortiert[j + 1] = _sortiert[j];
                j--;
            }
            _sortiert[j + 1] = leiste;
        }
    }

    /// <summary>
    /// Orders by Band first, then by BandIndex; both can be any int, and gaps are allowed.
    /// </summary>
    private static bool Vor(ToolBar a, ToolBar b)
        => a.Band < b.Band || (a.Band == b.Band && a.BandIndex < b.BandIndex);

    private void Gesperrt()
    {
        for (int i = 0; i < Children.Count; i++)
            Children[i].InvalidateMeasure();
        InvalidateMeasure();
    }

    // -- Ziehen -------------------------------------------------------------

    private ToolBar? LeisteVon(object? quelle)
    {
        // Die Leiste, deren Griff die Quelle ist.
        for (int i = 0; i < _anzahl; i++)
            if (_sortiert[i].Griff == quelle) return _sortiert[i];
        return null;
    }

    private void ZiehenBeginnt(ZiehArgs e)
    {
        // Only visible bars in _sortiert are matched, so a drag on any other Thumb stays
        // unhandled.
        ToolBar? leiste = LeisteVon(e.Source);
        if (leiste == null) return;
        e.Handled = true;

        _gezogen = leiste;
        Point lage = LageIn(leiste);
        _start = lage;
        _startBand = leiste.Band;
    }

    private void Zieht(ZiehArgs e)
    {
        ToolBar? leiste = _gezogen;
        if (leiste == null || IsLocked) return;
        e.Handled = true;

        bool hori = Orientation == Orientation.Horizontal;

        // Die Lage des Zeigers quer und längs zu den Bändern.
        double y = (hori ? _start.Y + e.DeltaY : _start.X + e.DeltaX) + 1;
        // Because of the +1, the position already counts into the next band one unit before a band
        // boundary.
        double x = hori ? _start.X + e.DeltaX : _start.Y + e.DeltaY;

        // Das Band unter dem Zeiger; hinter dem letzten ein neues.
        int band = _baender;
        double lage = 0.0;
        // Example: with thicknesses 30 and 28, position 45 is past 30 but below 58, giving band 1.
        // Position 70 passes both and gives 2, a new band after the last. Negative positions give
        // band 0.
        for (int i = 0; i < _baender; i++)
        {
            if (y < lage + _bandLage[i]) { band = i; break; }
            lage += _bandLage[i];
        }
        if (y < 0) band = 0;
        band = Math.Min(band, _baender); // der neue Streifen, darunter

        // The ordinal is turned into the group's Band number so it can be compared with each bar's
        // Band.
        int zielBand = band < _baender ? BandnummerVon(band) : int.MaxValue;

        // Ihre Stelle darin: hinter jeder, deren Mitte der Zeiger überschritten hat.
        int stelle = 0;
        // Midpoints come from the bars' current placed bounds. stelle counts the other bars in the
        // target band whose middle lies before the position.
        for (int i = 0; i < _anzahl; i++)
        {
            ToolBar andere = _sortiert[i];
            if (ReferenceEquals(andere, leiste) || andere.Band != zielBand) continue;
            Point al = LageIn(andere);
            double mitte = hori ? al.X + andere.Bounds.Width / 2 : al.Y + andere.Bounds.Height / 2;
            if (x > mitte) stelle++;
        }

        // Verschiebe receives the band ordinal, not the Band number.
        Verschiebe(leiste, band, stelle);
    }

    private Point LageIn(UIElement e)
    {
        // Die Lage relativ zu dieser Anzeige.
        var lage = e.LokalZuWurzel.Transform(new Point(0, 0));
        // Both origins are mapped to root coordinates and subtracted, giving the offset from the
        // tray's origin.
        var ursprung = LokalZuWurzel.Transform(new Point(0, 0));
        return new Point(lage.X - ursprung.X, lage.Y - ursprung.Y);
    }

    private int BandnummerVon(int b)
    {
        // Returns the Band of the b-th contiguous group in _sortiert; an ordinal past the last
        // group gives int.MaxValue.
        for (int zaehler = 0, i = 0; i < _anzahl;)
        {
            if (zaehler == b) return _sortiert[i].Band;
            int ende = i;
            while (ende < _anzahl && _sortiert[ende].Band == _sortiert[i].Band) ende++;
            i = ende;
            zaehler++;
        }
        return int.MaxValue; // das entstehende Band
    }

    private void Verschiebe(ToolBar leiste, int zielBand, int stelle)
    {
        // Renumbers every visible bar: kept groups get consecutive Band numbers from 0 and
        // BandIndex from 0 within each. The dragged bar is skipped, and a gap is left for it at
        // slot stelle of the target ordinal. Example: groups [A,B] and [C], moving B to ordinal 1
        // slot 0, gives A 0/0, B 1/0 and C 1/1.
        int band = 0;
        int zaehler = 0;
        bool gesetzt = false;
        int neuBand = 0;
        int neuIndex = 0;

        for (int i = 0; i < _anzahl;)
        {
            int ende = i;
            while (ende < _anzahl && _sortiert[ende].Band == _sortiert[i].Band) ende++;

            int stell = 0;
            bool geleert = true;
            for (int k = i; k < ende; k++)
            {
                ToolBar andere = _sortiert[k];
                if (ReferenceEquals(andere, leiste)) continue; // die übrigen rücken nach

                if (zaehler == zielBand && stell == stelle)
                {
                    neuBand = band;
                    neuIndex = stell++;
                    gesetzt = true;
                }
                andere.Band = band;
                andere.BandIndex = stell++;
                geleert = false;
            }

            // A slot past the last bar, or a target band holding only the dragged bar, places it
            // at the end of that band, and that band is kept.
            if (zaehler == zielBand && !gesetzt)
            {
                neuBand = band;
                neuIndex = stell;
                gesetzt = true;
                geleert = false;
            }

            // Das Band, aus dem sie kam, blieb allein: es fällt weg.
            if (!geleert)
                band++;
            i = ende;
            zaehler++;
        }

        // A target ordinal equal to the group count opens a new band after the last kept one, at
        // index 0.
        if (!gesetzt)
        {
            neuBand = band;
            neuIndex = 0;
        }
        leiste.Band = neuBand;
        leiste.BandIndex = neuIndex;

        InvalidateMeasure();
    }

    // -- Sammlung -----------------------------------------------------------

    private sealed class Leistensammlung : Collection<ToolBar>
    {
        private readonly ToolBarTray _besitzer;

        public Leistensammlung(ToolBarTray besitzer)
        {
            _besitzer = besitzer;
        }

        /// <summary>
        /// The bar goes into Children at the same index, which lines up with the collection while
        /// Children holds only its bars. Null is rejected before either list changes.
        /// </summary>
        protected override void InsertItem(int index, ToolBar item)
        {
            ArgumentNullException.ThrowIfNull(item);
            base.InsertItem(index, item);
            _besitzer.Children.Insert(index, item);
        }

        protected override void RemoveItem(int index)
        {
            ToolBar alt = this[index];
            base.RemoveItem(index);
            _besitzer.Children.Remove(alt);
        }

        protected override void SetItem(int index, ToolBar item)
        {
            ArgumentNullException.ThrowIfNull(item);
            ToolBar alt = this[index];
            base.SetItem(index, item);
            // The replacement takes the old bar's place in Children, or index 0 if that bar is no
            // longer there.
            int stelle = _besitzer.Children.IndexOf(alt);
            _besitzer.Children.Remove(alt);
            _besitzer.Children.Insert(Math.Max(stelle, 0), item);
        }

        protected override void ClearItems()
        {
            // Bars leave Children before the collection is emptied, while they can still be
            // enumerated.
            foreach (ToolBar leiste in this)
                _besitzer.Children.Remove(leiste);
            base.ClearItems();
        }
    }
}

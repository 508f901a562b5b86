/*
 * Shows a data collection as a virtualized panel: only items the active layout asks for get a UI
 * element, and elements that leave the range are recycled. Each measure runs the layout up to
 * three times. During a pass, MissElement and PlatziereElement move reused entries from the
 * previous pass's dictionary into the new one. Abschliessen then releases whatever was not carried
 * over and swaps the two dictionaries. Arrange only shifts the stored extent-space rectangles by
 * the scroll offset, and collection, template or layout changes release all realized elements and
 * invalidate measure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Stellt eine Auflistung mit Datenbindung und Layout virtualisierend dar.</summary>
public sealed class ItemsRepeater : Panel, IScrollInhalt
{
    /// <summary>
    /// A new source is handed to the item collection, whose change callback is ElementeGeaendert.
    /// </summary>
    public static readonly WellavikProperty<IEnumerable?> ItemsSourceProperty =
        WellavikProperty.Register<ItemsRepeater, IEnumerable?>(nameof(ItemsSource),
            new PropertyMetadata<IEnumerable?>(default)
            {
                Geaendert = (o, _, neu) => ((ItemsRepeater)o)._elemente.SetzeQuelle(neu)
            });

    /// <summary>
    /// Changing the template releases every realized element and also empties the presenter pool
    /// before the next measure.
    /// </summary>
    public static readonly WellavikProperty<DataTemplate?> ItemTemplateProperty =
        WellavikProperty.Register<ItemsRepeater, DataTemplate?>(nameof(ItemTemplate),
            new PropertyMetadata<DataTemplate?>(default)
            {
                Geaendert = (o, _, _) => ((ItemsRepeater)o).AllesZurueck(true)
            });

    /// <summary>
    /// LayoutGewechselt moves the change subscription; a new state is created on the next measure
    /// because the effective layout no longer matches _layoutMitZustand.
    /// </summary>
    public static readonly WellavikProperty<VirtualizingLayout?> LayoutProperty =
        WellavikProperty.Register<ItemsRepeater, VirtualizingLayout?>(nameof(Layout),
            new PropertyMetadata<VirtualizingLayout?>(default)
            {
                Geaendert = (o, alt, neu) => ((ItemsRepeater)o).LayoutGewechselt(alt, neu)
            });

    /// <summary>
    /// Values must be finite and between 0 and 10; a change only requests a new measure, where the
    /// value sizes the buffer.
    /// </summary>
    public static readonly WellavikProperty<double> CacheLengthProperty =
        WellavikProperty.Register<ItemsRepeater, double>(nameof(CacheLength),
            new PropertyMetadata<double>(1d)
            {
                Validierung = v => double.IsFinite(v) && v is >= 0d and <= 10d,
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
            });

    /// <summary>Hoechstzahl der Layoutlaeufe je Messung.</summary>
    private const int MaxLaeufe = 3;

    /// <summary>Hoechstzahl wiederverwendbarer Darsteller im Vorrat.</summary>
    private const int MaxVorrat = 16;

    /// <summary>
    /// Wraps ItemsSource and supplies ItemCount and the indexed reads in LiesElement.
    /// </summary>
    private readonly ItemCollection _elemente;
    /// <summary>
    /// One context object is reused for every pass; MeasureOverride rewrites its inputs before
    /// calling the layout.
    /// </summary>
    private readonly LayoutKontext _kontext;
    private readonly StackLayout _standard = new();

    /// <summary>Darsteller, die fuer diesen Repeater erzeugt wurden und deshalb recycelt werden duerfen.</summary>
    private readonly Stack<ContentPresenter> _vorrat = new();
    /// <summary>
    /// Every presenter this repeater created, compared by reference; Gib pools only elements found
    /// here and removes all others from Children.
    /// </summary>
    private readonly HashSet<UIElement> _darsteller = new(ReferenceEqualityComparer.Instance);

    /// <summary>Realisierte Elemente nach Index; die Komponenten sind selbstlos und tauschen nur Werte.</summary>
    private Dictionary<int, Eintrag> _aktiv = [];
    /// <summary>
    /// Entries collected during the current pass; after Abschliessen this holds the emptied
    /// previous dictionary, ready for the next pass.
    /// </summary>
    private Dictionary<int, Eintrag> _neu = [];
    /// <summary>
    /// State object from NeuerZustand, valid only for the layout in _layoutMitZustand; null there
    /// forces a new state on the next measure.
    /// </summary>
    private object? _zustand;
    private VirtualizingLayout? _layoutMitZustand;

    /// <summary>Aktueller Versatz in Rolllage- und Querlage.</summary>
    private double _offX, _offY;
    /// <summary>
    /// Available size from the last measure; Offset clamps against this and the extent below.
    /// </summary>
    private double _sichtB, _sichtH;
    private double _gesamtB, _gesamtH;
    /// <summary>
    /// Index requested by BringIndexIntoView, or -1 for none; consumed by the next measure and
    /// cleared by any Offset assignment.
    /// </summary>
    private int _ziel = -1;

    public ItemsRepeater()
    {
        _elemente = new ItemCollection(this, ElementeGeaendert);
        _kontext = new LayoutKontext(this);
        // Layout starts null, so the default layout is the effective one and its change event is
        // subscribed here; LayoutGewechselt moves the subscription later.
        _standard.Geaendert += LayoutGeaendert;
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public VirtualizingLayout? Layout
    {
        get => GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    /// <summary>Laenge der Platzierungspuffer vor und hinter dem Bereich, Faktoren der Sicht je Seite
    /// (1,0 deckt etwa einen Halbbildlauf ab).</summary>
    public double CacheLength
    {
        get => GetValue(CacheLengthProperty);
        set => SetValue(CacheLengthProperty, value);
    }

    /// <summary>Meldet eine fertig vorbereitete UI fuer einen Datensatz.</summary>
    public event EventHandler<ItemsRepeaterElementPreparedEventArgs>? ElementPrepared;

    /// <summary>Meldet, dass ein Element freigegeben wird.</summary>
    public event EventHandler<ItemsRepeaterElementClearingEventArgs>? ElementClearing;

    // ------------------------------------------------------------------ Oeffentliche Ansicht

    /// <summary>Anzahl der Datensaetze in der Auflistung.</summary>
    public int ItemCount => _elemente.Count;

    /// <summary>Anzahl aktuell realisierter Elemente.</summary>
    public int RealisierteElemente => _aktiv.Count;

    private VirtualizingLayout WirksamesLayout => Layout ?? _standard;

    /// <inheritdoc />
    public Size ExtentSize { get; private set; }

    /// <inheritdoc />
    public Point Offset
    {
        get => new(_offX, _offY);
        set
        {
            PruefeZugriff();
            var waagrecht = WirksamesLayout.RolltWaagrecht;
            // Only the scrolling axis keeps a value: it is clamped to 0 through extent minus
            // viewport, a NaN coordinate keeps the current offset, and the other axis is forced to
            // 0. Example: extent width 1000, viewport 300, X 900 gives 700.
            var x = waagrecht && !double.IsNaN(value.X) ? Math.Clamp(value.X, 0d, Math.Max(_gesamtB - _sichtB, 0d)) : waagrecht ? _offX : 0d;
            var y = !waagrecht && !double.IsNaN(value.Y) ? Math.Clamp(value.Y, 0d, Math.Max(_gesamtH - _sichtH, 0d)) : waagrecht ? 0d : _offY;
            // Setting an offset cancels a pending BringIndexIntoView request, even when the
            // clamped value is unchanged.
            _ziel = -1;
            if (x == _offX && y == _offY) return;
            (_offX, _offY) = (x, y);
            InvalidateMeasure();
        }
    }

    /// <summary>Gibt das realisierte Element zu einem Index zurueck, sonst <see langword="null"/>.</summary>
    public UIElement? TryGetElement(int index) => _aktiv.TryGetValue(index, out var e) ? e.Element : null;

    /// <summary>Liefert den Index des realisierten Elements, sonst -1.</summary>
    public int GetElementIndex(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Linear scan over realized elements only; an element not currently realized yields -1.
        foreach (var (i, e) in _aktiv)
            if (ReferenceEquals(e.Element, element))
                return i;
        return -1;
    }

    /// <summary>Plant, das Element einzublenden; wirksam beim naechsten Anordnungslauf.</summary>
    /// <param name="index">Indizierung im Datensatzblock (0 bis <see cref="ItemCount" />).</param>
    public void BringIndexIntoView(int index)
    {
        PruefeZugriff();
        // Valid indexes are 0 to ItemCount - 1; others are ignored without error and without a new
        // measure.
        if (index < 0 || index >= ItemCount)
            return;
        _ziel = index;
        InvalidateMeasure();
    }

    // ------------------------------------------------------------------ Anordnung und Darsteller

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var layout = WirksamesLayout;
        // State belongs to one layout instance: when the effective layout differs by reference, or
        // LayoutGeaendert cleared the marker, a fresh state is requested.
        if (!ReferenceEquals(layout, _layoutMitZustand))
        {
            _layoutMitZustand = layout;
            _zustand = layout.NeuerZustand();
        }
        var waagrecht = layout.RolltWaagrecht;
        // Sizes are split into cross and along the scroll axis, so the layout works in one
        // orientation.
        var quer = waagrecht ? verfuegbar.Height : verfuegbar.Width;
        var laengs = waagrecht ? verfuegbar.Width : verfuegbar.Height;
        (_sichtB, _sichtH) = (verfuegbar.Width, verfuegbar.Height);

        var k = _kontext;
        k.Anzahl = ItemCount;
        k.Quer = quer;
        k.Sicht = laengs;
        // Buffer length along the scroll axis is half the viewport times CacheLength, e.g. 600 and
        // 1.0 give 300; with an unbounded viewport there is no buffer.
        k.Vorlauf = double.IsFinite(laengs) ? laengs * CacheLength / 2 : 0;
        k.Waagrecht = waagrecht;
        k.Zustand = _zustand;
        // Items may have been removed since BringIndexIntoView was called.
        k.Ziel = _ziel < k.Anzahl ? _ziel : -1;      // Index ausserhalb des Datensatzblocks entfaellt

        var versatz = waagrecht ? _offX : _offY;
        // The layout may move the offset, for instance to keep the top item anchored or reveal the
        // target; another pass then realizes the elements for the new offset. After three passes
        // the last offset is used even if it still moved.
        for (var lauf = 0; lauf < MaxLaeufe; lauf++)
        {
            k.Versatz = versatz;
            (k.GesamtLaengs, k.GesamtQuer) = (0, 0);
            // Each pass starts with an empty new set; reused entries are pulled out of _aktiv as
            // the layout measures them.
            _neu.Clear();
            try
            {
                layout.Miss(k);
            }
            finally
            {
                // In finally, so that even when the layout throws, leftover elements are released
                // and the dictionaries are swapped.
                Abschliessen();
            }
            var neu = k.Versatz;
            // Ein weiterer Lauf nur, wenn das Layout den Versatz verschoben hat.
            if (Math.Abs(neu - versatz) < 0.5)
            {
                versatz = neu;
                break;
            }
            versatz = neu;
        }
        // A scroll request is honored by one measure only.
        _ziel = -1;

        (_offX, _offY) = waagrecht ? (versatz, 0d) : (0d, versatz);
        (_gesamtB, _gesamtH) = waagrecht ? (k.GesamtLaengs, k.GesamtQuer) : (k.GesamtQuer, k.GesamtLaengs);
        ExtentSize = new Size(_gesamtB, _gesamtH);
        // After each measure the pool keeps at most 16 idle presenters; the rest leave Children.
        BeschneideVorrat(MaxVorrat);

        // Desires no more than the extent along the scroll axis; with unbounded space this is the
        // extent itself, and the cross axis works the same way.
        var gewuenscht = Math.Min(laengs, k.GesamtLaengs);
        var querGewuenscht = double.IsFinite(quer) ? Math.Min(quer, k.GesamtQuer) : k.GesamtQuer;
        return waagrecht ? new Size(gewuenscht, querGewuenscht) : new Size(querGewuenscht, gewuenscht);
    }

    private void Abschliessen()
    {
        // Anything still in _aktiv was not carried into this pass by MissElement with behalten
        // set, so it is released.
        foreach (var (_, e) in _aktiv)
            Gib(e.Element);                                     // unbenutzt geblieben: recyceln
        // Cleared so that the swap below leaves an empty dictionary as the next _neu.
        _aktiv.Clear();
        List<int>? nichtPlatziert = null;
        // Entries kept but never given a rectangle by PlatziereElement are released too, so every
        // entry left has a Lage.
        foreach (var (i, e) in _neu)
            if (!e.Platziert)
                (nichtPlatziert ??= []).Add(i);                 // gemessen, aber nie platziert
        if (nichtPlatziert != null)
            foreach (var i in nichtPlatziert)
            {
                Gib(_neu[i].Element);
                _neu.Remove(i);
            }
        (_aktiv, _neu) = (_neu, _aktiv);                        // Element-Zustaende tauschen
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Rectangles are in extent coordinates; subtracting the offset gives panel coordinates,
        // e.g. Lage.Y 500 with offset 420 arranges at 80.
        foreach (var (_, e) in _aktiv)
            e.Element.Arrange(new Rect(e.Lage.X - _offX, e.Lage.Y - _offY, e.Lage.Width, e.Lage.Height));
        return endgroesse;
    }

    /// <summary>
    /// Returns cross size and size along the scroll axis. An entry already in this pass is
    /// remeasured. One from the last pass moves into this pass only when behalten is true;
    /// otherwise it stays in _aktiv and is released at the end of the pass unless a later call
    /// keeps it. An unrealized item that is not kept is realized, measured and released at once,
    /// firing both events.
    /// </summary>
    internal (double Bezug, double Gegenlage) MissElement(int index, double querPlatz, double laengsPlatz, bool behalten)
    {
        var waagrecht = _kontext.Waagrecht;
        // Negative space from the layout is clamped to 0 and mapped back to width and height for
        // the orientation.
        var verfuegbar = waagrecht ? new Size(Math.Max(laengsPlatz, 0), Math.Max(querPlatz, 0)) : new Size(Math.Max(querPlatz, 0), Math.Max(laengsPlatz, 0));
        UIElement element;
        var nurAusmass = false;
        if (_neu.TryGetValue(index, out var e))
            element = e.Element;
        else if (_aktiv.TryGetValue(index, out e))
        {
            element = e.Element;
            if (behalten)                                       // beibehalten: von realisiert nach neu holen
            {
                _aktiv.Remove(index);
                // A fresh Eintrag drops the previous rectangle; PlatziereElement must set it
                // again.
                _neu[index] = new Eintrag(element);
            }
        }
        else
        {
            element = Realisiere(index);
            if (behalten)
                _neu[index] = new Eintrag(element);
            else
                nurAusmass = true;                              // nur fuers Ausmass; keine Lage vermerkt
        }

        element.Measure(verfuegbar);
        var ausmass = element.DesiredSize;
        if (nurAusmass)
            Gib(element);                                      // nicht zurueckgehaltenes Element recyceln
        return waagrecht ? (ausmass.Height, ausmass.Width) : (ausmass.Width, ausmass.Height);
    }

    /// <summary>
    /// Stores an item's rectangle in extent coordinates, measuring and keeping it first if needed;
    /// cross and along arguments are mapped to x, y, width and height for the orientation.
    /// </summary>
    internal void PlatziereElement(int index, double quer, double laengs, double querGroesse, double laengsGroesse)
    {
        if (!_neu.ContainsKey(index))
            MissElement(index, querGroesse, laengsGroesse, true);   // falls der Aufrufer nicht gemessen hat
        var e = _neu[index];
        e.Lage = _kontext.Waagrecht
            ? new Rect(laengs, quer, Math.Max(laengsGroesse, 0), Math.Max(querGroesse, 0))
            : new Rect(quer, laengs, Math.Max(querGroesse, 0), Math.Max(laengsGroesse, 0));
        e.Platziert = true;
        // Eintrag is a struct, so the modified copy must be written back or the rectangle is lost.
        _neu[index] = e;
    }

    // ------------------------------------------------------------------ Realisieren und Recyceln

    private UIElement Realisiere(int index)
    {
        var datensatz = LiesElement(index);
        UIElement element;
        // A data item that is itself a UIElement is shown directly if it has no parent or already
        // belongs to this panel; one held by another parent is wrapped in a presenter as content.
        if (datensatz is UIElement schonFertig && (schonFertig.VisualParent is null || ReferenceEquals(schonFertig.VisualParent, this)))
        {
            if (schonFertig.VisualParent is null)
                Children.Add(schonFertig);
            schonFertig.Visibility = Visibility.Visible;
            element = schonFertig;
        }
        else
        {
            ContentPresenter darsteller;
            if (_vorrat.Count > 0)
            {
                // Pooled presenters are still children, only collapsed.
                darsteller = _vorrat.Pop();
                darsteller.Visibility = Visibility.Visible;
            }
            else
            {
                darsteller = new ContentPresenter();
                // Registering it makes it recyclable in Gib.
                _darsteller.Add(darsteller);
                Children.Add(darsteller);
            }
            // Template, content and data context are set on every realization, so a reused
            // presenter shows the new item.
            darsteller.ContentTemplate = ItemTemplate;
            darsteller.Content = datensatz;
            darsteller.DataContext = datensatz;
            element = darsteller;
        }
        ElementPrepared?.Invoke(this, new ItemsRepeaterElementPreparedEventArgs(element, index));
        return element;
    }

    private void Gib(UIElement element)
    {
        // Fires before the element is pooled or removed, for presenters and direct elements alike.
        ElementClearing?.Invoke(this, new ItemsRepeaterElementClearingEventArgs(element));
        // Pooled presenters stay in Children, collapsed with empty content; direct UIElement items
        // are removed.
        if (element is ContentPresenter darsteller && _darsteller.Contains(darsteller))
        {
            darsteller.Content = null;
            darsteller.Visibility = Visibility.Collapsed;
            _vorrat.Push(darsteller);
        }
        else
            Children.Remove(element);
    }

    private object? LiesElement(int index)
    {
        try
        {
            return _elemente[index];
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;                                        // nicht zu erwarten; nur Ausweichen
        }
    }

    // ------------------------------------------------------------------ Auflistungsänderungen

    private void ElementeGeaendert(NotifyCollectionChangedEventArgs e)
    {
        // First affected index for the layout state: Add uses the new start, Move the lower of
        // both starts (7 to 3 gives 3), Reset -1, Remove and Replace the old start.
        var ab = e.Action switch
        {
            NotifyCollectionChangedAction.Add => e.NewStartingIndex,
            NotifyCollectionChangedAction.Move => Math.Min(e.OldStartingIndex, e.NewStartingIndex),
            NotifyCollectionChangedAction.Reset => -1,
            _ => e.OldStartingIndex,                                         // Remove/Replace
        };
        // Skipped while no state exists; the next measure then creates a new one.
        _layoutMitZustand?.ElementeGeaendert(_zustand, ab);
        AllesZurueck(false);
    }

    private void AllesZurueck(bool vorratLeeren)
    {
        foreach (var (_, e) in _aktiv)
            Gib(e.Element);
        _aktiv.Clear();
        if (vorratLeeren)
            BeschneideVorrat(0);
        InvalidateMeasure();
    }

    private void BeschneideVorrat(int hoechstens)
    {
        // Pops until at most the given number remain; 0 empties the pool.
        while (_vorrat.Count > hoechstens)
        {
            var d = _vorrat.Pop();
            _darsteller.Remove(d);
            Children.Remove(d);
        }
    }

    /// <summary>
    /// A null layout means the default layout, so the subscription follows the effective layout.
    /// </summary>
    private void LayoutGewechselt(VirtualizingLayout? alt, VirtualizingLayout? neu)
    {
        (alt ?? _standard).Geaendert -= LayoutGeaendert;
        (neu ?? _standard).Geaendert += LayoutGeaendert;
        InvalidateMeasure();
    }

    private void LayoutGeaendert(object? sender, EventArgs e)
    {
        _layoutMitZustand = null;                                            // um Layoutzustand neu anfragen
        InvalidateMeasure();
    }

    /// <summary>
    /// Per-item record: the element, its rectangle in extent coordinates and whether the layout
    /// placed it this pass.
    /// </summary>
    private struct Eintrag(UIElement element)
    {
        public readonly UIElement Element = element;
        public Rect Lage;
        public bool Platziert;
    }
}

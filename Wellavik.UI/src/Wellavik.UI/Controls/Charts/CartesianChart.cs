/*
 * A chart control that lays out a title, a legend, two axes with ticks and labels, and a plot
 * area, then draws its series clipped to that area. It also handles pointer and keyboard input for
 * a value tracker, legend toggling, drag panning and wheel zooming. Changes to data or properties
 * go through DatenGeaendert, which restarts the animation and invalidates arrange, so
 * ArrangeOverride runs Setze. Setze stacks the series, gathers their data spans, computes axis
 * ranges and pixel mappings, sets baselines and fills the cached line, text and legend lists that
 * OnRender only replays. Input handlers read _plot and the legend list from the last arrange, so
 * their hit tests follow the layout of the most recent pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Charts;

/// <summary>
/// Ein Zeichnungsbereich mit Achsen, in den Datenreihen unterschiedlicher
/// Art gelegt werden.
/// </summary>
public class CartesianChart : Control
{
    /// <summary><see cref="LegendPosition"/>.</summary>
    public static readonly WellavikProperty<LegendPosition> LegendPositionProperty
        = WellavikProperty.Register<CartesianChart, LegendPosition>(nameof(LegendPosition),
            new PropertyMetadata<LegendPosition>(LegendPosition.Bottom)
            {
                Geaendert = (o, _, _) => ((CartesianChart)o).InvalidateArrange(),
            });
    /// <summary><see cref="ZoomMode"/>.</summary>
    public static readonly WellavikProperty<ZoomMode> ZoomModeProperty
        = WellavikProperty.Register<CartesianChart, ZoomMode>(nameof(ZoomMode),
            new PropertyMetadata<ZoomMode>(ZoomMode.None));

    /// <summary><see cref="IsAnimated"/>.</summary>
    public static readonly WellavikProperty<bool> IsAnimatedProperty
        = WellavikProperty.Register<CartesianChart, bool>(nameof(IsAnimated),
            new PropertyMetadata<bool>(true));
    /// <summary><see cref="ShowTracker"/>.</summary>
    public static readonly WellavikProperty<bool> ShowTrackerProperty
        = WellavikProperty.Register<CartesianChart, bool>(nameof(ShowTracker),
            new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((CartesianChart)o).Verfolge(null) });

    /// <summary><see cref="Title"/>.</summary>
    public static readonly WellavikProperty<string?> TitleProperty
        = WellavikProperty.Register<CartesianChart, string?>(nameof(Title),
            new PropertyMetadata<string?>(null) { Geaendert = (o, _, _) => ((CartesianChart)o).DatenGeaendert() });
    /// <summary><see cref="PlotBackground"/>.</summary>
    public static readonly WellavikProperty<Brush?> PlotBackgroundProperty
        = WellavikProperty.Register<CartesianChart, Brush?>(nameof(PlotBackground),
            new PropertyMetadata<Brush?>(null) { Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual() });

    /// <summary>Höchstzahl der Punkte je Reihe in der Datenbeschreibung.</summary>
    public const int MaxBeschriebenePunkte = 50;
    /// <summary>
    /// Outer margin in pixels on every side, also used as the gap below the title.
    /// </summary>
    private const double Abstand = 8;
    /// <summary>
    /// Length of tick marks in pixels; label and title offsets are also measured from the tick's
    /// end.
    /// </summary>
    private const double TickLaenge = 4;

    /// <summary>
    /// Class handlers are registered once for the type, so every instance reacts to these routed
    /// events; each handler checks e.Handled itself where that matters.
    /// </summary>
    static CartesianChart()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CartesianChart), UIElement.KeyDownEvent,
            (s, e) => ((CartesianChart)s).Taste(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CartesianChart), UIElement.PointerMovedEvent,
            (s, e) => ((CartesianChart)s).Bewegt(e), false);
        // Leaving the control clears the tracker, because Verfolge(null) resolves to index -1.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CartesianChart), UIElement.PointerExitedEvent,
            (s, _) => ((CartesianChart)s).Verfolge(null), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CartesianChart), UIElement.PointerPressedEvent,
            (s, e) => ((CartesianChart)s).Gedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CartesianChart), UIElement.PointerReleasedEvent,
            (s, e) => ((CartesianChart)s).Losgelassen(e), false);
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(CartesianChart), UIElement.PointerWheelChangedEvent,
            (s, e) => ((CartesianChart)s).Rad(e), false);
        EventManager.RegisterClassHandler<TappedEventArgs>(typeof(CartesianChart), UIElement.DoubleTappedEvent,
            (s, e) => ((CartesianChart)s).Doppelt(e), false);
    }

    public CartesianChart()
    {
        EigeneRichtung();
        Automation.Rolle = AutomationRolle.Bild;
        // The collection is given this chart as its owner.
        Series = new ChartSeriesCollection(this);
        // Both axes start as numeric; with _xAutomatisch set, the XAxis getter may later replace
        // this one with a CategoryAxis.
        _x = new NumericAxis { Besitzer = this, Position = AxisPosition.Bottom };
        _y = new NumericAxis { Besitzer = this, Position = AxisPosition.Left };
        _xAutomatisch = true;
    }

    /// <summary>
    /// Legend entries placed by Legendensatz.Lege during arrange and used both for drawing and for
    /// click hit tests in Gedrueckt.
    /// </summary>
    private readonly List<LegendEntry> _legende = new();
    private readonly List<(TextLayout Layout, Point Ort, bool Klickbar)> _legendenTexte = new();
    /// <summary>
    /// Filled in step with the legend texts in LegeLegende, so a legend index n from
    /// Legendensatz.Treffer maps to the series at position n here; only series with a non-empty
    /// title appear.
    /// </summary>
    private readonly List<ChartSeries> _legendenReihen = new();
    /// <summary>
    /// Axis labels and titles positioned by Setze; OnRender draws them with the current foreground.
    /// </summary>
    private readonly List<(TextLayout Layout, Point Ort)> _texte = new();
    /// <summary>
    /// Netz marks grid lines, which are drawn before the series; axis lines and ticks (Netz false)
    /// are drawn after them, on top.
    /// </summary>
    private readonly List<(Point A, Point B, bool Netz)> _linien = new();

    private string? _trackerText;
    private TextLayout? _trackerLayout;
    private Point _zeiger;
    /// <summary>
    /// An active drag: pointer id, press point and both axis ranges at press time; non-null only
    /// between a captured press and its release.
    /// </summary>
    private (uint Id, Point Start, (double Min, double Max) X0, (double Min, double Max) Y0)? _zieht;
    private Animationslauf? _lauf;
    /// <summary>
    /// Pixel baselines from SetzeBasis, the starting point of the grow-in animation in AnimiertX
    /// and AnimiertY.
    /// </summary>
    private double _basisX;
    private double _basisY;

    private Axis _x;
    private Axis _y;
    /// <summary>
    /// Plot rectangle from the last Setze; used for clipping the series and for every pointer hit
    /// test.
    /// </summary>
    private Rect _plot;
    private Pen? _achsenStift;
    private Pen? _gitterStift;
    /// <summary>
    /// The foreground brush the cached pens were built from; a different reference triggers new
    /// pens in OnRender.
    /// </summary>
    private Brush? _stiftFarbe;
    private bool _xAutomatisch;
    private bool _yAutomatisch = true;

    public LegendPosition LegendPosition
    {
        get => GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    public ZoomMode ZoomMode
    {
        get => GetValue(ZoomModeProperty);
        set => SetValue(ZoomModeProperty, value);
    }

    public bool IsAnimated
    {
        get => GetValue(IsAnimatedProperty);
        set => SetValue(IsAnimatedProperty, value);
    }

    public bool ShowTracker
    {
        get => GetValue(ShowTrackerProperty);
        set => SetValue(ShowTrackerProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Brush? PlotBackground
    {
        get => GetValue(PlotBackgroundProperty);
        set => SetValue(PlotBackgroundProperty, value);
    }

    public ChartSeriesCollection Series { get; }

    /// <summary>
    /// The getter has a side effect: while no axis was set explicitly, it swaps to a CategoryAxis
    /// as soon as any series is categorical and back to a NumericAxis when none is. Setze reads it
    /// on every arrange, so the swap happens there.
    /// </summary>
    public Axis XAxis
    {
        get
        {
            var kategorisch = Series.Any(static r => r.Kategorisch);
            if (_xAutomatisch && kategorisch != (_x is CategoryAxis))
                Tausche(ref _x, kategorisch ? new CategoryAxis() : new NumericAxis(), AxisPosition.Bottom, true);
            return _x;
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // An explicitly assigned axis turns off the automatic switch for good.
            _xAutomatisch = false;
            Tausche(ref _x, value, AxisPosition.Bottom);
        }
    }

    public Axis YAxis
    {
        get
        {
            // Horizontal series put their categories on Y, so Y switches to a CategoryAxis when
            // any series is horizontal.
            var waagrecht = Series.Any(static r => r.Waagrecht);
            if (_yAutomatisch && waagrecht != (_y is CategoryAxis))
                Tausche(ref _y, waagrecht ? new CategoryAxis() : new NumericAxis(), AxisPosition.Left, true);
            return _y;
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _yAutomatisch = false;
            Tausche(ref _y, value, AxisPosition.Left);
        }
    }

    /// <summary>Der Zeichnungsbereich innerhalb der Achsen.</summary>
    public Rect PlotArea => _plot;

    /// <summary>
    /// Enforces single ownership: an axis already owned by another chart throws. The old axis is
    /// detached before the new one is attached and positioned. An automatic swap only re-runs
    /// layout, while an explicit one also restarts the animation through DatenGeaendert; assigning
    /// the same instance does nothing.
    /// </summary>
    private void Tausche(ref Axis feld, Axis neu, AxisPosition position, bool automatisch = false)
    {
        if (ReferenceEquals(feld, neu)) return;
        if (neu.Besitzer is not null && !ReferenceEquals(neu.Besitzer, this))
            throw new InvalidOperationException("Die Achse gehört schon zu einem Diagramm.");
        feld.Besitzer = null;
        neu.Besitzer = this;
        neu.Position = position;
        feld = neu;
        if (automatisch)
        {
            InvalidateArrange();
            return;
        }
        DatenGeaendert();
    }

    /// <summary>
    /// The animation is started before layout is invalidated, so the next arrange already sees its
    /// progress.
    /// </summary>
    internal void DatenGeaendert()
    {
        StarteAnimation();
        InvalidateArrange();
        InvalidateVisual();
    }

    /// <summary>
    /// Der Index des Punkts, an dem der Zeiger haftet; <c>-1</c>, wenn keiner
    /// in Reichweite liegt (<see cref="ShowTracker"/>).
    /// </summary>
    public int TrackerIndex => _trackerIndex;

    /// <summary>Der Anzeigetext des Zeigers, zur Kontrolle.</summary>
    public string? TrackerText => _trackerText;

    /// <summary>Die Achsenbereiche zurück auf den Rechenbereich bringen.</summary>
    public void ResetZoom()
    {
        // Zoom ranges only take effect when Setze recomputes the axes, so arrange is invalidated
        // as well as the visual.
        _x.Zoom = _y.Zoom = (double.NaN, double.NaN);
        InvalidateArrange();
        InvalidateVisual();
    }

    /// <summary>Der Fortschritt der Animation (0 zu Beginn, 1 am Ende).</summary>
    internal double Fortschritt => _lauf?.Fortschritt ?? 1;

    /// <summary>
    /// Einen y-Bildpunkt in die gerade laufende Animation führen: zu Beginn
    /// am Achsgrundwert, am Ende unverändert.
    /// </summary>
    internal double AnimiertY(double pixel)
        => _basisY + (pixel - _basisY) * Fortschritt;

    /// <summary>
    /// Linear interpolation from the baseline. Example: base 200, target pixel 100, progress 0.25
    /// gives 200 + (100 − 200) · 0.25 = 175.
    /// </summary>
    internal double AnimiertX(double pixel)
        => _basisX + (pixel - _basisX) * Fortschritt;

    /// <summary>
    /// Does nothing when IsAnimated is false; otherwise one run object is created lazily and
    /// reused, and its callback invalidates arrange and visual.
    /// </summary>
    private void StarteAnimation()
    {
        if (!IsAnimated) return;
        (_lauf ??= new Animationslauf(this, () =>
        {
            InvalidateArrange();
            InvalidateVisual();
        })).Starte();
    }

    /// <summary>
    /// Die Legende an den Rand legen und deren Maß liefern.
    /// </summary>
    private double LegeLegende(Size groesse, double oben, Func<string, TextLayout?> satz)
    {
        // Only series with a non-empty Title get a legend entry.
        var sätze = new List<(string Text, Brush Farbe, bool Sichtbar, TextLayout Layout)>();
        _legendenReihen.Clear();
        foreach (var r in Series)
        {
            if (r.Title is not { Length: > 0 } h) continue;
            sätze.Add((h, r.Legendenfarbe, r.IsVisible, satz(h)!));
            _legendenReihen.Add(r);
        }
        // The legend area starts below the title and keeps the outer margin on the left, right and
        // bottom; width and height are clamped to zero for tiny sizes.
        var bereich = new Rect(Abstand, oben, Math.Max(0, groesse.Width - 2 * Abstand),
            Math.Max(0, groesse.Height - oben - Abstand));
        // The returned value is the space taken along the legend's edge; Setze adds it to that
        // side's margin.
        return Legendensatz.Lege(LegendPosition, bereich, sätze, _legende, _legendenTexte);
    }

    /// <summary>
    /// The baseline is the pixel of 0 when the axis accepts 0, otherwise of the axis minimum,
    /// clamped into the visible range. Example: range 10 to 50 with 0 valid clamps to 10, so bars
    /// grow from the plot's edge. It must run after SetzePixel.
    /// </summary>
    private void SetzeBasis()
    {
        double Grund(Axis a)
            => a.ToPixel(Math.Clamp(a.Gueltig(0) ? 0 : a.ActualMinimum, a.ActualMinimum, a.ActualMaximum));
        double basisX = Grund(_x), basisY = Grund(_y);
        _basisX = basisX;
        _basisY = basisY;
    }

    /// <summary>
    /// A move by the pointer that started the current drag pans; any other move updates the
    /// tracker.
    /// </summary>
    private void Bewegt(PointerEventArgs e)
    {
        var p = e.PositionIn(this);
        if (_zieht is (var id, var start, var x0, var y0) && id == e.ZeigerId)
            Verschiebe(start, p, x0, y0);
        else
            Verfolge(p);
    }

    /// <summary>
    /// Nearest index comes from the first visible, non-empty series, read from the X pixel, or from
    /// the Y pixel when any visible series is horizontal. A null point, a disabled tracker or a
    /// point outside the plot yields -1; _zeiger is only updated inside the plot.
    /// </summary>
    private void Verfolge(Point? p)
    {
        var index = -1;
        if (p is { } punkt && ShowTracker && _plot.Contains(punkt))
        {
            var waagrecht = Series.Any(static r => r.IsVisible && r.Waagrecht);
            var reihe = Series.FirstOrDefault(static r => r.IsVisible && r.Count > 0);
            if (reihe is not null)
                index = reihe.NaechsterIndex(
                    waagrecht ? _y.FromPixel(punkt.Y) : _x.FromPixel(punkt.X));
            _zeiger = punkt;
        }
        Zeige(index);
    }

    /// <summary>
    /// The header label comes from the first visible series that has this index: category label by
    /// index for horizontal charts, else the label of that point's X. Each series with a finite Y
    /// then adds a line "Title: value". Returns null when no visible series reaches the index.
    /// </summary>
    private string? Trackertext(int index)
    {
        if (index < 0) return null;
        var waagrecht = Series.Any(static r => r.IsVisible && r.Waagrecht);
        var sb = new StringBuilder();
        var kopf = false;
        foreach (var r in Series)
        {
            if (!r.IsVisible || index >= r.Count) continue;
            if (!kopf)
            {
                kopf = true;
                var titel = waagrecht ? _y.Beschriftung(index) : _x.Beschriftung(r[index].X);
                if (titel.Length > 0) sb.Append(titel);
            }
            if (!double.IsFinite(r[index].Y)) continue;
            if (sb.Length > 0) sb.Append('\n');
            if (r.Title is { Length: > 0 } name) sb.Append(name).Append(": ");
            sb.Append((waagrecht ? _x : _y).Beschriftung(r[index].Y));
        }
        return kopf ? sb.ToString() : null;
    }

    /// <summary>
    /// A missing text forces index -1. Nothing is repainted when index and text are unchanged.
    /// Without a resolvable font the layout stays null, so only markers and the guide line are
    /// drawn.
    /// </summary>
    private void Zeige(int index)
    {
        var text = Trackertext(index);
        if (text is null) index = -1;
        if (index == _trackerIndex && text == _trackerText) return;
        _trackerIndex = index;
        _trackerText = text;
        _trackerLayout = null;
        if (text is not null && TextElement.LoeseSchrift(this) is { } s)
            _trackerLayout = new TextFormatierer(TextElement.WirksameBibliothek(this)).Formatiere(
                text, s, TextElement.WirksameGroesse(this), double.PositiveInfinity,
                TextAusrichtung.Left);
        InvalidateVisual();
    }

    /// <summary>
    /// Only unmodified keys act. The range is the largest point count among visible series.
    /// Example: counts 5 and 8 with index 6 and Right give Math.Min(7, 7) = 7. Without an active
    /// tracker, arrow keys start at 0, and Escape is only handled while one is shown.
    /// </summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || e.Modifikatoren != 0) return;
        var anzahl = Series.Where(static r => r.IsVisible).Select(static r => r.Count).DefaultIfEmpty(0).Max();
        if (anzahl == 0) return;
        var index = _trackerIndex;
        int ziel;
        switch (e.Key)
        {
            case Key.Right or Key.Down: ziel = index < 0 ? 0 : Math.Min(anzahl - 1, index + 1); break;
            case Key.Left or Key.Up:    ziel = index < 0 ? 0 : Math.Max(0, index - 1); break;
            case Key.Home:              ziel = 0; break;
            case Key.End:               ziel = anzahl - 1; break;
            case Key.Escape when index >= 0: ziel = -1; break;
            default: return;
        }
        e.Handled = true;
        if (ziel >= 0)
        {
            // The first visible series that has the target index places _zeiger at that point, so
            // the tooltip appears next to it as it would for a pointer.
            var reihe = Series.FirstOrDefault(r => r.IsVisible && ziel < r.Count);
            if (reihe is not null)
            {
                var waagrecht = reihe.Waagrecht;
                var oben = reihe.Oben(ziel);
                _zeiger = waagrecht
                    ? new Point(_x.ToPixel(oben), _y.ToPixel(ziel))
                    : new Point(_x.ToPixel(reihe[ziel].X), _y.ToPixel(oben));
            }
        }
        Zeige(ziel);
        // The tracker text is announced politely to assistive technology, with its line breaks
        // flattened to spaces.
        if (_trackerText is { } t)
            Automation.Melde(t.Replace('\n', ' ').Replace(": ", ": ", StringComparison.Ordinal),
                AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// Series are numbered by position in the collection, hidden ones included, so an untitled
    /// third series is always named with 3. At most MaxBeschriebenePunkte points are listed per
    /// series, labelled by index on a CategoryAxis and by X otherwise; non-finite values appear as
    /// a dash and series are separated by ".\n".
    /// </summary>
    internal string Datenbeschreibung()
    {
        var sb = new StringBuilder();
        var nummer = 0;
        foreach (var r in Series)
        {
            nummer++;
            if (!r.IsVisible || r.Count == 0) continue;
            var (langsame, schnelle) = r.Waagrecht ? (_y, _x) : (_x, _y);
            if (sb.Length > 0) sb.Append(".\n");
            sb.Append(r.Title is { Length: > 0 } name ? name : string.Format(CultureInfo.CurrentCulture,
                Standardtexte.Text(Standardtext.ReiheN), nummer)).Append(": ");
            for (int i = 0; i < r.Count && i < MaxBeschriebenePunkte; i++)
            {
                if (i > 0) sb.Append(", ");
                var titel = langsame is CategoryAxis ? langsame.Beschriftung(i) : langsame.Beschriftung(r[i].X);
                if (titel.Length > 0) sb.Append(titel).Append(' ');
                sb.Append(double.IsFinite(r[i].Y) ? schnelle.Beschriftung(r[i].Y) : "–");
            }
            if (r.Count > MaxBeschriebenePunkte) sb.Append(", …");
        }
        return sb.ToString();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CartesianChartAutomationPeer(this);

    /// <summary>
    /// Das Anziehen: zuerst den Legendeneintrag; sonst — bei eingeschaltetem
    /// <see cref="ZoomMode"/> — die Ziehung.
    /// </summary>
    private void Gedrueckt(PointerEventArgs e)
    {
        // Only a left-button press acts, and a hit on a legend entry toggles that series'
        // visibility before any drag is considered.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
        var p = e.PositionIn(this);
        var n = Legendensatz.Treffer(_legende, p);
        if (n >= 0 && n < _legendenReihen.Count)
        {
            var r = _legendenReihen[n];
            r.IsVisible = !r.IsVisible;
            e.Handled = true;
            return;
        }
        // A drag needs zooming enabled, a press inside the plot and a successful capture; the
        // ranges at press are stored so each move is computed from the start, not accumulated.
        if (ZoomMode == ZoomMode.None || !_plot.Contains(p) || !CapturePointer(e.ZeigerId)) return;
        _zieht = (e.ZeigerId, p, (_x.ActualMinimum, _x.ActualMaximum), (_y.ActualMinimum, _y.ActualMaximum));
        e.Handled = true;
    }

    private void Losgelassen(PointerEventArgs e)
    {
        // Only the pointer that started the drag ends it and releases the capture.
        if (_zieht is not (var id, _, _, _) || id != e.ZeigerId) return;
        _zieht = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    /// <summary>Die Ziehung: die Achsenbereiche mit der Verrückung.</summary>
    private void Verschiebe(Point start, Point jetzt, (double Min, double Max) x0, (double Min, double Max) y0)
    {
        // ZoomMode decides which axes follow the drag.
        if (ZoomMode is ZoomMode.X or ZoomMode.Both)
            VerschiebeAchse(_x, x0, start.X, jetzt.X);
        if (ZoomMode is ZoomMode.Y or ZoomMode.Both)
            VerschiebeAchse(_y, y0, start.Y, jetzt.Y);
        InvalidateArrange();
        InvalidateVisual();
    }

    private void Rad(PointerWheelEventArgs e)
    {
        // Wheel zoom needs zooming enabled, a nonzero vertical delta and a pointer inside the
        // plot.
        if (e.Handled || ZoomMode == ZoomMode.None || e.RadY == 0) return;
        var p = e.PositionIn(this);
        if (!_plot.Contains(p)) return;
        // Example: RadY 1 gives 1.25^-1 = 0.8, a 20% narrower span; RadY -1 gives 1.25, a wider
        // one.
        var faktor = Math.Pow(1.25, -e.RadY);
        if (ZoomMode is ZoomMode.X or ZoomMode.Both) Zoome(_x, p.X);
        if (ZoomMode is ZoomMode.Y or ZoomMode.Both) Zoome(_y, p.Y);
        InvalidateArrange();
        InvalidateVisual();
        e.Handled = true;

        // Zooms about the value under the pointer in normalised units. Example: range 0 to 100,
        // pointer at 40 and factor 0.8 give 40 − 32 = 8 and 40 + 48 = 88. A span at or below 1e-9
        // · max(|anfang|, 1), or a NaN span, is rejected and the range stays.
        void Zoome(Axis a, double pixel)
        {
            var anfang = a.Normiert(a.FromPixel(pixel));
            var von = a.Normiert(a.ActualMinimum);
            var bis = a.Normiert(a.ActualMaximum);
            var neuMin = anfang - (anfang - von) * faktor;
            var neuMax = anfang + (bis - anfang) * faktor;
            if (!(neuMax - neuMin > Math.Max(Math.Abs(anfang), 1) * 1e-9)) return;
            a.Zoom = (a.Entnormiert(neuMin), a.Entnormiert(neuMax));
        }
    }

    private void Doppelt(TappedEventArgs e)
    {
        // Double tap inside the plot resets the zoom only while zooming is enabled.
        if (ZoomMode == ZoomMode.None || !_plot.Contains(e.PositionIn(this))) return;
        ResetZoom();
        e.Handled = true;
    }

    private void ZeichneTracker(DrawingContext dc, Brush vordergrund)
    {
        // Draws nothing without a tracker index, text, or a visible series long enough to have
        // that index.
        if (_trackerIndex < 0 || _trackerText is null) return;
        if (!Series.Any(r => r.IsVisible && r.Count > _trackerIndex)) return;
        var waagrecht = Series.Any(static r => r.IsVisible && r.Waagrecht);
        var farbe = vordergrund is SolidColorBrush b ? b.Color : Color.FromRgb(0, 0, 0);
        // The guide line and tooltip border use the foreground colour at half alpha.
        var hilfslinie = new Pen(new SolidColorBrush(Color.FromArgb(0x80, farbe.R, farbe.G, farbe.B)));
        // Marken an der Stelle jeder Reihe; bei Säulen entfällt der Kreis.
        foreach (var reihe in Series)
        {
            if (!reihe.IsVisible || _trackerIndex >= reihe.Count) continue;
            var wert = reihe.Oben(_trackerIndex);
            var schnelle = waagrecht ? _x : _y;
            if (!schnelle.Gueltig(wert)) continue;
            // Markers sit at Oben for the index, skipping values the value axis rejects; column
            // series get no circle.
            var marke = waagrecht
                ? new Point(_x.ToPixel(wert), _y.ToPixel(_trackerIndex))
                : new Point(_x.ToPixel(reihe[_trackerIndex].X), _y.ToPixel(wert));
            if (reihe is not SaeulenBasis) dc.DrawEllipse(reihe.Legendenfarbe, null, marke, 4, 4);
        }
        // Die Hilfslinie an der Stelle des Punkts.
        var linienLage = waagrecht ? _y.ToPixel(_trackerIndex)
            : _x.ToPixel(Series.First(r => r.IsVisible && r.Count > _trackerIndex)[_trackerIndex].X);
        if (waagrecht) dc.DrawLine(hilfslinie, new Point(_plot.Left, linienLage), new Point(_plot.Right, linienLage));
        else dc.DrawLine(hilfslinie, new Point(linienLage, _plot.Top), new Point(linienLage, _plot.Bottom));
        // Das Blättchen am Zeiger, in die Zeichnung geklippt.
        if (_trackerLayout is not { } lay) return;
        // The tooltip sits 12 px right of and below the pointer and flips to the other side on an
        // axis where it would run past Bounds.
        var x = _zeiger.X + 12; var y = _zeiger.Y + 12;
        if (x + lay.Breite + 12 > Bounds.Width) x = _zeiger.X - 12 - lay.Breite - 12;
        if (y + lay.Hoehe + 8 > Bounds.Height) y = _zeiger.Y - 12 - lay.Hoehe - 8;
        var bereich = new Rect(x, y, lay.Breite + 12, lay.Hoehe + 8);
        // A light foreground, with channel sum above 0x180, gets a dark box; otherwise a
        // near-white box.
        var hell = farbe.R + farbe.G + farbe.B > 0x180;
        dc.DrawRoundedRectangle(new SolidColorBrush(hell ? Color.FromArgb(0xEE, 0x20, 0x20, 0x20)
            : Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)), hilfslinie, bereich, 4, 4);
        TextZeichner.DrawTextLayout(dc, vordergrund, lay, new Point(bereich.X + 6, bereich.Y + 4));
    }

    /// <summary>
    /// -1 means no point is tracked.
    /// </summary>
    private int _trackerIndex = -1;

    /// <summary>Die Legende, zur Kontrolle.</summary>
    public IReadOnlyList<LegendEntry> Legende => _legende;

    /// <summary>
    /// Takes all offered space and falls back to 400 by 300 on an infinite axis.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar)
        => new Size(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 400,
            double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 300);

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Layout is rebuilt on every arrange pass, so the cached lists always match the final
        // size.
        Setze(endgroesse);
        return endgroesse;
    }

    /// <summary>
    /// Layout order matters: axes resolved, series coloured and stacked, spans gathered, margins
    /// grown by title, legend and labels, axes computed and mapped to pixels, baselines set, series
    /// prepared and axis drawings cached.
    /// </summary>
    private void Setze(Size groesse)
    {
        _texte.Clear();
        _linien.Clear();
        // Reading the properties here applies any automatic axis switch before ranges are
        // computed.
        var xa = XAxis;
        var ya = YAxis;
        for (int i = 0; i < Series.Count; i++)
            Series[i].Palettenfarbe = Chartpalette.Farbe(i);
        // Stacking runs first so the Basis and Faktor it sets are current when series report their
        // spans.
        Stapele();
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        foreach (var r in Series)
        {
            if (!r.IsVisible) continue;
            r.Spanne(xa, ya, ref xMin, ref xMax, ref yMin, ref yMax);
        }
        // With no visible data the min stays above the max, so both axes get NaN limits.
        if (xMin > xMax) { xMin = yMin = double.NaN; xMax = yMax = double.NaN; }

        var texte = TextElement.LoeseSchrift(this);
        var formatierer = texte is null ? null : new TextFormatierer(TextElement.WirksameBibliothek(this));
        var grösseText = TextElement.WirksameGroesse(this);
        // Returns null without a font or for empty text; faktor scales the font size, as 1.3 for
        // the title.
        TextLayout? satz(string text, double faktor = 1) => formatierer is null || text.Length == 0
            ? null : formatierer.Formatiere(text, texte!, grösseText * faktor, double.PositiveInfinity,
                TextAusrichtung.Left);

        var links = Abstand; var rechts = Abstand; var oben = Abstand; var unten = Abstand;
        TextLayout? TitelLayout = null;
        if (Title is { Length: > 0 } ts)
        {
            TitelLayout = satz(ts, 1.3);
            if (TitelLayout is not null)
            {
                _texte.Add((TitelLayout, new Point(Math.Max(0, (groesse.Width - TitelLayout.Breite) / 2), oben)));
                oben += TitelLayout.Hoehe + Abstand;
            }
        }
        var legende = LegeLegende(groesse, oben, s => satz(s));
        switch (LegendPosition)
        {
            case LegendPosition.Top: oben += legende; break;
            case LegendPosition.Bottom: unten += legende; break;
            case LegendPosition.Left: links += legende; break;
            case LegendPosition.Right: rechts += legende; break;
        }
        // Left edge after the legend, where the Y axis title is placed.
        var unterAchse = links;
        // Height of one label line, with 1.2 times the font size as fallback.
        var haelt = satz("0", 1)?.Hoehe ?? grösseText * 1.2;
        // Only an estimate: Y ticks must be computed before the label width that shapes the left
        // margin is known.
        var höheH = Math.Max(1, groesse.Height - oben - unten - haelt * 2);
        var breiteText = Math.Max(1, groesse.Width - links - rechts - 60);

        var teilt = Series.Any(static r => r.IsVisible && r.Waagrecht);
        ya.Berechne(yMin, yMax, true, Hoechstens(höheH, haelt * 2.5));

        // The widest Y tick label sets the space reserved left of the plot.
        double beschriftungsBreite = 0;
        if (ya.IsVisible)
        {
            foreach (var t in ya.Ticks)
                beschriftungsBreite = Math.Max(beschriftungsBreite, satz(ya.Beschriftung(t))?.Breite ?? 0);
        }
        TextLayout? yTitelLayout = ya.IsVisible && ya.Title is { Length: > 0 } yTitel ? satz(yTitel) : null;
        if (ya.IsVisible)
            links += beschriftungsBreite + TickLaenge + 4 + (yTitelLayout is null ? 0 : yTitelLayout.Hoehe + 4);
        TextLayout? xTitelLayout = xa.IsVisible && xa.Title is { Length: > 0 } xTitel ? satz(xTitel) : null;
        if (xa.IsVisible)
            unten += haelt + TickLaenge + 4 + (xTitelLayout is null ? 0 : xTitelLayout.Hoehe + 4);
        breiteText = Math.Max(1, groesse.Width - links - rechts);
        höheH = Math.Max(1, groesse.Height - oben - unten);
        // X ticks need at least 80 px, or the widest Y label plus 24 when that is larger.
        xa.Berechne(xMin, xMax, teilt, Hoechstens(breiteText, Math.Max(80, beschriftungsBreite + 24)));
        _plot = new Rect(links, oben, breiteText, höheH);
        xa.SetzePixel(_plot.Left, _plot.Right);
        // Y maps to pixels from bottom to top, so larger values are drawn higher.
        ya.SetzePixel(_plot.Bottom, _plot.Top);
        // Baselines need the final pixel mapping, and series are prepared only after it.
        SetzeBasis();
        foreach (var r in Series)
            if (r.IsVisible) r.Vorbereite(this);

        if (ya.IsVisible)
        {
            _linien.Add((new Point(_plot.Left, _plot.Top), new Point(_plot.Left, _plot.Bottom), false));
            foreach (var t in ya.Ticks)
            {
                var py = ya.ToPixel(t);
                _linien.Add((new Point(_plot.Left - TickLaenge, py), new Point(_plot.Left, py), false));
                if (ya.ShowGridLines)
                    _linien.Add((new Point(_plot.Left, py), new Point(_plot.Right, py), true));
                var lay = satz(ya.Beschriftung(t));
                if (lay is not null)
                    _texte.Add((lay, new Point(_plot.Left - TickLaenge - 4 - lay.Breite, py - lay.Hoehe / 2)));
            }
            if (yTitelLayout is not null)
                _texte.Add((yTitelLayout, new Point(unterAchse, _plot.Top + (_plot.Height - yTitelLayout.Hoehe) / 2)));
        }
        if (xa.IsVisible)
        {
            _linien.Add((new Point(_plot.Left, _plot.Bottom), new Point(_plot.Right, _plot.Bottom), false));
            // Right edge of the last placed X label; a label starting within 4 px of it is
            // dropped. Example: a label at 100 with width 30 forces the next one to start at 134
            // or later.
            double nächstesR = double.NegativeInfinity;
            foreach (var t in xa.Ticks)
            {
                var px = xa.ToPixel(t);
                _linien.Add((new Point(px, _plot.Bottom), new Point(px, _plot.Bottom + TickLaenge), false));
                if (xa.ShowGridLines)
                    _linien.Add((new Point(px, _plot.Top), new Point(px, _plot.Bottom), true));
                var lay = satz(xa.Beschriftung(t));
                if (lay is null) continue;
                // Labels are clamped to stay inside the control's width.
                var x = Math.Clamp(px - lay.Breite / 2, 0, Math.Max(0, groesse.Width - lay.Breite));
                if (x < nächstesR + 4) continue;   // überlappende Beschriftungen entfallen
                _texte.Add((lay, new Point(x, _plot.Bottom + TickLaenge + 2)));
                nächstesR = x + lay.Breite;
            }
            if (xTitelLayout is not null)
                _texte.Add((xTitelLayout, new Point(_plot.Left + (_plot.Width - xTitelLayout.Breite) / 2, _plot.Bottom + TickLaenge + 4 + haelt + 4)));
        }
    }

    /// <summary>
    /// Die Stapelung: jede Reihe einer <see cref="ChartSeries.Stapelgruppe"/> wird auf
    /// die Summe der vorigen Reihen derselben Gruppe gelegt; Prozentreihen erhalten
    /// ihre Faktoren, und die Säulenreihen werden auf Gruppen verteilt.
    /// </summary>
    private void Stapele()
    {
        // First pass: per stack group, sums absolute finite values of visible percent series at
        // each index.
        var summen = new Dictionary<object, double[]>();
        foreach (var r in Series)
        {
            // Every series is reset first, so hidden or ungrouped series keep no stale base or
            // factor.
            r.Basis = null; r.Faktor = null;
            if (!r.IsVisible || !r.Prozent || r.Stapelgruppe is not { } gruppe) continue;
            var top = Mindestens(summen, gruppe, r.Count);
            for (int i = 0; i < r.Count; i++)
                if (double.IsFinite(r[i].Y)) top[i] += Math.Abs(r[i].Y);
        }
        var kumuliert = new Dictionary<object, double[]>();
        foreach (var r in Series)
        {
            if (!r.IsVisible || r.Stapelgruppe is not { } gruppe) continue;
            int n = r.Count;
            if (r.Prozent && summen.TryGetValue(gruppe, out var s))
            {
                var faktor = new double[n];
                for (int i = 0; i < n; i++)
                    faktor[i] = i < s.Length && s[i] > 0 ? 100 / s[i] : 0;
                r.Faktor = faktor;
            }
            // Each series' base is the running total of earlier series in its group; non-finite
            // values leave the total unchanged.
            var top = Mindestens(kumuliert, gruppe, n);
            var basis = new double[n];
            for (int i = 0; i < n; i++)
            {
                basis[i] = top[i];
                double wert = r.Wert(i);
                if (double.IsFinite(wert)) top[i] += wert;
            }
            r.Basis = basis;
        }
        var gruppen = new List<object>();
        foreach (var r in Series)
        {
            if (!r.IsVisible || r is not SaeulenBasis saeule) continue;
            // Columns without a stack group key on themselves and get their own slot. Example: A
            // and B in group g and C without one give slots 0, 0 and 1, so Gruppen is 2.
            var schlüssel = saeule.Stapelgruppe ?? saeule;
            var n = gruppen.IndexOf(schlüssel);
            if (n < 0) { gruppen.Add(schlüssel); n = gruppen.Count - 1; }
            saeule.Gruppe = n;
        }
        foreach (var r in Series)
            if (r is SaeulenBasis saeule) saeule.Gruppen = Math.Max(1, gruppen.Count);
    }

    /// <summary>
    /// Returns the group's array, growing it by copying when a longer series arrives. Example: an
    /// existing length 3 with n = 5 gives a new length-5 array with the first three values kept.
    /// </summary>
    private static double[] Mindestens(Dictionary<object, double[]> tabelle, object schluessel, int n)
    {
        if (tabelle.TryGetValue(schluessel, out var a) && a.Length >= n) return a;
        var neu = new double[n];
        a?.CopyTo(neu, 0);
        tabelle[schluessel] = neu;
        return neu;
    }

    /// <summary>
    /// Die Zahl der Teilstriche, die mit dem Mindestabstand in die Länge passen.
    /// </summary>
    private static int Hoechstens(double laenge, double abstand)
        => Math.Clamp((int)(laenge / Math.Max(1, abstand)), 2, 1000);

    /// <summary>
    /// Paint order: control background, plot background, grid lines, series clipped to the plot,
    /// axis lines and ticks, texts, legend, then the tracker clipped to the control's bounds.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var hg = Background;
        if (hg is not null) dc.DrawRectangle(hg, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        var flaeche = PlotBackground;
        if (flaeche is not null) dc.DrawRectangle(flaeche, null, _plot);

        var vor = TextElement.WirksamerVordergrund(this);
        // Pens are rebuilt only when the foreground brush reference changes; axes use alpha 0x99
        // and the grid alpha 0x26 of that colour.
        if (!ReferenceEquals(vor, _stiftFarbe) || _achsenStift is null)
        {
            // Neue Stifte, wenn der Vordergrund sich geändert hat.
            _stiftFarbe = vor;
            var farbe = vor is SolidColorBrush b ? b.Color : Color.FromRgb(0, 0, 0);
            _achsenStift = new Pen(new SolidColorBrush(Color.FromArgb(0x99, farbe.R, farbe.G, farbe.B)));
            _gitterStift = new Pen(new SolidColorBrush(Color.FromArgb(0x26, farbe.R, farbe.G, farbe.B)));
        }
        foreach (var (a, b, netz) in _linien)
            if (netz) dc.DrawLine(_gitterStift!, a, b);

        dc.PushClip(_plot);
        foreach (var r in Series)
        {
            if (r.IsVisible) r.Zeichne(dc, this); }
        dc.Pop();
        foreach (var (a, b, netz) in _linien)
            if (!netz) dc.DrawLine(_achsenStift!, a, b);
        foreach (var (layout, ort) in _texte)
            TextZeichner.DrawTextLayout(dc, vor, layout, ort);
        Legendensatz.Zeichne(dc, _legende, _legendenTexte, vor);
        dc.PushClip(new Rect(0, 0, Bounds.Width, Bounds.Height));
        ZeichneTracker(dc, vor);
        dc.Pop();
    }

    /// <summary>Die Ziehung einer Achse (siehe <see cref="Verschiebe"/>).</summary>
    internal static void VerschiebeAchse(Axis a, (double Min, double Max) bereich, double von, double bis)
    {
        // The shift is measured in normalised units and applied to the range stored at press.
        // Example: with 10 units per 100 px, dragging 50 px right gives delta −5, so 0 to 100
        // becomes −5 to 95 and the content follows the pointer.
        var delta = a.Normiert(a.FromPixel(von)) - a.Normiert(a.FromPixel(bis));
        a.Zoom = (a.Entnormiert(a.Normiert(bereich.Min) + delta), a.Entnormiert(a.Normiert(bereich.Max) + delta));
    }
}

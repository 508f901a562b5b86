/*
 * Turns a series' data into cached pixel geometry in Vorbereite and strokes or fills that cache in
 * Zeichne, so Vorbereite must run before each draw after any data or axis change. Pixelpunkte maps
 * values to pixels and splits them into segments at invalid points. For many ascending points it
 * also thins them to at most four per pixel column. Pfad writes each segment as straight, stepped
 * or cubic Bézier lines, and Marke adds one closed shape per marker. AreaSeries hooks into
 * VorbereiteFlaeche and ZeichneFlaeche to fill beneath the line, and ScatterSeries changes the
 * defaults so only markers show.
 */
namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Liniendiagramm mit Ausdünnung, Glättung, Stufen und Marken.</summary>
public class LineSeries : ChartSeries
{
    /// <summary>Bezier-Glättung (0…1).</summary>
    public static readonly WellavikProperty<double> LineSmoothnessProperty = WellavikProperty.Register<LineSeries, double>(nameof(LineSmoothness),
        new PropertyMetadata<double>(0) { Begrenzung = static (_, w) => double.IsFinite(w) ? Math.Clamp(w, 0, 1) : 0, Geaendert = static (o, _, _) => ((LineSeries)o).Besitzer?.DatenGeaendert() });
    /// <summary>Stufen statt Linien.</summary>
    public static readonly WellavikProperty<bool> IsSteppedProperty = WellavikProperty.Register<LineSeries, bool>(nameof(IsStepped),
        new PropertyMetadata<bool>(false) { Geaendert = static (o, _, _) => ((LineSeries)o).Besitzer?.DatenGeaendert() });
    /// <summary>Markendurchmesser.</summary>
    public static readonly WellavikProperty<double> MarkerSizeProperty = WellavikProperty.Register<LineSeries, double>(nameof(MarkerSize),
        new PropertyMetadata<double>(0) { Begrenzung = static (_, w) => double.IsFinite(w) ? Math.Clamp(w, 0, 100) : 0, Geaendert = static (o, _, _) => ((LineSeries)o).Besitzer?.DatenGeaendert() });
    /// <summary>Markenform.</summary>
    public static readonly WellavikProperty<MarkerShape> MarkerShapeProperty = WellavikProperty.Register<LineSeries, MarkerShape>(nameof(MarkerShape),
        new PropertyMetadata<MarkerShape>(MarkerShape.Circle) { Geaendert = static (o, _, _) => ((LineSeries)o).Besitzer?.DatenGeaendert() });

    /// <inheritdoc cref="LineSmoothnessProperty"/>
    public double LineSmoothness { get => GetValue(LineSmoothnessProperty); set => SetValue(LineSmoothnessProperty, value); }
    /// <inheritdoc cref="IsSteppedProperty"/>
    public bool IsStepped { get => GetValue(IsSteppedProperty); set => SetValue(IsSteppedProperty, value); }
    /// <inheritdoc cref="MarkerSizeProperty"/>
    public double MarkerSize { get => GetValue(MarkerSizeProperty); set => SetValue(MarkerSizeProperty, value); }
    /// <inheritdoc cref="MarkerShapeProperty"/>
    public MarkerShape MarkerShape { get => GetValue(MarkerShapeProperty); set => SetValue(MarkerShapeProperty, value); }

    /// <summary>
    /// These hold the geometry built by Vorbereite; null means there is nothing to draw.
    /// </summary>
    private PathGeometry? _linie, _marken;
    /// <summary>
    /// The pen is reused across draws until the effective line brush instance or the thickness
    /// changes.
    /// </summary>
    private Pen? _stift;

    /// <summary>Tatsächlich gezeichnete Punkte (nach Ausdünnung).</summary>
    public int GezeichnetePunkte { get; private set; }
    private protected virtual Brush MarkenFuellung => Fill ?? WirksameLinie;

    internal override void Vorbereite(CartesianChart chart)
    {
        var segmente = Pixelpunkte(chart, out bool ausgeduennt);
        int gesamt = 0;
        foreach (var s in segmente) gesamt += s.Count;
        GezeichnetePunkte = gesamt;
        // With no valid points the caches are cleared, but VorbereiteFlaeche still runs so a
        // subclass can drop its old area too.
        if (gesamt == 0) { _linie = null; _marken = null; VorbereiteFlaeche(chart, segmente); return; }
        var b = new PathBuilder();
        // Every segment starts a new figure, so invalid values leave real gaps in the line.
        foreach (var s in segmente) Pfad(b, s, true);
        _linie = b.Build(FillRule.EvenOdd);
        _marken = null;
        // Markers sit at the thinned extremes only if no line is drawn (StrokeThickness ≤ 0);
        // otherwise thinned data gets no markers. The radius is half of MarkerSize.
        if (MarkerSize > 0 && (!ausgeduennt || StrokeThickness <= 0))
        {
            var m = new PathBuilder();
            foreach (var s in segmente)
                foreach (var p in s) Marke(m, p, MarkerSize / 2, MarkerShape);
            _marken = m.Build(FillRule.NonZero);
        }
        VorbereiteFlaeche(chart, segmente);
    }

    /// <summary>Flächenfüllung für die Fläche vorbereiten.</summary>
    private protected virtual void VorbereiteFlaeche(CartesianChart chart, List<List<Point>> abschnitte) { }
    /// <summary>Flächenfüllung zeichnen.</summary>
    private protected virtual void ZeichneFlaeche(DrawingContext dc) { }

    internal override void Zeichne(DrawingContext dc, CartesianChart chart)
    {
        // The area is drawn first so the line and markers lie on top of it.
        ZeichneFlaeche(dc);
        if (_linie is { } g && StrokeThickness > 0)
        {
            var stift = _stift;
            if (stift == null || !ReferenceEquals(stift.Brush, WirksameLinie) || stift.Thickness != StrokeThickness)
                stift = _stift = new Pen(WirksameLinie, StrokeThickness);
            dc.DrawGeometry(null, stift, g);
        }
        if (_marken is { } m) dc.DrawGeometry(MarkenFuellung, null, m);
    }

    /// <summary>
    /// When neu is true the first point opens a new figure; otherwise it is joined to the builder's
    /// current point by a line.
    /// </summary>
    private protected void Pfad(PathBuilder b, IReadOnlyList<Point> p, bool neu)
    {
        if (p.Count == 0) return;
        if (neu) b.MoveTo(p[0].X, p[0].Y); else b.LineTo(p[0].X, p[0].Y);
        double glaettung = LineSmoothness;
        for (int i = 1; i < p.Count; i++)
        {
            var a = p[i - 1]; var c = p[i];
            // Stepping wins over smoothing: each step goes horizontally at the old Y to the new X,
            // then vertically.
            if (IsStepped) { b.LineTo(c.X, a.Y); b.LineTo(c.X, c.Y); continue; }
            if (glaettung > 0 && p.Count > 2)
            {
                // The neighbours z and d are clamped at the ends, and control points follow the
                // chord between neighbours scaled by smoothness/6. For example, with smoothness 1,
                // z=(0,0), a=(10,0), c=(20,10) and d=(30,10), the control points are (13.33,1.67)
                // and (16.67,8.33).
                var z = p[Math.Max(0, i - 2)]; var d = p[Math.Min(p.Count - 1, i + 1)];
                b.CubicTo(a.X + (c.X - z.X) * glaettung / 6, a.Y + (c.Y - z.Y) * glaettung / 6,
                    c.X - (d.X - a.X) * glaettung / 6, c.Y - (d.Y - a.Y) * glaettung / 6, c.X, c.Y);
            }
            else b.LineTo(c.X, c.Y);
        }
    }

    /// <summary>Ausdünnung (min/max innerhalb des Pixels) und segmentierte Liste (ungültige Werte trennen).</summary>
    private protected List<List<Point>> Pixelpunkte(CartesianChart chart, out bool ausgeduennt)
    {
        var x = chart.XAxis; var y = chart.YAxis;
        int n = Count;
        var segmente = new List<List<Point>>();
        // Thinning applies only above two points per pixel of plot width, with width taken as at
        // least 1, and only for ascending X. For a width of 500 that means more than 1000 points.
        ausgeduennt = n > 2.0 * Math.Max(1, chart.PlotArea.Width) && Aufsteigend();
        List<Point>? jetzt = null;
        int spalte = int.MinValue;
        Point erster = default, klein = default, gross = default, letzter = default;
        int iKlein = 0, iGross = 0;
        for (int i = 0; i < n; i++)
        {
            double wx = this[i].X, wy = Oben(i);
            // An invalid X or Y flushes the open column and ends the segment, so the next valid
            // point starts a new segment.
            if (!x.Gueltig(wx) || !y.Gueltig(wy)) { EndeSpalte(); jetzt = null; continue; }
            if (jetzt == null) segmente.Add(jetzt = new List<Point>());
            var p = new Point(x.ToPixel(wx), chart.AnimiertY(y.ToPixel(wy)));
            if (!ausgeduennt) { jetzt.Add(p); continue; }
            // The pixel column is the floor of the pixel X, and a new column flushes the previous
            // one.
            int s = (int)Math.Floor(p.X);
            if (s != spalte)
            {
                EndeSpalte();
                spalte = s; erster = letzter = klein = gross = p; iKlein = iGross = i;
                continue;
            }
            letzter = p;
            // Smaller pixel Y means higher on screen; klein and gross track the extremes and their
            // data indices.
            if (p.Y < klein.Y) { klein = p; iKlein = i; }
            if (p.Y > gross.Y) { gross = p; iGross = i; }
        }
        EndeSpalte();
        return segmente;

        void EndeSpalte()
        {
            // Resetting spalte to int.MinValue makes a second call with no new column do nothing.
            if (jetzt == null || spalte == int.MinValue) return;
            jetzt.Add(erster);
            // Min and max are emitted in data order, and the checks below skip repeats. For
            // example, Y values 5, 9, 2, 6 in one column give 5, 9, 2, 6, while a column with a
            // single point gives just that point.
            var (a, b) = iKlein <= iGross ? (klein, gross) : (gross, klein);
            if (a != erster) jetzt.Add(a);
            if (b != a && b != letzter) jetzt.Add(b);
            if (letzter != erster && letzter != jetzt[^1]) jetzt.Add(letzter);
            spalte = int.MinValue;
        }
    }

    private bool Aufsteigend()
    {
        // A missing Points list counts as ascending. Non-finite X values are skipped, and equal X
        // values are allowed.
        if (Points == null) return true;
        double vorher = double.NegativeInfinity;
        for (int i = 0; i < Points.Count; i++)
        {
            double v = Points[i].X;
            if (!double.IsFinite(v)) continue;
            if (v < vorher) return false;
            vorher = v;
        }
        return true;
    }

    /// <summary>Formpfad.</summary>
    internal static void Marke(PathBuilder b, Point p, double r, MarkerShape form)
    {
        // Each shape is a closed figure centred on p with half-size r. The triangle's base sits at
        // 0.8r below the centre.
        switch (form)
        {
            case MarkerShape.Square:
                b.MoveTo(p.X - r, p.Y - r).LineTo(p.X + r, p.Y - r).LineTo(p.X + r, p.Y + r).LineTo(p.X - r, p.Y + r).Close();
                break;
            case MarkerShape.Diamond:
                b.MoveTo(p.X, p.Y - r).LineTo(p.X + r, p.Y).LineTo(p.X, p.Y + r).LineTo(p.X - r, p.Y).Close();
                break;
            case MarkerShape.Triangle:
                b.MoveTo(p.X, p.Y - r).LineTo(p.X + r, p.Y + r * 0.8).LineTo(p.X - r, p.Y + r * 0.8).Close();
                break;
            // The circle is built from four cubic arcs using the usual quarter-circle Bézier
            // constant (about 0.5523 × r).
            default: // Kreis
                b.MoveTo(p.X + r, p.Y)
                 .CubicTo(p.X + r, p.Y + r * 0.5522847498307936, p.X + r * 0.5522847498307936, p.Y + r, p.X, p.Y + r)
                 .CubicTo(p.X - r * 0.5522847498307936, p.Y + r, p.X - r, p.Y + r * 0.5522847498307936, p.X - r, p.Y)
                 .CubicTo(p.X - r, p.Y - r * 0.5522847498307936, p.X - r * 0.5522847498307936, p.Y - r, p.X, p.Y - r)
                 .CubicTo(p.X + r * 0.5522847498307936, p.Y - r, p.X + r, p.Y - r * 0.5522847498307936, p.X + r, p.Y).Close();
                break;
        }
    }
}

/// <summary>Flächendiagramm (Linie + geschlossene Fläche bis zur Basis; gestapelt oder überlagert).</summary>
public class AreaSeries : LineSeries
{
    /// <summary>Reihen gleichen Typs werden gestapelt.</summary>
    public static readonly WellavikProperty<bool> IsStackedProperty = WellavikProperty.Register<AreaSeries, bool>(nameof(IsStacked),
        new PropertyMetadata<bool>(false) { Geaendert = static (o, _, _) => ((AreaSeries)o).Besitzer?.DatenGeaendert() });

    /// <inheritdoc cref="IsStackedProperty"/>
    public bool IsStacked { get => GetValue(IsStackedProperty); set => SetValue(IsStackedProperty, value); }
    /// <summary>
    /// Only stacked area series share a group key; a non-stacked one returns null.
    /// </summary>
    internal override object? Stapelgruppe => IsStacked ? typeof(AreaSeries) : null;

    private PathGeometry? _flaeche;
    private (Brush Eingabe, Brush Durch) _durch;
    private Brush Flaechenfarbe
    {
        get
        {
            if (Fill is { } f) return f;
            // The translucent brush is rebuilt only when the palette brush instance changes. A
            // non-solid palette brush falls back to grey, and alpha 0x59 is about 35% opacity.
            if (!ReferenceEquals(_durch.Eingabe, Palettenfarbe))
            {
                var c = Palettenfarbe is SolidColorBrush s ? s.Color : Color.FromRgb(0x80, 0x80, 0x80);
                _durch = (Palettenfarbe, new SolidColorBrush(Color.FromArgb(0x59, c.R, c.G, c.B)));
            }
            return _durch.Durch;
        }
    }

    /// <summary>
    /// Markers use the line brush, since Fill is used for the area.
    /// </summary>
    private protected override Brush MarkenFuellung => WirksameLinie;

    private protected override void VorbereiteFlaeche(CartesianChart chart, List<List<Point>> abschnitte)
    {
        _flaeche = null;
        if (abschnitte.Count == 0) return;
        var basis = chart.YAxis;
        // The baseline is value 0 if the Y axis accepts it, otherwise the axis minimum. It is then
        // clamped to the axis range and converted to pixels.
        double boden = basis.ToPixel(Math.Clamp(basis.Gueltig(0) ? 0 : basis.ActualMinimum, basis.ActualMinimum, basis.ActualMaximum));
        var b = new PathBuilder();
        var x = chart.XAxis;
        foreach (var s in abschnitte)
        {
            if (s.Count == 0) continue;
            Pfad(b, s, true);
            // Without Basis the figure is closed straight down to the baseline under the segment's
            // last and first X.
            if (Basis == null) b.LineTo(s[^1].X, boden).LineTo(s[0].X, boden).Close();
            else
            {
                // untere Hülle: rückwärts über die wirklich vorhandenen Daten ihres Abschnitts
                for (int i = Count - 1; i >= 0; i--)
                {
                    double px = x.ToPixel(this[i].X);
                    // Only data whose pixel X falls within this segment's span (±0.5 px) belongs
                    // to its lower edge.
                    if (px < s[0].X - 0.5 || px > s[^1].X + 0.5) continue;
                    if (basis.Gueltig(this[i].Y)) b.LineTo(px, chart.AnimiertY(basis.ToPixel(Unten(i))));
                }
                b.Close();
            }
        }
        _flaeche = b.Build(FillRule.NonZero);
    }

    private protected override void ZeichneFlaeche(DrawingContext dc)
    {
        if (_flaeche is { } f) dc.DrawGeometry(Flaechenfarbe, null, f);
    }
}

/// <summary>Streudiagramm (gefüllte Markenformen).</summary>
public class ScatterSeries : LineSeries
{
    static ScatterSeries()
    {
        // A marker size of 8 and a stroke of 0 by default mean only markers are drawn. Because
        // there is no stroke, markers stay visible even on thinned data.
        MarkerSizeProperty.OverrideMetadata(typeof(ScatterSeries), 8.0);
        StrokeThicknessProperty.OverrideMetadata(typeof(ScatterSeries), 0.0);
    }
    /// <summary>
    /// Scatter markers use Fill, or the palette brush if Fill is unset.
    /// </summary>
    private protected override Brush MarkenFuellung => Fill ?? Palettenfarbe;
}

/// <summary>Datenpunkt mit Datenwerten.</summary>
/// <param name="X">X.</param>
/// <param name="Y">Y.</param>
public readonly record struct ChartPoint(double X, double Y);

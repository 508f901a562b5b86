namespace Wellavik.UI.Controls.Charts;

using System.Collections.Specialized;
using Wellavik.UI.Media;

/// <summary>Eine darstellbare Datenreihe eines CartesianChart.</summary>
public abstract class ChartSeries : WellavikObject {
    public static readonly WellavikProperty<string?> TitleProperty = WellavikProperty.Register<ChartSeries, string?>(
        "Title", new PropertyMetadata<string?>(null) { Geaendert = (o, _, _) => Neu(o) });

    public static readonly WellavikProperty<IReadOnlyList<double>?> ValuesProperty = WellavikProperty.Register<ChartSeries, IReadOnlyList<double>?>(
        "Values", new PropertyMetadata<IReadOnlyList<double>?>(null) {
            Geaendert = (o, alt, neu) => ((ChartSeries)o).Beobachte(alt, neu)
        });

    public static readonly WellavikProperty<IReadOnlyList<ChartPoint>?> PointsProperty = WellavikProperty.Register<ChartSeries, IReadOnlyList<ChartPoint>?>(
        "Points", new PropertyMetadata<IReadOnlyList<ChartPoint>?>(null) {
            Geaendert = (o, alt, neu) => ((ChartSeries)o).Beobachte(alt, neu)
        });

    /// <summary>Die Farbe der Marker oder der Flaeche; null nimmt die Palette.</summary>
    public static readonly WellavikProperty<Brush?> FillProperty = WellavikProperty.Register<ChartSeries, Brush?>(
        "Fill", new PropertyMetadata<Brush?>(null) { Geaendert = (o, _, _) => Neu(o) });

    public static readonly WellavikProperty<Brush?> StrokeProperty = WellavikProperty.Register<ChartSeries, Brush?>(
        "Stroke", new PropertyMetadata<Brush?>(null) { Geaendert = (o, _, _) => Neu(o) });

    public static readonly WellavikProperty<double> StrokeThicknessProperty = WellavikProperty.Register<ChartSeries, double>(
        "StrokeThickness", new PropertyMetadata<double>(2.0) { Validierung = d => double.IsFinite(d) && d >= 0 && d <= 100, Geaendert = (o, _, _) => Neu(o) });

    public static readonly WellavikProperty<bool> IsVisibleProperty = WellavikProperty.Register<ChartSeries, bool>(
        "IsVisible", new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => Neu(o) });

    /// <summary>Anzeigename, zum Beispiel fuer eine Legende.</summary>
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>Die Werte, wenn X die Position im Array ist.</summary>
    public IReadOnlyList<double>? Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }

    /// <summary>Die Punkte mit frei gewaehltem X, wenn Values nicht reicht.</summary>
    public IReadOnlyList<ChartPoint>? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }

    public Brush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public bool IsVisible { get => GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

    /// <summary>Der Chart, zu dem die Reihe gehoert.</summary>
    internal CartesianChart? Besitzer { get; set; }

    /// <summary>Die Farbe aus der Palette, wenn Fill oder Stroke fehlen.</summary>
    internal Brush Palettenfarbe { get; set; } = Chartpalette.Farbe(0);

    /// <summary>Die Farbe, mit der die Reihe gezeichnet wird.</summary>
    internal Brush WirksameLinie => Stroke ?? Palettenfarbe;

    /// <summary>Die Farbe, mit der Flaechen der Reihe gefuellt werden.</summary>
    internal Brush WirksameFuellung => Fill ?? Palettenfarbe;

    /// <summary>Die Farbe bei der Legende, default Linie.</summary>
    internal virtual Brush Legendenfarbe => WirksameLinie;

    /// <summary>Der Index eines X, an dem eine Reihe mit Punkten liegt.</summary>
    internal int NaechsterIndex(double x) {
        var n = Count;
        var punkte = Points;
        if (punkte is null) {
            // Without Points, X is the index itself: x is rounded (2.5 gives 2) and clamped to the
            // last index. For example, n = 5 and x = 7.6 give 4. NaN or infinity gives 0, and so
            // does an empty series.
            return Math.Clamp(double.IsFinite(x) ? (int)Math.Round(x) : 0, 0, Math.Max(0, n - 1));
        }
        var besterRang = 0;
        var besterAbstand = double.PositiveInfinity;
        // Linear scan with a strict comparison, so on equal distances the earlier point wins. With
        // no points, or a NaN x, the result stays 0.
        for (int i = 0; i < n; i++) {
            var abstand = Math.Abs(punkte[i].X - x);
            if (abstand < besterAbstand) {
                besterAbstand = abstand;
                besterRang = i;
            }
        }
        return besterRang;
    }

    /// <summary>Anzahl der Punkte.</summary>
    public int Count => Points?.Count ?? Values?.Count ?? 0;

    /// <summary>Der Punkt an Position i.</summary>
    public ChartPoint this[int i] {
        get {
            var punkte = Points;
            // Values is only read when Points is null. Callers must keep i below Count, which is 0
            // when both are null.
            return punkte is null ? new ChartPoint(i, Values![i]) : punkte[i];
        }
    }

    /// <summary>Eine Achse, die alle ihre ganzen Kategorien zeigt.</summary>
    internal virtual bool Kategorisch => false;

    /// <summary>Pro Punkt, worauf er steht; null ist 0.</summary>
    internal double[]? Basis { get; set; }

    /// <summary>Pro Punkt, mit welchem Faktor er hochgerechnet ist; null ist 1.</summary>
    internal double[]? Faktor { get; set; }

    /// <summary>Reihen mit demselben Wert stapeln zusammen; null stapelt nicht.</summary>
    internal virtual object? Stapelgruppe => null;

    /// <summary>Hochgerechnet wird auf 100, nicht auf den Stapel selbst.</summary>
    internal virtual bool Prozent => false;

    /// <summary>Eine Reihe, bei der die Richtung und die waagrechte Seite vertauscht sind.</summary>
    internal virtual bool Waagrecht => false;

    /// <summary>Der Wert eines Punkts.</summary>
    internal double Wert(int i) {
        var f = Faktor;
        // A Faktor shorter than the series leaves the remaining points unscaled. For example, Y =
        // 3 and Faktor [0.5] give 1.5 at index 0, and Y unchanged at index 1.
        return f is null || i >= f.Length ? this[i].Y : this[i].Y * f[i];
    }

    /// <summary>Der obere Rand eines Punkts, auf dem gestapelt wird.</summary>
    internal double Oben(int i) { var b = Basis; return b is null || i >= b.Length ? Wert(i) : b[i] + Wert(i); }

    /// <summary>Der untere Rand; NaN ohne Basis.</summary>
    internal double Unten(int i) { var b = Basis; return b is null || i >= b.Length ? double.NaN : b[i]; }

    /// <summary>Macht vor dem Zeichnen, was alle Reihen zusammen brauchen.</summary>
    internal virtual void Vorbereite(CartesianChart chart) { }

    /// <summary>Die Spanne von X und Y der sichtbaren Werte.</summary>
    internal virtual void Spanne(Axis x, Axis y, ref double xVon, ref double xBis, ref double yVon, ref double yBis) {
        for (int i = 0, n = Count; i < n; i++) {
            var p = this[i];
            var oben = Oben(i);
            var unten = Unten(i);
            // A point whose X or top the axes reject is skipped whole, including its bottom.
            if (!x.Gueltig(p.X) || !y.Gueltig(oben)) {
                continue;
            }
            xVon = Math.Min(xVon, p.X);
            xBis = Math.Max(xBis, p.X);
            yVon = Math.Min(yVon, oben);
            yBis = Math.Max(yBis, oben);
            // Unten is NaN without Basis, and it only widens the range when the axis accepts it.
            if (y.Gueltig(unten)) {
                yVon = Math.Min(yVon, unten);
                yBis = Math.Max(yBis, unten);
            }
        }
    }

    private void Beobachte(object? alt, object? neu) {
        // The old collection is detached before the new one is attached, so a replaced list no
        // longer triggers redraws.
        if (alt is INotifyCollectionChanged a) { a.CollectionChanged -= Geaendert; }
        if (neu is INotifyCollectionChanged b) { b.CollectionChanged += Geaendert; }
        // Replacing the list itself also counts as a data change, not just edits inside it.
        Besitzer?.DatenGeaendert();
    }

    private void Geaendert(object? sender, NotifyCollectionChangedEventArgs e) => Besitzer?.DatenGeaendert();

    /// <summary>
    /// Shared handler for the appearance properties. A series without a chart ignores changes.
    /// </summary>
    private static void Neu(WellavikObject o) => ((ChartSeries)o).Besitzer?.DatenGeaendert();

    /// <summary>Zeichnet die Reihe.</summary>
    internal abstract void Zeichne(DrawingContext dc, CartesianChart chart);
}

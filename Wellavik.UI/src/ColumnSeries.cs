namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Was eine Saeulenreihe aufs andere legt.</summary>
public enum StackMode : byte {
    /// <summary>Jede Reihe steht fuer sich.</summary>
    None,

    /// <summary>Zum eigenen Wert hoch.</summary>
    Normal,

    /// <summary>Auf 100 Prozent je Position. Werte unter 0 bleiben.</summary>
    Percent,
}

/// <summary>Die Grundlage der senkrechten und waagrechten Saeulen.</summary>
public abstract partial class SaeulenBasis : ChartSeries {
    public static readonly WellavikProperty<StackMode> StackModeProperty = WellavikProperty.Register<SaeulenBasis, StackMode>(
        "StackMode", new PropertyMetadata<StackMode>(StackMode.None) {
            Geaendert = (o, _, _) => ((ChartSeries)o).Besitzer?.DatenGeaendert()
        });

    public static readonly WellavikProperty<double> CornerRadiusProperty = WellavikProperty.Register<SaeulenBasis, double>(
        "CornerRadius", new PropertyMetadata<double>(0.0) {
            Begrenzung = (_, w) => double.IsFinite(w) ? Math.Clamp(w, 0.0, 100.0) : 0.0,
            Geaendert = (o, _, _) => ((ChartSeries)o).Besitzer?.DatenGeaendert()
        });

    static SaeulenBasis() {
        // Ohne sichtbare Umrandung. Wer eine will, setzt sie.
        StrokeThicknessProperty.OverrideMetadata(typeof(SaeulenBasis), 0.0);
    }

    /// <summary>Was die Reihen ineinander legt.</summary>
    public StackMode StackMode { get => GetValue(StackModeProperty); set => SetValue(StackModeProperty, value); }

    /// <summary>Die Rundung der Ecken, in Pixeln.</summary>
    public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    /// <summary>Die zuletzt vorbereiteten Rechtecke, eines je Position.</summary>
    public IReadOnlyList<Rect> Rechtecke => _rechtecke;

    /// <summary>Die Stellung der Reihe im Stapel, von Chart vergeben.</summary>
    internal int Gruppe { get; set; }

    /// <summary>Wie viele Reihen nebeneinander stehen, von Chart vergeben.</summary>
    internal int Gruppen { get; set; } = 1;

    /// <summary>
    /// The key pairs the series type with the mode. Columns and bars, or Normal and Percent series,
    /// therefore never share a stack.
    /// </summary>
    internal override object? Stapelgruppe
        => StackMode == StackMode.None ? null : (GetType(), StackMode);

    internal override bool Prozent => StackMode == StackMode.Percent;

    internal override Brush Legendenfarbe => WirksameFuellung;

    /// <summary>Die Spanne beruecksichtigt die ganze Hoehe der Saeule, von 0 aus.</summary>
    internal override void Spanne(Axis x, Axis y, ref double xVon, ref double xBis, ref double yVon, ref double yBis) {
        // For bars the values lie on the X axis and the positions on Y.
        var wert = Waagrecht ? x : y;
        // These hold the lowest and highest position index whose top is valid.
        double dv = double.PositiveInfinity, db = double.NegativeInfinity;
        // The value range starts at 0, so a column always reaches from zero. Tops from 5 to 8 give
        // 0 to 8.
        var wertVon = 0.0;
        var wertBis = 0.0;
        bool gueltig = false;
        for (int i = 0, n = Count; i < n; i++) {
            var oben = Oben(i);
            if (!wert.Gueltig(oben)) {
                continue;
            }
            gueltig = true;
            dv = Math.Min(dv, i); db = Math.Max(db, i);
            wertVon = Math.Min(wertVon, oben);
            wertBis = Math.Max(wertBis, oben);
        }
        // Without any valid point the ranges passed in stay untouched.
        if (!gueltig) {
            return;
        }
        if (Waagrecht) {
            (yVon, yBis) = (Math.Min(yVon, dv), Math.Max(yBis, db));
            (xVon, xBis) = (Math.Min(xVon, wertVon), Math.Max(xBis, wertBis));
        } else {
            (xVon, xBis) = (Math.Min(xVon, dv), Math.Max(xBis, db));
            (yVon, yBis) = (Math.Min(yVon, wertVon), Math.Max(yBis, wertBis));
        }
    }
}

/// <summary>Senkrechte Saeulen, eine je Position.</summary>
public class ColumnSeries : SaeulenBasis {
    /// <summary>
    /// Only vertical columns mark the axis as categorical.
    /// </summary>
    internal override bool Kategorisch => true;
}

/// <summary>Waagrechte Saeulen, eine je Position.</summary>
public class BarSeries : SaeulenBasis {
    internal override bool Waagrecht => true;
}

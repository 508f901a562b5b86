namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Saeulen, eine je Position, senkrecht oder hochkant.</summary>
public abstract partial class SaeulenBasis {
    /// <summary>Je Position ein Rechteck von 0 bis zum Wert, leer bei einem ungueltigen.</summary>
    internal override void Vorbereite(CartesianChart chart) {
        // Gezeichnet wird mit den Stellungen, die beim Zeichnen der Reihe gelten.
        _rechtecke.Clear();
        var achseB = Waagrecht ? chart.YAxis : chart.XAxis;
        var achseW = Waagrecht ? chart.XAxis : chart.YAxis;
        // Die Breite einer Position in Pixeln.
        var breite = Math.Abs(achseB.ToPixel(1) - achseB.ToPixel(0));
        // Together, all series take 80 percent of a position. For example, a width of 50 with 2
        // series gives 20 per series.
        var jeReihe = breite * 0.8 / Math.Max(1, Gruppen);
        for (int i = 0, n = Count; i < n; i++) {
            var oben = Oben(i);
            // Without Basis every column stands on 0.
            var unten = Basis is null ? 0.0 : Unten(i);
            if (!achseW.Gueltig(oben)) {
                // An empty placeholder keeps rectangle i aligned with point i.
                _rechtecke.Add(Rect.Empty);
                continue;
            }
            // Links an der Position, je Reihe ein Streifen daneben.
            var links = achseB.ToPixel(i) - breite * 0.4 + Gruppe * jeReihe + jeReihe * 0.05;
            var rechts = links + jeReihe * 0.9;
            // An invalid bottom falls back to the axis minimum.
            var grund = achseW.ToPixel(achseW.Gueltig(unten) ? unten : achseW.ActualMinimum);
            var spitze = achseW.ToPixel(oben);
            if (!Waagrecht) {
                grund = chart.AnimiertY(grund); spitze = chart.AnimiertY(spitze);
            } else {
                grund = chart.AnimiertX(grund); spitze = chart.AnimiertX(spitze);
            }
            // Min and Abs keep the size non-negative whichever way the pixel axis runs.
            _rechtecke.Add(Waagrecht
                ? new Rect(Math.Min(grund, spitze), Math.Min(links, rechts), Math.Abs(spitze - grund), Math.Abs(rechts - links))
                : new Rect(Math.Min(links, rechts), Math.Min(grund, spitze), Math.Abs(rechts - links), Math.Abs(spitze - grund)));
        }
    }
}

/*
 * Lays out a chart legend along one edge of an area, draws its colour swatches and labels, and
 * maps a pointer position back to an entry. Lege clears and refills the caller's two lists with
 * hit rectangles and label positions, and returns how much room the legend takes from that edge.
 * Zeichne and Treffer only read those lists, so Lege has to run first whenever the entries or the
 * area change.
 */
namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;
using Wellavik.UI.Text;

/// <summary>Ein Legendeneintrag mit Trefferfläche für Ein-/Ausblenden.</summary>
/// <param name="Text">Name.</param>
/// <param name="Feld">Trefferfläche.</param>
/// <param name="Farbe">Markenfarbe.</param>
/// <param name="Aktiv">Eingeschaltet.</param>
public readonly record struct LegendEntry(string Text, Rect Feld, Brush Farbe, bool Aktiv);

/// <summary>Anordnung und Zeichnung einer Datenreihen-Legende.</summary>
internal static class Legendensatz
{
    /// <summary>
    /// Feld is the swatch side, Luecke the gap between rows, Abstand the spacing between entries
    /// and also part of each entry's width, and Rand the extra margin added to the returned extent.
    /// </summary>
    public const double Feld = 12, Luecke = 4, Abstand = 16, Rand = 8;

    public static double Lege(LegendPosition lage, Rect flaeche,
        IReadOnlyList<(string Text, Brush Farbe, bool Aktiv, TextLayout? Layout)> eintraege,
        List<LegendEntry> ziel, List<(TextLayout Layout, Point Ort, bool Aktiv)> texte)
    {
        ziel.Clear(); texte.Clear();
        if (lage == LegendPosition.None || eintraege.Count == 0) return 0;
        double zeile = 0;
        foreach (var e in eintraege)
            zeile = Math.Max(zeile, Math.Max(Feld, e.Layout?.Hoehe ?? Feld));
        var felder = new List<Rect>();
        double umfang;
        if (lage is LegendPosition.Top or LegendPosition.Bottom)
        {
            var reihen = new List<List<int>> { new() }; double breit = 0;
            for (int i = 0; i < eintraege.Count; i++)
            {
                double b = Eintragsbreite(eintraege[i]);
                // The check `breit > 0` keeps an entry wider than the area on a row of its own
                // instead of leaving an empty row. For example, with width 100 and entries 40
                // wide: the second entry fits (56+40=96), but the third wraps (112+40>100).
                if (breit > 0 && breit + b > flaeche.Width) { reihen.Add(new()); breit = 0; }
                reihen[^1].Add(i); breit += b + Abstand;
            }
            umfang = reihen.Count * (zeile + Luecke) + Rand;
            // For Bottom, y is Bottom minus rows×(zeile+Luecke), so the rows end at the bottom
            // edge and Rand separates them from the content above.
            double y = lage == LegendPosition.Top ? flaeche.Top : flaeche.Bottom - umfang + Rand;
            // The list is pre-sized so rectangles can be assigned by entry index while rows are
            // walked.
            felder.AddRange(new Rect[eintraege.Count]);
            foreach (var reihe in reihen)
            {
                double breite = reihe.Sum(i => Eintragsbreite(eintraege[i])) + Abstand * (reihe.Count - 1);
                // Each row is centred, and a row wider than the area starts at the left edge.
                double x = flaeche.Left + Math.Max(0, (flaeche.Width - breite) / 2);
                foreach (int i in reihe) { felder[i] = new(x, y, Eintragsbreite(eintraege[i]), zeile); x += Eintragsbreite(eintraege[i]) + Abstand; }
                y += zeile + Luecke;
            }
        }
        else
        {
            double spalte = eintraege.Max(Eintragsbreite);
            umfang = spalte + Rand;
            double x = lage == LegendPosition.Left ? flaeche.Left : flaeche.Right - spalte;
            double y = flaeche.Top + Math.Max(0, (flaeche.Height - eintraege.Count * (zeile + Luecke)) / 2);
            foreach (var e in eintraege) { felder.Add(new(x, y, Eintragsbreite(e), zeile)); y += zeile + Luecke; }
        }
        for (int i = 0; i < eintraege.Count; i++)
        {
            var (name, farbe, aktiv, text) = eintraege[i];
            var feld = felder[i];
            ziel.Add(new LegendEntry(name, feld, farbe, aktiv));
            // The label starts at swatch width plus 4, which together equal Abstand. That is why
            // Eintragsbreite is Abstand plus the text width.
            if (text != null) texte.Add((text, new(feld.X + Feld + 4, feld.Y + (feld.Height - text.Hoehe) / 2), aktiv));
        }
        return umfang;
    }

    public static void Zeichne(DrawingContext dc, IReadOnlyList<LegendEntry> eintraege,
        IReadOnlyList<(TextLayout Layout, Point Ort, bool Aktiv)> texte, Brush vordergrund)
    {
        foreach (var e in eintraege)
        {
            var feld = new Rect(e.Feld.X, e.Feld.Y + (e.Feld.Height - Feld) / 2, Feld, Feld);
            // PushOpacity is paired with Pop, so only an inactive swatch is dimmed.
            if (!e.Aktiv) dc.PushOpacity(0.35);
            dc.DrawRoundedRectangle(e.Farbe, null, feld, 2, 2);
            if (!e.Aktiv) dc.Pop();
        }
        foreach (var (layout, ort, aktiv) in texte)
        {
            if (!aktiv) dc.PushOpacity(0.45);
            TextZeichner.DrawTextLayout(dc, vordergrund, layout, ort);
            if (!aktiv) dc.Pop();
        }
    }

    /// <summary>
    /// Returns the index of the first entry whose rectangle contains the point, or -1 if none does.
    /// </summary>
    public static int Treffer(IReadOnlyList<LegendEntry> eintraege, Point p)
    {
        for (int i = 0; i < eintraege.Count; i++)
            if (eintraege[i].Feld.Contains(p)) return i;
        return -1;
    }

    internal static double Eintragsbreite((string Text, Brush Farbe, bool Aktiv, TextLayout? Layout) e) => Abstand + (e.Layout?.Breite ?? 0);
}

/*
 * Lays out the dialog's buttons either as one row or as a vertical stack. MeasureOverride chooses
 * the layout from the visible children's desired sizes, the theme resources and the available
 * width, and stores the choice in _gestapelt. ArrangeOverride reads that flag, so it depends on a
 * measure pass having run first. Collapsed children are measured but take no space, and they are
 * arranged to an empty rect.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Knopfleiste des <see cref="Dialog"/>: ihre Kinder gleichmäßig,
/// rechtsbündig, in der konfigurierten Reihenfolge (oder als Zeilenstapel
/// bei zu schmalem Fenster).
/// </summary>
internal sealed class Knopfreihe : Panel
{
    private bool _gestapelt;

    /// <summary>
    /// Every size here comes from theme resources, so a theme change has to start a new measure.
    /// </summary>
    public Knopfreihe() => Abonniere(ThemeProperty, InvalidateMeasure);

    /// <summary>
    /// A non-finite or negative resource value falls back to 8, and larger values are capped at
    /// 1000.
    /// </summary>
    private double Abstand =>
        FindResource(ThemeMasse.DialogKnopfAbstand, 8.0) is { } wert &&
        double.IsFinite(wert) && wert >= 0 ? Math.Min(wert, 1000) : 8;

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double breit = 0, hoch = 0, summe = 0, gesamt = 0;
        int anzahl = 0;
        using (var stand = NimmKinderStand())
            for (int index = 0; index < stand.Length; index++)
                if (stand[index] is UIElement k)
                {
                    // Each child is measured unconstrained, collapsed ones too, so DesiredSize is
                    // always its natural size.
                    k.Measure(Size.Unendlich);
                    if (k.Visibility != Visibility.Collapsed)
                    {
                        anzahl++;
                        Size gewuenscht = k.DesiredSize;
                        breit = Math.Max(breit, gewuenscht.Width);
                        hoch = Math.Max(hoch, gewuenscht.Height);
                        summe += gewuenscht.Height;
                        gesamt += gewuenscht.Width;
                    }
                }
        double abstand = Abstand;
        // With text buttons the row width is the sum of the natural widths; otherwise it is the
        // widest width times the count. One gap is added between neighbours, so widths 60, 80 and
        // 70 with gap 8 give 226 or 256. Math.Max keeps the gap term at 0 when nothing is visible.
        double nebeneinander = (FindResource(ThemeMasse.DialogTextknoepfe, false)
            ? gesamt : breit * anzahl) + (Math.Max(anzahl, 1) - 1) * abstand;
        // A single button never stacks. Two or more stack when the row does not fit, and three or
        // more also stack when the theme asks for it.
        _gestapelt = anzahl > 1 && ((FindResource(ThemeMasse.DialogKnoepfeGestapelt, false) && anzahl >= 3) ||
                                    nebeneinander > verfuegbar.Width);
        return _gestapelt
            ? new Size(breit, summe + (anzahl - 1) * abstand)
            : new Size(nebeneinander, hoch);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        double abstand = Abstand;
        bool mittig = FindResource(ThemeMasse.DialogTextMittig, false);
        bool umgekehrt = FindResource(ThemeMasse.DialogBestaetigenZuletzt, false);
        using var stand = NimmKinderStand();
        bool textknoepfe = FindResource(ThemeMasse.DialogTextknoepfe, false);
        int anzahl = 0;
        double breit = 0, gesamt = 0;
        for (int i = 0; i < stand.Length; i++)
            if (stand[i] is UIElement e && e.Visibility != Visibility.Collapsed)
            {
                anzahl++;
                breit = Math.Max(breit, e.DesiredSize.Width);
                gesamt += e.DesiredSize.Width;
            }
        if (_gestapelt)
        {
            double y = 0;
            for (int i = 0; i < stand.Length; i++)
                if (stand[i] is UIElement e)
                {
                    if (e.Visibility == Visibility.Collapsed) { e.Arrange(default); continue; }
                    double hoehe = e.DesiredSize.Height;
                    // Textknopf-Breite ist die eigene (natürliche),
                    // Symbolknopf nimmt die ganze Breite.
                    double breite = textknoepfe ? Math.Min(e.DesiredSize.Width, endgroesse.Width) : endgroesse.Width;
                    // Text buttons keep their natural width and are right-aligned; other buttons
                    // span the full width.
                    e.Arrange(new Rect(textknoepfe ? endgroesse.Width - breite : 0, y, breite, hoehe));
                    y += hoehe + abstand;
                }
            return endgroesse;
        }
        // In centred mode the buttons share the whole width equally: a width of 300 with 3 buttons
        // and gap 8 gives (300-16)/3 ≈ 94.7 each.
        double einheit = mittig && anzahl > 0 ? Math.Max(0, (endgroesse.Width - (anzahl - 1) * abstand) / anzahl) : breit;
        double benoetigt = (textknoepfe ? gesamt : anzahl * einheit) + (Math.Max(anzahl, 1) - 1) * abstand;
        double x = mittig ? 0 : Math.Max(0, endgroesse.Width - benoetigt);
        for (int i = 0; i < stand.Length; i++)
        {
            // The reversed flag walks the children from last to first, so the first child ends up
            // rightmost.
            int idx = umgekehrt ? stand.Length - 1 - i : i;
            if (stand[idx] is not UIElement e) continue;
            if (e.Visibility == Visibility.Collapsed) { e.Arrange(default); continue; }
            double breite = textknoepfe ? e.DesiredSize.Width : einheit;
            e.Arrange(new Rect(x, 0, breite, endgroesse.Height));
            x += breite + abstand;
        }
        return endgroesse;
    }
}

/*
 * Lays the children out in lines along the main direction, starting a new line whenever the next
 * visible child would overrun the available main extent. MeasureOverride wraps this way to find
 * the size: the longest line, and the sum of the line thicknesses. ArrangeOverride repeats the
 * same wrapping on the final size and hands each finished line to OrdneZeile for placement. Teile
 * swaps the axes for vertical orientation, and Summe keeps the running totals finite.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Reiht die Kinder in eine Hauptrichtung auf und umbricht zur Querrichtung, sobald der
/// Platz nicht mehr reicht.
/// </summary>
public class WrapPanel : Panel
{
    /// <summary>Abhängigkeitseigenschaft von <see cref="Orientation"/>.</summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty =
        WellavikProperty.Register<WrapPanel, Orientation>(nameof(Orientation),
            new PropertyMetadata<Orientation>(Layout.Orientation.Horizontal)
            {
                Validierung = static wert => (byte)wert <= 1,
                Geaendert = static (objekt, _, _) => ((UIElement)objekt).InvalidateMeasure(),
            });

    /// <summary>
    /// Richtung der Hauptrichtung (<see cref="Layout.Orientation.Horizontal"/>:
    /// Zeilen, die zur Breite umbrechen; <see cref="Layout.Orientation.Vertical"/>:
    /// Spalten, die zur Höhe umbrechen).
    /// </summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        var waagrecht = Orientation == Orientation.Horizontal;
        // The main-axis limit is the height when the orientation is vertical. With an infinite
        // limit no line ever wraps, because Summe never returns more than double.MaxValue.
        var breite = waagrecht ? verfuegbar.Width : verfuegbar.Height;
        double linie = 0, linienQuere = 0, groesste = 0, summeQuere = 0;
        using var stand = NimmKinderStand();
        for (var i = 0; i < stand.Length; i++)
        {
            if (stand[i] is not UIElement kind)
            {
                continue;
            }

            // Every child is measured before the Collapsed check, so collapsed children still
            // receive a measure pass but take no space.
            kind.Measure(verfuegbar);
            if (kind.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            var (laengs, quer) = Teile(kind.DesiredSize, waagrecht);
            // The line must already hold something before it wraps, so an oversized child gets a
            // line of its own instead of leaving an empty line behind. Example: limit 100 with
            // children 60 and 50 gives 60+50=110>100, so the result is two lines and groesste is
            // 60.
            if (linie > 0 && Summe(linie, laengs) > breite)
            {
                groesste = Math.Max(groesste, linie);
                summeQuere = Summe(summeQuere, linienQuere);
                linie = linienQuere = 0;
            }

            linie = Summe(linie, laengs);
            linienQuere = Math.Max(linienQuere, quer);
        }

        // The last line is still open after the loop, so it is added here.
        groesste = Math.Max(groesste, linie);
        summeQuere = Summe(summeQuere, linienQuere);
        return waagrecht ? new Size(groesste, summeQuere) : new Size(summeQuere, groesste);
    }

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        var waagrecht = Orientation == Orientation.Horizontal;
        var breite = waagrecht ? endgroesse.Width : endgroesse.Height;
        double linie = 0, linienQuere = 0, querLage = 0;
        using var stand = NimmKinderStand();
        // Index of the first child in the current line. OrdneZeile places the range from here up
        // to, but not including, the child that caused the wrap.
        int linieAnfang = 0;
        for (var i = 0; i < stand.Length; i++)
        {
            if (stand[i] is not UIElement kind)
            {
                continue;
            }

            if (kind.Visibility == Visibility.Collapsed)
            {
                // Collapsed children are arranged to an empty rectangle so that they hold no stale
                // position.
                kind.Arrange(new Rect()); // eingeklappte Kinder auf ein leeres Rechteck
                continue;
            }

            var (laengs, quer) = Teile(kind.DesiredSize, waagrecht);
            if (linie > 0 && Summe(linie, laengs) > breite)
            {
                OrdneZeile(stand, linieAnfang, i, querLage, linienQuere, waagrecht);
                querLage = Summe(querLage, linienQuere);
                linie = linienQuere = 0;
                linieAnfang = i;
            }

            linie = Summe(linie, laengs);
            linienQuere = Math.Max(linienQuere, quer);
        }

        OrdneZeile(stand, linieAnfang, stand.Length, querLage, linienQuere, waagrecht);
        // The final size is returned unchanged, even when the lines fill less of it.
        return endgroesse;
    }

    private static void OrdneZeile(in KinderStand stand, int anfang, int ende,
                                   double querLage, double querGroesse, bool waagrecht)
    {
        double laengsLage = 0;
        for (var i = anfang; i < ende; i++)
        {
            if (stand[i] is not UIElement kind || kind.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            var (laengs, _) = Teile(kind.DesiredSize, waagrecht);
            // Each child keeps its desired main extent but is stretched to the thickness of its
            // whole line.
            kind.Arrange(waagrecht
                ? new Rect(laengsLage, querLage, laengs, querGroesse)
                : new Rect(querLage, laengsLage, querGroesse, laengs));
            laengsLage = Summe(laengsLage, laengs);
        }
    }

    /// <summary>
    /// Splits a size into main-axis and cross-axis extents for the current orientation.
    /// </summary>
    private static (double Laengs, double Quer) Teile(Size groesse, bool waagrecht)
        => waagrecht ? (groesse.Width, groesse.Height) : (groesse.Height, groesse.Width);

    // Nicht endliche Summen werden auf double.MaxValue begrenzt.
    private static double Summe(double a, double b)
        => double.IsFinite(a + b) ? a + b : double.MaxValue;
}

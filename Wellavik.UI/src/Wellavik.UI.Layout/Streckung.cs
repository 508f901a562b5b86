using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;


/// <summary>Die Streckrechnung für Inhalte, deren Kindgröße von keinem Rahmen kommt.</summary>
internal static class Streckung
{
    /// <summary>Das Verhältnis, in dem das <paramref name="natuerlich"/>-Maß nach <paramref name="stretch"/> auf den
    /// <paramref name="platz"/> passt, eingeengt auf <paramref name="richtung"/> - 1 an beiden Achsen bei
    /// <see cref="Media.Stretch.None"/>, bei ungültigen Maßen oder bei unendlichem Platz an beiden Achsen.</summary>
    public static (double X, double Y) Faktor(Size natuerlich, Size platz, Media.Stretch stretch, StretchDirection richtung)
    {
        double b = natuerlich.Width;
        double h = natuerlich.Height;
        // A natural size that is NaN, infinite or negative cannot be scaled, so it stays 1:1.
        if (!double.IsFinite(b) || !double.IsFinite(h) || b < 0 || h < 0)
        {
            return (1, 1);
        }

        // Positive infinity is allowed here and handled below. Only NaN and negative infinity make
        // the space unusable.
        if (double.IsNaN(platz.Width) || double.IsNaN(platz.Height) || double.IsNegativeInfinity(platz.Width) || double.IsNegativeInfinity(platz.Height))
        {
            return (1, 1);
        }

        bool breiteEndlich = !double.IsPositiveInfinity(platz.Width);
        bool hoeheEndlich = !double.IsPositiveInfinity(platz.Height);

        // Ohne Streckung oder mit unendlichem Platz an beiden Achsen bleibt es bei 1:1 - ein unendlicher Bezirk dehnt nichts.
        if (stretch == Media.Stretch.None || (!breiteEndlich && !hoeheEndlich))
        {
            return (1, 1);
        }

        // A zero natural side gives 0 instead of dividing by zero, and negative space counts as 0.
        // Example: natural 200x100 in 400x300 gives 2 and 3. Uniform makes that 2 and 2,
        // UniformToFill makes it 3 and 3, and any other stretch keeps 2 and 3.
        double fx = b > 0 ? Math.Max(0, platz.Width) / b : 0;
        double fy = h > 0 ? Math.Max(0, platz.Height) / h : 0;
        // With one infinite side, both axes take the finite side's factor, whatever the stretch
        // kind.
        if (!breiteEndlich)
        {
            fx = fy;   // frei, nur hoch: gleichmäßig auf die endliche Richtung
        }
        else if (!hoeheEndlich)
        {
            fy = fx;
        }
        else if (stretch == Media.Stretch.Uniform)
        {
            fx = fy = Math.Min(fx, fy);
        }
        else if (stretch == Media.Stretch.UniformToFill)
        {
            fx = fy = Math.Max(fx, fy);
        }

        switch (richtung)
        {
            case StretchDirection.UpOnly:
                fx = Math.Max(fx, 1);
                fy = Math.Max(fy, 1);
                break;
            case StretchDirection.DownOnly:
                fx = Math.Min(fx, 1);
                fy = Math.Min(fy, 1);
                break;
        }

        // A very small natural size can make the division overflow to infinity. Such a factor
        // falls back to 1.
        return (double.IsFinite(fx) ? fx : 1, double.IsFinite(fy) ? fy : 1);
    }
}

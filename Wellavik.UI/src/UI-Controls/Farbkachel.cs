/*
 * Draws a square with rounded corners in a fixed colour, with its side limited by the theme size
 * and centred in its bounds. The outline pen is cached and renewed the same way as in Farbfeld.
 */
using Wellavik.UI;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine quadratische, abgerundete Kachel in einer festen Farbe, mittig in
/// ihrem Platz und mit dem Rand der Farbflächen.
/// </summary>
internal sealed class Farbkachel : FrameworkElement
{
    private readonly SolidColorBrush _pinsel;
    private Pen? _randPen;

    /// <summary>Eine Kachel in der Farbe <paramref name="farbe"/>.</summary>
    public Farbkachel(Color farbe) => _pinsel = new SolidColorBrush(farbe);

    /// <summary>
    /// The theme size defaults to 24 and is clamped to 4..128.
    /// </summary>
    private double Groesse =>
        Math.Clamp(FindResource(ThemeMasse.FarbfeldGroesse, 24), 4, 128);

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size verfuegbar)
        => new(Math.Min(Groesse, double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : Groesse), Groesse);

    /// <inheritdoc/>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var seite = Math.Min(Math.Min(Bounds.Width, Bounds.Height), Groesse);
        if (seite <= 0)
        {
            return;
        }

        // The theme radius is scaled by seite/Groesse so that a shrunken tile keeps its
        // proportions. For example, a radius of 6 with a size of 24 and a side of 12 gives 3.
        var radius = Math.Min(FindResource(ThemeMasse.FarbfeldRadius, new CornerRadius()).TopLeft * seite / Groesse, seite / 2);
        var rahmen = new Rect((Bounds.Width - seite) / 2, (Bounds.Height - seite) / 2, seite, seite);
        dc.DrawRoundedRectangle(_pinsel, null, rahmen, radius, radius);
        if (FindResource(ThemeFarben.FarbflaecheRand) is { } rand &&
            !ReferenceEquals(_randPen?.Brush, rand))
        {
            _randPen = new Pen(rand, 1);
        }
        if (_randPen is not null)
        {
            // Insetting by half a unit keeps the 1-wide stroke inside the tile.
            dc.DrawRoundedRectangle(null, _randPen,
                new Rect(rahmen.X + 0.5, rahmen.Y + 0.5, seite - 1, seite - 1), radius, radius);
        }
    }
}

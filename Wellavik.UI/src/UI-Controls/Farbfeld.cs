/*
 * Draws a colour swatch over a checkerboard so that transparency shows through. When a previous
 * colour is set, the swatch is split into two halves: the previous colour on the left and the
 * current one on the right. Zeige stores the colours in two reused brushes and asks for a redraw.
 * OnRender rebuilds the checker and rounded-frame geometry only when the size or radius changes.
 * It clips to that frame, paints the checker and then the colours, and draws the outline last. The
 * element is never hit-tested.
 */
using Wellavik.UI;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeigt über einem Schachbrett links den Farbton, der vor der zuletzt
/// geänderten Farbe galt, und rechts den jetzigen. Jede Farbfläche nimmt eine
/// Hälfte ein; gibt es keine vorige Farbe, füllt die jetzige die ganze Breite.
/// </summary>
internal sealed class Farbfeld : FrameworkElement
{
    /// <summary>
    /// The brushes are created once; Zeige changes their Color instead of replacing them.
    /// </summary>
    private readonly SolidColorBrush _jetzt = new(Color.FromRgb(255, 255, 255));
    private readonly SolidColorBrush _vorher = new(Color.FromRgb(255, 255, 255));
    /// <summary>
    /// Null means there is no previous colour. _vorher then keeps its last colour but is not drawn.
    /// </summary>
    private Color? _vorherFarbe;
    private const double Feld = 4;
    private PathGeometry? _schachbrett;
    private PathGeometry? _rahmen;
    /// <summary>
    /// This is the cache key for _schachbrett and _rahmen.
    /// </summary>
    private (double Breite, double Hoehe, double Radius) _groesse;
    private Pen? _randPen;

    /// <inheritdoc/>
    protected override bool HitTestCore(Point lokal) => false;

    /// <summary>Zeigt, links, welche Farbe vor <paramref name="farbe"/> galt.</summary>
    public void Zeige(Color farbe, Color? vorher)
    {
        // Returns without a redraw when nothing changed. The nullable comparison also treats two
        // nulls as equal.
        if (_jetzt.Color == farbe && _vorherFarbe == vorher)
        {
            return;
        }

        _jetzt.Color = farbe;
        _vorherFarbe = vorher;
        if (vorher is { } v)
        {
            _vorher.Color = v;
        }
        InvalidateVisual();
    }

    /// <inheritdoc/>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        if (breite <= 0 || hoehe <= 0)
        {
            return;
        }

        var rahmen = new Rect(0, 0, breite, hoehe);
        // Uses the theme's top-left corner radius, capped at half the shorter side. For example, a
        // 40×20 swatch with a theme radius of 12 gets 10.
        var radius = Math.Min(FindResource(ThemeMasse.FarbfeldRadius, new CornerRadius()).TopLeft,
            Math.Min(breite, hoehe) / 2);
        // Rebuilds the geometry when nothing is cached yet or when the width, height or radius
        // differs.
        if (_schachbrett is null || _rahmen is null || _groesse != (breite, hoehe, radius))
        {
            _groesse = (breite, hoehe, radius);
            _schachbrett = Farbvorrat.Schachbrett(rahmen, Feld);
            _rahmen = PathGeometry.RoundedRectangle(rahmen, radius, radius);
        }

        // Only the layers between this clip and the Pop are kept inside the rounded corners, so
        // the border stroke is not cut off.
        dc.PushClip(_rahmen);
        // The light resource fills the whole frame and the dark geometry adds the 4-unit squares;
        // if a resource is missing, that layer is left out.
        if (FindResource(ThemeFarben.Schachbrett1) is { } hell)
        {
            dc.DrawRectangle(hell, null, rahmen);
        }
        if (FindResource(ThemeFarben.Schachbrett2) is { } dunkel)
        {
            dc.DrawGeometry(dunkel, null, _schachbrett);
        }

        if (_vorherFarbe is not null)
        {
            dc.DrawRectangle(_vorher, null, new Rect(0, 0, breite / 2, hoehe));
            dc.DrawRectangle(_jetzt, null, new Rect(breite / 2, 0, breite - breite / 2, hoehe));
        }
        else
        {
            dc.DrawRectangle(_jetzt, null, rahmen);
        }
        dc.Pop();

        // A new pen is made only when the resource brush is a different object. If the resource is
        // gone, the previous pen is still used.
        if (FindResource(ThemeFarben.FarbflaecheRand) is { } rand &&
            !ReferenceEquals(_randPen?.Brush, rand))
        {
            _randPen = new Pen(rand, 1);
        }
        if (_randPen is not null)
        {
            // Insetting by half a unit keeps the 1-wide stroke inside the bounds, and Math.Max
            // stops the size from going negative below 1.
            dc.DrawRoundedRectangle(null, _randPen,
                new Rect(0.5, 0.5, Math.Max(breite - 1, 0), Math.Max(hoehe - 1, 0)), radius, radius);
        }
    }
}

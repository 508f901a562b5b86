/*
 * Draws the rectangles Vorbereite last stored, filled with the effective fill and outlined with a
 * cached pen when StrokeThickness exceeds 0; Vorbereite must run first.
 */
namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Saeulen, eine je Position, senkrecht oder hochkant.</summary>
public abstract partial class SaeulenBasis {
    private readonly List<Rect> _rechtecke = [];
    private Pen? _stift;

    internal override void Zeichne(DrawingContext dc, CartesianChart chart) {
        var f = WirksameFuellung;
        var s = (Pen?)null;
        if (StrokeThickness > 0) {
            // Kein neuer Stift je Frame, solange Farbe und Dicke gleich bleiben.
            var stift = _stift;
            // A new pen is built only when the line brush reference or the thickness changed.
            _stift = stift is null || !ReferenceEquals(stift.Brush, WirksameLinie) || stift.Thickness != StrokeThickness
                ? new Pen(WirksameLinie, StrokeThickness)
                : stift;
            s = _stift;
        }
        var r = CornerRadius;
        foreach (var rect in _rechtecke) {
            // Empty rectangles stand for rejected values and keep indices aligned with positions.
            if (rect.IsEmpty) {
                continue;
            }
            if (r > 0) {
                dc.DrawRoundedRectangle(f, s, rect, r, r);
            } else {
                dc.DrawRectangle(f, s, rect);
            }
        }
    }
}

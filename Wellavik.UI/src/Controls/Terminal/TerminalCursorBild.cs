/*
 * Overlay that ignores hit testing and draws through the owning TerminalView. While the view's
 * Vorlaeufig text is non-empty, that text is drawn instead of the cursor. Otherwise the cursor is
 * drawn only when Zeigen is true and Verborgen is false.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

internal sealed class TerminalCursorBild : FrameworkElement
{
    readonly TerminalView _ansicht;

    public TerminalCursorBild(TerminalView ansicht)
    {
        _ansicht = ansicht;
        IsHitTestVisible = false;
    }

    public bool Zeigen { get; set; }

    public bool Verborgen { get; set; }

    public Rect Lage { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        if (_ansicht.Vorlaeufig.Length > 0)
        {
            _ansicht.ZeichneVorlaeufig(dc, Bounds.Width, Bounds.Height);
            return;
        }
        if (Zeigen && !Verborgen)
            _ansicht.ZeichneCursor(dc, Bounds.Width, Bounds.Height);
    }
}

/*
 * Draws one terminal row by passing itself to TerminalView.ZeichneZeile while holding the buffer's
 * Sperre lock, then increments the view's ZeilenGezeichnet counter outside that lock. An element
 * with no Zeile draws nothing and is not counted.
 */
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

internal sealed class TerminalZeilenBild : FrameworkElement
{
    readonly TerminalView _ansicht;

    public long Stand { get; set; } = -1;

    public long Signatur { get; set; } = -1;

    public bool BlinkSichtbar { get; set; } = true;

    public TerminalZeilenBild(TerminalView ansicht)
    {
        _ansicht = ansicht;
        IsHitTestVisible = false;
        // Clipping keeps whatever ZeichneZeile draws inside this row element's bounds.
        ClipToBounds = true;
    }

    public TerminalZeile? Zeile { get; set; }

    public (int Anfang, int Ende) Auswahl { get; set; }

    public bool Blinkt { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        if (Zeile is null)
            return;
        lock (_ansicht.Puffer.Sperre)
            _ansicht.ZeichneZeile(dc, this);
        _ansicht.ZeilenGezeichnet++;
    }
}

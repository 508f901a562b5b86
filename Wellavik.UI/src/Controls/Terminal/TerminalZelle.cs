/*
 * Packs a colour into one uint: the top byte selects default (0), palette (1) or RGB (2), and the
 * low 24 bits hold a palette index or 0xRRGGBB. For example, AusRgb(255, 128, 0) gives 0x02FF8000.
 * TerminalZelle pairs a character code with attributes and two colours, and Fortsetzung (-1) marks
 * a continuation cell.
 */
namespace Wellavik.UI.Controls;

/// <summary>Der Farbton einer Zelle.</summary>
public readonly record struct TerminalFarbe(uint Wert)
{
    public static TerminalFarbe Vorgabe => default;

    public bool IstVorgabe => Wert >> 24 == 0;

    public bool IstPalette => Wert >> 24 == 1;

    public bool IstRgb => Wert >> 24 == 2;

    public int Index => (int)(Wert & 0xFF);

    public int Rgb => (int)(Wert & 0x00FFFFFF);

    /// <summary>
    /// Masking with 0xFF wraps out-of-range indices, so Palette(256) equals Palette(0).
    /// </summary>
    public static TerminalFarbe Palette(int index) => new(0x01000000u | (uint)(index & 0xFF));

    public static TerminalFarbe AusRgb(int r, int g, int b) =>
        new(0x02000000u | (uint)(((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF)));
}

public record struct TerminalZelle(int Zeichen, TerminalMerkmal Merkmale, TerminalFarbe Vordergrund, TerminalFarbe Hintergrund,
    int Verweis = 0)
{
    public const int Fortsetzung = -1;

    public static TerminalZelle Leer(TerminalFarbe hintergrund) =>
        new(0, TerminalMerkmal.Keine, TerminalFarbe.Vorgabe, hintergrund);

    public readonly bool IstFortsetzung => Zeichen == Fortsetzung;
}

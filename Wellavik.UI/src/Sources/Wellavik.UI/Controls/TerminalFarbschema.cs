namespace Wellavik.UI.Controls;

using Wellavik.UI.Media;

/// <summary>
/// Das Farbschema des Terminals: Vorder- und Hintergrund, Cursor, Auswahlhintergrund
/// und die 16 Ansi-Farben 0 bis 15.
/// </summary>
public sealed class TerminalFarbschema
{
    public Color Vordergrund { get; init; } = Color.FromRgb(204, 204, 204);

    public Color Hintergrund { get; init; } = Color.FromRgb(12, 12, 12);

    public Color Cursor { get; init; } = Color.FromRgb(0, 200, 0);
    public Color Auswahl { get; init; } = Color.FromRgb(38, 79, 120);

    /// <summary>Die 16 Ansi-Farben: 0 bis 7 normal, 8 bis 15 hell.</summary>
    public IReadOnlyList<Color> Ansi { get; init; } = new[]
    {
        Color.FromRgb(12, 12, 12),       Color.FromRgb(197, 15, 31),    Color.FromRgb(19, 161, 14),   Color.FromRgb(193, 156, 0),
        Color.FromRgb(0, 55, 218),       Color.FromRgb(136, 23, 152),   Color.FromRgb(58, 150, 221),  Color.FromRgb(204, 204, 204),
        Color.FromRgb(118, 118, 118),    Color.FromRgb(231, 72, 86),    Color.FromRgb(22, 198, 12),   Color.FromRgb(249, 241, 165),
        Color.FromRgb(59, 120, 255),     Color.FromRgb(180, 0, 158),    Color.FromRgb(97, 214, 214),  Color.FromRgb(242, 242, 242),
    };

    public static TerminalFarbschema Dunkel { get; } = new();

    /// <summary>
    /// Only four colours are set, so the light scheme keeps the default Ansi table.
    /// </summary>
    public static TerminalFarbschema Hell { get; } = new()
    {
        Vordergrund = Color.FromRgb(30, 30, 30),
        Hintergrund = Color.FromRgb(255, 255, 255),
        Cursor = Color.FromRgb(0, 0, 0),
        Auswahl = Color.FromRgb(173, 214, 255),
    };

    /// <summary>Löst eine Terminalfarbe in eine Farbe auf: die Vorgabe durch <paramref name="vorgabe"/>, 24 Bit wörtlich, 16 Ansi aus dem Schema,
    /// die übrigen der 256 Farben nach der xterm-Tabelle; <paramref name="hell"/> hebt Ansi 0 bis 7 auf ihre hellen Formen.</summary>
    public Color Von(TerminalFarbe farbe, Color vorgabe, bool hell = false)
    {
        // Cube levels are 0, 95, 135, 175, 215 and 255 (s = 0 to 5).
        static byte Stufe(int s) => s == 0 ? (byte)0 : (byte)(55 + s * 40);

        if (farbe.IstVorgabe)
            return vorgabe;
        if (farbe.IstRgb)
            return Color.FromRgb((byte)(farbe.Rgb >> 16), (byte)(farbe.Rgb >> 8), (byte)farbe.Rgb);
        var nr = farbe.Index;
        if (nr < 16)
        {
            // The bright lift applies only to palette indices 0 to 7, not to RGB or the default
            // colour.
            if (hell && nr < 8)
                nr += 8;
            // An Ansi list with fewer than 16 entries falls back to Vordergrund.
            return nr < Ansi.Count ? Ansi[nr] : Vordergrund;
        }
        if (nr < 232)
        {
            nr -= 16;
            // Index 196 gives 180, so r = 5, g = 0, b = 0, which yields (255, 0, 0).
            return Color.FromRgb(Stufe(nr / 36), Stufe((nr / 6) % 6), Stufe(nr % 6));
        }
        // Indices 232 to 255 form a grey ramp from 8 to 238 in steps of 10.
        var grau = (byte)(8 + (nr - 232) * 10);
        return Color.FromRgb(grau, grau, grau);
    }
}

using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die feste Farbpalette: sechs Stufen von Sättigung und Wert über zehn
/// Farbtöne, dazu eine Zeile Grautöne, und zu jeder Farbe ihre Beschreibung.
/// </summary>
internal static class Farbpalette
{
    private static readonly (double S, double V)[] Stufen =
        [(0.2, 1), (0.45, 1), (0.75, 1), (1, 1), (1, 0.75), (1, 0.5)];
    /// <summary>
    /// Must hold Spalten hues so each saturation/value stage fills exactly one row: 6 × 10 + 10
    /// greys = 70.
    /// </summary>
    private static readonly double[] Toene =
        [0, 30, 55, 90, 130, 175, 200, 225, 270, 320];

    public const int Spalten = 10;

    /// <summary>
    /// Alle 70 Farben, Zeile für Zeile, die Grautöne zuletzt.
    /// </summary>
    public static List<Color> Standard()
    {
        var feste = new List<Color>(Toene.Length * Stufen.Length + Spalten);
        foreach (var (s, v) in Stufen)
        {
            foreach (var h in Toene)
            {
                feste.Add(HsvColor.FromHsv(h, s, v, 1).ToColor());
            }
        }
        // Zehn Grautöne von Weiß bis Schwarz.
        for (var i = 0; i < Spalten; i++)
        {
            // Dividing by 9 makes the tenth step, i = 9, exactly black.
            feste.Add(HsvColor.FromHsv(0, 0, 1 - i / 9.0, 1).ToColor());
        }
        return feste;
    }

    /// <summary>Name und '#'-Hexcode einer Farbe.</summary>
    public static string Beschreibung(Color farbe)
    {
        // Room for '#' and eight hex digits.
        Span<char> code = stackalloc char[9];
        // Alpha digits are added only when the color is not fully opaque.
        var laenge = Farbrechnung.Hex(farbe, code, farbe.A != 255);
        return $"{Farbnamen.Name(HsvColor.FromColor(farbe), Standardtexte.Sprache)}, {code[..laenge]}";
    }
}

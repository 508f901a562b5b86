/*
 * Turns an HSV colour into a readable name from one of four language tables, falling back to
 * German for any other code. The checks run in order: very dark gives black, low saturation gives
 * a grey step, and otherwise the hue is bucketed and a dark or light form may be applied.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein menschlicher Name zu einer Farbe nach Farbton, Sättigung und Wert,
/// in Deutsch, Englisch, Französisch oder Italienisch.
/// </summary>
internal static class Farbnamen
{
    // Obergrenzen der zwölf Farbtöne in Grad; ab der letzten Grenze gilt
    // wieder der erste Ton, Rot.
    private static readonly double[] Grenzen =
        [15, 40, 65, 90, 150, 170, 195, 220, 255, 285, 320, 345];

    /// <summary>
    /// Each table holds 12 hue names in the order of Grenzen, 5 grey steps from black to white, and
    /// the functions that build the light and dark forms.
    /// </summary>
    private static readonly Sprache De = new(
        ["Rot", "Orange", "Gelb", "Gelbgrün", "Grün", "Türkis",
        "Cyan", "Himmelblau", "Blau", "Violett", "Magenta", "Rosa"],
        ["Schwarz", "Dunkelgrau", "Grau", "Hellgrau", "Weiss"],
        t => $"Hell{t.ToLowerInvariant()}",
        t => $"Dunkel{t.ToLowerInvariant()}");
    private static readonly Sprache En = new(
        ["Red", "Orange", "Yellow", "Yellow-green", "Green", "Turquoise",
        "Cyan", "Sky blue", "Blue", "Violet", "Magenta", "Pink"],
        ["Black", "Dark grey", "Grey", "Light grey", "White"],
        t => $"Light {t.ToLowerInvariant()}",
        t => $"Dark {t.ToLowerInvariant()}");
    private static readonly Sprache Fr = new(
        ["Rouge", "Orange", "Jaune", "Vert-jaune", "Vert", "Turquoise",
        "Cyan", "Bleu ciel", "Bleu", "Violet", "Magenta", "Rose"],
        ["Noir", "Gris foncé", "Gris", "Gris clair", "Blanc"],
        t => $"{t} clair",
        t => $"{t} foncé");
    private static readonly Sprache It = new(
        ["Rosso", "Arancione", "Giallo", "Verde-giallo", "Verde", "Turchese",
        "Ciano", "Azzurro cielo", "Blu", "Viola", "Magenta", "Rosa"],
        ["Nero", "Grigio scuro", "Grigio", "Grigio chiaro", "Bianco"],
        t => $"{t} chiaro",
        t => $"{t} scuro");

    private sealed record Sprache(string[] Toene, string[] Grau,
        Func<string, string> Hell, Func<string, string> Dunkel);

    public static string Name(HsvColor farbe, string sprache)
    {
        // Only the exact codes "en", "fr" and "it" select another table.
        var text = sprache switch
        {
            "en" => En,
            "fr" => Fr,
            "it" => It,
            _ => De,
        };
        // Sehr dunkle Farben heißen Schwarz, kaum gesättigte nach ihrem Wert
        // Grau bis Weiß.
        if (farbe.V < 0.12)
        {
            return text.Grau[0];
        }
        if (farbe.S < 0.15)
        {
            // V above 0.92 gives white, above 0.7 light grey, above 0.4 grey, and otherwise dark
            // grey; black comes only from the check above.
            return text.Grau[farbe.V > 0.92 ? 4 : farbe.V > 0.7 ? 3 : farbe.V > 0.4 ? 2 : 1];
        }
        // tonIndex moves past each bound that H reaches. For example, H 100 passes 15 to 90 and
        // lands on index 4, Green, while H 345 or more wraps to 0, Red.
        var tonIndex = 0;
        for (var i = 0; i < Grenzen.Length; i++)
        {
            if (farbe.H < Grenzen[i])
            {
                break;
            }
            tonIndex = (i + 1) % Grenzen.Length;
        }
        var t = text.Toene[tonIndex];
        // The dark form wins before the light one. For example, in English, H 220, S 0.3 and V 0.9
        // give index 8, "Light blue".
        if (farbe.V < 0.5)
        {
            return text.Dunkel(t);
        }
        return farbe.S < 0.45 && farbe.V > 0.8 ? text.Hell(t) : t;
    }
}

/*
 * Formatting of a text run, compared by value: font, size, weight, italic, decorations, colours,
 * baseline, link.
 */
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Provider;

public readonly record struct TextAttribute(
    string? Schrift,
    double Groesse,
    int Gewicht,
    bool Kursiv,
    TextDecorations Linien,
    Color? Farbe,
    Color? Hintergrund,
    BaselineAlignment Lage,
    Uri? Verweis)
{
}

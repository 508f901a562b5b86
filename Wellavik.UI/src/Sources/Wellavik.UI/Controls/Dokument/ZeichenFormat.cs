using System.Diagnostics.CodeAnalysis;

using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Unveränderliche Zeichenauszeichnung. Nullwerte bedeuten "vom Vatertyp erben".
/// </summary>
public readonly record struct ZeichenFormat(
    string? Familie = null,
    double? Groesse = null,
    int? Gewicht = null,
    FontStyle? Stil = null,
    TextDecorations Linien = TextDecorations.None,
    Brush? Farbe = null,
    Brush? Hintergrund = null,
    BaselineAlignment Lage = BaselineAlignment.Baseline,
    Uri? Verweis = null)
{
    /// <summary>Die Schriftfamilie. Null bedeutet vom Vater erben.</summary>
    public string? Familie { get; init; } = Familie;

    /// <summary>Die Schriftgröße. Null bedeutet vom Vater erben.</summary>
    public double? Groesse { get; init; } = Groesse;

    /// <summary>Das Schriftgewicht. Null bedeutet vom Vater erben.</summary>
    public int? Gewicht { get; init; } = Gewicht;

    /// <summary>Der Schriftstil. Null bedeutet vom Vater erben.</summary>
    public FontStyle? Stil { get; init; } = Stil;

    /// <summary>Die angewandten Zierlinien.</summary>
    public TextDecorations Linien { get; init; } = Linien;

    /// <summary>Der Pinsel des Zeichenvordergrunds. Null bedeutet vom Vater erben.</summary>
    public Brush? Farbe { get; init; } = Farbe;

    /// <summary>Der Pinsel des Zeichenhintergrunds. Null bedeutet vom Vater erben.</summary>
    public Brush? Hintergrund { get; init; } = Hintergrund;

    /// <summary>Die Zeichenlage.</summary>
    public BaselineAlignment Lage { get; init; } = Lage;

    /// <summary>Das ziel verweis für hyperlinks</summary>
    public Uri? Verweis { get; init; } = Verweis;

    /// <summary>Gibt an, ob das ZeichenFormat fett ist, indem das Gewicht größer gleich SemiBold ist.</summary>
    public bool Fett
        => Gewicht >= 600;

    /// <summary>Gibt an, ob das Zeichen kursiv ist.</summary>
    public bool Kursiv
        => Stil is FontStyle.Italic;
}

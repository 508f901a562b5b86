/*
 * Holds read-only data for one laid-out paragraph: its Paragraph, TextLayout, origin point, text,
 * bounding Rect, a width value and an array of per-inline styling records.
 */
using System.Numerics;

using Wellavik.UI.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// As a record struct it compares equal by value, across all six fields.
/// </summary>
internal readonly record struct LaufInfo(Inline Quelle, Brush Pinsel, Brush Hintergrund, TextDecorations Linien, BaselineAlignment Lage, double Groesse);

internal sealed class SatzAbsatz(Paragraph absatz, TextLayout layout, Point ursprung, LaufInfo[] laeufe, string text, Rect rahmen, double satzbreite)
{
    public Paragraph Absatz { get; } = absatz;

    public TextLayout Layout { get; } = layout;

    public Point Ursprung { get; } = ursprung;

    public LaufInfo[] Laeufe { get; } = laeufe;

    public string Text { get; } = text;

    public Rect Rahmen { get; } = rahmen;

    public double Satzbreite { get; } = satzbreite;
}

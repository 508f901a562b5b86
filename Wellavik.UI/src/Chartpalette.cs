/*
 * Holds a fixed list of series colors and hands them out cyclically, so any integer index,
 * negative included, maps to one entry; a ChartSeries starts with index 0.
 */
namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Die Standardfarben der Reihen.</summary>
public static class Chartpalette {
    /// <summary>
    /// Farbe wraps the index twice modulo the length: with ten entries, -1 gives ((-1 % 10) + 10) %
    /// 10 = 9.
    /// </summary>
    private static readonly SolidColorBrush[] Farben = [
        new(Color.FromRgb(0x2B, 0x7C, 0xD3)),
        new(Color.FromRgb(0xF2, 0x8E, 0x2B)),
        new(Color.FromRgb(0x3B, 0xA5, 0x5C)),
        new(Color.FromRgb(0xD6, 0x3C, 0x3C)),
        new(Color.FromRgb(0x8E, 0x5C, 0xC8)),
        new(Color.FromRgb(0x8C, 0x56, 0x4B)),
        new(Color.FromRgb(0xE3, 0x77, 0xC2)),
        new(Color.FromRgb(0x7F, 0x7F, 0x7F)),
        new(Color.FromRgb(0xBC, 0xBD, 0x22)),
        new(Color.FromRgb(0x17, 0xBE, 0xCF)),
    ];

    /// <summary>Wie viele Farben die Palette hat.</summary>
    public static int Anzahl => Farben.Length;

    /// <summary>Die Farbe an der zyklischen Position.</summary>
    public static Brush Farbe(int index)
        => Farben[((index % Farben.Length) + Farben.Length) % Farben.Length];
}

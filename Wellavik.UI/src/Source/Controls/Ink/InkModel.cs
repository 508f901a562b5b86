/*
 * Byte enums for an ink canvas editing mode and a stylus tip shape; their defaults are None and
 * Ellipse.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Ink;

/// <summary>Bearbeitungsmodus der Zeichenfläche.</summary>
public enum InkCanvasEditingMode : byte
{
    None,
    Ink,
    EraseByPoint,
    EraseByStroke,
    Select,
}

/// <summary>Form der Stiftspitze.</summary>
public enum StylusTip : byte
{
    Ellipse,
    Rectangle,
}

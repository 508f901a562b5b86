/*
 * Byte enum choosing how grid columns and rows take their size.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Column/row sizing mode.</summary>
public enum GridUnitType : byte
{
    Auto,
    Pixel,
    Star,
}

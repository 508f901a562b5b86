/*
 * Combinable manipulation flags stored in a ushort.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Erlaubte Manipulationen, kombinierbar.</summary>
[Flags]
public enum ManipulationModes : ushort
{
    None = 0,
    TranslateX = 1,
    TranslateY = 2,
    Rotate = 4,
    Scale = 8,
    TranslateInertia = 16,
    RotateInertia = 32,
    ScaleInertia = 64,
    /// <summary>
    /// 127 sets exactly the seven bits from 1 to 64 above; Maus at 128 lies outside All.
    /// </summary>
    All = 127,
    Maus = 128,
}

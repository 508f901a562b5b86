/*
 * Byte enums for a reader's viewing mode and text marker style; each default is its first member.
 */
namespace Wellavik.UI.Controls.Dokumente;

public enum FlowDocumentReaderViewingMode : byte
{
    Page,
    TwoPage,
    Scroll,
}

public enum TextMarkerStyle : byte
{
    None,
    Disc,
    Circle,
    Square,
    Box,
    Decimal,
    LowerLatin,
    UpperLatin,
    LowerRoman,
    UpperRoman,
}

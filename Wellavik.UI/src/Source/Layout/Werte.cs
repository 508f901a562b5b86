using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Anchoring of an element inside its layout slot.</summary>
public enum Dock : byte { Left, Top, Right, Bottom }

/// <summary>Which bounds of an absolutely placed element are proportional.</summary>
[Flags]
public enum AbsoluteLayoutFlags : byte
{
    None = 0,
    XProportional = 1,
    YProportional = 2,
    WidthProportional = 4,
    HeightProportional = 8,
    /// <summary>
    /// PositionProportional is 3, SizeProportional is 12, and All is 15.
    /// </summary>
    PositionProportional = XProportional | YProportional,
    SizeProportional = WidthProportional | HeightProportional,
    All = PositionProportional | SizeProportional,
}

/// <summary>Edges an element is anchored to.</summary>
[Flags]
public enum AnchorStyles : byte
{
    /// <summary>
    /// Top | Left is 5, and all four edges together give 15.
    /// </summary>
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 4,
    Right = 8,
}

/// <summary>Docking of an element inside its container.</summary>
public enum DockStyle : byte
{
    /// <summary>
    /// None is 0 here, whereas default(Dock) is Left.
    /// </summary>
    None,
    Top,
    Bottom,
    Left,
    Right,
    Fill,
}

/// <summary>Distribution of flex lines along the cross axis.</summary>
public enum FlexAlignContent : byte
{
    Stretch,
    Center,
    Start,
    End,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
}

/// <summary>Alignment of flex items along the cross axis.</summary>
public enum FlexAlignItems : byte
{
    Stretch,
    Center,
    Start,
    End,
}

/// <summary>Cross axis alignment of a single flex item.</summary>
public enum FlexAlignSelf : byte
{
    /// <summary>
    /// Because Auto is 0, every later member is one higher than in FlexAlignItems: Stretch is 1
    /// here but 0 there. A plain cast between the two enums therefore shifts the alignment.
    /// </summary>
    Auto,
    Stretch,
    Center,
    Start,
    End,
}

/// <summary>Main axis of a flex layout.</summary>
public enum FlexDirection : byte
{
    Row,
    RowReverse,
    Column,
    ColumnReverse,
}

/// <summary>Distribution of flex items along the main axis.</summary>
public enum FlexJustify : byte
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
}

/// <summary>Wrapping of flex items.</summary>
public enum FlexWrap : byte
{
    NoWrap,
    Wrap,
    Reverse,
}

/// <summary>Direction of a flow layout.</summary>
public enum FlowLayoutDirection : byte
{
    LeftToRight,
    TopDown,
    RightToLeft,
    BottomUp,
}

/// <summary>Edges of a rectangle.</summary>
[Flags]
public enum Kanten : byte
{
    Keine = 0,
    Links = 1,
    Oben = 2,
    Rechts = 4,
    Unten = 8,
    /// <summary>
    /// Alle is 15, all four edge bits.
    /// </summary>
    Alle = Links | Oben | Rechts | Unten,
}

/// <summary>Axial scroll bar visibility.</summary>
public enum ScrollBarVisibility : byte
{
    /// <summary>
    /// Disabled is 0 and is the visibility of an unset field.
    /// </summary>
    Disabled,
    Auto,
    Hidden,
    Visible,
}

/// <summary>How the layout reacts to a shown on-screen keyboard.</summary>
public enum TastaturAnpassung : byte
{
    /// <summary>
    /// Verkleinern is 0, so an unset value resizes the layout.
    /// </summary>
    Verkleinern,
    Verschieben,
    Keine,
}

/// <summary>Scrollable content with its extent and offset.</summary>
public interface IScrollInhalt
{
    Size ExtentSize { get; }
    Point Offset { get; set; }
}

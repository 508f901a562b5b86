/*
 * Byte enums for a table layout panel's row and column sizing, grow policy and cell border style;
 * each defaults to its first member.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Row/column sizing mode.</summary>
public enum SizeType : byte
{
    AutoSize,
    Absolute,
    Percent,
}

/// <summary>Expansion policy.</summary>
public enum TableLayoutPanelGrowStyle : byte
{
    FixedSize,
    AddRows,
    AddColumns,
}

/// <summary>Cell line selector.</summary>
public enum TableLayoutPanelCellBorderStyle : byte
{
    None,
    Single,
}

using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Charts;

/// <summary>Lage einer Achse.</summary>
public enum AxisPosition : byte
{
    Bottom,
    Left,
    Top,
    Right,
}

/// <summary>Lage der Legende.</summary>
public enum LegendPosition : byte
{
    None,
    Top,
    Bottom,
    Left,
    Right,
}

/// <summary>Beschriftung der Segmente eines Kuchendiagramms.</summary>
public enum PieLabelMode : byte
{
    None,
    Percent,
    Value,
    Title,
    TitleAndPercent,
}

/// <summary>Form eines Datenpunkts.</summary>
public enum MarkerShape : byte
{
    Circle,
    Square,
    Diamond,
    Triangle,
}

/// <summary>Erlaubte Zoomachsen.</summary>
public enum ZoomMode : byte
{
    None,
    X,
    Y,
    Both,
}

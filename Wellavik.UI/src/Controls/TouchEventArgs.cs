using System;

namespace Wellavik.UI.Controls;

/// <summary>Event arguments of a touch tap: touch positions and whether the tap lies inside the bounds.</summary>
public sealed class TouchEventArgs(Wellavik.UI.Media.Point[] touches, bool isInsideBounds) : EventArgs
{
    /// <summary>Positions of the touches.</summary>
    public Wellavik.UI.Media.Point[] Touches { get; } = touches;

    /// <summary>Whether the tap lies inside the element's bounds.</summary>
    public bool IsInsideBounds { get; } = isInsideBounds;
}

using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Wie Windows.UI.Xaml.Controls.StackPanel / .NET Maui VerticalStackLayout
/// / HorizontalStackLayout, je nach Orientation.
/// </summary>
public class VerticalStackLayout : StackPanel
{
    /// <summary>
    /// Hides the base property with a getter only, so this type fixes its orientation.
    /// </summary>
    public new Orientation Orientation => base.Orientation;
}

public class HorizontalStackLayout : StackPanel
{
    public HorizontalStackLayout() : base()
    {
        // Fixes the horizontal orientation; the new property below offers no setter.
        base.Orientation = Orientation.Horizontal;
    }

    public new Orientation Orientation => base.Orientation;
}

using Wellavik.UI.Controls;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Richtet die waagrechten Pfeiltasten nach der Schreibrichtung eines Elements aus.
/// </summary>
public static class Schreibrichtung
{
    /// <summary>
    /// Tauscht bei <see cref="FlowDirection.RightToLeft"/> <see cref="Key.Left"/> und <see cref="Key.Right"/>;
    /// jede andere Taste bleibt unangetastet.
    /// </summary>
    /// <param name="element">Das Element, dessen Schreibrichtung gilt.</param>
    /// <param name="taste">Die gedrückte Taste.</param>
    public static Key Waagrecht(FrameworkElement element, Key taste)
    {
        System.ArgumentNullException.ThrowIfNull(element);
        // Only RightToLeft swaps; any other direction passes every key unchanged, and Up and Down
        // are never swapped.
        if (element.FlowDirection != FlowDirection.RightToLeft)
        {
            return taste;
        }
        return taste switch
        {
            Key.Left => Key.Right,
            Key.Right => Key.Left,
            _ => taste,
        };
    }
}

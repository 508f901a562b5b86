/*
 * Carries the lower and upper slider values before and after a change; they can be set only within
 * this assembly.
 */
namespace Wellavik.UI.Controls;

/// <summary>
/// Event-Argumente für das <see cref="RangeSlider.ValuesChanged"/>-Ereignis.
/// </summary>
public sealed class RangeSliderValuesChangedEventArgs : EventArgs
{
    public double OldLower { get; internal set; }

    public double OldUpper { get; internal set; }

    public double NewLower { get; internal set; }

    public double NewUpper { get; internal set; }
}

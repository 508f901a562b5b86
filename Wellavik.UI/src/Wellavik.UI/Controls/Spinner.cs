using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ereignisdaten eines Drehschritts; <see cref="UsingMouseWheel"/> gibt an, ob er vom Mausrad kam.
/// </summary>
public sealed class SpinEventArgs : RoutedEventArgs
{
    public SpinEventArgs(SpinDirection direction, bool usingMouseWheel) : base(Spinner.SpinEvent)
    {
        Direction = direction;
        UsingMouseWheel = usingMouseWheel;
    }

    public SpinDirection Direction { get; }

    public bool UsingMouseWheel { get; }
}

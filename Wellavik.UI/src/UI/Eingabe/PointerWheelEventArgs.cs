using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Vorlage für Ereignisse vom <see cref="ZeigerArt.Maus"/>rad.
/// </summary>
public sealed class PointerWheelEventArgs : PointerEventArgs
{
    /// <inheritdoc cref="PointerEventArgs(RoutedEvent)"/>
    public PointerWheelEventArgs(RoutedEvent routedEvent)
        : base(routedEvent)
    { }

    /// <summary>
    /// Die waagerechte Drehung des Rades.
    /// </summary>
    public double RadX { get; internal set; }

    /// <summary>
    /// Die senkrechte Drehung des Rades.
    /// </summary>
    public double RadY { get; internal set; }
}

namespace Wellavik.UI.Ereignisse;

/// <summary>
/// Verweist auf ein Ereignis mit einem bestimmten Ereignis-Vorlagen-Typ.
/// </summary>
/// <typeparam name="TArgs">Die Ereignis-Vorlage, die man bei diesem <see cref="RoutedEvent"/> bekommt – entweder
/// <see cref="RoutedEventArgs"/> selbst oder eine seiner Ableitungen.</typeparam>
public sealed class RoutedEvent<TArgs> : RoutedEvent
    where TArgs : RoutedEventArgs
{
    internal RoutedEvent(string name, RoutingStrategy strategie, Type besitzer)
        : base(name, strategie, besitzer)
    { }

    /// <inheritdoc/>
    internal override bool PasstHandler(Delegate handler)
    {
        // The check is on the delegate type, so a handler that passes here cannot fail the cast in
        // Rufe.
        return handler is RoutedEventHandler<TArgs>;
    }

    /// <inheritdoc/>
    internal override bool PasstArgs(RoutedEventArgs e)
    {
        // Derived args also pass. For example, PointerWheelEventArgs fits a
        // RoutedEvent<PointerEventArgs>, and the cast in Rufe accepts it.
        return e is TArgs;
    }

    /// <inheritdoc/>
    internal override void Rufe(Delegate handler, object sender, RoutedEventArgs e)
    {
        ((RoutedEventHandler<TArgs>)handler)(sender, (TArgs)e);
    }
}

namespace Wellavik.UI.Ereignisse;

/// <summary>Behandler eines gerouteten Ereignisses.</summary>
public delegate void RoutedEventHandler<in TArgs>(object sender, TArgs e) where TArgs : RoutedEventArgs;

/// <summary>Weg eines gerouteten Ereignisses durch den Baum.</summary>
public enum RoutingStrategy : byte
{
    /// <summary>
    /// Direct is 0 and is therefore the strategy of an unset field.
    /// </summary>
    Direct,
    Bubble,
    Tunnel,
}

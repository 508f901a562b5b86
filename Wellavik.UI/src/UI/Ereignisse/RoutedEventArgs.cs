namespace Wellavik.UI.Ereignisse;

/// <summary>
/// Vorlage für Ereignisse, die von <see cref="RoutedEvent"/> angebunden sind.
/// </summary>
public partial class RoutedEventArgs : EventArgs
{
    /// <summary>Legt die Ereignisdaten für das <paramref name="routedEvent"/> an.</summary>
    public RoutedEventArgs(RoutedEvent routedEvent) => RoutedEvent = routedEvent;

    /// <summary>
    /// Das <see cref="RoutedEvent"/>, zu dem diese Vorlage gehört.</summary>
    public RoutedEvent RoutedEvent { get; internal set; } = null!;

    /// <summary>Das Objekt, das das Ereignis ausgelöst hat.</summary>
    public object Source { get; set; } = null!;

    /// <summary>
    /// Erlaubt, die Ausführung einer Ereignisroutine bzw. -delegierung zu stoppen.
    /// </summary>
    public bool Handled { get; set; } = false;
}

using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Vorlage für Ereignisse von einer Taste.
/// </summary>
public sealed class KeyEventArgs : RoutedEventArgs
{
    /// <inheritdoc cref="RoutedEventArgs(RoutedEvent)"/>
    public KeyEventArgs(RoutedEvent routedEvent)
        : base(routedEvent)
    { }

    /// <summary>Die Taste, die gedrückt oder losgelassen wurde.</summary>
    public Key Key { get; internal set; }

    /// <inheritdoc cref="PointerEventArgs.Modifikatoren"/>
    public ModifierKeys Modifikatoren { get; internal set; }

    /// <summary>Ob der Tastendruck eine Wiederholung des noch gehaltenen Tastendrucks ist.</summary>
    public bool Wiederholung { get; internal set; }

    /// <summary>Die Zeit des Ereignisses in Millisekunden.</summary>
    public long Zeit { get; internal set; }
}

using System.Text;

using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Vorlage für <see cref="RoutedEvent"/>e, die auslösen, wenn ein Zeichen eingegeben wird.
/// </summary>
public sealed class TextInputEventArgs : RoutedEventArgs
{
    /// <inheritdoc cref="RoutedEventArgs(RoutedEvent)"/>
    public TextInputEventArgs(RoutedEvent routedEvent)
        : base(routedEvent)
    { }

    /// <summary>Das eingegebene Zeichen.</summary>
    public Rune Zeichen { get; internal set; }

    /// <summary>Die gedrückten Zusatztasten zur Zeit des Ereignisses.</summary>
    public ModifierKeys Modifikatoren { get; internal set; }

    /// <summary>Die Zeit des Ereignisses in Millisekunden.</summary>
    public long Zeit { get; internal set; }
}

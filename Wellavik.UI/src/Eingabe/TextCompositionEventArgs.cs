using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe;

/// <summary>Ein Schritt einer Textkomposition.</summary>
public sealed class TextCompositionEventArgs : RoutedEventArgs
{
    /// <summary>Der Text der Komposition.</summary>
    public string Text { get; internal set; } = "";

    /// <inheritdoc/>
    public TextCompositionEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Die Art des Kompositionsschritts.</summary>
    public KompositionsArt Art { get; internal set; }

    /// <summary>Die Position der Einfügemarke in <see cref="Text"/>.</summary>
    public int Cursor { get; internal set; }

    /// <summary>Der Zeitpunkt des Schritts.</summary>
    public long Zeit { get; internal set; }
}

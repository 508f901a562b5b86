namespace Wellavik.UI.Controls;

/// <summary>Der Teil eines <see cref="LinkLabel"/>-Textes, der einen Link
/// abgibt, als Anfang und Länge jeweils in Zeichen.
/// Nicht gesetzt: <see cref="IsEmpty"/>, und dann ist der ganze Text der eine
/// Link.</summary>
public readonly record struct LinkArea(int Start, int Length)
{
    /// <summary>Ob kein Teil des Textes als Link abgegeben wird: der ganze Text
    /// ist sein einziger.</summary>
    public bool IsEmpty => Start == 0 && Length == 0;
}

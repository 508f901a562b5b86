namespace Wellavik.UI.Controls;

/// <summary>
/// Setzt seine <see cref="Span.Inlines"/> kursiv.
/// </summary>
public class Italic : Span
{
    /// <summary>
    /// Only the style changes; weight and decorations are left as they are.
    /// </summary>
    public Italic() => FontStyle = FontStyle.Italic;

    public Italic(Inline kind)
        : this()
    {
        Inlines.Add(kind);
    }
}

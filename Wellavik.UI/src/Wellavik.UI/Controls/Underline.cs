namespace Wellavik.UI.Controls;

/// <summary>
/// Unterstreicht seine <see cref="Span.Inlines"/>.
/// </summary>
public class Underline : Span
{
    public Underline()
        => TextDecorations = Controls.TextDecorations.Underline;

    public Underline(Inline kind)
        : this()
    {
        Inlines.Add(kind);
    }
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Setzt seine <see cref="Span.Inlines"/> fett.
/// </summary>
public class Bold : Span
{
    /// <summary>
    /// 700 is the bold weight; only the weight changes, not style or decorations.
    /// </summary>
    public Bold()
        => FontWeight = 700;

    public Bold(Inline kind)
        : this()
    {
        Inlines.Add(kind);
    }
}

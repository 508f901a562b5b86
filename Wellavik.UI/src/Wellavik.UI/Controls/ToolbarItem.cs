using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Ein Eintrag in der Leiste einer Seite: Symbol oder Text, und was geschieht, wenn er angetippt wird.</summary>
public sealed class ToolbarItem
{
    /// <summary>Text.</summary>
    public string Text { get; set; } = "";

    /// <summary>Symbol.</summary>
    public PathGeometry? Icon { get; set; }

    /// <summary>Ob der Eintrag antwortet.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Wo der Eintrag in der Leiste eingeordnet wird.</summary>
    public ToolbarItemOrder Order { get; set; }

    /// <summary>Wird geworfen, wenn der Eintrag angetippt wird.</summary>
    public event EventHandler? Clicked;

    /// <summary>
    /// This raises Clicked whenever it is called. IsEnabled is not read here, so callers decide
    /// whether a tap counts.
    /// </summary>
    internal void Melde() => Clicked?.Invoke(this, EventArgs.Empty);
}

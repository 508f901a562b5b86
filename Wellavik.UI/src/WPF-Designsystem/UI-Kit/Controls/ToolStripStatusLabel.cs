using Wellavik.UI;
using Wellavik.UI.Lizenzierung;

namespace Wellavik.UI.Controls;

/// <summary>
/// Gegenstück zu ToolStripLabel — aber für Statusleisten
/// </summary>
public class ToolStripStatusLabel : StatusBarItem
{
    public string Text
    {
        // Null or non-string content reads as an empty string, never null.
        get => Content as string ?? "";
        set => Content = value;
    }
    public ToolStripStatusLabel(){}
}

using Wellavik.UI;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Gegenstück zu ToolStrip — aber für die Statusleiste am unteren Fensterrand
/// </summary>
public class StatusStrip : StatusBar
{
    /// <summary>
    /// Adds no state or behaviour of its own beyond StatusBar.
    /// </summary>
    public StatusStrip() { }
}

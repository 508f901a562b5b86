/*
 * Subclasses under tool-strip names: the strip, container and separator add nothing, while the
 * button, label and drop-down variants add a Text property over Content.
 */
namespace Wellavik.UI.Controls;

public class ToolStrip : ToolBar
{
}

public class ToolStripContainer : ToolBarTray
{
}

public class ToolStripButton : Button
{
    /// <summary>
    /// Content that is not a string reads as an empty string.
    /// </summary>
    public string Text { get => Content as string ?? ""; set => Content = value; }
}

public class ToolStripSeparator : Separator
{
}

public class ToolStripLabel : Label
{
    public string Text { get => Content as string ?? ""; set => Content = value; }
}

public class ToolStripDropDownButton : DropDownButton
{
    public string Text { get => Content as string ?? ""; set => Content = value; }
}

public class ToolStripSplitButton : SplitButton
{
    public string Text { get => Content as string ?? ""; set => Content = value; }
}

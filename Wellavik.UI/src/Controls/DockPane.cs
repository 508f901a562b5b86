/*
 * A DockContent with no members of its own, given AblageVorgabe Title="Werkzeug"; Close treats
 * hidden panes specially.
 */
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

[AblageVorgabe("Title=\"Werkzeug\"")]
public class DockPane : DockContent
{
    public DockPane()
    {
    }
}

/*
 * A DockContent with no members of its own; its AblageVorgabe attribute carries Title="Dokument".
 */
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

[AblageVorgabe("Title=\"Dokument\"")]
public class DockDocument : DockContent
{
    public DockDocument()
    {
    }
}

using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>Eine Dockregion für die Bedienhilfen. Ohne eigenen Namen wird ihr Titel
/// angesagt.</summary>
public class DockContentAutomationPeer(DockContent owner) : UIElementAutomationPeer(owner)
{
    public override string GetName()
    {
        string name = base.GetName();
        // Name is never null, so Length is safe. An empty name falls back to the region's title.
        return name.Length > 0 ? name : ((DockContent)Owner).Title;
    }
}

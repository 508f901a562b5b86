using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt das Eigenschaftenfenster für die Bedienungshilfe, ohne eigenes
/// Muster; ohne eigenen Namen trägt es den Standardtext „Eigenschaften“.
/// </summary>
public class PropertyGridAutomationPeer : UIElementAutomationPeer
{
    public PropertyGridAutomationPeer(PropertyGrid owner) : base(owner) { }

    public override string GetName()
    {
        string name = base.GetName();
        // A null or empty name both fall back to the default text.
        return !string.IsNullOrEmpty(name) ? name : Standardtexte.Text(Standardtext.Eigenschaften);
    }
}

/*
 * Names a color view for automation: its own name if one is set, otherwise the default "choose
 * color" text.
 */
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
public class ColorViewAutomationPeer : UIElementAutomationPeer
{
    public ColorViewAutomationPeer(ColorView owner) : base(owner) { }

    public override string GetName()
    {
        string name = base.GetName();
        return !string.IsNullOrEmpty(name) ? name : Standardtexte.Text(Standardtext.FarbeWaehlen);
    }
}

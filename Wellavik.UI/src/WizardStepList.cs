/*
 * A border that serves as a wizard's step list, announcing itself to accessibility tools as a list
 * through its role and its own automation peer.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Die Schrittliste eines Assistenten.</summary>
internal sealed class WizardSchrittliste : Border
{
    public WizardSchrittliste(Wizard wizard)
    {
        Wizard = wizard;
        Automation.Rolle = AutomationRolle.Liste;
    }

    public Wizard Wizard { get; }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new WizardStepListAutomationPeer(this);
}

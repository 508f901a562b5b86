/*
 * Exposes an auto-hide tab as an expand/collapse element whose state is read from IsShown. Expand
 * and Collapse call Umschalten only when the state differs, so repeating either changes nothing.
 */
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>Ein eingeklappter Reiter am Rand des Dockbereichs, den eine Hilfstechnik auf-
/// und zuklappen kann.</summary>
public class DockAutoHideTabAutomationPeer(DockAutoHideTab owner) : UIElementAutomationPeer(owner), IExpandCollapseProvider
{
    private DockAutoHideTab Reiter => (DockAutoHideTab)Owner;

    /// <summary>Aufgeklappt, solange der Inhalt des Reiters gezeigt wird.</summary>
    public ExpandCollapseState ExpandCollapseState =>
        Reiter.IsShown ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <summary>
    /// Adds Aufgeklappt on top of the flags the base peer derives from the element and its data.
    /// </summary>
    public override AutomationZustand GetZustand()
    {
        return Reiter.IsShown
            ? base.GetZustand() | AutomationZustand.Aufgeklappt
            : base.GetZustand();
    }

    /// <summary>
    /// Answers ExpandCollapse with itself, so the data-driven pattern of the base class is not used
    /// for it.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);

    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        if (!Reiter.IsShown)
            Reiter.Umschalten();
    }

    public void Collapse()
    {
        if (Reiter.IsShown)
            Reiter.Umschalten();
    }
}

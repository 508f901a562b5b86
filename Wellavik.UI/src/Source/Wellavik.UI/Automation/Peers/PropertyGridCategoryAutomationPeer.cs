/*
 * Exposes a property-grid category heading to automation as an expandable item. The ExpandCollapse
 * state, the Aufgeklappt state bit and both commands all read or write the category's IsExpanded,
 * so they always agree. Without its own name the heading text serves as the name.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt die Überschrift einer Kategorie im Eigenschaftenfenster: auf-
/// klappbar; ohne eigenen Namen ist ihr Name ihre Überschrift.
/// </summary>
public class PropertyGridCategoryAutomationPeer : UIElementAutomationPeer, IExpandCollapseProvider
{
    public PropertyGridCategoryAutomationPeer(PropertyGridCategory owner) : base(owner) { }

    private PropertyGridCategory Kategorie => (PropertyGridCategory)base.Owner;

    /// <summary>
    /// Only two states; a category is never reported as a leaf.
    /// </summary>
    public ExpandCollapseState ExpandCollapseState =>
        Kategorie.IsExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    public override string GetName()
    {
        string name = base.GetName();
        return !string.IsNullOrEmpty(name) ? name : Kategorie.Header;
    }

    public override AutomationZustand GetZustand()
    {
        AutomationZustand zustand = base.GetZustand();
        if (Kategorie.IsExpanded) zustand |= AutomationZustand.Aufgeklappt;
        return zustand;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.ExpandCollapse) return this;
        return base.GetPattern(patternInterface);
    }

    public void Expand()
    {
        // Expanding or collapsing a disabled category throws before IsExpanded changes.
        ElementNotEnabledException.WennInaktiv(base.Owner, "Aufklappen");
        Kategorie.IsExpanded = true;
    }

    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Zuklappen");
        Kategorie.IsExpanded = false;
    }
}

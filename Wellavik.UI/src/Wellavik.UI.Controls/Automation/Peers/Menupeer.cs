using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Stellt ein Menü dar — die Menüleiste oder ein anderes Menü.
/// </summary>
public class MenuAutomationPeer : UIElementAutomationPeer
{
    /// <summary>
    /// Erstellt den Peer zu einem Menü.
    /// </summary>
    /// <param name="owner">Das Menü.</param>
    public MenuAutomationPeer(Menu owner) : base(owner) { }
    /// <summary>
    /// Das Hauptmenü ist eine Menüleiste; sonst gilt die Rolle der Basis.
    /// </summary>
    public override AutomationRolle GetRolle()
    {
        // Only the main menu is reported as a menu bar. Every other menu keeps the base role.
        return ((Menu)Owner).IsMainMenu
            ? AutomationRolle.Menueleiste
            : base.GetRolle();
    }
}

/// <summary>
/// Stellt einen Menüeintrag dar.
/// </summary>
public class MenuItemAutomationPeer : UIElementAutomationPeer, IInvokeProvider, IToggleProvider,
    IExpandCollapseProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Menüeintrag.
    /// </summary>
    /// <param name="owner">Der Menüeintrag.</param>
    public MenuItemAutomationPeer(MenuItem owner) : base(owner) { }
    private MenuItem Eintrag => (MenuItem)Owner;
    /// <summary>
    /// Der Schaltzustand, wenn der Eintrag schaltbar ist.
    /// </summary>
    public ToggleState ToggleState => Eintrag.IsChecked ? ToggleState.On : ToggleState.Off;
    /// <summary>
    /// Ob sich ein Untermenü aufklappen lässt.
    /// </summary>
    public ExpandCollapseState ExpandCollapseState
    {
        get
        {
            // An item without subitems is a leaf. GetPattern then offers Invoke, and Toggle if the
            // item is checkable, but never ExpandCollapse.
            if (!Eintrag.HasItems)
            {
                return ExpandCollapseState.LeafNode;
            }
            return Eintrag.IsSubmenuOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        }
    }
    /// <inheritdoc />
    public override AutomationZustand GetZustand()
        => Eintrag.HasItems
            ? base.GetZustand() | AutomationZustand.HatPopup
            : base.GetZustand();
    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface switch
        {
            PatternInterface.ExpandCollapse when Eintrag.HasItems => this,
            PatternInterface.Toggle when Eintrag.IsCheckable && !Eintrag.HasItems => this,
            PatternInterface.Invoke when !Eintrag.HasItems => this,
            _ => base.GetPattern(patternInterface)
        };
    /// <inheritdoc />
    public void Invoke()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Auslösen");
        // This is the same call as in Expand, but Expand passes true.
        Eintrag.Betaetige(false);
    }
    /// <inheritdoc />
    public void Toggle()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Umschalten");
        // IsCheckable is not checked here. GetPattern offers Toggle only for checkable leaf items.
        Eintrag.IsChecked = !Eintrag.IsChecked;
    }
    /// <inheritdoc />
    public void Expand()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        if (!Eintrag.HasItems)
        {
            // Expanding a leaf throws, but only after the inactive check.
            throw new InvalidOperationException("Der Eintrag hat kein Untermenü.");
        }
        Eintrag.Betaetige(true);
    }
    /// <inheritdoc />
    public void Collapse()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        // HasItems is not checked here, so collapsing a leaf just sets IsSubmenuOpen to false.
        Eintrag.IsSubmenuOpen = false;
    }
}

/*
 * Exposes one tab as a selectable entry whose position and set size come from its group's items.
 * Selecting goes through Waehle after the enabled check.
 */
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>Ein Reiter in einer <see cref="DockTabGroup"/> für die Bedienhilfen: ein
/// auswählbarer Eintrag mit Position und Anzahl in seiner Gruppe.</summary>
public class DockTabHeaderAutomationPeer(DockTabHeader owner) : UIElementAutomationPeer(owner), ISelectionItemProvider
{
    private DockTabHeader Reiter => (DockTabHeader)Owner;

    public bool IsSelected => Reiter.IsSelected;

    public UIElement SelectionContainer => Reiter.Gruppe;

    public override AutomationZustand GetZustand()
    {
        return Reiter.IsSelected
            ? base.GetZustand() | AutomationZustand.Ausgewaehlt
            : base.GetZustand();
    }

    /// <summary>
    /// One-based: content at index 2 gives position 3; content not in Items gives IndexOf -1, so 0.
    /// </summary>
    public override int GetPositionInSet() => Reiter.Gruppe.Items.IndexOf(Reiter.Inhalt) + 1;

    public override int GetSizeOfSet() => Reiter.Gruppe.Items.Count;

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        Reiter.Waehle();
    }

    /// <summary>
    /// With one selection per group, adding means selecting.
    /// </summary>
    public void AddToSelection() => Select();

    /// <summary>
    /// A selected tab cannot be deselected; for an unselected tab nothing happens.
    /// </summary>
    public void RemoveFromSelection()
    {
        if (IsSelected)
            throw new InvalidOperationException("Ein Reiter bleibt gewählt.");
    }
}

/*
 * Exposes a tab group as a single-choice selection whose selected entries are the tabs flagged
 * IsSelected. Its name falls back to the selected content's title.
 */
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>Der Reiterstreifen einer <see cref="DockTabGroup"/> für die Bedienhilfen: eine
/// Auswahl unter den Reitern der Dockgruppe.</summary>
public class DockTabGroupAutomationPeer(DockTabGroup owner) : UIElementAutomationPeer(owner), ISelectionProvider
{
    private DockTabGroup Gruppe => (DockTabGroup)Owner;

    public bool CanSelectMultiple => false;

    /// <summary>
    /// An empty group requires no selection; with one item or more, one is required.
    /// </summary>
    public bool IsSelectionRequired => Gruppe.Items.Count > 0;

    public IReadOnlyList<UIElement> GetSelection()
    {
        return [.. Gruppe.Reiter.Where(static r => r.IsSelected)];
    }

    public override string GetName()
    {
        string name = base.GetName();
        // Empty string when there is neither an own name nor selected content.
        return name.Length > 0 ? name : Gruppe.SelectedContent?.Title ?? "";
    }

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Selection ? this : base.GetPattern(patternInterface);
}

using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>Der Fensterablauf für die Bedienhilfen. Ohne eigenen Namen wird der Titel der
/// aktuellen Seite angesagt.</summary>
public class WizardAutomationPeer(Wizard owner) : UIElementAutomationPeer(owner)
{
    public override string GetName()
    {
        string name = base.GetName();
        // Without an own name and without a current page, the name is the empty string.
        return !string.IsNullOrEmpty(name) ? name : ((Wizard)Owner).CurrentPage?.Title ?? "";
    }
}

/// <summary>Die Schrittliste des Fensterablaufs für die Bedienhilfen: eine Auswahl, in der
/// genau der aktuelle Schritt gewählt ist.</summary>
internal sealed class WizardStepListAutomationPeer(WizardSchrittliste owner) : UIElementAutomationPeer(owner), Provider.ISelectionProvider
{
    private Wizard Wizard => ((WizardSchrittliste)Owner).Wizard;

    public bool CanSelectMultiple => false;

    /// <summary>
    /// Always true, because the list is built so that exactly the current step counts as selected.
    /// </summary>
    public bool IsSelectionRequired => true;

    public IReadOnlyList<UIElement> GetSelection()
    {
        // Only steps whose state is Current are returned, as a fresh list.
        return [.. Wizard.StepItems.Where(static s => s.State == WizardStepState.Current)];
    }

    public override string GetName()
    {
        string name = base.GetName();
        // Without an own name, the standard text for the step list is used.
        return !string.IsNullOrEmpty(name) ? name : Standardtexte.Text(Standardtext.Schritte);
    }

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Selection ? this : base.GetPattern(patternInterface);
}

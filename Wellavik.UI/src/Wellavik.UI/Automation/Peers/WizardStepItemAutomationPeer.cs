using System;
using Wellavik.UI;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Schritt des Assistenten als Auswahlelement. Gewählt ist der aktuelle Schritt;
/// Wählen heißt hier nichts anderes als **zurück**, vorwärts geht es nur über <i>Weiter</i>.
/// </summary>
public class WizardStepItemAutomationPeer : UIElementAutomationPeer, ISelectionItemProvider
{
    public WizardStepItemAutomationPeer(WizardStepItem owner) : base(owner) { }

    private WizardStepItem Schritt => (WizardStepItem)Owner!;

    /// <inheritdoc />
    public bool IsSelected => Schritt.State == WizardStepState.Current;

    /// <inheritdoc />
    public UIElement? SelectionContainer => Schritt.Wizard;

    public override string? GetName()
        => base.GetName() is { Length: > 0 } name ? name : Schritt.Page.Title;

    public override string? GetHelpText()
        => base.GetHelpText() is { Length: > 0 } hilfe
            ? hilfe
            : string.Format(Standardtexte.Text(Standardtext.SchrittVon),
                            Schritt.Number, Schritt.Wizard.StepItems.Count);

    public override AutomationZustand GetZustand()
        => IsSelected ? base.GetZustand() | AutomationZustand.Ausgewaehlt : base.GetZustand();

    /// <summary>
    /// Position and set size come from the same Number and StepItems, so both must use the same
    /// counting.
    /// </summary>
    public override int GetPositionInSet() => Schritt.Number;

    public override int GetSizeOfSet() => Schritt.Wizard.StepItems.Count;

    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

    /// <remarks>
    /// Nur der aktuelle oder ein früherer Schritt lässt sich wählen; vorwärts wird abgewiesen.
    /// </remarks>
    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        // An already current step succeeds without calling GoBackTo. Any other step for which
        // GoBackTo returns false becomes an error, and that includes every later step.
        if (IsSelected || Schritt.Wizard.GoBackTo(Schritt.Page))
            return;

        throw new InvalidOperationException(
            "Vorwärts geht es nur über Weiter.");
    }

    /// <summary>
    /// The current step is the only selected one. Adding and removing therefore always throw, and
    /// moving between steps goes through Select.
    /// </summary>
    public void AddToSelection()
        => throw new InvalidOperationException("Die Schrittliste hat genau einen gewählten Schritt.");

    public void RemoveFromSelection()
        => throw new InvalidOperationException("Die Schrittliste hat genau einen gewählten Schritt.");
}

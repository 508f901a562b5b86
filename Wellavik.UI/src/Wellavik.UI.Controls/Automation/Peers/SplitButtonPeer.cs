using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Stellt einen geteilten Knopf bereit.
/// </summary>
public class SplitButtonAutomationPeer : UIElementAutomationPeer, IInvokeProvider,
    IExpandCollapseProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Knopf.
    /// </summary>
    /// <param name="owner">Der Knopf.</param>
    public SplitButtonAutomationPeer(SplitButton owner) : base(owner) { }

    private SplitButton Knopf => (SplitButton)Owner;

    /// <summary>
    /// Ob die Klappe offen ist.
    /// </summary>
    public ExpandCollapseState ExpandCollapseState => Knopf.IsFlyoutOpen
        ? ExpandCollapseState.Expanded
        : ExpandCollapseState.Collapsed;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.Invoke or PatternInterface.ExpandCollapse
            ? this
            : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public override AutomationZustand GetZustand()
        => base.GetZustand()
           | AutomationZustand.HatPopup
           | (Knopf.IsFlyoutOpen
               ? AutomationZustand.Aufgeklappt
               : AutomationZustand.Keiner);

    /// <inheritdoc />
    public void Invoke()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auslösen");
        Knopf.LoeseHauptteilAus();
    }

    /// <inheritdoc />
    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        Knopf.OeffneKlappe();
    }

    /// <inheritdoc />
    public void Collapse() => Knopf.SchliesseKlappe();
}

/// <summary>
/// Stellt einen geteilten Umschaltknopf bereit.
/// </summary>
public class ToggleSplitButtonAutomationPeer : SplitButtonAutomationPeer, IToggleProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Knopf.
    /// </summary>
    /// <param name="owner">Der Knopf.</param>
    public ToggleSplitButtonAutomationPeer(ToggleSplitButton owner) : base(owner) { }

    /// <inheritdoc />
    public ToggleState ToggleState
        => ((ToggleSplitButton)Owner).IsChecked ? ToggleState.On : ToggleState.Off;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke
            ? null
            : patternInterface == PatternInterface.Toggle ? this : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public void Toggle()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Umschalten");
        ToggleSplitButton knopf = (ToggleSplitButton)Owner;
        knopf.IsChecked = !knopf.IsChecked;
    }
}

/// <summary>
/// Stellt einen Klappknopf bereit.
/// </summary>
public class DropDownButtonAutomationPeer : ButtonBaseAutomationPeer, IExpandCollapseProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Knopf.
    /// </summary>
    /// <param name="owner">Der Knopf.</param>
    public DropDownButtonAutomationPeer(DropDownButton owner) : base(owner) { }

    private DropDownButton Knopf => (DropDownButton)Owner;

    /// <inheritdoc />
    public ExpandCollapseState ExpandCollapseState => Knopf.IsFlyoutOpen
        ? ExpandCollapseState.Expanded
        : ExpandCollapseState.Collapsed;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public override AutomationZustand GetZustand()
        => base.GetZustand()
           | AutomationZustand.HatPopup
           | (Knopf.IsFlyoutOpen
               ? AutomationZustand.Aufgeklappt
               : AutomationZustand.Keiner);

    /// <inheritdoc />
    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        Knopf.OeffneKlappe();
    }

    /// <inheritdoc />
    public void Collapse() => Knopf.SchliesseKlappe();
}

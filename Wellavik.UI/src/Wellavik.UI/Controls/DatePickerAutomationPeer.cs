using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Datumsfeld mit Textwert und aufklappbarem Kalender.
/// </summary>
public class DatePickerAutomationPeer : UIElementAutomationPeer, IValueProvider, IExpandCollapseProvider
{
    public DatePickerAutomationPeer(DatePicker owner) : base(owner) { }

    private DatePicker Feld => (DatePicker)Owner!;

    /// <remarks>
    /// Ohne gesetzten Namen gilt der Platzhalter.
    /// </remarks>
    public override string? GetName()
    {
        string name = base.GetName();
        return name is { Length: > 0 } ? name : Feld.Platzhalter;
    }

    /// <remarks>
    /// Ein Prüffehler des Feldes geht der gesetzten Hilfe vor.
    /// </remarks>
    public override string? GetHelpText()
    {
        string? fehler = Validation.GetFehler(Feld);
        return fehler is { Length: > 0 } ? fehler : base.GetHelpText();
    }

    public override AutomationZustand GetZustand() => base.GetZustand() | AutomationZustand.HatPopup;

    /// <remarks>
    /// Der Fokus geht an das Textfeld des Datumsfelds.
    /// </remarks>
    public override bool SetFocus() => Feld.Textfeld?.Focus() ?? false;

    /// <remarks>
    /// Der sichtbare Text, nicht das aufgelöste Datum.
    /// </remarks>
    public string Value => Feld.Text;

    public bool IsReadOnly => !Feld.IsEnabled;

    public ExpandCollapseState ExpandCollapseState
        => Feld.IsDropDownOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.Value or PatternInterface.ExpandCollapse => this,
        _ => base.GetPattern(patternInterface)
    };

    /// <remarks>
    /// Ist der Text unverändert, wird die Übernahme erzwungen.
    /// </remarks>
    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");

        bool unveraendert = Feld.Text == value;
        Feld.Text = value;
        if (unveraendert)
            Feld.UebernimmWennGeaendert(fehlertextNeu: true);
    }

    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        Feld.IsDropDownOpen = true;
    }

    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        Feld.IsDropDownOpen = false;
    }
}

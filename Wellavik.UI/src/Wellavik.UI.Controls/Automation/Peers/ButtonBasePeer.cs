using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Stellt einen Knopf dar, der sich drücken lässt.
/// </summary>
public class ButtonBaseAutomationPeer : UIElementAutomationPeer, IInvokeProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem drückbaren Knopf.
    /// </summary>
    /// <param name="owner">Der drückbare Knopf.</param>
    public ButtonBaseAutomationPeer(ButtonBase owner) : base(owner) { }
    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);
    /// <inheritdoc />
    public void Invoke()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auslösen");
        ((ButtonBase)Owner).KlickeDurchAutomation();
    }
}

/// <summary>
/// Stellt einen Verweis dar.
/// </summary>
public class HyperlinkButtonAutomationPeer(HyperlinkButton verweis) : ButtonBaseAutomationPeer(verweis)
{
    private readonly HyperlinkButton verweis = verweis;

    /// <inheritdoc />
    public override string GetHelpText()
    {
        string hilfe = base.GetHelpText();
        Uri? adresse = verweis.NavigateUri;
        string ziel = adresse is not null && adresse.IsAbsoluteUri ? Hyperlink.Zieladresse(adresse) : "";
        if (ziel.Length == 0)
        {
            return hilfe;
        }
        return hilfe.Length > 0 ? hilfe + " (" + ziel + ")" : ziel;
    }
}

/// <summary>
/// Stellt einen Umschaltknopf dar.
/// </summary>
public class ToggleButtonAutomationPeer : ButtonBaseAutomationPeer, IToggleProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Umschaltknopf.
    /// </summary>
    /// <param name="owner">Der Umschaltknopf.</param>
    public ToggleButtonAutomationPeer(ToggleButton owner) : base(owner) { }
    /// <summary>
    /// Der Schaltzustand.
    /// </summary>
    public ToggleState ToggleState => ((ToggleButton)Owner).IsChecked switch
    {
        true => ToggleState.On,
        false => ToggleState.Off,
        null => ToggleState.Indeterminate
    };
    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke
            ? null
            : patternInterface == PatternInterface.Toggle ? this : base.GetPattern(patternInterface);
    /// <inheritdoc />
    public void Toggle()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Umschalten");
        ((ToggleButton)Owner).SchalteDurchAutomation();
    }
}

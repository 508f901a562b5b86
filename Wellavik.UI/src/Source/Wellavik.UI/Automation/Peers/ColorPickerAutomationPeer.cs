using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt <see cref="ColorPicker"/> über sein <see cref="IValueProvider"/>.
/// <para>
/// Der Peer sitzt am Aufklappknopf; als Name gilt der Automationsname des
/// Wählers, ohne ihn der eigene Name des Knopfes, sonst der Standardtext.
/// </para>
/// </summary>
public class ColorPickerAutomationPeer : DropDownButtonAutomationPeer, IValueProvider
{
    private readonly ColorPicker _waehler;

    /// <summary>
    /// The peer belongs to the Farbknopf, but its name and value are read from the picker the
    /// button belongs to.
    /// </summary>
    internal ColorPickerAutomationPeer(Farbknopf owner) : base(owner) => _waehler = owner.Waehler;

    public override string GetName()
    {
        // An empty name counts as missing. The order is the picker's automation name, then the
        // button's own name, then the default text.
        string name = _waehler.Automation.Name;
        if (!string.IsNullOrEmpty(name)) return name;

        name = base.GetName();
        return !string.IsNullOrEmpty(name) ? name : Standardtexte.Text(Standardtext.FarbeWaehlen);
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Value) return this;
        return base.GetPattern(patternInterface);
    }

    string IValueProvider.Value => _waehler.Wertetext();

    bool IValueProvider.IsReadOnly => true;

    /// <summary>
    /// This always throws, which matches IsReadOnly being true. Clients change the colour through
    /// the parts in the drop-down.
    /// </summary>
    void IValueProvider.SetValue(string value) => throw new System.InvalidOperationException("Der Wert des Farbwählers ist nur lesbar; die Farbe setzen die Teile in der Klappe oder Code.");
}

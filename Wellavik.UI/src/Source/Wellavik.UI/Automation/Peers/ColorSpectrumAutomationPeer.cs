/*
 * Exposes a color spectrum to automation as a read-only text value. GetPattern returns the peer
 * itself for the Value pattern, Value reads the owner's Wertetext, and SetValue always throws.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt <see cref="ColorSpectrum"/> über sein <see cref="IValueProvider"/>;
/// der Text ist nur lesbar.
/// </summary>
public class ColorSpectrumAutomationPeer : UIElementAutomationPeer, IValueProvider
{
    public ColorSpectrumAutomationPeer(ColorSpectrum owner) : base(owner) { }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Value) return this;
        return base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Read from the owner on each call and not cached, so it follows every color change.
    /// </summary>
    public string Value => ((ColorSpectrum)base.Owner).Wertetext();

    public bool IsReadOnly => true;

    public void SetValue(string value) => throw new System.InvalidOperationException("Der Text der Farbfläche ist nur lesbar; die Farbe setzen Zeiger, Tastatur oder Code.");
}

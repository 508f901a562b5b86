using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt <see cref="ColorSlider"/> — ein Regler — über zwei Muster: seinen
/// Text über IValueProvider, seinen Stand über IRangeValueProvider; der Text
/// ist nur lesbar.
/// </summary>
public class ColorSliderAutomationPeer : RangeBaseAutomationPeer, IValueProvider
{
    public ColorSliderAutomationPeer(ColorSlider owner) : base(owner) { }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Value) return this;
        return base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Only the text comes from here. The numeric position comes from the RangeValue pattern of the
    /// base peer.
    /// </summary>
    string IValueProvider.Value => ((ColorSlider)base.Owner).Wertetext();

    bool IValueProvider.IsReadOnly => true;

    /// <summary>
    /// This always throws. The value is set through IRangeValueProvider.SetValue.
    /// </summary>
    void IValueProvider.SetValue(string value) => throw new System.InvalidOperationException("Der Text des Farbreglers ist nur lesbar; den Wert setzt RangeValue.");
}

using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Der Bereichsregler als Ganzes; seine Griffe melden sich je als eigener Schieberegler.
/// </summary>
public class RangeSliderAutomationPeer : UIElementAutomationPeer { public RangeSliderAutomationPeer(RangeSlider owner) : base(owner) { } }

/// <summary>
/// Ein Griff des <see cref="RangeSlider"/> als eigener Schieberegler mit <see
/// cref="IRangeValueProvider"/>.
/// </summary>
internal sealed class BereichsGriffAutomationPeer : UIElementAutomationPeer, IRangeValueProvider
{
    private BereichsGriff griff;

    public BereichsGriffAutomationPeer(BereichsGriff owner) : base(owner) => griff = owner;

    private RangeSlider Regler => griff.Regler;

    private bool Oben => !griff.IstUnten;

    public override AutomationRolle GetRolle() => AutomationRolle.Schieberegler;

    /// <summary>
    /// Ohne eigenen Namen: der Name des Reglers, gefolgt von «Obergrenze» bzw. «Untergrenze».
    /// </summary>
    public override string GetName()
    {
        string name = base.GetName();
        if (name.Length > 0) return name;
        string wer = Standardtexte.Text(Oben ? Standardtext.Obergrenze : Standardtext.Untergrenze);
        string fremd = UIElementAutomationPeer.CreatePeerForElement(Regler)?.GetName() ?? "";
        return fremd.Length > 0 ? fremd + ", " + wer : wer;
    }

    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

    public double Value => Oben ? Regler.UpperValue : Regler.LowerValue;

    /// <remarks>
    /// Die Grenzen gelten für <i>diesen</i> Griff.
    /// </remarks>
    public double Minimum => Regler.Grenzen(Oben).Item1;

    public double Maximum => Regler.Grenzen(Oben).Item2;

    public double SmallChange => Regler.SmallChange;

    public double LargeChange => Regler.LargeChange;

    public bool IsReadOnly => !Regler.IsEnabled;

    /// <remarks>
    /// Werte außerhalb der Grenzen des Griffs werden abgewiesen.
    /// </remarks>
    public void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(Regler, "Wert setzen");
        (double min, double max) = Regler.Grenzen(Oben);
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(
                nameof(value), value, $"Der Wert liegt nicht zwischen {min} und {max}.");
        Regler.Setze(Oben, value);
    }
}

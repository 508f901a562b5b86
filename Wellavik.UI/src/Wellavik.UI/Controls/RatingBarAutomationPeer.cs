/*
 * Exposes a star rating bar to automation as a range value from zero to the star count. It also
 * exposes a read-only text value that comes from the bar. Numeric writes go through the range
 * SetValue, and the string SetValue always throws.
 */
using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Schieberegler von 0 bis <see cref="RatingBar.NumStars"/>;
/// <see cref="IValueProvider.Value"/> liefert den Wertetext und ist nur lesbar,
/// gesetzt wird über <see cref="IRangeValueProvider"/>.
/// </summary>
public class RatingBarAutomationPeer : UIElementAutomationPeer, IRangeValueProvider, IValueProvider
{
    public RatingBarAutomationPeer(RatingBar owner) : base(owner) { }

    private RatingBar Leiste => (RatingBar)Owner!;

    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.RangeValue or PatternInterface.Value
            ? this
            : base.GetPattern(patternInterface);

    public double Value => Leiste.Rating;

    public double Minimum => 0;

    public double Maximum => Leiste.NumStars;

    public double SmallChange => Leiste.StepSize;

    public double LargeChange => 1;

    /// <summary>
    /// Indicator-only bars and disabled bars both report read-only for the range pattern.
    /// </summary>
    public bool IsReadOnly => Leiste.IsIndicator || !Leiste.IsEnabled;

    string IValueProvider.Value => Leiste.Wertetext();

    bool IValueProvider.IsReadOnly => true;

    /// <remarks>Werte außerhalb werden abgewiesen, nicht nachgestellt.</remarks>
    public void SetValue(double value)
    {
        // The indicator check runs first, so an indicator bar reports its own message even when it
        // is also disabled.
        if (Leiste.IsIndicator)
            throw new ElementNotEnabledException(
                "Wert setzen ist nicht möglich: Die Sternleiste zeigt nur an.");
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        // NaN and infinities fail IsFinite, and with five stars a value of 5.5 or -1 throws rather
        // than being clamped.
        if (!double.IsFinite(value) || value < 0 || value > Leiste.NumStars)
            throw new ArgumentOutOfRangeException(
                nameof(value), value, $"Der Wert liegt nicht zwischen 0 und {Leiste.NumStars}.");
        Leiste.SetzeVomBenutzer(value);
    }

    void IValueProvider.SetValue(string value)
        => throw new InvalidOperationException(
            "Der Text der Sternleiste ist nur lesbar; den Wert setzt RangeValue.");
}

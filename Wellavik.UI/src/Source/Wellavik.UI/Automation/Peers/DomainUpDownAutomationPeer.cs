/*
 * Exposes a DomainUpDown through two patterns at once: Value for the field's text and RangeValue
 * for the index of the selected entry. Both interfaces declare Value with different types, so
 * those members are implemented explicitly, while the two SetValue methods are told apart by
 * parameter type. Focus goes to the inner text box when there is one.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
public class DomainUpDownAutomationPeer : UIElementAutomationPeer, IValueProvider, IRangeValueProvider
{
    public DomainUpDownAutomationPeer(DomainUpDown owner) : base(owner) { }

    private DomainUpDown Feld => (DomainUpDown)base.Owner;

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface is PatternInterface.Value or PatternInterface.RangeValue) return this;
        return base.GetPattern(patternInterface);
    }

    public override bool SetFocus()
    {
        TextBox feld = Feld.Textfeld;
        if (feld == null) return base.SetFocus();
        return feld.Focus();
    }

    #region IValueProvider — der Text des Feldes

    string IValueProvider.Value => Feld.Text;

    public bool IsReadOnly => Feld.ReadOnly || !Feld.IsEnabled;

    public void SetValue(string value)
    {
        System.ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(base.Owner, "Wert setzen");
        // Read-only is reported as a not-enabled error, just like a disabled field.
        if (Feld.ReadOnly) throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Das Feld ist nur lesbar.");

        Feld.Text = value;
        // The text is assigned first and then handed to Uebernimm; the order matters because
        // Uebernimm works on the new text.
        Feld.Uebernimm();
    }

    #endregion

    #region IRangeValueProvider — die Stelle in der Liste

    double IRangeValueProvider.Value => Feld.SelectedIndex;

    public double Minimum => 0;

    /// <summary>
    /// With five entries this is 4; with none it is 0.
    /// </summary>
    public double Maximum => System.Math.Max(Feld.Items.Count - 1, 0);

    public double SmallChange => 1;

    public double LargeChange => 1;

    public void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Wert setzen");
        // Accepts only whole numbers from 0 to count − 1. With five entries, 4 passes while 2.5,
        // −1, 5 and NaN throw. With no entries every value is rejected.
        if (double.IsNaN(value) || value < 0 || value > Feld.Items.Count - 1 || value != System.Math.Floor(value))
            throw new System.ArgumentOutOfRangeException(nameof(value), value, "Die Stelle liegt nicht zwischen 0 und der Zahl der Einträge − 1.");

        Feld.SelectedIndex = (int)value;
    }

    #endregion
}

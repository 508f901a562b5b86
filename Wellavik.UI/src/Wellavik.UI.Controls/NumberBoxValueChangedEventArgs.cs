namespace Wellavik.UI.Controls;

/// <summary>Alter und neuer Wert eines Zahlenfelds nach einer Änderung.</summary>
public sealed class NumberBoxValueChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both values are stored as given; equal values or NaN are not rejected here.
    /// </summary>
    public NumberBoxValueChangedEventArgs(double oldValue, double newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    /// <summary>Der Wert vor der Änderung.</summary>
    public double OldValue { get; }

    /// <summary>Der Wert nach der Änderung.</summary>
    public double NewValue { get; }
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Daten zu einer Wertänderung einer Eigenschaft im <see cref="PropertyGrid"/>.
/// </summary>
public sealed class PropertyGridValueChangedEventArgs : EventArgs
{
    /// <summary>Erzeugt die Ereignisdaten aus Eigenschaft, altem und neuem Wert.</summary>
    public PropertyGridValueChangedEventArgs(PropertyGridProperty property, object? oldValue, object? newValue)
    {
        // Nothing is checked here, so both values are stored as given and either may be null.
        Property = property;
        OldValue = oldValue;
        NewValue = newValue;
    }

    /// <summary>Die geänderte Eigenschaft.</summary>
    public PropertyGridProperty Property { get; }

    /// <summary>Wert vor der Änderung.</summary>
    public object? OldValue { get; }

    /// <summary>Wert nach der Änderung.</summary>
    public object? NewValue { get; }
}

namespace Wellavik.UI.Controls;

/// <summary>Ereignisdaten des <see cref="RangeBase.ValueChanged"/>-Ereignisses.</summary>
public sealed class WertGeaendertArgs(double alt, double neu) : EventArgs
{
    /// <summary>Bisheriger Wert.</summary>
    public double Alt { get; } = alt;
    /// <summary>Neuer Wert.</summary>
    public double Neu { get; } = neu;
}

/// <summary>
/// Steuerung mit einem Wertebereich, der von <see cref="Minimum"/> bis <see cref="Maximum"/>
/// reicht. Der Bereich wird auf gültige Zahlen begrenzt:
/// Unendlich und NaN werden im Datenfluss abgewiesen, der Bereich selbst wird bei jeder
/// Änderung seiner Grenzen neu durchgesetzt und meldet Änderungen über
/// <see cref="ValueChanged"/>.
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(ValueChanged))]
public abstract class RangeBase : Control
{
    /// <summary>Kleinster Wert der Steuerung.</summary>
    public static readonly WellavikProperty<double> MinimumProperty = WellavikProperty.Register<RangeBase, double>(
        "Minimum", new PropertyMetadata<double>(defaultValue: 0.0)
        {
            Validierung = double.IsFinite,
            Geaendert = static (o, _, _) => ((RangeBase)o).GrenzenGeaendert(),
        });

    /// <summary>Grösster Wert der Steuerung.</summary>
    public static readonly WellavikProperty<double> MaximumProperty = WellavikProperty.Register<RangeBase, double>(
        "Maximum", new PropertyMetadata<double>(defaultValue: 1.0)
        {
            Validierung = double.IsFinite,
            Begrenzung = static (o, wert) => Math.Max(wert, ((RangeBase)o).Minimum),
            Geaendert = static (o, _, _) => o.CoerceValue(ValueProperty),
        });

    /// <summary>Aktueller Wert.</summary>
    public static readonly WellavikProperty<double> ValueProperty = WellavikProperty.Register<RangeBase, double>(
        "Value", new PropertyMetadata<double>(defaultValue: 0.0)
        {
            Validierung = double.IsFinite,
            Begrenzung = static (o, wert) => Math.Clamp(wert, ((RangeBase)o).Minimum, ((RangeBase)o).Maximum),
            Geaendert = static (o, alt, neu) => ((RangeBase)o).OnValueChanged(alt, neu),
        });

    /// <summary>Schritt je Tasten- oder Pfeilbewegung.</summary>
    public static readonly WellavikProperty<double> SmallChangeProperty = WellavikProperty.Register<RangeBase, double>(
        "SmallChange", new PropertyMetadata<double>(defaultValue: 0.1)
        { Validierung = static w => double.IsFinite(w) && w >= 0 });

    /// <summary>Grösserer Schritt des Bildlaufs.</summary>
    public static readonly WellavikProperty<double> LargeChangeProperty = WellavikProperty.Register<RangeBase, double>(
        "LargeChange", new PropertyMetadata<double>(defaultValue: 1.0)
        { Validierung = static w => double.IsFinite(w) && w >= 0 });

    protected RangeBase()
    {
        // Takes the Maximum default registered for the actual type, such as 100 for ProgressRing,
        // as a local value, so it passes the Begrenzung against Minimum.
        SetValue(MaximumProperty, MaximumProperty.GetDefaultValue(GetType()), Vorrang.Lokal);
        // Value is also set locally, so it is clamped against the bounds just set.
        SetValue(ValueProperty, 0d, Vorrang.Lokal);
    }

    /// <summary>Kleinster Wert.</summary>
    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    /// <summary>Grösster Wert.</summary>
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    /// <summary>Wert.</summary>
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    /// <summary>Schritt je Tasten- oder Pfeilbewegung.</summary>
    public double SmallChange { get => GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }
    /// <summary>Grösserer Schritt des Bildlaufs.</summary>
    public double LargeChange { get => GetValue(LargeChangeProperty); set => SetValue(LargeChangeProperty, value); }

    protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Automation.Peers.RangeBaseAutomationPeer(this);

    /// <summary>Wird nach jeder Wertänderung aufgerufen.</summary>
    public event EventHandler<WertGeaendertArgs>? ValueChanged;

    /// <summary>Meldet eine Wertänderung über <see cref="ValueChanged"/>.</summary>
    protected virtual void OnValueChanged(double alt, double neu) => ValueChanged?.Invoke(this, new WertGeaendertArgs(alt, neu));

    /// <summary>
    /// Order matters: Maximum is first raised to at least Minimum, because Math.Clamp in the Value
    /// Begrenzung throws when its lower bound exceeds its upper one.
    /// </summary>
    private void GrenzenGeaendert()
    {
        CoerceValue(MaximumProperty);
        // Then Value is clamped into the corrected range. Example: Minimum raised to 10 with
        // Maximum 5 and Value 2 gives Maximum 10 and Value 10.
        CoerceValue(ValueProperty);
    }
}

/*
 * Holds a value; setting a different one passes both events and the new value to SignalArgs.Melde,
 * which calls every subscriber and uses this instance's depth counter to stop endless re-entry.
 */
using System.ComponentModel;

namespace Wellavik.UI.Reaktiv;

/// <summary>Der veränderliche Wert; jede Änderung dient den Abonnenten.</summary>
public sealed class State<T> : IReadableSignal<T>, INotifyPropertyChanged
{
    private T _value;
    private int _tiefe;

    public State(T initialValue = default!) => _value = initialValue;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Wird bei jeder Änderung mit dem neuen Wert ausgelöst.</summary>
    public event Action<T>? ValueChanged;

    public T Value
    {
        get => _value;
        set
        {
            // Equal values return without notifying, so a subscriber writing back the same value
            // ends the cycle.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SignalArgs.Melde(this, ref _tiefe, PropertyChanged, ValueChanged, value);
        }
    }

    /// <summary>
    /// A null state converts to default.
    /// </summary>
    public static implicit operator T(State<T> state) => state is null ? default! : state.Value;
    public override string? ToString() => _value?.ToString();
}

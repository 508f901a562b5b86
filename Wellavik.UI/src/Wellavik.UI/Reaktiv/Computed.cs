using System.ComponentModel;
using System.Linq;

namespace Wellavik.UI.Reaktiv;

/// <summary>
/// Abgeleiteter Wert: wird bei jeder Änderung einer Quelle neu berechnet und meldet sich nur,
/// wenn sich das Ergebnis geändert hat. Ein Fehler der Berechnung wird über SignalArgs gemeldet;
/// der letzte Wert bleibt dann stehen.
/// </summary>
public sealed class Computed<T> : IReadableSignal<T>, INotifyPropertyChanged, IDisposable
{
    private readonly Func<T> _rechne;
    private INotifyPropertyChanged[]? _quellen;
    private T _value;
    private int _tiefe;

    public Computed(Func<T> rechne, params INotifyPropertyChanged[] quellen)
    {
        ArgumentNullException.ThrowIfNull(rechne);
        ArgumentNullException.ThrowIfNull(quellen);
        foreach (var quelle in quellen)
            ArgumentNullException.ThrowIfNull(quelle, nameof(quellen));
        _rechne = rechne;
        // The first value is computed before any source is subscribed, so if rechne throws, the
        // constructor fails without leaving a handler attached.
        _value = rechne();
        // The copy means later writes to the caller's params array cannot change which sources
        // Dispose detaches from.
        _quellen = quellen.ToArray();
        foreach (var quelle in _quellen)
            quelle.PropertyChanged += QuelleGeaendert;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<T>? ValueChanged;

    public T Value => _value;

    /// <summary>
    /// Trennung von den Quellen: der letzte Wert bleibt stehen, die Ableitung rechnet und meldet nicht mehr.
    /// Ein mehrfacher Aufruf ist unschädlich.
    /// </summary>
    public void Dispose()
    {
        var quellen = _quellen;
        // Clearing the field first makes a second Dispose a no-op and makes QuelleGeaendert ignore
        // any event that still arrives.
        _quellen = null;
        if (quellen is not null)
            foreach (var quelle in quellen)
                quelle.PropertyChanged -= QuelleGeaendert;
    }

    private void QuelleGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (_quellen is null)
            return;
        SignalArgs.Betrete();
        T neu;
        try
        {
            // The exception filter runs before the finally block, so MeldeEinmal sees the error
            // while still inside Betrete. If it returns false, the exception propagates to whoever
            // raised the source's event.
            neu = _rechne();
        }
        catch (Exception fehler) when (SignalArgs.MeldeEinmal(fehler))
        {
            return;
        }
        finally
        {
            SignalArgs.Verlasse();
        }
        // An equal result leaves both events silent.
        if (EqualityComparer<T>.Default.Equals(_value, neu))
            return;
        _value = neu;
        SignalArgs.Melde(this, ref _tiefe, PropertyChanged, ValueChanged, neu);
    }

    /// <summary>Der aktuelle Wert; für null der Standardwert.</summary>
    public static implicit operator T(Computed<T> computed) => computed is null ? default! : computed.Value;

    public override string? ToString() => _value?.ToString();
}

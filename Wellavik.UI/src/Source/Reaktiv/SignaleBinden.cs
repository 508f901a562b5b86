using System.ComponentModel;

namespace Wellavik.UI.Reaktiv;

/// <summary>Read-only signal that reports changes of its value.</summary>
public interface IReadableSignal<T> : INotifyPropertyChanged
{
    T Value { get; }
    /// <summary>
    /// ValueChanged passes the new value directly, while PropertyChanged carries only a property
    /// name.
    /// </summary>
    event Action<T> ValueChanged;
}

using System;

namespace Wellavik.UI.Controls;

/// <summary>Alte und neue Zeit bei einer Änderung der gewählten Zeit.</summary>
public sealed class TimePickerSelectedValueChangedEventArgs : EventArgs
{
    /// <summary>
    /// Either time may be null; both are stored unchanged.
    /// </summary>
    public TimePickerSelectedValueChangedEventArgs(TimeSpan? alt, TimeSpan? neu)
    {
        OldTime = alt;
        NewTime = neu;
    }

    public TimeSpan? OldTime { get; }
    public TimeSpan? NewTime { get; }
}

/*
 * Carries the start and end dates of a range with an event; the constructor neither checks nor
 * reorders the two values.
 */
using System;

namespace Wellavik.UI.Controls;

/// <summary>Anfang und Ende eines Datumsbereichs.</summary>
public sealed class DateRangeEventArgs : EventArgs
{
    public DateRangeEventArgs(DateTime start, DateTime end)
    {
        Start = start;
        End = end;
    }

    public DateTime Start { get; }
    public DateTime End { get; }
}

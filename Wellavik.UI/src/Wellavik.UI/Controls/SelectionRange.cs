/*
 * Keeps an ordered pair of dates for a range selection; the two-argument constructor swaps
 * arguments when needed, but the settable properties are not reordered later. Equality, hash and
 * text all use both ends.
 */
using System;
using System.Globalization;

namespace Wellavik.UI.Controls;

/// <summary>Anfang und Ende einer Spannen-Auswahl, immer geordnet.</summary>
public sealed class SelectionRange
{
    public SelectionRange()
    {
    }

    public SelectionRange(DateTime lower, DateTime upper)
    {
        // Equal dates take the else branch, which gives the same result.
        if (lower < upper)
        {
            Start = lower;
            End = upper;
        }
        else
        {
            Start = upper;
            End = lower;
        }
    }

    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    public override bool Equals(object? obj) =>
        obj is SelectionRange other && other.Start == Start && other.End == End;

    public override int GetHashCode() => HashCode.Combine(Start, End);

    public override string ToString() =>
        "SelectionRange: Start: " + Start.ToString(CultureInfo.InvariantCulture) +
        ", End: " + End.ToString(CultureInfo.InvariantCulture);
}

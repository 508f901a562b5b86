namespace Wellavik.UI.Controls;

/// <summary>Die Argumente eines Wechsels des Häkchenstands eines Eintrags.</summary>
public sealed class ItemCheckEventArgs : EventArgs
{
    /// <summary>Die Argumente für einen Eintrag.</summary>
    /// <param name="index">Der Index des Eintrags.</param>
    /// <param name="newValue">Der neue Stand.</param>
    /// <param name="currentValue">Der bisherige Stand.</param>
    public ItemCheckEventArgs(int index, CheckState newValue, CheckState currentValue)
    {
        Index = index;
        // The constructor takes the new state before the current one, so swapping the arguments at
        // a call site silently inverts the change.
        CurrentValue = currentValue;
        // Only this value is settable, so a handler can override the outcome while CurrentValue
        // keeps the prior state.
        NewValue = newValue;
    }

    /// <summary>Der Index des Eintrags.</summary>
    public int Index { get; }

    /// <summary>Der bisherige Stand.</summary>
    public CheckState CurrentValue { get; }

    /// <summary>Der neue Stand; ein Handler kann ihn ändern.</summary>
    public CheckState NewValue { get; set; }
}

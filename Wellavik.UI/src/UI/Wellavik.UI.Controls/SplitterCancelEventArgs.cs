namespace Wellavik.UI.Controls;

/// <summary>Ereignisdaten eines abbrechbaren Verschiebens (<c>Splitter</c>).</summary>
public sealed class SplitterCancelEventArgs : System.ComponentModel.CancelEventArgs
{
    /// <summary>
    /// Stores the proposed position. Cancel is inherited from CancelEventArgs and starts false.
    /// </summary>
    public SplitterCancelEventArgs(double neu) => SplitterDistance = neu;

    /// <summary>Die Stelle, die der <c>Splitter</c> gleich beziehen will.</summary>
    public double SplitterDistance { get; internal set; }
}

using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Die eingefügten und entfernten Striche einer Änderung.
/// </summary>
public sealed class StrokeCollectionChangedEventArgs : EventArgs
{
    public StrokeCollectionChangedEventArgs(IReadOnlyList<Stroke> added, IReadOnlyList<Stroke> removed)
    {
        // The lists are kept as passed, not copied.
        Added = added;
        Removed = removed;
    }

    /// <summary>Die eingefügten Striche.</summary>
    public IReadOnlyList<Stroke> Added { get; }

    /// <summary>Die entfernten Striche.</summary>
    public IReadOnlyList<Stroke> Removed { get; }
}

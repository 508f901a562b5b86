/*
 * Event data carrying one Stroke, set once in the constructor and read-only.
 */
using System;

namespace Wellavik.UI.Controls.Ink;

public sealed class InkCanvasStrokeCollectedEventArgs : EventArgs
{
    public InkCanvasStrokeCollectedEventArgs(Stroke stroke)
    {
        Stroke = stroke;
    }

    public Stroke Stroke { get; }
}

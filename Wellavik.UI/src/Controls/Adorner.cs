/*
 * Abstract base for elements drawn over another element. It holds the adorned element and the
 * state that AdornerLayer sets and reads during layout.
 */
using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

public abstract class Adorner : FrameworkElement
{
    protected Adorner(UIElement adornedElement)
    {
        AdornedElement = adornedElement ?? throw new ArgumentNullException(nameof(adornedElement));
    }

    /// <summary>
    /// Holds the box last computed for the adorned element. It starts and is reset as Empty.
    /// </summary>
    internal Rect Zuletzt { get; set; } = Rect.Empty;

    public UIElement AdornedElement { get; }

    public bool IsClipEnabled
    {
        get => ClipToBounds;
        set => ClipToBounds = value;
    }

    /// <summary>
    /// Holds the layer this adorner sits in, or null when it is in none.
    /// </summary>
    internal AdornerLayer? Ebene { get; set; }
}

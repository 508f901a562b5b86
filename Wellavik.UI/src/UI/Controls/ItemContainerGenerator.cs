using System;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ordnet für ein <see cref="ItemsControl"/> Elemente, Stellen und Container einander zu. Die
/// Container selbst erzeugt und verwaltet das <see cref="ItemsControl"/> in seinem
/// <see cref="ItemsControl.ItemsHost"/>.
/// </summary>
public sealed class ItemContainerGenerator
{
    private readonly ItemsControl _besitzer;

    internal ItemContainerGenerator(ItemsControl besitzer) => _besitzer = besitzer;

    /// <summary>Der Container an <paramref name="index"/> oder <c>null</c>, wenn der
    /// <see cref="ItemsControl.ItemsHost"/> keinen führt. Beim <see cref="VirtualizingPanel"/>
    /// fragt es das Panel, sonst ist es das Kind an diesem Index.</summary>
    public UIElement? ContainerFromIndex(int index)
    {
        if (_besitzer.ItemsHost is VirtualizingPanel panel)
        {
            return index >= 0 ? panel.ContainerFuerIndex(index) : null;
        }
        if (_besitzer.ItemsHost is not { } host || index < 0 || index >= host.Children.Count)
        {
            return null;
        }
        return host.Children[index];
    }

    /// <summary>Der Container zu <paramref name="item"/> oder <c>null</c>, wenn der
    /// <see cref="ItemsControl.ItemsHost"/> für dieses Element keinen führt.</summary>
    public UIElement? ContainerFromItem(object item) => ContainerFromIndex(_besitzer.IndexInAnzeige(item));

    /// <summary>Die Stelle des Containers oder <c>-1</c>, ist der Container nicht im
    /// <see cref="ItemsControl.ItemsHost"/>. Beim <see cref="VirtualizingPanel"/> fragt es das Panel.</summary>
    public int IndexFromContainer(UIElement container)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (_besitzer.ItemsHost is VirtualizingPanel panel)
        {
            return panel.IndexVonContainer(container);
        }
        return _besitzer.ItemsHost is { } host ? host.Children.IndexOf(container) : -1;
    }

    /// <summary>Das am Container vermerkte Element oder <c>null</c>, wenn der Container nicht
    /// im <see cref="ItemsControl.ItemsHost"/> liegt.</summary>
    public object? ItemFromContainer(UIElement container)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (_besitzer.ItemsHost is not { } host || container.VisualParent != host)
        {
            return null;
        }
        return container.GetValue(ItemsControl.ElementProperty);
    }
}

/// <summary>
/// Meldet, dass ein Container für ein Element vorbereitet ist.
/// </summary>
public sealed class ItemsRepeaterElementPreparedEventArgs : EventArgs
{
    public ItemsRepeaterElementPreparedEventArgs(UIElement element, int index)
    {
        Element = element;
        Index = index;
    }

    /// <summary>Der an diesem Index neu dargestellte oder wiederverwendete Container.</summary>
    public UIElement Element { get; }

    /// <summary>Der Index des Elements, für das der Container vorbereitet wurde.</summary>
    public int Index { get; }
}

/// <summary>
/// Meldet, dass ein Container abgebaut wird.
/// </summary>
public sealed class ItemsRepeaterElementClearingEventArgs : EventArgs
{
    public ItemsRepeaterElementClearingEventArgs(UIElement element) => Element = element;

    /// <summary>Der Container, der gelöst wird.</summary>
    public UIElement Element { get; }
}

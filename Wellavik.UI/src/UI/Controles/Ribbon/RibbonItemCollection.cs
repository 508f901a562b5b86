/*
 * Passes every insert, replace, remove and clear on to the owning RibbonGroup. Outgoing elements
 * go through Entferne before the base change. EintraegeGeaendert runs afterwards, so the group
 * adopts new children and reapplies the sizes.
 */
using System.Collections.ObjectModel;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Einträge einer <see cref="RibbonGroup"/>.
/// </summary>
public sealed class RibbonItemCollection : Collection<UIElement>
{
    readonly RibbonGroup _gruppe;

    internal RibbonItemCollection(RibbonGroup gruppe)
    {
        _gruppe = gruppe;
    }

    /// <inheritdoc/>
    protected override void InsertItem(int index, UIElement item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
        _gruppe.EintraegeGeaendert();
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, UIElement item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Entferne must get the old element before base.SetItem overwrites its slot.
        _gruppe.Entferne(this[index]);
        base.SetItem(index, item);
        _gruppe.EintraegeGeaendert();
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        _gruppe.Entferne(this[index]);
        base.RemoveItem(index);
        _gruppe.EintraegeGeaendert();
    }

    /// <inheritdoc/>
    protected override void ClearItems()
    {
        // Each element is detached first, because after base.ClearItems this loop would find
        // nothing.
        foreach (var e in this)
            _gruppe.Entferne(e);
        base.ClearItems();
        _gruppe.EintraegeGeaendert();
    }
}

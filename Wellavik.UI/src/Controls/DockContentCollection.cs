/*
 * Item list of one DockTabGroup. While an item is listed, its Group points at that group, and when
 * it leaves, the group is recorded as its LetzteGruppe. Every change is reported through Geaendert
 * with the added item, the removed item, and the removed index or -1.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Wellavik.UI.Controls;

public sealed class DockContentCollection : Collection<DockContent>
{
    private readonly DockTabGroup _gruppe;

    internal DockContentCollection(DockTabGroup gruppe)
    {
        _gruppe = gruppe;
    }

    public void Move(int von, int nach)
    {
        // The unsigned cast turns negative indexes into huge ones, so one comparison checks both
        // bounds.
        if ((uint)von >= (uint)Count || (uint)nach >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(von));
        if (von == nach)
            return;

        // A move works on the inner list directly, so Group stays set and only a general change is
        // reported.
        var item = Items[von];
        Items.RemoveAt(von);
        Items.Insert(nach, item);
        _gruppe.Geaendert(null, null, -1);
    }

    protected override void InsertItem(int index, DockContent item)
    {
        Pruefe(item);
        base.InsertItem(index, item);
        item.Group = _gruppe;
        _gruppe.Geaendert(item, null, -1);
    }

    protected override void SetItem(int index, DockContent item)
    {
        Pruefe(item);
        var alt = Items[index];
        base.SetItem(index, item);
        Verlassen(alt);
        item.Group = _gruppe;
        _gruppe.Geaendert(item, alt, -1);
    }

    protected override void RemoveItem(int index)
    {
        var alt = Items[index];
        base.RemoveItem(index);
        Verlassen(alt);
        // Only removal reports a real index, the one the item held before it was removed.
        _gruppe.Geaendert(null, alt, index);
    }

    protected override void ClearItems()
    {
        var alte = Items.ToArray();
        base.ClearItems();
        foreach (var alt in alte)
            Verlassen(alt);
        // One change notice covers the whole clear, followed by Entfernt for each former item.
        _gruppe.Geaendert(null, null, -1);
        foreach (var alt in alte)
            _gruppe.Entfernt(alt);
    }

    private void Verlassen(DockContent alt)
    {
        alt.Group = null;
        alt.LetzteGruppe = _gruppe;
    }

    private void Pruefe(DockContent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This also rejects an item already in this same group, so the same content cannot be
        // listed twice.
        if (item.Group != null)
            throw new InvalidOperationException("„" + item.Title + "“ steht schon in einer Gruppe; zuerst dort entfernen.");
    }
}

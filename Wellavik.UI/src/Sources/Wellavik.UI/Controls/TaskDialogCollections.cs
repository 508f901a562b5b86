/*
 * Guards a page's button and option lists. Every insert, replace, remove or clear first calls the
 * page's PruefeAufbau, so the lists can only change while no dialog holds the page. Inserts and
 * replacements reject null and any part that already has a page, and then give ownership to this
 * page through Besitze. Parts that leave get their Seite cleared, so they can join another page.
 * The button list also drops the page's default button when that button leaves. The option list
 * asks the page to uncheck the other options when a checked option arrives.
 */
namespace Wellavik.UI.Controls;

using System.Collections.ObjectModel;

/// <summary>Die Sammlungen einer Seite: bei gebundener Seite fest, eine Schaltfläche höchstens in einer Seite.</summary>
public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton>
{
    private readonly TaskDialogPage _seite;

    internal TaskDialogButtonCollection(TaskDialogPage seite)
    {
        _seite = seite;
    }

    protected override void InsertItem(int index, TaskDialogButton item)
    {
        Pruefe(item, TaskDialogPage.MaxSchaltflaechen, "Knöpfe", false);
        base.InsertItem(index, item);
        item.Besitze(_seite);
    }

    protected override void SetItem(int index, TaskDialogButton item)
    {
        Pruefe(item, TaskDialogPage.MaxSchaltflaechen, "Knöpfe", true);
        // The old button is read before the base replace so that its owner link can be cleared
        // once the slot holds the new one.
        var alt = this[index];
        base.SetItem(index, item);
        alt.Seite = null;
        item.Besitze(_seite);
    }

    protected override void RemoveItem(int index)
    {
        _seite.PruefeAufbau();
        var alt = this[index];
        base.RemoveItem(index);
        alt.Seite = null;
        // Removing the default button resets DefaultButton, so it does not keep pointing at a
        // button outside the list.
        if (ReferenceEquals(_seite.DefaultButton, alt)) _seite.VergissStandardknopf();
    }

    protected override void ClearItems()
    {
        _seite.PruefeAufbau();
        foreach (var k in this) k.Seite = null;
        base.ClearItems();
        // After a clear no button is left, so the default is dropped without checking which button
        // it was.
        _seite.VergissStandardknopf();
    }

    private void Pruefe(TaskDialogButton item, int deckel, string was, bool ersetzt)
    {
        ArgumentNullException.ThrowIfNull(item);
        _seite.PruefeAufbau();
        if (item.Seite is not null) throw new InvalidOperationException("Der Knopf gehört schon zu einer Seite.");
        // A replacement keeps the count unchanged, so the cap only limits inserts. With 64 buttons
        // an Add throws, while assigning to an existing index still works.
        if (!ersetzt && Count >= deckel) throw new InvalidOperationException($"Eine Seite hat höchstens {deckel} {was}.");
    }
}

public sealed class TaskDialogRadioButtonCollection : Collection<TaskDialogRadioButton>
{
    private readonly TaskDialogPage _seite;

    internal TaskDialogRadioButtonCollection(TaskDialogPage seite)
    {
        _seite = seite;
    }

    protected override void InsertItem(int index, TaskDialogRadioButton item)
    {
        Pruefe(item, false);
        base.InsertItem(index, item);
        item.Besitze(_seite);
        // A checked newcomer makes the page uncheck every other option. Each of those options
        // raises its own CheckedChanged before this insert returns.
        if (item.Checked) _seite.OptionenAbwaehlen(item);
    }

    protected override void SetItem(int index, TaskDialogRadioButton item)
    {
        Pruefe(item, true);
        var alt = this[index];
        base.SetItem(index, item);
        alt.Seite = null;
        item.Besitze(_seite);
        if (item.Checked) _seite.OptionenAbwaehlen(item);
    }

    protected override void RemoveItem(int index)
    {
        _seite.PruefeAufbau();
        var alt = this[index];
        base.RemoveItem(index);
        alt.Seite = null;
    }

    protected override void ClearItems()
    {
        _seite.PruefeAufbau();
        foreach (var o in this) o.Seite = null;
        base.ClearItems();
    }

    private void Pruefe(TaskDialogRadioButton item, bool ersetzt)
    {
        ArgumentNullException.ThrowIfNull(item);
        _seite.PruefeAufbau();
        if (item.Seite is not null) throw new InvalidOperationException("Die Option gehört schon zu einer Seite.");
        // Same cap rule as for buttons: with MaxOptionen options an insert throws, but a
        // replacement does not.
        if (!ersetzt && Count >= TaskDialogPage.MaxOptionen) throw new InvalidOperationException($"Eine Seite hat höchstens {TaskDialogPage.MaxOptionen} Optionen.");
    }
}

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Die Seitenliste eines Assistenten. Eintrag und Seite hängen gegenseitig verdrahtet — bei Einfügen, Ersetzen, Entfernen und Leeren greift deshalb diese Schicht ein.</summary>
public sealed class WizardPageCollection : Collection<WizardPage>
{
    private readonly Wizard _wizard;

    internal WizardPageCollection(Wizard wizard) => _wizard = wizard;

    /// <inheritdoc />
    protected override void InsertItem(int index, WizardPage item)
    {
        // Checked before inserting, so a rejected page leaves the list unchanged.
        Pruefe(item);
        base.InsertItem(index, item);
        item.Wizard = _wizard;
        _wizard.SeiteDazu(index);
    }

    /// <inheritdoc />
    protected override void SetItem(int index, WizardPage item)
    {
        WizardPage alt = this[index];
        // Putting the same page back would otherwise fail the check below, because that page
        // already has its wizard set.
        if (ReferenceEquals(alt, item)) return;
        Pruefe(item, ersetzt: true);
        base.SetItem(index, item);
        alt.Wizard = null;
        item.Wizard = _wizard;
        _wizard.SeiteErsetzt();
    }

    /// <inheritdoc />
    protected override void RemoveItem(int index)
    {
        WizardPage entfernt = this[index];
        base.RemoveItem(index);
        entfernt.Wizard = null;
        _wizard.SeiteWeg(index);
    }

    /// <inheritdoc />
    protected override void ClearItems()
    {
        // Snapshot first: after clearing, the list is empty and its pages could no longer be
        // unwired.
        var alle = this.ToArray();
        base.ClearItems();
        foreach (WizardPage seite in alle)
            seite.Wizard = null;
        _wizard.SeitenLeer();
    }

    // Dieselben Prüfungen beim Setzen und Einfügen. Die Obergrenze zählt nur, wenn die neue
    // Seite dazu käme — Ersetzen ändert die Zahl nicht.
    private void Pruefe(WizardPage item, bool ersetzt = false)
    {
        ArgumentNullException.ThrowIfNull(item);
        _wizard.PruefeZugriff();
        if (item.Wizard is not null)
            throw new InvalidOperationException("Die Seite steht schon in einem Assistenten.");
        // Counted before adding, so once 256 pages are present the next insert throws, and at most
        // 256 remain.
        if (!ersetzt && Count >= 256)
            throw new InvalidOperationException($"Höchstens {256} Seiten.");
    }
}

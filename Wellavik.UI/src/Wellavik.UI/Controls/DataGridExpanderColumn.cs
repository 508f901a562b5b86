/*
 * Wraps an inner column so that each of its cells becomes an expander cell, and forwards display,
 * sorting comparison, copy, paste and editing to the inner column, passing the wrapped element
 * from DataGridExpanderCell.Content. The header is taken from the inner column while this column
 * has none. The Binding is kept equal in both directions through a subscription on each side, and
 * _gleiche stops an inner-to-outer copy from being written back. The inner column's owner follows
 * this column's owner through BesitzerGewechselt and the Inner setter. Under a TreeDataGrid, the
 * grid fills in each cell's node, depth and state.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Spalte, deren Zellen einen Klappknopf vor die Zelle einer inneren Spalte setzen. Kopf und
/// Bindung übernimmt sie von der inneren Spalte; Anzeige, Vergleich und Bearbeitung leitet sie an diese weiter.
/// </summary>
[ContentProperty(nameof(Inner))]
public sealed class DataGridExpanderColumn : DataGridBoundColumn
{
    private DataGridColumn _inner;
    private System.IDisposable? _innenAbo;
    private bool _gleiche; // Übernahme der inneren Bindung läuft – nicht zurückschreiben

    /// <summary>Legt eine Baumspalte mit einer einfachen Textspalte an.</summary>
    public DataGridExpanderColumn() : this(new DataGridTextColumn()) { }

    /// <param name="inner">Die eigentliche Wertespalte. Deren <see cref="DataGridBoundColumn.Binding"/> wird
    /// übernommen, deren Kopf für den der Baumspalte.</param>
    public DataGridExpanderColumn(DataGridColumn inner)
    {
        // The inner column is checked before anything is taken from it.
        _inner = Pruefe(inner);
        Uebernimm(inner);
        // Ändert sich die eigene Bindung, bekommt die innere Spalte sie ebenfalls.
        Abonniere(BindingProperty, () =>
        {
            // Copying inner to outer is skipped here so it is not written back; an inner column
            // without a binding gets nothing.
            if (!_gleiche && _inner is DataGridBoundColumn gebunden) gebunden.Binding = Binding;
        });
    }

    /// <summary>Die eingewickelte Spalte; ihr Kopf ist der der Baumspalte.</summary>
    public DataGridColumn Inner
    {
        get => _inner;
        set
        {
            if (ReferenceEquals(value, _inner)) return;
            Pruefe(value);
            // The old inner column is released from the grid before the new one takes the current
            // owner.
            _inner.Besitzer = null;
            _inner = value;
            value.Besitzer = Besitzer;
            Uebernimm(value);
            InhaltGeaendert();
        }
    }

    private static DataGridColumn Pruefe(DataGridColumn inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // Refuses an inner column already placed in a grid and refuses nesting one expander column
        // inside another.
        if (inner.Besitzer is not null)
            throw new System.ArgumentException("Die innere Spalte steht schon in einem Grid.", nameof(inner));
        if (inner is DataGridExpanderColumn)
            throw new System.ArgumentException("Eine Baumspalte lässt sich nicht verschachteln.", nameof(inner));
        return inner;
    }

    private void Uebernimm(DataGridColumn inner)
    {
        // Eine selbst benannte Spalte behält ihren Kopf.
        if (Header is null) Header = inner.Header;
        // Nur eine gebundene innere Spalte wird abonniert.
        _innenAbo?.Dispose();
        // The old subscription is ended even when the new inner column is unbound, so a replaced
        // inner column no longer drives this binding.
        _innenAbo = null;
        if (inner is not DataGridBoundColumn gebunden) return;
        _innenAbo = gebunden.Abonniere(BindingProperty, () => UebernimmBindung(gebunden));
        // Copies the inner binding immediately, not only on its next change.
        UebernimmBindung(gebunden);
    }

    private void UebernimmBindung(DataGridBoundColumn innen)
    {
        if (_gleiche) return;
        var gemeinsam = innen.Binding;
        // A null inner binding leaves this column's binding unchanged, and the same instance is
        // not set again.
        if (gemeinsam is null || ReferenceEquals(gemeinsam, Binding)) return;
        // The flag blocks the handler on this column's own binding from pushing the value back;
        // finally clears it even if the setter throws.
        _gleiche = true;
        try { Binding = gemeinsam; }
        finally { _gleiche = false; }
    }

    internal override void BesitzerGewechselt(DataGrid? grid) => Inner.Besitzer = grid;

    protected internal override UIElement ErzeugeElement()
        => new DataGridExpanderCell(Inner.ErzeugeElement());

    protected internal override void ZeigeWert(UIElement element, object? zeile, ZeilenZustand zustand)
    {
        // The element must come from ErzeugeElement, or the cast throws.
        var zelle = (DataGridExpanderCell)element;
        if (zelle.Content is { } innen)
            Inner.ZeigeWert(innen, zeile, zustand);
        // Only loaded, non-null rows under a TreeDataGrid get node data; every other case resets
        // the cell to level 0 with no node and no triangle, so clicks are ignored.
        if (DataGridOwner is TreeDataGrid baum && zeile is not null && zustand == ZeilenZustand.Geladen)
        {
            baum.ZeigeKnoten(zelle, zeile, true);
            return;
        }
        zelle.Zeige(null, 0, false, false, 0d);
    }

    protected internal override int Vergleiche(Sortierlauf lauf, object? a, object? b)
        => Inner.Vergleiche(lauf, a, b);

    protected internal override int FormatiereKopie(object? zeile, System.Span<char> ziel, System.IFormatProvider kultur)
        => Inner.FormatiereKopie(zeile, ziel, kultur);

    protected internal override bool IstBearbeitbar => Inner.IstBearbeitbar;
    protected internal override bool BestimmtZeilenhoehe => Inner.BestimmtZeilenhoehe;
    /// <summary>
    /// An explicit SortMemberPath on this column wins over the inner column's key.
    /// </summary>
    protected internal override string? SortierSchluessel => SortMemberPath ?? Inner.SortierSchluessel;
    internal override bool IstSofortSchalter => Inner.IstSofortSchalter;
    internal override bool Schalte(object? zeile, out string? fehler) => Inner.Schalte(zeile, out fehler);

    protected internal override bool SchreibeEingefuegt(object? zeile, string text, out string? fehler)
    {
        // An inner column without a binding rejects the paste without an error text.
        if (Inner is DataGridBoundColumn innen) return innen.SchreibeEingefuegt(zeile, text, out fehler);
        fehler = null;
        return false;
    }

    protected internal override UIElement? ErzeugeEditor()
    {
        var editor = Inner.ErzeugeEditor();
        // Each call makes a new wrapper around the inner editor; null when the inner column offers
        // no editor.
        return editor is null ? null : new DataGridExpanderCell(editor);
    }

    protected internal override bool ZeigeImEditor(UIElement editor, object? zeile, string? startText)
    {
        var zelle = (DataGridExpanderCell)editor;
        // Node placement is applied for any non-null row, without checking the row state as the
        // display path does.
        if (DataGridOwner is TreeDataGrid baum && zeile is not null)
            baum.ZeigeKnoten(zelle, zeile, false);
        return Inner.ZeigeImEditor(zelle.Content, zeile, startText);
    }

    protected internal override void FokussiereEditor(UIElement editor, bool markieren)
        => Inner.FokussiereEditor(((DataGridExpanderCell)editor).Content, markieren);

    protected internal override void GibEditorFrei(UIElement editor)
    {
        var zelle = (DataGridExpanderCell)editor;
        var innen = zelle.Content;
        // The inner editor is detached from this wrapper before the inner column frees it, so an
        // editor the inner column reuses can be wrapped again next time.
        zelle.LoeseInhalt();
        Inner.GibEditorFrei(innen);
    }

    protected internal override bool Uebernimm(UIElement editor, object? zeile, out string? fehler)
        => Inner.Uebernimm(((DataGridExpanderCell)editor).Content, zeile, out fehler);
}

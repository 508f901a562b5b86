/*
 * Exposes one data-grid cell to automation, deriving everything on each call from the owning cell.
 * The column comes from the cell, the row from the cell's visual parent, and the grid from the
 * column's Besitzer. A cell offers the Value pattern only in a bound text column with a binding,
 * and the Toggle pattern only in a Kaestchen column with a binding. Writes go through the grid's
 * SchreibeZellText and SchalteZelle. Both need a row with a non-negative index, so a cell that is
 * not currently shown cannot be changed.
 */
using ComponentModel = System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt eine Zelle des Gitters: Stelle in Zeile und Spalte, Name (bei
/// einem Kästchen der Spaltenkopf, sonst der Text der Zelle), Hilfetext (der
/// Spaltenkopf) und Zustand. Einen Wert hat die Zelle nur in einer gebundenen
/// Textspalte; ein Kästchen ist sie über IToggleProvider. Schreibgeschützt ist
/// sie, wo das Gitter die Zelle nicht bearbeiten lässt.
/// </summary>
public class DataGridCellAutomationPeer : UIElementAutomationPeer, IGridItemProvider, ITableItemProvider, IValueProvider, IToggleProvider
{
    public DataGridCellAutomationPeer(DataGridCell owner) : base(owner) { }

    private DataGridCell Zelle => (DataGridCell)base.Owner;

    private DataGridColumn Spalte => Zelle.Column;

    /// <summary>
    /// Null when the cell's visual parent is not a row; name, state, value and toggle all treat
    /// that as a cell that is not shown.
    /// </summary>
    private DataGridRow Zeile => Gitterhilfe.ZeileDer(Zelle);

    /// <summary>
    /// May be null, which is why the members below use Grid?. or test for null before using it.
    /// </summary>
    private DataGrid Grid => Spalte.Besitzer;

    private bool IstKaestchen => Spalte.IstSofortSchalter;

    /// <summary>
    /// True only for a bound, non-Kaestchen column that has a binding; this gates both the Value
    /// pattern and SetValue.
    /// </summary>
    private bool HatText => !IstKaestchen && Spalte is DataGridBoundColumn textspalte && textspalte.Binding != null;

    public override AutomationRolle GetRolle() => AutomationRolle.Tabellenzelle;

    #region IGridItemProvider / ITableItemProvider — die Stelle

    /// <summary>
    /// Minus one when the cell sits in no row.
    /// </summary>
    public int Row => Zeile?.Index ?? -1;

    /// <summary>
    /// Position among the visible columns, not among all columns; minus one without a grid.
    /// </summary>
    public int Column => Grid?.SichtbarePosition(Spalte) ?? -1;

    public int RowSpan => 1;

    public int ColumnSpan => 1;

    public UIElement ContainingGrid => Grid;

    #endregion

    /// <summary>
    /// One-based for automation: Column 2 gives 3, and Column -1 gives Max(0, 0) = 0.
    /// </summary>
    public override int GetPositionInSet() => System.Math.Max(Column + 1, 0);

    public override int GetSizeOfSet() => Grid?.SichtbareSpaltenZahl() ?? 0;

    public override string GetName()
    {
        // A Kaestchen cell shows a switch rather than text, so it is named by its column header.
        if (IstKaestchen) return Gitterhilfe.Kopftext(Spalte);
        DataGridRow zeile = Zeile;
        // Without a row or a grid there is no item to format, so the name is empty.
        if (zeile == null || Grid is not { } grid) return "";

        return grid.ZellText(Spalte, zeile.Item, zeile.Zustand);
    }

    public override string GetHelpText() => Gitterhilfe.Kopftext(Spalte);

    public override AutomationZustand GetZustand()
    {
        AutomationZustand zustand = base.GetZustand();
        if (Zelle.IsSelected) zustand |= AutomationZustand.Ausgewaehlt;
        if (IstSchreibgeschuetzt()) zustand |= AutomationZustand.Schreibgeschuetzt;
        return zustand;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        switch (patternInterface)
        {
            case PatternInterface.GridItem:
            case PatternInterface.TableItem:
                return this;
            case PatternInterface.Value:
                if (HatText) return this;
                break;
            case PatternInterface.Toggle:
                if (IstKaestchen && Spalte is DataGridBoundColumn kaestchen && kaestchen.Binding != null) return this;
                break;
        }
        return base.GetPattern(patternInterface);
    }

    public System.Collections.Generic.IReadOnlyList<UIElement> GetColumnHeaderItems()
    {
        DataGrid grid = Grid;
        // Empty when column headers are hidden or the column has no header element.
        if (grid == null || (grid.HeadersVisibility & DataGridHeadersVisibility.Column) == 0 || Spalte.Kopf is not { } kopf) return System.Array.Empty<UIElement>();
        return [kopf];
    }

    #region IValueProvider — der Text der Zelle

    /// <summary>
    /// A Kaestchen cell has no text value; any other cell reports the same text as its name.
    /// </summary>
    public string Value => IstKaestchen ? "" : GetName();

    public bool IsReadOnly => IstSchreibgeschuetzt();

    /// <summary>Schreibgeschützt, wenn die Zelle in keiner Zeile sitzt oder das Gitter sie nicht bearbeiten lässt.</summary>
    private bool IstSchreibgeschuetzt()
    {
        DataGridRow zeile = Zeile;
        return zeile == null || Grid == null || !Grid.KannZelleBearbeiten(zeile, Spalte);
    }

    public void SetValue(string value)
    {
        System.ArgumentNullException.ThrowIfNull(value);
        // The null check runs first, then the enabled check, then display and HatText. Only after
        // these does the grid write the text; its reason, if non-empty, becomes the exception
        // message.
        ElementNotEnabledException.WennInaktiv(base.Owner, "Wert setzen");

        DataGridRow zeile = Zeile;
        if (zeile == null || zeile.Index < 0 || Grid is not { } grid) throw new System.InvalidOperationException("Die Zelle wird gerade nicht angezeigt.");
        if (!HatText) throw new System.InvalidOperationException("Die Zelle hat keinen Text, der sich setzen liesse.");
        if (!grid.SchreibeZellText(zeile.Index, Spalte, value, out string grund)) throw new System.InvalidOperationException(string.IsNullOrEmpty(grund) ? "Der Wert lässt sich nicht übernehmen." : grund);
    }

    #endregion

    #region IToggleProvider — der Schalter der Zelle

    public ToggleState ToggleState
    {
        get
        {
            DataGridRow zeile = Zeile;
            // Off whenever there is no row or grid to read from.
            return zeile != null && Grid is { } grid ? grid.KaestchenUmschaltZustand(Spalte, zeile.Item, zeile.Zustand) : ToggleState.Off;
        }
    }

    public void Toggle()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Umschalten");

        DataGridRow zeile = Zeile;
        if (zeile == null || zeile.Index < 0 || Grid is not { } grid) throw new System.InvalidOperationException("Die Zelle wird gerade nicht angezeigt.");
        // The grid reports failure through its result, which is turned into an exception here.
        if (!grid.SchalteZelle(zeile.Index, Spalte)) throw new System.InvalidOperationException("Der Wert lässt sich nicht umschalten.");
    }

    #endregion
}

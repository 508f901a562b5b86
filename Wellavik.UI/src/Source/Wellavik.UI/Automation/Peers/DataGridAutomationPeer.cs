using ComponentModel = System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Hilfsstücke der Gitterbeschreibungen.
/// </summary>
internal static class Gitterhilfe
{
    /// <summary>Der Kopftext einer Spalte: Textkopf, Name eines Bausteins als Kopf oder sonst dessen Text.</summary>
    internal static string Kopftext(DataGridColumn spalte)
    {
        // A string is matched before UIElement. An element header gives its peer's name. A null
        // header, or a ToString that returns null, gives "".
        return spalte.Header switch
        {
            string text => text,
            UIElement element => UIElementAutomationPeer.CreatePeerForElement(element).GetName(),
            { } sonstiges => sonstiges.ToString() ?? "",
            null => "",
        };
    }

    /// <summary>Die Zeile einer Zelle; null, wenn die Zelle nicht in einer Zeile sitzt.</summary>
    internal static DataGridRow ZeileDer(DataGridCell zelle) => zelle.VisualParent as DataGridRow;
}

/// <summary>
/// Beschreibt das Gitter als Tabelle mit Auswahl: Zeilen und sichtbare
/// Spalten, Spaltenköpfe, die gewählten Zeilen, Mehrfachauswahl und Schreib-
/// schutz, das Scrollen über den umgebenden ScrollViewer und als Fokus die
/// aktuelle Zelle.
/// </summary>
public class DataGridAutomationPeer : UIElementAutomationPeer, ISelectionProvider, IGridProvider, ITableProvider
{
    public DataGridAutomationPeer(DataGrid owner) : base(owner) { }

    private DataGrid Grid => (DataGrid)base.Owner;

    public override AutomationRolle GetRolle() => AutomationRolle.Tabelle;

    #region ISelectionProvider — das gewählte Gitter

    /// <summary>
    /// Every mode other than Single counts as multiple selection.
    /// </summary>
    public bool CanSelectMultiple => Grid.SelectionMode != DataGridSelectionMode.Single;

    /// <summary>
    /// Die aktuelle Zelle; null, wenn keine gesetzt ist oder sie gerade nicht
    /// angezeigt wird.
    /// </summary>
    public override AutomationPeer GetFokusNachfahre()
    {
        DataGridCellInfo info = Grid.CurrentCell;
        // A row below 0 or a null column means there is no current cell.
        if (info.Zeile < 0 || info.Spalte is not { } spalte) return null;

        // ZelleBei gives null when the cell is not shown in the row area. The focus then reports
        // null.
        DataGridCell zelle = Grid.Zeilenbereich.ZelleBei(info.Zeile, spalte);
        return zelle == null ? null : UIElementAutomationPeer.CreatePeerForElement(zelle);
    }

    public bool IsSelectionRequired => false;

    #endregion

    #region IGridProvider / ITableProvider — die Größe

    public int RowCount => Grid.ZeilenAnzahl;

    public int ColumnCount => Grid.SichtbareSpaltenZahl();

    #endregion

    public override AutomationZustand GetZustand()
    {
        AutomationZustand zustand = base.GetZustand();
        if (CanSelectMultiple) zustand |= AutomationZustand.Mehrfachauswahl;
        if (Grid.IsReadOnly) zustand |= AutomationZustand.Schreibgeschuetzt;
        return zustand;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        switch (patternInterface)
        {
            case PatternInterface.Selection:
            case PatternInterface.Grid:
            case PatternInterface.Table:
                return this;
            case PatternInterface.Scroll:
                // Gescrollt wird im ScrollViewer, der den Zeilenbereich umgibt.
                return Grid.Zeilenbereich.VisualParent is ScrollViewer bereich ? UIElementAutomationPeer.CreatePeerForElement(bereich).GetPattern(PatternInterface.Scroll) : null;
        }
        return base.GetPattern(patternInterface);
    }

    public System.Collections.Generic.IReadOnlyList<UIElement> GetSelection()
    {
        System.Collections.Generic.IReadOnlyList<DataGridRow> zeilen = Grid.Zeilenbereich.Zeilen;
        System.Collections.Generic.List<UIElement> ausgewaehlt = new System.Collections.Generic.List<UIElement>();
        Bereichsauswahl auswahl = Grid.Auswahl;
        // Only rows held in the row area are checked. Rows with a negative index or that are not
        // visible are skipped, so selected rows that are not displayed are not reported.
        for (int i = 0; i < zeilen.Count; i++)
        {
            DataGridRow zeile = zeilen[i];
            if (zeile.Index >= 0 && zeile.Visibility == Visibility.Visible && auswahl.IstAusgewaehlt(zeile.Index)) ausgewaehlt.Add(zeile);
        }
        return ausgewaehlt;
    }

    /// <summary>
    /// Die Zelle an (Zeile, Spalte) in Stellen der Zeilen und sichtbaren
    /// Spalten (Tabellenmuster); null, wenn dort keine Zelle angezeigt wird.
    /// </summary>
    public UIElement GetItem(int row, int column)
    {
        int zeilen = RowCount;
        int spalten = ColumnCount;
        // The uint cast also rejects negative values in one comparison: -1 becomes 4294967295,
        // which is never below the count. With 0 rows every row throws.
        if ((uint)row >= (uint)zeilen) throw new System.ArgumentOutOfRangeException(nameof(row), row, $"Erlaubt ist 0 bis {zeilen - 1}.");
        if ((uint)column >= (uint)spalten) throw new System.ArgumentOutOfRangeException(nameof(column), column, $"Erlaubt ist 0 bis {spalten - 1}.");

        // column is a position among the visible columns, not a column index.
        DataGridColumn spalte = Grid.SichtbareSpalte(column);
        return spalte == null ? null : Grid.Zeilenbereich.ZelleBei(row, spalte);
    }

    /// <summary>Die Köpfe der sichtbaren Spalten; leer, wenn keine Spaltenköpfe gezeigt werden.</summary>
    public System.Collections.Generic.IReadOnlyList<UIElement> GetColumnHeaders()
    {
        System.Collections.Generic.List<UIElement> kopfe = new System.Collections.Generic.List<UIElement>();
        // Without the Column flag the list stays empty and no header is looked up.
        if ((Grid.HeadersVisibility & DataGridHeadersVisibility.Column) == 0) return kopfe;

        int sichtbare = ColumnCount;
        for (int position = 0; position < sichtbare; position++)
        {
            DataGridColumnHeader kopf = Grid.SichtbareSpalte(position)?.Kopf;
            if (kopf != null) kopfe.Add(kopf);
        }
        return kopfe;
    }
}

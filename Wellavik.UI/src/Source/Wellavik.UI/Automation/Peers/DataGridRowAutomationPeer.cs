/*
 * Exposes one data-grid row to automation as a selectable, scrollable item. Selection state is
 * read from the grid's Auswahl by the row's Index, and a negative Index means the row is not
 * currently shown. Select, AddToSelection and RemoveFromSelection first check that the owner is
 * enabled, then obtain the index through Index(), which throws for such a row. ScrollIntoView
 * instead does nothing in that case.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt eine Zeile des Gitters: Position in der Folge, Name (der Text der
/// ersten Textspalte), Hilfetext zum Ladezustand, Auswahl und Scrollen. Eine
/// Zeile, die gerade nicht angezeigt wird, lässt sich nicht auswählen.
/// </summary>
public class DataGridRowAutomationPeer : UIElementAutomationPeer, ISelectionItemProvider, IScrollItemProvider
{
    public DataGridRowAutomationPeer(DataGridRow owner) : base(owner) { }

    private DataGridRow Zeile => (DataGridRow)base.Owner;

    private DataGrid Grid => Zeile.Grid;

    public override AutomationRolle GetRolle() => AutomationRolle.Tabellenzeile;

    #region ISelectionItemProvider — das Auswählmuster

    /// <summary>
    /// False in the grid's Zellmodus, so a row is reported as selected only while the grid selects
    /// whole rows.
    /// </summary>
    public bool IsSelected => Zeile.Index >= 0 && !Grid.Zellmodus && Grid.Auswahl.IstAusgewaehlt(Zeile.Index);

    public UIElement SelectionContainer => Grid;

    #endregion

    /// <summary>
    /// One-based: index 4 gives 5, and a row that is not shown (-1) gives 0.
    /// </summary>
    public override int GetPositionInSet() => System.Math.Max(Zeile.Index + 1, 0);

    public override int GetSizeOfSet() => Grid.ZeilenAnzahl;

    public override string GetName()
    {
        DataGridColumn spalte = Grid.ErsteTextspalte();
        return spalte == null ? "" : Grid.ZellText(spalte, Zeile.Item, Zeile.Zustand);
    }

    public override string GetHelpText()
    {
        // Any state other than Geladen or Fehler is reported as still loading.
        return Zeile.Zustand switch
        {
            ZeilenZustand.Geladen => base.GetHelpText(),
            ZeilenZustand.Fehler => "Die Zeile konnte nicht geladen werden.",
            _ => "Die Zeile wird geladen.",
        };
    }

    public override AutomationZustand GetZustand()
    {
        // Das Ausgewaehlt-Bit folgt der Auswahl des Gitters.
        if (!IsSelected) return base.GetZustand() & ~AutomationZustand.Ausgewaehlt;
        return base.GetZustand() | AutomationZustand.Ausgewaehlt;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.SelectionItem || patternInterface == PatternInterface.ScrollItem) return this;
        return base.GetPattern(patternInterface);
    }

    /// <summary>Die Stelle der Zeile im Gitter; wirft, wenn die Zeile gerade nicht angezeigt wird.</summary>
    private int Index()
    {
        // Shared guard of the three selection methods.
        if (Zeile.Index < 0) throw new System.InvalidOperationException("Die Zeile wird gerade nicht angezeigt.");
        return Zeile.Index;
    }

    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Wählen");
        Grid.WaehleZeile(Index());
    }

    public void AddToSelection()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Zur Auswahl hinzufügen");
        int index = Index();
        // In single mode this throws only when some other row is already selected. With row 3
        // selected, adding row 3 passes and adding row 5 throws; with nothing selected, any row
        // passes.
        if (Grid.SelectionMode == DataGridSelectionMode.Single && Grid.Auswahl.Anzahl > 0 && !Grid.Auswahl.IstAusgewaehlt(index)) throw new System.InvalidOperationException("Die Tabelle erlaubt nur eine Auswahl.");
        Grid.FuegeZeileZurAuswahl(index);
    }

    public void RemoveFromSelection()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Aus der Auswahl entfernen");
        Grid.EntferneZeileAusAuswahl(Index());
    }

    public void ScrollIntoView()
    {
        // Unlike the selection methods, a row that is not shown is silently skipped here.
        if (Zeile.Index < 0) return;
        Grid.ScrollIntoView(Zeile.Index, null);
    }
}

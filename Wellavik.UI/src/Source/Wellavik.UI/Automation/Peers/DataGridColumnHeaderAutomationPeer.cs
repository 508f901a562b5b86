using ComponentModel = System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt einen Spaltenkopf: Rolle Spaltenkopf, Name (der Kopftext der
/// Spalte), Hilfetext (bei Sortierung die Richtung, sonst der des Knopfes) und
/// Position in der Folge der sichtbaren Spalten.
/// </summary>
public class DataGridColumnHeaderAutomationPeer : ButtonBaseAutomationPeer
{
    public DataGridColumnHeaderAutomationPeer(DataGridColumnHeader owner) : base(owner) { }

    private DataGridColumnHeader Kopf => (DataGridColumnHeader)base.Owner;

    public override AutomationRolle GetRolle() => AutomationRolle.Spaltenkopf;

    public override string GetName() => Gitterhilfe.Kopftext(Kopf.Column);

    public override string GetHelpText()
    {
        // A sort direction replaces the help text. Unsorted columns keep the base help text.
        return Kopf.Column.SortDirection switch
        {
            ComponentModel.ListSortDirection.Ascending => "aufsteigend sortiert",
            ComponentModel.ListSortDirection.Descending => "absteigend sortiert",
            _ => base.GetHelpText(),
        };
    }

    /// <summary>
    /// Same mapping as for cells: the 0-based visible position plus 1, and -1 (no owner) becomes 0.
    /// </summary>
    public override int GetPositionInSet() => System.Math.Max((Kopf.Column.Besitzer?.SichtbarePosition(Kopf.Column) ?? -1) + 1, 0);

    public override int GetSizeOfSet() => Kopf.Column.Besitzer?.SichtbareSpaltenZahl() ?? 0;
}

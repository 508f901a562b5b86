using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt eine Zeile der Baum-Tabelle als Knoten: Stufe, Aufgeklappt-Zustand
/// und das Aufklappmuster. Ein Knoten ohne Kinder ist ein Blatt; Knoten mit
/// Kindern stehen offen oder zu.
/// </summary>
public class TreeDataGridRowAutomationPeer : DataGridRowAutomationPeer, IExpandCollapseProvider
{
    public TreeDataGridRowAutomationPeer(DataGridRow owner) : base(owner) { }

    /// <summary>
    /// The cast assumes the row's grid is a TreeDataGrid. Any other grid throws
    /// InvalidCastException.
    /// </summary>
    private TreeDataGrid Baum => (TreeDataGrid)((DataGridRow)base.Owner).Grid;

    private object Knoten => ((DataGridRow)base.Owner).Item;

    public ExpandCollapseState ExpandCollapseState
    {
        get
        {
            object knoten = Knoten;
            // A row without an item, or a node without children, is a leaf.
            if (knoten == null || !Baum.HatKinderVon(knoten)) return ExpandCollapseState.LeafNode;
            return Baum.ZeigtOffen(knoten) ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        }
    }

    public override int GetLevel()
    {
        object knoten = Knoten;
        if (knoten == null) return 0;
        int stufe = Baum.GetLevel(knoten);
        // The tree's level is 0-based and the reported level is 1-based. Example: a root at 0
        // gives 1, and a negative level gives 0.
        return stufe >= 0 ? stufe + 1 : 0;
    }

    public override AutomationZustand GetZustand()
    {
        // Das Aufgeklappt-Bit steht nur bei einem offenen Knoten.
        if (ExpandCollapseState != ExpandCollapseState.Expanded) return base.GetZustand() & ~AutomationZustand.Aufgeklappt;
        return base.GetZustand() | AutomationZustand.Aufgeklappt;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.ExpandCollapse) return this;
        return base.GetPattern(patternInterface);
    }

    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Aufklappen");
        // Blatt throws for a node without children before Expand or Collapse is called on the
        // tree.
        Baum.Expand(Blatt());
    }

    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(base.Owner, "Zuklappen");
        Baum.Collapse(Blatt());
    }

    /// <summary>Der Knoten der Zeile; wirft, wenn er keine Kinder hat.</summary>
    private object Blatt()
    {
        object knoten = Knoten;
        if (knoten == null || !Baum.HatKinderVon(knoten)) throw new System.InvalidOperationException("Der Knoten hat keine Kinder.");
        return knoten;
    }
}

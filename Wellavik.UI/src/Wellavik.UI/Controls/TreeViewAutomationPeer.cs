using System;
using System.Collections.Generic;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Baum ist keine Auswahlleiste mit Einrückung: ein Knoten ist kein eigenes
/// Element, gemeldet werden die Zeilen (siehe <see cref="TreeViewItemAutomationPeer"/>),
/// als einspaltiges Gitter der sichtbaren Knoten.
/// </summary>
public class TreeViewAutomationPeer : UIElementAutomationPeer, ISelectionProvider, IGridProvider
{
    public TreeViewAutomationPeer(TreeView owner) : base(owner) { }

    private TreeView Baum => (TreeView)Owner!;

    public bool CanSelectMultiple => Baum.SelectionMode != SelectionMode.Single;

    public bool IsSelectionRequired => false;

    /// <summary>
    /// Die <i>sichtbaren</i> Knoten.
    /// </summary>
    public int RowCount => Baum.SichtbareKnoten;

    /// <remarks>Ein Bündel von Reihen, keine Tabelle.</remarks>
    public int ColumnCount => 1;

    public override AutomationZustand GetZustand()
        => CanSelectMultiple ? base.GetZustand() | AutomationZustand.Mehrfachauswahl : base.GetZustand();

    public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.Selection or PatternInterface.Grid => this,
        PatternInterface.Scroll => Listenhilfe.Bildlauf(Baum),
        _ => base.GetPattern(patternInterface)
    };

    /// <summary>
    /// Anzahl der Reihen, die <see cref="GetSelection"/> zuletzt durchgesehen hat.
    /// </summary>
    internal int ZuletztAngesehen { get; private set; }

    /// <summary>
    /// Die gewählten Zeilen unter den erzeugten Reihen, in ihrer Reihenfolge.
    /// Zeilen ohne Knoten werden nicht gemeldet.
    /// </summary>
    public IReadOnlyList<UIElement> GetSelection()
    {
        var selection = new List<UIElement>();
        int angesehen = 0;
        if (Baum.ItemsHost is Panel reihen)
            foreach (var reihe in reihen.Children)
            {
                angesehen++;
                if (reihe is TreeViewItem { IsSelected: true, Knoten: not null })
                    selection.Add(reihe);
            }
        ZuletztAngesehen = angesehen;
        return selection;
    }

    public UIElement GetItem(int row, int column)
    {
        Listenhilfe.PruefeZeile(row, column, RowCount);
        return Baum.ItemContainerGenerator.ContainerFromIndex(row);
    }
}

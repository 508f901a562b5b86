/*
 * Exposes a segmented control and its segments to automation. The list peer derives its role and
 * multi-selection from the control's single-choice setting. Each segment peer offers the
 * selection-item pattern and forwards select, add and remove requests to the control that contains
 * it.
 */
using System;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Segmentierte Steuerung als Auswahlliste: bei Einzelwahl eine Optionsgruppe, sonst eine Gruppe.
/// </summary>
public class SegmentedControlAutomationPeer : SelectorAutomationPeer
{
    public SegmentedControlAutomationPeer(SegmentedControl owner) : base(owner) { }

    public override AutomationRolle GetRolle()
        => ((SegmentedControl)Owner!).Einzelwahl
            ? AutomationRolle.Optionsgruppe
            : AutomationRolle.Gruppe;

    public override bool CanSelectMultiple => !((SegmentedControl)Owner!).Einzelwahl;

    public override bool IsSelectionRequired => ((SegmentedControl)Owner!).IsSelectionRequired;
}

/// <summary>
/// Ein Segment: bei Einzelwahl ein Optionsfeld, sonst eine Umschaltfläche.
/// </summary>
public class SegmentedControlItemAutomationPeer : UIElementAutomationPeer, ISelectionItemProvider
{
    public SegmentedControlItemAutomationPeer(SegmentedControlItem owner) : base(owner) { }

    private SegmentedControlItem Segment => (SegmentedControlItem)Owner!;

    /// <summary>
    /// This is null when the segment is not the container of a SegmentedControl, and the three
    /// selection methods then change nothing.
    /// </summary>
    private SegmentedControl? Liste => ItemsControl.ItemsControlFromItemContainer(Segment) as SegmentedControl;

    /// <summary>
    /// Without a containing control the role falls back to option button, the same as under single
    /// choice.
    /// </summary>
    public override AutomationRolle GetRolle() => Liste is { Einzelwahl: false }
        ? AutomationRolle.Umschaltflaeche
        : AutomationRolle.Optionsfeld;

    public override string? GetName()
    {
        string name = base.GetName();
        // An empty automation name falls back to a header name taken from the segment's content.
        return name.Length > 0 ? name : Listenhilfe.Kopfname(Segment.Content);
    }

    public override AutomationZustand GetZustand()
        => Segment.IsSelected ? base.GetZustand() | AutomationZustand.Angekreuzt : base.GetZustand();

    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public bool IsSelected => Segment.IsSelected;

    /// <inheritdoc />
    public UIElement? SelectionContainer => Liste;

    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        // This passes false here and true in AddToSelection, and that flag is the only difference
        // between the two calls.
        Liste?.Waehle(Segment, false);
    }

    public void AddToSelection()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        Liste?.Waehle(Segment, true);
    }

    /// <remarks>Bei Pflichtwahl lässt sich das letzte gewählte Segment nicht abwählen.</remarks>
    public void RemoveFromSelection()
    {
        // WaehleAb returning false means the control refused the deselection, which is reported as
        // an exception.
        if (Liste is { } liste && !liste.WaehleAb(Segment))
            throw new InvalidOperationException("Ein Segment muss gewählt bleiben (Pflichtwahl).");
    }
}

/*
 * Exposes a chip group to automation as a selection list, reading both selection flags live from
 * the group.
 */
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Die Chips einer Gruppe als Auswahlliste.
/// </summary>
public class ChipGroupAutomationPeer : SelectorAutomationPeer
{
    public ChipGroupAutomationPeer(ChipGroup owner) : base(owner) { }

    /// <summary>
    /// Every selection mode except Single counts as allowing multiple.
    /// </summary>
    public override bool CanSelectMultiple => ((ChipGroup)Owner!).SelectionMode != SelectionMode.Single;

    public override bool IsSelectionRequired => ((ChipGroup)Owner!).IsSelectionRequired;
}

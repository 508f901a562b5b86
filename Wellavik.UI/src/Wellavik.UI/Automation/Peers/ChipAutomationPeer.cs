using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Chip meldet die Rolle, die er wirklich hat (<see cref="Chip.WirksameRolle"/>).
/// </summary>
/// <remarks>
/// Ist er nicht umschaltbar, bietet er Aufrufen statt Umschalten an.
/// </remarks>
public class ChipAutomationPeer : ToggleButtonAutomationPeer
{
    public ChipAutomationPeer(Chip owner) : base(owner) { }

    public override AutomationRolle GetRolle() => ((Chip)Owner!).WirksameRolle;

    /// <summary>
    /// A chip that cannot be checked offers Invoke instead of Toggle, so clients never see a toggle
    /// state it cannot change. A checkable chip keeps every pattern of the base.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) => ((Chip)Owner!).IsCheckable
        ? base.GetPattern(patternInterface)
        : patternInterface switch
        {
            PatternInterface.Invoke => this,
            PatternInterface.Toggle => null,
            _ => base.GetPattern(patternInterface)
        };
}

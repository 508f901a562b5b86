using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Charts;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Kreisdiagramm meldet sich unter seinem Titel; die Hilfe ist die
/// Beschreibung seiner Daten.
/// </summary>
public class PieChartAutomationPeer : UIElementAutomationPeer
{
    public PieChartAutomationPeer(PieChart owner) : base(owner) { }

    /// <inheritdoc cref="CartesianChartAutomationPeer.GetName"/>
    public override string? GetName()
    {
        string name = base.GetName();
        // An empty title counts as missing, the same rule as in the line chart, so both chart
        // kinds fall back alike.
        return name is { Length: > 0 } ? name : ((PieChart)Owner!).Title is { Length: > 0 } titel
            ? titel
            : Standardtexte.Text(Standardtext.Diagramm);
    }

    /// <inheritdoc cref="CartesianChartAutomationPeer.GetHelpText"/>
    public override string? GetHelpText()
    {
        string hilfe = base.GetHelpText();
        // The description is built again on each call and is never cached here.
        return hilfe is { Length: > 0 } ? hilfe : ((PieChart)Owner!).Datenbeschreibung();
    }
}

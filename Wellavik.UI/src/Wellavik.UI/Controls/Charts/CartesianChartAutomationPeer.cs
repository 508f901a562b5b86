using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Charts;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein Liniendiagramm meldet sich unter seinem Titel; die Hilfe ist die
/// Beschreibung seiner Daten.
/// </summary>
public class CartesianChartAutomationPeer : UIElementAutomationPeer
{
    public CartesianChartAutomationPeer(CartesianChart owner) : base(owner) { }

    /// <remarks>
    /// Ohne gesetzten Namen gilt der Titel, ohne Titel der Standardtext für Diagramme.
    /// </remarks>
    public override string? GetName()
    {
        string name = base.GetName();
        // An empty title counts as no title. The order is explicit name, then title, then the
        // generic chart text.
        return name is { Length: > 0 } ? name : ((CartesianChart)Owner!).Title is { Length: > 0 } titel
            ? titel
            : Standardtexte.Text(Standardtext.Diagramm);
    }

    /// <remarks>
    /// Ohne gesetzte Hilfe gilt die Beschreibung der Daten.
    /// </remarks>
    public override string? GetHelpText()
    {
        string hilfe = base.GetHelpText();
        // The data description is computed again on every request, so the help text follows the
        // current data.
        return hilfe is { Length: > 0 } ? hilfe : ((CartesianChart)Owner!).Datenbeschreibung();
    }
}

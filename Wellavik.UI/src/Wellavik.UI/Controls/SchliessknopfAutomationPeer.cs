/*
 * Names a chip's close button for automation. A set name wins; otherwise the removal text is
 * joined with the owning chip's automation name, or with its content header name.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Der Schliessknopf eines Chips: ohne eigenen Namen heißt er «Entfernen: <i>Name des Chips</i>».
/// </summary>
internal sealed class SchliessknopfAutomationPeer : ButtonBaseAutomationPeer
{
    private Schliessknopf knopf;

    public SchliessknopfAutomationPeer(Schliessknopf owner) : base(owner) => knopf = owner;

    public override string? GetName()
    {
        var name = base.GetName();
        // A button that is not owned by a Chip keeps the base name, even when it is empty.
        return (name.Length > 0 || knopf.Besitzer is not Chip stelle)
            ? name
            : Standardtexte.Text(Standardtext.Entfernen) + ": " +
              (stelle.Automation.Name.Length > 0 ? stelle.Automation.Name : Listenhilfe.Kopfname(stelle.Content));
    }
}

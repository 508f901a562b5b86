using Wellavik.UI.Controls;
namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Stellt einen gerahmten Bereich mit Überschrift dar.
/// </summary>
public class GroupBoxAutomationPeer : UIElementAutomationPeer
{
    /// <summary>
    /// Erstellt den Peer zu einem gerahmten Bereich.
    /// </summary>
    /// <param name="owner">Der gerahmte Bereich.</param>
    public GroupBoxAutomationPeer(GroupBox owner) : base(owner) { }
    /// <summary>
    /// Der Name — ohne Name die Überschrift.
    /// </summary>
    public override string GetName()
    {
        string eigen = base.GetName();
        // A name set on the element wins. Only an empty name falls back to the header. Text is
        // used as it is, an element gives its peer's name, and any other header gives "".
        return eigen.Length > 0 ? eigen : Listenhilfe.Kopfname(((GroupBox)Owner).Header);
    }
}

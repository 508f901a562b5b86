using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>Eine Zeile einer Walze in der Zeitklappe.</summary>
internal sealed class Walzenzeile : Border
{
    /// <summary>Eine neue Zeile an der gegebenen Stelle der Walze.</summary>
    internal Walzenzeile(Walze walze, int stelle)
    {
        Walze = walze;
        // Abstand counts Stelle from 1. With 5 visible rows, Stelle 3 gives 3 - 1 - 2 = 0, the
        // middle row.
        Stelle = stelle;
        Inhalt = new Zelltext
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAusrichtung.Zentriert
        };
        Child = Inhalt;
        IsHitTestVisible = false; // Treffer gehen an die Walze, nicht an die Zeile
    }

    /// <summary>Die Walze, zu der die Zeile gehört.</summary>
    public Walze Walze { get; }
    /// <summary>Die Stelle der Zeile in der Walze.</summary>
    public int Stelle { get; }
    /// <summary>
    /// Text reads from this cell; the row keeps no text of its own.
    /// </summary>
    internal Zelltext Inhalt { get; }

    /// <summary>Der Abstand der Zeile von der Mittelzeile.</summary>
    public int Abstand => Stelle - 1 - Walze.SichtbareZeilen / 2;

    /// <summary>Der Text der Zeile.</summary>
    public string Text => Inhalt.Text;

    /// <summary>
    /// The row gets its own automation peer even though hit testing is off.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new WalzenzeilePeer(this);
}

using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Die Zeile einer Kalenderansicht. Die Zelle des Datums meldet der
/// <see cref="CalendarDayButtonAutomationPeer"/>.
/// </summary>
internal sealed class KalenderzeilePeer(Kalenderzeile zeile) : UIElementAutomationPeer(zeile)
{
    private readonly Kalenderzeile zeile = zeile;

    /// <inheritdoc />
    public override AutomationRolle GetRolle()
        => AutomationRolle.Tabellenzeile;

    /// <inheritdoc />
    public override int GetPositionInSet()
        => zeile.Zeile + 1;

    /// <inheritdoc />
    public override int GetSizeOfSet()
        => 6;
}

/// <summary>
/// Der Kopf einer Kalenderansicht — die Wochentage, die Monate.
/// </summary>
internal sealed class KalenderkopfPeer(Kalenderkopf kopf) : UIElementAutomationPeer(kopf)
{
    private readonly Kalenderkopf kopf = kopf;

    /// <inheritdoc />
    public override AutomationRolle GetRolle()
        => AutomationRolle.Spaltenkopf;

    /// <inheritdoc />
    public override string GetName()
    {
        Calendar? k = kopf.Besitzer;
        return k is null
            ? ""
            : k.Format.Wochentage[((int)k.FirstDayOfWeek + kopf.Spalte) % 7];
    }

    /// <inheritdoc />
    public override int GetPositionInSet()
        => kopf.Spalte + 1;

    /// <inheritdoc />
    public override int GetSizeOfSet()
        => 7;
}

/// <summary>
/// Der Knopf im Kopf des Kalenders — der Titel, die Pfeile.
/// </summary>
internal sealed class KalenderknopfPeer(Kalenderknopf knopf) : ButtonBaseAutomationPeer(knopf)
{
    private readonly Kalenderknopf knopf = knopf;

    /// <inheritdoc />
    public override string GetName()
    {
        Calendar? k = knopf.Besitzer;
        return k is null ? base.GetName() : k.KnopfName(knopf.Art, knopf.Block);
    }

    /// <inheritdoc />
    public override string GetHelpText()
        => knopf.Art == Knopfart.Titel
            ? Standardtexte.Text(Standardtext.AnsichtWechseln)
            : base.GetHelpText();
}

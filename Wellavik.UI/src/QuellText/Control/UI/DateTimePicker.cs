/*
 * Wraps one pattern part's text element in a padded Border, records its position, its part kind
 * and its owning field, and exposes itself to UI automation through its own peer.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeigt einen Teil eines Dreh-Auswahlfelds in einer eigenen Bedienzelle.
/// </summary>
internal sealed class Segmentzelle : Border
{
    private Segmentfeld? _besitzer;

    internal Segmentzelle(Segmentfeld besitzer, int index,
                          Segmentart art, Zelltext text)
    {
        _besitzer = besitzer;
        Index = index;
        Art = art;
        Inhalt = text;
        Child = text;
        Padding = new Thickness(2, 0, 2, 0);
        // Literals get no automation role, weekday cells read as plain text, and every other kind
        // is announced as a spin field.
        Automation.Rolle = art is Segmentart.Literal
            ? AutomationRolle.Keine
            : art is Segmentart.Wochentag
                ? AutomationRolle.Text
                : AutomationRolle.Drehfeld;
    }

    public Segmentfeld? Besitzer => _besitzer;

    public int Index { get; }

    public Segmentart Art { get; }

    internal Zelltext Inhalt { get; }

    public string Text => Inhalt.Text;

    internal Brush? Vordergrund { get; set; }

    /// <summary>
    /// After this, Besitzer returns null, while Index, Art and the text stay as they were.
    /// </summary>
    internal void Loese()
    {
        _besitzer = null;
    }

    protected override AutomationPeer? OnCreateAutomationPeer()
        => new SegmentzellePeer(this);
}

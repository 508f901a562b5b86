using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Controls;

/// <summary>
/// Einer der beiden Griffe eines <see cref="RangeSlider"/>.
/// </summary>
internal sealed class BereichsGriff : Thumb
{
    /// <summary>
    /// Owner and side are fixed at construction, so a grip never switches between lower and upper
    /// during its lifetime.
    /// </summary>
    public BereichsGriff(RangeSlider regler, bool unten)
    {
        Regler = regler;
        IstUnten = unten;
    }

    /// <summary>Der Bereichsregler, zu dem der Griff gehoert.</summary>
    public RangeSlider Regler { get; }

    /// <summary>Ob es der untere der beiden Griffe ist — fuer die Rollen der Bedienungshilfe.</summary>
    public bool IstUnten { get; }

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new BereichsGriffAutomationPeer(this);
}

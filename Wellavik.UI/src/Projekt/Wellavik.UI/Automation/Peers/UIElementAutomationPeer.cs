/*
 * Default peer whose patterns come from the element's AutomationDaten: Invoke, Toggle and
 * ExpandCollapse exist only while an Ausfuehrer is set and Aktionen offers the matching flag. The
 * static methods look up or create the one peer an element stores in Peer.
 */
using Wellavik.UI.Automation.Provider;

namespace Wellavik.UI.Automation.Peers;

/// <inheritdoc />
public class UIElementAutomationPeer : AutomationPeer
{
    /// <summary>
    /// Created on first request and shared for all three patterns.
    /// </summary>
    private DatenMuster? _muster;

    /// <inheritdoc />
    public UIElementAutomationPeer(UIElement owner) : base(owner)
    {
    }

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
    {
        // Without an executor no pattern is offered, whatever Aktionen says.
        if (Owner.Automation.Ausfuehrer is null)
            return null;
        // Das Muster gibt es nur, wo das Element die Aktion anbietet: so bleibt
        // GetPattern die Frage nach den wirklich verfügbaren Aktionen.
        AutomationAktionen aktionen = Owner.Automation.Aktionen;
        bool vorhanden = patternInterface switch
        {
            PatternInterface.Invoke => aktionen.HasFlag(AutomationAktionen.Ausloesen),
            PatternInterface.Toggle => aktionen.HasFlag(AutomationAktionen.Umschalten),
            PatternInterface.ExpandCollapse => aktionen.HasFlag(AutomationAktionen.AufZuklappen),
            _ => false,
        };
        // Example: Aktionen = Ausloesen; asking for Toggle gives null, asking for Invoke gives the
        // shared DatenMuster.
        return !vorhanden ? null : _muster ??= new DatenMuster(Owner);
    }

    /// <summary>Liefert den Peer des Elements, sofern schon einer angelegt ist.</summary>
    public static AutomationPeer FromElement(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Only reads the stored peer; nothing is created here.
        return element.Peer;
    }

    /// <summary>Wie <see cref="FromElement" />, nur dass hier ein Peer angelegt wird, falls es
    /// keinen gibt; zuvor wird der Zugriff auf das Element geprüft.</summary>
    public static AutomationPeer CreatePeerForElement(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Access is checked before the stored peer is read or a new one is made.
        element.PruefeZugriff();
        AutomationPeer? vorhanden = element.Peer;
        if (vorhanden is not null)
            return vorhanden;
        // ErzeugePeer may return null; then the default peer is used.
        AutomationPeer peer = element.ErzeugePeer() ?? new UIElementAutomationPeer(element);
        // A peer for another element is rejected before it is stored.
        if (!ReferenceEquals(peer.Owner, element))
            throw new InvalidOperationException("OnCreateAutomationPeer hat einen Peer für ein anderes Element geliefert.");
        // Stored, so later calls return this same peer.
        return element.Peer = peer;
    }

    private sealed class DatenMuster(UIElement owner) : IInvokeProvider, IToggleProvider, IExpandCollapseProvider
    {
        /// <summary>
        /// Angekreuzt wins over Unbestimmt when both flags are set.
        /// </summary>
        public ToggleState ToggleState =>
            (owner.Automation.Zustand & AutomationZustand.Angekreuzt) != 0
                ? ToggleState.On
                : (owner.Automation.Zustand & AutomationZustand.Unbestimmt) != 0
                    ? ToggleState.Indeterminate
                    : ToggleState.Off;

        public ExpandCollapseState ExpandCollapseState =>
            (owner.Automation.Zustand & AutomationZustand.Aufgeklappt) != 0
                ? ExpandCollapseState.Expanded
                : ExpandCollapseState.Collapsed;

        public void Invoke() => Fuehre("Auslösen", AutomationAktionen.Ausloesen);

        public void Toggle() => Fuehre("Umschalten", AutomationAktionen.Umschalten);

        /// <summary>
        /// Expand and Collapse send the same AufZuklappen flag; the direction follows from the
        /// current Aufgeklappt state, and a call already in the target state does nothing.
        /// </summary>
        public void Expand()
        {
            if (ExpandCollapseState != ExpandCollapseState.Expanded)
                Fuehre("Aufklappen", AutomationAktionen.AufZuklappen);
        }

        public void Collapse()
        {
            if (ExpandCollapseState == ExpandCollapseState.Expanded)
                Fuehre("Zuklappen", AutomationAktionen.AufZuklappen);
        }

        /// <summary>
        /// Enabled state, offered actions and executor are checked again at call time, because they
        /// can change after the pattern was handed out.
        /// </summary>
        private void Fuehre(string name, AutomationAktionen aktion)
        {
            ElementNotEnabledException.WennInaktiv(owner, name);
            if ((owner.Automation.Aktionen & aktion) == 0)
                throw new InvalidOperationException("Das Element bietet diese Aktion nicht mehr an.");
            Action<AutomationAktionen>? ausfuehrer = owner.Automation.Ausfuehrer;
            if (ausfuehrer is null)
                throw new InvalidOperationException("Das Element bietet diese Aktion nicht mehr an.");
            ausfuehrer(aktion);
        }
    }
}

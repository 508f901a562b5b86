namespace Wellavik.UI.Automation.Peers;

/// <summary>Beschreibt ein Element für die Bedienhilfen: Rolle, Name, Zustand und Muster.
/// Die Vorgaben kommen aus den <see cref="AutomationDaten" /> des Elements; abgeleitete
/// Peers überschreiben sie.</summary>
public abstract class AutomationPeer
{
    protected AutomationPeer(UIElement owner)
    {
        // A null owner throws, so Owner is never null in any peer.
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // Interlocked keeps the ids distinct across threads. The first peer gets 1.
        Id = Interlocked.Increment(ref _naechsteId);
    }

    public UIElement Owner { get; }

    /// <summary>Eine fortlaufende, für jeden Peer eindeutige Nummer.</summary>
    public int Id { get; }

    private static int _naechsteId;

    /// <summary>Was eine Hilfstechnik aus der Rolle schließt: ob das Element bedient wird
    /// oder nur dasteht.</summary>
    public virtual AutomationRolle GetRolle() => Owner.Automation.Rolle;

    /// <summary>Wie eine Hilfstechnik das Element ansagt; der Vorgabewert ist der Name aus den
    /// Automationsdaten des Elements.</summary>
    public virtual string GetName()
    {
        return Owner.Automation.Name;
    }

    /// <summary>Der Hilfetext, den eine Hilfstechnik zusätzlich vorliest.</summary>
    public virtual string GetHelpText()
    {
        return Owner.Automation.Hilfetext;
    }

    /// <summary>Wie das Element ausgerichtet ist, damit eine Hilfstechnik Pfeiltasten und
    /// Reihenfolge ansagt; der Vorgabewert sagt nichts.</summary>
    public virtual AutomationOrientation GetOrientation()
    {
        return AutomationOrientation.None;
    }

    public virtual AutomationZustand GetZustand()
    {
        // These three flags are cleared from the stored state and rebuilt from the element itself.
        // A Fokussiert left in Zustand therefore never shows on an unfocused element.
        AutomationZustand z = Owner.Automation.Zustand & ~(
            AutomationZustand.Aktiv |
            AutomationZustand.Fokussierbar |
            AutomationZustand.Fokussiert);
        if (Owner.IsEnabled)
            z |= AutomationZustand.Aktiv;
        if (Owner.Focusable)
            z |= AutomationZustand.Fokussierbar;
        if (Owner.IsFocused)
            z |= AutomationZustand.Fokussiert;
        return z;
    }

    /// <summary>Wie dringend Änderungen am Element angesagt werden; der Vorgabewert kommt aus
    /// den Automationsdaten des Elements.</summary>
    public virtual AutomationLiveSetting GetLiveSetting()
    {
        return Owner.Automation.LiveSetting;
    }

    public virtual bool IsPassword()
    {
        return false;
    }

    /// <summary>
    /// 0 is the default for level, position and set size. Derived peers count positions from 1.
    /// </summary>
    public virtual int GetLevel()
    {
        return 0;
    }

    public virtual int GetPositionInSet()
    {
        return 0;
    }

    public virtual int GetSizeOfSet()
    {
        return 0;
    }

    /// <param name="patternInterface">Welches Muster wird gefragt?</param>
    /// <returns>Das Muster, sonst null.</returns>
    public virtual object? GetPattern(PatternInterface patternInterface) => null;

    /// <summary>Gibt dem Element den Fokus, wo er dem Peer gehört.</summary>
    public virtual bool SetFocus() => Owner.Focus();

    /// <summary>Der Nachfahre, an den ein zusammengesetztes Element den Fokus weiterreicht;
    /// der Vorgabewert ist null.</summary>
    public virtual AutomationPeer? GetFokusNachfahre() => null;
}

using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Automation;

/// <summary>Was ein Bedienstand von seinem Element weiß: die Rolle, der Name, der Hilfetext
/// und was mit ihm geht. Lebt im Element, nicht im Peer.</summary>
public sealed class AutomationDaten
{
    /// <summary>
    /// Null when built through the public constructor. Melde then does nothing, and change notices
    /// go out with a null owner.
    /// </summary>
    private readonly UIElement? _besitzer;
    private AutomationRolle _rolle;
    private string _name = "";
    private string _hilfetext = "";
    private AutomationZustand _zustand;
    private AutomationAktionen _aktionen;
    private AutomationLiveSetting _live;

    /// <inheritdoc cref="AutomationDaten(UIElement)"/>
    public AutomationDaten()
    {
    }

    /// <param name="besitzer">Das Element, das diese Daten beschreibt.</param>
    internal AutomationDaten(UIElement besitzer)
    {
        _besitzer = besitzer;
    }

    /// <summary>Die Rolle, die eine Hilfstechnik ansagt.</summary>
    public AutomationRolle Rolle
    {
        get => _rolle;
        set => Setze(ref _rolle, value);
    }

    /// <summary>Der Text, den die Hilfstechnik anspricht.</summary>
    public string Name
    {
        get => _name;
        // Null is stored as the empty string, so Name is never null and peers can test its Length
        // without a null check.
        set => Setze(ref _name, value ?? "");
    }

    /// <summary>Ein erklärender Text zusätzlich zum Namen.</summary>
    public string Hilfetext
    {
        // Null becomes the empty string here as well.
        get => _hilfetext;
        set => Setze(ref _hilfetext, value ?? "");
    }

    /// <summary>Was das Element gerade ist: eine Auswahl, ein Zuklappen, fokussiert. Der
    /// Zustand gilt, wo nichts Genaueres gesagt wurde; was am Element selbst abzulesen ist,
    /// kommt aus dem Element, nicht aus dieser Liste.</summary>
    public AutomationZustand Zustand
    {
        get => _zustand;
        set => Setze(ref _zustand, value);
    }

    /// <summary>Welche Aktionen das Element über <see cref="Ausfuehrer"/> anbietet, etwa
    /// Auslösen, Umschalten oder Auf- und Zuklappen.</summary>
    public AutomationAktionen Aktionen
    {
        get => _aktionen;
        set => Setze(ref _aktionen, value);
    }

    /// <summary>Führt eine angebotene Aktion aus, wenn eine Hilfstechnik sie anfordert.</summary>
    public Action<AutomationAktionen>? Ausfuehrer { get; set; }

    /// <summary>Wie dringend Änderungen am Element angesagt werden.</summary>
    public AutomationLiveSetting LiveSetting
    {
        get => _live;
        // A value outside Off..Assertive, such as a cast integer, throws before anything is stored
        // or reported.
        set => Setze(ref _live, value is >= AutomationLiveSetting.Off and <= AutomationLiveSetting.Assertive ? value : throw new ArgumentOutOfRangeException(nameof(value)));
    }

    /// <summary>Lässt eine Hilfstechnik einen Text zu diesem Element ansagen. Ohne Text, ohne
    /// Element, mit <see cref="AutomationLiveSetting.Off"/> oder einer ungültigen Dringlichkeit
    /// geschieht nichts.</summary>
    public void Melde(string text, AutomationLiveSetting dringlichkeit = AutomationLiveSetting.Polite)
    {
        // An urgency above Assertive is dropped silently here, while the LiveSetting setter throws
        // on it.
        if (string.IsNullOrEmpty(text) || _besitzer is null || dringlichkeit == AutomationLiveSetting.Off || dringlichkeit > AutomationLiveSetting.Assertive)
            return;
        AutomationBeobachtung.Meldung(_besitzer, text, dringlichkeit);
    }

    /// <summary>Vergleicht und meldet Änderungen an der Anzeige: der Peer  weiß sonst nicht,
    /// dass er neu abzufragen ist.</summary>
    private void Setze<T>(ref T feld, T wert)
    {
        // Setting an equal value returns here, so repeated writes raise no change notice.
        if (EqualityComparer<T>.Default.Equals(feld, wert))
            return;
        // The field is written and AutomationBeobachtung is told before any observer runs, so
        // observers read the new value.
        feld = wert;
        AutomationBeobachtung.Geaendert(_besitzer);
        // The handler list is copied first, so handlers added or removed during the loop do not
        // change this round.
        Action<AutomationDaten>? geaendert = Geaendert;
        if (geaendert is null)
            return;
        // Betrete must be balanced by the Verlasse in the finally block, even when an observer
        // throws.
        Reaktiv.SignalArgs.Betrete();
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? fehler = null;
        try
        {
            // Every observer runs even if an earlier one throws. Exceptions taken by MeldeEinmal
            // are dropped. The first other one is rethrown after Verlasse, with its original stack
            // trace.
            foreach (Action<AutomationDaten> beobachter in Delegate.EnumerateInvocationList(geaendert))
            {
                try
                {
                    beobachter(this);
                }
                catch (Exception ausnahme) when (Reaktiv.SignalArgs.MeldeEinmal(ausnahme))
                {
                    continue;
                }
                catch (Exception ausnahme)
                {
                    fehler ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ausnahme);
                }
            }
        }
        finally
        {
            Reaktiv.SignalArgs.Verlasse();
        }
        fehler?.Throw();
    }

    /// <summary>Wird ausgelöst, wenn sich eine Angabe geändert hat.</summary>
    public event Action<AutomationDaten>? Geaendert;
}

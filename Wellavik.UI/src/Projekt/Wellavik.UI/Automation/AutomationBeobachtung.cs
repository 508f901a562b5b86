/*
 * Routes changes and announcements from elements to the observer held by the window root at the
 * top of their visual tree. A shared counter, adjusted by Zaehle, tells whether any accessibility
 * tree is registered; while it is zero, Geaendert and Meldung return at once without walking the
 * tree. Exceptions thrown by an observer go to Anwendung.MeldeAusnahme and do not reach the
 * caller.
 */
using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Automation;

/// <summary>Zählt die angemeldeten Barrierebäume und leitet Änderungen und Meldungen an den
/// Beobachter der Fensterwurzel weiter.</summary>
internal static class AutomationBeobachtung
{
    /// <summary>
    /// Registered tree count, read and written only through Volatile and Interlocked so several
    /// threads can count; Zaehle keeps it at zero or above.
    /// </summary>
    private static int _aktiv;

    /// <summary>Wie oft auf diesem Faden der Weg zur Wurzel gelaufen ist.</summary>
    [ThreadStatic]
    internal static int Wurzelgaenge;

    internal static bool Aktiv => Volatile.Read(ref _aktiv) > 0;

    internal static void Zaehle(int delta)
    {
        int alt;
        int neu;
        do
        {
            // Compare-and-swap loop that repeats when another thread changed the counter between
            // read and exchange. Example: counter 1, delta -2 stores 0, then reports the
            // imbalance.
            alt = Volatile.Read(ref _aktiv);
            neu = alt + delta;
            if (neu < 0)
                neu = 0;
        } while (Interlocked.CompareExchange(ref _aktiv, neu, alt) != alt);
        if (alt + delta < 0)
            Anwendung.MeldeAusnahme(new InvalidOperationException("Ein Barrierebaum wurde abgemeldet, der nicht angemeldet war."));
    }

    internal static void Geaendert(Visual? element)
    {
        if (!Aktiv || element is null)
            return;
        IAutomationsBeobachter? beobachter = Wurzel(element)?.Beobachter;
        if (beobachter is null)
            return;
        try
        {
            beobachter.Geaendert(element);
        }
        catch (Exception ausnahme)
        {
            Anwendung.MeldeAusnahme(ausnahme);
        }
    }

    internal static void Meldung(UIElement? element, string text, AutomationLiveSetting dringlichkeit)
    {
        if (!Aktiv)
            return;
        IAutomationsBeobachter? beobachter = Wurzel(element!)?.Beobachter;
        if (beobachter is null)
            return;
        try
        {
            beobachter.Meldung(element!, text, dringlichkeit);
        }
        catch (Exception ausnahme)
        {
            Anwendung.MeldeAusnahme(ausnahme);
        }
    }

    /// <summary>Steigt aufwärts bis zur Wurzel; der Grenzwert schützt vor einer Endlosschleife
    /// im Baum.</summary>
    private static Fensterwurzel? Wurzel(Visual element)
    {
        // Counted on every call, per thread, whether or not a root is found.
        Wurzelgaenge++;
        Visual w = element;
        for (int i = 0; i < WellavikObject.MaxBaumTiefe && w.VisualParent is { } eltern; i++)
            w = eltern;
        // Null when the topmost element reached, including at the depth limit, is not a
        // Fensterwurzel.
        return w as Fensterwurzel;
    }
}

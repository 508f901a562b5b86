/*
 * Wakes registered calendars just after each local midnight so they can recheck today's date.
 * Entries are kept per dispatcher, and each owns a DispatcherTimer on that dispatcher plus weak
 * references to its calendars. A tick calls PruefeHeute on each live calendar and re-arms the
 * timer. An entry is dropped once all its calendars are collected or its dispatcher ends, and
 * ZeitGeaendert makes every dispatcher reschedule. Sperre guards the entry list and each calendar
 * list is locked on itself. Code holding a calendar-list lock never waits for Sperre.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Controls;

internal static class Tageswechsel
{
    /// <summary>
    /// Calendars beyond this count on one dispatcher are silently not registered.
    /// </summary>
    public const int MaxKalender = 4096;

    private static readonly Lock Sperre = new();
    private static readonly List<Eintrag> Eintraege = new();

    static Tageswechsel()
    {
        // Removes the entries of any dispatcher that ends.
        Dispatcher.DispatcherBeendet += Beendet;
    }

    public static void Melde(Calendar kalender)
    {
        ArgumentNullException.ThrowIfNull(kalender);
        var dispatcher = Dispatcher.Aktuell;
        // Without a current dispatcher nothing is registered.
        if (dispatcher == null)
            return;

        Eintrag? eintrag = null;
        lock (Sperre)
        {
            // Prunes other dispatchers' entries but skips this one, so the entry about to be
            // reused is not dropped for being empty.
            RaeumeListeAuf(dispatcher);
            foreach (var e in Eintraege)
            {
                if (ReferenceEquals(e.Dispatcher, dispatcher))
                    eintrag = e;
            }
            if (eintrag == null)
                Eintraege.Add(eintrag = new Eintrag(dispatcher));
        }

        lock (eintrag.Kalender)
        {
            // Dead references are removed during the search. A calendar that is already listed
            // returns early, so registering it twice has no effect.
            for (int i = eintrag.Kalender.Count - 1; i >= 0; i--)
            {
                if (!eintrag.Kalender[i].TryGetTarget(out var vorhanden))
                    eintrag.Kalender.RemoveAt(i);
                else if (ReferenceEquals(vorhanden, kalender))
                    return;
            }
            if (eintrag.Kalender.Count >= MaxKalender)
                return;
            eintrag.Kalender.Add(new WeakReference<Calendar>(kalender));
        }

        // The timer starts only when it is not already running, so a scheduled wake-up is kept.
        if (!eintrag.Timer.IsEnabled)
            eintrag.Plane();
    }

    /// <summary>
    /// Stops and drops every entry, except the one for ausser, whose calendars have all been
    /// collected. Passing null checks every entry.
    /// </summary>
    private static void RaeumeListeAuf(Dispatcher? ausser)
    {
        for (int i = Eintraege.Count - 1; i >= 0; i--)
        {
            var eintrag = Eintraege[i];
            if (!ReferenceEquals(eintrag.Dispatcher, ausser) && !eintrag.RaeumeAuf())
            {
                eintrag.Timer.Stop();
                Eintraege.RemoveAt(i);
            }
        }
    }

    private static void Beendet(Dispatcher dispatcher)
    {
        lock (Sperre)
        {
            for (int i = Eintraege.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Eintraege[i].Dispatcher, dispatcher))
                    Eintraege.RemoveAt(i);
            }
        }
    }

    public static void ZeitGeaendert()
    {
        Eintrag[] kopie;
        lock (Sperre)
        {
            RaeumeListeAuf(null);
            // The copy lets the posting below run outside the lock.
            kopie = Eintraege.ToArray();
        }

        foreach (var eintrag in kopie)
        {
            // A disposed dispatcher is skipped. Other errors are swallowed only when
            // Anwendung.MeldeAusnahme returns true; otherwise they propagate.
            try
            {
                // Queues the recheck on the entry's own dispatcher at background priority.
                eintrag.Dispatcher.Post(DispatcherPrioritaet.Hintergrund, eintrag.NeuPlanen);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
            }
        }
    }

    /// <summary>
    /// Anzahl and the three checks below read state under Sperre. Intervall returns null when the
    /// dispatcher has no entry.
    /// </summary>
    internal static int Anzahl
    {
        get
        {
            lock (Sperre)
            {
                return Eintraege.Count;
            }
        }
    }

    internal static bool HatEintrag(Dispatcher dispatcher)
    {
        lock (Sperre)
        {
            foreach (var eintrag in Eintraege)
            {
                if (ReferenceEquals(eintrag.Dispatcher, dispatcher))
                    return true;
            }
            return false;
        }
    }

    internal static bool TimerLaeuft(Dispatcher dispatcher)
    {
        lock (Sperre)
        {
            foreach (var eintrag in Eintraege)
            {
                if (ReferenceEquals(eintrag.Dispatcher, dispatcher) && eintrag.Timer.IsEnabled)
                    return true;
            }
            return false;
        }
    }

    internal static TimeSpan? Intervall(Dispatcher dispatcher)
    {
        lock (Sperre)
        {
            foreach (var eintrag in Eintraege)
            {
                if (ReferenceEquals(eintrag.Dispatcher, dispatcher))
                    return eintrag.Timer.Interval;
            }
            return null;
        }
    }

    /// <summary>
    /// Waits until one second past the next local midnight, clamped to between 1 second and 25
    /// hours. At 22:00 on an ordinary day the wait is 2 hours and 1 second. Any error yields one
    /// hour.
    /// </summary>
    internal static TimeSpan BisNaechsteMitternacht()
    {
        try
        {
            var zeit = Kalenderdienst.Zeit;
            var jetzt = zeit.GetLocalNow();
            var zone = zeit.LocalTimeZone;
            // Unspecified kind makes ConvertTimeToUtc read the value as a time in zone.
            var mitternacht = DateTime.SpecifyKind(jetzt.Date.AddDays(1), DateTimeKind.Unspecified);
            // When midnight falls in a skipped hour, the target moves one hour later, to 01:00 if
            // clocks jump from 00:00 to 01:00.
            if (zone.IsInvalidTime(mitternacht))
                mitternacht = mitternacht.AddHours(1);

            var dauer = TimeZoneInfo.ConvertTimeToUtc(mitternacht, zone) - jetzt.UtcDateTime + TimeSpan.FromSeconds(1);
            if (dauer < TimeSpan.FromSeconds(1))
                return TimeSpan.FromSeconds(1);
            if (dauer > TimeSpan.FromHours(25))
                return TimeSpan.FromHours(25);
            return dauer;
        }
        catch (Exception)
        {
            return TimeSpan.FromHours(1);
        }
    }

    /// <summary>
    /// State for one dispatcher: its timer, a cached delegate for the recheck and its weakly held
    /// calendars.
    /// </summary>
    private sealed class Eintrag
    {
        public readonly Dispatcher Dispatcher;
        public readonly DispatcherTimer Timer;
        public readonly Action NeuPlanen;
        public readonly List<WeakReference<Calendar>> Kalender = new();

        public Eintrag(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
            Timer = new DispatcherTimer(dispatcher, DispatcherPrioritaet.Hintergrund);
            Timer.Tick += Tick;
            // Caching the delegate lets ZeitGeaendert post the same Action each time.
            NeuPlanen = PruefeUndPlane;
        }

        private void Tick(object? sender, EventArgs e) => PruefeUndPlane();

        private void PruefeUndPlane()
        {
            bool lebend = false;
            // Each index is read under its own short lock. The list may shrink in between, so
            // indexes past the end are skipped.
            for (int i = Zaehle() - 1; i >= 0; i--)
            {
                Calendar? kalender;
                lock (Kalender)
                {
                    if (i >= Kalender.Count)
                        continue;
                    if (!Kalender[i].TryGetTarget(out kalender))
                        Kalender.RemoveAt(i);
                }

                if (kalender != null)
                {
                    lebend = true;
                    try
                    {
                        // Runs outside the list lock, so calendar code cannot block registration.
                        // Errors pass through the same MeldeAusnahme filter.
                        kalender.PruefeHeute();
                    }
                    catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
                    {
                    }
                }
            }

            // RaeumeAuf checks again because Melde may have added a calendar after the loop. The
            // entry is removed only when none is left.
            if (!lebend && !RaeumeAuf())
            {
                Timer.Stop();
                lock (Sperre)
                {
                    Eintraege.Remove(this);
                }
                return;
            }

            Plane();
        }

        private int Zaehle()
        {
            lock (Kalender)
            {
                return Kalender.Count;
            }
        }

        public bool RaeumeAuf()
        {
            lock (Kalender)
            {
                for (int i = Kalender.Count - 1; i >= 0; i--)
                {
                    if (!Kalender[i].TryGetTarget(out _))
                        Kalender.RemoveAt(i);
                }
                // Returns true while any calendar is still alive.
                return Kalender.Count > 0;
            }
        }

        public void Plane()
        {
            // The interval is recomputed on every call, so each wake-up targets the coming
            // midnight.
            Timer.Interval = BisNaechsteMitternacht();
            Timer.Start();
        }
    }
}

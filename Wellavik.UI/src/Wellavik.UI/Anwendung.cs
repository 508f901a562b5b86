using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.UI;

/// <summary>Die geöffneten Adressen, mit denen eine bereits laufende Anwendung angesprochen wird.</summary>
public sealed class AdressenEventArgs : EventArgs
{
    /// <summary>Die Adressen in der Reihenfolge, in der sie gemeldet wurden – mindestens eine.</summary>
    public AdressenEventArgs(IReadOnlyList<string> adressen) => Adressen = adressen;

    /// <summary>Die Adressen in der Reihenfolge, in der sie gemeldet wurden – mindestens eine.</summary>
    public IReadOnlyList<string> Adressen { get; }
}

/// <summary>Das laufende Programm – die Einstiegsstelle für alles, das alle Fenster betrifft.</summary>
/// <remarks>
/// <para>
/// <see cref="FlowDirection"/> ist die Schreibrichtung der Anwendung – unabhängig von der Sprache der Fenster. Auf
/// Wunsch folgt sie der Sprache der Umgebung; bei der Sprache Arabisch, Hebräisch oder einer anderen mit
/// Schreibung von rechts nach links wird sie eingesetzt, wenn niemand eine feste Schreibrichtung genannt hat.
/// </para>
/// </remarks>
public static class Anwendung
{
    // ===== Offene Adressen ==================================================
    private static readonly Lock EinzelSperre = new();

    /// <summary>Die Grenze der je Aufruf gemeldeten Adressen.</summary>
    public const int MaxAdressen = 64;

    /// <summary>Die Grenze der Zeichenzahl je gemeldeter Adresse.</summary>
    public const int MaxAdresslaenge = 32_768;
    private static Mutex? _einzelMutex;
    private static CancellationTokenSource? _einzelEnde;

    internal static int Empfaenger;
    // Wert 0 meint die Vorgabe der Umgebung; 1 und 2 sind eine bewusst gewählte Richtung.
    private static int _richtung;

    [ThreadStatic]
    internal static int Meldungen;

    /// <summary>Wird ausgelöst, wenn ein anderer Aufruf dieses Programms seine Adressen übergibt.</summary>
    public static event EventHandler<AdressenEventArgs>? AdresseGeoeffnet;

    /// <summary>Meldet die Adressen über <see cref="AdresseGeoeffnet"/> – leere und zu lange fallen weg, höchstens <see cref="MaxAdressen"/> werden gemeldet.</summary>
    public static void MeldeAdressen(IEnumerable<string> adressen)
    {
        ArgumentNullException.ThrowIfNull(adressen);
        List<string> erlaubt = new();
        foreach (string adresse in adressen)
        {
            // The limit counts only accepted entries, so empty or overlong ones do not use it up:
            // of 70 entries with 10 empty, the first 64 non-empty ones are kept.
            if (erlaubt.Count >= MaxAdressen)
                break;
            if (!string.IsNullOrEmpty(adresse) && adresse.Length <= MaxAdresslaenge)
                erlaubt.Add(adresse);
        }
        if (erlaubt.Count == 0)
            return;
        try
        {
            // A handler exception is caught only if MeldeAusnahme returns true; otherwise the
            // filter fails and the exception propagates.
            AdresseGeoeffnet?.Invoke(null, new AdressenEventArgs(erlaubt));
        }
        catch (Exception ausnahme) when (MeldeAusnahme(ausnahme)) { }
    }

    /// <summary>Läuft das Programm schon, gehen die Adressen an das <em>bereits laufende</em> Programm; der Rückgabewert meldet, ob dieser Aufruf weiterlaufen soll.</summary>
    /// <remarks>
    /// Ein zweiter Aufruf, der ein Fenster anmelden oder öffnen soll, bekäme sonst ein eigenes Fenster und damit ein
    /// zweites Programmbild. Adressen übergibt der zweite Aufruf an das Programm, das schon läuft.
    /// </remarks>
    public static bool Einzelinstanz(string kennung, IReadOnlyList<string> argumente)
    {
        ArgumentNullException.ThrowIfNull(argumente);
        // Die Kennung geht in den Namen der Pipe und des Mutex ein.
        if (string.IsNullOrEmpty(kennung) || kennung.Length > MaxAdressen
            || !kennung.All(z => char.IsAsciiLetterOrDigit(z) || z is '-' or '.' or '_'))
            throw new ArgumentException("Die Kennung braucht 1 bis 64 Zeichen aus Buchstaben, Ziffern, Punkt, Bindestrich und Unterstrich.", nameof(kennung));

        if (OperatingSystem.IsBrowser() || OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            return true; // Im Browser gibt es nur einen Ablauf und auf einem Gerät nur ein Programmbild; Adressen tragen dort das Betriebssystem.

        using var _ = EinzelSperre.EnterScope();
        // If this process already owns the mutex, it keeps running and nothing is sent.
        return _einzelMutex is not null || Bewirb(Pipename(kennung), argumente);
    }

    internal static bool Bewirb(string name, IReadOnlyList<string> argumente)
    {
        SynchronizationContext? kontext;
        CancellationTokenSource ende;
        using (EinzelSperre.EnterScope())
        {
            // The mutex name reuses the pipe name, so it carries the same key and user hash; the
            // first process to take it becomes the receiver.
            Mutex mutex = new(false, "Wellavik.UI.Einzelinstanz." + name);
            bool besitz;
            try
            {
                // A timeout of 0 means no waiting: a held mutex answers false at once and this
                // call becomes the sender.
                besitz = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // Ein abgestürzter Besitzer hinterlässt den Mutex – der Erwerb gilt trotzdem.
                besitz = true;
            }

            if (besitz)
            {
                _einzelMutex = mutex;
                Empfaenger++;
                ende = _einzelEnde = new CancellationTokenSource();
                // The context is taken on the calling thread so that received addresses are posted
                // back to it; with none, they are reported on the receiving pool thread.
                kontext = SynchronizationContext.Current;
                _ = Task.Run(() => Empfange(name, kontext, ende.Token));
                return true;
            }

            // Only the owner keeps its mutex; a sender drops it and leaves the lock before
            // sending, so the retries do not hold the lock.
            mutex.Dispose();
        }
        // The return value is false even when every send attempt failed.
        Sende(name, argumente);
        return false;
    }

    internal static void BeendeEinzelinstanz()
    {
        using var _ = EinzelSperre.EnterScope();
        _einzelEnde?.Cancel();
        _einzelEnde = null;
        Mutex? m = _einzelMutex;
        if (m is not null)
        {
            m.ReleaseMutex();
            m.Dispose();
        }
        _einzelMutex = null;
    }

    /// <summary>Der Name der Pipe für diese Kennung und diesen Benutzer.</summary>
    internal static string Pipename(string kennung)
    {
        // Der Hash des Benutzernamens trennt die Pipes verschiedener Benutzer.
        byte[] name = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName));
        // Four hash bytes give eight hex digits, for example "kui-" + kennung + "-" + 8 hex
        // characters.
        return "kui-" + kennung + '-' + Convert.ToHexString(name, 0, 4);
    }

    private static void Sende(string name, IReadOnlyList<string> argumente)
    {
        // If every connect times out, the wait adds up to 20 × (250 ms + 50 ms) = 6 s before
        // giving up.
        for (int versuch = 0; versuch < 20; versuch++)
        {
            try
            {
                using NamedPipeClientStream client = new(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                client.Connect(250);
                using BinaryWriter wr = new(client, Encoding.UTF8);
                List<string> gesendet = argumente.Take(MaxAdressen).Where(static a => a is not null && a.Length <= MaxAdresslaenge).ToList();
                // The count goes first as an Int32, then each string with its byte length as a
                // 7-bit prefix; Lies reads this same layout.
                wr.Write(gesendet.Count);
                foreach (string argument in gesendet)
                    wr.Write(argument);
                return;
            }
            catch (Exception ausnahme) when (ausnahme is TimeoutException or IOException)
            {
                Thread.Sleep(50); // Die Besitzerinstanz startet noch – sie richtet gerade den Empfang ein.
            }
        }
    }

    private static async Task Empfange(string name, SynchronizationContext? kontext, CancellationToken ende)
    {
        while (!ende.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream kanal = new(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                                                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await kanal.WaitForConnectionAsync(ende).ConfigureAwait(false);
                List<string> angekommen = Lies(kanal);
                if (angekommen.Count == 0)
                    continue;
                if (kontext is null)
                    MeldeAdressen(angekommen);
                else kontext.Post(static z => MeldeAdressen((List<string>)z!), angekommen);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
            {
                // Ein anderer Aufruf hat die Verbindung nicht vollständig geliefert – der Besitz gilt weiter, ein nächster Aufruf meldet sich.
            }
        }
    }

    internal static List<string> Lies(Stream kanal)
    {
        List<string> ergebnis = new();
        using BinaryReader rd = new(kanal, Encoding.UTF8, leaveOpen: true);
        int anzahl = rd.ReadInt32();
        // A negative count skips the loop, and never more than MaxAdressen entries are read.
        for (int i = 0; i < anzahl && i < MaxAdressen; i++)
        {
            int laenge = rd.Read7BitEncodedInt();
            // Mehr als drei UTF-8-Bytes je Zeichen ergeben keine zulässige Adresse.
            if (laenge < 0 || laenge > 3 * MaxAdresslaenge)
                break;
            string adresse = Encoding.UTF8.GetString(rd.ReadBytes(laenge));
            if (adresse.Length <= MaxAdresslaenge)
                ergebnis.Add(adresse);
        }
        return ergebnis;
    }

    /// <summary>Die Stelle, die Verweise öffnet.</summary>
    public static Func<Uri, bool>? VerweisOeffner { get; set; }

    /// <summary>Die Schreibrichtung der Anwendung – Vorgabe ist <see cref="Anwendungsrichtung.Systemstandard"/>.</summary>
    public static Anwendungsrichtung FlowDirection
    {
        // Volatile keeps the value visible to threads other than the one that set it.
        get => (Anwendungsrichtung)Volatile.Read(in _richtung);
        set
        {
            // 0 is the environment default, 1 and 2 a fixed direction.
            if ((byte)value > 2)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekannte Richtung.");
            Volatile.Write(ref _richtung, (byte)value);
            // Windows are told only after the new value is stored, so they read it.
            Fensterwurzel.RichtungDerAnwendungGeaendert();
        }
    }

    /// <summary>Die tatsächlich wirksame Richtung – ohne feste Wahl die der Sprache der Oberfläche.</summary>
    public static FlowDirection WirksameFlowDirection => FlowDirection switch
    {
        Anwendungsrichtung.LeftToRight => Wellavik.UI.FlowDirection.LeftToRight,
        Anwendungsrichtung.RightToLeft => Wellavik.UI.FlowDirection.RightToLeft,
        _ => RichtungDerSprache(CultureInfo.CurrentUICulture.Name),
    };

    /// <summary>Die Sprachen, die unabhängig vom Schriftteil von rechts nach links geschrieben werden.</summary>
    private static readonly string[] RtlSprachen = ["ar", "arc", "ckb", "dv", "fa", "glk", "he", "iw", "khw", "ks", "lrc", "mzn", "nqo", "ps", "sd", "syr", "ug", "ur", "yi"];

    /// <summary>Die Schriften, die von rechts nach links geschrieben werden.</summary>
    private static readonly string[] RtlSchriften = ["arab", "hebr", "thaa", "syrc", "nkoo", "adlm", "rohg", "mand", "samr"];

    /// <summary>Die Schreibrichtung einer Sprache, eines Bezeichners nach BCP&#160;47.</summary>
    /// <remarks>
    /// Eine nicht benannte, unbekannte oder formal fehlerhafte Sprache bleibt von links nach rechts. Ein Schriftteil
    /// aus vier Zeichen entscheidet vor dem Sprachteil.
    /// </remarks>
    public static FlowDirection RichtungDerSprache(string sprache)
    {
        if (string.IsNullOrEmpty(sprache) || sprache.Length > 85)
            return Wellavik.UI.FlowDirection.LeftToRight;
        string[] teile = sprache.Split('-', '_');
        // The first part is the language; any later four-character part replaces that result, and
        // the last such part wins. "az-Arab" gives right to left, "ur-Latn" left to right.
        bool schreibrichtung = Array.Exists(RtlSprachen, s => s.Equals(teile[0], StringComparison.OrdinalIgnoreCase));
        for (int i = 1; i < teile.Length; i++)
        {
            if (teile[i].Length == 4)
                schreibrichtung = Array.Exists(RtlSchriften, s => s.Equals(teile[i], StringComparison.OrdinalIgnoreCase));
        }
        return schreibrichtung ? Wellavik.UI.FlowDirection.RightToLeft : Wellavik.UI.FlowDirection.LeftToRight;
    }

    /// <summary>Wird ausgelöst, wenn eine unbehandelte Ausnahme gemeldet wird.</summary>
    public static event EventHandler<UnbehandelteAusnahmeEventArgs>? UnhandledException;

    /// <summary>Gibt eine unbehandelte Ausnahme an <see cref="UnhandledException"/> weiter.</summary>
    /// <returns><see langword="true"/>, wenn ein Abonnent die Ausnahme behandelt hat.</returns>
    internal static bool Melde(Exception ausnahme)
    {
        // The per-thread count rises even when no one is subscribed.
        Meldungen++;
        EventHandler<UnbehandelteAusnahmeEventArgs>? handler = UnhandledException;
        if (handler is null)
            return false;
        UnbehandelteAusnahmeEventArgs args = new(ausnahme);
        // The handler runs on the reporting thread; an exception it throws reaches the caller of
        // Melde.
        handler(null, args);
        return args.Handled;
    }

    /// <summary>Meldet eine abgefangene unbehandelte Ausnahme.</summary>
    /// <returns><see langword="true"/>, wenn die Ausnahme behandelt wurde.</returns>
    public static bool MeldeAusnahme(Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(ausnahme);
        Reaktiv.SignalArgs.Betrete();
        try
        {
            return Reaktiv.SignalArgs.MeldeEinmal(ausnahme);
        }
        finally
        {
            // Verlasse in finally pairs each Betrete even if MeldeEinmal throws.
            Reaktiv.SignalArgs.Verlasse();
        }
    }
}

/// <summary>Die von <see cref="Anwendung.UnhandledException"/> gemeldete unbehandelte Ausnahme.</summary>
public sealed class UnbehandelteAusnahmeEventArgs : EventArgs
{
    /// <summary>Legt die gemeldete Ausnahme fest.</summary>
    public UnbehandelteAusnahmeEventArgs(Exception ausnahme) => Ausnahme = ausnahme;

    /// <summary>Die unbehandelte Ausnahme.</summary>
    public Exception Ausnahme { get; }

    /// <summary>Vom Abonnenten zu setzen, wenn er die Ausnahme behandelt hat.</summary>
    public bool Handled { get; set; }
}

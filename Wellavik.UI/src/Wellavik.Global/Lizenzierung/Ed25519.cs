using System.Security.Cryptography;
using Wellavik.Global.Licensing;

using Krypto = Wellavik.Global.Krypto.Ed25519;

namespace Wellavik.UI.Lizenzierung;

/// <summary>Ed25519-Signaturen über der Krypto-Bibliothek.</summary>
internal static class Ed25519
{
    /// <summary>Länge einer Signatur in Byte.</summary>
    public const int GroesseSignatur = 64;

    /// <summary>Erzeugt einen neuen geheimen Schlüssel.</summary>
    public static byte[] NeuerGeheimerSchluessel() => RandomNumberGenerator.GetBytes(32);

    public static byte[] OeffentlicherSchluessel(ReadOnlySpan<byte> geheim)
    {
        var rohr = new byte[32];
        Krypto.OeffentlicherSchluessel(geheim, rohr);
        return rohr;
    }

    public static byte[] Signiere(ReadOnlySpan<byte> geheim, ReadOnlySpan<byte> nachricht)
    {
        var rohr = new byte[64];
        Krypto.Signiere(geheim, nachricht, rohr);
        return rohr;
    }

    public static bool Pruefe(ReadOnlySpan<byte> oeffentlich, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> signatur) =>
        Krypto.Pruefe(oeffentlich, nachricht, signatur);
}

/// <summary>Das, was <see cref="WellavikLizenz.Pruefe"/> bei <see cref="Lizenzverhalten.Ausnahme"/> wirft.</summary>
public sealed class LizenzException : InvalidOperationException
{
    /// <summary>Das Merkmal, dessen Lizenz fehlt.</summary>
    public string Merkmal { get; }

    /// <summary>Die Ausnahme für das Merkmal, dessen Lizenz fehlt.</summary>
    public LizenzException(string merkmal) : base($"Das Merkmal „{merkmal}“ ist nicht lizenziert.") => Merkmal = merkmal;
}

/// <summary>Die Lizenzen der Oberflächenbibliothek: Ausgabe, geführte Lizenzen und die Prüfung einzelner Merkmale.</summary>
public static class WellavikLizenz
{
    public const int Hauptversion = 0;

    /// <summary>Der öffentliche Schlüssel des Ausstellers (64 Hex-Zeichen).</summary>
    private static byte[] Aussteller => Convert.FromHexString(Ausstellerschluessel.Hex);

    /// <summary>Die gebaute Ausgabe.</summary>
    private const WellavikAusgabe Gebaut = WellavikAusgabe.Frei;

    /// <summary>Sperrt das Ändern der Lizenzen und der gemeldeten Merkmale.</summary>
    private static readonly object Sperre = new();

    /// <summary>Der Zustand des Prozesses.</summary>
    private static readonly Zustand Global = new(Gebaut, Aussteller, Lizenzkatalog.FuerAlleFrei);

    /// <summary>Der Zustand des laufenden Threads im Test.</summary>
    [ThreadStatic] private static Zustand? t_test;

    /// <summary>Das Verhalten ohne Testzustand.</summary>
    private static Lizenzverhalten s_verhalten = Lizenzverhalten.Hinweis;

    /// <summary>Das Verhalten des laufenden Threads im Test.</summary>
    [ThreadStatic] private static Lizenzverhalten t_verhalten;

    static WellavikLizenz()
    {
        Licenses.Register(UiLicenseCatalog.Product);
        Licenses.RegisterTokenSource(() => [.. Lizenzen.Select(UiLicenseCatalog.AlsToken)]);
    }

    private static Zustand Aktuell => t_test ?? Global;

    /// <summary>Die Ausgabe des aktuellen Zustands.</summary>
    public static WellavikAusgabe Ausgabe => Aktuell.Ausgabe;

    /// <summary>Was passiert, wenn eine geprüfte Lizenz fehlt; im Test gilt das Verhalten des laufenden Threads.</summary>
    public static Lizenzverhalten Verhalten
    {
        get => t_test is null ? s_verhalten : t_verhalten;
        set
        {
            if (t_test is null) s_verhalten = value;
            else t_verhalten = value;
        }
    }
    /// <summary>Wird bei einer fehlenden Lizenz mit dem Merkmal gemeldet.</summary>
    public static event Action<string>? Fehlt;

    /// <summary>Die geführten Lizenzen.</summary>
    public static IReadOnlyList<Lizenz> Lizenzen => Aktuell.Lizenzen;

    /// <summary>Liest einen Lizenzschlüssel und führt die Lizenz, wenn er gültig ist.</summary>
    public static Lizenzpruefung Registriere(string schluessel)
    {
        Zustand aktueller = Aktuell; Lizenzpruefung ergebnis = Lizenzschluessel.Lies(schluessel, aktueller.Oeffentlich, DateOnly.FromDateTime(DateTime.UtcNow), Hauptversion, out Lizenz? lizenz);
        if (lizenz is null) return ergebnis;
        lock (Sperre)
        {
            aktueller.Lizenzen = [.. aktueller.Lizenzen, lizenz];
        }
        return ergebnis;
    }

    /// <summary>Ob die Lizenz das Merkmal deckt.</summary>
    public static bool IstFrei(string merkmal)
    {
        ArgumentNullException.ThrowIfNull(merkmal);
        Zustand aktueller = Aktuell;
        if (aktueller.Ausgabe == WellavikAusgabe.Frei || Merkmal.Deckt("Grundlagen", merkmal)) return true;
        foreach (string frei in aktueller.FuerAlle) if (Merkmal.Deckt(frei, merkmal)) return true;
        foreach (Lizenz lizenz in aktueller.Lizenzen)
            foreach (string innen in lizenz.Merkmale)
                if (Merkmal.Deckt(innen, merkmal)) return true;
        return false;
    }

    /// <summary>Prüft, ob das Merkmal freigeschaltet ist; sonst wird es einmal gemeldet und je nach <see cref="Verhalten"/> eine Ausnahme geworfen.</summary>
    public static bool Pruefe(string merkmal)
    {
        if (IstFrei(merkmal) && Licenses.Allows("ui:" + merkmal)) return true;
        bool neu;
        lock (Sperre) neu = Aktuell.Gemeldet.Add(merkmal);
        if (neu) Fehlt?.Invoke(merkmal);
        if (Verhalten == Lizenzverhalten.Ausnahme) throw new LizenzException(merkmal);
        return false;
    }

    /// <summary>Ob der aktuelle Zustand die freie Ausgabe ist.</summary>
    internal static bool AllesFrei => Aktuell.Ausgabe == WellavikAusgabe.Frei;

    /// <summary>Setzt den Zustand des laufenden Threads.</summary>
    internal static void Setze(WellavikAusgabe ausgabe, byte[] oeffentlich, IReadOnlyList<string>? fuerAlle = null)
    {
        t_test = new Zustand(ausgabe, oeffentlich, fuerAlle ?? []);
        t_verhalten = Lizenzverhalten.Hinweis;
    }

    /// <summary>Fällt im Test auf den Zustand des Prozesses zurück.</summary>
    internal static void Zuruecksetzen() { t_test = null; t_verhalten = Lizenzverhalten.Hinweis; }

    /// <summary>Ein Zustand: die Ausgabe, der Ausstellerschlüssel und die ihr geführten Lizenzen.</summary>
    private sealed class Zustand(WellavikAusgabe ausgabe, byte[] oeffentlich, IReadOnlyList<string> fuerAlle)
    {
        public WellavikAusgabe Ausgabe { get; } = ausgabe;
        public byte[] Oeffentlich { get; } = oeffentlich;
        /// <summary>Die der Ausgabe mitgelieferten Merkmale.</summary>
        public IReadOnlyList<string> FuerAlle { get; } = fuerAlle;
        public List<Lizenz> Lizenzen { get; set; } = [];
        public HashSet<string> Gemeldet { get; } = [];
    }
}

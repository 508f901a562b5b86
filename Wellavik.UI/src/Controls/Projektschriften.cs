using System.Reflection;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Im Programm eingebettete Schriften. Jede Schrift liegt als Ressource namens
/// <c>WellavikUI.Schrift/&lt;Dateiname&gt;</c> in einer Assembly.
/// <para>
/// Gemeldete Assemblies werden in die verbundene <see cref="Schriftbibliothek"/> geladen;
/// ist noch keine verbunden, geschieht das beim Verbinden.
/// </para>
/// </summary>
public static class Projektschriften
{
    /// <summary>Namensvorsatz der Ressourcen, die Projektschriften enthalten.</summary>
    public const string Praefix = "WellavikUI.Schrift/";

    /// <summary>Oberste Zahl der Schriften, die je übernommen werden; weitere bleiben ungemeldet.</summary>
    public const int MaxSchriften = 256;

    /// <summary>Oberste Größe, die eine eingebettete Schrift haben darf.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Sperre guards Gemeldet and _ziel; loading always runs outside it.
    /// </summary>
    private static readonly Lock Sperre = new();
    private static readonly List<Assembly> Gemeldet = [];
    private static Schriftbibliothek? _ziel;

    /// <summary>
    /// Meldet die Projektschriften einer Assembly an; ist bereits eine Bibliothek verbunden,
    /// werden sie sofort geladen.
    /// </summary>
    public static void Melde(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        Schriftbibliothek? ziel;
        lock (Sperre)
        {
            // An assembly is registered only once, compared by reference.
            foreach (var bekannt in Gemeldet) if (ReferenceEquals(bekannt, assembly)) return;
            Gemeldet.Add(assembly);
            ziel = _ziel;
        }
        // Loading runs outside the lock. If Verbinde runs at the same time, either its copy holds
        // this assembly or this call sees the library, so each assembly is loaded once per
        // connection.
        if (ziel is not null) LadeIn(assembly, ziel);
    }

    /// <summary>
    /// Lädt die Projektschriften einer Assembly in eine Schriftbibliothek.
    /// Liefert die Zahl der aufgenommenen Schriften.
    /// </summary>
    public static int LadeIn(Assembly assembly, Schriftbibliothek bibliothek)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(bibliothek);

        string[] namen;
        try { namen = assembly.GetManifestResourceNames(); }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException)
        {
            bibliothek.Melde(assembly.FullName ?? "?", $"Die Ressourcen der Assembly sind nicht lesbar: {ex.Message}");
            return 0;
        }
        // Nach dem Namen gereiht: derselbe Bestand wird immer in derselben Reihenfolge geladen.
        Array.Sort(namen, StringComparer.Ordinal);

        var geladen = 0;
        var gezaehlt = 0;
        foreach (var name in namen)
        {
            if (!name.StartsWith(Praefix, StringComparison.Ordinal)) continue;
            // Only names with the prefix are counted; the first one past MaxSchriften is reported
            // once and ends the loop.
            if (++gezaehlt > MaxSchriften)
            {
                bibliothek.Melde(assembly.FullName ?? "?", $"Mehr als {MaxSchriften} Schriften im Projekt; die weiteren werden übergangen.");
                break;
            }
            var daten = Lies(assembly, name, bibliothek);
            // Only fonts for which the library returns a result above 0 are counted.
            if (daten is not null && bibliothek.Hinzufuegen(daten, name, SchriftHerkunft.Projekt) > 0) geladen++;
        }
        return geladen;
    }

    /// <summary>Verbindet die Projektschriften mit einer Bibliothek und lädt die bereits gemeldeten.</summary>
    internal static void Verbinde(Schriftbibliothek bibliothek)
    {
        Assembly[] vorhandene;
        lock (Sperre)
        {
            _ziel = bibliothek;
            // A copy, so loading runs without holding the lock.
            vorhandene = [.. Gemeldet];
        }
        foreach (var assembly in vorhandene) LadeIn(assembly, bibliothek);
    }

    private static byte[]? Lies(Assembly assembly, string name, Schriftbibliothek bibliothek)
    {
        try
        {
            using var strom = assembly.GetManifestResourceStream(name);
            if (strom is null) return null;
            // Vorher prüfen, wo die Länge bekannt ist: so wird kein übergrosser Puffer gefüllt.
            if (strom.CanSeek && strom.Length > MaxBytes)
            {
                bibliothek.Melde(name, $"Grösser als {MaxBytes / (1024 * 1024)} MB; übergangen.");
                return null;
            }
            using var ablage = new MemoryStream();
            var puffer = new byte[81_920];
            int n;
            while ((n = strom.Read(puffer, 0, puffer.Length)) > 0)
            {
                // Checked before writing, so the buffer never grows past MaxBytes; a font of
                // exactly 64 MB is kept.
                if (ablage.Length + n > MaxBytes)
                {
                    bibliothek.Melde(name, $"Grösser als {MaxBytes / (1024 * 1024)} MB; übergangen.");
                    return null;
                }
                ablage.Write(puffer, 0, n);
            }
            return ablage.ToArray();
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or UnauthorizedAccessException)
        { bibliothek.Melde(name, $"Nicht lesbar: {ex.Message}"); return null; }
    }
}

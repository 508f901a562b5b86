using System.Collections.Concurrent;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Bestimmt die voreingestellte Designsprache nach Vorgabe, Plattform und Desktop und erzeugt die Themes der Designsprachen.
/// macOS ergibt MacOS; iOS und tvOS IOS; Android Material; Linux und FreeBSD unter KDE, LXQt oder Plasma Breeze,
/// sonst Adwaita; alle übrigen Fluent. Eine gültige Vorgabe geht allem vor; hoher Kontrast ist als Vorgabe nicht zulässig.
/// </summary>
public static class ThemeAuswahl
{
    /// <summary>
    /// Die Designsprache der laufenden Umgebung.
    /// </summary>
    public static Designsprache Erkenne() => Erkenne(PlattformMerkmale.Aktuell);

    /// <summary>
    /// Die Designsprache zu den angegebenen Merkmalen.
    /// </summary>
    public static Designsprache Erkenne(PlattformMerkmale merkmale)
    {
        // A valid Vorgabe wins over platform and desktop alike.
        if (Vorgabe(merkmale.Vorgabe) is { } designsprache)
            return designsprache;
        return merkmale.Plattform switch
        {
            Plattform.MacOS => Designsprache.MacOS,
            Plattform.IOS => Designsprache.IOS,
            Plattform.Android => Designsprache.Material,
            Plattform.Linux or Plattform.FreeBSD => IstKde(merkmale.Desktop) ? Designsprache.Breeze : Designsprache.Adwaita,
            _ => Designsprache.Fluent
        };
    }

    /// <summary>
    /// Die Designsprache, die der Text ohne Rücksicht auf Groß- und Kleinschreibung benennt; nur ASCII-Buchstaben sind zulässig.
    /// </summary>
    private static Designsprache? Vorgabe(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The text is cut to MaxLaenge first and then trimmed. Any character that is not an ASCII
        // letter rejects the whole value: "macos" gives MacOS, while "Mac OS" or "ios2" gives null
        // and platform detection applies.
        var wert = Begrenzt(text).Trim();
        foreach (char zeichen in wert)
            if (!char.IsAsciiLetter(zeichen))
                return null;
        // HoherKontrast is skipped, so naming it yields null rather than forcing high contrast.
        foreach (var name in Namen)
            if (name != Designsprache.HoherKontrast
                && wert.Equals(name.ToString(), StringComparison.OrdinalIgnoreCase))
                return name;
        return null;
    }

    /// <summary>
    /// Ob einer der durch Doppelpunkt getrennten Desktopnamen KDE, LXQt oder Plasma ist.
    /// </summary>
    private static bool IstKde(string? desktop)
    {
        if (string.IsNullOrEmpty(desktop))
            return false;
        // Only the first MaxLaenge characters are split, so names beyond that limit are ignored.
        // "ubuntu:GNOME" gives false; "KDE" and "plasmawayland" give true.
        foreach (var segment in Begrenzt(desktop).Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (segment.Equals("KDE", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("LXQt", StringComparison.OrdinalIgnoreCase)
                || segment.StartsWith("plasma", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Längste ausgewertete Zeichenzahl eines Umgebungswertes.
    /// </summary>
    private const int MaxLaenge = 256;

    /// <summary>
    /// Die ersten <see cref="MaxLaenge"/> Zeichen des Textes.
    /// </summary>
    private static string Begrenzt(string text)
        => text.Length <= MaxLaenge ? text : text[..MaxLaenge];

    /// <summary>
    /// Erzeugt das Theme der angegebenen Designsprache. Hoher Kontrast, oder Kontrast mit gegebenen Kontrastfarben
    /// oder unter Fluent, ergibt ein Theme aus HoherKontrast; ohne Kontrastfarben gilt die Palette zur Spielart.
    /// </summary>
    public static Theme Erzeuge(Designsprache sprache, bool dunkel, Color? akzent = null, string? schrift = null,
        bool kontrast = false, Systemfarben? kontrastfarben = null)
    {
        // This relies on enum order. Contrast without a palette goes to HoherKontrast only for
        // languages ordered at or below Fluent, so reordering Designsprache changes which
        // languages get their own contrast variant.
        if (sprache == Designsprache.HoherKontrast || kontrast && (kontrastfarben is not null || sprache <= Designsprache.Fluent))
            return HoherKontrast.Erzeuge(kontrastfarben ?? (dunkel ? Systemfarben.SchwarzerKontrast : Systemfarben.WeisserKontrast), schrift);
        // Fluent and any unlisted value take the default branch, which receives no kontrast flag.
        return sprache switch
        {
            Designsprache.Adwaita => Adwaita.Erzeuge(dunkel, akzent, schrift, kontrast),
            Designsprache.Breeze => Breeze.Erzeuge(dunkel, akzent, schrift, kontrast),
            Designsprache.MacOS => MacOS.Erzeuge(dunkel, akzent, schrift, kontrast),
            Designsprache.Material => Material.Erzeuge(dunkel, akzent, schrift, kontrast),
            Designsprache.IOS => IOS.Erzeuge(dunkel, akzent, schrift, kontrast),
            _ => Fluent.Erzeuge(dunkel, akzent, schrift)
        };
    }

    // Die Designsprachen, mit deren Namen eine Vorgabe verglichen wird.
    private static readonly Designsprache[] Namen =
    [
        Designsprache.Fluent, Designsprache.Adwaita, Designsprache.Breeze, Designsprache.MacOS,
        Designsprache.Material, Designsprache.IOS, Designsprache.HoherKontrast
    ];
}

namespace Wellavik.UI.Themes;

/// <summary>
/// Merkmale der laufenden Umgebung, nach denen die voreingestellte Designsprache bestimmt wird.
/// </summary>
/// <param name="Plattform">Betriebssystem.</param>
/// <param name="Desktop">Desktop-Umgebung aus XDG_CURRENT_DESKTOP oder DESKTOP_SESSION.</param>
/// <param name="Vorgabe">Vorgabe aus der Umgebungsvariablen WELLAVIK_UI_THEME.</param>
public readonly record struct PlattformMerkmale(Plattform Plattform, string? Desktop = null, string? Vorgabe = null)
{
    /// <summary>
    /// Die Merkmale der laufenden Umgebung.
    /// </summary>
    public static PlattformMerkmale Aktuell
        => new(OperatingSystem.IsWindows() ? Plattform.Windows
            : OperatingSystem.IsIOS() || OperatingSystem.IsTvOS() ? Plattform.IOS
            : OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? Plattform.MacOS
            : OperatingSystem.IsAndroid() ? Plattform.Android
            : OperatingSystem.IsBrowser() || OperatingSystem.IsWasi() ? Plattform.Browser
            : OperatingSystem.IsFreeBSD() ? Plattform.FreeBSD
            : OperatingSystem.IsLinux() ? Plattform.Linux : Plattform.Unbekannt,
            WaehleDesktop(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"), Environment.GetEnvironmentVariable("DESKTOP_SESSION")),
            Environment.GetEnvironmentVariable("WELLAVIK_UI_THEME"));

    /// <summary>
    /// Der erste nicht leere der beiden Werte, sonst null.
    /// </summary>
    internal static string? WaehleDesktop(string? xdgCurrentDesktop, string? desktopSession)
    {
        // A blank or whitespace-only XDG_CURRENT_DESKTOP counts as unset, so DESKTOP_SESSION is
        // used instead. The chosen value is returned untrimmed, so " KDE:Plasma" keeps its leading
        // space.
        if (!string.IsNullOrWhiteSpace(xdgCurrentDesktop))
            return xdgCurrentDesktop;
        if (!string.IsNullOrWhiteSpace(desktopSession))
            return desktopSession;
        // Both values unset or blank gives null, which IstKde treats as no KDE-like desktop. On
        // Linux and FreeBSD this leads to Adwaita.
        return null;
    }
}

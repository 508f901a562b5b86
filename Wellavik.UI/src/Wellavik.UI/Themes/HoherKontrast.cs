using System.Collections.Concurrent;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Erzeugt die Themes für hohen Kontrast aus einer Palette von Systemfarben.
/// Erzeugte Themes werden je Farben und Schriftfamilie zwischengespeichert.
/// </summary>
public static class HoherKontrast
{
    /// <summary>
    /// Zwischenspeicher der erzeugten Themes je Farben und Schriftfamilie.
    /// </summary>
    private static readonly Zwischenspeicher<(Systemfarben Farben, string Schrift)> Speicher = new();

    /// <summary>
    /// Anzahl der zwischengespeicherten Themes.
    /// </summary>
    internal static int Zwischengespeichert
        => Speicher.Anzahl;

    /// <summary>
    /// Das Theme mit der schwarzen Kontrastpalette.
    /// </summary>
    public static Theme Schwarz
        => Erzeuge(Systemfarben.SchwarzerKontrast);

    /// <summary>
    /// Das Theme mit der weißen Kontrastpalette.
    /// </summary>
    public static Theme Weiss
        => Erzeuge(Systemfarben.WeisserKontrast);

    /// <summary>
    /// Erzeugt das Theme für die angegebenen Farben und Schrift oder liefert es aus dem Zwischenspeicher.
    /// Ohne Schrift gilt die Standardschrift des hohen Kontrasts.
    /// </summary>
    public static Theme Erzeuge(Systemfarben farben, string schrift = null)
    {
        var familie = Themespeicher.Schrift(schrift, Gestalt.Merkmale(Designsprache.HoherKontrast).Schrift);
        return Speicher.Hole((farben, familie), () =>
        {
            var theme = new Theme("Hoher Kontrast " + (farben.IstDunkel ? "schwarz" : "weiss"))
            {
                Sprache = Designsprache.HoherKontrast,
                IstDunkel = farben.IstDunkel,
                IstKontrast = true
            };
            Gestalt.TrageKontrast(theme.Ressourcen, farben);
            Gestalt.TrageMasse(theme.Ressourcen, Designsprache.HoherKontrast);
            Gestalt.TrageText(theme.Ressourcen, familie, Gestalt.Merkmale(Designsprache.HoherKontrast).Genauigkeit);
            FluentVorlagen.Trage(theme);
            Gestalt.TrageFamilien(theme, farben);
            FluentEingabe.Trage(theme);
            theme.Einfrieren();
            return theme;
        });
    }
}

using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Die acht Systemfarben, nach denen ein Theme für hohen Kontrast gezeichnet wird.
/// </summary>
public readonly record struct Systemfarben(Color Fenster, Color FensterText, Color Hervorhebung,
    Color HervorhebungText, Color Schaltflaeche, Color SchaltflaecheText, Color Verweis, Color TextAus)
{
    /// <summary>
    /// Die schwarze Kontrastpalette.
    /// </summary>
    public static Systemfarben SchwarzerKontrast { get; }
        = new(Wellavik.UI.Media.Color.FromRgb(0, 0, 0), Wellavik.UI.Media.Color.FromRgb(255, 255, 255),
            Wellavik.UI.Media.Color.FromRgb(26, 235, 255), Wellavik.UI.Media.Color.FromRgb(0, 0, 0), Wellavik.UI.Media.Color.FromRgb(0, 0, 0),
            Wellavik.UI.Media.Color.FromRgb(255, 255, 255), Wellavik.UI.Media.Color.FromRgb(255, 255, 0), Wellavik.UI.Media.Color.FromRgb(63, 242, 63));

    /// <summary>
    /// Die weiße Kontrastpalette.
    /// </summary>
    public static Systemfarben WeisserKontrast { get; }
        = new(Wellavik.UI.Media.Color.FromRgb(255, 255, 255), Wellavik.UI.Media.Color.FromRgb(0, 0, 0),
            Wellavik.UI.Media.Color.FromRgb(55, 0, 110), Wellavik.UI.Media.Color.FromRgb(255, 255, 255), Wellavik.UI.Media.Color.FromRgb(255, 255, 255),
            Wellavik.UI.Media.Color.FromRgb(0, 0, 0), Wellavik.UI.Media.Color.FromRgb(0, 0, 159), Wellavik.UI.Media.Color.FromRgb(96, 0, 0));

    /// <summary>
    /// Das Hintergrundfeld.
    /// </summary>
    public Color Fenster { get; init; } = Fenster;

    /// <summary>
    /// Der Inhalt des Hintergrundfeldes.
    /// </summary>
    public Color FensterText { get; init; } = FensterText;

    /// <summary>
    /// Hervorhebende Farbe für die Auswahl.
    /// </summary>
    public Color Hervorhebung { get; init; } = Hervorhebung;

    /// <summary>
    /// Inhalt auf der Fläche der Hervorhebung.
    /// </summary>
    public Color HervorhebungText { get; init; } = HervorhebungText;

    /// <summary>
    /// Hintergrundfeld der Bedienelemente.
    /// </summary>
    public Color Schaltflaeche { get; init; } = Schaltflaeche;

    /// <summary>
    /// Der Inhalt des Hintergrundfeldes der Bedienelemente.
    /// </summary>
    public Color SchaltflaecheText { get; init; } = SchaltflaecheText;

    /// <summary>
    /// Schrift einer Verknüpfung.
    /// </summary>
    public Color Verweis { get; init; } = Verweis;

    /// <summary>
    /// Deaktivierte Schrift.
    /// </summary>
    public Color TextAus { get; init; } = TextAus;

    /// <summary>
    /// Ob die Fensterfarbe nach ihrer Luminanz dunkel ist.
    /// </summary>
    public bool IstDunkel => 0.2126 * Fenster.R + 0.7152 * Fenster.G + 0.0722 * Fenster.B < 128;
}

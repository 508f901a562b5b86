using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Linien, die über den Text gezeichnet werden.</summary>
[Flags]
public enum TextDecorations : byte
{
    /// <summary>
    /// Each member is its own bit, so decorations combine. Underline | Strikethrough is 3, and None
    /// (0) draws no line.
    /// </summary>
    None = 0,
    Underline = 1,
    Strikethrough = 2,
    Overline = 4,
}

/// <summary>Kürzung von überlangem Text.</summary>
public enum TextTrimming : byte
{
    None,
    CharacterEllipsis,
}

/// <summary>Zeilenumbruch von Text.</summary>
public enum TextWrapping : byte
{
    NoWrap,
    Wrap,
}

/// <summary>Art einer Textänderung.</summary>
public enum Textaenderungsart : byte
{
    Tippen,
    Ruecktaste,
    Entfernen,
    Ausschneiden,
    Einfuegen,
    Komposition,
    Rueckgaengig,
    Wiederholen,
    Wert,
}

/// <summary>Lage der Teilstriche eines Schiebereglers.</summary>
public enum TickPlacement : byte
{
    None,
    TopLeft,
    BottomRight,
    Both,
}

/// <summary>Platz eines Eintrags in der Werkzeugleiste.</summary>
public enum ToolbarItemOrder : byte
{
    Default,
    Primary,
    Secondary,
}

/// <summary>Art eines Übergangs zwischen zwei Inhalten.</summary>
public enum UebergangsArt : byte
{
    /// <summary>
    /// Keiner is 0, so an unset transition type means no transition.
    /// </summary>
    Keiner,
    Ueberblenden,
    Schieben,
    GeteilteAchse,
}

/// <summary>Richtung eines Übergangs.</summary>
public enum UebergangsRichtung : byte
{
    Links,
    Rechts,
    Oben,
    Unten,
}

/// <summary>Dehnung der Einträge eines gleichförmigen Rasters.</summary>
public enum UniformGridLayoutItemsStretch : byte
{
    None,
    Fill,
    Uniform,
}

/// <summary>Erlaubte Richtungen eines Drehfelds.</summary>
[Flags]
public enum ValidSpinDirections : byte
{
    /// <summary>
    /// Increase | Decrease is 3 and allows both directions. None (0) allows neither.
    /// </summary>
    None = 0,
    Increase = 1,
    Decrease = 2,
}

/// <summary>Zustand eines Fensters.</summary>
public enum WindowState : byte
{
    /// <summary>
    /// Normal is 0 and is the value of an unassigned state.
    /// </summary>
    Normal,
    Minimized,
    Maximized,
    FullScreen,
}

/// <summary>Regel für die Zählung der Kalenderwochen.</summary>
public enum Wochenzaehlung : byte
{
    /// <summary>
    /// Iso is 0, so an unset counting rule falls back to Iso.
    /// </summary>
    Iso,
    ErsterTag,
    ViertageWoche,
    VolleWoche,
}

/// <summary>Art einer Zeilenänderung.</summary>
public enum ZeilenAenderungsArt : byte
{
    Neu,
    Eingefuegt,
    Entfernt,
    Ersetzt,
    Geladen,
}

namespace Wellavik.UI.Themes;

/// <summary>Conventional host form used to choose chrome, density and input behavior.</summary>
public enum Plattform : byte
{
    /// <summary>
    /// Unbekannt is 0, so an unset platform reads as unknown rather than Windows.
    /// </summary>
    Unbekannt,
    Windows,
    MacOS,
    Linux,
    FreeBSD,
    Android,
    IOS,
    Browser,
}

/// <summary>
/// Structural glyph drawn by a visual presenter. <see cref="Keine"/> means no tick or arrow is part
/// of the presentation.
/// </summary>
public enum GlyphenForm : byte
{
    /// <summary>
    /// Keine is 0 and is the glyph of an unset field.
    /// </summary>
    Keine,
    Haken,
    Strich,
    PfeilOben,
    PfeilUnten,
    PfeilLinks,
    PfeilRechts,
}

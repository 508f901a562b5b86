using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Art der normalisierten Eingabe.</summary>
public enum EingabeArt : byte
{
    /// <summary>
    /// Values run from 0 to 15 in declaration order across the grouped lines. For example,
    /// TasteGedrueckt is 6, KompositionBeginn 9 and AblageAbgelegt 15.
    /// </summary>
    ZeigerGedrueckt, ZeigerBewegt, ZeigerLosgelassen, ZeigerRad, ZeigerVerlassen, ZeigerAbgebrochen,
    TasteGedrueckt, TasteLosgelassen, Text,
    KompositionBeginn, KompositionAenderung, KompositionEnde,
    Zurueck,
    AblageDarueber, AblageVerlassen, AblageAbgelegt,
}

/// <summary>Art des Zeigers der Eingabe.</summary>
public enum ZeigerArt : byte
{
    Maus,
    Touch,
    Stift,
}

/// <summary>Vom Zeiger gemeldete Tasten.</summary>
[Flags]
public enum ZeigerTasten : byte
{
    /// <summary>
    /// Links | Rechts is 3, and all five buttons together give 31.
    /// </summary>
    Keine = 0,
    Links = 1,
    Rechts = 2,
    Mitte = 4,
    X1 = 8,
    X2 = 16,
}

/// <summary>Zusatztasten, ohne Unterscheidung zwischen linker und rechter Taste.</summary>
[Flags]
public enum ModifierKeys : byte
{
    /// <summary>
    /// Control | Shift is 6. Left and right keys map to the same bit.
    /// </summary>
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
}

/// <summary>Kompositionsphase.</summary>
public enum KompositionsArt : byte
{
    Beginn,
    Aenderung,
    Ende,
}

/// <summary>Art der Bildschirmtastatur.</summary>
public enum Tastaturart : byte
{
    /// <summary>
    /// Text is 0, not Keine, so an unset value asks for a text keyboard.
    /// </summary>
    Text,
    Keine,
    Ziffern,
    Zahl,
    Dezimalzahl,
    Telefon,
    EMail,
    Url,
    Suche,
}

/// <summary>Aktion der Eingabetaste der Bildschirmtastatur.</summary>
public enum Eingabeaktion : byte
{
    Standard,
    Fertig,
    Weiter,
    Los,
    Suchen,
    Senden,
}

/// <summary>Richtung einer Wischgeste.</summary>
public enum WischRichtung : byte
{
    Links,
    Rechts,
    Oben,
    Unten,
}

/// <summary>Zustand einer Gestik zwischen Erkennung und Beendigung.</summary>
public enum GestureStatus : byte
{
    Started,
    Running,
    Completed,
    Canceled,
}

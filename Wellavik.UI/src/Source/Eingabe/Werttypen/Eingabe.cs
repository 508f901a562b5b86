using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Wirkungen beim Ziehen und Ablegen, kombinierbar.</summary>
[Flags]
public enum DragDropEffects
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
    /// <summary>
    /// All is 7, the union of Copy, Move and Link.
    /// </summary>
    All = Copy | Move | Link,
}

/// <summary>Wirkung eines abgelegten Datenpakets.</summary>
public enum DataPackageOperation : byte
{
    None,
    Copy,
}

/// <summary>Formatnamen für Ziehen und Ablegen.</summary>
public static class DataFormats
{
    /// <summary>
    /// These are const, so their values are compiled into calling assemblies, and changing one
    /// requires rebuilding those assemblies.
    /// </summary>
    public const string Text = "Text";
    public const string FileDrop = "FileDrop";
    public const string Dateien = "Wellavik.Dateien";
    public const string Eintraege = "Wellavik.Eintraege";
    public const string Adressen = "Wellavik.Adressen";
}

/// <summary>Formatnamen der Zwischenablage.</summary>
public static class Ablageformat
{
    /// <summary>
    /// These names are MIME types, unlike the plain names in DataFormats.
    /// </summary>
    public const string Html = "text/html";
    public const string Rtf = "text/rtf";
}

/// <summary>Vertragsstelle des Hosts für das Hinausziehen eines Inhalts.</summary>
public interface IHostZiehen
{
    /// <summary>Gibt an, ob der Host Inhalte aus dem Fenster hinausziehen kann.</summary>
    bool KannZiehenHinaus { get; }

    /// <summary>Zieht den Inhalt hinaus und liefert die ausgeführte Wirkung.</summary>
    Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt);
}

/// <summary>Teilnehmer am gemeinsamen Takt.</summary>
public interface ITaktTeilnehmer
{
    /// <summary>Verarbeitet einen Takt zur angegebenen Zeit.</summary>
    bool Takt(long zeit);
}

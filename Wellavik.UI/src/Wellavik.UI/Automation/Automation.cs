/*
 * Declares the value types of the automation layer. These are a 16-bit flag set of element states,
 * byte-sized enums for expand/collapse, scroll steps and toggle state, and an internal observer
 * that receives change notices for a Visual and text messages with an AutomationLiveSetting level.
 */
namespace Wellavik.UI.Automation;

[System.Flags]
public enum AutomationZustand : ushort
{
    Keiner = 0,
    Aktiv = 1,
    Fokussierbar = 2,
    Fokussiert = 4,
    Ausgewaehlt = 8,
    Angekreuzt = 16,
    Unbestimmt = 32,
    Aufgeklappt = 64,
    Schreibgeschuetzt = 128,
    Mehrzeilig = 256,
    Mehrfachauswahl = 512,
    HatPopup = 1024,
    Editierbar = 2048,
    Versteckt = 4096,
    Geschlossen = 8192,
    /// <summary>
    /// These four names add no bits because each reuses an earlier value. Verfuegbar equals Aktiv
    /// (1), Aufgedrueckt and Gespannt equal Aufgeklappt (64), and EinblendMoeglich equals HatPopup
    /// (1024), so Aktiv | Aufgeklappt is 65 whichever names are used.
    /// </summary>
    Verfuegbar = Aktiv,
    Aufgedrueckt = Aufgeklappt,
    Gespannt = Aufgeklappt,
    EinblendMoeglich = HatPopup
}

public enum ExpandCollapseState : byte
{
    Collapsed,
    Expanded,
    PartiallyExpanded,
    LeafNode
}

internal interface IAutomationsBeobachter
{
    void Geaendert(Visual element);

    void Meldung(UIElement element, string text, AutomationLiveSetting dringlichkeit);
}

public enum ScrollAmount : byte
{
    LargeDecrement,
    SmallDecrement,
    NoAmount,
    LargeIncrement,
    SmallIncrement
}

public enum ToggleState : byte
{
    Off,
    On,
    Indeterminate
}

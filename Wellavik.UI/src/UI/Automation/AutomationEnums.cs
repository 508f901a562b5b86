/*
 * Declares byte-backed enumerations that describe an element to automation: which actions it
 * offers, its role, its orientation, and how changes in a live region are reported.
 */
namespace Wellavik.UI.Automation
{
    /// <summary>
    /// Welche Aktionen ein Element über die Automation anbietet.
    /// </summary>
    [Flags]
    public enum AutomationAktionen : byte
    {
        /// <summary>
        /// The flag values are distinct powers of two, so several actions combine with bitwise OR;
        /// for example, Umschalten | Auswaehlen is 10. Keine, zero, means no action, and the
        /// highest flag, 32, fits in the byte.
        /// </summary>
        Keine = 0,
        Ausloesen = 1,
        Umschalten = 2,
        AufZuklappen = 4,
        Auswaehlen = 8,
        WertSetzen = 16,
        Blaettern = 32,
    }

    /// <summary>
    /// Die Rolle eines Elements für die Automation.
    /// </summary>
    public enum AutomationRolle : byte
    {
        /// <summary>
        /// Keine is zero, the default of an unset role; the other roles run consecutively from 1 to
        /// 43.
        /// </summary>
        Keine = 0,
        Fenster = 1,
        Gruppe = 2,
        Text = 3,
        Schaltflaeche = 4,
        Kontrollkaestchen = 5,
        Optionsfeld = 6,
        Eingabefeld = 7,
        Liste = 8,
        Listeneintrag = 9,
        Baum = 10,
        Baumeintrag = 11,
        Registerkarte = 12,
        Menue = 13,
        Menueeintrag = 14,
        Bildlaufleiste = 15,
        Schieberegler = 16,
        Fortschritt = 17,
        Bild = 18,
        QuickInfo = 19,
        Kombinationsfeld = 20,
        Umschaltflaeche = 21,
        Schalter = 22,
        Drehfeld = 23,
        Registerliste = 24,
        Menueleiste = 25,
        Trennlinie = 26,
        Bildlaufbereich = 27,
        Kennwortfeld = 28,
        Tabelle = 29,
        Tabellenzeile = 30,
        Tabellenzelle = 31,
        Spaltenkopf = 32,
        Verweis = 33,
        Teiler = 34,
        Dialog = 35,
        Kalender = 36,
        Datumsfeld = 37,
        Teilknopf = 38,
        Suchfeld = 39,
        Optionsgruppe = 40,
        Werkzeugleiste = 41,
        Statusleiste = 42,
        Benachrichtigung = 43,
    }

    /// <summary>
    /// Die Ausrichtung eines Elements für die Automation.
    /// </summary>
    public enum AutomationOrientation : byte
    {
        /// <summary>
        /// None is zero, so an unset orientation reads as None.
        /// </summary>
        None = 0,
        Horizontal = 1,
        Vertical = 2,
    }

    /// <summary>
    /// Wie Änderungen eines Live-Bereichs gemeldet werden.
    /// </summary>
    public enum AutomationLiveSetting : byte
    {
        /// <summary>
        /// Off is zero and is therefore the default of an unset field.
        /// </summary>
        Off = 0,
        Polite = 1,
        Assertive = 2,
    }
}

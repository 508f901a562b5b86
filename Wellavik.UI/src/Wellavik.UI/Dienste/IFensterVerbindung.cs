using System;
using System.ComponentModel;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Verbindung zu einem Systemfenster.
/// </summary>
public interface IFensterVerbindung
{

    #region Methoden

    /// <summary>
    /// Setzt den Titel.
    /// </summary>
    /// <param name="titel">Der Titel.</param>
    void SetzeTitel(string titel);

    /// <summary>
    /// Setzt die Größe.
    /// </summary>
    /// <param name="groesse">Die Größe.</param>
    void SetzeGroesse(Size groesse);

    /// <summary>
    /// Setzt den Fensterzustand.
    /// </summary>
    /// <param name="zustand">Der Zustand.</param>
    void SetzeZustand(WindowState zustand);

    /// <summary>
    /// Setzt den Besitzer.
    /// </summary>
    /// <param name="besitzer">Das besitzende Fenster; <see langword="null"/> für keines.</param>
    void SetzeBesitzer(IFensterVerbindung? besitzer);

    /// <summary>
    /// Sperrt das Fenster für Eingaben oder gibt es frei.
    /// </summary>
    /// <param name="gesperrt">Ob das Fenster gesperrt ist.</param>
    void Sperre(bool gesperrt);

    /// <summary>
    /// Zeigt das Fenster.
    /// </summary>
    void Zeige();

    /// <summary>
    /// Aktiviert das Fenster.
    /// </summary>
    void Aktiviere();

    /// <summary>
    /// Schließt das Fenster.
    /// </summary>
    void Schliesse();

    #endregion Methoden

    #region Ereignisse

    /// <summary>
    /// Tritt auf, wenn sich die Größe geändert hat.
    /// </summary>
    event Action<Size> GroesseGeaendert;

    /// <summary>
    /// Tritt auf, wenn sich der Fensterzustand geändert hat.
    /// </summary>
    event Action<WindowState> ZustandGeaendert;

    /// <summary>
    /// Tritt auf, wenn das Fenster aktiv oder inaktiv wird.
    /// </summary>
    event Action<bool> AktivGeaendert;

    /// <summary>
    /// Tritt auf, wenn das Schließen angefragt wird; es kann abgebrochen werden.
    /// </summary>
    event Action<CancelEventArgs> SchliessenAngefragt;

    /// <summary>
    /// Tritt auf, wenn das Fenster geschlossen ist.
    /// </summary>
    event Action Geschlossen;

    #endregion Ereignisse

    #region Vorgaben

    /// <summary>Ob das Fenster ein Systemmenü hat. Vorgabe: keines.</summary>
    bool HatSystemmenue => false;
    /// <summary>Die Lage des Fensters; <see langword="null"/>, solange sie unbekannt ist.</summary>
    Point? Lage => null;
    /// <summary>
    /// Setzt die Lage des Fensters. Vorgabe: ohne Wirkung.
    /// </summary>
    void SetzeLage(Point lage) { }
    /// <summary>Tritt auf, wenn sich die Lage geändert hat. Vorgabe: nie.</summary>
    event Action<Point> LageGeaendert { add { } remove { } }
    #endregion Vorgaben
}

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Der <see cref="Cursor"/> eines Betriebssystems.
/// </summary>
/// <remarks>
/// Bietet fertige <see cref="Cursor"/>. In welcher Gestalt jeder von ihnen ist, steht in <see cref="CursorArt"/>; wie der
/// Mauszeiger dabei aussieht, entscheidet das Betriebssystem.
/// </remarks>
public static class Cursors
{
    /// <summary>Der Pfeil, die gewöhnliche Gestalt des Mauszeigers.</summary>
    public static Cursor Arrow => Alle[0];

    /// <summary>Der Textbalken.</summary>
    public static Cursor IBeam => Alle[1];

    /// <summary>Die Hand, der Mauszeiger, der auf einer Verknüpfung liegt.</summary>
    public static Cursor Hand => Alle[2];

    /// <summary>Die Sanduhr, das Programm ist beschäftigt.</summary>
    public static Cursor Wait => Alle[3];

    /// <summary>Das Starten eines Programms läuft.</summary>
    public static Cursor AppStarting => Alle[4];

    /// <summary>Das Fadenkreuz.</summary>
    public static Cursor Cross => Alle[5];

    /// <summary>Der Pfeil mit Fragezeichen, für die Hilfe.</summary>
    public static Cursor Help => Alle[6];

    /// <summary>Die Handlung ist nicht erlaubt, eine Ablage ist nicht möglich.</summary>
    public static Cursor No => Alle[7];

    /// <summary>Etwas darf in jede Richtung gezogen werden.</summary>
    public static Cursor SizeAll => Alle[8];

    /// <summary>Etwas darf senkrecht gezogen werden.</summary>
    public static Cursor SizeNS => Alle[9];

    /// <summary>Etwas darf waagerecht gezogen werden.</summary>
    public static Cursor SizeWE => Alle[10];

    /// <summary>Etwas darf diagonal, von links unten nach rechts oben, gezogen werden.</summary>
    public static Cursor SizeNESW => Alle[11];

    /// <summary>Etwas darf diagonal, von links oben nach rechts unten, gezogen werden.</summary>
    public static Cursor SizeNWSE => Alle[12];

    /// <summary>Der Mauszeiger wird nicht angezeigt.</summary>
    public static Cursor None => Alle[13];

    /// <summary>
    /// Der <see cref="Cursor"/> einer <see cref="CursorArt"/>.
    /// </summary>
    /// <param name="art">Gewünschte <see cref="CursorArt"/>.</param>
    /// <returns><see cref="Cursor"/>.</returns>
    public static Cursor Von(CursorArt art)
    {
        // An art value of 14 or more falls back to Arrow instead of throwing.
        return (byte)art < Alle.Length ? Alle[(byte)art] : Arrow;
    }

    /// <summary>Erzeugt je Art einen <see cref="Cursor"/>, sie sind immer dieselben.</summary>
    private static Cursor[] Erzeuge()
    {
        // This runs once when the type is initialised, so every property and Von return the same
        // instance for an art. The length 14 must match the indices 0 to 13 used by the properties
        // above.
        Cursor[] cursors = new Cursor[14];
        for (int i = 0; i < cursors.Length; i++)
        {
            // Slot i holds the cursor whose art has the numeric value i. Von indexes by that
            // value, and each property's index must match its art's value.
            cursors[i] = new Cursor((CursorArt)(byte)i);
        }
        return cursors;
    }

    /// <summary>Je Art der eine <see cref="Cursor"/>.</summary>
    private static readonly Cursor[] Alle = Erzeuge();
}

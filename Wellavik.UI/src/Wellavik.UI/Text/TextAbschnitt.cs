namespace Wellavik.UI.Text;

/// <summary>
/// Ein Stück Text in einer Schrift und Größe, für <see cref="TextFormatierer.Formatiere(string, ReadOnlySpan{TextAbschnitt}, double, TextAusrichtung)"/>.
/// Die Abschnitte folgen einander im Text; <see cref="Kennung"/> erscheint an den Glyphenläufen wieder und wählt beim
/// Zeichnen den Pinsel.
/// </summary>
/// <param name="Laenge">Die Zahl der UTF-16-Zeichen des Abschnitts.</param>
/// <param name="Schrift">Die Schrift des Abschnitts.</param>
/// <param name="Groesse">Die Schriftgröße in px.</param>
/// <param name="Kennung">Frei wählbar, meist die Stelle des Pinsels.</param>
public readonly record struct TextAbschnitt(int Laenge, Schrift Schrift, double Groesse, int Kennung = 0);

using System.Reflection;
using Wellavik.UI.Imaging;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Hilfsfunktionen zum Laden von Bildern.
/// </summary>
public static class Bildquelle
{
    /// <summary>
    /// Lädt das Bild <paramref name="pfad"/> vom Datenträger (siehe <see cref="Bilddatei"/>).
    /// <para>
    /// Gibt <c>null</c>, wenn das Bild nicht geladen werden kann und der Fehler mit
    /// <see cref="Anwendung.MeldeAusnahme"/> gemeldet worden ist.
    /// </para>
    /// </summary>
    public static BitmapSource? AusDatei(string pfad)
    {
        // The filter calls MeldeAusnahme before the catch block is entered; only when it returns
        // true is the exception swallowed and null returned, otherwise it propagates to the
        // caller.
        try
        {
            return Bilddatei.Lade(pfad);
        }
        catch(Exception ausnahme) when(Anwendung.MeldeAusnahme(ausnahme))
        {
            return null;
        }
    }

    /// <summary>
    /// Lädt das Bild aus der eingebetteten Ressource <paramref name="name"/> von
    /// <paramref name="assembly"/>; wie <see cref="AusDatei"/> bei Fehlern.
    /// </summary>
    public static BitmapSource? AusRessource(Assembly assembly, string name)
    {
        // Same filter rule as AusDatei: failures that MeldeAusnahme does not accept propagate.
        try
        {
            return Bilddatei.LadeRessource(assembly, name);
        }
        catch(Exception ausnahme) when(Anwendung.MeldeAusnahme(ausnahme))
        {
            return null;
        }
    }

    /// <summary>
    /// Dekodiert das Bild aus <paramref name="daten"/>; wie <see cref="AusDatei"/> bei Fehlern.
    /// </summary>
    public static BitmapSource? AusDaten(ReadOnlyMemory<byte> daten)
    {
        try
        {
            return Bilddatei.Dekodiere(daten);
        }
        catch(Exception ausnahme) when(Anwendung.MeldeAusnahme(ausnahme))
        {
            return null;
        }
    }
}

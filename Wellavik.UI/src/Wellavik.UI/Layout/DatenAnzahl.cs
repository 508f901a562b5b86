namespace Wellavik.UI.Layout;

/// <summary>
/// Eine von <see cref="IVirtualDataSource{T}.Anzahl"/> gelieferte Anzahl und wie sie zu lesen ist:
/// bekannt, geschätzt oder unbekannt.
/// </summary>
public readonly record struct DatenAnzahl(int Wert, AnzahlArt Art)
{
    /// <summary>
    /// Neither factory checks the count, so the caller keeps it non-negative. Unbekannt always
    /// carries 0, so only Art tells an unknown count from an empty one.
    /// </summary>
    public static DatenAnzahl Bekannt(int anzahl) => new(anzahl, AnzahlArt.Bekannt);
    public static DatenAnzahl Geschaetzt(int anzahl) => new(anzahl, AnzahlArt.Geschaetzt);

    /// <summary>Die Anzahl ist nicht feststellbar.</summary>
    public static DatenAnzahl Unbekannt => new(0, AnzahlArt.Unbekannt);
}

/// <summary>Eine angeforderte Seite: ihre Zeilen und ob sie die letzte ist.</summary>
public readonly record struct Seite<T>(IReadOnlyList<T> Zeilen, bool IstEnde = false);

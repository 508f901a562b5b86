namespace Wellavik.UI.Controls;

/// <summary>
/// Raster des Jahres: die Zellen zeigen die zwölf Monate ab Januar,
/// außerhalb des Jahres keine Zelle.
/// </summary>
internal readonly struct Jahresraster
{
    /// <summary>Anzahl der Zellen des Rasters.</summary>
    public const int Zellen = 12;

    /// <summary>
    /// Only the year is stored. Monat builds each cell's date on demand, so cell 0 gives 1 January
    /// and cell 11 gives 1 December.
    /// </summary>
    private readonly int _jahr;
    /// <summary>
    /// Kept so the month dates carry the same DateTimeKind as the date the raster was built from.
    /// </summary>
    private readonly DateTimeKind _art;

    private Jahresraster(int jahr, DateTimeKind art)
    {
        _jahr = jahr;
        _art = art;
    }

    /// <summary>
    /// Baut das Raster des Jahres, das auch aus <paramref name="jahr"/> stammt; Monat und
    /// Tag spielen keine Rolle.
    /// </summary>
    public static Jahresraster Fuer(DateTime jahr) => new(jahr.Year, jahr.Kind);

    /// <summary>Angezeigtes Jahr.</summary>
    public int Jahr => _jahr;

    /// <summary>Erster Tag des Monats der Zelle; <c>null</c> außerhalb des Bereichs.</summary>
    public DateTime? Monat(int zelle) =>
        (uint)zelle < Zellen ? new DateTime(_jahr, zelle + 1, 1, 0, 0, 0, _art) : null;

    /// <summary>Zelle des Kalendertages; <c>-1</c>, wenn der Tag nicht im Jahr liegt.</summary>
    public int Zelle(DateTime tag) => tag.Year == _jahr ? tag.Month - 1 : -1;
}

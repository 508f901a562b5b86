namespace Wellavik.UI.Layout;

/// <summary>Kind of item count reported by a paged source.</summary>
public enum AnzahlArt : byte
{
    /// <summary>
    /// Bekannt is 0, so an unset count kind reads as known.
    /// </summary>
    Bekannt,
    Geschaetzt,
    Unbekannt,
}

/// <summary>Loading state of a row in a paged source.</summary>
public enum ZeilenZustand : byte
{
    Fehlt,
    Laedt,
    Geladen,
    Fehler,
}

/// <summary>Paged data source for virtualized lists.</summary>
public interface IVirtualDataSource<T>
{
    DatenAnzahl Anzahl { get; }
    /// <summary>
    /// The result is a ValueTask, which may be awaited only once. Keep the Seite, not the task.
    /// </summary>
    ValueTask<Seite<T>> LadeAsync(int start, int anzahl, CancellationToken ct);
}

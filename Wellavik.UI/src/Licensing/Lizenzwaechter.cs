namespace Wellavik.UI.Lizenzierung;

/// <summary>
/// Prueft beim Gebrauch eines Typs, ob dessen Merkmal lizenziert ist.
/// </summary>
internal static class Lizenzwaechter
{
    /// <summary>
    /// Zaehler pro Thread: solange er positiv ist, laeuft eigener Code der Bibliothek und wird nicht
    /// geprueft.
    /// </summary>
    [ThreadStatic]
    private static int t_innen;

    /// <summary>Eigener Code der Bibliothek braucht keine Lizenzpruefung.</summary>
    public static Innenbau Innen()
    {
        // A counter rather than a flag, so nested Innen scopes work; each must be disposed exactly
        // once, on the same thread.
        t_innen++;
        return default;
    }

    /// <summary>
    /// Liefert das fehlende Merkmal des Typs, oder <c>null</c>, wenn alles frei ist, eigener Code laeuft,
    /// der Typ kein Merkmal hat oder das Merkmal lizenziert ist.
    /// </summary>
    public static string? Pruefe(Type typ) =>
        !WellavikLizenz.AllesFrei && t_innen <= 0
        && Lizenzkatalog.MerkmalVon(typ) is { } merkmal && !WellavikLizenz.Pruefe(merkmal)
            ? merkmal
            : null;

    /// <summary>Markiert den Eigenanspruch der Bibliothek bis zum Aufruf von <see cref="Dispose"/>.</summary>
    public readonly struct Innenbau : IDisposable
    {
        /// <summary>
        /// Pairs with Innen; the count is per thread, so disposing on another thread leaves this
        /// thread's count raised.
        /// </summary>
        public void Dispose() => t_innen--;
    }
}

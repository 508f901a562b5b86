namespace Wellavik.UI.Controls;

/// <summary>
/// Raster des Jahrzehnts: die Zellen zeigen das angezeigte Jahrzehnt
/// und je ein Jahr vor und nach ihm — zwölf Jahre. Die Jahre außerhalb des darstellbaren
/// Bereichs belegen keine Zelle.
/// </summary>
internal readonly struct Jahrzehntraster
{
    /// <summary>Anzahl der Zellen des Rasters.</summary>
    public const int Zellen = 12;

    private readonly int _jahrzehnt;

    private Jahrzehntraster(int jahrzehnt) => _jahrzehnt = jahrzehnt;

    /// <summary>Baut das Raster des Jahrzehnts, zu dem <paramref name="jahr"/> gehört.</summary>
    public static Jahrzehntraster Fuer(int jahr) => new(jahr - (jahr % 10));

    /// <summary>Angezeigtes Jahrzehnt.</summary>
    public int Jahrzehnt => _jahrzehnt;

    /// <summary>Jahr der Zelle; <c>null</c> außerhalb des darstellbaren Bereichs.</summary>
    public int? Jahr(int zelle)
    {
        if ((uint)zelle >= Zellen)
        {
            return null;
        }

        // Cell 0 is the year before the decade. For decade 2020, cell 0 is 2019, cells 1 to 10 are
        // 2020 to 2029 (matching ImJahrzehnt) and cell 11 is 2030.
        var jahr = _jahrzehnt - 1 + zelle;
        // DateTime only spans years 1 to 9999. For decade 0, cells 0 and 1 (years -1 and 0) give
        // null, and for decade 9990 cell 11 gives null.
        return jahr is < 1 or > 9999 ? null : jahr;
    }

    /// <summary>Gibt an, ob die Zelle ein Jahr des Jahrzehnts zeigt.</summary>
    public bool ImJahrzehnt(int zelle) => zelle is >= 1 and <= 10;
}

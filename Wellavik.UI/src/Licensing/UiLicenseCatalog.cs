using Wellavik.Global.Licensing;

namespace Wellavik.UI.Lizenzierung;

/// <summary>
/// Der Produktkatalog der UI-Lizenz fuer <see cref="WellavikLizenz.Pruefe"/>.
/// </summary>
public static class UiLicenseCatalog
{
    /// <summary>Produktkennung der UI-Lizenz im Produktkatalog von Wellavik.Global.Licensing.</summary>
    public const string ProductId = "ui";

    /// <summary>Das Produkt mit allen Merkmalen aus dem Lizenzkatalog und den Editionen Frei und Lizenziert.
    /// <c>ui:Grundlagen</c> gehoert zur freien Edition.</summary>
    public static LicenseProduct Product { get; } = new(
        ProductId,
        "Wellavik.UI",
        [
            .. Lizenzkatalog.Alle
                .Select(e => e.Merkmal)
                .Distinct(StringComparer.Ordinal)
                .Select(merkmal => new LicenseFeature(
                    $"{ProductId}:{merkmal}",
                    merkmal,
                    !IstFuerAlleFrei(merkmal)
                        ? LicenseRequirement.EditionOrBetterRequired
                        : LicenseRequirement.FreeIncluded)),
        ],
        [
            new LicenseEdition("ui:frei", "Frei", 1,
                [$"{ProductId}:Grundlagen", .. Lizenzkatalog.FuerAlleFrei.Select(f => $"{ProductId}:{f}")],
                new Dictionary<string, long>()),
            new LicenseEdition("ui:lizenziert", "Lizenziert", 2,
                [$"{ProductId}:*"], new Dictionary<string, long>()),
        ],
        []);

    /// <summary>Der Token-Inhalt der UI-Lizenz als <see cref="LicenseToken"/>.</summary>
    /// <remarks>
    /// Die UI-Lizenz ist an keine Installation gebunden.
    /// </remarks>
    public static LicenseToken AlsToken(Lizenz lizenz)
    {
        ArgumentNullException.ThrowIfNull(lizenz);
        // Features get the "ui:" prefix so they match the catalog feature ids; the HashSet
        // collapses duplicates.
        return new LicenseToken(
            lizenz.Inhaber,
            new HashSet<string>(lizenz.Merkmale.Select(m => $"{ProductId}:{m}"), StringComparer.Ordinal),
            lizenz.Ausgestellt, lizenz.Bis, LicenseBinding.None, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Anything under Grundlagen or a FuerAlleFrei entry counts as free, so "Grundlagen.X" is free
    /// too.
    /// </summary>
    private static bool IstFuerAlleFrei(string merkmal) =>
        Merkmal.Deckt("Grundlagen", merkmal) || Lizenzkatalog.FuerAlleFrei.Any(f => Merkmal.Deckt(f, merkmal));
}

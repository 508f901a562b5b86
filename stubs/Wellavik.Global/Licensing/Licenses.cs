// Stellvertreter für Wellavik.Global.Licensing aus der Bibliothek Wellavik.Global des Herstellers, die keine
// Paketquelle anbietet: nur die Glieder, die Wellavik.UI aufruft. Licenses antwortet aus den angemeldeten
// Produkten und Tokens: ein frei enthaltenes Merkmal ist erlaubt, jedes andere nur, wenn ein angemeldetes,
// nicht abgelaufenes Token es nennt.
namespace Wellavik.Global.Licensing;

/// <summary>Was ein Merkmal zur Nutzung verlangt.</summary>
public enum LicenseRequirement
{
	/// <summary>In jeder Edition frei enthalten.</summary>
	FreeIncluded,
	/// <summary>Verlangt eine Edition, die es enthält, oder eine bessere.</summary>
	EditionOrBetterRequired,
}

/// <summary>Woran ein Token gebunden ist.</summary>
public enum LicenseBinding
{
	/// <summary>An nichts gebunden.</summary>
	None,
}

/// <summary>Ein Merkmal eines Produkts; <paramref name="Id"/> hat die Form <c>produkt:merkmal</c>.</summary>
public sealed record LicenseFeature(string Id, string Name, LicenseRequirement Requirement);

/// <summary>Eine Edition eines Produkts mit ihrem Rang, ihren Merkmalen (<c>produkt:*</c> für alle) und Grenzen.</summary>
public sealed record LicenseEdition(string Id, string Name, int Rank, IReadOnlyList<string> Features,
	IReadOnlyDictionary<string, long> Limits);

/// <summary>Ein Produkt mit seinen Merkmalen, Editionen und Zusatzpaketen.</summary>
public sealed record LicenseProduct(string Id, string Name, IReadOnlyList<LicenseFeature> Features,
	IReadOnlyList<LicenseEdition> Editions, IReadOnlyList<string> AddOns);

/// <summary>Ein Lizenztoken: Inhaber, freigegebene Merkmale, Gültigkeit und Bindung.</summary>
public sealed record LicenseToken(string Holder, IReadOnlySet<string> Features, DateOnly IssuedOn, DateOnly? ValidUntil,
	LicenseBinding Binding, string? EditionId, string? InstallationId, string? DeviceId, string? PaymentId,
	string? OrderId, string? TrialId, string? Signature);

/// <summary>Die angemeldeten Produkte und Token-Quellen und die Frage, ob ein Merkmal erlaubt ist.</summary>
public static class Licenses
{
	private static readonly object Sperre = new();
	private static readonly Dictionary<string, LicenseProduct> Produkte = new(StringComparer.Ordinal);
	private static readonly List<Func<IReadOnlyList<LicenseToken>>> Quellen = [];

	/// <summary>Meldet ein Produkt an; ein Produkt gleicher Kennung wird ersetzt.</summary>
	public static void Register(LicenseProduct product)
	{
		lock (Sperre) Produkte[product.Id] = product;
	}

	/// <summary>Meldet eine Quelle an, die bei jeder Frage die aktuellen Tokens liefert.</summary>
	public static void RegisterTokenSource(Func<IReadOnlyList<LicenseToken>> source)
	{
		lock (Sperre) Quellen.Add(source);
	}

	/// <summary>Ob das Merkmal <c>produkt:merkmal</c> frei enthalten ist oder ein gültiges Token es nennt.</summary>
	public static bool Allows(string featureId)
	{
		LicenseFeature? merkmal;
		Func<IReadOnlyList<LicenseToken>>[] quellen;
		lock (Sperre)
		{
			merkmal = Produkte.Values.SelectMany(p => p.Features).FirstOrDefault(f => f.Id == featureId);
			quellen = [.. Quellen];
		}
		if (merkmal?.Requirement == LicenseRequirement.FreeIncluded) return true;
		DateOnly heute = DateOnly.FromDateTime(DateTime.UtcNow);
		foreach (var quelle in quellen)
			foreach (LicenseToken token in quelle())
				if ((token.ValidUntil is not { } bis || heute <= bis) && token.Features.Any(f => Deckt(f, featureId)))
					return true;
		return false;
	}

	/// <summary>Deckt die Freigabe das Merkmal? <c>ui:*</c> deckt alles von <c>ui</c>, <c>ui:A</c> auch <c>ui:A.B</c>.</summary>
	private static bool Deckt(string freigabe, string featureId) =>
		freigabe.EndsWith(":*", StringComparison.Ordinal)
			? featureId.StartsWith(freigabe[..^1], StringComparison.Ordinal)
			: featureId == freigabe || (featureId.Length > freigabe.Length && featureId[freigabe.Length] == '.'
										&& featureId.StartsWith(freigabe, StringComparison.Ordinal));
}

using System.Globalization;

namespace Wellavik.UI.Text;

/// <summary>
/// Achsenwerte für eine Variationsschrift, gelesen aus dem Text der Property <c>FontVariations</c>:
/// <c>"wght=450 wdth=87.5"</c>. Achsen sind vierstellige OpenType-Kennungen.
/// </summary>
public sealed class Schriftvariationen
{
	private Schriftvariationen(IReadOnlyList<(string Achse, double Wert)> werte)
	{
		Werte = werte;
	}

	/// <summary>Die Achsen mit ihren Werten in der gelesenen Reihenfolge; eine doppelte Achse gilt mit dem letzten Wert.</summary>
	internal IReadOnlyList<(string Achse, double Wert)> Werte { get; }

	/// <summary>
	/// Liest <c>"achse=wert"</c>-Paare, getrennt durch Leerraum oder Kommas. Unlesbare Paare werden übergangen.
	/// </summary>
	public static Schriftvariationen Lies(string text)
	{
		var werte = new List<(string Achse, double Wert)>();
		foreach (var paar in (text ?? "").Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
		{
			int gleich = paar.IndexOf('=');
			if (gleich <= 0) continue;
			var achse = paar[..gleich].Trim('"', '\'');
			if (achse.Length != 4 || !double.TryParse(paar.AsSpan(gleich + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var wert)
				|| !double.IsFinite(wert)) continue;
			werte.RemoveAll(w => w.Achse == achse);
			werte.Add((achse, wert));
		}
		return new Schriftvariationen(werte);
	}

	/// <summary>Ein fester Schlüssel aus den nach Achse geordneten Werten.</summary>
	internal string Schluessel()
		=> string.Join(' ', Werte.OrderBy(w => w.Achse, StringComparer.Ordinal)
			.Select(w => w.Achse + "=" + w.Wert.ToString("R", CultureInfo.InvariantCulture)));
}

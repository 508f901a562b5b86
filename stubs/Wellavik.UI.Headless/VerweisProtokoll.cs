// Stand-in für den Browser und das Mailprogramm des Betriebssystems hinter Anwendung.VerweisOeffner:
// jede Adresse, die geöffnet werden soll, wird nur aufgeschrieben und gemeldet; geöffnet wird nichts.
namespace Wellavik.UI.Headless;

/// <summary>Schreibt die Adressen auf, die die Anwendung öffnen will.</summary>
public sealed class VerweisProtokoll(Action<string> melde)
{
	private readonly List<Uri> _geoeffnet = [];

	/// <summary>Die Adressen, in der Reihenfolge der Anfragen.</summary>
	public IReadOnlyList<Uri> Geoeffnet => _geoeffnet;

	/// <summary>Der Öffner für <see cref="Anwendung.VerweisOeffner"/>: schreibt die Adresse auf und meldet Erfolg.</summary>
	public bool Oeffne(Uri adresse)
	{
		_geoeffnet.Add(adresse);
		melde("verweis " + adresse.OriginalString);
		return true;
	}
}

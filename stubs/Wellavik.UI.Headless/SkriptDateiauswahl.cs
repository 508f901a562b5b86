// Stand-in für die Dateidialoge des Betriebssystems (Öffnen, Speichern, Ordner wählen): statt eines
// Dialogs antwortet eine Schlange vorbereiteter Antworten, je Dialog eine Liste von Pfaden; eine leere
// Schlange heißt, der Nutzer hat abgebrochen.
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Headless;

/// <summary>Die Dateiauswahl, die aus vorbereiteten Antworten wählt.</summary>
public sealed class SkriptDateiauswahl : IDateiauswahl
{
	/// <summary>Die vorbereiteten Antworten: je Dialog die gewählten Pfade, in der Reihenfolge der Dialoge.</summary>
	public Queue<string[]> Antworten { get; } = new();

	/// <inheritdoc/>
	public bool KannOeffnen => true;

	/// <inheritdoc/>
	public bool KannSpeichern => true;

	/// <inheritdoc/>
	public bool KannOrdnerWaehlen => true;

	/// <inheritdoc/>
	/// <remarks>Nur Dateien, die zu einem der angebotenen Dateitypen passen; ohne <see cref="DateiOeffnenOptionen.Mehrfach"/> höchstens eine.</remarks>
	public Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default)
	{
		DateiOeffnenOptionen geprueft = optionen.Geprueft();
		List<string> endungen = geprueft.Dateitypen.Any(t => t.Muster.Contains("*.*")) ? [] : [.. geprueft.Dateitypen.SelectMany(t => t.Endungen)];
		IEnumerable<string> pfade = Naechste().Where(p => endungen.Count == 0 || endungen.Contains(Path.GetExtension(p).TrimStart('.').ToLowerInvariant()));
		return Task.FromResult<IReadOnlyList<Datei>>([.. pfade.Take(geprueft.Mehrfach ? int.MaxValue : 1).Select(p => new Pfaddatei(p))]);
	}

	/// <inheritdoc/>
	/// <remarks>Ein Name ohne Endung bekommt die <see cref="DateiSpeichernOptionen.Standardendung"/>; abgebrochen ist das Ergebnis <c>null</c>.</remarks>
	public Task<Datei> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default)
	{
		DateiSpeichernOptionen geprueft = optionen.Geprueft();
		if (Naechste().FirstOrDefault() is not { } pfad)
			return Task.FromResult<Datei>(null!);
		if (!Path.HasExtension(pfad) && geprueft.Standardendung.Length > 0)
			pfad += "." + geprueft.Standardendung;
		return Task.FromResult<Datei>(new Pfaddatei(pfad));
	}

	/// <inheritdoc/>
	public Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default)
	{
		OrdnerOptionen geprueft = optionen.Geprueft();
		return Task.FromResult<IReadOnlyList<Ordner>>([.. Naechste().Take(geprueft.Mehrfach ? int.MaxValue : 1).Select(p => new Pfadordner(p))]);
	}

	/// <summary>Die nächste vorbereitete Antwort; keine mehr heißt abgebrochen.</summary>
	private string[] Naechste() => Antworten.TryDequeue(out string[]? pfade) ? pfade : [];
}

using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Wellavik.UI.Kxaml;

/// <summary>
/// Sammelt beim Übersetzen die Belegungen einer Datei für die Sprachdienste (Umbenennen, Verweise,
/// Vervollständigung). Der Generator selbst übergibt keines.
/// </summary>
internal sealed class Fundbuch
{
	private readonly Dictionary<object, int> _bereiche = new();

	/// <summary>Die Belegungen in der Reihenfolge der Übersetzung.</summary>
	public List<Fund> Funde { get; } = new();

	/// <summary>Die gemeldeten Elemente mit dem, was an ihnen gilt.</summary>
	public List<ElementKontext> Elemente { get; } = new();

	/// <summary>Ob Elemente übergangen wurden, weil die Grenze erreicht war.</summary>
	public bool Abgeschnitten { get; private set; }

	/// <summary>Ob noch ein Element gemeldet werden darf (höchstens <see cref="Grenzen.MaxKnoten"/>).</summary>
	public bool ElementFrei => Elemente.Count < Grenzen.MaxKnoten;

	public void Neu(Fund fund) => Funde.Add(fund);

	public void Element(ElementKontext kontext) => Elemente.Add(kontext);

	public void Abschneiden() => Abgeschnitten = true;

	/// <summary>Die Nummer des Namensbereichs, ab 1 in der Reihenfolge des ersten Auftretens; 0 heißt: keiner.</summary>
	public int Bereich(object bereich)
	{
		if (!_bereiche.TryGetValue(bereich, out int nummer))
		{
			_bereiche[bereich] = nummer = _bereiche.Count + 1;
		}
		return nummer;
	}
}

/// <summary>Eine Belegung: Art, Stelle, Länge und Text in der Datei, dazu das Symbol und der Namensbereich.</summary>
internal sealed record Fund(FundArt Art, Ort Ort, int Laenge, string Text, ISymbol? Symbol, int Bereich = 0, string? Datei = null);

/// <summary>Ein Element mit seinem Typ, den Daten (x:DataType), dem Ziel der Vorlage, dem Namensbereich und den sichtbaren Schlüsseln.</summary>
internal sealed record ElementKontext(Ort Ort, INamedTypeSymbol Typ, INamedTypeSymbol? Daten, INamedTypeSymbol? VorlagenZiel, int Bereich,
	IReadOnlyList<SchluesselInfo> Schluessel);

/// <summary>Ein sichtbarer Ressourcenschlüssel: Name, Typ der Ressource und die Wörterbuchdatei, aus der er kommt.</summary>
internal sealed record SchluesselInfo(string Name, ITypeSymbol Typ, string? Datei);

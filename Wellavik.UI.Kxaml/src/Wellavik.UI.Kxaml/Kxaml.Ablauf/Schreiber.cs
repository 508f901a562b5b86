using System;
using System.Text;
using Microsoft.CodeAnalysis.Text;

namespace Wellavik.UI.Kxaml;

/// <summary>
/// Baut den Quelltext Zeile um Zeile mit bewusstem Einzug; <b>#line</b>-Anweisungen
/// ziehen Fehler und Haltepunkte zurück auf die Kxaml-Datei.
/// </summary>
internal sealed class Schreiber
{
	// Pfad der Kxaml-Datei für die #line-Anweisungen
	private string _pfad;
	private readonly StringBuilder _text = new();
	private readonly bool _pfadSicher;
	/// <summary>
	/// Starts three levels deep, so a plain line begins with 12 spaces; Ein and Aus shift it by 4.
	/// </summary>
	private int _einzug = 3;

	public Schreiber(string pfad)
	{
		_pfad = pfad;
		_pfadSicher = PfadSicher(_pfad);
	}

	/// <summary>Ob der Pfad in einer #line-Anweisung stehen kann: ohne Anführungszeichen und ohne Zeilenende.</summary>
	public static bool PfadSicher(string pfad)
	{
		foreach (var zeichen in pfad)
		{
			// der C#-Compiler wertet LF, CR, NEL, LS und PS als Zeilenende
			if (zeichen is '"' or '\n' or '\r' or '\x85' or '\u2028' or '\u2029')
				return false;
		}
		return true;
	}

	public void Ein() => _einzug++;
	public void Aus() => _einzug--;

	public void Zeile(string zeile) => _text.Append(' ', _einzug * 4).Append(zeile).Append('\n');

	public void Zeile(string zeile, Ort ort, int laenge)
	{
		// ohne tragfähigen Pfad keine #line-Anweisung
		if (!_pfadSicher) { Zeile(zeile); return; }
		// der Bereich umfasst mindestens ein Zeichen
		var ende = ort.Spalte + Math.Max(1, laenge);
		// Maps the next line onto one span of the Kxaml file: Zeile 5, Spalte 10, laenge 3 gives
		// (5, 10) - (5, 13).
		_text.Append("#line (").Append(ort.Zeile).Append(", ").Append(ort.Spalte).Append(") - (")
			.Append(ort.Zeile).Append(", ").Append(ende).Append(") \"")
			.Append(_pfad).Append("\"\n");
		Zeile(zeile);
		// Restores normal numbering so that later lines are not charged to the Kxaml file.
		_text.Append("#line default\n");
	}

	public override string ToString() => _text.ToString();
}

using System.Globalization;

namespace Wellavik.UI.Kxaml;

/// <summary>Prüft die Syntax eines <b>Pfad</b>-Werts wie WPF.</summary>
/// <remarks>
/// Angenommen wird nur die WPF-Syntax <c>F0 M…</c> mit <c>M/L/H/V/C/Q/S/T/A/Z</c>
/// (absolut und relativ). Jede andere Schreibweise wird zurückgewiesen.
/// Zwischen den Zahlen stehen Leerraum oder ein Komma.
/// </remarks>
internal static class PfadPruefer
{
	/// <summary>Obergrenze der Textlänge.</summary>
	public const int MaxPfadLaenge = 1_000_000;

	/// <summary>
	/// On failure stelle holds the index of the fault and fehler a sentence ending in a period; on
	/// success they are 0 and empty.
	/// </summary>
	public static bool Pruefe(string text, out int stelle, out string fehler)
	{
		stelle = 0;
		fehler = "";
		// Checked before scanning so that an oversized text is never walked.
		if (text.Length > MaxPfadLaenge)
		{
			fehler = $"Pfad zu lang ({text.Length} Zeichen, erlaubt {MaxPfadLaenge}).";
			return false;
		}
		var i = 0;
		Leerraum(text, ref i);
		// Die Füllregel F0 / F1 darf vorangehen.
		if (i < text.Length && (text[i] == 'F' || text[i] == 'f'))
		{
			i++;
			Leerraum(text, ref i);
			if (i >= text.Length || (text[i] != '0' && text[i] != '1'))
				return Fehler(i, "Nach F muss 0 oder 1 stehen", out stelle, out fehler);
			i++;
			Leerraum(text, ref i);
		}
		// `begonnen`: eine Teilfigur ist offen. `zu`: die vorige Teilfigur wurde
		// mit «Z» geschlossen; dann darf auch ein anderer Befehl als M folgen.
		var begonnen = false;
		var zu = false;
		while (i < text.Length)
		{
			var c = text[i];
			if (!IstAsciiBuchstabe(c))
				return Fehler(i, $"Befehl erwartet, nicht „{c}“", out stelle, out fehler);
			i++;
			Leerraum(text, ref i);
			// Lowercase relative commands take the same count of numbers as uppercase ones.
			var befehl = char.ToUpperInvariant(c);
			// Z nimmt keine Zahlen und schliesst die offene Teilfigur.
			if (befehl == 'Z')
			{
				if (!begonnen) return Fehler(i, "Z ohne offene Teilfigur", out stelle, out fehler);
				begonnen = false;
				zu = true;
				Leerraum(text, ref i);
				continue;
			}
			int zahlen;
			switch (befehl)
			{
				case 'L':
				case 'M':
				case 'T':
					zahlen = 2;
					break;
				case 'H':
				case 'V':
					zahlen = 1;
					break;
				case 'C':
					zahlen = 6;
					break;
				case 'Q':
				case 'S':
					zahlen = 4;
					break;
				case 'A':
					zahlen = 7;
					break;
				default:
					return Fehler(i, $"Unbekannter Befehl „{c}“", out stelle, out fehler);
			}
			// Ohne offene Teilfigur ist nur M erlaubt, ausser direkt nach einem Z.
			if (befehl != 'M' && !begonnen)
			{
				if (!zu)
					return Fehler(i, "Der Pfad muss mit M beginnen", out stelle, out fehler);
				begonnen = true;
			}
			// Further number groups repeat the command without its letter, so "L 1 2 3 4" draws
			// two lines.
			do
			{
				for (var z = 0; z < zahlen; z++)
				{
					// A: die vierte und fünfte Zahl sind Bogenflaggen, 0 oder 1
					if (befehl == 'A' && (z == 3 || z == 4))
					{
						// A flag is one character and needs no separator, so "01" passes as two
						// flags.
						if (i >= text.Length || (text[i] != '0' && text[i] != '1'))
							return Fehler(i, "Bogenflagge 0 oder 1 erwartet", out stelle, out fehler);
						i++;
					}
					else if (!Zahl(text, ref i, out stelle, out fehler))
						return false;
					if (!Trenner(text, ref i, out stelle, out fehler))
						return false;
				}
				if (befehl == 'M')
					begonnen = true;
				// Any drawn command clears zu, so a later Z is needed again before a command other
				// than M may open a figure.
				zu = false;
			} while (BeginntZahl(text, i));
		}
		return true;
	}

	// Zahl mit optionalem Vorzeichen, Dezimalpunkt und Exponent.
	private static bool Zahl(string s, ref int i, out int stelle, out string fehler)
	{
		var anfang = i;
		if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
		var ziffern = 0;
		while (i < s.Length && IstZiffer(s[i])) { i++; ziffern++; }
		if (i < s.Length && s[i] == '.')
		{
			i++;
			while (i < s.Length && IstZiffer(s[i])) { i++; ziffern++; }
		}
		if (ziffern == 0) return Fehler(anfang, "Zahl erwartet", out stelle, out fehler);
		// Exponent wie 1e5 oder 1.5e-3; ohne Ziffern dahinter bleibt das e stehen
		if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
		{
			// m only probes ahead; i moves past the e only when digits follow, so in "1e" the e is
			// left and then rejected as an unknown command.
			var m = i + 1;
			if (m < s.Length && (s[m] == '+' || s[m] == '-')) m++;
			if (m < s.Length && IstZiffer(s[m]))
			{
				i = m;
				while (i < s.Length && IstZiffer(s[i])) i++;
			}
		}
		var ziffer = s.Substring(anfang, i - anfang);
		// der Wert wird invariant gelesen und muss endlich sein
		if (!double.TryParse(ziffer, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert)
			|| double.IsNaN(wert) || double.IsInfinity(wert))
			return Fehler(anfang, "Zahl ausserhalb des Bereichs", out stelle, out fehler);
		stelle = 0; fehler = "";
		return true;
	}

	// nach jeder Zahl ist Leerraum und höchstens ein Komma zulässig; nach einem
	// Komma muss eine Zahl folgen
	private static bool Trenner(string s, ref int i, out int stelle, out string fehler)
	{
		Leerraum(s, ref i);
		if (i < s.Length && s[i] == ',')
		{
			i++;
			Leerraum(s, ref i);
			// Rejects "1,,2" and a trailing comma; "1 , 2" passes because whitespace is skipped
			// first.
			if (!BeginntZahl(s, i))
				return Fehler(i, "Nach dem Komma fehlt eine Zahl", out stelle, out fehler);
		}
		stelle = 0; fehler = "";
		return true;
	}

	private static bool BeginntZahl(string s, int i)
		=> i < s.Length && (IstZiffer(s[i]) || s[i] == '+' || s[i] == '-' || s[i] == '.');

	private static bool IstZiffer(char c) => c >= '0' && c <= '9';

	// Befehle sind lateinische Buchstaben; Buchstaben anderer Alphabete gelten nicht.
	private static bool IstAsciiBuchstabe(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

	private static void Leerraum(string s, ref int i)
	{
		while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\f'))
			i++;
	}

	private static bool Fehler(int i, string text, out int stelle, out string fehler)
	{
		stelle = i;
		fehler = text + ".";
		return false;
	}
}

namespace Wellavik.UI.Controls;

/// <summary>
/// JSON als <see cref="ICodeSprache"/> für Daten oder Einstellungen. Kommentare wie bei JSONC (<c>//</c> und <c>/* */</c>) werden ebenfalls erkannt.
/// Schlüssel in JSON werden als <see cref="CodeArt.Typ"/> eingefärbt, die Literale als Schlüsselwörter.
/// </summary>
public sealed class JsonSprache : ICodeSprache, ICodeVorschlaege
{
	private const int ZustandNormal = 0;
	private const int ZustandBlockkommentar = 1;

	private static readonly HashSet<string> Literale = new(StringComparer.Ordinal) { "true", "false", "null" };

	private JsonSprache()
	{
	}

	public static JsonSprache Json { get; } = new();

	public string Name => "JSON";

	public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
	{
		int i = 0;
		if (zustand == ZustandBlockkommentar)
		{
			int kommExt = BisKommentarEnde(z, 0, out bool komZu);
			if (kommExt > 0)
			{
				abschnitte.Add(new(0, kommExt, CodeArt.Kommentar));
			}
			i = kommExt;

			if (!komZu)
			{
				return ZustandBlockkommentar;
			}
		}

		while (i < z.Length)
		{
			char c = z[i];
			char naechstes = i + 1 < z.Length ? z[i + 1] : '\0';
			if (char.IsWhiteSpace(c))
			{
				i++;
				continue;
			}

			int anfang = i;
			if (c == '/' && naechstes == '/')
			{
				abschnitte.Add(new(i, z.Length - i, CodeArt.Kommentar));
				break;
			}

			if (c == '/' && naechstes == '*')
			{
				int ext = BisKommentarEnde(z, i + 2, out bool zu);
				abschnitte.Add(new(anfang, ext - anfang, CodeArt.Kommentar));
				i = ext;
				if (!zu)
				{
					return ZustandBlockkommentar;
				}
			}
			else if (c == '"')
			{
				// A string without a closing quote extends to the line end. A string followed by a
				// colon, after optional whitespace, is a key: in '"id" : 1' the colon after the
				// space marks '"id"' as Typ.
				i = BisZeichenkettenEnde(z, i + 1);
				int folge = i;
				while (folge < z.Length && char.IsWhiteSpace(z[folge]))
				{
					folge++;
				}

				bool schluessel = folge < z.Length && z[folge] == ':';
				abschnitte.Add(new(anfang, i - anfang, schluessel ? CodeArt.Typ : CodeArt.Zeichenkette));
			}
			else if (char.IsAsciiDigit(c) || (c == '-' && char.IsAsciiDigit(naechstes)))
			{
				// A minus only starts a number when a digit follows it; otherwise it falls through
				// to the one-character operator branch.
				i = Zahl(z, i);
				abschnitte.Add(new(anfang, i - anfang, CodeArt.Zahl));
			}
			else if (char.IsLetter(c))
			{
				while (i < z.Length && char.IsLetter(z[i]))
				{
					i++;
				}

				ReadOnlySpan<char> wort = z[anfang..i];
				CodeArt art = wort.SequenceEqual("true") || wort.SequenceEqual("false") || wort.SequenceEqual("null") ? CodeArt.Schluesselwort : CodeArt.Bezeichner;
				abschnitte.Add(new(anfang, i - anfang, art));
			}
			else
			{
				// Braces, brackets, commas, colons and any other unmatched character each become a
				// one-character span.
				abschnitte.Add(new(i, 1, CodeArt.Operator));
				i++;
			}
		}

		return ZustandNormal;
	}

	private static int BisKommentarEnde(ReadOnlySpan<char> z, int i, out bool zu)
	{
		while (i < z.Length)
		{
			if (z[i] == '*' && i + 1 < z.Length && z[i + 1] == '/')
			{
				zu = true;
				return i + 2;
			}

			i++;
		}

		zu = false;
		return z.Length;
	}

	private static int BisZeichenkettenEnde(ReadOnlySpan<char> z, int i)
	{
		while (i < z.Length)
		{
			// A backslash skips the following character, so an escaped quote does not end the
			// string.
			if (z[i] == '\\' && i + 1 < z.Length)
			{
				i += 2;
			}
			else
			{
				if (z[i] == '"')
				{
					return i + 1;
				}

				i++;
			}
		}

		return z.Length;
	}

	/// <summary>
	/// Consumes sign, digits, an optional fraction and an optional exponent; for "-1.5e+3" it
	/// advances over all seven characters.
	/// </summary>
	private static int Zahl(ReadOnlySpan<char> z, int i)
	{
		if (z[i] == '-')
		{
			i++;
		}

		while (i < z.Length && char.IsAsciiDigit(z[i]))
		{
			i++;
		}

		if (i < z.Length && z[i] == '.')
		{
			i++;
			while (i < z.Length && char.IsAsciiDigit(z[i]))
			{
				i++;
			}
		}

		if (i < z.Length && (z[i] == 'e' || z[i] == 'E'))
		{
			i++;
			if (i < z.Length && (z[i] == '+' || z[i] == '-'))
			{
				i++;
			}

			while (i < z.Length && char.IsAsciiDigit(z[i]))
			{
				i++;
			}
		}

		return i;
	}

	/// <summary>
	/// No typed character opens the suggestion list automatically.
	/// </summary>
	public bool IstAusloeser(char zeichen) => false;

	public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
	{
		ArgumentNullException.ThrowIfNull(ziel, nameof(ziel));
		foreach (string wort in Literale)
		{
			ziel.Add(new(wort, CodeVorschlagArt.Schluesselwort));
		}

		// After the three literals, adds document words made of letters, digits or underscores
		// that are at least three characters long and are not literals.
		Vorschlagshilfe.Dokumentwoerter(dokument, index, static c => char.IsLetterOrDigit(c) || c == '_', ziel, Literale, minLaenge: 3);
	}
}

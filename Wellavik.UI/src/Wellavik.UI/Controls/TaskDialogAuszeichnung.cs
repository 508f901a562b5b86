using System.Collections.Generic;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das kleine Markup der Dialogtexte: Es kennt nur Verweise der Form
/// <c>&lt;a href="adresse"&gt;Text&lt;/a&gt;</c>; alles andere bleibt Text.
/// </summary>
internal static class TaskDialogAuszeichnung
{
	/// <summary>
	/// This is the longest address accepted. A longer one leaves the whole link as plain text.
	/// </summary>
	public const int MaxAdresse = 2048;

	/// <summary>
	/// Ein Stück Text; bei einem Verweis trägt es dessen Adresse in <see cref="Href"/>.
	/// </summary>
	public readonly record struct Stueck(string Text, string? Href);

	/// <summary>
	/// Zerlegt den Text in Stücke aus einfachem Text und Verweisen.
	/// </summary>
	/// <param name="text">Der Auszeichnungstext.</param>
	/// <param name="erlaubt">Wie viele Verweise höchstens als solche übernommen werden.</param>
	/// <param name="ziel">Die Liste, an die die Stücke angehängt werden.</param>
	/// <param name="zuViele">Ob der Text mehr als <paramref name="erlaubt"/> Verweise enthielt.</param>
	/// <returns>Die Zahl der übernommenen Verweise.</returns>
	public static int Zerlege(string text, int erlaubt, List<Stueck> ziel, out bool zuViele)
	{
		zuViele = false;
		int gefunden = 0;
		int ausgabe = 0;
		int i = 0;

		while (i < text.Length)
		{
			int stelle = text.IndexOf('<', i);
			if (stelle < 0)
				break;

			i = stelle;
			if (!Passt(text, i, out string href, out string linktext, out int ende))
			{
				// This is not a link, so only this '<' is skipped. It stays in the pending plain
				// text.
				i++;
				continue;
			}

			// Beyond erlaubt, links stay literal text, but scanning goes on so zuViele is still
			// reported. With erlaubt 0, everything stays text.
			if (gefunden >= erlaubt)
			{
				zuViele = true;
				i++;
				continue;
			}

			if (i > ausgabe)
				ziel.Add(new(text[ausgabe..i], null));

			ziel.Add(new(linktext, href));
			gefunden++;
			i = ausgabe = ende;
		}

		if (ausgabe < text.Length)
			ziel.Add(new(text[ausgabe..], null));

		return gefunden;
	}

	/// <summary>
	/// Prüft, ob ab <paramref name="start"/> ein vollständiger Verweis steht, und liefert seine Teile.
	/// </summary>
	private static bool Passt(string text, int start, out string href, out string linktext, out int ende)
	{
		ReadOnlySpan<char> span = text;
		int i = start + 1;

		href = "";
		linktext = "";
		ende = start;

		if (i >= span.Length || (span[i] != 'a' && span[i] != 'A'))
			return false;
		i++;

		// Nach dem Tag-Namen muss Leerraum folgen.
		int anfang = i;
		for (; i < span.Length && char.IsWhiteSpace(span[i]); i++)
		{
		}
		// At least one whitespace character is required, so "<abbr" is not taken for a link.
		if (i == anfang)
			return false;

		if (!span[i..].StartsWith("href".AsSpan(), StringComparison.OrdinalIgnoreCase))
			return false;
		i += 4;

		for (; i < span.Length && char.IsWhiteSpace(span[i]); i++)
		{
		}
		if (i >= span.Length || span[i] != '=')
			return false;
		i++;

		for (; i < span.Length && char.IsWhiteSpace(span[i]); i++)
		{
		}
		if (i >= span.Length || (span[i] is not '"' and not '\''))
			return false;

		char anfuehrung = span[i++];
		// The closing quote is searched for within at most MaxAdresse + 1 characters, so an
		// address can hold up to 2048 characters. With i = 10, a quote at index 2058 still
		// matches.
		int ende2 = Math.Min(span.Length, i + MaxAdresse + 1);
		int schluss = span[i..ende2].IndexOf(anfuehrung);
		if (schluss < 0)
			return false;

		string adresse = span[i..(i + schluss)].ToString();
		i += schluss + 1;

		for (; i < span.Length && char.IsWhiteSpace(span[i]); i++)
		{
		}
		if (i >= span.Length || span[i] != '>')
			return false;
		i++;

		int texte = span[i..].IndexOf('<');
		// Link text runs to the next '<', which must start "</a>". Empty link text or a missing
		// '<' fails, so link text cannot contain markup.
		if (texte <= 0)
			return false;
		int stelle = i + texte;

		if (!span[stelle..].StartsWith("</a>".AsSpan(), StringComparison.OrdinalIgnoreCase))
			return false;

		href = adresse;
		linktext = span[i..stelle].ToString();
		ende = stelle + 4;
		return true;
	}
}

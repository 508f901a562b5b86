/*
 * Converts between a Markdown subset and a FlowDocument in both directions. Lies splits the text
 * into lines and walks them once with a shared index. For each line it picks one case: code fence,
 * heading, quote, table, list item, list continuation or plain paragraph. Plain lines collect in a
 * buffer that AbsatzFertig flushes, and open lists sit on a stack of (indent, List) pairs. Inline
 * markup goes through Absatz and the recursive string Inlines. Schreibe walks the blocks
 * recursively and recognizes code blocks, quotes and headings by the local values Lies sets
 * (monospace font, left border, font size and weight), escaping text that Lies would otherwise
 * read as markup.
 */
using System.Globalization;
using System.Text;
using CMedia = Wellavik.UI.Media;
using CText = Wellavik.UI.Controls;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Liest und schreibt Markdown für Dokumente.
/// </summary>
/// <remarks>
/// <para>
/// Gelesen werden Überschriften, Aufzählungen, Nummerierungen, Zitate, Tabellen, Verweise,
/// Kursiv, Fett, Durchgestrichen, Inline-Code und Codeblöcke.
/// Alles andere bleibt neutraler Text.
/// </para>
/// </remarks>
public static class DokumentMarkdown
{
	/// <summary>
	/// Längere Eingaben werden beim Einlesen abgeschnitten.
	/// </summary>
	public const int MaxLaenge = 20000000;

	/// <summary>
	/// Tiefer als bis zu dieser Ebene werden Listen nicht verschachtelt.
	/// </summary>
	public const int MaxListenTiefe = 16;

	/// <summary>
	/// Liest ein Markdown-Dokument in ein Dokument ein.
	/// </summary>
	public static FlowDocument Lies(string markdown)
	{
		// A null input throws; an empty string passes and ends as a document with one empty
		// Paragraph.
		ArgumentNullException.ThrowIfNull(markdown);

		if (markdown.Length > MaxLaenge)
		{
			// The cut counts UTF-16 chars, and the remainder is dropped silently rather than
			// rejected.
			markdown = markdown[..MaxLaenge];
		}

		FlowDocument dokument = new() { PagePadding = new Thickness(0) };

		// CRLF is replaced before lone CR, so "a\r\nb" yields two lines, not three with an empty
		// one between.
		string[] zeilen = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
		int i = 0;

		StringBuilder absatz = new();
		// Flushes the buffered plain lines into one Paragraph. Every branch that starts another
		// kind of block calls it first, so pending text lands before that block.
		void AbsatzFertig()
		{
			if (absatz.Length == 0)
			{
				return;
			}

			dokument.Blocks.Add(Absatz(absatz.ToString()));
			absatz.Clear();
		}

		// Stack of open lists, innermost last; Einzug is the leading-whitespace count of the line
		// that opened each list.
		List<(int Einzug, List Liste)> listen = [];

		while (i < zeilen.Length)
		{
			string zeile = zeilen[i];

			string eingezogen = zeile.TrimStart();
			int einzug = zeile.Length - eingezogen.Length;

			if (eingezogen.Length == 0)
			{
				AbsatzFertig();

				// A blank line closes the lists only if the next line is not a list item, so "-
				// a", "", "- b" stays one list.
				if (i + 1 < zeilen.Length && !IstListe(zeilen[i + 1].TrimStart(), out _, out _))
				{
					listen.Clear();
				}

				i++;
				continue;
			}

			// Codeblöcke.
			if (eingezogen.StartsWith("```", StringComparison.Ordinal) || eingezogen.StartsWith("~~~", StringComparison.Ordinal))
			{
				AbsatzFertig();
				listen.Clear();
				// Only a line starting with the same three characters closes the block, so "~~~"
				// inside a ``` block stays content. Without a closing fence the block takes the
				// rest of the input.
				string begrenzer = eingezogen[..3];

				Paragraph code = new()
				{
					FontFamily = "monospace",
					Background = new CMedia.SolidColorBrush(CMedia.Color.FromRgb(244, 244, 244)),
				};

				i++;
				bool ersteZeile = true;
				// Lines are kept untrimmed and unparsed. A LineBreak goes between lines, never
				// after the last, and an empty line contributes only its break.
				while (i < zeilen.Length && !zeilen[i].TrimStart().StartsWith(begrenzer, StringComparison.Ordinal))
				{
					if (!ersteZeile)
					{
						code.Inlines.Add(new LineBreak());
					}

					if (zeilen[i].Length > 0)
					{
						code.Inlines.Add(new Run(zeilen[i]));
					}

					ersteZeile = false;
					i++;
				}

				dokument.Blocks.Add(code);
				// Skips the closing fence; at end of input this only moves i past the length,
				// which ends the outer loop.
				i++;
				continue;
			}

			// Überschriften.
			if (eingezogen[0] == '#')
			{
				int ebenen = 0;
				// Counts at most 7 hashes, and 7 fails the test below. So "####### x", like "#tag"
				// without a space, falls through to the later cases.
				while (ebenen < eingezogen.Length && eingezogen[ebenen] == '#' && ebenen < 7)
				{
					ebenen++;
				}

				if (ebenen <= 6 && (ebenen == eingezogen.Length || eingezogen[ebenen] == ' '))
				{
					AbsatzFertig();
					listen.Clear();

					// Abschließende Rauten gehören nicht zum Text, wie bei GitHub.
					string titel = eingezogen[ebenen..].Trim();
					// Trailing hashes are dropped only if nothing else remains or a space precedes
					// them: "Titel ##" becomes "Titel", while "C#" stays "C#".
					string ohneRauten = titel.TrimEnd('#');
					if (ohneRauten.Length == 0 || ohneRauten.EndsWith(' '))
					{
						titel = ohneRauten.TrimEnd();
					}

					Paragraph kopf = Absatz(titel);
					kopf.FontWeight = 700;
					// Bloecke maps these sizes back to hash counts through >= thresholds, so the
					// values must stay in step with that switch.
					kopf.FontSize = ebenen switch { 1 => 32, 2 => 24, 3 => 19, 4 => 16, 5 => 13, _ => 11 };
					dokument.Blocks.Add(kopf);
					i++;
					continue;
				}
			}

			// Zitate, zusammenhängend.
			if (eingezogen.StartsWith('>'))
			{
				AbsatzFertig();
				listen.Clear();

				StringBuilder zitat = new();

				// Takes every following line that starts with '>' after its indent. One '>' and
				// one optional space are removed, so "> > x" keeps "> x" as text. The lines are
				// joined with \n, and Absatz then decides between soft and hard breaks.
				while (i < zeilen.Length && zeilen[i].TrimStart().StartsWith('>'))
				{
					string aussen = zeilen[i].TrimStart()[1..];
					if (aussen.StartsWith(' '))
					{
						aussen = aussen[1..];
					}

					if (zitat.Length > 0)
					{
						zitat.Append('\n');
					}

					zitat.Append(aussen);
					i++;
				}

				Paragraph absatzZitat = Absatz(zitat.ToString());
				absatzZitat.Margin = new Thickness(24, 0, 0, 12);
				absatzZitat.BorderBrush = new CMedia.SolidColorBrush(CMedia.Color.FromRgb(204, 204, 204));
				absatzZitat.BorderThickness = new Thickness(3, 0, 0, 0);
				absatzZitat.Padding = new Thickness(8, 0, 0, 0);

				dokument.Blocks.Add(absatzZitat);
				// No i++ here, because the inner loop has already moved past the quote.
				continue;
			}

			// Tabellen.
			if (eingezogen.StartsWith('|') && i + 1 < zeilen.Length && IstTrennzeile(zeilen[i + 1]))
			{
				AbsatzFertig();
				listen.Clear();

				Table tabelle = new() { CellSpacing = 0 };
				TableRowGroup gruppe = new();
				tabelle.RowGroups.Add(gruppe);

				gruppe.Rows.Add(Zeile(eingezogen, true));
				i += 2;

				while (i < zeilen.Length && zeilen[i].TrimStart().StartsWith('|'))
				{
					// Body rows continue while lines start with '|'; their cell count is not
					// compared with the header's.
					gruppe.Rows.Add(Zeile(zeilen[i++].Trim(), false));
				}

				dokument.Blocks.Add(tabelle);
				continue;
			}

			// Listen.
			if (IstListe(eingezogen, out TextMarkerStyle marke, out int textAb))
			{
				AbsatzFertig();

				// Pops lists indented deeper than this item, so a dedented item returns to the
				// list with equal or smaller indent.
				while (listen.Count > 0 && listen[^1].Einzug > einzug)
				{
					listen.RemoveAt(listen.Count - 1);
				}

				// Begrenzt die Verschachtelung, damit tief eingerückte Zeilen keine
				// unzähligen Ebenen bauen.
				if (listen.Count >= MaxListenTiefe && listen[^1].Einzug < einzug)
				{
					einzug = listen[^1].Einzug;
				}

				// A new list starts when none is open, when the item is indented deeper, or when
				// the marker style changes, e.g. "1." after "-".
				if (listen.Count == 0 || listen[^1].Einzug < einzug || listen[^1].Liste.MarkerStyle != marke)
				{
					if (listen.Count > 0 && listen[^1].Einzug == einzug)
					{
						// Eine Liste gleichen Einzugs, aber anderer Marke, wird abgelöst.
						listen.RemoveAt(listen.Count - 1);
					}

					List liste = new()
					{
						MarkerStyle = marke,
						Margin = new Thickness(0, 0, 0, listen.Count == 0 ? 12 : 0),
					};

					// textAb - 2 is the digit count, since textAb = digits + delimiter + space:
					// "3. x" gives textAb 4, parses "3" and sets StartIndex 3. At most 9 digits
					// always fit in an int.
					if (marke == TextMarkerStyle.Decimal && int.TryParse(eingezogen.AsSpan(0, textAb - 2), CultureInfo.InvariantCulture, out int erster))
					{
						liste.StartIndex = erster;
					}

					if (listen.Count == 0)
					{
						dokument.Blocks.Add(liste);
					}
					else if (listen[^1].Liste.ListItems.Count > 0)
					{
						// A nested list hangs in the last item of its parent list. Each list
						// pushed here gets its first item at once below.
						listen[^1].Liste.ListItems[^1].Blocks.Add(liste);
					}
					else
					{
						dokument.Blocks.Add(liste);
					}

					listen.Add((einzug, liste));
				}

				Paragraph eintrag = Absatz(eingezogen[textAb..]);
				eintrag.Margin = new Thickness(0, 0, 0, 4);
				listen[^1].Liste.ListItems.Add(new ListItem(eintrag));

				i++;
				continue;
			}

			// Fortsetzungszeile eines Listeneintrags.
			if (listen.Count > 0 && einzug > 0 && absatz.Length == 0)
			{
				if (listen[^1].Liste.ListItems[^1].Blocks[^1] is Paragraph vorhandenerAbsatz)
				{
					vorhandenerAbsatz.Inlines.Add(new Run(" "));
					foreach (Inline x in Inlines(eingezogen))
					{
						vorhandenerAbsatz.Inlines.Add(x);
					}
				}

				i++;
				continue;
			}

			// Der neutrale Fall: Ein Absatz.
			listen.Clear();

			if (absatz.Length > 0)
			{
				absatz.Append('\n');
			}

			absatz.Append(zeile);
			i++;
		}

		AbsatzFertig();

		if (dokument.Blocks.Count == 0)
		{
			// Guarantees callers at least one block.
			dokument.Blocks.Add(new Paragraph());
		}

		return dokument;

		// Ob eine Zeile die Strich-Zeile einer Tabelle ist.
		static bool IstTrennzeile(string z)
		{
			// Accepts only spaces, dashes, colons and pipes with at least one dash: "| --- | :-:
			// |" qualifies, "|   |" does not.
			string t = z.Trim();
			if (!t.StartsWith('|'))
			{
				return false;
			}

			foreach (char c in t)
			{
				if (c != ' ' && c != '-' && c != ':' && c != '|')
				{
					return false;
				}
			}

			return t.Contains('-');
		}

		// Tabellenzeile in Zellen zerlegen.
		static TableRow Zeile(string z, bool kopf)
		{
			TableRow zeile = new();
			List<string> zellen = [];

			string ausschnitt = z.Trim();
			if (ausschnitt.StartsWith('|'))
			{
				ausschnitt = ausschnitt[1..];
			}

			// The outer pipe is dropped unless it is escaped as "\|".
			if (ausschnitt.EndsWith('|') && !ausschnitt.EndsWith("\\|", StringComparison.Ordinal))
			{
				ausschnitt = ausschnitt[..^1];
			}

			StringBuilder zelle = new();
			for (int i = 0; i < ausschnitt.Length; i++)
			{
				// An escape pair is copied with its backslash, so "a \| b" stays in one cell;
				// Inlines later removes the backslash.
				if (ausschnitt[i] == '\\' && i + 1 < ausschnitt.Length)
				{
					zelle.Append(ausschnitt, i, 2);
					i++;
				}
				else if (ausschnitt[i] == '|')
				{
					zellen.Add(zelle.ToString());
					zelle.Clear();
				}
				else
				{
					zelle.Append(ausschnitt[i]);
				}
			}

			// The text after the last pipe becomes the final cell; a row of just "|" gives one
			// empty cell.
			zellen.Add(zelle.ToString());

			foreach (string x in zellen)
			{
				Paragraph absatz = Absatz(x.Trim());
				if (kopf)
				{
					absatz.FontWeight = 700;
				}

				// In der Zelle rückt der Absatz hinterher ohnehin ein. Mehr außen dran
				// ließe jede Zelle ihren Inhalt versetzt anfangen.
				absatz.Margin = new Thickness(0);

				zeile.Cells.Add(new TableCell(absatz)
				{
					BorderBrush = new CMedia.SolidColorBrush(CMedia.Color.FromRgb(204, 204, 204)),
					BorderThickness = new Thickness(1),
				});
			}

			return zeile;
		}
	}

	// Marke und Länge der Aufzählungskennung am Zeilenanfang, oder nichts.
	private static bool IstListe(string t, out TextMarkerStyle marke, out int textAb)
	{
		marke = TextMarkerStyle.None;
		textAb = 0;

		// A bullet needs the marker followed by a space. A line of three or more chars made only
		// of '*', '-' and spaces, e.g. "* * *" or "- -", is a rule and not a list.
		if (t.Length >= 2 && (t[0] is '-' or '*' or '+') && t[1] == ' ')
		{
			// Eine waagrechte Trennlinie wie "* * *" ist keine Aufzählung.
			if (t.Length < 3 || !t.TrimEnd().All(c => c is ' ' or '*' or '-'))
			{
				marke = TextMarkerStyle.Disc;
				textAb = 2;
				return true;
			}
		}

		int ziffern = 0;
		// Up to 9 digits, then ')' or '.' and a space: "10) x" gives ziffern 2 and textAb 4. A
		// tenth digit fails the delimiter test.
		while (ziffern < t.Length && ziffern < 9 && char.IsAsciiDigit(t[ziffern]))
		{
			ziffern++;
		}

		if (ziffern > 0 && ziffern + 1 < t.Length && t[ziffern] is ')' or '.' && t[ziffern + 1] == ' ')
		{
			int textStart = ziffern + 2;

			marke = TextMarkerStyle.Decimal;
			textAb = textStart;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Each \n-separated line is inline-parsed after trimming its end. Between lines goes a
	/// LineBreak for a hard break, else a space Run: "a  \nb" gives Run a, LineBreak, Run b, while
	/// "a\nb" gives a, " ", b.
	/// </summary>
	private static Paragraph Absatz(string text)
	{
		Paragraph absatz = new();

		string[] zeilen = text.Split('\n');

		for (int i = 0; i < zeilen.Length; i++)
		{
			string z = zeilen[i];

			// Zwei Leerzeichen oder ein Schrägstrich am Ende machen hier einen erzwungenen
			// Zeilenumbruch, wie in Markdown selbst.
			bool harterUmbruch = i < zeilen.Length - 1 && (z.EndsWith("  ", StringComparison.Ordinal) || z.EndsWith('\\'));
			if (z.EndsWith('\\') && harterUmbruch)
			{
				z = z[..^1];
			}

			foreach (Inline x in Inlines(z.TrimEnd()))
			{
				absatz.Inlines.Add(x);
			}

			if (i < zeilen.Length - 1)
			{
				absatz.Inlines.Add(harterUmbruch ? new LineBreak() : new Run(" "));
			}
		}

		return absatz;
	}

	/// <summary>
	/// Scans left to right; plain characters collect in sb, and Fertig turns them into one Run
	/// before each formatted element.
	/// </summary>
	private static List<Inline> Inlines(string text)
	{
		List<Inline> liste = [];

		StringBuilder sb = new();

		void Fertig()
		{
			if (sb.Length > 0)
			{
				liste.Add(new Run(sb.ToString()));
			}

			sb.Clear();
		}

		int i = 0;
		while (i < text.Length)
		{
			char c = text[i];

			// Maskiertes Satzzeichen.
			if (c == '\\' && i + 1 < text.Length && "\\`*_{}[]()#+-.!|~>".Contains(text[i + 1]))
			{
				sb.Append(text[i + 1]);
				i += 2;
				continue;
			}

			// Inline-Code.
			if (c == '`')
			{
				// Code content up to the next backtick is taken literally, with no unescaping. An
				// unmatched backtick stays plain text.
				int ziel = text.IndexOf('`', i + 1);
				if (ziel > i)
				{
					Fertig();
					liste.Add(new Run(text[(i + 1)..ziel])
					{
						FontFamily = "monospace",
						Background = new CMedia.SolidColorBrush(CMedia.Color.FromRgb(240, 240, 240)),
					});
					i = ziel + 1;
					continue;
				}
			}

			// Verweis.
			if (c == '[')
			{
				// A link needs "](" right after the closing bracket and a target that parses as an
				// absolute http, https or mailto URI. Otherwise '[' stays plain, and scanning goes
				// on character by character.
				int ende = text.IndexOf(']', i + 1);
				if (ende > i && ende + 1 < text.Length && text[ende + 1] == '(')
				{
					int klammerZu = text.IndexOf(')', ende + 2);
					if (klammerZu > ende && Uri.TryCreate(text[(ende + 2)..klammerZu].Trim(), UriKind.Absolute, out Uri? ziel)
						&& ziel.Scheme is "http" or "https" or "mailto")
					{
						Fertig();
						Hyperlink verweis = new() { NavigateUri = ziel };
						foreach (Inline x in Inlines(text[(i + 1)..ende]))
						{
							verweis.Inlines.Add(x);
						}

						liste.Add(verweis);
						i = klammerZu + 1;
						continue;
					}
				}
			}

			// Paarweise Auszeichnungen, längste zuerst, damit "**" ein "*" in sich nicht verschluckt.
			bool ausgezeichnet = false;
			// Longer markers are tried first, so "**" is matched before "*" can take its first
			// star.
			foreach ((string zeichen, char art) in (ReadOnlySpan<(string Zeichen, char Art)>)[("**", 'b'), ("__", 'b'), ("~~", 's'), ("*", 'i'), ("_", 'i')])
			{
				if (string.CompareOrdinal(text, i, zeichen, 0, zeichen.Length) != 0)
				{
					continue;
				}

				int ziel = text.IndexOf(zeichen, i + zeichen.Length, StringComparison.Ordinal);
				// Needs a closing marker with at least one char between: "**a**" matches with ziel
				// 3, while "****" and an unclosed "**" stay plain.
				if (ziel <= i + zeichen.Length - 1 || ziel == i + zeichen.Length)
				{
					continue;
				}

				// Ein einzelner Unterstrich innerhalb eines Wortes verbindet nur Wortteile,
				// etwa in Dateinamen. Genauso unter GitHub Flavored Markdown.
				if (art == 'i' && zeichen == "_" && i > 0 && char.IsLetterOrDigit(text[i - 1]))
				{
					continue;
				}

				Fertig();
				Span akzent = art switch { 'b' => new Bold(), 's' => new Span { TextDecorations = CText.TextDecorations.Strikethrough }, _ => new Italic() };
				// The content is parsed recursively, so "**a *b* c**" yields Bold containing an
				// Italic "b".
				foreach (Inline x in Inlines(text[(i + zeichen.Length)..ziel]))
				{
					akzent.Inlines.Add(x);
				}

				liste.Add(akzent);
				i = ziel + zeichen.Length;
				ausgezeichnet = true;
				break;
			}

			if (ausgezeichnet)
			{
				continue;
			}

			sb.Append(c);
			i++;
		}

		Fertig();
		return liste;
	}

	/// <summary>
	/// Schreibt ein Dokument als Markdown.
	/// </summary>
	public static string Schreibe(FlowDocument dokument)
	{
		ArgumentNullException.ThrowIfNull(dokument);

		StringBuilder sb = new();
		Bloecke(sb, dokument.Blocks, 0, "");
		// Trailing newlines collapse to exactly one; an empty document gives "\n".
		return sb.ToString().TrimEnd('\n') + "\n";
	}

	// Schreibt die Blöcke mit dem Einzug, den ihre Verschachtelung mitbringt.
	private static void Bloecke(StringBuilder sb, BlockCollection bloecke, int tiefe, string einzug)
	{
		// Caps recursion at 64; Sections add 1 per level and lists 2, and deeper blocks are
		// omitted.
		if (tiefe >= MaxListenTiefe * 4)
		{
			return;
		}

		foreach (Block block in bloecke)
		{
			if (block is Paragraph paragraph)
			{
				// Codeblock: Schriftfamilie Monospace.
				if (paragraph.TryReadLocalValue(TextElement.FontFamilyProperty, out string? schrift) && schrift == "monospace")
				{
					sb.Append(einzug).Append("```\n");

					StringBuilder code = new();
					foreach (Inline x in paragraph.Inlines)
					{
						code.Append(x is Run r ? r.Text : x is LineBreak ? "\n" : "");
					}

					foreach (string zeile in code.ToString().Split('\n'))
					{
						sb.Append(einzug).Append(zeile).Append('\n');
					}

					sb.Append(einzug).Append("```\n\n");
					continue;
				}

				// Das Zitat ist der einzige Absatz mit einer Linie links.
				if (paragraph.BorderThickness.Left > 0)
				{
					// A LineBreak renders as "  \n", so each hard-broken line gets its own "> "
					// and keeps the two trailing spaces. Soft breaks from Lies were space Runs, so
					// those lines come out joined.
					foreach (string zeile in Inlines(paragraph.Inlines).Split('\n'))
					{
						sb.Append(einzug).Append("> ").Append(zeile).Append('\n');
					}

					sb.Append('\n');
					continue;
				}

				double grad = Ueberschrift(paragraph);

				// The thresholds match Lies's sizes; a bold size 20 becomes "###", and anything
				// below 11 stays a plain paragraph.
				string kopf = grad switch
				{
					>= 32 => "# ",
					>= 24 => "## ",
					>= 19 => "### ",
					>= 16 => "#### ",
					>= 13 => "##### ",
					>= 11 => "###### ",
					_ => "",
				};

				// For headings, bold runs are not wrapped again, and Zeilenanfang is skipped
				// because the hashes already lead the line.
				string inhalt = Inlines(paragraph.Inlines, 0, kopf.Length > 0);

				// Ein neutraler Absatz darf beim nächsten Einlesen nicht als Markdown gelesen werden.
				if (kopf.Length == 0)
				{
					inhalt = Zeilenanfang(inhalt);
				}

				// Inner newlines get the indent again, so continuation lines stay inside their
				// list context.
				sb.Append(einzug).Append(kopf).Append(inhalt.Replace("\n", "\n" + einzug, StringComparison.Ordinal)).Append("\n\n");
				continue;
			}

			if (block is Section section)
			{
				// Abschnitte werden flach in die Reihenfolge der Blöcke geschrieben.
				Bloecke(sb, section.Blocks, tiefe + 1, einzug);
				continue;
			}

			if (block is List liste)
			{
				Liste(sb, liste, tiefe, einzug);
				sb.Append('\n');
				continue;
			}

			if (block is Table tabelle)
			{
				// The first row of the first group is the header, followed by a separator with one
				// " --- |" per header cell.
				bool kopf = true;
				foreach (TableRowGroup gruppe in tabelle.RowGroups)
				{
					foreach (TableRow zeile in gruppe.Rows)
					{
						sb.Append(einzug).Append('|');
						foreach (TableCell zelle in zeile.Cells)
						{
							StringBuilder zt = new();
							foreach (Block b in zelle.Blocks)
							{
								if (b is Paragraph x)
								{
									zt.Append(Inlines(x.Inlines, 0));
								}
							}

							// Pipes are escaped, and hard breaks turn into spaces because a table
							// row must stay on one line. Cell blocks other than paragraphs are
							// skipped.
							sb.Append(' ').Append(zt.ToString().Replace("|", "\\|", StringComparison.Ordinal).Replace("  \n", " ", StringComparison.Ordinal)).Append(" |");
						}

						sb.Append('\n');

						if (kopf)
						{
							sb.Append(einzug).Append('|');
							for (int i = 0; i < zeile.Cells.Count; i++)
							{
								sb.Append(" --- |");
							}

							sb.Append('\n');
							kopf = false;
						}
					}
				}

				sb.Append('\n');
			}
		}
	}

	// Die Kennung fällt je nach Zahl kürzer oder länger aus, die nachstehende Einrückung
	// muss mitwachsen, sonst rückt der daruntergesetzte Text weiter aus, als der Eintrag
	// anfängt.
	private static void Liste(StringBuilder sb, List l, int tiefe, string einzug)
	{
		if (tiefe >= MaxListenTiefe * 4)
		{
			return;
		}

		int zaehler = l.StartIndex;
		foreach (ListItem eintrag in l.ListItems)
		{
			// Marker styles ordered before LowerRoman write "- "; all others are numbered from
			// StartIndex, so "9. " and "10. " need different widths of innen.
			string kennung = (l.MarkerStyle < TextMarkerStyle.LowerRoman) ? "- " : (zaehler++).ToString(CultureInfo.InvariantCulture) + ". ";
			string innen = einzug + new string(' ', kennung.Length);
			sb.Append(einzug).Append(kennung);

			bool anfang = true;
			foreach (Block x in eintrag.Blocks)
			{
				if (x is Paragraph a)
				{
					// The first paragraph goes on the marker line, and later blocks and
					// continuation lines are indented with innen. An item with no blocks writes a
					// bare marker line.
					string text = Zeilenanfang(Inlines(a.Inlines)).Replace("\n", "\n" + innen, StringComparison.Ordinal);
					sb.Append(anfang ? "" : innen).Append(text).Append('\n');
				}
				else if (x is List ul)
				{
					// A nested list as first block needs a newline after the marker, since the
					// list writes its own indent.
					if (anfang)
					{
						sb.Append('\n');
					}

					Liste(sb, ul, tiefe + 2, innen);
				}

				anfang = false;
			}

			if (anfang)
			{
				sb.Append('\n');
			}
		}
	}

	// Maskiert, was am Zeilenanfang beim nächsten Einlesen als Markdown gelesen würde.
	private static string Zeilenanfang(string text)
	{
		// Leading markup characters get a backslash. Each of them is in Lies's escape set, so the
		// next read removes it.
		if (text.Length == 0)
		{
			return text;
		}

		// Überschrift, Aufzählung, Zitat oder Tabelle.
		if (text[0] is '#' or '-' or '+' or '>' or '|')
		{
			return "\\" + text;
		}

		// Nummerierung.
		int ziffern = 0;
		while (ziffern < text.Length && char.IsAsciiDigit(text[ziffern]))
		{
			ziffern++;
		}

		// Escapes the delimiter of a leading number: "1. x" becomes "1\. x", which IstListe
		// rejects and Inlines then unescapes.
		return ziffern > 0 && ziffern < text.Length && text[ziffern] is ')' or '.'
			? text[..ziffern] + "\\" + text[ziffern..]
			: text;
	}

	// Die Schriftgröße, die ein Absatz als Überschrift trägt, oder 0.
	private static double Ueberschrift(Paragraph p)
	{
		// A local font size with weight >= 600 counts directly, even below 11; Bloecke's switch
		// then still writes a plain paragraph.
		if (p.TryReadLocalValue(TextElement.FontSizeProperty, out double groesse) && p.FontWeight >= 600)
		{
			return groesse;
		}

		// Sonst zählt der Absatz nur als Überschrift, wenn jedes Zeichen fett und
		// gleich groß, mindestens 13, ist.
		double groesste = 0;
		bool alle = true;
		bool einer = false;

		// Starting from NaN and -1 makes runs without an explicit size or weight fail, since NaN
		// >= 13 is false. Every non-empty run must be bold, at least 13 and the same size as the
		// one before; the last size is returned, and 0 if there are no runs.
		void Pruefe(InlineCollection inlines, double geerbteGroesse, int geerbtesGewicht, int tiefe)
		{
			if (tiefe > 64)
			{
				return;
			}

			foreach (Inline x in inlines)
			{
				// Größe und Gewicht hier je durchreichen, denn ein Kind ohne eigene
				// Angabe erbt die des Elternteils.
				double groesseHier = x.TryReadLocalValue(TextElement.FontSizeProperty, out double d) ? d : geerbteGroesse;
				int gewicht = x.TryReadLocalValue(TextElement.FontWeightProperty, out int g) ? g : geerbtesGewicht;

				if (x is Span s)
				{
					Pruefe(s.Inlines, groesseHier, gewicht, tiefe + 1);
				}
				else if (x is Run r && !string.IsNullOrEmpty(r.Text))
				{
					if (gewicht < 600 || !(groesseHier >= 13) || einer && groesseHier != groesste)
					{
						alle = false;
					}

					einer = true;
					groesste = groesseHier;
				}
			}
		}

		Pruefe(p.Inlines, double.NaN, -1, 0);

		return alle ? groesste : 0;
	}

	private static string Inlines(InlineCollection inlines, int tiefe = 0, bool ohneFett = false)
	{
		// Die Rekursion über verschachtelte Inline-Elemente wird begrenzt.
		if (tiefe > 64)
		{
			return "";
		}

		StringBuilder sb = new();

		foreach (Inline x in inlines)
		{
			// Wrappers are applied as code, link, strike, italic, then bold, so bold ends
			// outermost: a bold italic run becomes "***x***".
			string text = x switch
			{
				Run r => Maskiere(r.Text),
				LineBreak => "  \n",
				Span s => Inlines(s.Inlines, tiefe + 1, ohneFett),
				_ => "",
			};

			// Code uses the raw text without escaping, matching how Lies reads code. A run
			// containing a backtick falls back to escaped plain text.
			if (x is Run lauf && lauf.TryReadLocalValue(TextElement.FontFamilyProperty, out string? schrift) && schrift == "monospace" && !lauf.Text.Contains('`'))
			{
				text = "`" + lauf.Text + "`";
			}

			if (x is Hyperlink hyperlink)
			{
				// The link text is the already converted content; the URI is written in its string
				// form.
				text = "[" + text + "](" + hyperlink.NavigateUri + ")";
			}

			if (x.TryReadLocalValue(Inline.TextDecorationsProperty, out CText.TextDecorations dekoration) && (dekoration & CText.TextDecorations.Strikethrough) != 0)
			{
				text = "~~" + text + "~~";
			}

			if (x.TryReadLocalValue(TextElement.FontStyleProperty, out FontStyle stil) && stil == FontStyle.Italic)
			{
				text = "*" + text + "*";
			}

			// Fett, das der Absatz selbst als Überschrift mitbrachte, bleibt eine Sache des
			// Blocks und wird nicht noch einmal ausgezeichnet.
			if (!ohneFett && x.TryReadLocalValue(TextElement.FontWeightProperty, out int fett) && fett >= 600)
			{
				text = "**" + text + "**";
			}

			sb.Append(text);
		}

		return sb.ToString();
	}

	// Sonderzeichen, die im neutralen Text Kursiv, Fett, Code oder Verweis wären.
	private static string Maskiere(string text)
	{
		StringBuilder sb = new(text.Length);

		foreach (char c in text)
		{
			// These are the characters Lies's Inlines reads as emphasis, code, link or escape.
			// Each is in its escape set, so the backslash disappears on re-read.
			if (c is '*' or '_' or '`' or '~' or '[' or ']' or '\\')
			{
				sb.Append('\\');
			}

			sb.Append(c);
		}

		return sb.ToString();
	}

}

using System.Globalization;
using System.Text;
using Wellavik.UI.Controls.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>
/// Setzt Text zu einem <see cref="TextLayout"/>: Glyphen aus der Zeichentabelle, für fehlende Zeichen eine Ersatzschrift
/// der Bibliothek, Umbruch an Wortgrenzen innerhalb einer Breite, Ausrichtung und die Sichtreihenfolge gemischter
/// Leserichtungen.
/// </summary>
public sealed class TextFormatierer
{
	/// <summary>Ein Tabulator ist so breit wie so viele Leerzeichen.</summary>
	private const int Tabulatorbreite = 4;

	private const double Toleranz = 1e-9;

	private readonly Schriftbibliothek? _bibliothek;

	/// <param name="bibliothek">Die Bibliothek für Ersatzschriften; ohne sie bleiben fehlende Zeichen Ersatzglyphen.</param>
	public TextFormatierer(Schriftbibliothek? bibliothek)
	{
		_bibliothek = bibliothek;
	}

	/// <summary>Ob die Absätze von rechts nach links laufen (die Grundrichtung für Zeilen und Ausrichtung).</summary>
	public bool AbsatzRechtsNachLinks { get; set; }

	/// <summary>Setzt den Text in einer Schrift und Größe.</summary>
	/// <param name="maxBreite">Die Breite, an der umbrochen wird; unendlich für keinen Umbruch.</param>
	public TextLayout Formatiere(string text, Schrift schrift, double groesse, double maxBreite = double.PositiveInfinity,
		TextAusrichtung ausrichtung = TextAusrichtung.Leading)
		=> Formatiere(text, [new TextAbschnitt(text?.Length ?? 0, schrift, groesse)], maxBreite, ausrichtung);

	/// <summary>
	/// Setzt den Text mit wechselnden Schriften: die Abschnitte folgen einander im Text, Zeichen hinter dem letzten
	/// gehören zu ihm.
	/// </summary>
	/// <param name="maxBreite">Die Breite, an der umbrochen wird; unendlich für keinen Umbruch.</param>
	public TextLayout Formatiere(string text, ReadOnlySpan<TextAbschnitt> abschnitte, double maxBreite = double.PositiveInfinity,
		TextAusrichtung ausrichtung = TextAusrichtung.Leading)
	{
		if (abschnitte.Length == 0) throw new ArgumentException("Mindestens ein Abschnitt ist nötig.", nameof(abschnitte));
		text ??= "";
		int n = text.Length;
		var zeichen = new Zeichen[n];
		Glyphen(text, abschnitte, zeichen);

		var summe = new double[n + 1];
		for (int i = 0; i < n; i++) summe[i + 1] = summe[i] + zeichen[i].Vorschub;

		bool umbrechen = double.IsFinite(maxBreite);
		// Eine leere Zeile misst mit der Schrift vor ihr, ein leerer Text mit der des ersten Abschnitts.
		var leer = n > 0 ? (zeichen[n - 1].Schrift, zeichen[n - 1].Groesse) : (abschnitte[0].Schrift, abschnitte[0].Groesse);
		var rohe = new List<Rohzeile>();
		int anfang = 0;
		while (true)
		{
			// Ein Absatz bis zum nächsten Zeilenumbruch.
			int ende = anfang;
			while (ende < n && text[ende] is not ('\n' or '\r')) ende++;
			int nach = ende < n ? ende + (text[ende] == '\r' && ende + 1 < n && text[ende + 1] == '\n' ? 2 : 1) : n;
			int start = anfang;
			while (true)
			{
				int bis = umbrechen ? Umbruch(text, summe, start, ende, maxBreite) : ende;
				bool letzte = bis >= ende;
				rohe.Add(Setze(text, zeichen, start, letzte ? nach : bis, letzte, ausrichtung == TextAusrichtung.Blocksatz && umbrechen ? maxBreite : double.NaN, leer));
				if (letzte) break;
				start = bis;
			}
			if (ende >= n) break;
			anfang = nach;
			if (anfang == n)
			{
				// Nach einem Umbruch am Textende folgt eine leere Zeile.
				rohe.Add(Setze(text, zeichen, n, n, true, double.NaN, leer));
				break;
			}
		}

		double breite = 0;
		foreach (var r in rohe) breite = Math.Max(breite, r.Breite);
		double fach = umbrechen ? maxBreite : breite;

		var links = new double[n];
		var breiten = new double[n];
		var rechtsNachLinks = new bool[n];
		var zeilen = new TextZeile[rohe.Count];
		double oben = 0;
		for (int z = 0; z < rohe.Count; z++)
		{
			var r = rohe[z];
			double x = Ausrichten(ausrichtung, fach, r.Breite);
			var laeufe = new List<GlyphenLauf>();
			int laufAnfang = -1;
			for (int v = 0; v <= r.Sicht.Length; v++)
			{
				int i = v < r.Sicht.Length ? r.Sicht[v] : -1;
				if (i >= 0)
				{
					links[i] = x + r.Links[i - r.Anfang];
					breiten[i] = r.Vorschub[i - r.Anfang];
					rechtsNachLinks[i] = (r.Stufen[i - r.Anfang] & 1) != 0;
					if (zeichen[i].Glyphe < 0 && breiten[i] == 0) continue;
				}
				if (laufAnfang >= 0 && (i < 0 || !zeichen[i].GleicherLauf(zeichen[r.Sicht[laufAnfang]])))
				{
					laeufe.Add(Lauf(zeichen, r, links, breiten, laufAnfang, v, x));
					laufAnfang = -1;
				}
				if (i >= 0 && laufAnfang < 0) laufAnfang = v;
			}
			zeilen[z] = new TextZeile(r.Anfang, r.Ende - r.Anfang, r.CaretEnde, x, oben, r.Oben + r.Unten, oben + r.Oben, r.Breite,
				AbsatzRechtsNachLinks, laeufe);
			oben += r.Oben + r.Unten;
		}
		return new TextLayout(text, zeilen, links, breiten, rechtsNachLinks, breite, oben);
	}

	/// <summary>Glyphe, Schrift und Vorschub jedes Zeichens; fehlende Zeichen aus einer Ersatzschrift.</summary>
	private void Glyphen(string text, ReadOnlySpan<TextAbschnitt> abschnitte, Zeichen[] zeichen)
	{
		int a = 0, rest = abschnitte[0].Laenge;
		for (int i = 0; i < text.Length; i++)
		{
			while (rest <= 0 && a < abschnitte.Length - 1) rest = abschnitte[++a].Laenge;
			rest--;
			var abschnitt = abschnitte[a];
			var schrift = abschnitt.Schrift;
			double groesse = abschnitt.Groesse;
			char c = text[i];
			if (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1]))
			{
				// Die zweite Hälfte eines Paares: ohne eigene Glyphe und Breite.
				zeichen[i] = zeichen[i - 1] with { Glyphe = -1, Vorschub = 0 };
				continue;
			}
			int wert = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? char.ConvertToUtf32(c, text[i + 1]) : c;
			int glyphe;
			double vorschub;
			if (wert is '\n' or '\r')
				(glyphe, vorschub) = (-1, 0);
			else if (wert == '\t')
				(glyphe, vorschub) = (-1, Tabulatorbreite * schrift.Vorschub(schrift.GlyphFuer(' ')) * groesse / schrift.UnitsPerEm);
			else
			{
				glyphe = schrift.GlyphFuer(wert);
				if (glyphe == 0 && Unsichtbar(wert)) glyphe = -1;
				else if (glyphe == 0 && _bibliothek is not null)
				{
					schrift = _bibliothek.FuerZeichen(wert, schrift);
					glyphe = schrift.GlyphFuer(wert);
				}
				vorschub = glyphe < 0 ? 0 : schrift.Vorschub(glyphe) * groesse / schrift.UnitsPerEm;
			}
			zeichen[i] = new Zeichen(schrift, groesse, abschnitt.Kennung, glyphe, vorschub, Richtung(wert));
		}
	}

	/// <summary>
	/// Das Ende der Zeile ab <paramref name="start"/>: die letzte Umbruchstelle, bis zu der der Inhalt ohne Leerraum am
	/// Ende in die Breite passt; passt schon das erste Wort nicht, wird es an Schriftzeichengrenzen geteilt.
	/// </summary>
	private static int Umbruch(string text, double[] summe, int start, int ende, double maxBreite)
	{
		if (start >= ende || summe[OhneLeer(text, start, ende)] - summe[start] <= maxBreite + Toleranz) return ende;
		int beste = -1;
		for (int k = start + 1; k < ende; k++)
		{
			if (!DarfUmbrechen(text, k)) continue;
			if (summe[OhneLeer(text, start, k)] - summe[start] <= maxBreite + Toleranz) beste = k; else break;
		}
		if (beste > 0) return beste;
		int g = Wortgrenzen.NaechsteGrenze(text, start);
		while (g < ende)
		{
			int weiter = Wortgrenzen.NaechsteGrenze(text, g);
			if (summe[weiter] - summe[start] > maxBreite + Toleranz) break;
			g = weiter;
		}
		return Math.Min(g, ende);
	}

	/// <summary>
	/// Ordnet die Zeichen einer Zeile: Richtungsstufen, Sichtreihenfolge und Lage von links. Leerraum am Zeilenende
	/// hängt in der Richtung des Absatzes hinter dem Inhalt.
	/// </summary>
	private Rohzeile Setze(string text, Zeichen[] zeichen, int anfang, int ende, bool absatzEnde, double blocksatz, (Schrift Schrift, double Groesse) leer)
	{
		int inhalt = OhneLeer(text, anfang, ende);
		int laenge = ende - anfang;
		int grund = AbsatzRechtsNachLinks ? 1 : 0;

		// Richtungen: neutrale Zeichen nehmen die der Nachbarn an, wenn beide gleich sind, sonst die des Absatzes.
		var stufen = new byte[laenge];
		int i = anfang;
		while (i < inhalt)
		{
			if (zeichen[i].Richtung != 0) { stufen[i - anfang] = Stufe(zeichen[i].Richtung, grund); i++; continue; }
			int j = i;
			while (j < inhalt && zeichen[j].Richtung == 0) j++;
			int vor = i > anfang ? zeichen[i - 1].Richtung : 0, nach = j < inhalt ? zeichen[j].Richtung : 0;
			if (vor == 0) vor = grund == 1 ? 2 : 1;
			if (nach == 0) nach = grund == 1 ? 2 : 1;
			byte stufe = vor == nach ? Stufe(vor, grund) : (byte)grund;
			for (; i < j; i++) stufen[i - anfang] = stufe;
		}
		for (; i < ende; i++) stufen[i - anfang] = (byte)grund;

		// Sichtreihenfolge: Folgen ab jeder Stufe von der höchsten bis zur niedrigsten ungeraden umdrehen.
		var sicht = new int[laenge];
		for (int k = 0; k < laenge; k++) sicht[k] = anfang + k;
		int hoechste = 0;
		foreach (var s in stufen) hoechste = Math.Max(hoechste, s);
		for (int stufe = hoechste; stufe >= 1; stufe--)
		{
			for (int k = 0; k < laenge;)
			{
				if (stufen[sicht[k] - anfang] < stufe) { k++; continue; }
				int m = k;
				while (m < laenge && stufen[sicht[m] - anfang] >= stufe) m++;
				Array.Reverse(sicht, k, m - k);
				k = m;
			}
		}

		// Vorschübe, im Blocksatz über die Leerzeichen umbrochener Zeilen gestreckt.
		var vorschub = new double[laenge];
		double breite = 0, haengend = 0;
		int leerzeichen = 0;
		for (int k = 0; k < laenge; k++)
		{
			vorschub[k] = zeichen[anfang + k].Vorschub;
			if (anfang + k < inhalt) { breite += vorschub[k]; if (text[anfang + k] == ' ') leerzeichen++; }
			else haengend += vorschub[k];
		}
		if (!double.IsNaN(blocksatz) && !absatzEnde && leerzeichen > 0 && blocksatz > breite)
		{
			double zusatz = (blocksatz - breite) / leerzeichen;
			for (int k = 0; k < inhalt - anfang; k++) if (text[anfang + k] == ' ') vorschub[k] += zusatz;
			breite = blocksatz;
		}
		var links = new double[laenge];
		double x = grund == 1 ? -haengend : 0;
		foreach (var k in sicht)
		{
			links[k - anfang] = x;
			x += vorschub[k - anfang];
		}

		// Höhe aus den Maßen aller Schriften der Zeile; eine leere Zeile nimmt die Schrift an ihrer Stelle.
		double oben = 0, unten = 0;
		void Miss(Schrift s, double g)
		{
			oben = Math.Max(oben, (s.LineGap / 2 + s.Ascent) * g);
			unten = Math.Max(unten, (s.LineGap / 2 - s.Descent) * g);
		}
		for (int k = anfang; k < ende; k++) Miss(zeichen[k].Schrift, zeichen[k].Groesse);
		if (laenge == 0) Miss(leer.Schrift, leer.Groesse);

		// Die letzte Stelle der Schreibmarke: vor dem Zeilenumbruch, an einer Umbruchstelle vor ihrem Leerzeichen.
		int caretEnde = ende;
		if (absatzEnde)
			while (caretEnde > anfang && text[caretEnde - 1] is '\n' or '\r') caretEnde--;
		else if (caretEnde > anfang && char.IsWhiteSpace(text[caretEnde - 1]))
			caretEnde--;

		return new Rohzeile(anfang, ende, caretEnde, breite, sicht, links, vorschub, stufen, oben, unten);
	}

	/// <summary>Ein Glyphenlauf aus den Zeichen <paramref name="von"/> bis vor <paramref name="bis"/> der Sichtreihenfolge.</summary>
	private static GlyphenLauf Lauf(Zeichen[] zeichen, Rohzeile r, double[] links, double[] breiten, int von, int bis, double zeilenX)
	{
		var erstes = zeichen[r.Sicht[von]];
		double x0 = links[r.Sicht[von]];
		var glyphen = new List<int>();
		var lagen = new List<Point>();
		double breite = 0;
		for (int v = von; v < bis; v++)
		{
			int i = r.Sicht[v];
			if (zeichen[i].Glyphe < 0 && breiten[i] == 0) continue;
			breite += breiten[i];
			if (zeichen[i].Glyphe < 0) continue;
			glyphen.Add(zeichen[i].Glyphe);
			lagen.Add(new Point(links[i] - x0, 0));
		}
		return new GlyphenLauf(erstes.Schrift, erstes.Groesse, erstes.Kennung, x0 - zeilenX, breite, [.. glyphen], [.. lagen]);
	}

	/// <summary>Der linke Rand einer Zeile der Breite <paramref name="breite"/> in der Fläche <paramref name="fach"/>.</summary>
	private double Ausrichten(TextAusrichtung ausrichtung, double fach, double breite)
	{
		bool rechts = ausrichtung switch
		{
			TextAusrichtung.Rechts => true,
			TextAusrichtung.Trailing => !AbsatzRechtsNachLinks,
			TextAusrichtung.Links or TextAusrichtung.Zentriert => false,
			_ => AbsatzRechtsNachLinks,
		};
		if (ausrichtung == TextAusrichtung.Zentriert) return (fach - breite) / 2;
		return rechts ? fach - breite : 0;
	}

	/// <summary>Die Stelle ohne den Leerraum vor ihr, nicht vor <paramref name="anfang"/>.</summary>
	private static int OhneLeer(string text, int anfang, int ende)
	{
		while (ende > anfang && char.IsWhiteSpace(text[ende - 1])) ende--;
		return ende;
	}

	/// <summary>Ob vor dem Zeichen <paramref name="k"/> umbrochen werden darf: nach Leerraum, nach einem Bindestrich im Wort und zwischen Silbenzeichen (CJK).</summary>
	private static bool DarfUmbrechen(string text, int k)
	{
		char v = text[k - 1], c = text[k];
		if (char.IsLowSurrogate(c) || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
			or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark) return false;
		if (UmbruchLeer(v)) return !UmbruchLeer(c);
		if (v is '-' or '\u2010' && k >= 2 && char.IsLetterOrDigit(text[k - 2]) && char.IsLetterOrDigit(c)) return true;
		// Nicht vor einem Satzzeichen und nicht nach einer öffnenden Klammer.
		return (Silbenzeichen(v) || Silbenzeichen(c)) && !char.IsWhiteSpace(c) && !char.IsPunctuation(c)
			&& CharUnicodeInfo.GetUnicodeCategory(v) != UnicodeCategory.OpenPunctuation;
	}

	/// <summary>Leerraum, nach dem umbrochen werden darf; geschützte Leerzeichen nicht.</summary>
	private static bool UmbruchLeer(char c)
		=> c is ' ' or '\t' or '\u1680' or '\u200B' or '\u205F' or '\u3000' or (>= '\u2000' and <= '\u200A' and not '\u2007');

	private static bool Silbenzeichen(char c)
		=> c is (>= '\u3040' and <= '\u30FF') or (>= '\u3400' and <= '\u4DBF') or (>= '\u4E00' and <= '\u9FFF') or (>= '\uF900' and <= '\uFAFF');

	/// <summary>Steuer- und Formatzeichen ohne Glyphe, die keine Ersatzschrift suchen.</summary>
	private static bool Unsichtbar(int wert)
		=> wert < 0x20 || wert is 0x7F or 0xAD or (>= 0x200B and <= 0x200F) or (>= 0x202A and <= 0x202E) or (>= 0x2060 and <= 0x206F)
			or 0xFEFF or (>= 0xFE00 and <= 0xFE0F);

	/// <summary>Die Richtung eines Zeichens: 2 rechts-nach-links (hebräische, arabische und verwandte Schriften), 1 links-nach-rechts (Buchstaben, Ziffern), 0 neutral.</summary>
	private static byte Richtung(int wert)
	{
		if (wert is (>= 0x0590 and <= 0x08FF) or (>= 0xFB1D and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF)
			or (>= 0x10800 and <= 0x10FFF) or (>= 0x1E800 and <= 0x1EFFF))
			return Rune.IsLetter(new Rune(wert)) ? (byte)2 : (byte)0;
		if (!Rune.IsValid(wert)) return 0;
		var r = new Rune(wert);
		return Rune.IsLetterOrDigit(r) ? (byte)1 : (byte)0;
	}

	/// <summary>Die Einbettungsstufe einer Richtung im Absatz der Grundstufe <paramref name="grund"/>.</summary>
	private static byte Stufe(int richtung, int grund) => richtung == 2 ? (byte)1 : (byte)(grund == 1 ? 2 : 0);

	/// <summary>Ein gesetztes Zeichen.</summary>
	private readonly record struct Zeichen(Schrift Schrift, double Groesse, int Kennung, int Glyphe, double Vorschub, byte Richtung)
	{
		public bool GleicherLauf(Zeichen anderes)
			=> ReferenceEquals(Schrift, anderes.Schrift) && Groesse == anderes.Groesse && Kennung == anderes.Kennung;
	}

	/// <summary>Eine Zeile vor der Ausrichtung; Links, Vorschub und Stufen je Zeichen ab <see cref="Anfang"/>.</summary>
	private sealed record Rohzeile(int Anfang, int Ende, int CaretEnde, double Breite, int[] Sicht, double[] Links, double[] Vorschub,
		byte[] Stufen, double Oben, double Unten);
}

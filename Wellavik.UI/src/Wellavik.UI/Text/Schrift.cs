using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>
/// Ein Schriftschnitt aus einer TrueType- oder OpenType-Datei, vom Framework selbst gelesen: die Zeichentabelle
/// (cmap), die Vorschübe (hmtx), die Maße aus head, hhea und OS/2, die Familie aus der name-Tabelle und die
/// Glyphenumrisse aus glyf für den Rasterer.
/// <para>
/// <see cref="Ascent"/>, <see cref="Descent"/>, <see cref="LineGap"/> und <see cref="ZeilenHoehe"/> sind in Geviert
/// (mit der Schriftgröße malzunehmen); <see cref="Vorschub"/> liefert Schrifteinheiten, <see cref="UnitsPerEm"/>
/// davon je Geviert.
/// </para>
/// </summary>
public sealed class Schrift
{
	/// <summary>Die Tiefe, bis zu der zusammengesetzte Glyphen aufgelöst werden.</summary>
	private const int MaxVerschachtelung = 8;

	private readonly Quelle _quelle;
	private readonly int _cmap;
	private readonly int _cmapFormat;
	private readonly bool _symbol;
	private readonly int _hmtx, _hMetriken;
	private readonly int _loca, _glyf, _glyfLaenge;
	private readonly bool _locaLang;
	private readonly int _glyphenZahl;
	private readonly (string Kennung, double Min, double Vorgabe, double Max)[] _achsen;
	private Dictionary<string, Schrift>? _instanzen;
	private Schrift? _grund;

	/// <summary>
	/// Liest den Schnitt, dessen Tabellenverzeichnis bei <paramref name="kopf"/> beginnt. Mit einem
	/// <paramref name="lader"/> werden die Daten danach verworfen und erst beim ersten Glyphenzugriff neu gelesen.
	/// </summary>
	/// <exception cref="InvalidDataException">Die Daten sind keine lesbare Schrift.</exception>
	internal Schrift(byte[] daten, int kopf, Func<byte[]>? lader, SchriftHerkunft herkunft, string ersatzname)
	{
		Herkunft = herkunft;
		uint version = U32(daten, kopf);
		if (version is not (0x00010000u or 0x4F54544Fu or 0x74727565u))
			throw new InvalidDataException("Unbekannte Kennung des Schriftformats.");
		int tabellen = U16(daten, kopf + 4);
		var verzeichnis = new Dictionary<uint, (int Anfang, int Laenge)>();
		for (int i = 0; i < tabellen; i++)
		{
			int p = kopf + 12 + 16 * i;
			uint kennung = U32(daten, p);
			long anfang = U32(daten, p + 8), laenge = U32(daten, p + 12);
			if (anfang + laenge > daten.Length) throw new InvalidDataException("Eine Tabelle reicht über das Dateiende.");
			verzeichnis[kennung] = ((int)anfang, (int)laenge);
		}

		(int Anfang, int Laenge) Tabelle(string name, int mindestens, bool pflicht)
		{
			if (verzeichnis.TryGetValue(Kennung(name), out var t) && t.Laenge >= mindestens) return t;
			if (pflicht) throw new InvalidDataException($"Die Tabelle '{name}' fehlt oder ist zu kurz.");
			return (-1, 0);
		}

		var head = Tabelle("head", 54, true);
		var hhea = Tabelle("hhea", 36, true);
		var maxp = Tabelle("maxp", 6, true);
		var hmtx = Tabelle("hmtx", 4, true);
		var cmap = Tabelle("cmap", 4, true);
		var os2 = Tabelle("OS/2", 78, false);
		var name = Tabelle("name", 6, false);
		var post = Tabelle("post", 16, false);
		var fvar = Tabelle("fvar", 16, false);

		UnitsPerEm = U16(daten, head.Anfang + 18);
		if (UnitsPerEm is < 16 or > 16384) throw new InvalidDataException("Ungültige Einheiten je Geviert.");
		int macStil = U16(daten, head.Anfang + 44);
		_locaLang = S16(daten, head.Anfang + 50) != 0;

		_glyphenZahl = U16(daten, maxp.Anfang + 4);
		_hMetriken = U16(daten, hhea.Anfang + 34);
		if (_hMetriken == 0 || 4L * _hMetriken > hmtx.Laenge) throw new InvalidDataException("Die Vorschubtabelle ist zu kurz.");
		_hmtx = hmtx.Anfang;

		// Maße: die typografischen, wo die Schrift sie vorschreibt, sonst hhea, ohne hhea-Werte die Windows-Maße.
		double em = UnitsPerEm;
		double auf = S16(daten, hhea.Anfang + 4), ab = S16(daten, hhea.Anfang + 6), luecke = S16(daten, hhea.Anfang + 8);
		Gewicht = (macStil & 1) != 0 ? 700 : 400;
		Breite = 5;
		Kursiv = (macStil & 2) != 0;
		if (os2.Anfang >= 0)
		{
			Gewicht = Math.Clamp(U16(daten, os2.Anfang + 4), 1, 1000);
			Breite = Math.Clamp(U16(daten, os2.Anfang + 6), 1, 9);
			int auswahl = U16(daten, os2.Anfang + 62);
			Kursiv = (auswahl & 0x201) != 0 || Kursiv;
			if ((auswahl & 0x80) != 0)
			{
				auf = S16(daten, os2.Anfang + 68);
				ab = S16(daten, os2.Anfang + 70);
				luecke = S16(daten, os2.Anfang + 72);
			}
			else if (auf == 0 && ab == 0)
			{
				auf = U16(daten, os2.Anfang + 74);
				ab = -U16(daten, os2.Anfang + 76);
				luecke = 0;
			}
		}
		Ascent = auf / em;
		Descent = ab / em;
		LineGap = Math.Max(0, luecke) / em;

		Festbreite = post.Anfang >= 0 && U32(daten, post.Anfang + 12) != 0;

		(_cmap, _cmapFormat, _symbol) = WaehleCmap(daten, cmap.Anfang, cmap.Laenge);

		var loca = Tabelle("loca", 0, false);
		var glyf = Tabelle("glyf", 0, false);
		(_loca, _glyf, _glyfLaenge) = loca.Anfang >= 0 && glyf.Anfang >= 0 && loca.Laenge >= (_locaLang ? 4 : 2) * (_glyphenZahl + 1)
			? (loca.Anfang, glyf.Anfang, glyf.Laenge)
			: (-1, -1, 0);

		_achsen = fvar.Anfang >= 0 ? LiesAchsen(daten, fvar.Anfang, fvar.Laenge) : [];
		IstVariabel = _achsen.Length > 0;

		Familie = name.Anfang >= 0 ? LiesFamilie(daten, name.Anfang, name.Laenge) ?? ersatzname : ersatzname;
		_quelle = new Quelle(lader is null ? daten : null, lader, daten.Length);
	}

	/// <summary>Der Familienname (name-Tabelle: typografische Familie, sonst Familie).</summary>
	public string Familie { get; }

	/// <summary>Die Strichstärke 1–1000, 400 normal, 700 fett.</summary>
	public int Gewicht { get; private set; }

	/// <summary>Die Breitenstufe 1–9, 5 normal.</summary>
	public int Breite { get; private set; }

	/// <summary>Ob der Schnitt kursiv oder schräg ist.</summary>
	public bool Kursiv { get; }

	/// <summary>Schrifteinheiten je Geviert.</summary>
	public int UnitsPerEm { get; }

	/// <summary>Die Oberlänge über der Grundlinie, in Geviert.</summary>
	public double Ascent { get; }

	/// <summary>Die Unterlänge unter der Grundlinie, in Geviert; negativ.</summary>
	public double Descent { get; }

	/// <summary>Der zusätzliche Zeilenabstand, in Geviert.</summary>
	public double LineGap { get; }

	/// <summary>Die Zeilenhöhe <c>Ascent - Descent + LineGap</c>, in Geviert.</summary>
	public double ZeilenHoehe => Ascent - Descent + LineGap;

	/// <summary>Ob die Schrift Variationsachsen hat (fvar).</summary>
	public bool IstVariabel { get; }

	/// <summary>Die Achsenwerte einer Instanz; <see langword="null"/> bei der Grundinstanz.</summary>
	internal Schriftvariationen? Variationen { get; private set; }

	/// <summary>Woher die Schrift stammt.</summary>
	internal SchriftHerkunft Herkunft { get; }

	/// <summary>Ob alle Zeichen denselben Vorschub haben (post.isFixedPitch).</summary>
	internal bool Festbreite { get; }

	/// <summary>Die Glyphe eines Unicode-Zeichens; 0 (die Ersatzglyphe), wenn die Schrift es nicht hat.</summary>
	public int GlyphFuer(int zeichen)
	{
		if (_cmap < 0 || zeichen < 0) return 0;
		try
		{
			var d = _quelle.Daten();
			int g = _cmapFormat == 12 ? SucheFormat12(d, zeichen) : SucheFormat4(d, zeichen);
			if (g == 0 && _symbol && zeichen is >= 0x20 and <= 0xFF) g = SucheFormat4(d, 0xF000 + zeichen);
			return g < _glyphenZahl ? g : 0;
		}
		catch (InvalidDataException) { return 0; }
	}

	/// <summary>Ob die Schrift eine eigene Glyphe für das Zeichen hat.</summary>
	public bool KannZeichnen(int zeichen) => GlyphFuer(zeichen) != 0;

	/// <summary>Der Vorschub einer Glyphe in Schrifteinheiten.</summary>
	public double Vorschub(int glyphe)
	{
		if (glyphe < 0) return 0;
		try { return U16(_quelle.Daten(), _hmtx + 4 * Math.Min(glyphe, _hMetriken - 1)); }
		catch (InvalidDataException) { return 0; }
	}

	/// <summary>
	/// Der Umriss einer Glyphe aus glyf als geschlossene Linienzüge in Schrifteinheiten, die y-Achse nach oben;
	/// quadratische Bögen sind in Strecken aufgelöst. Leer für Glyphen ohne Umriss und für Schriften ohne glyf (CFF).
	/// </summary>
	public IReadOnlyList<Point[]> Umriss(int glyphe)
	{
		var ziel = new List<Point[]>();
		if (_glyf < 0 || glyphe < 0 || glyphe >= _glyphenZahl) return ziel;
		try { LiesGlyphe(_quelle.Daten(), glyphe, (1, 0, 0, 1, 0, 0), 0, ziel); }
		catch (InvalidDataException) { ziel.Clear(); }
		return ziel;
	}

	/// <summary>
	/// Die Instanz einer Variationsschrift an den angegebenen Achsenwerten, begrenzt auf die Achsenbereiche; eine
	/// statische Schrift liefert sich selbst. Dieselben Werte liefern dieselbe Instanz. Gewicht und Breite folgen den
	/// Achsen wght und wdth; Umrisse und Vorschübe bleiben die der Grundinstanz.
	/// </summary>
	public Schrift Instanz(Schriftvariationen variationen)
	{
		ArgumentNullException.ThrowIfNull(variationen);
		if (!IstVariabel) return this;
		if (_grund is not null) return _grund.Instanz(variationen);
		var werte = new List<(string Achse, double Wert)>();
		foreach (var (achse, wert) in variationen.Werte)
		{
			foreach (var a in _achsen)
				if (a.Kennung == achse) werte.Add((achse, Math.Clamp(wert, a.Min, a.Max)));
		}
		if (werte.Count == 0) return this;
		var gebunden = Schriftvariationen.Lies(string.Join(' ', werte.Select(w => FormattableString.Invariant($"{w.Achse}={w.Wert}"))));
		var schluessel = gebunden.Schluessel();
		lock (_quelle)
		{
			_instanzen ??= new(StringComparer.Ordinal);
			if (_instanzen.TryGetValue(schluessel, out var fertig)) return fertig;
			var instanz = (Schrift)MemberwiseClone();
			instanz._instanzen = null;
			instanz._grund = this;
			instanz.Variationen = gebunden;
			foreach (var (achse, wert) in werte)
			{
				if (achse == "wght") instanz.Gewicht = Math.Clamp((int)Math.Round(wert), 1, 1000);
				else if (achse == "wdth") instanz.Breite = Breitenstufe(wert);
			}
			_instanzen[schluessel] = instanz;
			return instanz;
		}
	}

	public override string ToString() => $"{Familie} {Gewicht}{(Kursiv ? " kursiv" : "")}";

	/// <summary>Die Breitenstufe (usWidthClass) zu einem wdth-Wert in Prozent.</summary>
	private static int Breitenstufe(double prozent)
	{
		ReadOnlySpan<double> stufen = [50, 62.5, 75, 87.5, 100, 112.5, 125, 150, 200];
		int beste = 0;
		for (int i = 1; i < stufen.Length; i++)
			if (Math.Abs(stufen[i] - prozent) < Math.Abs(stufen[beste] - prozent)) beste = i;
		return beste + 1;
	}

	/// <summary>
	/// Wählt die Unicode-Untertabelle: volle Unicode-Tabellen (Format 12) vor solchen der Grundebene (Format 4),
	/// eine Symboltabelle zuletzt.
	/// </summary>
	private static (int Anfang, int Format, bool Symbol) WaehleCmap(byte[] d, int cmap, int laenge)
	{
		int anzahl = U16(d, cmap + 2);
		int bester = -1, rang = int.MaxValue, format = 0;
		bool symbol = false;
		for (int i = 0; i < anzahl; i++)
		{
			int p = cmap + 4 + 8 * i;
			int plattform = U16(d, p), kodierung = U16(d, p + 2);
			long versatz = U32(d, p + 4);
			if (versatz + 4 > laenge) continue;
			int anfang = cmap + (int)versatz;
			int f = U16(d, anfang);
			int r = (plattform, kodierung, f) switch
			{
				(3, 10, 12) => 0,
				(0, _, 12) => 1,
				(3, 1, 4) => 2,
				(0, _, 4) => 3,
				(3, 0, 4) => 4,
				_ => int.MaxValue,
			};
			if (r < rang) (bester, rang, format, symbol) = (anfang, r, f, r == 4);
		}
		if (bester < 0) throw new InvalidDataException("Keine lesbare Unicode-Zeichentabelle.");
		// Den Kopf der gewählten Tabelle prüfen, damit spätere Suchen nur noch innerhalb der Datei lesen.
		if (format == 4) U16(d, bester + 14 + 4 * U16(d, bester + 6));
		else U32(d, bester + 16 + 12 * (long)U32(d, bester + 12) - 4);
		return (bester, format, symbol);
	}

	private int SucheFormat4(byte[] d, int zeichen)
	{
		if (zeichen > 0xFFFF) return 0;
		int segmente2 = U16(d, _cmap + 6);
		int enden = _cmap + 14, anfaenge = enden + segmente2 + 2, deltas = anfaenge + segmente2, bereiche = deltas + segmente2;
		int lo = 0, hi = segmente2 / 2 - 1;
		while (lo < hi)
		{
			int mitte = (lo + hi) / 2;
			if (U16(d, enden + 2 * mitte) < zeichen) lo = mitte + 1; else hi = mitte;
		}
		if (lo > hi || U16(d, enden + 2 * lo) < zeichen) return 0;
		int anfang = U16(d, anfaenge + 2 * lo);
		if (zeichen < anfang) return 0;
		int delta = S16(d, deltas + 2 * lo);
		int bereich = U16(d, bereiche + 2 * lo);
		if (bereich == 0) return (zeichen + delta) & 0xFFFF;
		int g = U16(d, bereiche + 2 * lo + bereich + 2 * (zeichen - anfang));
		return g == 0 ? 0 : (g + delta) & 0xFFFF;
	}

	private int SucheFormat12(byte[] d, int zeichen)
	{
		long gruppen = U32(d, _cmap + 12);
		long lo = 0, hi = gruppen - 1;
		while (lo <= hi)
		{
			long mitte = (lo + hi) / 2;
			int p = _cmap + 16 + (int)(12 * mitte);
			if (zeichen < U32(d, p)) hi = mitte - 1;
			else if (zeichen > U32(d, p + 4)) lo = mitte + 1;
			else return (int)Math.Min(int.MaxValue, U32(d, p + 8) + (zeichen - U32(d, p)));
		}
		return 0;
	}

	/// <summary>
	/// Liest eine Glyphe in die Linienzüge, abgebildet mit <paramref name="m"/>:
	/// <c>x' = A·x + C·y + X</c>, <c>y' = B·x + D·y + Y</c>.
	/// </summary>
	private void LiesGlyphe(byte[] d, int glyphe, (double A, double B, double C, double D, double X, double Y) m, int tiefe, List<Point[]> ziel)
	{
		if (tiefe > MaxVerschachtelung || glyphe >= _glyphenZahl) return;
		long von = _locaLang ? U32(d, _loca + 4 * glyphe) : 2L * U16(d, _loca + 2 * glyphe);
		long bis = _locaLang ? U32(d, _loca + 4 * glyphe + 4) : 2L * U16(d, _loca + 2 * glyphe + 2);
		if (bis <= von) return;
		if (bis > _glyfLaenge) throw new InvalidDataException("Eine Glyphe reicht über die glyf-Tabelle.");
		int p = _glyf + (int)von;
		int konturen = S16(d, p);
		Point Bilde(double x, double y) => new(m.A * x + m.C * y + m.X, m.B * x + m.D * y + m.Y);

		if (konturen >= 0)
		{
			int enden = p + 10;
			int punkte = konturen == 0 ? 0 : U16(d, enden + 2 * (konturen - 1)) + 1;
			int q = enden + 2 * konturen;
			q += 2 + U16(d, q);
			var marken = new byte[punkte];
			for (int i = 0; i < punkte;)
			{
				byte f = U8(d, q++);
				marken[i++] = f;
				if ((f & 8) != 0)
					for (int n = U8(d, q++); n > 0 && i < punkte; n--) marken[i++] = f;
			}
			var xs = new int[punkte];
			var ys = new int[punkte];
			int wert = 0;
			for (int i = 0; i < punkte; i++)
			{
				byte f = marken[i];
				if ((f & 2) != 0) { int v = U8(d, q++); wert += (f & 16) != 0 ? v : -v; }
				else if ((f & 16) == 0) { wert += S16(d, q); q += 2; }
				xs[i] = wert;
			}
			wert = 0;
			for (int i = 0; i < punkte; i++)
			{
				byte f = marken[i];
				if ((f & 4) != 0) { int v = U8(d, q++); wert += (f & 32) != 0 ? v : -v; }
				else if ((f & 32) == 0) { wert += S16(d, q); q += 2; }
				ys[i] = wert;
			}
			int erster = 0;
			for (int k = 0; k < konturen; k++)
			{
				int letzter = U16(d, enden + 2 * k);
				if (letzter < erster || letzter >= punkte) throw new InvalidDataException("Ungültiges Konturende.");
				var zug = Kontur(xs, ys, marken, erster, letzter);
				for (int i = 0; i < zug.Count; i++) zug[i] = Bilde(zug[i].X, zug[i].Y);
				if (zug.Count > 2) ziel.Add([.. zug]);
				erster = letzter + 1;
			}
			return;
		}

		// Zusammengesetzte Glyphe: Teile mit Verschiebung und eigener Abbildung.
		int r = p + 10;
		while (true)
		{
			int marke = U16(d, r), teil = U16(d, r + 2);
			r += 4;
			double ox, oy;
			if ((marke & 1) != 0) { ox = S16(d, r); oy = S16(d, r + 2); r += 4; }
			else { ox = (sbyte)U8(d, r); oy = (sbyte)U8(d, r + 1); r += 2; }
			if ((marke & 2) == 0) ox = oy = 0; // Punktzuordnung statt Verschiebung: ohne Hinting nicht nachgebildet.
			double ta = 1, tb = 0, tc = 0, td = 1;
			if ((marke & 8) != 0) { ta = td = F2Dot14(d, r); r += 2; }
			else if ((marke & 0x40) != 0) { ta = F2Dot14(d, r); td = F2Dot14(d, r + 2); r += 4; }
			else if ((marke & 0x80) != 0) { ta = F2Dot14(d, r); tb = F2Dot14(d, r + 2); tc = F2Dot14(d, r + 4); td = F2Dot14(d, r + 6); r += 8; }
			var v = Bilde(ox, oy);
			LiesGlyphe(d, teil, (m.A * ta + m.C * tb, m.B * ta + m.D * tb, m.A * tc + m.C * td, m.B * tc + m.D * td, v.X, v.Y), tiefe + 1, ziel);
			if ((marke & 0x20) == 0) break;
		}
	}

	/// <summary>Eine TrueType-Kontur als Linienzug: Punkte neben der Kurve sind Kontrollpunkte quadratischer Bögen.</summary>
	private static List<Point> Kontur(int[] xs, int[] ys, byte[] marken, int erster, int letzter)
	{
		const int Schritte = 4;
		int n = letzter - erster + 1;
		bool Auf(int i) => (marken[erster + i] & 1) != 0;
		Point P(int i) => new(xs[erster + i], ys[erster + i]);
		static Point Mitte(Point u, Point v) => new((u.X + v.X) / 2, (u.Y + v.Y) / 2);

		// Anfang auf der Kurve: der erste Punkt darauf, sonst die Mitte zwischen letztem und erstem Punkt.
		int s = 0;
		while (s < n && !Auf(s)) s++;
		Point anfang;
		int von, anzahl;
		if (s < n) (anfang, von, anzahl) = (P(s), s + 1, n - 1);
		else (anfang, von, anzahl) = (Mitte(P(n - 1), P(0)), 0, n);

		var zug = new List<Point>(n * 2) { anfang };
		Point lage = anfang;
		Point? kontrolle = null;
		for (int k = 0; k < anzahl; k++)
		{
			int i = (von + k) % n;
			Point punkt = P(i);
			if (Auf(i))
			{
				if (kontrolle is { } c) Bogen(zug, lage, c, punkt, Schritte); else zug.Add(punkt);
				(lage, kontrolle) = (punkt, null);
			}
			else
			{
				if (kontrolle is { } c)
				{
					var mitte = Mitte(c, punkt);
					Bogen(zug, lage, c, mitte, Schritte);
					lage = mitte;
				}
				kontrolle = punkt;
			}
		}
		if (kontrolle is { } letzteKontrolle) Bogen(zug, lage, letzteKontrolle, anfang, Schritte);
		return zug;
	}

	private static void Bogen(List<Point> zug, Point a, Point s, Point e, int schritte)
	{
		for (int i = 1; i <= schritte; i++)
		{
			double t = (double)i / schritte, u = 1 - t;
			zug.Add(new Point(u * u * a.X + 2 * u * t * s.X + t * t * e.X, u * u * a.Y + 2 * u * t * s.Y + t * t * e.Y));
		}
	}

	private static (string, double, double, double)[] LiesAchsen(byte[] d, int fvar, int laenge)
	{
		int versatz = U16(d, fvar + 4), anzahl = U16(d, fvar + 8), groesse = U16(d, fvar + 10);
		if (groesse < 20 || versatz + (long)anzahl * groesse > laenge) return [];
		var achsen = new (string, double, double, double)[anzahl];
		for (int i = 0; i < anzahl; i++)
		{
			int p = fvar + versatz + i * groesse;
			var kennung = Encoding.ASCII.GetString(d, p, 4);
			achsen[i] = (kennung, Fixed(d, p + 4), Fixed(d, p + 8), Fixed(d, p + 12));
		}
		return achsen;
	}

	/// <summary>Der Familienname: typografische Familie (16) vor Familie (1); Windows-Englisch vor anderen Einträgen.</summary>
	private static string? LiesFamilie(byte[] d, int name, int laenge)
	{
		int anzahl = U16(d, name + 2), speicher = name + U16(d, name + 4);
		string? bester = null;
		int rang = int.MaxValue;
		for (int i = 0; i < anzahl; i++)
		{
			int p = name + 6 + 12 * i;
			if (p + 12 > name + laenge) break;
			int plattform = U16(d, p), kodierung = U16(d, p + 2), sprache = U16(d, p + 4), id = U16(d, p + 6);
			int l = U16(d, p + 8), o = U16(d, p + 10);
			if (id is not (1 or 16) || speicher + o + l > name + laenge) continue;
			int r = (id == 16 ? 0 : 10) + (plattform, sprache) switch
			{
				(3, 0x409) => 0,
				(3, _) or (0, _) => 1,
				(1, 0) => 2,
				_ => 9,
			};
			if (r >= rang || (plattform == 1 && kodierung != 0) || plattform > 3) continue;
			var text = plattform == 1 ? Encoding.Latin1.GetString(d, speicher + o, l) : Encoding.BigEndianUnicode.GetString(d, speicher + o, l);
			text = text.Trim('\0', ' ');
			if (text.Length == 0) continue;
			(bester, rang) = (text, r);
		}
		return bester;
	}

	internal static uint Kennung(string tag) => (uint)(tag[0] << 24 | tag[1] << 16 | tag[2] << 8 | tag[3]);

	private static byte U8(byte[] d, int p)
	{
		if ((uint)p >= (uint)d.Length) throw new InvalidDataException("Lesen ausserhalb der Schriftdaten.");
		return d[p];
	}

	internal static int U16(byte[] d, int p)
	{
		if (p < 0 || p + 2 > d.Length) throw new InvalidDataException("Lesen ausserhalb der Schriftdaten.");
		return d[p] << 8 | d[p + 1];
	}

	private static int S16(byte[] d, int p) => (short)U16(d, p);

	internal static uint U32(byte[] d, long p)
	{
		if (p < 0 || p + 4 > d.Length) throw new InvalidDataException("Lesen ausserhalb der Schriftdaten.");
		int i = (int)p;
		return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
	}

	private static double F2Dot14(byte[] d, int p) => S16(d, p) / 16384.0;

	private static double Fixed(byte[] d, int p) => (int)U32(d, p) / 65536.0;

	/// <summary>Die Bytes einer Schrift: gehalten oder beim ersten Zugriff vom Lader neu gelesen.</summary>
	private sealed class Quelle(byte[]? daten, Func<byte[]>? lader, int laenge)
	{
		private byte[]? _daten = daten;

		public byte[] Daten()
		{
			var d = _daten;
			if (d is not null) return d;
			lock (this)
			{
				if (_daten is not null) return _daten;
				try { d = lader!(); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { d = []; }
				// Eine inzwischen veränderte Datei passt nicht mehr zu den gelesenen Tabellen.
				if (d.Length != laenge) d = [];
				return _daten = d;
			}
		}
	}
}

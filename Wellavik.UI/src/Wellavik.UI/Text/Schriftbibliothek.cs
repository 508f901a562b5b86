using System.Diagnostics;

namespace Wellavik.UI.Text;

/// <summary>
/// Die Schriften, unter denen Text seine Schrift findet: die Schriftverzeichnisse des Systems und eingebettete
/// Projektschriften. Eine Schrift wird beim Aufnehmen nur beschrieben (Familie, Gewicht, Breite, Lage); ihre
/// Glyphendaten liest sie erst beim ersten Zugriff.
/// </summary>
public sealed class Schriftbibliothek
{
	/// <summary>Die Familien, die <see cref="Rueckfall"/> vor allen übrigen versucht.</summary>
	private static readonly string[] Rueckfallfamilien =
		["Segoe UI", "Noto Sans", "DejaVu Sans", "Liberation Sans", "Arial", "Helvetica", "Cantarell", "Ubuntu"];

	/// <summary>Die Gattung, unter der <see cref="Finde"/> die Schriften fester Breite sucht.</summary>
	private const string Festbreite = "monospace";

	private readonly Lock _sperre = new();
	private readonly long _maxBytes;
	private readonly int _maxDateien, _maxSchriften;
	private Schrift[] _eintraege = [];
	private readonly Dictionary<(int Zeichen, Schrift Grund), Schrift> _fuerZeichen = [];

	/// <param name="maxBytes">Die größte Schriftdatei, die aufgenommen wird.</param>
	/// <param name="maxDateien">Die meisten Dateien, die <see cref="DurchsucheSystemschriften"/> liest.</param>
	/// <param name="maxSchriften">Die meisten Schriften der Bibliothek; weitere werden übergangen.</param>
	public Schriftbibliothek(long maxBytes, int maxDateien, int maxSchriften)
	{
		_maxBytes = maxBytes;
		_maxDateien = maxDateien;
		_maxSchriften = maxSchriften;
	}

	/// <summary>Alle aufgenommenen Schriften in der Reihenfolge der Aufnahme.</summary>
	public IReadOnlyList<Schrift> Eintraege => _eintraege;

	/// <summary>Meldet ein Problem mit einer Schriftquelle; die Bibliothek fährt ohne sie fort.</summary>
	public void Melde(string quelle, string text)
	{
		Trace.TraceWarning($"Schriftbibliothek: {quelle}: {text}");
	}

	/// <summary>
	/// Nimmt die Schriften der Schriftverzeichnisse des Systems auf (TrueType, OpenType und Sammlungen), nach Pfad
	/// geordnet. Unlesbare Dateien werden gemeldet und übergangen.
	/// </summary>
	public void DurchsucheSystemschriften()
	{
		var dateien = new List<string>();
		// Verknüpfte Verzeichnisse können Schleifen bilden: die Tiefe ist begrenzt.
		var optionen = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MaxRecursionDepth = 16 };
		foreach (var verzeichnis in Systemverzeichnisse())
		{
			if (!Directory.Exists(verzeichnis)) continue;
			try
			{
				foreach (var datei in Directory.EnumerateFiles(verzeichnis, "*", optionen))
				{
					var endung = Path.GetExtension(datei).ToLowerInvariant();
					if (endung is ".ttf" or ".otf" or ".ttc" or ".otc") dateien.Add(datei);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Melde(verzeichnis, $"Nicht lesbar: {ex.Message}");
			}
		}
		dateien.Sort(StringComparer.Ordinal);
		if (dateien.Count > _maxDateien)
		{
			Melde("System", $"Mehr als {_maxDateien} Schriftdateien; die weiteren werden übergangen.");
			dateien.RemoveRange(_maxDateien, dateien.Count - _maxDateien);
		}
		foreach (var datei in dateien.Distinct(StringComparer.Ordinal))
		{
			byte[] daten;
			try
			{
				if (new FileInfo(datei).Length > _maxBytes)
				{
					Melde(datei, $"Grösser als {_maxBytes / (1024 * 1024)} MB; übergangen.");
					continue;
				}
				daten = File.ReadAllBytes(datei);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Melde(datei, $"Nicht lesbar: {ex.Message}");
				continue;
			}
			Nimm(daten, datei, SchriftHerkunft.System, () => File.ReadAllBytes(datei));
		}
	}

	/// <summary>
	/// Nimmt die Schriften einer Datei im Speicher auf (eine Schrift oder eine Sammlung). Liefert die Zahl der
	/// aufgenommenen Schriften; eine unlesbare Datei wird gemeldet und ergibt 0.
	/// </summary>
	public int Hinzufuegen(byte[] daten, string name, SchriftHerkunft herkunft)
	{
		ArgumentNullException.ThrowIfNull(daten);
		if (daten.LongLength > _maxBytes)
		{
			Melde(name, $"Grösser als {_maxBytes / (1024 * 1024)} MB; übergangen.");
			return 0;
		}
		return Nimm(daten, name ?? "", herkunft, null);
	}

	/// <summary>
	/// Die Schrift einer Familie, die Gewicht, Breite und Lage am nächsten kommt: zuerst die Lage, dann die Breite,
	/// dann das Gewicht. Die Familie <c>monospace</c> steht für alle Schriften fester Breite. Ohne die Familie
	/// <see langword="null"/>.
	/// </summary>
	public Schrift? Finde(string familie, int gewicht, int breite, bool kursiv)
	{
		if (string.IsNullOrEmpty(familie)) return null;
		var eintraege = _eintraege;
		bool gattung = string.Equals(familie, Festbreite, StringComparison.OrdinalIgnoreCase);
		string? gefunden = null;
		Schrift? beste = null;
		long bestePunkte = long.MaxValue;
		foreach (var s in eintraege)
		{
			if (gattung)
			{
				// Aus der Gattung gilt die Familie der ersten passenden Schrift.
				if (!s.Festbreite || gefunden is not null && !string.Equals(s.Familie, gefunden, StringComparison.OrdinalIgnoreCase)) continue;
				gefunden ??= s.Familie;
			}
			else if (!string.Equals(s.Familie, familie, StringComparison.OrdinalIgnoreCase)) continue;
			long punkte = Abstand(s, gewicht, breite, kursiv);
			if (punkte < bestePunkte || punkte == bestePunkte && s.Herkunft == SchriftHerkunft.Projekt && beste!.Herkunft != SchriftHerkunft.Projekt)
				(beste, bestePunkte) = (s, punkte);
		}
		return beste;
	}

	/// <summary>
	/// Eine Schrift, wenn die gewünschte Familie fehlt: aus einer Reihe verbreiteter Oberflächenschriften, sonst aus
	/// der ersten Familie der Bibliothek. <see langword="null"/> nur bei einer leeren Bibliothek.
	/// </summary>
	public Schrift? Rueckfall(int gewicht, int breite, bool kursiv)
	{
		foreach (var familie in Rueckfallfamilien)
			if (Finde(familie, gewicht, breite, kursiv) is { } schrift) return schrift;
		var eintraege = _eintraege;
		return eintraege.Length == 0 ? null : Finde(eintraege[0].Familie, gewicht, breite, kursiv);
	}

	/// <summary>
	/// Die Schrift, die ein Zeichen zeichnet, das <paramref name="grund"/> fehlt: unter den Schriften mit dem Zeichen die
	/// mit derselben Breitenart, Lage und dem nächsten Gewicht. Hat keine Schrift das Zeichen, bleibt es
	/// <paramref name="grund"/>.
	/// </summary>
	public Schrift FuerZeichen(int zeichen, Schrift grund)
	{
		ArgumentNullException.ThrowIfNull(grund);
		if (grund.KannZeichnen(zeichen)) return grund;
		lock (_sperre)
			if (_fuerZeichen.TryGetValue((zeichen, grund), out var bekannt)) return bekannt;

		// Nach Eignung geordnet, damit nur so viele Schriften ihre Zeichentabelle laden wie nötig.
		var beste = _eintraege
			.OrderBy(s => Abstand(s, grund.Gewicht, grund.Breite, grund.Kursiv) + (s.Festbreite == grund.Festbreite ? 0 : 1_000_000_000L))
			.FirstOrDefault(s => s.KannZeichnen(zeichen)) ?? grund;
		lock (_sperre)
		{
			// Ein Speicher für die Zeichen eines Textes, nicht für alle Zeichen: voll wird er geleert.
			if (_fuerZeichen.Count >= 65536) _fuerZeichen.Clear();
			_fuerZeichen[(zeichen, grund)] = beste;
		}
		return beste;
	}

	/// <summary>Der Abstand eines Schnitts vom gewünschten: Lage vor Breite vor Gewicht.</summary>
	private static long Abstand(Schrift s, int gewicht, int breite, bool kursiv)
	{
		long punkte = (s.Kursiv == kursiv ? 0 : 1_000_000) + Math.Abs(s.Breite - breite) * 10_000L;
		int unterschied = s.Gewicht - gewicht;
		// Bei gleichem Abstand wie bei CSS: ab 500 der schwerere Schnitt, darunter der leichtere.
		bool richtung = gewicht >= 500 ? unterschied >= 0 : unterschied <= 0;
		return punkte + Math.Abs(unterschied) * 2L + (richtung ? 0 : 1);
	}

	private int Nimm(byte[] daten, string name, SchriftHerkunft herkunft, Func<byte[]>? lader)
	{
		var neu = new List<Schrift>();
		string ersatzname = Path.GetFileNameWithoutExtension(name.Replace('\\', '/').Split('/')[^1]);
		try
		{
			if (daten.Length >= 4 && Schrift.U32(daten, 0) == Schrift.Kennung("wOFF"))
			{
				// WOFF: die Tabellen einzeln gepackt; entpackt ergeben sie die Schriftdatei, die dann neu gelesen wird.
				daten = Entpacke(daten);
				lader = null;
			}
			if (daten.Length >= 12 && Schrift.U32(daten, 0) == Schrift.Kennung("ttcf"))
			{
				uint anzahl = Schrift.U32(daten, 8);
				for (uint i = 0; i < anzahl && i < 4096; i++)
					neu.Add(new Schrift(daten, (int)Math.Min(int.MaxValue, Schrift.U32(daten, 12 + 4 * i)), lader, herkunft, ersatzname));
			}
			else neu.Add(new Schrift(daten, 0, lader, herkunft, ersatzname));
		}
		catch (InvalidDataException ex)
		{
			Melde(name, $"Keine lesbare Schrift: {ex.Message}");
			return 0;
		}
		lock (_sperre)
		{
			int platz = _maxSchriften - _eintraege.Length;
			if (platz < neu.Count)
			{
				Melde(name, $"Mehr als {_maxSchriften} Schriften; die weiteren werden übergangen.");
				neu.RemoveRange(Math.Max(0, platz), neu.Count - Math.Max(0, platz));
			}
			_eintraege = [.. _eintraege, .. neu];
			_fuerZeichen.Clear();
		}
		return neu.Count;
	}

	/// <summary>Baut aus einer WOFF-Datei (Version 1) die TrueType- oder OpenType-Datei, deren Tabellen sie gepackt enthält.</summary>
	private static byte[] Entpacke(byte[] woff)
	{
		int anzahl = Schrift.U16(woff, 12);
		var tabellen = new (uint Kennung, uint Pruefsumme, byte[] Daten)[anzahl];
		for (int i = 0; i < anzahl; i++)
		{
			int p = 44 + 20 * i;
			uint kennung = Schrift.U32(woff, p), anfang = Schrift.U32(woff, p + 4), gepackt = Schrift.U32(woff, p + 8),
				laenge = Schrift.U32(woff, p + 12);
			if ((long)anfang + gepackt > woff.Length || laenge > 1L << 28) throw new InvalidDataException("Eine WOFF-Tabelle reicht über das Dateiende.");
			var daten = new byte[laenge];
			if (gepackt >= laenge) Array.Copy(woff, anfang, daten, 0, laenge);
			else
			{
				try
				{
					using var strom = new System.IO.Compression.ZLibStream(new MemoryStream(woff, (int)anfang, (int)gepackt),
						System.IO.Compression.CompressionMode.Decompress);
					strom.ReadExactly(daten);
				}
				catch (Exception ex) when (ex is IOException or EndOfStreamException)
				{
					throw new InvalidDataException("Eine WOFF-Tabelle lässt sich nicht entpacken.", ex);
				}
			}
			tabellen[i] = (kennung, Schrift.U32(woff, p + 16), daten);
		}
		using var ziel = new MemoryStream();
		void Schreibe(uint wert, int bytes)
		{
			for (int b = bytes - 1; b >= 0; b--) ziel.WriteByte((byte)(wert >> (8 * b)));
		}
		int potenz = 1, stufe = 0;
		while (potenz * 2 <= anzahl) (potenz, stufe) = (potenz * 2, stufe + 1);
		Schreibe(Schrift.U32(woff, 4), 4);
		Schreibe((uint)anzahl, 2);
		Schreibe((uint)potenz * 16, 2);
		Schreibe((uint)stufe, 2);
		Schreibe((uint)(anzahl * 16 - potenz * 16), 2);
		long lage = 12 + 16L * anzahl;
		foreach (var (kennung, pruefsumme, daten) in tabellen)
		{
			Schreibe(kennung, 4);
			Schreibe(pruefsumme, 4);
			Schreibe((uint)lage, 4);
			Schreibe((uint)daten.Length, 4);
			lage += (daten.Length + 3) & ~3;
		}
		foreach (var (_, _, daten) in tabellen)
		{
			ziel.Write(daten);
			for (int rest = (4 - daten.Length % 4) % 4; rest > 0; rest--) ziel.WriteByte(0);
		}
		return ziel.ToArray();
	}

	/// <summary>Die Verzeichnisse, in denen das Betriebssystem Schriften ablegt.</summary>
	private static IEnumerable<string> Systemverzeichnisse()
	{
		var heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (OperatingSystem.IsWindows())
		{
			yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
			yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
		}
		else if (OperatingSystem.IsMacOS() || OperatingSystem.IsIOS())
		{
			yield return "/System/Library/Fonts";
			yield return "/Library/Fonts";
			if (heim.Length > 0) yield return Path.Combine(heim, "Library", "Fonts");
		}
		else if (OperatingSystem.IsAndroid())
		{
			yield return "/system/fonts";
		}
		else
		{
			var daten = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			if (string.IsNullOrEmpty(daten) && heim.Length > 0) daten = Path.Combine(heim, ".local", "share");
			if (!string.IsNullOrEmpty(daten)) yield return Path.Combine(daten, "fonts");
			if (heim.Length > 0) yield return Path.Combine(heim, ".fonts");
			yield return "/usr/local/share/fonts";
			yield return "/usr/share/fonts";
		}
	}
}

using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using Wellavik.UI.Media;

namespace Wellavik.UI.Imaging;

/// <summary>
/// Liest Bilddateien in eine <see cref="BitmapSource"/>. Gelesen wird PNG (alle Farbarten und
/// Bittiefen, auch mit Zeilensprung), ganz in verwaltetem Code.
/// </summary>
public static class Bilddatei
{
	private static ReadOnlySpan<byte> PngKennung => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

	/// <summary>Lädt das Bild aus der Datei <paramref name="pfad"/>.</summary>
	/// <exception cref="IOException">Die Datei kann nicht gelesen werden.</exception>
	/// <exception cref="InvalidDataException">Die Datei ist kein lesbares Bild.</exception>
	public static BitmapSource Lade(string pfad)
	{
		ArgumentNullException.ThrowIfNull(pfad);
		return Dekodiere(File.ReadAllBytes(pfad));
	}

	/// <summary>Lädt das Bild aus der eingebetteten Ressource <paramref name="name"/> von <paramref name="assembly"/>.</summary>
	/// <exception cref="FileNotFoundException">Die Ressource fehlt.</exception>
	/// <exception cref="InvalidDataException">Die Ressource ist kein lesbares Bild.</exception>
	public static BitmapSource LadeRessource(Assembly assembly, string name)
	{
		ArgumentNullException.ThrowIfNull(assembly);
		ArgumentNullException.ThrowIfNull(name);
		using var strom = assembly.GetManifestResourceStream(name)
			?? throw new FileNotFoundException($"Die Ressource „{name}“ fehlt in {assembly.GetName().Name}.", name);
		using var puffer = new MemoryStream();
		strom.CopyTo(puffer);
		return Dekodiere(puffer.ToArray());
	}

	/// <summary>Dekodiert das Bild aus <paramref name="daten"/>.</summary>
	/// <exception cref="InvalidDataException">Die Daten sind kein lesbares Bild.</exception>
	public static BitmapSource Dekodiere(ReadOnlyMemory<byte> daten)
	{
		var span = daten.Span;
		if (span.Length >= PngKennung.Length && span[..PngKennung.Length].SequenceEqual(PngKennung))
		{
			return Png(span);
		}
		throw new InvalidDataException("Das Bildformat wird nicht unterstützt (gelesen wird PNG).");
	}

	#region PNG

	private static BitmapSource Png(ReadOnlySpan<byte> daten)
	{
		var stelle = PngKennung.Length;
		int breite = 0, hoehe = 0, tiefe = 0, farbart = -1, zeilensprung = 0;
		byte[]? palette = null;
		byte[]? transparenz = null;
		using var komprimiert = new MemoryStream();
		var ende = false;
		while (!ende)
		{
			if (stelle + 12 > daten.Length)
			{
				throw Kaputt("Die Datei endet vor dem Block IEND.");
			}
			var laenge = BinaryPrimitives.ReadUInt32BigEndian(daten[stelle..]);
			if (laenge > (uint)(daten.Length - stelle - 12))
			{
				throw Kaputt("Ein Block reicht über das Dateiende.");
			}
			var art = System.Text.Encoding.ASCII.GetString(daten.Slice(stelle + 4, 4));
			var inhalt = daten.Slice(stelle + 8, (int)laenge);
			stelle += 12 + (int)laenge;
			switch (art)
			{
				case "IHDR":
					if (inhalt.Length < 13)
					{
						throw Kaputt("Der Kopf IHDR ist zu kurz.");
					}
					breite = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(inhalt), int.MaxValue);
					hoehe = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(inhalt[4..]), int.MaxValue);
					tiefe = inhalt[8];
					farbart = inhalt[9];
					zeilensprung = inhalt[12];
					if (inhalt[10] != 0 || inhalt[11] != 0 || zeilensprung > 1 || !GueltigeTiefe(farbart, tiefe))
					{
						throw Kaputt($"Farbart {farbart} mit Bittiefe {tiefe} wird nicht gelesen.");
					}
					if (breite == 0 || hoehe == 0 || (long)breite * hoehe * 4 > Array.MaxLength)
					{
						throw Kaputt($"Die Bildgröße {breite} × {hoehe} ist ungültig.");
					}
					break;
				case "PLTE":
					palette = inhalt.ToArray();
					break;
				case "tRNS":
					transparenz = inhalt.ToArray();
					break;
				case "IDAT":
					komprimiert.Write(inhalt);
					break;
				case "IEND":
					ende = true;
					break;
			}
		}
		if (farbart < 0)
		{
			throw Kaputt("Der Kopf IHDR fehlt.");
		}
		if (farbart == 3 && palette is null)
		{
			throw Kaputt("Die Palette PLTE fehlt.");
		}

		byte[] roh;
		komprimiert.Position = 0;
		try
		{
			using var entpacker = new ZLibStream(komprimiert, CompressionMode.Decompress);
			using var ausgabe = new MemoryStream();
			entpacker.CopyTo(ausgabe);
			roh = ausgabe.ToArray();
		}
		catch (InvalidDataException ausnahme)
		{
			throw Kaputt("Die Bilddaten sind beschädigt: " + ausnahme.Message);
		}

		var kanaele = farbart switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
		var bitsJePunkt = kanaele * tiefe;
		var bytesJePunkt = Math.Max(1, bitsJePunkt / 8);
		var pixel = new byte[breite * hoehe * 4];
		var leser = 0;
		if (zeilensprung == 0)
		{
			Durchgang(0, 0, 1, 1);
		}
		else
		{
			// Adam7: Start und Schritt je Durchgang.
			ReadOnlySpan<int> x0 = [0, 4, 0, 2, 0, 1, 0];
			ReadOnlySpan<int> y0 = [0, 0, 4, 0, 2, 0, 1];
			ReadOnlySpan<int> dx = [8, 8, 4, 4, 2, 2, 1];
			ReadOnlySpan<int> dy = [8, 8, 8, 4, 4, 2, 2];
			for (var d = 0; d < 7; d++)
			{
				Durchgang(x0[d], y0[d], dx[d], dy[d]);
			}
		}
		return new BitmapSource(breite, hoehe, pixel);

		void Durchgang(int startX, int startY, int schrittX, int schrittY)
		{
			var spalten = (breite - startX + schrittX - 1) / schrittX;
			var zeilen = (hoehe - startY + schrittY - 1) / schrittY;
			if (spalten <= 0 || zeilen <= 0)
			{
				return;
			}
			var zeilenBytes = (int)(((long)spalten * bitsJePunkt + 7) / 8);
			var vorige = new byte[zeilenBytes];
			var zeile = new byte[zeilenBytes];
			for (var z = 0; z < zeilen; z++)
			{
				if (leser + 1 + zeilenBytes > roh.Length)
				{
					throw Kaputt("Die Bilddaten sind zu kurz.");
				}
				var filter = roh[leser];
				roh.AsSpan(leser + 1, zeilenBytes).CopyTo(zeile);
				leser += 1 + zeilenBytes;
				Entfiltere(filter, zeile, vorige, bytesJePunkt);
				var y = startY + z * schrittY;
				for (var s = 0; s < spalten; s++)
				{
					Setze(zeile, s, pixel.AsSpan(((y * breite) + startX + s * schrittX) * 4, 4));
				}
				(vorige, zeile) = (zeile, vorige);
			}
		}

		// Schreibt den Bildpunkt s der Zeile als BGRA.
		void Setze(byte[] zeile, int s, Span<byte> ziel)
		{
			int r, g, b, a = 255;
			switch (farbart)
			{
				case 0:
				{
					var grau = Probe(zeile, s, 0);
					if (transparenz is { Length: >= 2 } && grau == BinaryPrimitives.ReadUInt16BigEndian(transparenz))
					{
						a = 0;
					}
					r = g = b = Auf8(grau);
					break;
				}
				case 2:
				{
					int rr = Probe(zeile, s, 0), gg = Probe(zeile, s, 1), bb = Probe(zeile, s, 2);
					if (transparenz is { Length: >= 6 }
						&& rr == BinaryPrimitives.ReadUInt16BigEndian(transparenz)
						&& gg == BinaryPrimitives.ReadUInt16BigEndian(transparenz.AsSpan(2))
						&& bb == BinaryPrimitives.ReadUInt16BigEndian(transparenz.AsSpan(4)))
					{
						a = 0;
					}
					(r, g, b) = (Auf8(rr), Auf8(gg), Auf8(bb));
					break;
				}
				case 3:
				{
					var index = Probe(zeile, s, 0);
					if (index * 3 + 2 >= palette!.Length)
					{
						throw Kaputt($"Der Palettenindex {index} liegt außerhalb der Palette.");
					}
					(r, g, b) = (palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2]);
					if (transparenz is not null && index < transparenz.Length)
					{
						a = transparenz[index];
					}
					break;
				}
				case 4:
					r = g = b = Auf8(Probe(zeile, s, 0));
					a = Auf8(Probe(zeile, s, 1));
					break;
				default:
					(r, g, b, a) = (Auf8(Probe(zeile, s, 0)), Auf8(Probe(zeile, s, 1)), Auf8(Probe(zeile, s, 2)), Auf8(Probe(zeile, s, 3)));
					break;
			}
			ziel[0] = (byte)b;
			ziel[1] = (byte)g;
			ziel[2] = (byte)r;
			ziel[3] = (byte)a;
		}

		// Der Wert des Kanals k des Bildpunkts s in der Bittiefe der Datei.
		int Probe(byte[] zeile, int s, int k)
		{
			switch (tiefe)
			{
				case 16:
				{
					var i = (s * kanaele + k) * 2;
					return (zeile[i] << 8) | zeile[i + 1];
				}
				case 8:
					return zeile[s * kanaele + k];
				default:
				{
					// Unter 8 Bit gibt es nur einen Kanal.
					var bit = s * tiefe;
					var verschiebung = 8 - tiefe - (bit & 7);
					return (zeile[bit >> 3] >> verschiebung) & ((1 << tiefe) - 1);
				}
			}
		}

		int Auf8(int wert) => farbart == 3 ? wert : tiefe switch
		{
			16 => wert >> 8,
			8 => wert,
			_ => wert * 255 / ((1 << tiefe) - 1),
		};
	}

	private static bool GueltigeTiefe(int farbart, int tiefe) => farbart switch
	{
		0 => tiefe is 1 or 2 or 4 or 8 or 16,
		3 => tiefe is 1 or 2 or 4 or 8,
		2 or 4 or 6 => tiefe is 8 or 16,
		_ => false,
	};

	/// <summary>Macht den Filter einer Zeile rückgängig (PNG-Filter 0 bis 4).</summary>
	private static void Entfiltere(byte filter, Span<byte> zeile, ReadOnlySpan<byte> vorige, int abstand)
	{
		switch (filter)
		{
			case 0:
				break;
			case 1:
				for (var i = abstand; i < zeile.Length; i++)
				{
					zeile[i] += zeile[i - abstand];
				}
				break;
			case 2:
				for (var i = 0; i < zeile.Length; i++)
				{
					zeile[i] += vorige[i];
				}
				break;
			case 3:
				for (var i = 0; i < zeile.Length; i++)
				{
					var links = i >= abstand ? zeile[i - abstand] : 0;
					zeile[i] += (byte)((links + vorige[i]) >> 1);
				}
				break;
			case 4:
				for (var i = 0; i < zeile.Length; i++)
				{
					int a = i >= abstand ? zeile[i - abstand] : 0;
					int b = vorige[i];
					int c = i >= abstand ? vorige[i - abstand] : 0;
					int p = a + b - c;
					int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
					zeile[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
				}
				break;
			default:
				throw Kaputt($"Unbekannter Zeilenfilter {filter}.");
		}
	}

	private static InvalidDataException Kaputt(string text) => new("PNG: " + text);

	#endregion
}

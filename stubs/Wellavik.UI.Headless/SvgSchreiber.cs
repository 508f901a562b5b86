// Stand-in für den Renderer des Betriebssystems: statt Pixel zu malen, schreibt er die fertige
// DrawingList eines Bildes als SVG-Datei (zum Ansehen) und daneben als Textliste der Zeichenbefehle
// (zum Lesen, eine Zeile je Befehl, eingerückt unter Push…/Pop).
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Headless;

/// <summary>Schreibt ein Bild als SVG und als Liste der Zeichenbefehle.</summary>
public static class SvgSchreiber
{
	/// <summary>Schreibt <paramref name="bild"/> nach <paramref name="datei"/> (SVG) und die Befehlsliste in dieselbe Datei mit der Endung .txt.</summary>
	public static void Schreibe(DrawingList bild, Size groesse, string datei)
	{
		string? ordner = Path.GetDirectoryName(Path.GetFullPath(datei));
		if (ordner is not null)
			Directory.CreateDirectory(ordner);
		File.WriteAllText(datei, Svg(bild, groesse));
		File.WriteAllText(Path.ChangeExtension(datei, ".txt"), Liste(bild));
	}

	/// <summary>Das Bild als SVG-Dokument.</summary>
	public static string Svg(DrawingList bild, Size groesse)
	{
		StringBuilder s = new();
		s.Append(F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{groesse.Width}\" height=\"{groesse.Height}\" viewBox=\"0 0 {groesse.Width} {groesse.Height}\">\n"));
		int kennung = 0;
		SvgBefehle(s, bild, 1, ref kennung);
		s.Append("</svg>\n");
		return s.ToString();
	}

	/// <summary>Das Bild als Liste der Zeichenbefehle, eine Zeile je Befehl.</summary>
	public static string Liste(DrawingList bild)
	{
		StringBuilder s = new();
		ListenBefehle(s, bild, 0);
		return s.ToString();
	}

	private static void SvgBefehle(StringBuilder s, DrawingList bild, int tiefe, ref int kennung)
	{
		int anfang = tiefe;
		foreach (Zeichenbefehl befehl in bild.Befehle)
		{
			s.Append(' ', tiefe);
			switch (befehl)
			{
				case RechteckBefehl b:
					s.Append(F($"<rect x=\"{b.Rechteck.X}\" y=\"{b.Rechteck.Y}\" width=\"{b.Rechteck.Width}\" height=\"{b.Rechteck.Height}\"{Malweise(s, b.Fuellung, b.Stift, ref kennung)}/>\n"));
					break;
				case RundesRechteckBefehl b:
					s.Append(F($"<rect x=\"{b.Rechteck.X}\" y=\"{b.Rechteck.Y}\" width=\"{b.Rechteck.Width}\" height=\"{b.Rechteck.Height}\" rx=\"{b.RadiusX}\" ry=\"{b.RadiusY}\"{Malweise(s, b.Fuellung, b.Stift, ref kennung)}/>\n"));
					break;
				case EllipseBefehl b:
					s.Append(F($"<ellipse cx=\"{b.Mitte.X}\" cy=\"{b.Mitte.Y}\" rx=\"{b.RadiusX}\" ry=\"{b.RadiusY}\"{Malweise(s, b.Fuellung, b.Stift, ref kennung)}/>\n"));
					break;
				case LinieBefehl b:
					s.Append(F($"<line x1=\"{b.Von.X}\" y1=\"{b.Von.Y}\" x2=\"{b.Bis.X}\" y2=\"{b.Bis.Y}\"{Malweise(s, null, b.Stift, ref kennung)}/>\n"));
					break;
				case GeometrieBefehl b:
					s.Append(F($"<path d=\"{Pfad(b.Geometrie)}\" fill-rule=\"{(b.Geometrie.FillRule == FillRule.EvenOdd ? "evenodd" : "nonzero")}\"{Malweise(s, b.Fuellung, b.Stift, ref kennung)}/>\n"));
					break;
				case GlyphenBefehl b when b.Lauf.Schrift is { } schrift:
					s.Append(F($"<text x=\"{Lagen(b.Lauf, p => p.X)}\" y=\"{Lagen(b.Lauf, p => p.Y)}\" font-family=\"{SecurityElement.Escape(schrift.Familie)}\" font-size=\"{b.Lauf.Groesse}\" font-weight=\"{schrift.Gewicht}\"{(schrift.Kursiv ? " font-style=\"italic\"" : "")}{Malweise(s, b.Pinsel, null, ref kennung)}>{SecurityElement.Escape(Text(b.Lauf))}</text>\n"));
					break;
				case BildBefehl b:
					// Ohne Pixel: die Stelle des Bildes als gestricheltes Rechteck.
					s.Append(F($"<rect x=\"{b.Rechteck.X}\" y=\"{b.Rechteck.Y}\" width=\"{b.Rechteck.Width}\" height=\"{b.Rechteck.Height}\" fill=\"none\" stroke=\"#808080\" stroke-dasharray=\"4 2\"><title>Bild {b.Bild.Width}×{b.Bild.Height}</title></rect>\n"));
					break;
				case ZeichnungBefehl b:
					s.Append("<g>\n");
					SvgBefehle(s, b.Zeichnung, tiefe + 1, ref kennung);
					s.Append(' ', tiefe).Append("</g>\n");
					break;
				case VerwandlungBefehl b:
					s.Append(F($"<g transform=\"matrix({b.Matrix.M11} {b.Matrix.M12} {b.Matrix.M21} {b.Matrix.M22} {b.Matrix.OffsetX} {b.Matrix.OffsetY})\">\n"));
					tiefe++;
					break;
				case DeckkraftBefehl b:
					s.Append(F($"<g opacity=\"{b.Deckkraft}\">\n"));
					tiefe++;
					break;
				case BeschnittBefehl b:
					kennung++;
					s.Append(F($"<clipPath id=\"b{kennung}\"><path d=\"{Pfad(b.Maske)}\" clip-rule=\"{(b.Maske.FillRule == FillRule.EvenOdd ? "evenodd" : "nonzero")}\"/></clipPath><g clip-path=\"url(#b{kennung})\">\n"));
					tiefe++;
					break;
				case RechteckBeschnittBefehl b:
					kennung++;
					s.Append(F($"<clipPath id=\"b{kennung}\"><rect x=\"{b.Rechteck.X}\" y=\"{b.Rechteck.Y}\" width=\"{b.Rechteck.Width}\" height=\"{b.Rechteck.Height}\"/></clipPath><g clip-path=\"url(#b{kennung})\">\n"));
					tiefe++;
					break;
				case PopBefehl:
					if (tiefe > anfang)
					{
						tiefe--;
						s.Length -= 1;
						s.Append("</g>\n");
					}
					break;
				default:
					s.Append("<!-- ").Append(befehl.GetType().Name).Append(" -->\n");
					break;
			}
		}
		// Ein Push ohne Pop endet mit der Zeichnung.
		for (; tiefe > anfang; tiefe--)
			s.Append(' ', tiefe - 1).Append("</g>\n");
	}

	/// <summary>Füllung und Strich als SVG-Attribute; Verläufe werden vor dem Element definiert.</summary>
	private static string Malweise(StringBuilder s, Brush? fuellung, Pen? stift, ref int kennung)
	{
		StringBuilder a = new();
		string farbe = Farbe(s, fuellung, "fill", a, ref kennung);
		a.Append(" fill=\"").Append(farbe).Append('"');
		if (stift?.Brush is { } pinsel && stift.Thickness > 0)
		{
			farbe = Farbe(s, pinsel, "stroke", a, ref kennung);
			a.Append(" stroke=\"").Append(farbe).Append('"');
			a.Append(F($" stroke-width=\"{stift.Thickness}\""));
			a.Append(" stroke-linecap=\"").Append(stift.LineCap switch { PenLineCap.Round => "round", PenLineCap.Square => "square", _ => "butt" }).Append('"');
			a.Append(" stroke-linejoin=\"").Append(stift.LineJoin switch { PenLineJoin.Round => "round", PenLineJoin.Bevel => "bevel", _ => "miter" }).Append('"');
			if (stift.DashArray is { Length: > 0 } muster)
				a.Append(" stroke-dasharray=\"").Append(string.Join(" ", muster.Select(m => Zahl(m * stift.Thickness)))).Append('"');
		}
		return a.ToString();
	}

	/// <summary>Die Farbe eines Pinsels als SVG-Wert; ein Verlauf wird als &lt;defs&gt; vor das Element geschrieben.</summary>
	private static string Farbe(StringBuilder s, Brush? pinsel, string art, StringBuilder attribute, ref int kennung)
	{
		switch (pinsel)
		{
			case SolidColorBrush b:
				if (b.Color.A < 255)
					attribute.Append(F($" {art}-opacity=\"{b.Color.A / 255.0:0.###}\""));
				return $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}";
			case GradientBrush b:
				kennung++;
				StringBuilder v = new();
				v.Append(b switch
				{
					LinearGradientBrush l => F($"<defs><linearGradient id=\"v{kennung}\" gradientUnits=\"userSpaceOnUse\" x1=\"{l.StartPoint.X}\" y1=\"{l.StartPoint.Y}\" x2=\"{l.EndPoint.X}\" y2=\"{l.EndPoint.Y}\">"),
					RadialGradientBrush r => F($"<defs><radialGradient id=\"v{kennung}\" gradientUnits=\"userSpaceOnUse\" cx=\"{r.Center.X}\" cy=\"{r.Center.Y}\" r=\"{r.RadiusX}\" gradientTransform=\"translate({r.Center.X} {r.Center.Y}) scale(1 {(r.RadiusX == 0 ? 1 : r.RadiusY / r.RadiusX)}) translate({-r.Center.X} {-r.Center.Y})\">"),
					_ => F($"<defs><linearGradient id=\"v{kennung}\">"),
				});
				foreach (GradientStop halt in b.Stops)
					v.Append(F($"<stop offset=\"{halt.Offset}\" stop-color=\"#{halt.Color.R:X2}{halt.Color.G:X2}{halt.Color.B:X2}\" stop-opacity=\"{halt.Color.A / 255.0:0.###}\"/>"));
				v.Append(b is RadialGradientBrush ? "</radialGradient></defs>" : "</linearGradient></defs>");
				// Das Element selbst steht noch nicht in s: die Definition kommt davor.
				s.Append(v);
				return $"url(#v{kennung})";
			default:
				return "none";
		}
	}

	/// <summary>Je Schrift die Zeichen ihrer Glyphen, aus der Zeichentabelle rückwärts gelesen.</summary>
	private static readonly ConditionalWeakTable<Schrift, Dictionary<int, string>> Zeichen = new();

	/// <summary>Der Text eines Glyphenlaufs; eine Glyphe ohne Zeichen der Grundebene wird zu U+FFFD.</summary>
	private static string Text(GlyphRun lauf)
	{
		if (lauf.Schrift is null)
			return "";
		Dictionary<int, string> zeichen = Zeichen.GetValue(lauf.Schrift, static schrift =>
		{
			Dictionary<int, string> tabelle = new();
			for (int z = 0x20; z < 0xFFFE; z++)
			{
				if (z is < 0xD800 or > 0xDFFF && schrift.GlyphFuer(z) is int g and not 0)
					tabelle.TryAdd(g, char.ConvertFromUtf32(z));
			}
			return tabelle;
		});
		StringBuilder text = new();
		foreach (int glyphe in lauf.Glyphen)
			text.Append(zeichen.GetValueOrDefault(glyphe, "\uFFFD"));
		return text.ToString();
	}

	/// <summary>Die Lagen der Glyphen eines Laufs, eine Achse.</summary>
	private static string Lagen(GlyphRun lauf, Func<Point, double> achse)
	{
		StringBuilder lagen = new();
		foreach (Point p in lauf.Positionen)
			lagen.Append(Zahl(achse(new Point(lauf.Ursprung.X + p.X, lauf.Ursprung.Y + p.Y)))).Append(' ');
		return lagen.ToString().TrimEnd();
	}

	/// <summary>Die Geometrie als SVG-Pfaddaten.</summary>
	private static string Pfad(PathGeometry geometrie)
	{
		StringBuilder d = new();
		ReadOnlySpan<Point> p = geometrie.Points;
		int i = 0;
		foreach (PathVerb verb in geometrie.Verbs)
		{
			switch (verb)
			{
				case PathVerb.MoveTo: d.Append(F($"M{p[i].X} {p[i].Y} ")); i += 1; break;
				case PathVerb.LineTo: d.Append(F($"L{p[i].X} {p[i].Y} ")); i += 1; break;
				case PathVerb.QuadraticTo: d.Append(F($"Q{p[i].X} {p[i].Y} {p[i + 1].X} {p[i + 1].Y} ")); i += 2; break;
				case PathVerb.CubicTo: d.Append(F($"C{p[i].X} {p[i].Y} {p[i + 1].X} {p[i + 1].Y} {p[i + 2].X} {p[i + 2].Y} ")); i += 3; break;
				case PathVerb.Close: d.Append("Z "); break;
			}
		}
		return d.ToString().TrimEnd();
	}

	private static void ListenBefehle(StringBuilder s, DrawingList bild, int tiefe)
	{
		int anfang = tiefe;
		foreach (Zeichenbefehl befehl in bild.Befehle)
		{
			if (befehl is PopBefehl && tiefe > anfang)
				tiefe--;
			s.Append(' ', 2 * tiefe);
			switch (befehl)
			{
				case RechteckBefehl b: s.Append(F($"rechteck {R(b.Rechteck)}{M(b.Fuellung, b.Stift)}")); break;
				case RundesRechteckBefehl b: s.Append(F($"rundesrechteck {R(b.Rechteck)} {b.RadiusX} {b.RadiusY}{M(b.Fuellung, b.Stift)}")); break;
				case EllipseBefehl b: s.Append(F($"ellipse {b.Mitte.X} {b.Mitte.Y} {b.RadiusX} {b.RadiusY}{M(b.Fuellung, b.Stift)}")); break;
				case LinieBefehl b: s.Append(F($"linie {b.Von.X} {b.Von.Y} {b.Bis.X} {b.Bis.Y}{M(null, b.Stift)}")); break;
				case GeometrieBefehl b: s.Append(F($"pfad \"{Pfad(b.Geometrie)}\"{M(b.Fuellung, b.Stift)}")); break;
				case GlyphenBefehl b: s.Append(F($"text \"{Text(b.Lauf)}\" {b.Lauf.Ursprung.X} {b.Lauf.Ursprung.Y} {b.Lauf.Groesse} {b.Lauf.Schrift?.Familie} fuellung {Pinsel(b.Pinsel)}")); break;
				case BildBefehl b: s.Append(F($"bild {R(b.Rechteck)} {b.Bild.Width}x{b.Bild.Height}")); break;
				case VerwandlungBefehl b: s.Append(F($"verwandlung {b.Matrix.M11} {b.Matrix.M12} {b.Matrix.M21} {b.Matrix.M22} {b.Matrix.OffsetX} {b.Matrix.OffsetY}")); tiefe++; break;
				case DeckkraftBefehl b: s.Append(F($"deckkraft {b.Deckkraft}")); tiefe++; break;
				case BeschnittBefehl b: s.Append(F($"beschnitt \"{Pfad(b.Maske)}\"")); tiefe++; break;
				case RechteckBeschnittBefehl b: s.Append(F($"beschnitt {R(b.Rechteck)}")); tiefe++; break;
				case PopBefehl: s.Append("pop"); break;
				case ZeichnungBefehl b:
					s.Append("zeichnung\n");
					ListenBefehle(s, b.Zeichnung, tiefe + 1);
					continue;
				default: s.Append(befehl.GetType().Name); break;
			}
			s.Append('\n');
		}
	}

	private static string R(Rect r) => F($"{r.X} {r.Y} {r.Width} {r.Height}");

	private static string M(Brush? fuellung, Pen? stift)
		=> (fuellung is null ? "" : " fuellung " + Pinsel(fuellung))
			+ (stift is null ? "" : F($" stift {Pinsel(stift.Brush)} {stift.Thickness}"));

	private static string Pinsel(Brush? pinsel) => pinsel switch
	{
		SolidColorBrush b => b.Color.ToString(),
		LinearGradientBrush => "linearverlauf",
		RadialGradientBrush => "radialverlauf",
		null => "keiner",
		_ => pinsel.GetType().Name,
	};

	private static string Zahl(double wert) => wert.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>Formatiert Zahlen unabhängig von der Kultur, mit höchstens drei Nachkommastellen.</summary>
	private static string F(FormattableString text) => text.ToString(Zahlformat.Instanz);

	/// <summary>Zahlen ohne Kultur und mit höchstens drei Nachkommastellen.</summary>
	private sealed class Zahlformat : IFormatProvider, ICustomFormatter
	{
		public static readonly Zahlformat Instanz = new();

		public object? GetFormat(Type? typ) => typ == typeof(ICustomFormatter) ? this : CultureInfo.InvariantCulture.GetFormat(typ);

		public string Format(string? format, object? wert, IFormatProvider? anbieter) => wert switch
		{
			double d when format is null => d.ToString("0.###", CultureInfo.InvariantCulture),
			IFormattable f => f.ToString(format, CultureInfo.InvariantCulture),
			_ => wert?.ToString() ?? "",
		};
	}
}

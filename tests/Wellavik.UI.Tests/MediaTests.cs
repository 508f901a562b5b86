using System.Buffers.Binary;
using System.IO.Compression;
using Wellavik.UI.Controls;
using Wellavik.UI.Imaging;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Tests;

public class MediaTests
{
	// ----- Werte -----

	[Fact]
	public void Rect_Empty_ist_neutral_fuer_Union_und_enthaelt_nichts()
	{
		var r = new Rect(1, 2, 3, 4);
		Assert.Equal(r, Rect.Empty.Union(r));
		Assert.Equal(r, r.Union(Rect.Empty));
		Assert.False(Rect.Empty.Contains(new Point(0, 0)));
		Assert.Equal(new Rect(-1, 2, 5, 6), r.Union(new Rect(-1, 5, 0, 3)));
		// Ränder gehören dazu, ein Rechteck ohne Fläche enthält seinen Punkt.
		Assert.True(r.Contains(new Point(4, 6)));
		Assert.True(new Rect(5, 5, 0, 0).Contains(new Point(5, 5)));
	}

	[Fact]
	public void Matrix_wendet_links_zuerst_an_und_kehrt_um()
	{
		var m = Matrix.CreateScale(2, 3) * Matrix.CreateTranslation(10, 20);
		Assert.Equal(new Point(12, 23), m.Transform(new Point(1, 1)));
		Assert.True(m.TryInvert(out var inv));
		var p = inv.Transform(m.Transform(new Point(-7, 5)));
		Assert.Equal(-7, p.X, 9);
		Assert.Equal(5, p.Y, 9);

		var drehung = Matrix.CreateRotation(90).Transform(new Point(1, 0));
		Assert.Equal(0, drehung.X, 9);
		Assert.Equal(1, drehung.Y, 9);

		Assert.False(Matrix.CreateScale(0, 1).TryInvert(out var keine));
		Assert.True(keine.IsIdentity);
	}

	[Theory]
	[InlineData("#F00", 255, 255, 0, 0)]
	[InlineData("#8F00", 0x88, 0xFF, 0, 0)]
	[InlineData("#102030", 255, 0x10, 0x20, 0x30)]
	[InlineData("#80102030", 0x80, 0x10, 0x20, 0x30)]
	public void Color_liest_die_Hexformen(string text, int a, int r, int g, int b)
	{
		Assert.True(Color.TryParse(text, out var farbe));
		Assert.Equal(Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b), farbe);
	}

	[Theory]
	[InlineData("F00")]
	[InlineData("#12345")]
	[InlineData("#GGHHII")]
	public void Color_lehnt_anderen_Text_ab(string text) => Assert.False(Color.TryParse(text, out _));

	[Fact]
	public void HsvColor_und_Color_gehen_ineinander_ueber()
	{
		var farbe = Color.FromArgb(0x80, 0x33, 0x99, 0xCC);
		var hsv = HsvColor.FromColor(farbe);
		Assert.Equal(200, hsv.H, 6);
		Assert.Equal(farbe, hsv.ToColor());
		// Der Farbton wird gefaltet, der Rest begrenzt.
		var gefaltet = HsvColor.FromHsv(-120, 2, 1);
		Assert.Equal(240, gefaltet.H);
		Assert.Equal(1, gefaltet.S);
		Assert.Equal(Color.FromRgb(0, 0, 255), gefaltet.ToColor());
	}

	// ----- Geometrie -----

	[Fact]
	public void Parse_liest_relative_Befehle_und_Wiederholungen()
	{
		var g = PathGeometry.Parse("m10,10 h5 v5 l-5-5z");
		Assert.Equal(new[] { PathVerb.MoveTo, PathVerb.LineTo, PathVerb.LineTo, PathVerb.LineTo, PathVerb.Close }, g.Verbs.ToArray());
		Assert.Equal(new[] { new Point(10, 10), new Point(15, 10), new Point(15, 15), new Point(10, 10) }, g.Points.ToArray());
		Assert.Equal(FillRule.EvenOdd, g.FillRule);

		// Zahlen nach M wiederholen als L; ".5.5" sind zwei Zahlen.
		var h = PathGeometry.Parse("F1 M0 0 1 1 .5.5");
		Assert.Equal(FillRule.NonZero, h.FillRule);
		Assert.Equal(new[] { PathVerb.MoveTo, PathVerb.LineTo, PathVerb.LineTo }, h.Verbs.ToArray());
		Assert.Equal(new Point(0.5, 0.5), h.Points[2]);

		Assert.Empty(PathGeometry.Parse("").Verbs.ToArray());
	}

	[Theory]
	[InlineData("L 1 1")]
	[InlineData("M 1")]
	[InlineData("M 0 0 X 1 1")]
	[InlineData("M 0 0 A 1 1 0 2 0 5 5")]
	public void Parse_meldet_ungueltige_Pfaddaten(string daten)
	{
		Assert.Throws<FormatException>(() => PathGeometry.Parse(daten));
		Assert.False(PathGeometry.TryParse(daten, out _));
	}

	[Fact]
	public void Bogen_wird_Kreis_mit_engen_Grenzen()
	{
		var kreis = PathGeometry.Parse("M8 1.5A6.5 6.5 0 1 1 8 14.5A6.5 6.5 0 1 1 8 1.5Z");
		var eng = kreis.EngeGrenzen();
		Assert.Equal(1.5, eng.X, 3);
		Assert.Equal(1.5, eng.Y, 3);
		Assert.Equal(13, eng.Width, 3);
		Assert.Equal(13, eng.Height, 3);
		// Die Kontrollpunkte ragen über die Kurve hinaus: Bounds schließt sie ein, EngeGrenzen nicht.
		var bogen = PathGeometry.Parse("M0,0 C0,10 10,10 10,0");
		Assert.Equal(10, bogen.Bounds.Height);
		Assert.Equal(7.5, bogen.EngeGrenzen().Height, 9);
		Assert.True(kreis.Contains(new Point(8, 8)));
		Assert.False(kreis.Contains(new Point(2, 2)));
	}

	[Fact]
	public void Contains_folgt_der_Fuellregel()
	{
		const string zweiGleichlaeufig = "M0,0 L10,0 L10,10 L0,10 Z M2,2 L8,2 L8,8 L2,8 Z";
		Assert.False(PathGeometry.Parse("F0 " + zweiGleichlaeufig).Contains(new Point(5, 5)));
		Assert.True(PathGeometry.Parse("F1 " + zweiGleichlaeufig).Contains(new Point(5, 5)));
		// Ein gegenläufiges Loch bleibt auch bei NonZero leer.
		Assert.False(PathGeometry.Parse("F1 M0,0 L10,0 L10,10 L0,10 Z M2,2 L2,8 L8,8 L8,2 Z").Contains(new Point(5, 5)));
	}

	[Fact]
	public void StrokeContains_trifft_die_Kontur_einer_offenen_Linie()
	{
		var linie = PathGeometry.Linie(new Point(0, 0), new Point(10, 0));
		var stift = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 2);
		Assert.True(linie.StrokeContains(stift, new Point(5, 0.9)));
		Assert.False(linie.StrokeContains(stift, new Point(5, 1.1)));
		Assert.False(linie.StrokeContains(stift, new Point(11.5, 0)));
		// Offene Figuren haben keine Schlussstrecke.
		var winkel = PathGeometry.Parse("M0,0 L10,0 L10,10");
		Assert.False(winkel.StrokeContains(stift, new Point(5, 5)));
	}

	[Fact]
	public void PathBuilder_beginnt_nach_Close_am_Anfang_der_Figur()
	{
		var g = new PathBuilder().MoveTo(1, 1).LineTo(5, 1).Close().LineTo(1, 5).Build();
		Assert.Equal(new[] { PathVerb.MoveTo, PathVerb.LineTo, PathVerb.Close, PathVerb.MoveTo, PathVerb.LineTo }, g.Verbs.ToArray());
		Assert.Equal(new Point(1, 1), g.Points[2]);
		Assert.Equal(FillRule.NonZero, g.FillRule);
		Assert.Throws<ArgumentException>(() => new PathGeometry([PathVerb.MoveTo, PathVerb.CubicTo], [new Point(0, 0)], FillRule.NonZero));
	}

	[Fact]
	public void Transformiert_verschiebt_alle_Punkte()
	{
		var g = PathGeometry.Rectangle(new Rect(0, 0, 2, 2)).Transformiert(Matrix.CreateTranslation(3, 4));
		Assert.Equal(new Rect(3, 4, 2, 2), g.Bounds);
	}

	[Fact]
	public void CornerRadius_fuellt_Ring_mit_Loch_fuer_beide_Regeln()
	{
		var ecken = new CornerRadius(4);
		foreach (var regel in new[] { FillRule.EvenOdd, FillRule.NonZero })
		{
			var puffer = PathGeometry.EigenerPuffer(true, 2, regel);
			ecken.FuelleRing(puffer, new Rect(0, 0, 20, 10), new Thickness(2), true);
			Assert.True(puffer.Contains(new Point(1, 5)));
			Assert.False(puffer.Contains(new Point(10, 5)));
			// Die Ecke außen ist abgerundet.
			Assert.False(puffer.Contains(new Point(0.2, 0.2)));
		}
		// Zu große Radien werden gemeinsam verkleinert: Umriss bleibt im Rechteck.
		var umriss = PathGeometry.EigenerPuffer(true);
		new CornerRadius(50).FuelleUmriss(umriss, new Rect(0, 0, 20, 10), true);
		Assert.Equal(new Rect(0, 0, 20, 10), umriss.EngeGrenzen());
	}

	// ----- Aufzeichnung -----

	[Fact]
	public void DrawingContext_zeichnet_Befehle_auf_und_schliesst_offene_Pushs()
	{
		var pinsel = new SolidColorBrush(Color.FromRgb(1, 2, 3));
		var dc = new DrawingContext();
		dc.Open(DrawingList.CreateReusable());
		dc.PushTransform(Matrix.CreateTranslation(1, 1));
		dc.DrawRectangle(pinsel, null, new Rect(0, 0, 5, 5));
		dc.DrawRectangle(null, null, new Rect(0, 0, 5, 5)); // unsichtbar: entfällt
		dc.PushClip(new Rect(0, 0, 2, 2));
		var liste = dc.Close();

		Assert.Collection(liste.Befehle,
			b => Assert.Equal(new VerwandlungBefehl(Matrix.CreateTranslation(1, 1)), b),
			b => Assert.Equal(new RechteckBefehl(pinsel, null, new Rect(0, 0, 5, 5)), b),
			b => Assert.IsType<RechteckBeschnittBefehl>(b),
			b => Assert.IsType<PopBefehl>(b),
			b => Assert.IsType<PopBefehl>(b));

		// Wiederverwendung leert die Liste; Pop ohne Push und Zeichnen ohne Open sind Fehler.
		dc.Open(liste);
		Assert.Empty(liste.Befehle);
		Assert.Throws<InvalidOperationException>(() => dc.Pop());
		dc.Close();
		Assert.Throws<InvalidOperationException>(() => dc.DrawLine(new Pen(pinsel), default, default));
		Assert.Throws<InvalidOperationException>(() => dc.Open(DrawingList.Empty));
	}

	// ----- Steuerelemente -----

	/// <summary>Ordnet <paramref name="element"/> in der Fläche an und gibt seine eigene Zeichnung.</summary>
	private static IReadOnlyList<Zeichenbefehl> Zeichne(UIElement element, double breite, double hoehe)
	{
		element.Measure(new Size(breite, hoehe));
		element.Arrange(new Rect(0, 0, breite, hoehe));
		return element.EigeneZeichnung().Befehle;
	}

	private static readonly SolidColorBrush Rot = new(Color.FromRgb(255, 0, 0));

	[Fact]
	public void Rectangle_mit_Radien_zeichnet_eine_gerundete_Flaeche()
	{
		var befehle = Zeichne(new Shapes.Rectangle { Fill = Rot, RadiusX = 10, RadiusY = 10 }, 100, 50);
		var b = Assert.IsType<GeometrieBefehl>(Assert.Single(befehle));
		Assert.Same(Rot, b.Fuellung);
		Assert.Equal(new Rect(0, 0, 100, 50), b.Geometrie.EngeGrenzen());
		Assert.True(b.Geometrie.Contains(new Point(50, 25)));
		Assert.False(b.Geometrie.Contains(new Point(1, 1)));
	}

	[Fact]
	public void Path_mit_Uniform_streckt_unter_Erhalt_des_Seitenverhaeltnisses()
	{
		var pfad = new Shapes.Path { Data = PathGeometry.Parse("M0,0 L10,0 L10,20 Z"), Fill = Rot, Stretch = Stretch.Uniform };
		var b = Assert.IsType<GeometrieBefehl>(Assert.Single(Zeichne(pfad, 100, 100)));
		Assert.Equal(new Rect(0, 0, 50, 100), b.Geometrie.EngeGrenzen());
	}

	[Fact]
	public void Polyline_ohne_Punkte_zeichnet_nichts_und_folgt_neuen_Punkten()
	{
		var linie = new Shapes.Polyline { Stroke = Rot, StrokeThickness = 2 };
		Assert.Empty(Zeichne(linie, 100, 100));

		linie.Points.Add(new Point(0, 0));
		linie.Points.Add(new Point(40, 30));
		var b = Assert.IsType<GeometrieBefehl>(Assert.Single(Zeichne(linie, 100, 100)));
		Assert.Equal(2, b.Geometrie.Points.Length);
		Assert.NotNull(b.Stift);
	}

	[Fact]
	public void PathIcon_skaliert_die_Figur_auf_die_Flaeche()
	{
		var klein = new PathIcon { Data = Symbole.Haken, Entwurfsgroesse = 16 };
		var gross = new PathIcon { Data = Symbole.Haken, Entwurfsgroesse = 16 };
		Assert.Equal(1, Assert.IsType<VerwandlungBefehl>(Zeichne(klein, 16, 16)[0]).Matrix.M11);
		Assert.Equal(4, Assert.IsType<VerwandlungBefehl>(Zeichne(gross, 64, 64)[0]).Matrix.M11);
	}

	[Fact]
	public void Image_und_PictureBox_zeigen_das_Bild_gleichmaessig_verkleinert_und_mittig()
	{
		var bild = new BitmapSource(400, 200, new byte[400 * 200 * 4]);
		var image = new Controls.Image { Source = bild, Stretch = Stretch.Uniform };
		var b = Assert.IsType<BildBefehl>(Assert.Single(Zeichne(image, 100, 100)));
		Assert.Equal(100, b.Rechteck.Width);
		Assert.Equal(50, b.Rechteck.Height);
		Assert.Equal((image.Bounds.Height - 50) / 2, b.Rechteck.Y);

		var box = new PictureBox { Image = bild, SizeMode = PictureBoxSizeMode.Zoom };
		Assert.Equal(new Rect(0, 25, 100, 50), box.Bildlage(new Size(100, 100)));
	}

	private sealed class Kreis : IDrawable
	{
		public void Draw(ICanvas canvas, Rect dirtyRect) => canvas.FillCircle(10, 12, 5);
	}

	[Fact]
	public void GraphicsView_zeichnet_durch_ICanvas_beschnitten_auf_die_Flaeche()
	{
		var befehle = Zeichne(new GraphicsView { Drawable = new Kreis() }, 50, 50);
		Assert.Collection(befehle,
			b => Assert.IsType<RechteckBeschnittBefehl>(b),
			b =>
			{
				var kreis = Assert.IsType<EllipseBefehl>(b);
				Assert.Equal(new Point(10, 12), kreis.Mitte);
				Assert.Equal(5, kreis.RadiusX);
			},
			b => Assert.IsType<PopBefehl>(b));
	}

	// ----- Bilder -----

	[Fact]
	public void Bilddatei_dekodiert_RGBA_mit_Zeilenfiltern()
	{
		// 2×2 RGBA: rot, grün / blau, halb durchsichtiges Weiß. Zeile 1 mit Sub-, Zeile 2 mit Paeth-Filter.
		byte[] zeile1 = [255, 0, 0, 255, 0, 255, 0, 255];
		byte[] zeile2 = [0, 0, 255, 255, 255, 255, 255, 128];
		var sub = new byte[8];
		for (var i = 0; i < 8; i++) sub[i] = (byte)(zeile1[i] - (i >= 4 ? zeile1[i - 4] : 0));
		var paeth = new byte[8];
		for (var i = 0; i < 8; i++)
		{
			int a = i >= 4 ? zeile2[i - 4] : 0, b = zeile1[i], c = i >= 4 ? zeile1[i - 4] : 0;
			int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
			paeth[i] = (byte)(zeile2[i] - (pa <= pb && pa <= pc ? a : pb <= pc ? b : c));
		}
		var png = Png(2, 2, 8, 6, [1, .. sub, 4, .. paeth]);

		var bild = Bilddatei.Dekodiere(png);
		Assert.Equal(2, bild.PixelWidth);
		Assert.Equal(2, bild.Height);
		Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 255, 255, 128 }, bild.Pixel.ToArray());
	}

	[Fact]
	public void Bilddatei_liest_Palette_mit_Transparenz_in_zwei_Bit()
	{
		// 3×1, 2 Bit je Punkt: Indizes 0, 1, 2 → 00 01 10 xx.
		var png = Png(3, 1, 2, 3, [0, 0b0001_1000],
			("PLTE", [10, 20, 30, 40, 50, 60, 70, 80, 90]),
			("tRNS", [0]));
		var bild = Bilddatei.Dekodiere(png);
		Assert.Equal(new byte[] { 30, 20, 10, 0, 60, 50, 40, 255, 90, 80, 70, 255 }, bild.Pixel.ToArray());
	}

	[Fact]
	public void Bilddatei_lehnt_Unlesbares_ab()
	{
		Assert.Throws<InvalidDataException>(() => Bilddatei.Dekodiere(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
		var gekuerzt = Png(4, 4, 8, 2, new byte[5]);
		Assert.Throws<InvalidDataException>(() => Bilddatei.Dekodiere(gekuerzt));
	}

	/// <summary>Baut eine PNG-Datei aus den schon gefilterten Zeilen.</summary>
	private static byte[] Png(int breite, int hoehe, byte tiefe, byte farbart, byte[] zeilen, params (string Art, byte[] Inhalt)[] weitere)
	{
		using var datei = new MemoryStream();
		datei.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
		var kopf = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(kopf, breite);
		BinaryPrimitives.WriteInt32BigEndian(kopf.AsSpan(4), hoehe);
		kopf[8] = tiefe;
		kopf[9] = farbart;
		Block(datei, "IHDR", kopf);
		foreach (var (art, inhalt) in weitere) Block(datei, art, inhalt);
		using (var gepackt = new MemoryStream())
		{
			using (var z = new ZLibStream(gepackt, CompressionLevel.Optimal, true)) z.Write(zeilen);
			Block(datei, "IDAT", gepackt.ToArray());
		}
		Block(datei, "IEND", []);
		return datei.ToArray();

		static void Block(Stream ziel, string art, byte[] inhalt)
		{
			var laenge = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(laenge, inhalt.Length);
			ziel.Write(laenge);
			byte[] geprueft = [.. System.Text.Encoding.ASCII.GetBytes(art), .. inhalt];
			ziel.Write(geprueft);
			var crc = new byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(geprueft));
			ziel.Write(crc);
		}

		static uint Crc(byte[] daten)
		{
			var c = 0xFFFFFFFFu;
			foreach (var b in daten)
			{
				c ^= b;
				for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			return c ^ 0xFFFFFFFFu;
		}
	}
}

using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Xunit;

namespace Wellavik.UI.Tests;

public class TextTests
{
	private const string Verzeichnis = "/usr/share/fonts/truetype/dejavu/";

	private static Schriftbibliothek Bibliothek(params string[] dateien)
	{
		var bibliothek = new Schriftbibliothek(134217728L, 10000, 20000);
		foreach (var datei in dateien)
			Assert.Equal(1, bibliothek.Hinzufuegen(File.ReadAllBytes(Verzeichnis + datei), datei, SchriftHerkunft.Projekt));
		return bibliothek;
	}

	private static Schrift Sans(Schriftbibliothek bibliothek) => bibliothek.Finde("DejaVu Sans", 400, 5, false)!;

	[Fact]
	public void DejaVuSans_liefert_Glyphen_Vorschuebe_Masse_und_Umrisse()
	{
		var schrift = Sans(Bibliothek("DejaVuSans.ttf"));

		Assert.Equal("DejaVu Sans", schrift.Familie);
		Assert.Equal(2048, schrift.UnitsPerEm);
		Assert.True(schrift.ZeilenHoehe > 1 && schrift.Descent < 0);
		int a = schrift.GlyphFuer('A');
		Assert.NotEqual(0, a);
		Assert.Equal(1401, schrift.Vorschub(a));
		// Grundebene (cmap-Format 4) und darüber (Format 12); ein nicht vergebenes Zeichen hat keine Glyphe.
		Assert.True(schrift.KannZeichnen('€'));
		Assert.True(schrift.KannZeichnen(0x1F600));
		Assert.Equal(0, schrift.GlyphFuer(0x10FFFD));
		// 'o' hat zwei Konturen, das Leerzeichen keine; Ä ist aus A und den Punkten zusammengesetzt.
		Assert.Equal(2, schrift.Umriss(schrift.GlyphFuer('o')).Count);
		Assert.Empty(schrift.Umriss(schrift.GlyphFuer(' ')));
		Assert.True(schrift.Umriss(schrift.GlyphFuer('Ä')).Count > schrift.Umriss(a).Count);
	}

	[Fact]
	public void Systemschriften_werden_gefunden_und_nach_Gewicht_Lage_und_Gattung_gewaehlt()
	{
		var bibliothek = new Schriftbibliothek(134217728L, 10000, 20000);
		bibliothek.DurchsucheSystemschriften();

		var fett = bibliothek.Finde("dejavu sans", 700, 5, false)!;
		Assert.Equal((700, false, 5), (fett.Gewicht, fett.Kursiv, fett.Breite));
		// Ohne halbfetten Schnitt wird 600 der nächste schwerere, 500 der nächste leichtere.
		Assert.Equal(700, bibliothek.Finde("DejaVu Serif", 600, 5, false)!.Gewicht);
		Assert.Equal(400, bibliothek.Finde("DejaVu Serif", 500, 5, true)!.Gewicht);
		Assert.Equal("DejaVu Sans Mono", bibliothek.Finde("monospace", 400, 5, false)!.Familie);
		// Derselbe Schnitt ist dasselbe Objekt: die Steuerelemente vergleichen Schriften per Verweis.
		Assert.Same(fett, bibliothek.Finde("DejaVu Sans", 700, 5, false));

		Assert.Null(bibliothek.Finde("Keine Solche Schrift", 400, 5, false));
		Assert.NotNull(bibliothek.Rueckfall(400, 5, false));
	}

	[Fact]
	public void Eine_eingebettete_Projektschrift_ist_unter_ihrem_Namen_zu_finden()
	{
		// Die Testassembly trägt DejaVuSansMono.ttf als Ressource WellavikUI.Schrift/DejaVuSansMono.ttf.
		var bibliothek = new Schriftbibliothek(134217728L, 10000, 20000);

		Assert.Equal(1, Wellavik.UI.Controls.Projektschriften.LadeIn(typeof(TextTests).Assembly, bibliothek));
		Assert.True(bibliothek.Finde("DejaVu Sans Mono", 400, 5, false)!.KannZeichnen('M'));
	}

	[Fact]
	public void Eine_beschaedigte_Schriftdatei_wird_abgewiesen()
	{
		var bibliothek = new Schriftbibliothek(134217728L, 10000, 20000);
		var echt = File.ReadAllBytes(Verzeichnis + "DejaVuSans.ttf");

		Assert.Equal(0, bibliothek.Hinzufuegen(new byte[100], "leer.ttf", SchriftHerkunft.Projekt));
		Assert.Equal(0, bibliothek.Hinzufuegen(echt[..4000], "abgeschnitten.ttf", SchriftHerkunft.Projekt));
		Assert.Equal(0, new Schriftbibliothek(1000, 1, 1).Hinzufuegen(echt, "zu gross.ttf", SchriftHerkunft.Projekt));
		Assert.Empty(bibliothek.Eintraege);
	}

	[Fact]
	public void Hallo_Welt_wird_gemessen_umbrochen_und_getroffen()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var schrift = Sans(bibliothek);
		var formatierer = new TextFormatierer(bibliothek);

		var eine = formatierer.Formatiere("Hallo Welt", schrift, 14);
		double vorschuebe = "Hallo Welt".Sum(c => schrift.Vorschub(schrift.GlyphFuer(c))) * 14 / schrift.UnitsPerEm;
		Assert.Equal(vorschuebe, eine.Breite, 6);
		Assert.Equal(schrift.ZeilenHoehe * 14, eine.Hoehe, 6);

		var zwei = formatierer.Formatiere("Hallo Welt", schrift, 14, 40);
		Assert.Equal([(0, 6), (6, 4)], zwei.Zeilen.Select(z => (z.Anfang, z.Laenge)));
		var w = zwei.Caret(6);
		double mitte = (w.X + zwei.Caret(7).X) / 2;
		Assert.Equal(6, zwei.ZeichenBei(new Point(mitte, w.Y + 1)));
		Assert.Equal(6, zwei.IndexBei(new Point(mitte - 0.1, w.Y + 1)));
	}

	[Fact]
	public void Umbruch_an_Wortgrenzen_und_im_zu_langen_Wort()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var formatierer = new TextFormatierer(bibliothek);
		const string text = "Hallo Welt, dies ist ein Test";

		var layout = formatierer.Formatiere(text, Sans(bibliothek), 20, 80);

		Assert.Equal(["Hallo ", "Welt, ", "dies ist ", "ein Test"], layout.Zeilen.Select(z => text.Substring(z.Anfang, z.Laenge)));
		Assert.All(layout.Zeilen, z => Assert.True(z.Breite <= 80));
		Assert.Equal(layout.Zeilen.Sum(z => z.Hoehe), layout.Hoehe, 6);

		// Ein Wort breiter als die Fläche wird an Schriftzeichen geteilt, jede Zeile nicht leer.
		var lang = formatierer.Formatiere("Donaudampfschifffahrt", Sans(bibliothek), 20, 60);
		Assert.True(lang.Zeilen.Count > 2);
		Assert.All(lang.Zeilen, z => Assert.True(z.Laenge > 0 && z.Breite <= 60));
	}

	[Fact]
	public void Zeilenumbrueche_im_Text_beginnen_Zeilen_und_die_Schreibmarke_steht_davor()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var layout = new TextFormatierer(bibliothek).Formatiere("ab\r\ncd\n", Sans(bibliothek), 20);

		Assert.Equal([(0, 4), (4, 3), (7, 0)], layout.Zeilen.Select(z => (z.Anfang, z.Laenge)));
		// Das Zeilenende (Taste Ende) liegt vor dem Umbruch; die Stelle nach dem letzten Umbruch in der leeren Zeile.
		Assert.Equal(2, layout.IndexBei(new Point(double.PositiveInfinity, 1)));
		Assert.Equal(2, layout.ZeileVon(7));
		Assert.Equal(layout.Zeilen[2].Oben, layout.Caret(7).Y);
		Assert.Equal(0, layout.Caret(7).X);
	}

	[Fact]
	public void Schreibmarke_und_Stelle_am_Punkt_sind_umkehrbar()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		const string text = "Hallo Welt";
		var layout = new TextFormatierer(bibliothek).Formatiere(text, Sans(bibliothek), 20);

		for (int i = 0; i <= text.Length; i++)
		{
			var caret = layout.Caret(i);
			Assert.Equal(i, layout.IndexBei(new Point(caret.X + 0.1, caret.Y + caret.Height / 2)));
			if (i > 0) Assert.True(caret.X > layout.Caret(i - 1).X);
		}
		Assert.Equal(layout.Breite, layout.Caret(text.Length).X, 6);
		Assert.Equal(0, layout.ZeichenBei(new Point(1, 5)));
		Assert.Equal(-1, layout.ZeichenBei(new Point(layout.Breite + 1, 5)));
		Assert.Equal(-1, layout.ZeichenBei(new Point(1, layout.Hoehe + 1)));
	}

	[Fact]
	public void Auswahl_liefert_je_Zeile_ein_Rechteck()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var layout = new TextFormatierer(bibliothek).Formatiere("Hallo Welt, dies ist ein Test", Sans(bibliothek), 20, 80);
		var flaechen = new List<Rect>();

		layout.Auswahl(8, 3, flaechen);

		Assert.Equal(2, flaechen.Count);
		Assert.Equal(layout.Caret(3).X, flaechen[0].X, 6);
		Assert.Equal(layout.Zeilen[1].Oben, flaechen[1].Y);
		Assert.Equal(layout.Caret(8).X, flaechen[1].Right, 6);
	}

	[Fact]
	public void Ausrichtung_setzt_die_Zeilen_in_die_Flaeche()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var schrift = Sans(bibliothek);
		var formatierer = new TextFormatierer(bibliothek);

		var mitte = formatierer.Formatiere("ab", schrift, 20, 100, TextAusrichtung.Mitte).Zeilen[0];
		Assert.Equal((100 - mitte.Breite) / 2, mitte.X, 6);
		var rechts = formatierer.Formatiere("ab", schrift, 20, 100, TextAusrichtung.Right).Zeilen[0];
		Assert.Equal(100 - rechts.Breite, rechts.X, 6);
		Assert.Equal(0, formatierer.Formatiere("ab", schrift, 20, 100, TextAusrichtung.Leading).Zeilen[0].X);

		// Blocksatz füllt umbrochene Zeilen, nicht die letzte eines Absatzes.
		var block = formatierer.Formatiere("aa bb cc dd ee ff gg hh", schrift, 20, 100, TextAusrichtung.Blocksatz);
		Assert.All(block.Zeilen.SkipLast(1), z => Assert.Equal(100, z.Breite, 6));
		Assert.True(block.Zeilen[^1].Breite < 100);
	}

	[Fact]
	public void Rechts_nach_links_kehrt_Ausrichtung_und_Laufrichtung_um()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var formatierer = new TextFormatierer(bibliothek) { AbsatzRechtsNachLinks = true };

		var layout = formatierer.Formatiere("שלום abc", Sans(bibliothek), 20, 300);
		var zeile = layout.Zeilen[0];

		Assert.True(zeile.RechtsNachLinks);
		Assert.Equal(300 - zeile.Breite, zeile.X, 6);
		// Das Hebräische beginnt rechts und läuft nach links, das eingebettete Latein links und nach rechts.
		Assert.Equal(300, layout.Caret(0).X, 6);
		Assert.True(layout.Caret(1).X < layout.Caret(0).X);
		Assert.Equal(zeile.X, layout.Caret(5).X, 6);
		Assert.True(layout.Caret(6).X > layout.Caret(5).X);
		Assert.Equal(0, formatierer.Formatiere("abc", Sans(bibliothek), 20, 300, TextAusrichtung.Trailing).Zeilen[0].X);
	}

	[Fact]
	public void Fehlende_Zeichen_kommen_aus_einer_Ersatzschrift()
	{
		var bibliothek = Bibliothek("DejaVuSansMono.ttf", "DejaVuSerif.ttf", "DejaVuSans.ttf");
		var mono = bibliothek.Finde("DejaVu Sans Mono", 400, 5, false)!;
		Assert.False(mono.KannZeichnen('א'));

		Assert.Same(Sans(bibliothek), bibliothek.FuerZeichen('א', mono));
		Assert.Same(mono, bibliothek.FuerZeichen(0x3042, mono));

		var laeufe = new TextFormatierer(bibliothek).Formatiere("ab א", mono, 20).Zeilen[0].Laeufe;
		Assert.Equal(["DejaVu Sans Mono", "DejaVu Sans"], laeufe.Select(l => l.Schrift.Familie));
		// Ohne Bibliothek bleibt die Ersatzglyphe der Schrift.
		var ohne = new TextFormatierer(null).Formatiere("א", mono, 20).Zeilen[0].Laeufe;
		Assert.Equal([0], ohne.Single().Glyphen);
	}

	[Fact]
	public void Abschnitte_setzen_Schriften_und_Groessen_und_zeichnen_mit_ihrem_Pinsel()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf", "DejaVuSans-Bold.ttf");
		var fett = bibliothek.Finde("DejaVu Sans", 700, 5, false)!;
		var layout = new TextFormatierer(bibliothek).Formatiere("Hallo Welt",
			[new TextAbschnitt(6, Sans(bibliothek), 12, 0), new TextAbschnitt(4, fett, 24, 1)]);
		var laeufe = layout.Zeilen[0].Laeufe;

		Assert.Equal([(0, 12.0, 6), (1, 24.0, 4)], laeufe.Select(l => (l.Kennung, l.Groesse, l.Glyphen.Length)));
		// Die größere Schrift bestimmt Grundlinie und Höhe der Zeile.
		Assert.Equal((fett.LineGap / 2 + fett.Ascent) * 24, layout.Zeilen[0].Grundlinie, 6);

		var rot = new SolidColorBrush(Color.FromRgb(255, 0, 0));
		var dc = new DrawingContext();
		dc.Open(DrawingList.CreateReusable());
		TextZeichner.DrawTextLayout(dc, [rot], layout, new Point(10, 5));
		var befehle = dc.Close().Befehle.OfType<GlyphenBefehl>().ToList();

		// Nur der Lauf mit einem Pinsel an seiner Kennung wird gezeichnet, am Ursprung auf der Grundlinie.
		var lauf = Assert.Single(befehle).Lauf;
		Assert.Same(rot, befehle[0].Pinsel);
		Assert.Equal(new Point(10, 5 + layout.Zeilen[0].Grundlinie), lauf.Ursprung);
		Assert.Equal(laeufe[0].Glyphen, lauf.Glyphen.ToArray());
	}

	[Fact]
	public void In_einer_gespiegelten_Aufnahme_wird_jede_Zeile_zurueckgespiegelt()
	{
		var bibliothek = Bibliothek("DejaVuSans.ttf");
		var layout = new TextFormatierer(bibliothek).Formatiere("ab", Sans(bibliothek), 20);
		var dc = new DrawingContext();
		dc.Open(DrawingList.CreateReusable());
		dc.Grundspiegelung = true;

		TextZeichner.DrawTextLayout(dc, new SolidColorBrush(Color.FromRgb(0, 0, 0)), layout, new Point(10, 0));
		var befehle = dc.Close().Befehle;

		// Die Zeile tauscht ihre Ränder und bleibt an ihrem Platz.
		var spiegel = Assert.IsType<VerwandlungBefehl>(befehle[0]).Matrix;
		Assert.Equal(new Point(10 + layout.Breite, 0), spiegel.Transform(new Point(10, 0)));
		Assert.IsType<GlyphenBefehl>(befehle[1]);
		Assert.IsType<PopBefehl>(befehle[2]);
	}
}

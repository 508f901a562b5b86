using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Charts;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Controls.Ink;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;
using List = Wellavik.UI.Controls.Dokumente.List;

namespace Wellavik.UI.Tests;

/// <summary>
/// Dokumente, Rich Text, Tinte und Diagramme: je Aufgabe ein Gang durch ein Fenster des kopflosen Host,
/// dann die Regeln darunter (Rundreisen RTF/Markdown, Seiten ohne geteilte Zeilen, Achsenteilung).
/// </summary>
public class DokumenteChartsTests
{
	private static Point Wurzel(UIElement element, Point p) => element.LokalZuWurzel.Transform(p);

	private static Point Mittelpunkt(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

	private static Paragraph Absatz(string text) => new(new Run(text));

	// ------------------------------------------------------------------ Flussdokument

	[Fact]
	public void Flussdokument_mit_Ueberschrift_Liste_und_Tabelle_wird_gesetzt()
	{
		using KopflosesFenster k = new();
		Paragraph titel = new(new Bold(new Run("Titel"))) { FontSize = 24 };
		List liste = new();
		liste.ListItems.Add(new ListItem(Absatz("eins")));
		ListItem zwei = new(Absatz("zwei"));
		liste.ListItems.Add(zwei);
		Table tabelle = new();
		TableRowGroup gruppe = new();
		TableCell unten = new(Absatz("d"));
		for (int z = 0; z < 2; z++)
		{
			TableRow reihe = new();
			reihe.Cells.Add(new TableCell(Absatz(z == 0 ? "a" : "c")));
			reihe.Cells.Add(z == 0 ? new TableCell(Absatz("b")) : unten);
			gruppe.Rows.Add(reihe);
		}
		tabelle.RowGroups.Add(gruppe);
		DokumentAnsicht ansicht = new() { Document = new FlowDocument(titel, liste, tabelle) };
		k.Zeige(ansicht, 700, 500);

		Rect t = ansicht.AbsatzRechteck(titel);
		Rect marke = ansicht.MarkeRechteck(zwei)!.Value;
		Rect zelle = ansicht.ZellRechteck(unten);
		Assert.True(t.Height > 0);
		Assert.True(marke.Top > t.Bottom);
		Assert.True(zelle.Top > marke.Bottom);
		Assert.True(zelle.Left > 0);
		Assert.True(ansicht.Gesamthoehe >= zelle.Bottom);
	}

	[Fact]
	public void Block_in_zwei_Sammlungen_oder_unter_sich_selbst_wird_abgewiesen()
	{
		Paragraph p = Absatz("x");
		FlowDocument a = new(p);
		Assert.Throws<InvalidOperationException>(() => new FlowDocument().Blocks.Add(p));
		Section aussen = new();
		Section innen = new();
		aussen.Blocks.Add(innen);
		Assert.Throws<InvalidOperationException>(() => innen.Blocks.Add(aussen));
	}

	// ------------------------------------------------------------------ Lesen: Seiten und Zoom

	[Fact]
	public void Seitenansicht_blaettert_durch_die_Seiten()
	{
		using KopflosesFenster k = new();
		FlowDocument dok = new() { PageHeight = 200, PageWidth = 300 };
		for (int i = 0; i < 20; i++)
			dok.Blocks.Add(Absatz($"Absatz {i} mit etwas Text, der eine Zeile füllt."));
		FlowDocumentPageViewer viewer = new() { Document = dok };
		int gewechselt = 0;
		viewer.SeiteGewechselt += (_, _) => gewechselt++;
		k.Zeige(viewer, 700, 500);

		Assert.True(viewer.PageCount > 1);
		Assert.Equal(1, viewer.MasterPageNumber);
		viewer.NextPage();
		k.Arbeite();
		Assert.Equal(2, viewer.MasterPageNumber);
		Assert.Equal(1, gewechselt);
		viewer.LastPage();
		Assert.False(viewer.CanGoToNextPage);
	}

	[Fact]
	public void Leser_findet_ein_Wort_und_blaettert_zu_seiner_Seite_Rollansicht_zoomt()
	{
		using KopflosesFenster k = new();
		FlowDocument dok = new() { PageHeight = 200, PageWidth = 300 };
		Paragraph ziel = Absatz("Hier steht das Wort.");
		for (int i = 0; i < 20; i++)
			dok.Blocks.Add(i == 15 ? ziel : Absatz($"Absatz {i} mit etwas Text."));
		FlowDocumentReader leser = new() { Document = dok, ViewingMode = FlowDocumentReaderViewingMode.Page };
		k.Zeige(leser, 700, 500);

		Assert.True(leser.Find("wort"));
		k.Arbeite();
		Assert.Same(ziel, leser.Fund!.Value.Absatz);
		Assert.Equal(15, leser.Fund!.Value.Anfang);
		Assert.True(leser.Seitenansicht!.MasterPageNumber > 1);
		Assert.False(leser.Find("fehlt"));

		leser.ViewingMode = FlowDocumentReaderViewingMode.Scroll;
		k.Arbeite();
		FlowDocumentScrollViewer rolle = leser.Rollansicht!;
		double hoehe = rolle.Rollbereich!.ExtentSize.Height;
		rolle.Zoom = 2;
		k.Arbeite();
		k.Bild();
		Assert.Equal(2 * hoehe, rolle.Rollbereich!.ExtentSize.Height, 0);
		rolle.Zoom = 100;
		Assert.Equal(rolle.MaxZoom, rolle.Zoom);
	}

	[Fact]
	public void Festes_Dokument_blaettert_zoomt_und_druckt()
	{
		using KopflosesFenster k = new();
		FixedDocument dok = new() { Seitengroesse = new Size(400, 300) };
		for (int i = 0; i < 3; i++)
			dok.Pages.Add(new PageContent(() => new FixedPage()));
		DocumentViewer viewer = new() { Document = dok };
		k.Zeige(viewer, 600, 400);

		Assert.Equal(3, viewer.PageCount);
		Assert.Equal(1, viewer.MasterPageNumber);
		viewer.NextPage();
		k.Arbeite();
		Assert.Equal(2, viewer.MasterPageNumber);

		viewer.IncreaseZoom();
		Assert.Equal(1.25, viewer.Zoom, 6);
		viewer.Zoom = 1000;
		Assert.Equal(DocumentViewer.MaxZoom, viewer.Zoom);
		viewer.FitToWidth();
		k.Arbeite();
		Assert.Equal((viewer.Rollbereich!.ViewportWidth - 2 * DocumentViewer.Abstand) / 400, viewer.Zoom, 6);

		Assert.True(viewer.PrintAsync().Result);
		Assert.Equal(3, k.Host.Druckdienst.Seiten.Count);
	}

	[Fact]
	public void Seitenfabrik_ohne_Seite_oder_mit_derselben_Seite_wird_abgewiesen()
	{
		Assert.Throws<InvalidOperationException>(() => new PageContent(() => null!).GetPageRoot());
		FixedPage eine = new();
		Canvas halter = new();
		halter.Children.Add(eine);
		Assert.Throws<InvalidOperationException>(() => new PageContent(() => eine).GetPageRoot());
	}

	// ------------------------------------------------------------------ Rich Text bearbeiten

	[Fact]
	public void RichTextBox_tippen_fett_rueckgaengig_und_kopieren()
	{
		using KopflosesFenster k = new();
		RichTextBox box = new();
		k.Zeige(box, 700, 500);
		k.Klicke(Mitte(box));
		k.Zeile("text Hallo");
		Assert.Equal("Hallo", box.Klartext.TrimEnd('\r', '\n'));

		k.Zeile("taste A strg", "taste B strg");
		Assert.True(box.Modell.FormatBei(1).Fett);
		k.Zeile("taste Z strg");
		Assert.False(box.Modell.FormatBei(1).Fett);

		k.Zeile("taste A strg", "taste C strg");
		Assert.Equal("Hallo", k.Host.Zwischenablage.LeseText());
		Assert.Contains("{\\rtf1", k.Host.Zwischenablage.LeseFormat("text/rtf"));
		Assert.Contains("Hallo", k.Host.Zwischenablage.LeseFormat("text/html"));
		k.Zeile("taste End", "taste V strg");
		Assert.Equal("HalloHallo", box.Klartext.TrimEnd('\r', '\n'));
	}

	[Fact]
	public void RichTextBox_nur_lesen_nimmt_keinen_Text_an()
	{
		using KopflosesFenster k = new();
		RichTextBox box = new() { Document = new FlowDocument(Absatz("fest")), IsReadOnly = true };
		k.Zeige(box, 700, 500);
		k.Klicke(Mitte(box));
		k.Zeile("text x", "taste Back");
		box.InsertText("y");
		Assert.Equal("fest", box.Klartext);
	}

	[Fact]
	public void RichTextBox_Liste_und_Einzug_wirken_auf_die_Absaetze_und_landen_im_Dokument()
	{
		using KopflosesFenster k = new();
		RichTextBox box = new() { Document = new FlowDocument(Absatz("a"), Absatz("b")) };
		k.Zeige(box, 700, 500);
		box.SelectAll();
		box.ToggleListe(TextMarkerStyle.Disc);
		Assert.All(box.Modell.Absaetze, a => Assert.Equal(TextMarkerStyle.Disc, a.Liste));
		box.Einruecken(20);
		Assert.All(box.Modell.Absaetze, a => Assert.Equal(RichTextModell.MaxEbene, a.Ebene));
		k.Arbeite();
		Assert.Contains(box.Document.Blocks, b => b is List);
	}

	// ------------------------------------------------------------------ Einlesen und Schreiben

	[Fact]
	public void Markdown_Rundreise_Ueberschrift_und_Liste_mit_Fett()
	{
		const string md = "# T\n\n- a\n- **b**\n";
		FlowDocument dok = DokumentMarkdown.Lies(md);
		Assert.IsType<Paragraph>(dok.Blocks.First());
		List liste = Assert.IsType<List>(dok.Blocks.Last());
		Assert.Equal(2, liste.ListItems.Count);
		Assert.Equal(md.TrimEnd('\n'), DokumentMarkdown.Schreibe(dok).Replace("\r\n", "\n").TrimEnd('\n'));
	}

	[Fact]
	public void Rtf_Rundreise_behaelt_Fett_und_ueberspringt_unbekannte_Steuerwoerter()
	{
		FlowDocument dok = new(new Paragraph(new Run("ganz ")) { Inlines = { new Bold(new Run("fett")) } });
		string rtf = DokumentRtf.Schreibe(dok);
		RichTextModell zurueck = RichTextModell.Aus(DokumentRtf.Lies(rtf));
		Assert.Equal("ganz fett", zurueck.GanzerText);
		Assert.False(zurueck.FormatBei(1).Fett);
		Assert.True(zurueck.FormatBei(6).Fett);

		FlowDocument fremd = DokumentRtf.Lies(@"{\rtf1\ansi{\*\unbekannt weg}\quatsch7 da\par}");
		Assert.Equal("da", RichTextModell.Aus(fremd).GanzerText);

		static Table Tabelle(params TableCell[] zellen)
		{
			TableRow zeile = new();
			foreach (TableCell zelle in zellen) zeile.Cells.Add(zelle);
			return new Table { RowGroups = { new TableRowGroup { Rows = { zeile } } } };
		}
		FlowDocument folge = DokumentRtf.Lies(DokumentRtf.Schreibe(new FlowDocument(
			Tabelle(new TableCell(Absatz("a")), new TableCell(), new TableCell(Absatz("c"))), new List { ListItems = { new ListItem(Absatz("l")) } }, Tabelle(new TableCell(Absatz("d"))))));
		Assert.Equal([typeof(Table), typeof(List), typeof(Table)], folge.Blocks.Select(b => b.GetType()));
		Assert.Equal(3, ((Table)folge.Blocks.First()).RowGroups[0].Rows[0].Cells.Count);
	}

	[Fact]
	public void Html_ueberspringt_unbekannte_Tags_und_liest_den_Rest()
	{
		FlowDocument dok = DokumentHtml.Lies("<p>ein <b>fettes</b> <blink>Wort</blink></p>");
		RichTextModell m = RichTextModell.Aus(dok);
		Assert.Equal("ein fettes Wort", m.GanzerText);
		Assert.True(m.FormatBei(5).Fett);
		Assert.Contains("<b>fettes</b>", DokumentHtml.Schreibe(dok), StringComparison.OrdinalIgnoreCase);
		Assert.EndsWith("b", RichTextModell.Aus(DokumentHtml.Lies("<p>a</p><embed src=x.swf><p>b</p>")).GanzerText);
	}

	// ------------------------------------------------------------------ Seiten und Druck

	[Fact]
	public void Seitenumbruch_davor_beginnt_eine_neue_Seite_und_keine_Zeile_wird_geteilt()
	{
		using KopflosesFenster k = new();
		FlowDocument dok = new();
		for (int i = 0; i < 8; i++)
			dok.Blocks.Add(Absatz($"Absatz {i} mit so viel Text, dass er bei dieser Breite über mehrere Zeilen umbricht."));
		dok.Blocks.Add(new Paragraph(new Run("Neue Seite")) { BreakPageBefore = true });
		DokumentAnsicht wirt = new() { Document = dok };
		k.Zeige(wirt, 700, 500);

		DokumentSatz satz = DokumentSatz.Setze(wirt, dok, 200);
		List<DokumentSeite> seiten = FlowDocumentPaginator.Seiten(satz, 100);
		Assert.True(seiten.Count > 2);
		for (int i = 1; i < seiten.Count; i++)
			Assert.Equal(seiten[i - 1].Unten, seiten[i].Oben);
		foreach (SatzAbsatz absatz in satz.Absaetze)
			foreach (var zeile in absatz.Layout.Zeilen)
			{
				double oben = absatz.Ursprung.Y + zeile.Oben, unten = oben + zeile.Hoehe;
				Assert.Contains(seiten, s => s.Oben <= oben + 0.01 && unten <= s.Unten + 0.01);
			}
		double bruch = Assert.Single(satz.Seitenumbrueche);
		Assert.Contains(seiten, s => s.Oben == bruch);
	}

	[Fact]
	public void Flussdokument_druckt_ueber_den_Druckdienst()
	{
		using KopflosesFenster k = new();
		FlowDocument dok = new() { PageHeight = 200, PageWidth = 300 };
		for (int i = 0; i < 150; i++)
			dok.Blocks.Add(Absatz($"Absatz {i}"));
		FlowDocumentPageViewer viewer = new() { Document = dok };
		k.Zeige(viewer, 700, 500);
		Assert.True(viewer.PrintAsync().Result);
		Assert.True(k.Host.Druckdienst.Seiten.Count > 1);
	}

	// ------------------------------------------------------------------ Zugänglicher Dokumenttext

	[Fact]
	public void Dokumenttext_ist_fuer_Vorleser_lesbar_mit_Fett_an_der_Stelle()
	{
		using KopflosesFenster k = new();
		RichTextBox box = new() { Document = DokumentMarkdown.Lies("ein **fettes** Wort") };
		k.Zeige(box, 700, 500);
		RichTextBoxAutomationPeer peer = Assert.IsType<RichTextBoxAutomationPeer>(UIElementAutomationPeer.CreatePeerForElement(box));
		Assert.StartsWith("ein fettes Wort", peer.GetText(0, peer.TextLength));
		TextAttribute fett = peer.GetAttributes(5, out int von, out int bis);
		TextAttribute normal = peer.GetAttributes(1, out _, out _);
		Assert.NotEqual(normal, fett);
		Assert.True(von <= 5 && bis > 5);

		DokumentAnsicht ansicht = new() { Document = DokumentMarkdown.Lies("Erster Absatz\n\nZweiter Absatz") };
		k.Zeige(new Window { Content = ansicht });
		DokumentAnsichtAutomationPeer leser = Assert.IsType<DokumentAnsichtAutomationPeer>(UIElementAutomationPeer.CreatePeerForElement(ansicht));
		string text = leser.GetText(0, leser.TextLength);
		Assert.Contains("Erster Absatz", text);
		Assert.True(text.IndexOf("Zweiter Absatz", StringComparison.Ordinal) > text.IndexOf("Erster", StringComparison.Ordinal));
	}

	// ------------------------------------------------------------------ Tinte

	[Fact]
	public void Tinte_zeichnen_radieren_und_rueckgaengig()
	{
		using KopflosesFenster k = new();
		InkCanvas ink = new();
		k.Zeige(ink, 400, 300);
		int gesammelt = 0;
		ink.StrokeCollected += (_, _) => gesammelt++;
		Point a = Wurzel(ink, new Point(50, 50)), b = Wurzel(ink, new Point(150, 60)), c = Wurzel(ink, new Point(250, 80));
		k.Druecke(a);
		k.Bewege(b);
		k.Bewege(c);
		k.Lasse(c);
		Assert.Equal(1, gesammelt);
		Assert.Single(ink.Strokes);

		ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
		Point o = Wurzel(ink, new Point(150, 20)), u = Wurzel(ink, new Point(150, 120));
		k.Druecke(o);
		k.Bewege(u);
		k.Lasse(u);
		Assert.Empty(ink.Strokes);

		Assert.True(ink.Undo());
		Assert.Single(ink.Strokes);

		ink.Strokes = new StrokeCollection { new Stroke(new StylusPointCollection([new(1, 2, 0f), new(10, 20, 1f)])) };
		Assert.False(ink.Undo());
		Assert.Single(ink.Strokes);
	}

	[Fact]
	public void Tinte_speichern_laden_und_als_Svg()
	{
		StrokeCollection striche = new()
		{
			new Stroke(new StylusPointCollection([new(1, 2, 0f), new(10, 20, 1f)]), new DrawingAttributes { Width = 3 }),
		};
		MemoryStream speicher = new();
		striche.Save(speicher);
		speicher.Position = 0;
		StrokeCollection zurueck = StrokeCollection.Load(speicher);
		Assert.Equal(striche[0].StylusPoints, zurueck.Single().StylusPoints);
		Assert.Equal(3, zurueck[0].DrawingAttributes.Width);
		string svg = striche.ToSvg();
		Assert.StartsWith("<svg", svg);
		Assert.Contains("<path", svg);

		Assert.Throws<InvalidDataException>(() => StrokeCollection.Load(new MemoryStream("kein Strich"u8.ToArray())));
		byte[] halb = speicher.ToArray()[..(int)(speicher.Length - 4)];
		Assert.Throws<InvalidDataException>(() => StrokeCollection.Load(new MemoryStream(halb)));
		Assert.Throws<ArgumentException>(() => new Stroke(new StylusPointCollection()));
	}

	// ------------------------------------------------------------------ Kartesische Diagramme

	[Fact]
	public void Liniendiagramm_Legende_blendet_aus_Rad_zoomt_Ruecksetzen()
	{
		using KopflosesFenster k = new();
		LineSeries linie = new() { Title = "Linie", Values = [1, 3, 2, 5, 4] };
		ColumnSeries saeulen = new() { Title = "Säulen", Values = [2, 2, 2, 2, 2] };
		AreaSeries flaeche = new() { Title = "Fläche", Values = [1, 1, 1, 1, 1] };
		CartesianChart chart = new() { ZoomMode = ZoomMode.X };
		chart.Series.Add(linie);
		chart.Series.Add(saeulen);
		chart.Series.Add(flaeche);
		k.Zeige(chart, 600, 400);

		Assert.Equal(5, linie.GezeichnetePunkte);
		Assert.Equal(3, chart.Legende.Count);
		Assert.True(chart.YAxis.ActualMaximum >= 5);
		Assert.NotEmpty(chart.YAxis.Ticks);

		k.Klicke(Wurzel(chart, Mittelpunkt(chart.Legende[0].Feld)));
		Assert.False(linie.IsVisible);

		(double min, double max) = (chart.XAxis.ActualMinimum, chart.XAxis.ActualMaximum);
		Point mitte = Wurzel(chart, Mittelpunkt(chart.PlotArea));
		k.Bewege(mitte);
		k.Zeile("rad 0 1");
		Assert.True(chart.XAxis.ActualMaximum - chart.XAxis.ActualMinimum < max - min);
		chart.ResetZoom();
		k.Arbeite();
		Assert.Equal(min, chart.XAxis.ActualMinimum, 6);
		Assert.Equal(max, chart.XAxis.ActualMaximum, 6);
	}

	[Fact]
	public void Gestapelte_Saeulen_stehen_aufeinander_Balken_liegen_waagrecht()
	{
		using KopflosesFenster k = new();
		ColumnSeries unten = new() { Values = [2, 2, 2], StackMode = StackMode.Normal };
		ColumnSeries oben = new() { Values = [3, 3, 3], StackMode = StackMode.Normal };
		CartesianChart chart = new();
		chart.Series.Add(unten);
		chart.Series.Add(oben);
		k.Zeige(chart, 600, 400);
		Assert.Equal(3, oben.Rechtecke.Count);
		for (int i = 0; i < 3; i++)
		{
			Assert.Equal(unten.Rechtecke[i].Top, oben.Rechtecke[i].Bottom, 1);
			Assert.Equal(unten.Rechtecke[i].Height * 1.5, oben.Rechtecke[i].Height, 1);
		}
		Assert.True(chart.YAxis.ActualMaximum >= 5);

		BarSeries balken = new() { Values = [1, 2] };
		CartesianChart quer = new();
		quer.Series.Add(balken);
		k.Zeige(new Window { Width = 600, Height = 400, Content = quer });
		Assert.Equal(balken.Rechtecke[0].Width * 2, balken.Rechtecke[1].Width, 1);
		Assert.True(balken.Rechtecke[0].Height < balken.Rechtecke[0].Width * 2);
	}

	[Fact]
	public void Reihe_oder_Achse_in_zwei_Diagrammen_wird_abgewiesen()
	{
		LineSeries reihe = new();
		new CartesianChart().Series.Add(reihe);
		Assert.Throws<InvalidOperationException>(() => new CartesianChart().Series.Add(reihe));
		NumericAxis achse = new();
		new CartesianChart().YAxis = achse;
		Assert.Throws<InvalidOperationException>(() => new CartesianChart().YAxis = achse);
	}

	[Fact]
	public void Achsen_waehlen_schoene_Teilstriche()
	{
		NumericAxis zahl = new();
		zahl.Berechne(3, 97, aufrunden: true, hoechstens: 5);
		Assert.Equal([0, 20, 40, 60, 80, 100], zahl.Ticks);
		Assert.Equal(0, zahl.ActualMinimum);
		Assert.Equal(100, zahl.ActualMaximum);

		NumericAxis fest = new() { Minimum = 10 };
		fest.Berechne(3, 97, aufrunden: true, hoechstens: 5);
		Assert.Equal(10, fest.ActualMinimum);

		zahl.Berechne(7, 7, aufrunden: false, hoechstens: 5);
		Assert.True(zahl.ActualMinimum < 7 && zahl.ActualMaximum > 7);

		zahl.Berechne(0, 10, aufrunden: true, hoechstens: 4);
		Assert.Equal([0, 2.5, 5, 7.5, 10], zahl.Ticks);
		Assert.Equal(7.5.ToString("N1"), zahl.Beschriftung(7.5));

		LogarithmicAxis log = new();
		log.Berechne(3, 900, aufrunden: true, hoechstens: 5);
		Assert.Equal([1, 10, 100, 1000], log.Ticks);
		log.Berechne(-5, double.NaN, aufrunden: false, hoechstens: 5);
		Assert.Equal(1, log.ActualMinimum);
		Assert.Equal(10, log.ActualMaximum);
	}

	// ------------------------------------------------------------------ Kreisdiagramme

	[Fact]
	public void Kreisdiagramm_Anteile_Treffer_und_Tastatur()
	{
		using KopflosesFenster k = new();
		PieChart torte = new() { Title = "Torte" };
		PieSlice a = new("A", 1), b = new("B", 1), c = new("C", 2);
		torte.Slices.Add(a);
		torte.Slices.Add(b);
		torte.Slices.Add(c);
		k.Zeige(torte, 500, 400);

		(Point m, double r) = torte.Kreis;
		Assert.True(r > 0);
		// Start oben (−90°): A bis 0°, B bis 90°, C die linke Hälfte.
		Assert.Same(c, torte.SliceAt(new Point(m.X - r / 2, m.Y)));
		Assert.Same(a, torte.SliceAt(new Point(m.X + r / 3, m.Y - r / 3)));
		Assert.Null(torte.SliceAt(new Point(m.X + r * 2, m.Y)));

		torte.Focus();
		k.Zeile("taste End");
		Assert.Contains("C", torte.TrackerText);
		Assert.Contains("50", torte.TrackerText);
	}

	[Fact]
	public void Kreisdiagramm_klemmt_Innenradius_und_faengt_ungueltige_Werte_ab()
	{
		PieChart torte = new() { InnerRadius = 2 };
		Assert.Equal(0.95, torte.InnerRadius);
		torte.InnerRadius = double.NaN;
		Assert.Equal(0, torte.InnerRadius);
		torte.StartAngle = double.PositiveInfinity;
		Assert.Equal(-90, torte.StartAngle);
		PieSlice s = new("x", 1);
		torte.Slices.Add(s);
		Assert.Throws<InvalidOperationException>(() => new PieChart().Slices.Add(s));
	}

	// ------------------------------------------------------------------ Bewegte Aktualisierung

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void Kreisdiagramm_waechst_nach_neuen_Daten_oder_springt_bei_reduzierter_Bewegung(bool reduziert)
	{
		using KopflosesFenster k = new();
		PieChart torte = new() { IsAnimated = true };
		Wellavik.UI.Animation.Bewegung.SetReduziert(torte, reduziert);
		k.Zeige(torte, 500, 400);
		torte.Slices.Add(new PieSlice("A", 1));
		PieSlice b = new("B", 1);
		torte.Slices.Add(b);
		k.Vor(16);
		k.Vor(16);
		k.Bild();
		(Point m, double r) = torte.Kreis;
		Point links = new(m.X - r / 2, m.Y);
		if (reduziert)
			Assert.Same(b, torte.SliceAt(links));
		else
		{
			Assert.Null(torte.SliceAt(links));
			k.Vor(500);
			k.Bild();
			Assert.Same(b, torte.SliceAt(links));
		}
	}

	// ------------------------------------------------------------------ Zugängliche Diagramme

	[Fact]
	public void Diagramme_nennen_Titel_und_Daten_dem_Vorleser()
	{
		using KopflosesFenster k = new();
		PieChart torte = new() { Title = "Umsatz" };
		torte.Slices.Add(new PieSlice("Nord", 3));
		torte.Slices.Add(new PieSlice("Süd", 1));
		k.Zeige(torte, 400, 300);
		AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(torte);
		Assert.Equal("Umsatz", peer.GetName());
		Assert.Contains("Nord", peer.GetHelpText());
		Assert.Contains("75", peer.GetHelpText());

		CartesianChart chart = new() { Title = "Verlauf" };
		chart.Series.Add(new LineSeries { Title = "Temperatur", Values = [12, 15] });
		k.Zeige(new Window { Width = 400, Height = 300, Content = chart });
		AutomationPeer linie = UIElementAutomationPeer.CreatePeerForElement(chart);
		Assert.Equal("Verlauf", linie.GetName());
		Assert.Contains("Temperatur", linie.GetHelpText());
		Assert.Contains("15", linie.GetHelpText());
	}

	[Fact]
	public void Tracker_ueber_geschrumpften_Daten_zeichnet_ohne_Ausnahme()
	{
		using KopflosesFenster k = new();
		LineSeries linie = new() { Values = [1, 3, 2, 5, 4] };
		CartesianChart chart = new();
		chart.Series.Add(linie);
		k.Zeige(chart, 600, 400);
		chart.Focus();
		k.Taste(Key.End);
		Assert.Equal(4, chart.TrackerIndex);

		linie.Values = [1, 2];
		k.Arbeite();
		k.Bild();
		Assert.Equal(2, linie.GezeichnetePunkte);
	}
}

using System.Globalization;
using Wellavik.UI.App;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

/// <summary>
/// Die Dienste des Host hinter den Fächern der Eingabeverwaltung, <see cref="TrayIcon.Dienst"/> und
/// <see cref="Anwendung.VerweisOeffner"/>: Dateidialoge, Drucken, Taskleiste, Verweise und Pipette, je
/// Aufgabe ein Gang durch ein Fenster des kopflosen Host.
/// </summary>
public sealed class HostDiensteTests
{
	/// <summary>Eine Anwendung, deren Hauptfenster und Start der Test vorgibt.</summary>
	private sealed class TestApp(Func<Window> erzeuge, Action start) : WellavikAnwendung
	{
		protected internal override void OnStart() => start();

		protected internal override Window ErzeugeHauptfenster() => erzeuge();
	}

	private static string Z(double wert) => wert.ToString(CultureInfo.InvariantCulture);

	private static bool ZeichnetText(DrawingList bild)
		=> bild.Befehle.Any(b => b is GlyphenBefehl || b is ZeichnungBefehl z && ZeichnetText(z.Zeichnung));

	// Dateidialoge ----------------------------------------------------------------------------------

	[Fact]
	public async Task Dateidialoge_des_Fensters_liefern_die_vorbereitete_Wahl_gefiltert_und_ohne_Antwort_nichts()
	{
		using KopflosesFenster k = new();
		Window w = new();
		k.Zeige(w);
		string ordner = Directory.CreateTempSubdirectory("wellavik-dateien").FullName;
		IDateiauswahl auswahl = w.Dateiauswahl!;

		k.Host.Dateiauswahl.Antworten.Enqueue([Path.Combine(ordner, "bild.png"), Path.Combine(ordner, "notiz.txt"), Path.Combine(ordner, "liste.csv")]);
		IReadOnlyList<Datei> geoeffnet = await auswahl.OeffneAsync(new DateiOeffnenOptionen { Mehrfach = true, Dateitypen = [Dateityp.Text] });
		Assert.Equal(["notiz.txt", "liste.csv"], geoeffnet.Select(d => d.Name));
		Assert.Empty(await auswahl.OeffneAsync(new DateiOeffnenOptionen()));

		k.Host.Dateiauswahl.Antworten.Enqueue([Path.Combine(ordner, "bericht")]);
		Datei gespeichert = await auswahl.SpeichereAsync(new DateiSpeichernOptionen { Standardendung = ".CSV" });
		Assert.Equal(Path.Combine(ordner, "bericht.csv"), gespeichert.Pfad);
		Assert.Null(await auswahl.SpeichereAsync(new DateiSpeichernOptionen()));

		k.Host.Dateiauswahl.Antworten.Enqueue([ordner]);
		Assert.Equal(ordner, Assert.Single(await auswahl.WaehleOrdnerAsync(new OrdnerOptionen())).Pfad);
		Assert.Empty(await auswahl.WaehleOrdnerAsync(new OrdnerOptionen()));
	}

	[Fact]
	public async Task Eine_relative_Antwort_und_eine_falsche_Standardendung_werden_abgewiesen()
	{
		using KopflosesFenster k = new();
		Window w = new();
		k.Zeige(w);

		k.Host.Dateiauswahl.Antworten.Enqueue(["relativ/notiz.txt"]);
		await Assert.ThrowsAsync<ArgumentException>(() => w.Dateiauswahl!.OeffneAsync(new DateiOeffnenOptionen()));
		await Assert.ThrowsAsync<ArgumentException>(() => w.Dateiauswahl!.SpeichereAsync(new DateiSpeichernOptionen { Standardendung = "a/b" }));
	}

	// Drucken ---------------------------------------------------------------------------------------

	[Fact]
	public async Task Drucken_zeichnet_jede_Seite_auf_auch_aus_der_Druckvorschau()
	{
		using KopflosesFenster k = new();
		Druckauftrag auftrag = new(2, i => new TextBlock { Text = "Seite " + (i + 1) });
		PrintPreview vorschau = new() { Auftrag = auftrag };
		Window w = new() { Width = 900, Height = 700, Content = vorschau };
		k.Zeige(w);

		Assert.True(await w.Druckdienst!.DruckeAsync(auftrag));
		Assert.Equal(2, k.Host.Druckdienst.Seiten.Count);
		Assert.All(k.Host.Druckdienst.Seiten, seite => Assert.True(ZeichnetText(seite)));

		bool? gedruckt = null;
		vorschau.Gedruckt += (_, ergebnis) => gedruckt = ergebnis;
		Button drucken = Finde<Button>(vorschau, b => Equals(b.Content, Standardtexte.Text(Standardtext.Drucken)));
		Point mitte = drucken.LokalZuWurzel.Transform(new Point(drucken.Bounds.Width / 2, drucken.Bounds.Height / 2));
		k.Zeile($"druecke {Z(mitte.X)} {Z(mitte.Y)}", $"lasse {Z(mitte.X)} {Z(mitte.Y)}");
		Assert.True(gedruckt);
		Assert.Equal(4, k.Host.Druckdienst.Seiten.Count);
	}

	// Taskleiste und Verweise -----------------------------------------------------------------------

	[Fact]
	public void Die_Plattform_zeigt_und_entfernt_Taskleistensymbole_und_schreibt_Verweise_nur_auf()
	{
		Func<Uri, bool>? oeffner = Anwendung.VerweisOeffner;
		try
		{
			TrayIcon symbol = new() { ToolTipText = "Wellavik" };
			Hyperlink verweis = new(new Run("Handbuch Handbuch")) { NavigateUri = new Uri("https://example.org/handbuch") };
			TextBlock block = new() { FontSize = 40 };
			block.Inlines.Add(verweis);
			HeadlessPlattform plattform = null!;
			int gezeigt = -1;
			Window fenster = new() { Content = block };
			fenster.KeyDown += (_, _) =>
			{
				gezeigt = plattform.Taskleiste.Symbole.Count;
				symbol.Dispose();
				verweis.NavigateUri = new Uri("javascript:alert(1)");
			};
			plattform = new(new StringReader("druecke 20 20\nlasse 20 20\ntaste A\ndruecke 20 20\nlasse 20 20\nschliesse\n"));
			plattform.Host.Fehler = new StringWriter();

			// Ohne Dienst der Taskleiste bleibt das Symbol bloß gemerkt.
			TrayIcon.Dienst = null;
			Assert.Equal(0, WellavikApp.Starte(new TestApp(() => fenster, () => symbol.IsVisible = true), plattform));

			Assert.Equal("", plattform.Host.Fehler.ToString());
			Assert.Equal(1, gezeigt);
			Assert.Empty(plattform.Taskleiste.Symbole);
			Assert.Equal([new Uri("https://example.org/handbuch")], plattform.Verweise.Geoeffnet);
		}
		finally
		{
			Anwendung.VerweisOeffner = oeffner;
			TrayIcon.Dienst = null;
		}
	}

	// Pipette ---------------------------------------------------------------------------------------

	[Fact]
	public void ColorView_nimmt_mit_dem_Pipettenknopf_die_Farbe_vom_Bildschirm()
	{
		using KopflosesFenster k = new();
		ColorView farbe = new();
		k.Zeige(new Window { Width = 600, Height = 500, Content = farbe });
		Button knopf = farbe.PipettenKnopf!;
		Assert.Equal(Visibility.Visible, knopf.Visibility);

		Point mitte = knopf.LokalZuWurzel.Transform(new Point(knopf.Bounds.Width / 2, knopf.Bounds.Height / 2));
		k.Zeile("pipette #FF8000", $"druecke {Z(mitte.X)} {Z(mitte.Y)}", $"lasse {Z(mitte.X)} {Z(mitte.Y)}");

		Assert.Equal("", k.Fehler);
		Assert.Equal(Color.FromRgb(0xFF, 0x80, 0x00), farbe.Color);
	}

	[Fact]
	public void ColorView_verbirgt_den_Pipettenknopf_ohne_Pipette_des_Host()
	{
		using KopflosesFenster k = new();
		ColorView farbe = new();
		HeadlessFenster f = k.Zeige(new Window { Width = 600, Height = 500 });
		f.Wurzel.Eingabe.Pipette = null!;
		f.Fenster.Content = farbe;
		k.Arbeite();

		Assert.Equal(Visibility.Collapsed, farbe.PipettenKnopf!.Visibility);
	}

	// Hinausziehen ----------------------------------------------------------------------------------

	[Fact]
	public void Hinausgezogener_Text_geht_an_den_Host_und_endet_mit_dessen_Wirkung()
	{
		using KopflosesFenster k = new();
		Border quelle = new() { Background = new SolidColorBrush(Color.FromRgb(255, 0, 0)) };
		DataObject daten = new();
		ZiehVorgang? zug = null;
		quelle.PointerPressed += (_, _) => zug = DragDrop.DoDragDrop(quelle, daten, DragDropEffects.Copy | DragDropEffects.Move);
		k.Zeige(new Window { Width = 200, Height = 200, Content = quelle });

		// Ohne Systemformat bleibt der Zug im Fenster, und der Host sieht nichts.
		daten.SetData("Wellavik.Eigen", 1);
		k.Zeile("druecke 100 100", "zeiger 250 100", "lasse 250 100");
		Assert.Empty(k.Host.ZiehenHinaus.Formate);
		Assert.Equal(DragDropEffects.None, zug!.Ergebnis);

		daten.SetText("Hallo");
		k.Zeile("hinaus move", "druecke 100 100", "zeiger 250 100");

		Assert.Equal("", k.Fehler);
		Assert.True(zug!.Draussen);
		Assert.Equal(["Wellavik.Eigen", "Text"], Assert.Single(k.Host.ZiehenHinaus.Formate));
		Assert.Equal(DragDropEffects.Move, zug.Ergebnis);
	}

	// Hilfstechnik ----------------------------------------------------------------------------------

	[Fact]
	public void Die_Hilfstechnik_des_Host_hoert_Ansagen_und_Aenderungen_des_Fensters()
	{
		using KopflosesFenster k = new();
		Button knopf = new() { Content = "Speichern" };
		knopf.Click += (_, _) =>
		{
			knopf.Automation.Melde("Gespeichert", AutomationLiveSetting.Assertive);
			knopf.Automation.Melde("Stumm", AutomationLiveSetting.Off);
			knopf.IsEnabled = false;
		};
		k.Zeige(new Window { Width = 200, Height = 200, Content = knopf });

		k.Zeile("druecke 100 100", "lasse 100 100");

		Assert.Equal("", k.Fehler);
		(UIElement element, string text, AutomationLiveSetting dringlichkeit) = Assert.Single(k.Host.Automation.Meldungen);
		Assert.Same(knopf, element);
		Assert.Equal("Gespeichert", text);
		Assert.Equal(AutomationLiveSetting.Assertive, dringlichkeit);
		Assert.Contains(knopf, k.Host.Automation.Geaenderte);
	}

	// Eingabezeilen und Berichte des Host -----------------------------------------------------------

	[Fact]
	public void Umschalt_Klick_als_Zeile_waehlt_in_der_ListBox_einen_Bereich()
	{
		using KopflosesFenster k = new();
		ListBox liste = new() { SelectionMode = SelectionMode.Extended };
		foreach (string s in new[] { "A", "B", "C", "D", "E" })
			liste.Items.Add(new ListBoxItem { Content = s, Height = 30 });
		k.Zeige(new Window { Width = 300, Height = 300, Content = liste });

		k.Zeile("druecke 50 15", "lasse 50 15", "druecke 50 105 umschalt", "lasse 50 105 umschalt");

		Assert.Equal("", k.Fehler);
		Assert.Equal(["A", "B", "C", "D"], liste.SelectedItems.Select(i => ((ListBoxItem)i!).Content));
	}

	[Fact]
	public void Strg_Rad_als_Zeile_zoomt_die_DiagramSurface()
	{
		using KopflosesFenster k = new();
		DiagramSurface flaeche = new();
		flaeche.Nodes.Add(new DiagramNode { Content = "A" });
		k.Zeige(new Window { Width = 300, Height = 300, Content = flaeche });

		k.Zeile("zeiger 150 150", "rad 0 1", "rad 0 1 strg");

		Assert.Equal("", k.Fehler);
		Assert.Equal(1.1, flaeche.Zoom, 6);
	}

	[Fact]
	public void Zwei_Finger_als_Zeilen_spreizen_eine_Manipulation()
	{
		using KopflosesFenster k = new();
		Border flaeche = new() { Background = new SolidColorBrush(Color.FromRgb(0, 0, 255)), ManipulationMode = ManipulationModes.All };
		double skala = 1;
		flaeche.ManipulationDelta += (_, e) => skala *= e.Delta.Scale;
		k.Zeige(new Window { Width = 400, Height = 400, Content = flaeche });

		k.Zeile("finger 1 druecke 150 200", "finger 2 druecke 250 200", "finger 1 ziehe 100 200", "finger 2 ziehe 300 200",
			"finger 1 lasse 100 200", "finger 2 lasse 300 200");

		Assert.Equal("", k.Fehler);
		Assert.Equal(2, skala, 3);
	}

	[Fact]
	public void Komposition_als_Zeilen_fuegt_den_fertigen_Text_einmal_ein()
	{
		using KopflosesFenster k = new();
		TextBox feld = new();
		k.Zeige(new Window { Width = 300, Height = 200, Content = feld });
		feld.Focus();

		k.Zeile("komposition beginn", "komposition aenderung にほ", "komposition ende にほん");

		Assert.Equal("", k.Fehler);
		Assert.Equal("にほん", feld.Text);
	}

	[Fact]
	public void Sicherer_Bereich_und_Bildschirmtastatur_als_Zeilen_ruecken_den_Inhalt()
	{
		using KopflosesFenster k = new();
		Border inhalt = new() { Background = new SolidColorBrush(Color.FromRgb(255, 0, 0)) };
		Window w = new() { Width = 400, Height = 400, Content = inhalt };
		SichererBereich.SetTastaturAnpassung(w, TastaturAnpassung.Verschieben);
		k.Zeige(w);

		k.Zeile("sicher 0 44 0 34");
		k.Bild();
		Assert.Equal(new Point(0, 44), inhalt.LokalZuWurzel.Transform(default));
		k.Zeile("tastatur 134");
		k.Bild();

		Assert.Equal("", k.Fehler);
		Assert.Equal(new Point(0, -56), inhalt.LokalZuWurzel.Transform(default));
	}

	[Fact]
	public void Dateiantwort_als_Zeile_erreicht_den_Oeffnen_Knopf_gefiltert_und_leer_abgebrochen()
	{
		using KopflosesFenster k = new();
		string ordner = Directory.CreateTempSubdirectory("wellavik-dateien").FullName;
		List<string> geoeffnet = [];
		Button knopf = new() { Content = "Öffnen" };
		Window w = new() { Width = 200, Height = 200, Content = knopf };
		knopf.Click += async (_, _) => geoeffnet.Add(string.Join(",",
			(await w.Dateiauswahl!.OeffneAsync(new DateiOeffnenOptionen { Mehrfach = true, Dateitypen = [Dateityp.Bilder] })).Select(d => d.Name)));
		k.Zeige(w);

		k.Zeile($"datei {ordner}/bild.png {ordner}/notiz.txt {ordner}/liste.csv", "druecke 100 100", "lasse 100 100", "datei", "druecke 100 100", "lasse 100 100");

		Assert.Equal("", k.Fehler);
		Assert.Equal(["bild.png", ""], geoeffnet);
	}

	[Fact]
	public void Ohne_Drucker_druckt_die_Vorschau_nicht_mit_Drucker_meldet_der_Host_die_Seiten()
	{
		using KopflosesFenster k = new();
		PrintPreview vorschau = new() { Auftrag = new Druckauftrag(2, i => new TextBlock { Text = "Seite " + (i + 1) }) };
		List<bool> gedruckt = [];
		vorschau.Gedruckt += (_, ergebnis) => gedruckt.Add(ergebnis);
		k.Zeige(new Window { Width = 900, Height = 700, Content = vorschau });
		Point mitte = Mitte(Finde<Button>(vorschau, b => Equals(b.Content, Standardtexte.Text(Standardtext.Drucken))));

		k.Zeile("drucker aus", $"druecke {Z(mitte.X)} {Z(mitte.Y)}", $"lasse {Z(mitte.X)} {Z(mitte.Y)}");
		Assert.Empty(gedruckt);
		k.Zeile("drucker an", $"druecke {Z(mitte.X)} {Z(mitte.Y)}", $"lasse {Z(mitte.X)} {Z(mitte.Y)}");

		Assert.Equal("", k.Fehler);
		Assert.Equal([true], gedruckt);
		Assert.Contains("gedruckt seite-2.svg", k.Bericht);
		Assert.StartsWith("<svg", File.ReadAllText("seite-2.svg"));
	}

	[Fact]
	public void Taskleiste_als_Zeilen_klickt_das_Symbol_und_waehlt_im_Menue()
	{
		using KopflosesFenster k = new();
		k.Zeige(new Window());
		List<string> geschehen = [];
		MenuItem oeffnen = new() { Header = "Öffnen" }, beenden = new() { Header = "Beenden" };
		oeffnen.Click += (_, _) => geschehen.Add("Öffnen");
		beenden.Click += (_, _) => geschehen.Add("Beenden");
		ContextMenu menue = new();
		menue.Items.Add(oeffnen);
		menue.Items.Add(beenden);
		using TrayIcon symbol = new() { ToolTipText = "Wellavik", Menu = menue };
		symbol.Clicked += (_, _) => geschehen.Add("Klick");
		try
		{
			TrayIcon.Dienst = k.Host.Taskleiste;
			symbol.IsVisible = true;
			k.Zeile("taskleiste klicke", "taskleiste waehle Beenden", "taskleiste waehle Drucken");

			Assert.Equal(["Klick", "Beenden"], geschehen);
			Assert.Contains("taskleiste zeige Wellavik: Öffnen | Beenden", k.Bericht);
			Assert.Contains("Drucken", k.Fehler);
		}
		finally
		{
			TrayIcon.Dienst = null;
		}
	}

	[Fact]
	public void Der_Host_meldet_den_verlangten_Mauszeiger()
	{
		using KopflosesFenster k = new();
		Button knopf = new() { Content = "Hand", Cursor = Cursors.Hand, Height = 50, VerticalAlignment = VerticalAlignment.Top };
		k.Zeige(new Window { Width = 200, Height = 200, Content = knopf });

		k.Zeile("zeiger 100 25", "zeiger 100 150");

		Assert.Equal(["cursor Hand", "cursor Arrow"], k.Bericht.Split(Environment.NewLine).Where(z => z.StartsWith("cursor")));
	}

	[Fact]
	public void Der_Host_meldet_geoeffnete_Verweise_und_Ansagen()
	{
		Func<Uri, bool>? oeffner = Anwendung.VerweisOeffner;
		try
		{
			using KopflosesFenster k = new();
			Anwendung.VerweisOeffner = k.Host.Verweise.Oeffne;
			HyperlinkButton verweis = new() { Content = "Handbuch", NavigateUri = new Uri("https://example.org/handbuch") };
			verweis.Click += (_, _) => verweis.Automation.Melde("Geöffnet", AutomationLiveSetting.Polite);
			k.Zeige(new Window { Width = 200, Height = 200, Content = verweis });

			k.Zeile("druecke 100 100", "lasse 100 100");

			Assert.Contains("verweis https://example.org/handbuch", k.Bericht);
			Assert.Contains("automation ansage Polite Geöffnet", k.Bericht);
		}
		finally
		{
			Anwendung.VerweisOeffner = oeffner;
		}
	}
}

using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Dienste;
using Wellavik.UI.Headless;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

/// <summary>Teil P11: Andocken, MDI, Teiler, Dialoge, Benachrichtigungen und Dienst-Steuerelemente durch den kopflosen Host.</summary>
public class DialogeDockingTests
{
	// ---- Andocken ----

	/// <summary>Ein Andock-Bereich mit einem Dokumentbereich (zwei Dokumente) und links einem Werkzeug.</summary>
	private sealed class Bereich
	{
		public readonly DockManager Manager = new();
		public readonly DockDocument Brief = new() { Id = "brief", Title = "Brief" };
		public readonly DockDocument Liste = new() { Id = "liste", Title = "Liste" };
		public readonly DockPane Werkzeug = new() { Id = "werkzeug", Title = "Werkzeug" };

		public Bereich(KopflosesFenster k)
		{
			k.Zeige(new Window { Width = 800, Height = 600, Content = Manager });
			Manager.Show(Brief);
			Manager.Show(Liste);
			Manager.Show(Werkzeug, Dock.Left);
			k.Arbeite();
		}
	}

	[Fact]
	public void Dock_Inhalte_andocken_schweben_und_als_Reiter_zusammenlegen()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		Assert.Same(b.Brief.Group, b.Liste.Group);
		Assert.NotSame(b.Brief.Group, b.Werkzeug.Group);

		var fenster = b.Manager.Float(b.Werkzeug);
		k.Arbeite();
		Assert.Same(fenster, Assert.Single(b.Manager.FloatingWindows));
		Assert.True(b.Werkzeug.Group!.IsFloating);

		b.Manager.MoveTo(b.Werkzeug, b.Brief.Group, null);
		Assert.Same(b.Brief.Group, b.Werkzeug.Group);
		Assert.Empty(b.Manager.FloatingWindows);
	}

	[Fact]
	public void Dock_Closing_Cancel_laesst_den_Inhalt_stehen_und_fremde_Inhalte_werfen()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		b.Liste.Closing += (_, e) => e.Cancel = true;
		Assert.False(b.Liste.Close());
		Assert.Contains(b.Liste, b.Manager.Contents);

		var kopf = Finde<DockTabHeader>(b.Brief.Group!);
		Assert.Same(b.Brief, kopf.Inhalt);
		k.Zeile($"druecke {Mitte(kopf).X} {Mitte(kopf).Y} mitte", $"lasse {Mitte(kopf).X} {Mitte(kopf).Y} mitte");
		Assert.DoesNotContain(b.Brief, b.Manager.Contents);
		Assert.Throws<InvalidOperationException>(() => b.Manager.ActiveContent = new DockPane { Title = "fremd" });
	}

	[Fact]
	public void Dock_Anordnung_speichern_umstellen_und_laden_stellt_sie_wieder_her()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var hilfe = new DockPane { Id = "hilfe", Title = "Hilfe" };
		b.Manager.Show(hilfe, Dock.Bottom);
		b.Manager.Float(hilfe, new Rect(50, 60, 300, 200));
		k.Arbeite();
		var text = b.Manager.SaveLayout();

		b.Manager.Redock(b.Manager.FloatingWindows[0]);
		b.Manager.Float(b.Werkzeug);
		b.Manager.MoveTo(b.Liste, b.Brief.Group, Dock.Bottom);
		k.Arbeite();
		var ergebnis = b.Manager.LoadLayout(text);
		k.Arbeite();

		Assert.True(ergebnis.Success, string.Join("; ", ergebnis.Messages));
		Assert.Same(hilfe.Group, Assert.Single(b.Manager.FloatingWindows).Group);
		Assert.Equal(new Rect(50, 60, 300, 200), b.Manager.FloatingWindows[0].FloatingBounds);
		Assert.Same(b.Brief.Group, b.Liste.Group);
		Assert.False(b.Werkzeug.Group!.IsFloating);
		Assert.Equal(text, b.Manager.SaveLayout());
	}

	[Fact]
	public void Dock_Laden_meldet_eine_unbekannte_Id_und_baut_den_Rest()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var text = b.Manager.SaveLayout().Replace("\"werkzeug\"", "\"gibtsnicht\"");
		var ergebnis = b.Manager.LoadLayout(text);
		Assert.True(ergebnis.Success);
		Assert.Contains(ergebnis.Messages, m => m.Contains("gibtsnicht"));
		Assert.Same(b.Brief.Group, b.Liste.Group);
	}

	public static TheoryData<string, string> Kaputte => new()
	{
		{ "{ nicht json", "" },
		{ "{\"format\":\"Anderes\",\"version\":1}", "Wellavik.Andocken" },
		{ "{\"format\":\"Wellavik.Andocken\",\"version\":1,\"root\":{\"type\":\"kreis\"}}", "kreis" },
		{ "{\"format\":\"Wellavik.Andocken\",\"version\":1,\"root\":"
			+ string.Concat(Enumerable.Repeat("{\"type\":\"split\",\"children\":[", 40)) + "{\"type\":\"group\"}"
			+ string.Concat(Enumerable.Repeat("]}", 40)) + "}", "64" },
		{ "{\"format\":\"Wellavik.Andocken\",\"version\":1,\"root\":{\"type\":\"split\",\"children\":["
			+ string.Join(",", Enumerable.Repeat("{\"type\":\"split\",\"children\":[" + string.Join(",", Enumerable.Repeat("{\"type\":\"group\"}", 101)) + "]}", 100))
			+ "]}}", "10000" },
	};

	[Theory]
	[MemberData(nameof(Kaputte))]
	public void Dock_ein_kaputter_oder_zu_tiefer_Text_laesst_die_Anordnung_und_meldet(string text, string meldung)
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var vorher = b.Manager.SaveLayout();
		var ergebnis = b.Manager.LoadLayout(text);
		Assert.False(ergebnis.Success);
		Assert.Contains(ergebnis.Messages, m => m.Contains(meldung));
		Assert.Equal(vorher, b.Manager.SaveLayout());
	}

	[Fact]
	public void Dock_Laden_ersetzt_eine_unsinnige_Laenge_durch_einen_Stern_mit_Meldung()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var text = "{\"format\":\"Wellavik.Andocken\",\"version\":1,\"root\":{\"type\":\"group\",\"document\":true,"
			+ "\"length\":{\"unit\":\"pixel\",\"value\":-5},\"items\":[\"brief\"],\"selected\":\"brief\"}}";
		var ergebnis = b.Manager.LoadLayout(text);
		Assert.True(ergebnis.Success);
		Assert.Contains(ergebnis.Messages, m => m.Contains("Länge"));
		Assert.Equal(GridLength.Star(1), DockSplitPanel.GetLength(b.Brief.Group!));
	}

	// ---- MDI ----

	[Fact]
	public void Mdi_Cascade_staffelt_und_Tile_teilt_die_Flaeche()
	{
		using KopflosesFenster k = new();
		var mdi = new MdiClient();
		k.Zeige(new Window { Width = 600, Height = 400, Content = mdi });
		for (var i = 0; i < 3; i++) mdi.MdiChildren.Add(new MdiChildWindow { Title = "F" + i });
		k.Arbeite();

		mdi.LayoutMdi(MdiLayout.Cascade);
		Assert.Equal([0d, MdiClient.Staffel, 2 * MdiClient.Staffel], mdi.MdiChildren.Select(f => f.Left));
		Assert.Equal([0d, MdiClient.Staffel, 2 * MdiClient.Staffel], mdi.MdiChildren.Select(f => f.Top));

		mdi.LayoutMdi(MdiLayout.TileVertical);
		var breite = mdi.Bounds.Width / 3;
		Assert.Equal([0d, breite, 2 * breite], mdi.MdiChildren.Select(f => f.Left));
		Assert.All(mdi.MdiChildren, f => Assert.Equal(breite, f.Width));

		mdi.Darstellung = MdiDarstellung.Reiter;
		k.Arbeite();
		Assert.Equal(3, mdi.Reiterleiste!.Children.Count);
	}

	[Fact]
	public void Mdi_ein_Fenster_in_zwei_Flaechen_oder_fremd_aktiviert_wirft()
	{
		var f = new MdiChildWindow();
		new MdiClient().MdiChildren.Add(f);
		Assert.ThrowsAny<InvalidOperationException>(() => new MdiClient().MdiChildren.Add(f));
		Assert.Throws<ArgumentException>(() => new MdiClient().ActivateMdiChild(f));
	}

	// ---- Teiler ----

	[Fact]
	public void GridSplitter_Ziehen_um_50_verschiebt_die_Spalten_und_Pfeiltaste_um_KeyboardIncrement()
	{
		using KopflosesFenster k = new();
		var raster = new Grid();
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Pixel(200) });
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Pixel(6) });
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star() });
		var teiler = new GridSplitter { KeyboardIncrement = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
		Grid.SetColumn(teiler, 1);
		raster.Children.Add(teiler);
		k.Zeige(new Window { Width = 600, Height = 400, Content = raster });
		var p = Mitte(teiler);

		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X + 25} {p.Y}", $"zeiger {p.X + 50} {p.Y}", $"lasse {p.X + 50} {p.Y}");
		Assert.Equal(250, raster.ColumnDefinitions[0].ActualWidth, 1);

		teiler.Focus();
		k.Zeile("taste Left");
		Assert.Equal(240, raster.ColumnDefinitions[0].ActualWidth, 1);
	}

	[Fact]
	public void Splitter_im_DockPanel_haelt_an_MinSize_und_Pfeiltaste_schiebt_um_KeyboardIncrement()
	{
		using KopflosesFenster k = new();
		var links = new Border { Width = 150 };
		var teiler = new Splitter { MinSize = 40 };
		DockPanel.SetDock(links, Dock.Left);
		teiler.Dock = Dock.Left;
		Hauptfenster(k, new DockPanel { Children = { links, teiler, new Border() } });
		var p = Mitte(teiler);

		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X - 50} {p.Y}", $"zeiger {p.X - 140} {p.Y}", $"lasse {p.X - 140} {p.Y}");
		Assert.Equal(40, links.Width);

		teiler.Focus();
		k.Zeile("taste Right");
		Assert.Equal(50, links.Width);
		Assert.ThrowsAny<ArgumentException>(() => teiler.SplitterWidth = -1);
	}

	// ---- Meldungen und Dialoge ----

	/// <summary>Ein gezeigtes Hauptfenster mit einem Knopf.</summary>
	private static Window Hauptfenster(KopflosesFenster k, UIElement? inhalt = null)
	{
		var w = new Window { Width = 600, Height = 400, Content = inhalt ?? new Button { Content = "Start" } };
		k.Zeige(w);
		return w;
	}

	[Theory]
	[InlineData("Escape", MessageBoxButton.YesNoCancel, MessageBoxResult.Cancel)]
	[InlineData("Enter", MessageBoxButton.YesNoCancel, MessageBoxResult.Yes)]
	[InlineData("Escape", MessageBoxButton.OK, MessageBoxResult.OK)]
	public void MessageBox_Enter_waehlt_den_Standard_und_Esc_den_Abbruch(string taste, MessageBoxButton knoepfe, MessageBoxResult erwartet)
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var ergebnis = MessageBox.ZeigeAsync(w, "Speichern?", "Frage", knoepfe, MessageBoxImage.Question);
		k.Arbeite();
		k.Zeile("taste " + taste);
		Assert.True(ergebnis.IsCompleted);
		Assert.Equal(erwartet, ergebnis.Result);
	}

	[Fact]
	public void MessageBox_JaNein_laesst_sich_mit_Esc_nicht_schliessen()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var ergebnis = MessageBox.ZeigeAsync(w, "Löschen?", "Frage", MessageBoxButton.YesNo);
		k.Arbeite();
		k.Zeile("taste Escape");
		Assert.False(ergebnis.IsCompleted);
		k.Zeile("taste Enter");
		Assert.Equal(MessageBoxResult.Yes, ergebnis.Result);
	}

	[Fact]
	public void MessageBox_ohne_gezeigten_Besitzer_wirft()
	{
		using KopflosesFenster k = new();
		Assert.Throws<InvalidOperationException>(() => { _ = MessageBox.ZeigeAsync(new Window(), "x"); });
	}

	[Fact]
	public void ContentDialog_Enter_gibt_Primary_und_Closing_Cancel_haelt_ihn_offen()
	{
		using KopflosesFenster k = new();
		var knopf = new Button { Content = "Start" };
		Hauptfenster(k, knopf);
		var dialog = new ContentDialog { Title = "Speichern", PrimaryButtonText = "Ja", CloseButtonText = "Nein", DefaultButton = ContentDialogButton.Primary };
		var halten = true;
		dialog.Closing += (_, e) => e.Cancel = halten;
		var ergebnis = dialog.ShowAsync(knopf);
		k.Arbeite();
		Assert.Throws<InvalidOperationException>(() => { _ = new ContentDialog().ShowAsync(knopf); });

		k.Zeile("taste Enter");
		Assert.True(dialog.IsOpen);
		halten = false;
		k.Zeile("taste Enter");
		Assert.False(dialog.IsOpen);
		Assert.Equal(ContentDialogResult.Primary, ergebnis.Result);
	}

	[Fact]
	public void ContentDialog_Esc_gibt_None()
	{
		using KopflosesFenster k = new();
		var knopf = new Button { Content = "Start" };
		Hauptfenster(k, knopf);
		var dialog = new ContentDialog { PrimaryButtonText = "Ja", CloseButtonText = "Abbrechen" };
		var ergebnis = dialog.ShowAsync(knopf);
		k.Arbeite();
		k.Zeile("taste Escape");
		Assert.Equal(ContentDialogResult.None, ergebnis.Result);
	}

	[Fact]
	public void TaskDialog_liefert_den_Knopf_und_Optionen_bleiben_lesbar()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var ja = TaskDialogButton.Yes;
		var zweite = new TaskDialogRadioButton("Zweite");
		var seite = new TaskDialogPage
		{
			Heading = "Weiter?",
			Buttons = { ja, TaskDialogButton.No },
			RadioButtons = { new TaskDialogRadioButton("Erste"), zweite },
			Verification = new TaskDialogVerificationCheckBox("Nicht mehr fragen"),
			DefaultButton = ja,
		};
		var ergebnis = TaskDialog.ZeigeAsync(w, seite);
		k.Arbeite();
		zweite.Checked = true;
		seite.Verification!.Checked = true;
		k.Zeile("taste Enter");

		Assert.Same(ja, ergebnis.Result);
		Assert.True(zweite.Checked);
		Assert.True(seite.Verification.Checked);
	}

	[Fact]
	public void TaskDialog_ein_Knopf_auf_zwei_Seiten_wirft()
	{
		var knopf = new TaskDialogButton("Eigener");
		_ = new TaskDialogPage { Buttons = { knopf } };
		Assert.Throws<InvalidOperationException>(() => new TaskDialogPage { Buttons = { knopf } });
	}

	// ---- Benachrichtigungen ----

	[Fact]
	public void Benachrichtigungen_stapeln_in_Zeigefolge_und_gehen_nach_ihrer_Dauer()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var dienst = Benachrichtigungen.Von((Visual)w.Content!)!;
		var drei = new[] { new Benachrichtigung("Eins"), new Benachrichtigung("Zwei"), new Benachrichtigung("Drei") };
		foreach (var b in drei) dienst.Zeige(b);
		k.Arbeite();
		Assert.Equal(drei, dienst.Offene);
		Assert.All(drei, b => Assert.NotNull(b.Karte));
		var zu = Finde<Button>(drei[1].Karte!);
		k.Zeile($"druecke {Mitte(zu).X} {Mitte(zu).Y}", $"lasse {Mitte(zu).X} {Mitte(zu).Y}");
		Assert.Equal([drei[0], drei[2]], dienst.Offene);

		k.Vor((long)Benachrichtigung.StandardDauer.TotalMilliseconds + 1000);
		Assert.Empty(dienst.Offene);
	}

	[Fact]
	public void Benachrichtigungen_ueber_der_Hoechstzahl_schliessen_die_aeltesten()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var dienst = Benachrichtigungen.Von((Visual)w.Content!)!;
		dienst.Hoechstzahl = 2;
		var geschlossen = new List<string>();
		foreach (var titel in new[] { "A", "B", "C" })
		{
			var b = new Benachrichtigung(titel);
			b.Geschlossen += (_, _) => geschlossen.Add(titel);
			dienst.Zeige(b);
		}
		Assert.Equal(["B", "C"], dienst.Offene.Select(b => b.Titel));
		Assert.Equal(["A"], geschlossen);
		Assert.Throws<ArgumentOutOfRangeException>(() => dienst.Hoechstzahl = 0);
	}

	[Fact]
	public void Snackbar_ersetzt_den_Text_und_die_Aktion_schliesst_vor_dem_Auftrag()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var dienst = Benachrichtigungen.Von((Visual)w.Content!)!;
		dienst.ZeigeSnackbar("Erste");
		var gerufen = 0;
		dienst.ZeigeSnackbar("Gelöscht", "Rückgängig", () => gerufen++);
		k.Arbeite();
		var leiste = dienst.Snackbar!;
		Assert.Equal("Gelöscht", leiste.Message);

		var aktion = Finde<Button>(leiste);
		k.Zeile($"druecke {Mitte(aktion).X} {Mitte(aktion).Y}", $"lasse {Mitte(aktion).X} {Mitte(aktion).Y}");
		Assert.Equal(1, gerufen);
		Assert.Null(dienst.Snackbar);

		dienst.ZeigeSnackbar("Kurz");
		k.Vor((long)Benachrichtigungen.SnackbarDauer.TotalMilliseconds + 1000);
		Assert.Null(dienst.Snackbar);
	}

	// ---- Lehrtipp und Infoleiste ----

	[Fact]
	public void TeachingTip_steht_neben_dem_Ziel_und_schliesst_leicht_mit_Grund()
	{
		using KopflosesFenster k = new();
		var ziel = new Button { Content = "Ziel", Width = 80, Height = 30, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
		var tipp = new TeachingTip { Title = "Neu", Target = ziel, IsLightDismissEnabled = true, PreferredPlacement = TeachingTipPlacementMode.Bottom };
		Hauptfenster(k, new Grid { Children = { ziel, tipp } });
		TeachingTipCloseReason? grund = null;
		tipp.Closed += (_, e) => grund = e.Reason;
		tipp.IsOpen = true;
		k.Arbeite();
		var karte = tipp.Card!;
		Assert.True(karte.LokalZuWurzel.Transform(new Point(0, 0)).Y >= ziel.Bounds.Height);

		k.Zeile("druecke 500 350", "lasse 500 350");
		Assert.False(tipp.IsOpen);
		Assert.Equal(TeachingTipCloseReason.LightDismiss, grund);
	}

	[Fact]
	public void InfoBar_Schliessknopf_meldet_den_Grund_und_Closing_Cancel_haelt_sie()
	{
		using KopflosesFenster k = new();
		var leiste = new InfoBar { Title = "Hinweis", Message = "Gespeichert", IsOpen = true, VerticalAlignment = VerticalAlignment.Top };
		Hauptfenster(k, leiste);
		var halten = true;
		InfoBarCloseReason? grund = null;
		leiste.Closing += (_, e) => e.Cancel = halten;
		leiste.Closed += (_, e) => grund = e.Reason;
		var knopf = Finde<Button>(leiste);

		k.Zeile($"druecke {Mitte(knopf).X} {Mitte(knopf).Y}", $"lasse {Mitte(knopf).X} {Mitte(knopf).Y}");
		Assert.True(leiste.IsOpen);
		halten = false;
		k.Zeile($"druecke {Mitte(knopf).X} {Mitte(knopf).Y}", $"lasse {Mitte(knopf).X} {Mitte(knopf).Y}");
		Assert.False(leiste.IsOpen);
		Assert.Equal(InfoBarCloseReason.CloseButton, grund);
		Assert.Equal(Visibility.Collapsed, leiste.Visibility);
	}

	// ---- Fehlersymbole und Hilfe ----

	[Fact]
	public void ErrorProvider_setzt_und_entfernt_das_Symbol_neben_dem_Feld()
	{
		using KopflosesFenster k = new();
		var feld = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
		Hauptfenster(k, feld);
		var fehler = new ErrorProvider();
		fehler.SetError(feld, "Pflichtfeld");
		k.Arbeite();
		Assert.Equal("Pflichtfeld", fehler.GetError(feld));
		Assert.NotNull(fehler.GetIcon(feld));
		Assert.True(fehler.HasErrors);

		fehler.SetError(feld, "");
		Assert.Null(fehler.GetIcon(feld));
		Assert.False(fehler.HasErrors);
	}

	[Fact]
	public void ErrorProvider_fuer_ein_Feld_ausserhalb_eines_Fensters_wirft()
	{
		Assert.Throws<InvalidOperationException>(() => new ErrorProvider().SetError(new TextBox(), "Pflichtfeld"));
	}

	[Fact]
	public void HelpProvider_F1_im_Feld_meldet_Text_und_Stichwort()
	{
		using KopflosesFenster k = new();
		var feld = new TextBox();
		Hauptfenster(k, feld);
		var hilfe = new HelpProvider();
		hilfe.SetHelpString(feld, "Der Name des Kunden");
		hilfe.SetHelpKeyword(feld, "kunde.name");
		HelpEventArgs? gemeldet = null;
		hilfe.HelpRequested += (_, e) => gemeldet = e;
		feld.Focus();
		k.Zeile("taste F1");
		Assert.Equal("Der Name des Kunden", gemeldet?.HelpString);
		Assert.Equal("kunde.name", gemeldet?.Keyword);
		Assert.NotNull(hilfe.ShownHelp);
	}

	// ---- Nachträge: Ziehen, Ausblenden, Teiler, Dialoge ----

	[Fact]
	public void Dock_Reiter_auf_das_rechte_Randziel_gezogen_dockt_rechts()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var kopf = Finde<DockTabHeader>(b.Werkzeug.Group!);
		var p = Mitte(kopf);
		var ziel = b.Manager.LokalZuWurzel.Transform(new Point(b.Manager.Bounds.Width - 8 - 16, b.Manager.Bounds.Height / 2));

		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X + 10} {p.Y + 10}", $"zeiger {ziel.X} {ziel.Y}", $"lasse {ziel.X} {ziel.Y}");

		var wurzel = Assert.IsType<DockSplitPanel>(b.Manager.Root);
		Assert.Equal(Orientation.Horizontal, wurzel.Orientation);
		Assert.Same(b.Werkzeug.Group, wurzel.Children[^1]);
	}

	[Fact]
	public void Dock_AutoHide_legt_einen_Randreiter_an_Klick_faehrt_aus_Klick_daneben_ein()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		b.Manager.AutoHide(b.Werkzeug.Group!);
		k.Arbeite();
		Assert.Equal([b.Werkzeug], b.Manager.AutoHidden(Dock.Left));
		var reiter = Assert.Single(b.Manager.AutoHideTabs);

		k.Zeile($"druecke {Mitte(reiter).X} {Mitte(reiter).Y}", $"lasse {Mitte(reiter).X} {Mitte(reiter).Y}");
		Assert.Same(b.Werkzeug, b.Manager.ShownAutoHidePane);

		k.Zeile("druecke 700 500", "lasse 700 500");
		Assert.Null(b.Manager.ShownAutoHidePane);

		var text = b.Manager.SaveLayout();
		b.Manager.Restore(b.Werkzeug);
		Assert.True(b.Manager.LoadLayout(text).Success);
		Assert.Equal([b.Werkzeug], b.Manager.AutoHidden(Dock.Left));
	}

	[Fact]
	public void SplitContainer_Ziehen_unter_die_Mindestgroesse_haelt_an_ihr_und_Moving_Cancel_haelt_den_Teiler()
	{
		using KopflosesFenster k = new();
		var teilung = new SplitContainer { Orientation = Orientation.Vertical, SplitterDistance = 200, Panel1MinSize = 100, Panel1 = new Border(), Panel2 = new Border() };
		Hauptfenster(k, teilung);
		var teiler = Finde<GridSplitter>(teilung);
		var p = Mitte(teiler);
		var bewegt = 0;
		teilung.SplitterMoved += (_, _) => bewegt++;

		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X - 50} {p.Y}", $"zeiger {p.X - 190} {p.Y}", $"lasse {p.X - 190} {p.Y}");
		Assert.Equal(100, teilung.SplitterDistance, 1);
		Assert.Equal(1, bewegt);

		teilung.SplitterMoving += (_, e) => e.Cancel = true;
		p = Mitte(teiler);
		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X + 50} {p.Y}", $"zeiger {p.X + 100} {p.Y}", $"lasse {p.X + 100} {p.Y}");
		Assert.Equal(100, teilung.SplitterDistance, 1);
	}

	[Fact]
	public void MessageBox_Strg_C_legt_die_Meldung_in_die_Zwischenablage()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		_ = MessageBox.ZeigeAsync(w, "Datei fehlt", "Fehler");
		k.Arbeite();
		k.Zeile("taste C strg");
		var ablage = EingabeVerwaltung.Von(k.Host.Aktiv!.Fenster)!.Zwischenablage!;
		Assert.Contains("Datei fehlt", ablage.LeseText());
	}

	[Fact]
	public void TaskDialog_Esc_klickt_den_Abbruchknopf()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var abbrechen = TaskDialogButton.Cancel;
		var ergebnis = TaskDialog.ZeigeAsync(w, new TaskDialogPage { Text = "Weiter?", Buttons = { TaskDialogButton.OK, abbrechen } });
		k.Arbeite();
		k.Zeile("taste Escape");
		Assert.Same(abbrechen, ergebnis.Result);
	}

	[Fact]
	public void FontDialog_Fett_und_OK_uebernimmt_Abbrechen_laesst_und_doppelt_oeffnen_wirft()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var dialog = new FontDialog();
		var ergebnis = dialog.ShowDialogAsync(w);
		k.Arbeite();
		Assert.Throws<InvalidOperationException>(() => { _ = dialog.ShowDialogAsync(w); });
		Finde<ListBox>(dialog.DialogWindow!, e => e.Name == "Schnitte").SelectedIndex = 2;
		var ok = Finde<Button>(dialog.DialogWindow!, e => e.Name == "Ok");
		k.Zeile($"druecke {Mitte(ok).X} {Mitte(ok).Y}", $"lasse {Mitte(ok).X} {Mitte(ok).Y}");
		Assert.True(ergebnis.Result);
		Assert.True(dialog.FontWeight >= 600);

		var zweites = dialog.ShowDialogAsync(w);
		k.Arbeite();
		Finde<ListBox>(dialog.DialogWindow!, e => e.Name == "Schnitte").SelectedIndex = 0;
		k.Zeile("taste Escape");
		Assert.False(zweites.Result);
		Assert.True(dialog.FontWeight >= 600);
	}

	[Fact]
	public void Benachrichtigung_unter_dem_Zeiger_bleibt_ueber_ihre_Dauer_stehen()
	{
		using KopflosesFenster k = new();
		var w = Hauptfenster(k);
		var dienst = Benachrichtigungen.Von((Visual)w.Content!)!;
		var b = new Benachrichtigung("Halt", "mich");
		dienst.Zeige(b);
		k.Arbeite();
		var p = Mitte(b.Karte!);
		k.Zeile($"zeiger {p.X} {p.Y}");
		k.Vor((long)Benachrichtigung.StandardDauer.TotalMilliseconds + 1000);
		Assert.Equal([b], dienst.Offene);

		k.Zeile("zeiger 5 5");
		k.Vor((long)Benachrichtigung.StandardDauer.TotalMilliseconds + 1000);
		Assert.Empty(dienst.Offene);
	}

	// ---- Druckvorschau ----

	[Fact]
	public void PrintPreview_blaettert_durch_die_Seiten_und_ein_anderes_Format_ordnet_neu()
	{
		using KopflosesFenster k = new();
		var auftrag = new Druckauftrag(e => e.Format == Seitenformat.A4 ? 3 : 2, (i, _) => new TextBlock { Text = "Seite " + (i + 1) });
		var vorschau = new PrintPreview { Auftrag = auftrag };
		Hauptfenster(k, vorschau);
		var weiter = vorschau.WeiterKnopf!;
		for (var i = 0; i < 2; i++)
			k.Zeile($"druecke {Mitte(weiter).X} {Mitte(weiter).Y}", $"lasse {Mitte(weiter).X} {Mitte(weiter).Y}");
		Assert.Equal(3, vorschau.AktuelleSeite);
		Assert.False(weiter.IsEnabled);
		var breiteA4 = vorschau.Seitenblatt!.Width;

		vorschau.FormatAuswahl!.SelectedIndex = Seitenformat.Alle.ToList().IndexOf(Seitenformat.Letter);
		k.Arbeite();
		Assert.Equal(Seitenformat.Letter, auftrag.Einrichtung.Format);
		Assert.Equal(2, vorschau.AktuelleSeite);
		Assert.True(vorschau.Seitenblatt!.Width > breiteA4);
	}

	// ---- Web- und Medienansichten ----

	[Fact]
	public void WebView_geht_zu_zwei_Seiten_und_zurueck()
	{
		using KopflosesFenster k = new();
		var web = new WebView();
		var fertig = new List<string>();
		web.NavigationCompleted += (_, e) => fertig.Add($"{e.Uri} {e.IsSuccess}");
		Hauptfenster(k, web);
		web.Source = new Uri("https://a.example/");
		k.Arbeite();
		web.NavigateToString("<html><head><title>Zweite</title></head></html>");
		k.Arbeite();
		Assert.Equal("Zweite", web.DocumentTitle);
		Assert.True(web.CanGoBack);

		web.GoBack();
		k.Arbeite();
		Assert.Equal(new Uri("https://a.example/"), web.Source);
		Assert.True(web.CanGoForward);
		Assert.Equal(["https://a.example/ True", "about:blank True", "https://a.example/ True"], fertig);
	}

	[Fact]
	public void MediaElement_spielt_eine_Datei_bis_zum_Ende()
	{
		using KopflosesFenster k = new();
		var datei = Path.GetTempFileName();
		try
		{
			var medien = new MediaElement { Source = new Uri(datei) };
			var ende = 0;
			medien.MediaEnded += (_, _) => ende++;
			Hauptfenster(k, medien);
			k.Vor(16); // das Bild, in dem die Ansicht sich öffnet, folgt einen Takt später
			Assert.Equal(MediaElementState.Playing, medien.CurrentState);
			k.Vor(400);
			Assert.Equal(TimeSpan.FromMilliseconds(400), medien.Position);
			k.Vor(700);
			Assert.Equal(1, ende);
			Assert.Equal(MediaElementState.Stopped, medien.CurrentState);
			Assert.Contains("Medien: Ende bei 1000 ms", k.Bericht);
		}
		finally
		{
			File.Delete(datei);
		}
	}

	[Fact]
	public void MediaElement_fehlende_Datei_meldet_MediaFailed()
	{
		using KopflosesFenster k = new();
		var medien = new MediaElement { Source = new Uri(Path.Combine(Path.GetTempPath(), "fehlt-" + Guid.NewGuid() + ".mp4")) };
		string? meldung = null;
		medien.MediaFailed += (_, m) => meldung = m;
		Hauptfenster(k, medien);
		k.Vor(16);
		Assert.Contains("fehlt", meldung);
		Assert.Equal(MediaElementState.Failed, medien.CurrentState);
	}

	[Fact]
	public void Schliessen_des_Fensters_gibt_seine_Webansicht_frei()
	{
		using KopflosesFenster k = new();
		var web = new WebView();
		var w = Hauptfenster(k, web);
		web.Source = new Uri("https://a.example/");
		k.Arbeite();

		w.Close();
		k.Arbeite();
		Assert.Contains("Web: geschlossen", k.Bericht);
	}

	[Fact]
	public void Dock_MoveTo_an_die_Seite_einer_schwebenden_Gruppe_laesst_den_Baum_stehen()
	{
		using KopflosesFenster k = new();
		var b = new Bereich(k);
		var eigenschaften = new DockPane { Id = "eigenschaften", Title = "Eigenschaften" };
		b.Manager.Show(eigenschaften, Dock.Right);
		b.Manager.Float(b.Werkzeug);
		k.Arbeite();

		b.Manager.MoveTo(eigenschaften, b.Werkzeug.Group, Dock.Right);
		k.Arbeite();
		Assert.Contains(b.Brief.Group!, b.Manager.Groups);
		Assert.True(b.Werkzeug.Group!.IsFloating);
		Assert.Contains(eigenschaften, b.Manager.Contents);
	}
}

using Wellavik.UI.Befehle;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>
/// Die Hülle einer App: Menüs, Werkzeug- und Statusleisten, Seiten, Navigation, Shell und Assistent.
/// Je Aufgabe ein Gang durch ein Fenster des kopflosen Host, dann die Regeln darunter.
/// </summary>
public class ShellTests
{
	private static Window Fenster(UIElement inhalt) => new() { Width = 600, Height = 400, Content = inhalt };

	/// <summary>Lässt eine halbe Sekunde in Bildern zu 50 ms vergehen, damit Animationen ihre Takte bekommen.</summary>
	private static void Bilder(KopflosesFenster k)
	{
		for (int i = 0; i < 10; i++)
		{
			k.Vor(50);
			k.Bild();
		}
	}

	/// <summary>Drückt und lässt die linke Taste in der Mitte des Elements, wie ein Nutzer.</summary>
	private static void Klicke(KopflosesFenster k, UIElement element, string taste = "links")
	{
		var mitte = element.LokalZuWurzel.Transform(new Point(element.Bounds.Width / 2, element.Bounds.Height / 2));
		k.Zeile($"druecke {mitte.X} {mitte.Y} {taste}", $"lasse {mitte.X} {mitte.Y} {taste}");
	}

	// ================================================================
	// MENÜS
	// ================================================================

	[Fact]
	public void Hauptmenue_AltBuchstabePfeilUndEnter_FuehrtBefehlAus()
	{
		using KopflosesFenster k = new();
		int ausgefuehrt = 0;
		var oeffnen = new MenuItem { Header = "_Öffnen", Command = new RelayCommand(() => ausgefuehrt++) };
		var datei = new MenuItem { Header = "_Datei", Items = { new MenuItem { Header = "_Neu" }, oeffnen } };
		var menue = new Menu { IsMainMenu = true, Items = { datei } };
		k.Zeige(Fenster(new DockPanel { Children = { menue, new TextBox() } }));

		k.Zeile("taste D alt");
		Assert.True(datei.IsSubmenuOpen);
		k.Zeile("taste Down", "taste Enter");
		Assert.Equal(1, ausgefuehrt);
		Assert.False(datei.IsSubmenuOpen);
	}


	[Fact]
	public void Hauptmenue_KlickAufKopfUndEintrag_FuehrtBefehlAus()
	{
		using KopflosesFenster k = new();
		int ausgefuehrt = 0;
		var oeffnen = new MenuItem { Header = "_Öffnen", Command = new RelayCommand(() => ausgefuehrt++) };
		var datei = new MenuItem { Header = "_Datei", Items = { oeffnen } };
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { new Menu { IsMainMenu = true, Items = { datei } } } }));

		Klicke(k, datei);
		Assert.True(datei.IsSubmenuOpen);
		Klicke(k, oeffnen);
		Assert.Equal(1, ausgefuehrt);
		Assert.False(datei.IsSubmenuOpen);
	}

	[Fact]
	public void Hauptmenue_F10_SchaltetDenMenuemodusUm()
	{
		using KopflosesFenster k = new();
		var menue = new Menu { IsMainMenu = true, Items = { new MenuItem { Header = "_Datei", IsEnabled = false }, new MenuItem { Header = "_Ansicht" } } };
		var feld = new TextBox();
		k.Zeige(Fenster(new DockPanel { Children = { menue, feld } }));
		feld.Focus();

		k.Zeile("taste F10");
		Assert.True(menue.HatFokus);
		Assert.True(((MenuItem)menue.Items[1]!).IsFocused);
		k.Zeile("taste F10");
		Assert.False(menue.HatFokus);
		Assert.True(feld.IsFocused);
	}

	[Fact]
	public void Kontextmenue_RechtsklickUndUmschaltF10_OeffnenAmBesitzer()
	{
		using KopflosesFenster k = new();
		var menue = new ContextMenu { Items = { new MenuItem { Header = "Kopieren" } } };
		var feld = new TextBox();
		ContextMenuService.SetContextMenu(feld, menue);
		k.Zeige(Fenster(new StackPanel { Children = { feld } }));

		Klicke(k, feld, "rechts");
		Assert.True(menue.IsOpen);
		k.Zeile("taste Escape");
		Assert.False(menue.IsOpen);

		feld.Focus();
		k.Zeile("taste F10 umschalt");
		Assert.True(menue.IsOpen);
	}

	// ================================================================
	// LEISTEN
	// ================================================================

	[Fact]
	public void ToolBar_ZuSchmal_SchiebtVonHintenInDenUeberlauf()
	{
		using KopflosesFenster k = new();
		var knoepfe = Enumerable.Range(0, 6).Select(i => new Button { Content = "K" + i, Width = 80 }).ToArray();
		ToolBar.SetOverflowMode(knoepfe[5], OverflowMode.Never);
		var leiste = new ToolBar();
		foreach (var knopf in knoepfe) leiste.Items.Add(knopf);
		var fenster = Fenster(new DockPanel { LastChildFill = false, Children = { leiste } });
		fenster.Width = 300;
		k.Zeige(fenster);

		Assert.True(leiste.HasOverflowItems);
		Assert.False(ToolBar.GetIsOverflowItem(knoepfe[0]));
		Assert.True(ToolBar.GetIsOverflowItem(knoepfe[4]));
		Assert.False(ToolBar.GetIsOverflowItem(knoepfe[5]));

		k.Zeile("groesse 900 400");
		Assert.False(leiste.HasOverflowItems);
		Assert.All(knoepfe, b => Assert.False(ToolBar.GetIsOverflowItem(b)));
	}

	[Fact]
	public void ToolBar_ImmerUndNie_GehenVorDemPlatz()
	{
		using KopflosesFenster k = new();
		var immer = new Button { Content = "Immer", Width = 80 };
		ToolBar.SetOverflowMode(immer, OverflowMode.Always);
		var leiste = new ToolBar { Items = { new Button { Content = "A", Width = 80 }, immer } };
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { leiste } }));

		Assert.True(leiste.HasOverflowItems);
		Assert.True(ToolBar.GetIsOverflowItem(immer));
	}

	[Fact]
	public void ToolBarTray_Baender_OrdnenUntereinanderUndNachIndex()
	{
		using KopflosesFenster k = new();
		ToolBar Leiste(int band, int index) => new() { Band = band, BandIndex = index, Items = { new Button { Content = "K", Width = 60 } } };
		var hinten = Leiste(0, 1);
		var vorn = Leiste(0, 0);
		var unten = Leiste(1, 0);
		var ablage = new ToolBarTray { ToolBars = { hinten, unten, vorn } };
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { ablage } }));

		Point Ort(UIElement e) => e.LokalZuWurzel.Transform(new Point(0, 0));
		Assert.True(Ort(vorn).X < Ort(hinten).X);
		Assert.Equal(Ort(vorn).Y, Ort(hinten).Y, 3);
		Assert.True(Ort(unten).Y >= Ort(vorn).Y + vorn.Bounds.Height - 0.5);
	}

	[Fact]
	public void AppBar_InhaltGerollt_MeldetIsGerollt()
	{
		using KopflosesFenster k = new();
		var rolle = new ScrollViewer { Content = new Border { Height = 3000 } };
		var leiste = new AppBar { Title = "Posteingang", ScrollZiel = rolle };
		DockPanel.SetDock(leiste, Dock.Top);
		k.Zeige(Fenster(new DockPanel { Children = { leiste, rolle } }));
		Assert.False(leiste.IsGerollt);

		var mitte = rolle.LokalZuWurzel.Transform(new Point(rolle.Bounds.Width / 2, rolle.Bounds.Height / 2));
		k.Zeile($"zeiger {mitte.X} {mitte.Y}", "rad 0 -3");
		Bilder(k);
		Assert.True(leiste.IsGerollt);
	}

	[Fact]
	public void StatusBar_Federn_TeilenDieFreieBreite()
	{
		using KopflosesFenster k = new();
		var links = new StatusBarItem { Content = new Border { Width = 100 } };
		var feder1 = new StatusBarItem { Spring = true };
		var feder2 = new StatusBarItem { Spring = true };
		var rechts = new StatusBarItem { Content = new Border { Width = 60 } };
		var leiste = new StatusBar { Items = { links, feder1, feder2, rechts } };
		k.Zeige(Fenster(leiste));

		double breite = leiste.Bounds.Width;
		Assert.Equal(feder1.Bounds.Width, feder2.Bounds.Width, 3);
		Assert.Equal(breite - links.Bounds.Width - rechts.Bounds.Width, feder1.Bounds.Width * 2, 3);
		Assert.Equal(breite - rechts.Bounds.Width, rechts.LokalZuWurzel.Transform(new Point(0, 0)).X - leiste.LokalZuWurzel.Transform(new Point(0, 0)).X, 3);
	}

	[Fact]
	public void Ribbon_KlickAufReiterUndStrgF1_WechseltUndKlapptEin()
	{
		using KopflosesFenster k = new();
		var ribbon = new Ribbon();
		ribbon.Tabs.Add(new RibbonTab { Header = "Start", Groups = { new RibbonGroup { Header = "Ablage" } } });
		ribbon.Tabs.Add(new RibbonTab { Header = "Einfügen", Groups = { new RibbonGroup { Header = "Tabellen" } } });
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { ribbon } }));

		var kopf = ribbon.Kopf(1);
		var mitte = ribbon.LokalZuWurzel.Transform(new Point(kopf.X + kopf.Width / 2, kopf.Y + kopf.Height / 2));
		k.Zeile($"druecke {mitte.X} {mitte.Y}", $"lasse {mitte.X} {mitte.Y}");
		Assert.Equal(1, ribbon.SelectedIndex);

		ribbon.Focus();
		k.Zeile("taste F1 strg");
		Assert.True(ribbon.IsMinimized);
	}

	[Fact]
	public void RibbonToggleButton_NeueBeschriftung_BehaeltDasSymbol()
	{
		using KopflosesFenster k = new();
		var symbol = new Border { Width = 12, Height = 12 };
		var kachel = new RibbonToggleButton { Icon = symbol, Label = "Fett" };
		k.Zeige(Fenster(new StackPanel { Children = { kachel } }));
		bool ImBild() { for (Visual? v = symbol; v != null; v = v.VisualParent) if (v == kachel) return true; return false; }

		kachel.Label = "Kursiv";
		k.Bild();
		Assert.True(ImBild());
		kachel.ActualSize = RibbonItemSize.Small;
		k.Bild();
		kachel.Label = "Unterstrichen";
		k.Bild();
		Assert.True(ImBild());
	}

	[Fact]
	public void Ribbon_AltUndKeyTip_WaehltDenReiter()
	{
		using KopflosesFenster k = new();
		var ribbon = new Ribbon();
		ribbon.Tabs.Add(new RibbonTab { Header = "Start", KeyTip = "S", Groups = { new RibbonGroup { Header = "Ablage" } } });
		ribbon.Tabs.Add(new RibbonTab { Header = "Einfügen", KeyTip = "E", Groups = { new RibbonGroup { Header = "Tabellen" } } });
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { ribbon } }));
		ribbon.Focus();

		k.Zeile("taste LeftAlt");
		Assert.True(ribbon.KeyTipsAktiv);
		Assert.Contains("E", ribbon.SichtbareKeyTips);
		k.Zeile("taste E");
		Assert.Equal(1, ribbon.SelectedIndex);
		k.Zeile("taste Escape", "taste Escape");
		Assert.False(ribbon.KeyTipsAktiv);
	}

	// ================================================================
	// SEITEN UND NAVIGATION
	// ================================================================

	[Fact]
	public void NavigationView_KlickAufEintrag_WaehltIhnAus()
	{
		using KopflosesFenster k = new();
		var unter = new NavigationViewItem { Content = "Unter" };
		var start = new NavigationViewItem { Content = "Start", MenuItems = { new NavigationViewItem { Content = "Erstes" }, unter }, IsExpanded = true };
		var konto = new NavigationViewItem { Content = "Konto" };
		var nav = new NavigationView { MenuItems = { start, konto }, PaneDisplayMode = NavigationViewPaneDisplayMode.Left, IsPaneOpen = true };
		NavigationViewItem? gemeldet = null;
		nav.SelectionChanged += (_, _) => gemeldet = nav.SelectedItem;
		k.Zeige(Fenster(nav));

		Klicke(k, konto);
		Assert.Same(konto, nav.SelectedItem);
		Assert.Same(konto, gemeldet);
		Assert.True(konto.IsSelected);
		Assert.False(start.IsSelected);

		start.MenuItems.Move(1, 0);   // verschobener Untereintrag findet seine Navigationsansicht weiter
		k.Arbeite();
		Klicke(k, unter);
		Assert.Same(unter, nav.SelectedItem);
	}

	[Fact]
	public void TabbedPage_KlickAufReiter_ZeigtDieSeite()
	{
		using KopflosesFenster k = new();
		var eins = new ContentPage { Title = "Eins" };
		var zwei = new ContentPage { Title = "Zwei" };
		var seiten = new TabbedPage { Children = { eins, zwei } };
		k.Zeige(Fenster(seiten));
		Assert.Same(eins, seiten.CurrentPage);

		Klicke(k, seiten.TabBar.Items[1]);
		Assert.Same(zwei, seiten.CurrentPage);
	}

	[Fact]
	public void SplitView_OeffnenUndEscape_ImUeberlagerungsmodus()
	{
		using KopflosesFenster k = new();
		var knopf = new Button { Content = "Im Bereich" };
		var split = new SplitView { DisplayMode = SplitViewDisplayMode.Overlay, OpenPaneLength = 200, Pane = knopf, Content = new Border() };
		int geschlossen = 0;
		split.PaneClosed += (_, _) => geschlossen++;
		k.Zeige(Fenster(split));

		split.IsPaneOpen = true;
		Bilder(k);
		Assert.Equal(200, split.SichtbareBreite, 3);
		Assert.True(knopf.Focus());

		k.Zeile("taste Escape");
		Bilder(k);
		Assert.False(split.IsPaneOpen);
		Assert.Equal(0, split.SichtbareBreite, 3);
		Assert.Equal(1, geschlossen);
	}

	[Fact]
	public void NavigationPage_PushPopUndZurueck_FuehrtDenStapel()
	{
		using KopflosesFenster k = new();
		var start = new ContentPage { Title = "Start" };
		var zwei = new ContentPage { Title = "Zwei" };
		var nav = new NavigationPage(start);
		k.Zeige(Fenster(nav));

		nav.PushAsync(zwei);
		k.Arbeite();
		Assert.Same(zwei, nav.CurrentPage);
		Assert.Equal(2, nav.NavigationStack.Count);

		Klicke(k, nav.BackButton);
		Assert.Same(start, nav.CurrentPage);
		Assert.Single(nav.NavigationStack);
	}

	/// <summary>Der erste Nachfahre im Bildbaum, der die Bedingung erfüllt.</summary>
	private static T? Suche<T>(Visual wurzel, Func<T, bool> passt) where T : Visual
	{
		for (int i = 0; i < wurzel.VisualChildrenCount; i++)
		{
			if (!wurzel.TryGetVisualChild(i, out Visual kind)) continue;
			if (kind is T t && passt(t)) return t;
			if (Suche(kind, passt) is { } tiefer) return tiefer;
		}
		return null;
	}

	[Fact]
	public void NavigationPage_Leiste_ZeigtBefehleUndNebenbefehleImMenue()
	{
		using KopflosesFenster k = new();
		var haupt = new ToolbarItem { Text = "Speichern" };
		var neben = new ToolbarItem { Text = "Löschen", Order = ToolbarItemOrder.Secondary };
		int gespeichert = 0, geloescht = 0;
		haupt.Clicked += (_, _) => gespeichert++;
		neben.Clicked += (_, _) => geloescht++;
		var seite = new ContentPage { Title = "Start", ToolbarItems = { haupt, neben } };
		var nav = new NavigationPage(seite);
		k.Zeige(Fenster(nav));

		Klicke(k, nav.ToolbarButtons.Single());
		Assert.Equal(1, gespeichert);

		var mehr = Suche<Button>(nav.NavigationBar, b => b.Flyout is MenuFlyout)!;
		Klicke(k, mehr);
		var menue = (MenuFlyout)mehr.Flyout!;
		Assert.True(menue.IsOpen);
		Klicke(k, menue.Items.Single());
		Assert.Equal(1, geloescht);
		Assert.False(menue.IsOpen);
	}

	[Fact]
	public void FlyoutPage_SchmalUeberlagertUndEscapeSchliesst_BreitSteht()
	{
		using KopflosesFenster k = new();
		var knopf = new Button { Content = "Menü" };
		var seite = new FlyoutPage { Flyout = new ContentPage { Title = "Menü", Content = knopf }, Detail = new Border() };
		int gemeldet = 0;
		seite.IsPresentedChanged += (_, _) => gemeldet++;
		var fenster = Fenster(seite);
		fenster.Width = 400;
		k.Zeige(fenster);
		Assert.False(seite.IsSplit);

		seite.IsPresented = true;
		Bilder(k);
		Assert.True(knopf.Focus());
		k.Zeile("taste Escape");
		Bilder(k);
		Assert.False(seite.IsPresented);
		Assert.Equal(2, gemeldet);

		k.Zeile($"groesse {FlyoutPage.BreitAb + 100} 400");
		Assert.True(seite.IsSplit);
	}

	[Fact]
	public void Shell_GoToAsync_AbsoluteUndRelativeRouten_NavigatingKannAbbrechen()
	{
		using KopflosesFenster k = new();
		var kachel = new ShellContent { Route = "kachel", Content = new ContentPage { Title = "Kachel" } };
		var erste = new ShellContent { Route = "erste", Content = new ContentPage { Title = "Erste" } };
		var bereich = new ShellSection { Route = "bereich", Items = { erste, kachel } };
		var shell = new Shell { Items = { new ShellItem { Route = "reiter", Items = { bereich } } } };
		Routing.RegisterRoute("detail", () => new ContentPage { Title = "Detail" });
		try
		{
			k.Zeige(Fenster(shell));
			string? gemeldet = null;
			shell.Navigated += (_, e) => gemeldet = e.Current;

			Assert.True(shell.GoToAsync("//reiter/bereich/kachel").Result);
			Assert.Same(kachel, bereich.CurrentItem);
			Assert.Same(kachel.Content, shell.CurrentPage);
			Assert.Equal(shell.Ort, gemeldet);

			Assert.True(shell.GoToAsync("detail").Result);
			Assert.Equal("Detail", shell.CurrentPage!.Title);
			Assert.True(shell.GoToAsync("..").Result);
			Assert.Same(kachel.Content, shell.CurrentPage);

			shell.Navigating += (_, e) => e.Cancel = e.Target.Contains("erste");
			Assert.False(shell.GoToAsync("//reiter/bereich/erste").Result);
			Assert.Same(kachel, bereich.CurrentItem);

			Assert.False(shell.GoToAsync("//unbekannt").Result);
			Assert.False(shell.GoToAsync("nirgends").Result);
		}
		finally
		{
			Routing.UnRegisterRoute("detail");
		}
	}

	[Fact]
	public void Frame_ZurueckUndVor_NeueFahrtLeertDenVorwaertsVerlauf()
	{
		using KopflosesFenster k = new();
		var frame = new Frame();
		k.Zeige(Fenster(frame));

		Assert.True(frame.Navigate("A"));
		Assert.True(frame.Navigate("B"));
		Assert.True(frame.GoBack());
		k.Arbeite();
		Assert.Equal("A", frame.Content);
		Assert.True(frame.CanGoForward);
		Assert.True(frame.GoForward());
		Assert.Equal("B", frame.Content);

		frame.GoBack();
		frame.Navigate("C");
		Assert.False(frame.CanGoForward);
		Assert.Single(frame.BackStack);
		Assert.False(frame.GoForward());
	}

	[Fact]
	public void Frame_Verlauf_BehaeltNurDieLetztenEintraege()
	{
		using KopflosesFenster k = new();
		var frame = new Frame();
		k.Zeige(Fenster(frame));
		for (int i = 0; i <= Frame.MaxVerlauf + 5; i++)
			frame.Navigate("S" + i);

		Assert.Equal(Frame.MaxVerlauf, frame.BackStack.Count);
		Assert.Equal("S" + (Frame.MaxVerlauf + 4), frame.BackStack[^1].Inhalt);
	}

	[Fact]
	public void Sheet_Zustaende_FahrenAnDerKanteHeraus()
	{
		using KopflosesFenster k = new();
		var unten = new BottomSheet { Content = new Border(), Zustand = SheetZustand.Eingeklappt };
		var seite = new SideSheet { Content = new Border(), Zustand = SheetZustand.Halb };
		var fenster = Fenster(new Grid { Children = { unten, seite } });
		k.Zeige(fenster);

		var u = (UIElement)unten.Content!;
		Assert.Equal(Sheet.EingeklapptMass, u.Bounds.Height, 3);
		Assert.Equal(unten.Bounds.Height - Sheet.EingeklapptMass, u.LokalZuWurzel.Transform(new Point(0, 0)).Y - unten.LokalZuWurzel.Transform(new Point(0, 0)).Y, 3);
		var s = (UIElement)seite.Content!;
		Assert.Equal(seite.Bounds.Width / 2, s.Bounds.Width, 3);
		Assert.Equal(seite.Bounds.Width / 2, s.LokalZuWurzel.Transform(new Point(0, 0)).X - seite.LokalZuWurzel.Transform(new Point(0, 0)).X, 3);

		unten.Zustand = SheetZustand.Verborgen;
		k.Bild();
		Assert.Equal(0, u.Bounds.Height, 3);
	}

	// ================================================================
	// MOBILE BEHÄLTER
	// ================================================================

	/// <summary>Wischt mit einem Finger in acht Bildern von der Mitte des Elements um den Weg, dann lässt er los.</summary>
	private static void Ziehe(KopflosesFenster k, UIElement element, double dx, double dy)
	{
		var a = element.LokalZuWurzel.Transform(new Point(element.Bounds.Width / 2, element.Bounds.Height / 2));
		var f = k.Host.Aktiv!;
		f.Sende(EingabeEreignis.Zeiger(EingabeArt.ZeigerGedrueckt, 7, ZeigerArt.Touch, a, ZeigerTasten.Links, ZeigerTasten.Links, zeit: k.Uhr.Jetzt));
		for (int i = 1; i <= 8; i++)
		{
			k.Vor(16);
			f.Sende(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, 7, ZeigerArt.Touch, new Point(a.X + dx * i / 8, a.Y + dy * i / 8), ZeigerTasten.Links, zeit: k.Uhr.Jetzt));
			k.Bild();
		}
		k.Vor(200);
		f.Sende(EingabeEreignis.Zeiger(EingabeArt.ZeigerLosgelassen, 7, ZeigerArt.Touch, new Point(a.X + dx, a.Y + dy), ZeigerTasten.Keine, ZeigerTasten.Links, zeit: k.Uhr.Jetzt));
		Bilder(k);
	}

	[Fact]
	public void RefreshContainer_ZugNachUnten_MeldetUndEndetMitAufschub()
	{
		using KopflosesFenster k = new();
		var behaelter = new RefreshContainer { Content = new Border { Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)) } };
		RefreshAufschub? aufschub = null;
		behaelter.RefreshRequested += (_, e) => aufschub = e.GetDeferral();
		k.Zeige(Fenster(behaelter));

		Ziehe(k, behaelter, 0, RefreshContainer.Schwelle * 2);
		Assert.NotNull(aufschub);
		Assert.Equal(RefreshVisualizerState.Refreshing, behaelter.State);

		aufschub!.Complete();
		Bilder(k);
		Assert.Equal(RefreshVisualizerState.Idle, behaelter.State);
	}

	[Fact]
	public void Carousel_WischenUndPfeile_BlaetternDieSeiten()
	{
		using KopflosesFenster k = new();
		var karussell = new Carousel { Items = { new Border { Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)) }, new Border(), new Border() } };
		k.Zeige(Fenster(karussell));
		Assert.Equal(0, karussell.SelectedIndex);

		Ziehe(k, karussell, -420, 0);
		Assert.Equal(1, karussell.SelectedIndex);

		karussell.Focus();
		k.Zeile("taste Right");
		Bilder(k);
		Assert.Equal(2, karussell.SelectedIndex);
		Assert.False(karussell.Next());
		karussell.IsLooping = true;
		Assert.Equal(3, karussell.RealisierteSeiten);
		Assert.True(karussell.Next());
		Bilder(k);
		Assert.Equal(0, karussell.SelectedIndex);
	}

	/// <summary>Eine Seite, die die Abfrage ihrer Adresse annimmt.</summary>
	private sealed class Abfrageseite : ContentPage, IQueryAttributable
	{
		public IDictionary<string, object>? Abfrage;
		public void ApplyQueryAttributes(IDictionary<string, object> query) => Abfrage = query;
	}

	[Fact]
	public void Shell_Abfrage_GehtEntschluesseltAnDieZielseite()
	{
		using KopflosesFenster k = new();
		var seite = new Abfrageseite();
		var shell = new Shell { Items = { new ShellItem { Route = "reiter", Items = { new ShellSection { Route = "bereich", Items = { new ShellContent { Route = "kachel", Content = seite } } } } } } };
		k.Zeige(Fenster(shell));

		Assert.True(shell.GoToAsync("//Reiter/bereich/kachel?name=Anna%20B&leer").Result);
		Assert.Equal("Anna B", seite.Abfrage!["name"]);
		Assert.Equal("", seite.Abfrage["leer"]);
		Assert.False(shell.GoToAsync("").Result);
	}

	[Fact]
	public void SwipeView_WischNachLinks_ZeigtAktionUndKlickLoestSieAus()
	{
		using KopflosesFenster k = new();
		var loeschen = new SwipeItem { Text = "Löschen" };
		int ausgeloest = 0;
		loeschen.Invoked += (_, _) => ausgeloest++;
		var wisch = new SwipeView { RightItems = new SwipeItems { loeschen }, Content = new Border { Height = 60, Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)) } };
		k.Zeige(Fenster(new StackPanel { Children = { wisch } }));

		Ziehe(k, wisch, -150, 0);
		Assert.True(wisch.SwipeOffset < 0);

		Klicke(k, Suche<Button>(wisch, b => Equals(b.Content, "Löschen"))!);
		Bilder(k);
		Assert.Equal(1, ausgeloest);
		Assert.Equal(0, wisch.SwipeOffset, 3);
	}

	[Fact]
	public void PipsPagerUndIndicatorView_FolgenDemKarussellUndSteuernEs()
	{
		using KopflosesFenster k = new();
		var anzeige = new IndicatorView();
		var karussell = new Carousel { Height = 200, IndicatorView = anzeige, Items = { new Border(), new Border(), new Border() } };
		var punkte = new PipsPager { Ziel = karussell };
		k.Zeige(Fenster(new StackPanel { Children = { karussell, anzeige, punkte } }));
		Assert.Equal(3, anzeige.Count);
		Assert.Equal(3, punkte.NumberOfPages);

		Assert.True(karussell.Next());
		Bilder(k);
		Assert.Equal(1, anzeige.Position);
		Assert.Equal(1, punkte.SelectedPageIndex);

		punkte.Focus();
		k.Zeile("taste Right");
		Bilder(k);
		Assert.Equal(2, karussell.SelectedIndex);
		Assert.Equal(2, anzeige.Position);
		k.Zeile("taste Right");
		Assert.Equal(2, punkte.SelectedPageIndex);
	}

	[Fact]
	public void TableView_Einstellungen_KlickAufZeileSchaltetUndTippt()
	{
		using KopflosesFenster k = new();
		var wlan = new SwitchCell { Text = "WLAN" };
		var info = new TextCell { Text = "Info" };
		bool? gemeldet = null;
		int getippt = 0;
		wlan.OnChanged += (_, e) => gemeldet = e.Value;
		info.Tapped += (_, _) => getippt++;
		var tabelle = new TableView { Root = new TableRoot { new TableSection("Netz") { wlan }, new TableSection("Über") { info } } };
		k.Zeige(Fenster(tabelle));
		Assert.Equal(2, tabelle.Rows.Count);
		Assert.Equal(2, tabelle.SectionHeaders.Count);

		Klicke(k, tabelle.Rows[0]);
		Assert.True(wlan.On);
		Assert.True(gemeldet);
		Klicke(k, tabelle.Rows[1]);
		Assert.Equal(1, getippt);
	}

	// ================================================================
	// ASSISTENT
	// ================================================================

	[Fact]
	public void Wizard_WeiterZurueckFertig_PrueftDieSeite()
	{
		using KopflosesFenster k = new();
		var eins = new WizardPage { Title = "Eins" };
		var zwei = new WizardPage { Title = "Zwei" };
		string? fehler = "Name fehlt";
		eins.Validating += (_, e) => { e.Cancel = fehler is not null; e.ErrorMessage = fehler; };
		var wizard = new Wizard { Pages = { eins, zwei } };
		bool fertig = false;
		wizard.Finished += (_, _) => fertig = true;
		k.Zeige(Fenster(wizard));

		Assert.Same(eins, wizard.CurrentPage);
		Assert.False(wizard.GoNext());
		Assert.Equal("Name fehlt", wizard.ErrorMessage);
		Assert.Same(eins, wizard.CurrentPage);

		fehler = null;
		Assert.True(wizard.GoNext());
		Assert.Same(zwei, wizard.CurrentPage);
		Assert.True(wizard.IsLastPage);
		Assert.True(wizard.GoBack());
		Assert.Same(eins, wizard.CurrentPage);
		Assert.True(wizard.GoNext());
		Assert.True(wizard.Finish());
		Assert.True(fertig);
	}

	[Fact]
	public void Wizard_KnopfWeiter_UeberspringtAusgeschlosseneSeitenUndFuehrtDieSchrittliste()
	{
		using KopflosesFenster k = new();
		var eins = new WizardPage { Title = "Eins" };
		var aus = new WizardPage { Title = "Aus", IsIncluded = false };
		var drei = new WizardPage { Title = "Drei" };
		var vier = new WizardPage { Title = "Vier" };
		var wizard = new Wizard { ShowStepList = true, Pages = { eins, aus, drei, vier } };
		k.Zeige(Fenster(wizard));

		Klicke(k, wizard.NextButton!);
		Assert.Same(drei, wizard.CurrentPage);
		Assert.Equal(3, wizard.StepItems.Count);
		Assert.Equal([WizardStepState.Completed, WizardStepState.Current, WizardStepState.Upcoming], wizard.StepItems.Select(s => s.State));
		Assert.Equal(2, wizard.StepItems[1].Number);

		Klicke(k, wizard.BackButton!);
		Assert.Same(eins, wizard.CurrentPage);
		Assert.False(wizard.CanGoBack);
		Assert.False(wizard.GoBack());
	}

	[Fact]
	public void Hauptmenue_NachKlickDaneben_OeffnetDieKlappeWieder()
	{
		using KopflosesFenster k = new();
		int ausgefuehrt = 0;
		var oeffnen = new MenuItem { Header = "_Öffnen", Command = new RelayCommand(() => ausgefuehrt++) };
		var datei = new MenuItem { Header = "_Datei", Items = { new MenuItem { Header = "_Neu" }, oeffnen } };
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { new Menu { IsMainMenu = true, Items = { datei } } } }));

		Klicke(k, datei);
		k.Zeile("druecke 500 300", "lasse 500 300");
		Assert.False(datei.IsSubmenuOpen);
		Klicke(k, datei);
		Klicke(k, oeffnen);
		Assert.Equal(1, ausgefuehrt);
	}

	[Fact]
	public void TeachingTip_Geschlossen_LaesstDenKlickDurch()
	{
		using KopflosesFenster k = new();
		int geklickt = 0;
		var weiter = new Button { Content = "Weiter", HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
		weiter.Click += (_, _) => geklickt++;
		var tipp = new TeachingTip { Title = "Neu", Target = weiter, CloseButtonContent = "OK" };
		k.Zeige(Fenster(new Grid { Children = { weiter, tipp } }));

		tipp.IsOpen = true;
		tipp.IsOpen = false;
		Klicke(k, weiter);
		Klicke(k, weiter);
		Assert.Equal(2, geklickt);
	}

	[Fact]
	public void ToolBarTray_MittlereLeisteInsObereBandGezogen_LaesstIhrBandGanz()
	{
		using KopflosesFenster k = new();
		ToolBar Leiste(int band, int index) => new() { Band = band, BandIndex = index, Items = { new Button { Content = "K", Width = 60 } } };
		var oben = Leiste(0, 0);
		var links = Leiste(1, 0);
		var mitte = Leiste(1, 1);
		var rechts = Leiste(1, 2);
		var ablage = new ToolBarTray { ToolBars = { oben, links, mitte, rechts } };
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { ablage } }));

		var griff = mitte.Griff!.LokalZuWurzel.Transform(new Point(mitte.Griff.Bounds.Width / 2, mitte.Griff.Bounds.Height / 2));
		var ziel = oben.LokalZuWurzel.Transform(new Point(oben.Bounds.Width + 20, oben.Bounds.Height / 2));
		k.Zeile($"druecke {griff.X} {griff.Y}", $"zeiger {ziel.X} {ziel.Y}", $"lasse {ziel.X} {ziel.Y}");
		Assert.Equal(oben.Band, mitte.Band);
		Assert.Equal(links.Band, rechts.Band);
	}

	[Fact]
	public void NavigationView_EintragVornEingefuegt_StehtVornInDerLeiste()
	{
		using KopflosesFenster k = new();
		var start = new NavigationViewItem { Content = "Start" };
		var nav = new NavigationView { MenuItems = { start }, PaneDisplayMode = NavigationViewPaneDisplayMode.Left, IsPaneOpen = true };
		k.Zeige(Fenster(nav));

		var neu = new NavigationViewItem { Content = "Neu" };
		nav.MenuItems.Insert(0, neu);
		k.Arbeite();
		Point Ort(UIElement e) => e.LokalZuWurzel.Transform(new Point(0, 0));
		Assert.True(Ort(neu).Y < Ort(start).Y);
	}

	[Fact]
	public void Ribbon_KeyTipAusZweiZeichen_KlicktDenZehntenSchalter()
	{
		using KopflosesFenster k = new();
		int geklickt = 0;
		var gruppe = new RibbonGroup { Header = "Viele" };
		for (int i = 1; i <= 10; i++)
		{
			var schalter = new RibbonButton { Label = $"S{i}" };
			if (i == 10) schalter.Click += (_, _) => geklickt++;
			gruppe.Items.Add(schalter);
		}
		var ribbon = new Ribbon();
		ribbon.Tabs.Add(new RibbonTab { Header = "Start", KeyTip = "S", Groups = { gruppe } });
		k.Zeige(Fenster(new DockPanel { LastChildFill = false, Children = { ribbon } }));
		ribbon.Focus();

		k.Zeile("taste LeftAlt", "taste S", "taste D1", "taste D0");
		Assert.Equal(1, geklickt);
	}
}

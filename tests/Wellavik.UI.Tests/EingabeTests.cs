using System.Text;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Befehle;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>Eingabe über die Fensterwurzel: Zeiger, Fokus, Tasten, Befehle, Ziehen und Gesten.</summary>
public class EingabeTests
{
	/// <summary>Ein schlichtes, fokussierbares Feld fester Grösse.</summary>
	private sealed class Feld : FrameworkElement
	{
		public Feld(string name)
		{
			Name = name;
			Focusable = true;
			Width = 100;
			Height = 40;
		}

		public override string ToString() => Name;
	}

	/// <summary>Ein Fenster mit den Feldern untereinander, fertig angeordnet.</summary>
	private static Fensterwurzel Fenster(params UIElement[] felder)
	{
		var tafel = new StackPanel();
		foreach (UIElement feld in felder)
			tafel.Children.Add(feld);
		var wurzel = new Fensterwurzel(new Window { Content = tafel });
		wurzel.Bild(0, new Size(400, 300));
		return wurzel;
	}

	/// <summary>Die Mitte des Elements im Fenster, um <paramref name="dx"/> verschoben.</summary>
	private static Point Mitte(UIElement element, double dx = 0)
		=> element.LokalZuWurzel.Transform(new Point(element.Bounds.Width / 2 + dx, element.Bounds.Height / 2));

	/// <summary>Die linke Maustaste: gedrückt, mit gehaltener Taste bewegt oder losgelassen.</summary>
	private static EingabeEreignis Maus(EingabeArt art, Point lage, long zeit = 0)
		=> EingabeEreignis.Zeiger(art, 1, ZeigerArt.Maus, lage,
			art == EingabeArt.ZeigerLosgelassen ? ZeigerTasten.Keine : ZeigerTasten.Links,
			art == EingabeArt.ZeigerBewegt ? ZeigerTasten.Keine : ZeigerTasten.Links, zeit: zeit);

	private static void Klicke(EingabeVerwaltung eingabe, Point lage, long zeit = 0)
	{
		eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, lage, zeit));
		eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, lage, zeit + 50));
	}

	private static bool Taste(EingabeVerwaltung eingabe, Key taste, ModifierKeys mods = ModifierKeys.None)
	{
		bool gehoert = eingabe.Verarbeite(EingabeEreignis.Taste(true, taste, mods));
		eingabe.Verarbeite(EingabeEreignis.Taste(false, taste, mods));
		return gehoert;
	}

	[Fact]
	public void Klick_geht_an_das_Feld_unter_dem_Zeiger_tunnelt_dann_blubbert_und_fokussiert_es()
	{
		var a = new Feld("a");
		var b = new Feld("b");
		var wurzel = Fenster(a, b);
		var tafel = (UIElement)b.VisualParent!;
		var weg = new List<string>();
		foreach (UIElement element in new UIElement[] { tafel, a, b })
		{
			element.AddHandler(UIElement.PreviewPointerPressedEvent, (object s, PointerEventArgs e) => weg.Add("vorschau " + Name(s)));
			element.AddHandler(UIElement.PointerPressedEvent, (object s, PointerEventArgs e) => weg.Add("druck " + Name(s)));
		}

		Klicke(wurzel.Eingabe, Mitte(b));

		Assert.Equal(["vorschau tafel", "vorschau b", "druck b", "druck tafel"], weg);
		Assert.Same(b, wurzel.Eingabe.Fokus);
		Assert.True(b.IsFocused);
		Assert.False(wurzel.Eingabe.FokusDurchTastatur);

		string Name(object s) => ReferenceEquals(s, tafel) ? "tafel" : s.ToString()!;
	}

	[Fact]
	public void Gefangener_Zeiger_bleibt_beim_Feld_auch_ausserhalb_bis_zum_Loslassen()
	{
		var a = new Feld("a");
		var b = new Feld("b");
		var wurzel = Fenster(a, b);
		a.PointerPressed += (_, e) => a.CapturePointer(e.ZeigerId);
		var losgelassenAn = new List<UIElement>();
		a.PointerReleased += (_, _) => losgelassenAn.Add(a);
		b.PointerReleased += (_, _) => losgelassenAn.Add(b);
		int verloren = 0;
		a.AddHandler(UIElement.PointerCaptureLostEvent, (object _, PointerEventArgs _) => verloren++);

		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, Mitte(a)));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerBewegt, Mitte(b)));
		Assert.False(b.IsPointerOver);
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, Mitte(b)));

		Assert.Equal([a], losgelassenAn);
		Assert.Equal(1, verloren);
		Assert.Null(wurzel.Eingabe.Fang(1));
		Assert.True(b.IsPointerOver);
	}

	[Fact]
	public void Cursor_folgt_dem_Element_unter_der_Maus()
	{
		var a = new Feld("a") { Cursor = Cursors.Hand };
		var b = new Feld("b");
		var wurzel = Fenster(a, b);
		var gemeldet = new List<Cursor>();
		wurzel.Eingabe.CursorGeaendert += gemeldet.Add;

		wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, 1, ZeigerArt.Maus, Mitte(a), ZeigerTasten.Keine));
		wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, 1, ZeigerArt.Maus, Mitte(b), ZeigerTasten.Keine));

		Assert.Equal([Cursors.Hand, Cursors.Arrow], gemeldet);
	}

	[Fact]
	public void Tab_folgt_dem_TabIndex_ueberspringt_Gesperrte_und_laeuft_um()
	{
		var a = new Feld("a") { TabIndex = 2 };
		var b = new Feld("b") { TabIndex = 1 };
		var gesperrt = new Feld("gesperrt") { TabIndex = 0, IsEnabled = false };
		var c = new Feld("c") { TabIndex = 3 };
		var wurzel = Fenster(a, b, gesperrt, c);
		var eingabe = wurzel.Eingabe;

		var folge = new List<UIElement?>();
		for (int i = 0; i < 4; i++)
		{
			Assert.True(Taste(eingabe, Key.Tab));
			folge.Add(eingabe.Fokus);
		}
		Assert.Equal([b, a, c, b], folge);
		Assert.True(eingabe.FokusDurchTastatur);

		Taste(eingabe, Key.Tab, ModifierKeys.Shift);
		Assert.Same(c, eingabe.Fokus);
		Assert.False(gesperrt.Focus());
		Assert.Same(c, eingabe.Fokus);
	}

	[Fact]
	public void Tasten_und_Text_gehen_an_den_Fokus_ohne_Fokus_an_den_Inhalt()
	{
		var a = new Feld("a");
		var wurzel = Fenster(a);
		var tasten = new List<(object Ziel, Key Taste)>();
		wurzel.Inhalt.KeyDown += (_, e) => tasten.Add((e.Source, e.Key));
		var text = new StringBuilder();
		a.TextInput += (_, e) => text.Append(e.Zeichen.ToString());

		Taste(wurzel.Eingabe, Key.A);
		Assert.True(a.Focus());
		Taste(wurzel.Eingabe, Key.B);
		foreach (Rune zeichen in "hé".EnumerateRunes())
			wurzel.Eingabe.Verarbeite(EingabeEreignis.Text(zeichen));

		Assert.Equal([((object)wurzel.Inhalt, Key.A), (a, Key.B)], tasten);
		Assert.Equal("hé", text.ToString());
	}

	[Fact]
	public void KeyBinding_fuehrt_seinen_Befehl_einmal_aus_und_CanExecute_false_sperrt_ihn()
	{
		var a = new Feld("a");
		var wurzel = Fenster(a);
		int ausgefuehrt = 0;
		bool erlaubt = true;
		var speichern = new RelayCommand(() => ausgefuehrt++, () => erlaubt);
		wurzel.Inhalt.InputBindings.Add(new KeyBinding(speichern, KeyGesture.Parse("Strg+S")));
		a.Focus();

		Assert.True(Taste(wurzel.Eingabe, Key.S, ModifierKeys.Control));
		Assert.False(Taste(wurzel.Eingabe, Key.S));
		Assert.False(Taste(wurzel.Eingabe, Key.S, ModifierKeys.Control | ModifierKeys.Shift));
		erlaubt = false;
		Assert.False(Taste(wurzel.Eingabe, Key.S, ModifierKeys.Control));

		Assert.Equal(1, ausgefuehrt);
	}

	[Fact]
	public async Task AsyncRelayCommand_sperrt_sich_waehrend_des_Laufs()
	{
		var fertig = new TaskCompletionSource();
		int laeufe = 0;
		var befehl = new AsyncRelayCommand(() => { laeufe++; return fertig.Task; });
		int meldungen = 0;
		befehl.CanExecuteChanged += (_, _) => meldungen++;

		Task erster = befehl.ExecuteAsync();
		Assert.False(befehl.CanExecute(null));
		await befehl.ExecuteAsync();
		fertig.SetResult();
		await erster;

		Assert.Equal(1, laeufe);
		Assert.Equal(2, meldungen);
		Assert.True(befehl.CanExecute(null));
		Assert.Throws<ArgumentNullException>(() => new AsyncRelayCommand(null!));
	}

	[Fact]
	public void KeyGesture_liest_und_zeigt_Kombinationen_und_lehnt_Unvollstaendiges_ab()
	{
		Assert.Equal(new KeyGesture(Key.D5, ModifierKeys.Control | ModifierKeys.Shift), KeyGesture.Parse("Ctrl+Shift+5"));
		Assert.Equal("Strg+Umschalt+F2", new KeyGesture(Key.F2, ModifierKeys.Control | ModifierKeys.Shift).Anzeige(false));
		Assert.False(KeyGesture.TryParse("Ctrl+", out _));
		Assert.False(KeyGesture.TryParse("Ctrl+Ctrl+S", out _));
		Assert.Throws<FormatException>(() => KeyGesture.Parse("Hyper+S"));
	}

	[Fact]
	public void Ziehen_legt_die_Daten_auf_dem_Ziel_ab_und_Escape_bricht_ab()
	{
		var quelle = new Feld("quelle");
		var ziel = new Feld("ziel") { AllowDrop = true };
		var wurzel = Fenster(quelle, ziel);
		ZiehVorgang? zug = null;
		quelle.PointerPressed += (_, _) =>
		{
			var daten = new DataObject();
			daten.SetText("Hallo");
			zug = DragDrop.DoDragDrop(quelle, daten, DragDropEffects.Copy | DragDropEffects.Move);
		};
		string? abgelegt = null;
		ziel.Drop += (_, e) => { abgelegt = e.Data.GetText(); e.Effects = DragDropEffects.Copy; };

		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, Mitte(quelle)));
		Assert.NotNull(zug);
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerBewegt, Mitte(ziel)));
		Assert.Equal(DragDropEffects.Move, zug!.Wirkung);
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, Mitte(ziel)));

		Assert.Equal("Hallo", abgelegt);
		Assert.Equal(DragDropEffects.Copy, zug.Ergebnis);
		Assert.Null(wurzel.Eingabe.Ziehvorgang);

		// Ein zweiter Zug endet mit Escape ohne Ablage.
		abgelegt = null;
		DragDropEffects? beendet = null;
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, Mitte(quelle), 1000));
		zug!.Beendet += (_, wirkung) => beendet = wirkung;
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerBewegt, Mitte(ziel), 1050));
		Assert.True(wurzel.Eingabe.Verarbeite(EingabeEreignis.Taste(true, Key.Escape)));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, Mitte(ziel), 1100));

		Assert.Equal(DragDropEffects.None, beendet);
		Assert.Null(abgelegt);
	}

	[Fact]
	public void Ablage_ausserhalb_jedes_Ziels_ergibt_keine_Wirkung()
	{
		var quelle = new Feld("quelle");
		var kein = new Feld("kein Ziel");
		var wurzel = Fenster(quelle, kein);
		ZiehVorgang? zug = null;
		quelle.PointerPressed += (_, _) => zug = DragDrop.DoDragDrop(quelle, new DataObject(), DragDropEffects.Copy);

		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, Mitte(quelle)));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerBewegt, Mitte(kein)));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, Mitte(kein)));

		Assert.NotNull(zug);
		Assert.False(zug!.Laeuft);
		Assert.Equal(DragDropEffects.None, zug.Ergebnis);
	}

	[Fact]
	public void Tipp_wird_erkannt_Doppeltipp_nur_zweimal_kurz_und_nah_nicht_nach_zu_weitem_Weg()
	{
		var a = new Feld("a");
		var wurzel = Fenster(a);
		var einfach = new TapGestureRecognizer();
		var doppelt = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
		int einfache = 0, doppelte = 0;
		einfach.Tapped += (_, _) => einfache++;
		doppelt.Tapped += (_, _) => doppelte++;
		a.GestureRecognizers.Add(einfach);
		a.GestureRecognizers.Add(doppelt);

		Klicke(wurzel.Eingabe, Mitte(a), 0);
		Assert.Equal((1, 0), (einfache, doppelte));
		// Der zweite Tipp zählt für den Einzel- wie für den Doppeltipp-Erkenner.
		Klicke(wurzel.Eingabe, Mitte(a, 2), 200);
		Assert.Equal((2, 1), (einfache, doppelte));

		// Über die Schwelle gezogen ist es kein Tipp mehr.
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerGedrueckt, Mitte(a), 5000));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerBewegt, Mitte(a, Gesten.Schwelle + 1), 5050));
		wurzel.Eingabe.Verarbeite(Maus(EingabeArt.ZeigerLosgelassen, Mitte(a, Gesten.Schwelle + 1), 5100));
		Assert.Equal((2, 1), (einfache, doppelte));
	}

	[Fact]
	public void Automationsmuster_loest_die_angebotene_Aktion_aus_und_nicht_am_gesperrten_Element()
	{
		var a = new Feld("a");
		Fenster(a);
		var aktionen = new List<AutomationAktionen>();
		a.Automation.Aktionen = AutomationAktionen.Ausloesen;
		a.Automation.Ausfuehrer = aktionen.Add;
		AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(a);

		Assert.Null(peer.GetPattern(PatternInterface.Toggle));
		var ausloeser = Assert.IsAssignableFrom<IInvokeProvider>(peer.GetPattern(PatternInterface.Invoke));
		ausloeser.Invoke();
		a.IsEnabled = false;
		Assert.Throws<ElementNotEnabledException>(ausloeser.Invoke);

		Assert.Equal([AutomationAktionen.Ausloesen], aktionen);
		Assert.Equal(AutomationZustand.Fokussierbar, peer.GetZustand());
	}

	[Fact]
	public void Flyout_ohne_Fokussierbares_schliesst_auf_Escape_vor_dem_Abbruchknopf()
	{
		using KopflosesFenster k = new();
		var flyout = new Flyout { Content = new TextBlock { Text = "Hinweis" } };
		var mehr = new Button { Content = "Mehr", Flyout = flyout };
		var abbrechen = new Button { Content = "Abbrechen", IsCancel = true };
		int abgebrochen = 0;
		abbrechen.Click += (_, _) => abgebrochen++;
		k.Zeige(new Window { Width = 400, Height = 300, Content = new StackPanel { Children = { mehr, abbrechen } } });
		Point m = Mitte(mehr);

		k.Zeile($"druecke {m.X} {m.Y}", $"lasse {m.X} {m.Y}");
		Assert.True(flyout.IsOpen);
		k.Zeile("taste Escape");
		Assert.False(flyout.IsOpen);
		Assert.Equal(0, abgebrochen);
		k.Zeile("taste Escape");
		Assert.Equal(1, abgebrochen);
	}

	[Fact]
	public void Pfeiltasten_im_Rechts_nach_links_Feld_gehen_gespiegelt()
	{
		using KopflosesFenster k = new();
		Feld a = new("a"), b = new("b"), c = new("c");
		var leiste = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft, Children = { a, b, c } };
		KeyboardNavigation.SetDirectionalNavigation(leiste, KeyboardNavigationMode.Continue);
		k.Zeige(new Window { Width = 400, Height = 300, Content = leiste });
		b.Focus();

		k.Zeile("taste Left");
		Assert.True(c.IsFocused);
		k.Zeile("taste Right", "taste Right");
		Assert.True(a.IsFocused);
	}

	[Fact]
	public void Ziehen_mit_immer_neuen_Fingern_belegt_keine_Zeiger_auf_Dauer()
	{
		var quelle = new Feld("quelle");
		var ziel = new Feld("ziel") { AllowDrop = true };
		var wurzel = Fenster(quelle, ziel);
		int gezogen = 0;
		quelle.PointerPressed += (_, _) => { if (DragDrop.DoDragDrop(quelle, new DataObject(), DragDropEffects.Copy) != null) gezogen++; };

		for (uint finger = 1; finger <= EingabeVerwaltung.MaxZeiger + 1; finger++)
		{
			wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerGedrueckt, finger, ZeigerArt.Touch, Mitte(quelle), ZeigerTasten.Links, ZeigerTasten.Links));
			wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, finger, ZeigerArt.Touch, Mitte(ziel), ZeigerTasten.Links));
			wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerLosgelassen, finger, ZeigerArt.Touch, Mitte(ziel), ZeigerTasten.Keine, ZeigerTasten.Links));
		}

		Assert.Equal(EingabeVerwaltung.MaxZeiger + 1, gezogen);
	}
}

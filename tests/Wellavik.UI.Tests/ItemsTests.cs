using System.Collections.ObjectModel;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

/// <summary>Listen, Auswahl, Bäume, Wiederholer und Reiter: je Aufgabe ein Gang durch ein Fenster, dann die Regeln darunter.</summary>
public class ItemsTests
{
	/// <summary>Ein kopfloses Fenster von <paramref name="breite"/> × <paramref name="hoehe"/> mit dem Inhalt.</summary>
	private static KopflosesFenster Fenster(UIElement inhalt, double breite = 400, double hoehe = 300)
	{
		KopflosesFenster k = new();
		k.Zeige(inhalt, breite, hoehe);
		return k;
	}

	/// <summary>Zieht mit gedrückter linker Taste in vier Schritten von der Mitte eines Elements zur Mitte eines anderen.</summary>
	private static void Ziehe(KopflosesFenster k, UIElement von, UIElement nach)
	{
		Point start = Mitte(von), ziel = Mitte(nach);
		k.Druecke(start);
		for (int schritt = 1; schritt <= 4; schritt++)
			k.Bewege(new Point(start.X + (ziel.X - start.X) * schritt / 4, start.Y + (ziel.Y - start.Y) * schritt / 4));
		k.Lasse(ziel);
	}

	private static UIElement Container(ItemsControl liste, int index)
		=> liste.ItemContainerGenerator.ContainerFromIndex(index) ?? throw new InvalidOperationException($"Kein Container an {index}.");

	/// <summary>Ein Knoten eines Baums mit Kindern, Eltern, Aufklappzustand, Haken und Sperre.</summary>
	private sealed class Knoten
	{
		public Knoten(string name, params Knoten[] kinder)
		{
			Name = name;
			Kinder = [.. kinder];
			foreach (var kind in kinder)
				kind.Eltern = this;
		}

		public string Name { get; }
		public List<Knoten> Kinder { get; }
		public Knoten? Eltern { get; private set; }
		public bool Offen { get; set; }
		public bool? Haken { get; set; } = false;
		public string? Sperre { get; set; }
		public override string ToString() => Name;
	}

	private static Baumdaten<Knoten> Daten(bool mitHaken = true) => new(k => k.Kinder)
	{
		ElternVon = k => k.Eltern,
		Aufgeklappt = BindingPath.Stufe<Knoten, bool>("Offen", k => k.Offen, (k, v) => k.Offen = v),
		Angekreuzt = mitHaken ? BindingPath.Stufe<Knoten, bool?>("Haken", k => k.Haken, (k, v) => k.Haken = v) : null,
		Sperre = BindingPath.Stufe<Knoten, string?>("Sperre", k => k.Sperre, (k, v) => k.Sperre = v),
	};

	/// <summary>Wurzel W mit A (a1, a2, a3) und B.</summary>
	private sealed class Wald
	{
		public readonly Knoten A1 = new("a1"), A2 = new("a2"), A3 = new("a3"), B = new("B");
		public readonly Knoten A, W;
		public readonly TreeView Baum;

		public Wald(bool mitHaken = true)
		{
			A = new Knoten("A", A1, A2, A3);
			W = new Knoten("W", A, B);
			Baum = new TreeView { Baum = Daten(mitHaken), ItemsSource = new[] { W } };
		}
	}

	// ---- Aufgaben durch das Fenster ----

	[Fact]
	public void ItemsControl_zeigt_einen_neuen_Eintrag_an_seiner_Stelle()
	{
		var daten = new ObservableCollection<string> { "eins", "drei" };
		var liste = new ItemsControl { ItemsSource = daten, ItemTemplate = new DataTemplate(d => new TextBlock { Text = (string)d! }) };
		using var f = Fenster(liste);

		daten.Insert(1, "zwei");
		f.Arbeite();

		Assert.Equal(3, liste.Items.Count);
		var neu = Assert.IsType<ContentPresenter>(Container(liste, 1));
		Assert.Equal("zwei", neu.Content);
	}

	[Fact]
	public void ListBox_erweitert_waehlt_mit_Umschalt_einen_Bereich_und_Strg_A_alles()
	{
		var liste = new ListBox { SelectionMode = SelectionMode.Extended, ItemsSource = new[] { "A", "B", "C", "D", "E" } };
		using var f = Fenster(liste);

		f.Klicke(Container(liste, 0));
		f.Klicke(Container(liste, 3), ModifierKeys.Shift);
		Assert.Equal(["A", "B", "C", "D"], liste.SelectedItems);

		f.Taste(Key.A, ModifierKeys.Control);
		Assert.Equal(5, liste.SelectedItems.Count);

		// Ein Element, das nicht in der Liste steht, hebt die Auswahl auf.
		liste.SelectedItem = "Z";
		Assert.Empty(liste.SelectedItems);
		Assert.Null(liste.SelectedItem);
		Assert.Equal(-1, liste.SelectedIndex);
	}

	[Fact]
	public void ListBox_Ziehen_verschiebt_einen_Eintrag_hinter_einen_anderen()
	{
		var daten = new ObservableCollection<string> { "A", "B", "C" };
		var liste = new ListBox { ItemsSource = daten, CanReorderItems = true };
		using var f = Fenster(liste);

		Ziehe(f, Container(liste, 0), Container(liste, 2));

		Assert.Equal(["B", "C", "A"], daten);
	}

	[Fact]
	public void CheckedListBox_meldet_ItemCheck_vor_der_Aenderung_und_kreuzt_mit_der_Leertaste_an()
	{
		var liste = new CheckedListBox { ItemsSource = new[] { "Rot", "Grün" } };
		var gemeldet = new List<(CheckState Alt, CheckState Neu, bool SchonAn)>();
		liste.ItemCheck += (_, e) => gemeldet.Add((e.CurrentValue, e.NewValue, liste.GetItemChecked(e.Index)));
		using var f = Fenster(liste);

		f.Klicke(Container(liste, 1));
		f.Taste(Key.Space);

		Assert.Contains((CheckState.Unchecked, CheckState.Checked, false), gemeldet);
		Assert.True(liste.GetItemChecked(1));
		Assert.Throws<ArgumentOutOfRangeException>(() => liste.GetItemChecked(2));
	}

	[Fact]
	public void TreeView_klappt_mit_den_Pfeiltasten_auf_zu_und_springt_zum_Elternknoten()
	{
		var w = new Wald(mitHaken: false);
		using var f = Fenster(w.Baum);

		f.Klicke(Container(w.Baum, 0));
		Assert.Same(w.W, w.Baum.SelectedItem);

		f.Taste(Key.Right);
		Assert.True(w.W.Offen);
		Assert.Equal(3, w.Baum.SichtbareKnoten);

		f.Taste(Key.Down);
		f.Taste(Key.Right);
		Assert.Equal(6, w.Baum.SichtbareKnoten);
		f.Taste(Key.Down);
		Assert.Same(w.A1, w.Baum.SelectedItem);

		// Ein Blatt springt mit ← zum Elternknoten, der Elternknoten klappt dann zu.
		f.Taste(Key.Left);
		Assert.Same(w.A, w.Baum.SelectedItem);
		f.Taste(Key.Left);
		Assert.False(w.A.Offen);
		Assert.Equal(3, w.Baum.SichtbareKnoten);

		// Aufklappen über die Automation geht an einem Blatt nicht.
		var blatt = Assert.IsType<TreeViewItem>(Container(w.Baum, 2));
		Assert.Same(w.B, blatt.Knoten);
		Assert.Throws<InvalidOperationException>(() => new TreeViewItemAutomationPeer(blatt).Expand());
	}

	[Fact]
	public void TreeView_Klick_ins_Kaestchen_hakt_den_Zweig_ab_und_ein_Kind_macht_den_Elternknoten_grau()
	{
		var w = new Wald();
		w.W.Offen = w.A.Offen = true;
		using var f = Fenster(w.Baum);
		var zeileA = Assert.IsType<TreeViewItem>(Container(w.Baum, 1));
		Assert.True(zeileA.HatHaken);

		f.Klicke(zeileA.Vorlagenteil("PART_Kaestchen")!);
		Assert.Equal([true, true, true, true], new[] { w.A.Haken, w.A1.Haken, w.A2.Haken, w.A3.Haken });
		Assert.Null(w.W.Haken);
		Assert.True(zeileA.IsChecked);

		// Die Leertaste schaltet den Haken der Fokuszeile.
		f.Klicke(Container(w.Baum, 3));
		f.Taste(Key.Space);
		Assert.False(w.A2.Haken);
		Assert.Null(w.A.Haken);
	}

	[Fact]
	public void TreeView_Ziehen_legt_einen_Knoten_in_einen_anderen_aber_nie_in_den_eigenen_Zweig()
	{
		var w = new Wald(mitHaken: false);
		w.W.Offen = w.A.Offen = true;
		w.Baum.CanReorderItems = true;
		using var f = Fenster(w.Baum);
		Assert.Same(w.B, ((TreeViewItem)Container(w.Baum, 5)).Knoten);

		// B in die Mitte der Zeile a1: B wird Kind von a1.
		Ziehe(f, Container(w.Baum, 5), Container(w.Baum, 2));
		Assert.Equal([w.A], w.W.Kinder);
		Assert.Equal([w.B], w.A1.Kinder);

		// A auf sein eigenes Kind a2: abgewiesen, nichts bewegt sich.
		Ziehe(f, Container(w.Baum, w.Baum.IndexVon(w.A)), Container(w.Baum, w.Baum.IndexVon(w.A2)));
		Assert.Equal([w.A], w.W.Kinder);
		Assert.Empty(w.A2.Kinder);
	}

	[Fact]
	public void ItemsRepeater_bildet_von_zehntausend_Eintraegen_nur_die_sichtbaren()
	{
		var vorbereitet = 0;
		var wiederholer = new ItemsRepeater
		{
			ItemsSource = Enumerable.Range(0, 10_000).ToList(),
			ItemTemplate = new DataTemplate(d => new TextBlock { Text = $"{d}", Height = 20 }),
			Layout = new StackLayout(),
		};
		wiederholer.ElementPrepared += (_, _) => vorbereitet++;
		using var f = Fenster(new ScrollViewer { Content = wiederholer });

		Assert.InRange(wiederholer.RealisierteElemente, 15, 200);
		Assert.InRange(vorbereitet, 15, 200);
		Assert.Null(wiederholer.TryGetElement(9_999));

		wiederholer.BringIndexIntoView(5_000);
		f.Arbeite();
		var element = wiederholer.TryGetElement(5_000);
		Assert.NotNull(element);
		Assert.Equal(5_000, wiederholer.GetElementIndex(element!));
		Assert.InRange(wiederholer.RealisierteElemente, 15, 200);
	}

	[Fact]
	public void TabControl_zeigt_nach_dem_Klick_auf_den_zweiten_Reiter_dessen_Inhalt()
	{
		var zweiter = new TabItem { Header = "Zwei", Content = "Inhalt 2" };
		var reiter = new TabControl { Items = { new TabItem { Header = "Eins", Content = "Inhalt 1" }, zweiter } };
		using var f = Fenster(reiter);
		Assert.Equal("Inhalt 1", reiter.SelectedContent);

		f.Klicke(zweiter);

		Assert.True(zweiter.IsSelected);
		Assert.Equal("Inhalt 2", reiter.SelectedContent);
	}

	[Fact]
	public void ComboBox_sucht_beim_Tippen_und_klappt_mit_F4_auf()
	{
		var klapp = new ComboBox { ItemsSource = new[] { "Mainz", "Berlin", "München" } };
		using var f = Fenster(klapp);
		klapp.Focus();

		f.Tippe("Mü");
		Assert.Equal("München", klapp.SelectedItem);

		f.Taste(Key.F4);
		Assert.True(klapp.IsDropDownOpen);
		f.Taste(Key.F4);
		Assert.False(klapp.IsDropDownOpen);

		// Editierbar: ein unbekannter Text bleibt stehen, ausgewählt ist nichts.
		klapp.IsEditable = true;
		klapp.Text = "Paris";
		f.Arbeite();
		Assert.Null(klapp.SelectedItem);
		Assert.Equal("Paris", klapp.Text);
	}

	[Fact]
	public void ListView_meldet_den_Klick_in_einen_Spaltenkopf_und_eine_Ansicht_gehoert_nur_einer_Liste()
	{
		var name = new GridViewColumn { Header = "Name", Width = 120, DisplayMemberBinding = o => o };
		var ansicht = new GridView { Columns = { name } };
		var liste = new ListView { View = ansicht, ItemsSource = new[] { "Anna", "Bert" } };
		GridViewColumn? geklickt = null;
		liste.ColumnHeaderClick += (_, e) => geklickt = e.Column;
		using var f = Fenster(liste);

		var kopf = Assert.IsType<GridViewHeaderRowPresenter>(liste.Vorlagenteil("PART_Kopf"));
		f.Klicke(kopf.Koepfe[0]);

		Assert.Same(name, geklickt);
		Assert.ThrowsAny<InvalidOperationException>(() => new ListView { View = ansicht });
	}

	[Fact]
	public void CollectionView_zeigt_leer_die_EmptyView_und_meldet_das_nahe_Ende()
	{
		var daten = new ObservableCollection<int>();
		var ansicht = new CollectionView
		{
			ItemsSource = daten,
			EmptyView = "Nichts da",
			RemainingItemsThreshold = 2,
			ItemTemplate = new DataTemplate(d => new TextBlock { Text = $"{d}", Height = 30 }),
		};
		var erreicht = 0;
		ansicht.RemainingItemsThresholdReached += (_, _) => erreicht++;
		using var f = Fenster(ansicht);
		var leer = (UIElement)ansicht.EmptyViewElement!.VisualParent!;
		Assert.Equal(Visibility.Visible, leer.Visibility);

		foreach (var i in Enumerable.Range(0, 40))
			daten.Add(i);
		f.Arbeite();
		Assert.Equal(Visibility.Collapsed, leer.Visibility);
		Assert.Equal(0, erreicht);

		ansicht.ScrollTo(39);
		f.Arbeite();
		Assert.True(erreicht > 0);
		Assert.ThrowsAny<ArgumentException>(() => new GridItemsLayout(0));
	}

	[Fact]
	public void TabStrip_meldet_das_Schliessen_und_die_Anwendung_nimmt_den_Reiter_heraus()
	{
		var leiste = new TabStrip { Items = { new TabStripItem { Content = "Eins", IsClosable = true }, new TabStripItem { Content = "Zwei", IsClosable = true } } };
		leiste.TabCloseRequested += (_, e) => leiste.Items.Remove(e.Item);
		using var f = Fenster(leiste);
		var zweiter = (TabStripItem)Container(leiste, 1);

		f.Klicke(zweiter);
		Assert.Equal(1, leiste.SelectedIndex);

		f.Klicke(zweiter.Vorlagenteil("PART_Schliessen")!);
		Assert.Single(leiste.Items);
	}

	[Fact]
	public void SegmentedControl_einzeln_waehlt_das_geklickte_Segment_allein()
	{
		var segmente = new SegmentedControl { ItemsSource = new[] { "A", "B", "C" }, SelectedIndex = 0 };
		using var f = Fenster(segmente);

		f.Klicke(Container(segmente, 1));

		Assert.Equal(["B"], segmente.SelectedItems);
	}

	[Fact]
	public void SelectorBar_waehlt_je_Klick_einen_Eintrag_und_weist_fremde_ab()
	{
		var a = new SelectorBarItem { Text = "A" };
		var b = new SelectorBarItem { Text = "B" };
		var leiste = new SelectorBar { Items = { a, b } };
		var wechsel = 0;
		leiste.SelectionChanged += (_, _) => wechsel++;
		using var f = Fenster(leiste);

		f.Klicke(a);
		f.Klicke(b);

		Assert.Same(b, leiste.SelectedItem);
		Assert.False(a.IsSelected);
		Assert.Equal(2, wechsel);
		Assert.Throws<ArgumentException>(() => leiste.SelectedItem = new SelectorBarItem());
	}

	// ---- Auswahlregeln ----

	private static Auswahlmodell Modell(SelectionMode modus, int anzahl = 6)
		=> new(() => anzahl, i => "E" + i) { Modus = modus };

	[Fact]
	public void Auswahl_erweitert_rechnet_Bereiche_vom_Anker_und_Strg_Klick_versetzt_ihn()
	{
		var m = Modell(SelectionMode.Extended);
		m.Klicke(1, ModifierKeys.None);
		m.Klicke(3, ModifierKeys.Shift);
		Assert.Equal(["E1", "E2", "E3"], m.Ausgewaehlt.Order());
		Assert.Equal(1, m.Anker);

		// Ein zweiter Umschaltklick rechnet wieder vom selben Anker, nicht vom letzten Klick.
		m.Klicke(0, ModifierKeys.Shift);
		Assert.Equal(["E0", "E1"], m.Ausgewaehlt.Order());

		// Strg-Klick schaltet einen Eintrag zu und setzt den Anker dorthin; Strg+Umschalt behält die Auswahl.
		m.Klicke(4, ModifierKeys.Control);
		Assert.Equal(4, m.Anker);
		m.Klicke(5, ModifierKeys.Control | ModifierKeys.Shift);
		Assert.Equal(["E0", "E1", "E4", "E5"], m.Ausgewaehlt.Order());
	}

	[Fact]
	public void Auswahl_mehrfach_schaltet_je_Klick_und_einzeln_laesst_Strg_Klick_abwaehlen()
	{
		var mehrfach = Modell(SelectionMode.Multiple);
		mehrfach.Klicke(1, ModifierKeys.None);
		mehrfach.Klicke(2, ModifierKeys.None);
		mehrfach.Klicke(1, ModifierKeys.None);
		Assert.Equal(["E2"], mehrfach.Ausgewaehlt);

		var einzeln = Modell(SelectionMode.Single);
		einzeln.Klicke(1, ModifierKeys.None);
		einzeln.Klicke(2, ModifierKeys.Shift);
		Assert.Equal(["E2"], einzeln.Ausgewaehlt);
		einzeln.AlleAuswaehlen();
		Assert.Single(einzeln.Ausgewaehlt);
		einzeln.Klicke(2, ModifierKeys.Control);
		Assert.Empty(einzeln.Ausgewaehlt);
	}

	[Fact]
	public void Auswahl_folgt_eingefuegten_und_entfernten_Eintraegen_und_ignoriert_fremde_Stellen()
	{
		var m = Modell(SelectionMode.Extended, 10);
		m.Klicke(5, ModifierKeys.None);
		m.Verschiebe(2, 3);
		Assert.Equal((8, 8), (m.Aktuell, m.Anker));
		// Fällt der Anker selbst heraus, rückt er vor den entfernten Bereich.
		m.Verschiebe(7, -4);
		Assert.Equal(6, m.Anker);

		m.Klicke(42, ModifierKeys.None);
		m.SetzeAktuell(-3);
		Assert.Equal(-1, m.Aktuell);
		Assert.Equal(["E5"], m.Ausgewaehlt);
	}

	// ---- Haken im Baum: Weitergabe, Sperren, Regeln, Grenzen ----

	[Fact]
	public void Haken_gehen_an_alle_Nachfahren_und_die_Vorfahren_rechnen_sich_aus_den_Kindern()
	{
		var w = new Wald();

		Assert.Equal(HakenErgebnis.Geaendert, w.Baum.SetzeHaken(w.A, true));
		Assert.Equal([true, true, true], new[] { w.A1.Haken, w.A2.Haken, w.A3.Haken });
		Assert.Null(w.W.Haken);

		w.Baum.SetzeHaken(w.B, true);
		Assert.True(w.W.Haken);

		w.Baum.SetzeHaken(w.A3, false);
		Assert.Null(w.A.Haken);
		Assert.Null(w.W.Haken);
		Assert.Equal(HakenErgebnis.KeineAenderung, w.Baum.SetzeHaken(w.A3, false));
	}

	[Fact]
	public void Ohne_Standardregel_aendert_sich_nur_der_Knoten_selbst()
	{
		var w = new Wald();
		w.Baum.StandardRegelAktiv = false;

		w.Baum.SetzeHaken(w.A, true);

		Assert.True(w.A.Haken);
		Assert.False(w.A1.Haken);
		Assert.False(w.W.Haken);
	}

	[Fact]
	public void Ein_gesperrter_Knoten_bleibt_bei_der_Weitergabe_stehen_und_weist_direktes_Setzen_ab()
	{
		var w = new Wald();
		w.Baum.SetzeSperre(w.A2, "vom Amt");

		w.Baum.SetzeHaken(w.A, true);
		Assert.Equal([true, false, true], new[] { w.A1.Haken, w.A2.Haken, w.A3.Haken });

		Assert.Equal(HakenErgebnis.Gesperrt, w.Baum.SetzeHaken(w.A2, true));
		Assert.False(w.A2.Haken);
		Assert.Equal(HakenErgebnis.Geaendert, w.Baum.SetzeHaken(w.A2, true, trotzSperre: true));
		Assert.True(w.A2.Haken);
		Assert.Equal("vom Amt", w.Baum.LiesSperre(w.A2));
	}

	[Fact]
	public void Zu_viele_Folgeaenderungen_verwerfen_den_ganzen_Vorgang()
	{
		var w = new Wald();
		w.Baum.MaxFolgeaenderungen = 2;

		Assert.Throws<InvalidOperationException>(() => w.Baum.SetzeHaken(w.A, true));

		Assert.Equal([false, false, false, false], new[] { w.A.Haken, w.A1.Haken, w.A2.Haken, w.A3.Haken });
		Assert.ThrowsAny<ArgumentException>(() => w.Baum.MaxFolgeaenderungen = -1);
	}

	[Fact]
	public void Eine_Regel_meldet_Folgeaenderungen_an_und_CheckStatesChanged_nennt_alles_Geschriebene()
	{
		var w = new Wald();
		var runden = new List<int>();
		w.Baum.CheckRegelnAnwenden += (_, e) =>
		{
			runden.Add(e.Runde);
			// Wer a1 ankreuzt, kreuzt auch B an.
			if (e.NeuSeitLetzterRunde.Any(a => a.Knoten == w.A1 && a.Neu == true))
				e.Setze(w.B, true);
		};
		CheckStatesChangedArgs? gemeldet = null;
		w.Baum.CheckStatesChanged += (_, e) => gemeldet = e;

		Assert.Equal(HakenErgebnis.Geaendert, w.Baum.SetzeHaken(w.A1, true));

		Assert.True(w.B.Haken);
		Assert.Null(w.A.Haken);
		Assert.Equal([1, 2], runden);
		Assert.Equal(new object[] { w.A1, w.A, w.W, w.B }.ToHashSet(), gemeldet!.Aenderungen.Select(a => a.Knoten).ToHashSet());
	}

	[Fact]
	public void Eine_Regel_kann_abbrechen_oder_eine_Sperre_im_selben_Vorgang_loesen()
	{
		var w = new Wald();
		w.Baum.SetzeSperre(w.A2, "fest");
		var abbrechen = true;
		w.Baum.CheckRegelnAnwenden += (_, e) =>
		{
			if (abbrechen)
				e.Abbrechen = true;
			else
				e.SetzeSperre(w.A2, null);
		};

		Assert.Equal(HakenErgebnis.Abgebrochen, w.Baum.SetzeHaken(w.A, true));
		Assert.False(w.A1.Haken);

		abbrechen = false;
		CheckStatesChangedArgs? gemeldet = null;
		w.Baum.CheckStatesChanged += (_, e) => gemeldet = e;
		Assert.Equal(HakenErgebnis.Geaendert, w.Baum.SetzeHaken(w.A, true));
		Assert.True(w.A2.Haken);
		Assert.Null(w.A2.Sperre);
		Assert.Equal(new object[] { w.A2 }, gemeldet!.Sperren);
	}

	[Fact]
	public void Eine_Regel_die_nie_zur_Ruhe_kommt_wird_nach_der_Rundengrenze_verworfen()
	{
		var w = new Wald();
		w.Baum.StandardRegelAktiv = false;
		var schalter = false;
		// Jede Runde nennt B mit dem anderen Wert.
		w.Baum.CheckRegelnAnwenden += (_, e) => e.Setze(w.B, schalter = !schalter);

		Assert.Throws<InvalidOperationException>(() => w.Baum.SetzeHaken(w.A1, true));
		Assert.False(w.A1.Haken);
		Assert.False(w.B.Haken);
	}

	[Fact]
	public void SetzeHaken_aus_einer_Regel_heraus_wird_abgewiesen()
	{
		var w = new Wald();
		w.Baum.CheckRegelnAnwenden += (_, _) => w.Baum.SetzeHaken(w.B, true);

		Assert.Throws<InvalidOperationException>(() => w.Baum.SetzeHaken(w.A1, true));
		Assert.False(w.B.Haken);
		Assert.False(w.A1.Haken);
	}

	// ---- Listen und Reiter durch das Fenster ----

	/// <summary>Die Texte aller <see cref="TextBlock"/>s unter einem Element, in Baumreihenfolge.</summary>
	private static List<string> Texte(Visual wurzel)
	{
		var texte = new List<string>();
		if (wurzel is TextBlock block)
			texte.Add(block.Text);
		for (int i = 0; i < wurzel.VisualChildrenCount; i++)
			texte.AddRange(Texte(wurzel.GetVisualChild(i)));
		return texte;
	}

	[Fact]
	public void ListBox_erweitert_waehlt_mit_Umschalt_Pfeil_auch_in_einer_rollbaren_Liste()
	{
		var liste = new ListBox { SelectionMode = SelectionMode.Extended, ItemsSource = Enumerable.Range(0, 20).Select(i => $"{(char)('A' + i)}").ToList() };
		using var f = Fenster(liste, hoehe: 200);

		f.Klicke(Container(liste, 0));
		for (int i = 0; i < 3; i++)
			f.Taste(Key.Down, ModifierKeys.Shift);

		Assert.Equal(["A", "B", "C", "D"], liste.SelectedItems);
	}

	[Fact]
	public void TreeView_Pfeil_runter_waehlt_auch_in_einem_rollbaren_Baum()
	{
		var baum = new TreeView { Baum = Daten(mitHaken: false), ItemsSource = Enumerable.Range(0, 20).Select(i => new Knoten($"K{i}")).ToList() };
		using var f = Fenster(baum, hoehe: 200);

		f.Klicke(Container(baum, 0));
		for (int i = 0; i < 3; i++)
			f.Taste(Key.Down);

		Assert.Equal("K3", baum.SelectedItem?.ToString());
	}

	[Fact]
	public void ListView_Details_stellt_die_Zeilen_einer_Gruppe_untereinander()
	{
		var name = new GridViewColumn { Header = "Name", Width = 120, DisplayMemberBinding = o => o };
		var liste = new ListView { View = new GridView { Columns = { name } }, ItemsSource = new[] { "Anna", "Bert", "Arne" }, GroupBy = o => ((string)o)[0] };
		using var f = Fenster(liste);

		f.Klicke(Container(liste, 0));
		f.Taste(Key.Down);

		Assert.Equal("Arne", liste.SelectedItem);
		Assert.True(Mitte(Container(liste, 1)).Y > Mitte(Container(liste, 0)).Y);
	}

	[Fact]
	public void TreeView_Klick_auf_den_Elternknoten_eines_gesperrten_Kindes_macht_ihn_grau()
	{
		var w = new Wald();
		w.B.Sperre = "fest";
		w.W.Offen = true;
		using var f = Fenster(w.Baum);

		f.Klicke(((TreeViewItem)Container(w.Baum, 0)).Vorlagenteil("PART_Kaestchen")!);

		Assert.Equal([true, true, true, true], new[] { w.A.Haken, w.A1.Haken, w.A2.Haken, w.A3.Haken });
		Assert.False(w.B.Haken);
		Assert.Null(w.W.Haken);

		// Die Leertaste an der gesperrten Zeile ändert nichts.
		f.Klicke(Container(w.Baum, 2));
		f.Taste(Key.Space);
		Assert.False(w.B.Haken);
		Assert.Null(w.W.Haken);
	}

	[Fact]
	public void TabControl_links_stapelt_die_Reiter_untereinander()
	{
		var zweiter = new TabItem { Header = "Zwei", Content = "Inhalt 2" };
		var reiter = new TabControl { TabStripPlacement = TabStripPlacement.Left, Items = { new TabItem { Header = "Eins", Content = "Inhalt 1" }, zweiter, new TabItem { Header = "Drei", Content = "Inhalt 3" } } };
		using var f = Fenster(reiter);

		f.Klicke(zweiter);
		f.Taste(Key.Down);

		Assert.Equal("Inhalt 3", reiter.SelectedContent);
		Point erster = Mitte(Container(reiter, 0)), dritter = Mitte(Container(reiter, 2));
		Assert.Equal(erster.X, dritter.X);
		Assert.True(dritter.Y > erster.Y);
	}

	[Fact]
	public void SelectorBar_zeigt_die_Texte_ihrer_Eintraege()
	{
		var leiste = new SelectorBar { Items = { new SelectorBarItem { Text = "Alpha" }, new SelectorBarItem { Text = "Beta" } } };
		using var f = Fenster(leiste);

		f.Klicke(leiste.Items[0]);
		f.Taste(Key.Right);

		Assert.Same(leiste.Items[1], leiste.SelectedItem);
		Assert.Equal(["Alpha", "Beta"], Texte(leiste));
	}

	[Fact]
	public void TabbedPage_zeigt_die_Titel_ihrer_Seiten_als_Reiter()
	{
		var start = new ContentPage { Title = "Start", Content = "Seite Start" };
		var seiten = new TabbedPage { Children = { start, new ContentPage { Title = "Profil", Content = "Seite Profil" } } };
		using var f = Fenster(seiten, breite: 700);

		f.Klicke(seiten.TabBar.Items[1]);
		f.Taste(Key.Left);

		Assert.Same(start, seiten.CurrentPage);
		Assert.Equal(["Start", "Profil"], Texte(seiten.TabBar));
	}

	[Fact]
	public void TreeView_zeigt_die_Kinder_die_ein_leer_aufgeklappter_Knoten_spaeter_bekommt()
	{
		var kinder = new ObservableCollection<Knoten>();
		var a = new Knoten("A") { Offen = true };
		var w = new Knoten("W", a) { Offen = true };
		var baum = new TreeView
		{
			Baum = new Baumdaten<Knoten>(k => ReferenceEquals(k, a) ? kinder : k.Kinder)
			{
				Aufgeklappt = BindingPath.Stufe<Knoten, bool>("Offen", k => k.Offen, (k, v) => k.Offen = v),
			},
			ItemsSource = new[] { w },
		};
		using var f = Fenster(baum);

		var a1 = new Knoten("a1");
		kinder.Add(a1);
		f.Arbeite();

		Assert.Same(a1, ((TreeViewItem)Container(baum, 2)).Knoten);
	}
}

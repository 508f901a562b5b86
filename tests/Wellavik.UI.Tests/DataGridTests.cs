using System.Collections;
using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

/// <summary>DataGrid, TreeDataGrid und PropertyGrid: je Aufgabe ein Gang durch ein Fenster, dann die Regeln darunter.</summary>
public class DataGridTests
{
	private sealed class Person(string name, int alter, string stadt, bool aktiv)
	{
		public string Name { get; set; } = name;
		public int Alter { get; set; } = alter;
		public string Stadt { get; set; } = stadt;
		public bool Aktiv { get; set; } = aktiv;
	}

	private static Zellbindung Bindung<T>(string name, Func<Person, T> lesen, Action<Person, T>? schreiben = null)
		=> Zellbindung.Aus(BindingPath.Stufe(name, lesen, schreiben!), schreiben is not null);

	private static List<Person> Drei() =>
	[
		new("Anna", 41, "Berlin", true),
		new("Bert", 25, "Hamburg", false),
		new("Carl", 33, "Berlin", false),
	];

	/// <summary>Ein Gitter mit vier Spalten fester Breite, gezeigt in einem Fenster von 600 × 400 eines <see cref="KopflosesFenster"/>.</summary>
	private sealed class Tafel
	{
		public readonly DataGrid Grid = new() { AutoGenerateColumns = false, RowHeight = 24 };
		public readonly DataGridTextColumn Name = new() { Header = "Name", Width = GridLength.Pixel(100), Binding = Bindung("Name", p => p.Name, (p, v) => p.Name = v) };
		public readonly DataGridTextColumn Alter = new() { Header = "Alter", Width = GridLength.Pixel(80), Binding = Bindung("Alter", p => p.Alter, (p, v) => p.Alter = v) };
		public readonly DataGridTextColumn Stadt = new() { Header = "Stadt", Width = GridLength.Pixel(100), Binding = Bindung("Stadt", p => p.Stadt) };
		public readonly DataGridCheckBoxColumn Aktiv = new() { Header = "Aktiv", Width = GridLength.Pixel(60), Binding = Bindung("Aktiv", p => p.Aktiv, (p, v) => p.Aktiv = v) };

		public Tafel(KopflosesFenster k, IList? zeilen, Action<DataGrid>? vorher = null)
		{
			Grid.Columns.Add(Name);
			Grid.Columns.Add(Alter);
			Grid.Columns.Add(Stadt);
			Grid.Columns.Add(Aktiv);
			vorher?.Invoke(Grid);
			if (zeilen is not null)
				Grid.ItemsSource = zeilen;
			k.Zeige(Grid, 600, 400);
		}

		public DataGridCell Zelle(int zeile, DataGridColumn spalte)
			=> Grid.Zeilenbereich.ZelleBei(zeile, spalte) ?? throw new InvalidOperationException("Die Zelle ist nicht gebildet.");

		public Point Kopf(DataGridColumn spalte) => Mitte(spalte.Kopf!);

		/// <summary>Die Namen der Zeilen in der Reihenfolge des Bildschirms.</summary>
		public List<string> Namen()
		{
			var namen = new List<string>();
			var quelle = Grid.Quelle!;
			for (int i = 0; i < quelle.Anzahl; i++)
				if (quelle.Zustand(i, out object? zeile) == ZeilenZustand.Geladen)
					namen.Add(((Person)zeile!).Name);
			return namen;
		}
	}

	private static string Text(DataGridCell zelle) => ((Zelltext)zelle.Inhalt).Text;

	// ---- Aufgaben durch das Fenster ----

	[Fact]
	public void Zeilen_stehen_in_typisierten_Spalten_und_nur_sichtbare_Zeilen_werden_gebildet()
	{
		var viele = Enumerable.Range(0, 10_000).Select(i => new Person("P" + i, i % 90, "X", i % 2 == 0)).ToList();
		using KopflosesFenster k = new();
		var t = new Tafel(k, viele);

		Assert.Equal(10_000, t.Grid.ZeilenAnzahl);
		Assert.InRange(t.Grid.Zeilenbereich.Zeilen.Count, 1, 40);
		Assert.Equal("P0", Text(t.Zelle(0, t.Name)));
		Assert.Equal("0", Text(t.Zelle(0, t.Alter)));
		Assert.IsType<DataGridKaestchen>(t.Zelle(0, t.Aktiv).Inhalt);

		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		k.Taste(Key.End, ModifierKeys.Control);

		Assert.Equal(9_999, t.Grid.CurrentCell.Zeile);
		Assert.Equal("P9999", Text(t.Zelle(9_999, t.Name)));
		Assert.InRange(t.Grid.Zeilenbereich.Zeilen.Count, 1, 40);
	}

	[Fact]
	public void Klick_in_den_Kopf_sortiert_auf_und_ab_und_ein_behandeltes_Sorting_laesst_die_Reihenfolge()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());

		k.Klicke(t.Kopf(t.Alter));
		Assert.Equal(["Bert", "Carl", "Anna"], t.Namen());
		Assert.Equal(ListSortDirection.Ascending, t.Alter.Kopf!.SortDirection);

		k.Klicke(t.Kopf(t.Alter));
		Assert.Equal(["Anna", "Carl", "Bert"], t.Namen());

		t.Grid.Sorting += (_, e) => e.Handled = true;
		k.Klicke(t.Kopf(t.Name));
		Assert.Equal(["Anna", "Carl", "Bert"], t.Namen());
		Assert.Null(t.Name.SortDirection);
	}

	[Fact]
	public void Filterfeld_laesst_nur_passende_Zeilen_stehen_und_leer_wieder_alle()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei(), g => g.ShowFilterRow = true);
		var kopf = (DataGridKopfzeile)t.Grid.Vorlagenteil("PART_Kopf")!;
		var feld = kopf.Filterfelder[t.Alter];

		k.Klicke(Mitte(feld));
		k.Tippe(">= 30");
		Assert.Equal(">= 30", t.Alter.FilterText);
		Assert.Equal(["Anna", "Carl"], t.Namen());

		k.Taste(Key.A, ModifierKeys.Control);
		k.Taste(Key.Back);
		Assert.Equal(3, t.Grid.ZeilenAnzahl);
	}

	[Fact]
	public void Zelle_bearbeiten_Enter_uebernimmt_Escape_verwirft_und_Unlesbares_bleibt_mit_Meldung_stehen()
	{
		var zeilen = Drei();
		using KopflosesFenster k = new();
		var t = new Tafel(k, zeilen);

		k.Klicke(Mitte(t.Zelle(0, t.Alter)));
		k.Taste(Key.F2);
		Assert.True(t.Grid.IsEditing);
		Assert.Equal("41", t.Grid.TextEditor.Text);
		k.Tippe("52");
		k.Taste(Key.Enter);
		Assert.False(t.Grid.IsEditing);
		Assert.Equal(52, zeilen[0].Alter);
		Assert.Equal(1, t.Grid.CurrentCell.Zeile);

		k.Tippe("99");
		Assert.True(t.Grid.IsEditing);
		k.Taste(Key.Escape);
		Assert.False(t.Grid.IsEditing);
		Assert.Equal(25, zeilen[1].Alter);

		k.Tippe("abc");
		k.Taste(Key.Enter);
		Assert.True(t.Grid.IsEditing);
		Assert.StartsWith("„abc“ ist keine ganze Zahl", t.Grid.BearbeitungsFehler);
		Assert.Equal(25, zeilen[1].Alter);
		k.Taste(Key.Escape);

		k.Taste(Key.Tab);
		Assert.Same(t.Stadt, t.Grid.CurrentCell.Spalte);
		k.Taste(Key.F2);
		Assert.False(t.Grid.IsEditing);
		Assert.Equal("Die Zelle ist schreibgeschützt.", t.Grid.BearbeitungsFehler);
	}

	[Fact]
	public void Umschalt_Pfeil_waehlt_einen_Bereich_und_Strg_Klick_nimmt_eine_Zeile_heraus()
	{
		var viele = Enumerable.Range(0, 100).Select(i => new Person("P" + i, i, "X", false)).ToList();
		using KopflosesFenster k = new();
		var t = new Tafel(k, viele);
		var gemeldet = new List<(int, int)>();
		t.Grid.SelectionChanged += (_, e) => gemeldet.Add((e.Hinzugekommen, e.Weggefallen));

		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		for (int i = 0; i < 3; i++)
			k.Taste(Key.Down, ModifierKeys.Shift);
		Assert.Equal(4, t.Grid.Auswahl.Anzahl);

		k.Klicke(Mitte(t.Zelle(1, t.Name)), ModifierKeys.Control);
		Assert.Equal(3, t.Grid.Auswahl.Anzahl);
		Assert.False(t.Grid.Auswahl.IstAusgewaehlt(1));
		Assert.Equal((0, 1), gemeldet[^1]);

		k.Taste(Key.PageDown);
		Assert.True(t.Grid.CurrentCell.Zeile > 2);
		Assert.Equal(1, t.Grid.Auswahl.Anzahl);
	}

	[Fact]
	public void Kopf_ziehen_stellt_die_Spalte_um_und_Kante_ziehen_aendert_die_Breite()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());
		DataGridColumn? umgestellt = null;
		t.Grid.ColumnReordered += (_, e) => umgestellt = e.Column;

		var start = t.Kopf(t.Name);
		k.Druecke(start);
		k.Bewege(new Point(start.X + 100, start.Y));
		k.Bewege(new Point(start.X + 330, start.Y));
		k.Lasse(new Point(start.X + 330, start.Y));

		Assert.Same(t.Name, umgestellt);
		Assert.Equal(0, t.Grid.SpalteAnStelle(3));
		Assert.Equal(0d, t.Grid.SpaltenLage(1));

		var kante = t.Alter.Kopf!.LokalZuWurzel.Transform(new Point(t.Alter.Kopf.Bounds.Width - 1, t.Alter.Kopf.Bounds.Height / 2));
		k.Druecke(kante);
		k.Bewege(new Point(kante.X + 20, kante.Y));
		k.Bewege(new Point(kante.X + 40, kante.Y));
		k.Lasse(new Point(kante.X + 40, kante.Y));

		Assert.Equal(GridLength.Pixel(120), t.Alter.Width);
		Assert.Equal(120d, t.Grid.SpaltenBreite(1));
	}

	[Fact]
	public void Gruppen_zeigen_ihren_Kopf_und_ein_Klick_klappt_die_Gruppe_zu()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());

		t.Grid.GruppiereNach(t.Stadt);
		k.Arbeite();

		Assert.Equal(["Anna", "Carl", "Bert"], t.Namen());
		var zeile = t.Grid.Zeilenbereich.Zeilen.First(z => z.Index == 0);
		var kopf = Enumerable.Range(0, zeile.VisualChildrenCount).Select(zeile.GetVisualChild).OfType<DataGridGroupHeader>().First();
		Assert.Equal("Stadt: Berlin (2)", kopf.Text);

		k.Klicke(Mitte(kopf));

		Assert.True(kopf.IsCollapsed);
		Assert.False(t.Grid.ZeigtZellen(1));
		Assert.True(t.Grid.ZeigtZellen(2));
	}

	[Fact]
	public void Details_erscheinen_unter_der_gewaehlten_Zeile()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei(), g => g.RowDetailsTemplate = new DataTemplate(z => new TextBlock { Text = ((Person)z!).Stadt }));

		k.Klicke(Mitte(t.Zelle(1, t.Name)));

		var zeilen = t.Grid.Zeilenbereich.Zeilen;
		Assert.True(zeilen.First(z => z.Index == 1).ZeigtDetails);
		Assert.False(zeilen.First(z => z.Index == 0).ZeigtDetails);
	}

	[Fact]
	public void Strg_C_kopiert_die_Auswahl_und_der_Export_schreibt_die_Zeilen_wie_gezeigt()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());

		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		k.Klicke(Mitte(t.Zelle(1, t.Name)), ModifierKeys.Shift);
		k.Taste(Key.C, ModifierKeys.Control);
		Assert.Equal("Anna\t41\tBerlin\tTrue\r\nBert\t25\tHamburg\tFalse", k.Host.Zwischenablage.LeseText());

		t.Alter.FilterText = "> 30";
		k.Klicke(t.Kopf(t.Alter));
		var csv = new StringWriter();
		int zeilen = DataGridExport.Schreibe(t.Grid, csv, DataGridExportFormat.Csv, kultur: CultureInfo.InvariantCulture);

		Assert.Equal(2, zeilen);
		Assert.Equal("Name,Alter,Stadt,Aktiv\r\nCarl,33,Berlin,False\r\nAnna,41,Berlin,True\r\n", csv.ToString());
	}

	/// <summary>Eine entfernte Quelle mit einer Million Zeilen; die Seite <see cref="Fehlerseite"/> scheitert, solange
	/// <see cref="Scheitert"/> steht.</summary>
	private sealed class Fernquelle : IVirtualDataSource<Person>
	{
		public readonly List<int> Anfragen = [];
		public bool Scheitert = true;
		public int Fehlerseite;

		public DatenAnzahl Anzahl => DatenAnzahl.Bekannt(1_000_000);

		public ValueTask<Seite<Person>> LadeAsync(int start, int anzahl, CancellationToken ct)
		{
			Anfragen.Add(start);
			if (Scheitert && start / 100 == Fehlerseite)
				return ValueTask.FromException<Seite<Person>>(new IOException("Die Verbindung ist weg."));
			return ValueTask.FromResult(new Seite<Person>(Enumerable.Range(start, anzahl).Select(i => new Person("P" + i, i % 90, "X", false)).ToList()));
		}
	}

	[Fact]
	public void Seitenquelle_laedt_nur_angeforderte_Seiten_zeigt_Fehlerzeilen_und_ein_Klick_laedt_neu()
	{
		var fern = new Fernquelle();
		using KopflosesFenster k = new();
		var t = new Tafel(k, null, g => g.Zeilenquelle = Zeilenquelle.Aus(fern, 100));
		k.Arbeite();

		Assert.Equal(1_000_000, t.Grid.ZeilenAnzahl);
		Assert.InRange(fern.Anfragen.Count, 1, 2);
		Assert.Equal(DataGridTextColumn.FehlerText, Text(t.Zelle(0, t.Name)));
		Assert.Equal(ZeilenZustand.Fehler, t.Grid.Zeilenbereich.Zeilen.First(z => z.Index == 0).Zustand);

		fern.Scheitert = false;
		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		k.Arbeite();

		Assert.Equal("P0", Text(t.Zelle(0, t.Name)));
	}

	private sealed class Knoten(string name, params Knoten[] kinder)
	{
		public string Name { get; } = name;
		public List<Knoten> Kinder { get; } = [.. kinder];
	}

	[Fact]
	public void Baumtabelle_klappt_mit_Pfeilen_auf_und_zu_und_ihre_Zeilen_aendern_sich_nur_ueber_den_Baum()
	{
		var a = new Knoten("a", new Knoten("a1"), new Knoten("a2"));
		var b = new Knoten("b");
		var baum = new TreeDataGrid { AutoGenerateColumns = false, RowHeight = 24, Baum = new Baumdaten<Knoten>(k => k.Kinder) };
		var name = new DataGridTextColumn
		{
			Header = "Name",
			Binding = Zellbindung.Aus(BindingPath.Stufe<Knoten, string>("Name", k => k.Name), false),
		};
		baum.Columns.Add(new DataGridExpanderColumn(name) { Width = GridLength.Pixel(200) });
		baum.Roots = new[] { a, b };
		using KopflosesFenster fenster = new();
		fenster.Zeige(baum, 400, 300);
		fenster.Klicke(Mitte(baum.Zeilenbereich.ZelleBei(0, baum.Columns[0])!));

		fenster.Taste(Key.Right);

		Assert.Equal(4, baum.ZeilenAnzahl);
		Assert.Equal(1, baum.GetLevel(a.Kinder[0]));
		Assert.True(baum.IsExpanded(a));

		fenster.Taste(Key.Left);

		Assert.Equal(2, baum.ZeilenAnzahl);
		Assert.Throws<NotSupportedException>(() => ((IList)baum.ItemsSource!).Add(new Knoten("c")));
	}

	private sealed class Einstellungen : IPropertyGridSource
	{
		public double Breite = 80;
		public IReadOnlyList<PropertyGridProperty> GetProperties() =>
			[new PropertyGridProperty("Breite", typeof(double), () => Breite, v => Breite = (double)v!)];
	}

	[Fact]
	public void Eigenschaftsraster_schreibt_den_eingegebenen_Wert_und_laesst_Unlesbares_mit_Fehler_stehen()
	{
		var quelle = new Einstellungen();
		var raster = new PropertyGrid { SelectedObject = quelle };
		var geaendert = new List<PropertyGridValueChangedEventArgs>();
		raster.PropertyValueChanged += (_, e) => geaendert.Add(e);
		using KopflosesFenster fenster = new();
		fenster.Zeige(raster, 400, 300);
		var zeile = raster.Rows.Single();
		var feld = Assert.IsType<TextBox>(zeile.Editor);

		fenster.Klicke(Mitte(feld));
		fenster.Taste(Key.A, ModifierKeys.Control);
		fenster.Tippe("120");
		fenster.Taste(Key.Enter);

		Assert.Equal(120d, quelle.Breite);
		Assert.Equal((80d, 120d), ((double)geaendert.Single().OldValue!, (double)geaendert.Single().NewValue!));

		fenster.Taste(Key.A, ModifierKeys.Control);
		fenster.Tippe("abc");
		fenster.Taste(Key.Enter);

		Assert.Equal(120d, quelle.Breite);
		Assert.NotNull(zeile.ErrorMessage);
	}

	// ---- Regeln: Sortieren ----

	[Fact]
	public void Sortieren_ist_stabil_gleiche_Werte_behalten_die_Reihenfolge_der_Quelle_auch_absteigend()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, new List<Person> { new("A", 30, "", false), new("B", 20, "", false), new("C", 30, "", false), new("D", 20, "", false) });

		t.Grid.KopfGeklickt(t.Alter, false);
		Assert.Equal(["B", "D", "A", "C"], t.Namen());

		t.Grid.KopfGeklickt(t.Alter, false);
		Assert.Equal(["A", "C", "B", "D"], t.Namen());
	}

	[Fact]
	public void Mit_Umschalt_kommt_eine_zweite_Sortierstufe_hinzu_ohne_sie_ersetzt_die_Spalte_die_Stufen()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, new List<Person> { new("B", 30, "", false), new("A", 30, "", false), new("C", 20, "", false) });

		t.Grid.KopfGeklickt(t.Alter, false);
		t.Grid.KopfGeklickt(t.Name, true);
		Assert.Equal(["C", "A", "B"], t.Namen());
		Assert.Equal(ListSortDirection.Ascending, t.Alter.SortDirection);

		t.Grid.KopfGeklickt(t.Name, false);
		Assert.Null(t.Alter.SortDirection);
		Assert.Equal(ListSortDirection.Descending, t.Name.SortDirection);
		Assert.Equal(["C", "B", "A"], t.Namen());
	}

	[Fact]
	public void Unvergleichbare_Werte_brechen_das_Sortieren_ab_die_Reihenfolge_bleibt_und_der_Fehler_wird_gemeldet()
	{
		var zeilen = new List<Person> { new("B", 1, "", false), new("A", 2, "", false), new("C", 3, "", false) };
		using KopflosesFenster k = new();
		var t = new Tafel(k, zeilen);
		var gemischt = new DataGridTextColumn { Header = "Wert", Binding = Zellbindung.Aus(BindingPath.Stufe<Person, object>("Wert", p => p.Name == "A" ? (object)5 : p.Name)) };
		t.Grid.Columns.Add(gemischt);
		int vorher = Anwendung.Meldungen;

		t.Grid.KopfGeklickt(gemischt, false);

		Assert.Equal(["B", "A", "C"], t.Namen());
		Assert.True(Anwendung.Meldungen > vorher);
	}

	[Fact]
	public void Die_Auswahl_folgt_ihren_Zeilen_durch_das_Sortieren()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());
		t.Grid.WaehleZeile(0);

		t.Grid.KopfGeklickt(t.Alter, false);

		Assert.True(t.Grid.Auswahl.IstAusgewaehlt(2));
		Assert.Equal(1, t.Grid.Auswahl.Anzahl);
		Assert.Equal(2, t.Grid.CurrentCell.Zeile);
	}

	// ---- Regeln: Bearbeiten ----

	[Fact]
	public void Abgebrochenes_BeginningEdit_oeffnet_keinen_Editor_und_ein_abgebrochenes_Uebernehmen_laesst_ihn_offen()
	{
		var zeilen = Drei();
		using KopflosesFenster k = new();
		var t = new Tafel(k, zeilen);
		bool abbrechen = true;
		t.Grid.BeginningEdit += (_, e) => e.Cancel = abbrechen;
		t.Grid.CellEditEnding += (_, e) => e.Cancel = e.EditAction == DataGridEditAction.Commit;

		Assert.False(t.Grid.BeginneBearbeitung(0, t.Alter));
		Assert.False(t.Grid.IsEditing);

		abbrechen = false;
		Assert.True(t.Grid.BeginneBearbeitung(0, t.Alter));
		t.Grid.TextEditor.Text = "7";
		Assert.False(t.Grid.BeendeBearbeitung(DataGridEditAction.Commit));
		Assert.True(t.Grid.IsEditing);
		Assert.True(t.Grid.BeendeBearbeitung(DataGridEditAction.Cancel));
		Assert.False(t.Grid.IsEditing);
		Assert.Equal(41, zeilen[0].Alter);
	}

	[Fact]
	public void Ein_schreibgeschuetztes_Gitter_laesst_weder_bearbeiten_noch_schalten()
	{
		var zeilen = Drei();
		using KopflosesFenster k = new();
		var t = new Tafel(k, zeilen, g => g.IsReadOnly = true);

		Assert.False(t.Grid.BeginneBearbeitung(0, t.Name));
		Assert.Equal("Das Gitter ist schreibgeschützt.", t.Grid.BearbeitungsFehler);
		Assert.False(t.Grid.SchalteZelle(0, t.Aktiv));
		Assert.True(zeilen[0].Aktiv);
	}

	[Fact]
	public void Ein_Klick_auf_ein_Kaestchen_schaltet_den_Wert_sofort()
	{
		var zeilen = Drei();
		using KopflosesFenster k = new();
		var t = new Tafel(k, zeilen);

		k.Klicke(Mitte(t.Zelle(1, t.Aktiv)));

		Assert.True(zeilen[1].Aktiv);
		Assert.False(t.Grid.IsEditing);
	}

	// ---- Regeln: Zellbindung ----

	[Fact]
	public void Zellbindung_liest_Texte_nach_dem_Typ_und_meldet_was_nicht_passt()
	{
		var p = new Person("A", 1, "", false);
		var alter = Bindung("Alter", x => x.Alter, (x, v) => x.Alter = v);
		var aktiv = Bindung("Aktiv", x => x.Aktiv, (x, v) => x.Aktiv = v);
		int? leer = 3;
		var wahlweise = Zellbindung.Aus(BindingPath.Stufe<Person, int?>("Wahl", _ => leer, (_, v) => leer = v));
		var kultur = CultureInfo.InvariantCulture;

		Assert.True(alter.SchreibeText(p, " 1,234 ", kultur, out _));
		Assert.Equal(1234, p.Alter);
		Assert.False(alter.SchreibeText(p, "", kultur, out var fehler));
		Assert.Equal("Die Zelle braucht einen Wert vom Typ Int32.", fehler);
		Assert.False(alter.SchreibeText(p, "99999999999", kultur, out fehler));
		Assert.StartsWith("„99999999999“ ist keine ganze Zahl zwischen", fehler);
		Assert.False(aktiv.SchreibeText(p, "ja", kultur, out fehler));
		Assert.Equal("„ja“ ist weder True noch False.", fehler);
		Assert.True(wahlweise.SchreibeText(p, "  ", kultur, out _));
		Assert.Null(leer);
		Assert.False(alter.SchreibeText(p, new string('1', Zellbindung.MaxTextLaenge + 1), kultur, out fehler));
		Assert.StartsWith("Der Text ist länger als", fehler);
		Assert.Equal(1234, p.Alter);
	}

	[Fact]
	public void Zellbindung_schreibt_nicht_in_eine_fremde_Zeile_oder_eine_schreibgeschuetzte_Zelle()
	{
		var stadt = Bindung("Stadt", x => x.Stadt);
		var alter = Bindung("Alter", x => x.Alter, (x, v) => x.Alter = v);

		Assert.False(stadt.SchreibeText(new Person("A", 1, "B", false), "X", null, out var fehler));
		Assert.Equal("Die Zelle ist schreibgeschützt.", fehler);
		Assert.False(alter.SchreibeText(new Knoten("k"), "5", null, out fehler));
		Assert.Equal("Die Zeile passt nicht zur Spalte.", fehler);
	}

	[Fact]
	public void Ohne_Spalten_entstehen_sie_aus_den_Eigenschaften_der_Zeilen()
	{
		var zeilen = Drei();
		var grid = new DataGrid { ItemsSource = zeilen };

		Assert.Equal(["Name", "Alter", "Stadt", "Aktiv"], grid.Columns.Select(s => (string)s.Header!));
		Assert.IsType<DataGridTextColumn>(grid.Columns[1]);
		var aktiv = Assert.IsType<DataGridCheckBoxColumn>(grid.Columns[3]);
		Assert.True(grid.SchalteZelle(1, aktiv));
		Assert.True(zeilen[1].Aktiv);
	}

	[Fact]
	public void Eine_fremde_Zeile_laesst_ihre_Zellen_leer_und_nimmt_keinen_Text_an()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, new List<object> { new Knoten("k"), new Person("Anna", 41, "Berlin", true) });

		Assert.Equal("", Text(t.Zelle(0, t.Name)));
		Assert.Equal("Anna", Text(t.Zelle(1, t.Name)));
		Assert.False(t.Grid.SchreibeZellText(0, t.Name, "Bert", out var fehler));
		Assert.Equal("Die Zeile passt nicht zur Spalte.", fehler);
	}

	[Fact]
	public void Die_Auswahl_gehoert_dem_Thread_des_Gitters()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());
		Exception? fehler = null;

		var fremd = new Thread(() => fehler = Record.Exception(() => t.Grid.Auswahl.Waehle(0)));
		fremd.Start();
		fremd.Join();

		Assert.IsType<InvalidOperationException>(fehler);
		Assert.Equal(0, t.Grid.Auswahl.Anzahl);
	}

	// ---- Regeln: Filter ----

	[Theory]
	[InlineData("<= 5", FilterVergleich.KleinerGleich, "5")]
	[InlineData("<>x", FilterVergleich.Ungleich, "x")]
	[InlineData("= Berlin ", FilterVergleich.Gleich, "Berlin")]
	[InlineData("ber", FilterVergleich.Enthaelt, "ber")]
	public void Spaltenfilter_zerlegt_Vorsatzzeichen_und_Wert(string text, FilterVergleich vergleich, string wert)
		=> Assert.Equal<(FilterVergleich, string)?>((vergleich, wert), Spaltenfilter.Zerlege(text));

	[Fact]
	public void Leerer_Filtertext_filtert_nicht_und_Woerter_passen_ohne_Ruecksicht_auf_Grossschreibung()
	{
		Assert.Null(Spaltenfilter.Zerlege("   "));
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei());

		t.Stadt.FilterText = "berl";
		Assert.Equal(["Anna", "Carl"], t.Namen());
		t.Stadt.FilterText = " ";
		Assert.Equal(3, t.Grid.ZeilenAnzahl);
	}

	// ---- Regeln: Zellauswahl und Export ----

	[Fact]
	public void Strg_Klick_in_ein_gewaehltes_Rechteck_nimmt_nur_diese_Zelle_heraus()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei(), g => g.SelectionUnit = DataGridSelectionUnit.Cell);

		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		k.Klicke(Mitte(t.Zelle(2, t.Stadt)), ModifierKeys.Shift);
		Assert.True(t.Grid.IstZelleGewaehlt(1, 1));

		k.Klicke(Mitte(t.Zelle(1, t.Alter)), ModifierKeys.Control);

		Assert.False(t.Grid.IstZelleGewaehlt(1, 1));
		Assert.True(t.Grid.IstZelleGewaehlt(1, 0));
		Assert.True(t.Grid.IstZelleGewaehlt(1, 2));
		Assert.True(t.Grid.IstZelleGewaehlt(0, 1));
		Assert.True(t.Grid.IstZelleGewaehlt(2, 1));

		// Ein Klick auf eine andere einzelne Zelle meldet eine neue und eine weggefallene.
		var gemeldet = new List<(int, int)>();
		t.Grid.SelectionChanged += (_, e) => gemeldet.Add((e.Hinzugekommen, e.Weggefallen));
		k.Klicke(Mitte(t.Zelle(0, t.Name)));
		k.Klicke(Mitte(t.Zelle(2, t.Name)));
		Assert.Equal([(0, 7), (1, 1)], gemeldet);
	}

	[Fact]
	public void Export_schreibt_Zahlen_in_Json_als_Zahlen_grenzt_Felder_in_Csv_ein_und_lehnt_Anfuehrungszeichen_ab()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, new List<Person> { new("Anna \"A\"", 41, "Berlin, Mitte", true) });

		var json = new StringWriter();
		DataGridExport.Schreibe(t.Grid, json, DataGridExportFormat.Json, kultur: CultureInfo.InvariantCulture);
		Assert.Equal("[\r\n{\"Name\":\"Anna \\\"A\\\"\",\"Alter\":41,\"Stadt\":\"Berlin, Mitte\",\"Aktiv\":true}\r\n]\r\n", json.ToString());

		var csv = new StringWriter();
		DataGridExport.Schreibe(t.Grid, csv, DataGridExportFormat.Csv, mitKopf: false, kultur: CultureInfo.InvariantCulture);
		Assert.Equal("\"Anna \"\"A\"\"\",41,\"Berlin, Mitte\",True\r\n", csv.ToString());

		Assert.Throws<ArgumentException>(() => DataGridExport.Schreibe(t.Grid, new StringWriter(), DataGridExportFormat.Csv, trennzeichen: '"'));
	}

	[Fact]
	public void Eingefrorene_Spalten_bleiben_beim_waagrechten_Rollen_stehen()
	{
		using KopflosesFenster k = new();
		var t = new Tafel(k, Drei(), g => g.FrozenColumnCount = 1);
		k.Eingabe("groesse 200 300");
		double nameVorher = Mitte(t.Zelle(0, t.Name)).X;

		t.Grid.ScrollIntoView(0, t.Aktiv);
		k.Arbeite();

		Assert.True(t.Grid.Zeilenbereich.Offset.X > 0);
		Assert.Equal(nameVorher, Mitte(t.Zelle(0, t.Name)).X);
		Assert.Equal(100d, t.Grid.FrostBreite);
	}

	[Fact]
	public void Eine_neue_Zeilenquelle_laesst_die_bisherige_des_Aufrufers_weiter_melden()
	{
		var liste = new System.Collections.ObjectModel.ObservableCollection<Person>(Drei());
		var eigene = Zeilenquelle.Aus(liste);
		using KopflosesFenster k = new();
		var t = new Tafel(k, null, g => g.Zeilenquelle = eigene);
		var gemeldet = 0;
		eigene.Geaendert += _ => gemeldet++;

		t.Grid.Zeilenquelle = null;
		liste.Add(new Person("Dora", 30, "Bonn", false));
		k.Arbeite();

		Assert.Equal(1, gemeldet);
	}
}

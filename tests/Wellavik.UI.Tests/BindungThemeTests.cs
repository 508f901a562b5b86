using System.ComponentModel;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Reaktiv;
using Wellavik.UI.Themes;
using Xunit;

namespace Wellavik.UI.Tests;

public class BindungThemeTests
{
	/// <summary>Ein Element mit einer Texteigenschaft als Ziel der Bindungen.</summary>
	private sealed class Anzeige : FrameworkElement
	{
		public static readonly WellavikProperty<string?> TextProperty = WellavikProperty.Register<Anzeige, string?>(
			"Text", new PropertyMetadata<string?>(null));

		public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
	}

	private sealed class Adresse : INotifyPropertyChanged
	{
		private string _ort = "";

		public event PropertyChangedEventHandler? PropertyChanged;

		public string Ort
		{
			get => _ort;
			set { _ort = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ort))); }
		}
	}

	private sealed class Person : INotifyPropertyChanged
	{
		private Adresse? _adresse;

		public event PropertyChangedEventHandler? PropertyChanged;

		public Adresse? Adresse
		{
			get => _adresse;
			set { _adresse = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Adresse))); }
		}
	}

	/// <summary>Zeigt den Ort in Großbuchstaben und schreibt ihn klein zurück.</summary>
	private sealed class Gross : IValueConverter<string, string?>
	{
		public string? Convert(string wert) => wert.ToUpperInvariant();
		public string ConvertBack(string? wert) => (wert ?? "").ToLowerInvariant();
	}

	private static IBindingPath<Person, string> OrtPfad() =>
		BindingPath.Stufe<Person, Adresse>("Adresse", p => p.Adresse!)
			.Dann(BindingPath.Stufe<Adresse, string>("Ort", a => a.Ort, (a, w) => a.Ort = w));

	/// <summary>Fängt die gemeldeten Ausnahmen während eines Tests ab und behandelt sie.</summary>
	private sealed class Meldungen : IDisposable
	{
		public readonly List<Exception> Liste = [];
		private readonly EventHandler<UnbehandelteAusnahmeEventArgs> _handler;

		public Meldungen()
		{
			_handler = (_, e) => { lock (Liste) Liste.Add(e.Ausnahme); e.Handled = true; };
			Anwendung.UnhandledException += _handler;
		}

		public void Dispose() => Anwendung.UnhandledException -= _handler;
	}

	// ---- Bindungen ---------------------------------------------------------------------

	[Fact]
	public void Bindung_ueber_zwei_Stufen_mit_Konverter_folgt_der_Quelle_und_schreibt_zweiseitig_zurueck()
	{
		var person = new Person { Adresse = new Adresse { Ort = "Berlin" } };
		var anzeige = new Anzeige();
		anzeige.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(OrtPfad().Mit(new Gross()))
		{
			Source = person,
			Mode = BindingMode.TwoWay,
		});
		Assert.Equal("BERLIN", anzeige.Text);

		person.Adresse!.Ort = "Köln";
		Assert.Equal("KÖLN", anzeige.Text);

		// Die ersetzte Zwischenstufe wird neu abonniert, die alte nicht mehr.
		var alt = person.Adresse;
		person.Adresse = new Adresse { Ort = "Bonn" };
		Assert.Equal("BONN", anzeige.Text);
		alt.Ort = "Essen";
		Assert.Equal("BONN", anzeige.Text);

		anzeige.Text = "HAMBURG";
		Assert.Equal("hamburg", person.Adresse.Ort);
	}

	[Fact]
	public void OneWay_schreibt_nicht_zurueck_und_OneTime_folgt_nicht()
	{
		var person = new Person { Adresse = new Adresse { Ort = "Ulm" } };
		var einseitig = new Anzeige();
		einseitig.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(OrtPfad()) { Source = person, Mode = BindingMode.OneWay });
		var einmal = new Anzeige();
		einmal.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(OrtPfad()) { Source = person, Mode = BindingMode.OneTime });

		person.Adresse!.Ort = "Jena";
		Assert.Equal("Jena", einseitig.Text);
		Assert.Equal("Ulm", einmal.Text);

		einseitig.Text = "anders";
		Assert.Equal("Jena", person.Adresse.Ort);
	}

	[Fact]
	public void Ein_unterbrochener_Pfad_behaelt_den_Ersatzwert_und_ein_Fehler_im_Pfad_wird_gemeldet()
	{
		using var meldungen = new Meldungen();
		var person = new Person();
		var anzeige = new Anzeige();
		anzeige.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(OrtPfad()) { Source = person, FallbackValue = "unbekannt" });
		Assert.Equal("unbekannt", anzeige.Text);

		person.Adresse = new Adresse { Ort = "Kiel" };
		Assert.Equal("Kiel", anzeige.Text);
		person.Adresse = null;
		Assert.Equal("unbekannt", anzeige.Text);

		var kaputt = BindingPath.Stufe<Person, string?>("Gibtsnicht", _ => throw new InvalidOperationException("Gibtsnicht fehlt"));
		var zweite = new Anzeige();
		zweite.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(kaputt) { Source = person, FallbackValue = "leer" });
		Assert.Equal("leer", zweite.Text);
		Assert.Contains(meldungen.Liste, e => e.Message == "Gibtsnicht fehlt");
	}

	[Fact]
	public void Validierung_zeigt_den_Fehler_am_Ziel_und_laesst_die_Quelle_unveraendert()
	{
		var person = new Person { Adresse = new Adresse { Ort = "Trier" } };
		var anzeige = new Anzeige();
		anzeige.SetBinding(Anzeige.TextProperty, new Binding<Person, string?>(OrtPfad())
		{
			Source = person,
			Mode = BindingMode.TwoWay,
			Validierung = w => string.IsNullOrEmpty(w) ? "Der Ort fehlt." : null,
		});

		anzeige.Text = "";
		Assert.True(Validation.GetHasError(anzeige));
		Assert.Equal("Der Ort fehlt.", Validation.GetFehler(anzeige));
		Assert.Equal("Trier", person.Adresse!.Ort);

		anzeige.Text = "Worms";
		Assert.False(Validation.GetHasError(anzeige));
		Assert.Equal("Worms", person.Adresse.Ort);
	}

	[Fact]
	public void Fehlbedienungen_der_Bindung_werden_abgewiesen()
	{
		Assert.Throws<ArgumentOutOfRangeException>(() => new Binding<Person, string?>(OrtPfad()) { AncestorLevel = Binding<Person, string?>.MaxAncestorLevel + 1 });

		var beides = new Binding<Person, string?>(OrtPfad()) { Source = new Person(), AncestorLevel = 1 };
		Assert.Throws<InvalidOperationException>(() => new Anzeige().SetBinding(Anzeige.TextProperty, beides));

		IBindingPath<Person, Person> kette = BindingPath.Stufe<Person, Person>("Ich", p => p);
		for (var i = 1; i < 64; i++)
			kette = kette.Dann(BindingPath.Stufe<Person, Person>("Ich", p => p));
		Assert.Throws<ArgumentException>(() => kette.Dann(BindingPath.Stufe<Person, Person>("Ich", p => p)));
	}

	// ---- Reaktive Werte ----------------------------------------------------------------

	[Fact]
	public void Computed_rechnet_neu_und_meldet_nur_echte_Aenderungen()
	{
		var a = new State<int>(2);
		using var b = new Computed<int>(() => a.Value * 2, a);
		var gemeldet = new List<int>();
		b.ValueChanged += gemeldet.Add;
		Assert.Equal(4, b.Value);

		a.Value = 3;
		a.Value = 3;
		Assert.Equal(6, b.Value);
		Assert.Equal(new[] { 6 }, gemeldet);

		using var gerade = new Computed<bool>(() => a.Value % 2 == 0, a);
		var geradeGemeldet = 0;
		gerade.PropertyChanged += (_, _) => geradeGemeldet++;
		a.Value = 5;
		Assert.Equal(0, geradeGemeldet);
	}

	[Fact]
	public void Ein_Fehler_der_Berechnung_wird_gemeldet_und_der_letzte_Wert_bleibt()
	{
		using var meldungen = new Meldungen();
		var a = new State<int>(1);
		using var b = new Computed<int>(() => a.Value < 0 ? throw new ArgumentException("negativ") : a.Value, a);

		a.Value = -1;
		Assert.Equal(1, b.Value);
		Assert.Contains(meldungen.Liste, e => e.Message == "negativ");
	}

	[Fact]
	public void Ein_Kreis_aus_Wert_und_Ableitung_wird_nach_der_Hoechsttiefe_gemeldet_statt_endlos_zu_laufen()
	{
		using var meldungen = new Meldungen();
		var a = new State<int>(1);
		using var b = new Computed<int>(() => a.Value + 1, a);
		b.ValueChanged += neu => a.Value = neu;

		a.Value = 2;
		Assert.Contains(meldungen.Liste, e => e is InvalidOperationException && e.Message.Contains(SignalArgs.MaxMeldeTiefe.ToString()));
	}

	// ---- Themes ------------------------------------------------------------------------

	[Fact]
	public void Designsprache_folgt_Vorgabe_vor_Plattform_und_eine_unbekannte_Vorgabe_faellt_zurueck()
	{
		Assert.Equal(Designsprache.Adwaita, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.Linux, "ubuntu:GNOME")));
		Assert.Equal(Designsprache.Breeze, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.FreeBSD, "KDE")));
		Assert.Equal(Designsprache.Fluent, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.Windows)));
		Assert.Equal(Designsprache.Material, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.Linux, "GNOME", " material ")));
		Assert.Equal(Designsprache.Adwaita, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.Linux, "GNOME", "Gibtsnicht")));
		Assert.Equal(Designsprache.Adwaita, ThemeAuswahl.Erkenne(new PlattformMerkmale(Plattform.Linux, "GNOME", "HoherKontrast")));

		var vorher = Environment.GetEnvironmentVariable("WELLAVIK_UI_THEME");
		try
		{
			Environment.SetEnvironmentVariable("WELLAVIK_UI_THEME", "ios");
			Assert.Equal(Designsprache.IOS, ThemeAuswahl.Erkenne());
		}
		finally
		{
			Environment.SetEnvironmentVariable("WELLAVIK_UI_THEME", vorher);
		}
	}

	[Fact]
	public void Die_Themes_der_Sprachen_tragen_ihre_Spielart_und_sind_eingefroren()
	{
		var dunkel = ThemeAuswahl.Erzeuge(Designsprache.Adwaita, dunkel: true);
		Assert.Same(Adwaita.Dunkel, dunkel);
		Assert.True(dunkel.IstDunkel && dunkel.IstEingefroren);
		Assert.Equal(Designsprache.Adwaita, dunkel.Sprache);
		Assert.NotNull(dunkel.StilFuer(typeof(Button)));
		Assert.True(dunkel.Ressourcen.TryGet(Fluent.Farben.TextPrimaer, out var text));
		Assert.Equal(Color.FromRgb(255, 255, 255), Assert.IsType<SolidColorBrush>(text).Color);
		Assert.Throws<InvalidOperationException>(() => dunkel.SetzeStil(typeof(Button), new Style(typeof(Button))));

		var akzent = Color.FromRgb(0xE0, 0x1B, 0x24);
		var rot = Breeze.Erzeuge(false, akzent);
		Assert.Same(rot, Breeze.Erzeuge(false, akzent));
		Assert.True(rot.Ressourcen.TryGet(Fluent.Farben.Akzent, out var a));
		Assert.Equal(akzent, Assert.IsType<SolidColorBrush>(a).Color);
		Assert.Same(Breeze.Hell, Breeze.Erzeuge(false, Gestalt.StandardAkzent(Designsprache.Breeze, false)));
	}

	[Fact]
	public void Hoher_Kontrast_nimmt_die_Systemfarben_und_Fluent_mit_Kontrast_wird_hoher_Kontrast()
	{
		var schwarz = ThemeAuswahl.Erzeuge(Designsprache.Fluent, dunkel: true, kontrast: true);
		Assert.Same(HoherKontrast.Schwarz, schwarz);
		Assert.True(schwarz.IstKontrast);
		Assert.True(schwarz.Ressourcen.TryGet(Theme.Textfarbe, out var text));
		Assert.Equal(Systemfarben.SchwarzerKontrast.FensterText, Assert.IsType<SolidColorBrush>(text).Color);
		Assert.True(schwarz.Ressourcen.TryGet(ThemeFarben.Verweis, out var verweis));
		Assert.Equal(Systemfarben.SchwarzerKontrast.Verweis, Assert.IsType<SolidColorBrush>(verweis).Color);
	}

	[Fact]
	public void Ein_Theme_das_sich_beim_Aufbau_selbst_erzeugt_wird_abgewiesen()
	{
		Themespeicher.AufbauProbe = () => Material.Erzeuge(true, Color.FromRgb(1, 2, 3));
		try
		{
			Assert.Throws<InvalidOperationException>(() => Material.Erzeuge(false, Color.FromRgb(4, 5, 6)));
		}
		finally
		{
			Themespeicher.AufbauProbe = null;
		}
	}

	[Fact]
	public void Ressourcen_des_Elements_gehen_vor_denen_der_Vorfahren_und_die_vor_dem_Theme()
	{
		var unten = new Anzeige();
		var oben = new Border { Theme = Fluent.Dunkel, Child = unten };
		var eigen = new SolidColorBrush(Color.FromRgb(1, 1, 1));
		var vorfahr = new SolidColorBrush(Color.FromRgb(2, 2, 2));

		Assert.True(Fluent.Dunkel.Ressourcen.TryGet(Fluent.Farben.Akzent, out var ausTheme));
		Assert.Same(ausTheme, unten.FindResource(Fluent.Farben.Akzent));
		oben.Resources.Setze<Brush>(Fluent.Farben.Akzent, vorfahr);
		Assert.Same(vorfahr, unten.FindResource(Fluent.Farben.Akzent));
		unten.Resources.Setze<Brush>(Fluent.Farben.Akzent, eigen);
		Assert.Same(eigen, unten.FindResource(Fluent.Farben.Akzent));
	}

	[Fact]
	public void Ein_Steuerelement_ohne_eigene_Vorlage_erhaelt_den_Fluent_Look_und_eine_lokale_Vorlage_geht_vor()
	{
		var knopf = new Button { Theme = Fluent.Hell };
		knopf.Measure(new Size(200, 100));
		Assert.Same(Fluent.Hell.StilFuer(typeof(ButtonBase)), Fluent.Hell.StilFuer(typeof(Button)));
		Assert.NotNull(knopf.Template);
		Assert.IsType<Border>(knopf.Vorlagenteil("PART_Flaeche"));
		Assert.IsType<FluentRand>(knopf.Vorlagenteil("PART_Rand"));
		Assert.True(Fluent.Hell.Ressourcen.TryGet(Fluent.Farben.Flaeche, out var flaeche));
		Assert.Same(flaeche, knopf.Background);

		var eigene = ControlTemplate.Fuer<Button>((_, _) => new Border());
		var anders = new Button { Theme = Fluent.Hell, Template = eigene };
		anders.Measure(new Size(200, 100));
		Assert.Same(eigene, anders.Template);
		Assert.Null(anders.Vorlagenteil("PART_Flaeche"));

		knopf.Theme = Fluent.Dunkel;
		Assert.True(Fluent.Dunkel.Ressourcen.TryGet(Fluent.Farben.Flaeche, out var dunkel));
		Assert.Same(dunkel, knopf.Background);
	}

	[Fact]
	public void Hoher_Kontrast_zeigt_die_Eingaben_mit_Rand_in_den_Systemfarben()
	{
		using KopflosesFenster k = new();
		Systemfarben farben = Systemfarben.SchwarzerKontrast;
		TextBox feld = new() { Text = "Eingabe" };
		ToggleSwitch schalter = new() { Content = "Schalter" };
		ProgressBar balken = new() { Value = 60 };
		k.Zeige(new Window
		{
			Width = 400, Height = 300, Theme = HoherKontrast.Erzeuge(farben),
			Content = new StackPanel { Children = { feld, schalter, new Slider(), balken, new NumericUpDown() } }
		});

		Assert.NotNull(feld.Vorlagenteil("PART_Fokuslinie"));
		Border pille = Assert.IsType<Border>(schalter.Vorlagenteil("PART_Pille"));
		Assert.Equal(farben.FensterText, Assert.IsType<SolidColorBrush>(pille.BorderBrush).Color);
		Border anzeiger = Assert.IsType<Border>(balken.Vorlagenteil("PART_Indicator"));
		Assert.Equal(farben.Hervorhebung, Assert.IsType<SolidColorBrush>(anzeiger.Background).Color);
	}
}

using System.Globalization;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

public class BasisControlsTests
{
	/// <summary>Ein kopfloses Fenster von 500 × 400 mit den Elementen oben links untereinander; nach jeder Eingabe vergehen 16 ms, ein Bild.</summary>
	private static KopflosesFenster Fenster(params UIElement[] inhalt)
	{
		KopflosesFenster k = new() { Takt = 16 };
		var stapel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
		foreach (UIElement element in inhalt)
			stapel.Children.Add(element);
		k.Zeige(stapel, 500, 400);
		return k;
	}

	// ---- Schaltflächen ----

	[Fact]
	public void Button_klickt_mit_Zeiger_und_Leertaste_gesperrt_nicht()
	{
		var knopf = new Button { Content = "OK", Width = 80, Height = 30 };
		int klicks = 0;
		knopf.Click += (_, _) => klicks++;
		using var f = Fenster(knopf);

		f.Klicke(knopf);
		Assert.True(knopf.Focus());
		f.Eingabe("taste Space");
		Assert.Equal(2, klicks);

		knopf.IsEnabled = false;
		f.Klicke(knopf);
		Assert.Equal(2, klicks);
	}

	[Fact]
	public void RepeatButton_wiederholt_beim_Halten()
	{
		var knopf = new RepeatButton { Content = "+", Width = 40, Height = 30, Delay = 200, Interval = 100 };
		int klicks = 0;
		knopf.Click += (_, _) => klicks++;
		using var f = Fenster(knopf);

		f.Druecke(Mitte(knopf));
		for (int i = 0; i < 60; i++)
			f.Vor(16);
		f.Lasse(Mitte(knopf));

		Assert.InRange(klicks, 8, 10);
	}

	// ---- Verweisknopf ----

	[Fact]
	public void HyperlinkButton_fragt_an_und_gilt_als_besucht()
	{
		var verweis = new HyperlinkButton { Content = "Wellavik", NavigateUri = new Uri("https://example.org/") };
		Uri? angefragt = null;
		verweis.RequestNavigate += (_, e) => { angefragt = e.Uri; e.Handled = true; };
		using var f = Fenster(verweis);

		f.Klicke(verweis);

		Assert.Equal(new Uri("https://example.org/"), angefragt);
		Assert.True(verweis.IsVisited);
	}

	// ---- Klappknöpfe und Flyouts ----

	[Fact]
	public void Flyout_oeffnet_am_Knopf_und_schliesst_beim_Druck_daneben_ein_Teil_haengt_nur_an_einem_Knopf()
	{
		var knopf = new Button { Content = "Mehr", Width = 80, Height = 30 };
		var flyout = new Flyout { Content = new Button { Content = "Innen" } };
		knopf.Flyout = flyout;
		using var f = Fenster(knopf);

		f.Klicke(knopf);
		Assert.True(flyout.IsOpen);
		f.Eingabe("druecke 450 350", "lasse 450 350"); // ein Druck daneben schließt es
		Assert.False(flyout.IsOpen);

		var teil = new Border();
		_ = new SplitButton { Flyout = teil };
		Assert.Throws<InvalidOperationException>(() => new DropDownButton { Flyout = teil });
	}

	// ---- Umschalter und Optionen ----

	[Fact]
	public void RadioButton_schaltet_die_Gruppe_ueber_Container_hinweg_aus()
	{
		var a = new RadioButton { Content = "A", GroupName = "g" };
		var b = new RadioButton { Content = "B", GroupName = "g" };
		var c = new RadioButton { Content = "C" };
		var d = new RadioButton { Content = "D" };
		using var f = Fenster(new StackPanel { Children = { a, c, d } }, new Border { Child = b });
		a.IsChecked = true;
		c.IsChecked = true;

		f.Klicke(b);
		Assert.Equal([false, true, true], new[] { a.IsChecked == true, b.IsChecked == true, c.IsChecked == true });

		f.Klicke(d); // die namenlosen Geschwister sind eine eigene Gruppe
		Assert.Equal([true, false, true], new[] { b.IsChecked == true, c.IsChecked == true, d.IsChecked == true });
	}

	[Fact]
	public void CheckBox_dreistufig_geht_wahr_unbestimmt_falsch()
	{
		var kasten = new CheckBox { Content = "Drei", IsThreeState = true, IsChecked = false };
		using var f = Fenster(kasten);
		var stand = new List<bool?>();
		for (int i = 0; i < 3; i++)
		{
			f.Klicke(kasten);
			stand.Add(kasten.IsChecked);
		}
		Assert.Equal([true, null, false], stand);
	}

	// ---- Schieberegler ----

	[Fact]
	public void Slider_rastet_ein_und_folgt_der_Pfeiltaste()
	{
		var regler = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 2, IsSnapToTickEnabled = true, SmallChange = 1, Width = 200 };
		using var f = Fenster(regler);

		Assert.Equal(4, regler.Eingerastet(3.1));
		regler.Value = 4;
		Assert.True(regler.Focus());
		f.Eingabe("taste Right");
		Assert.Equal(6, regler.Value);
	}

	[Fact]
	public void RangeBase_weist_NaN_ab_und_zieht_Maximum_und_Wert_mit()
	{
		var regler = new Slider { Maximum = 10, Value = 5 };
		Assert.ThrowsAny<ArgumentException>(() => regler.Value = double.NaN);
		regler.Minimum = 20;
		Assert.Equal((20d, 20d), (regler.Maximum, regler.Value));
	}

	// ---- Bereichsregler ----

	[Fact]
	public void RangeSlider_haelt_den_Abstand_und_meldet_jede_Aenderung()
	{
		var regler = new RangeSlider { MinSeparation = 10, LowerValue = 20, UpperValue = 50 };
		int meldungen = 0;
		regler.ValuesChanged += (_, _) => meldungen++;

		regler.LowerValue = 80;

		Assert.Equal((40d, 50d), (regler.LowerValue, regler.UpperValue));
		Assert.Equal(1, meldungen);
	}

	// ---- Zahleneingabe ----

	[Fact]
	public void NumberBox_Rechne_rechnet_und_weist_Unsinn_ab()
	{
		var kultur = CultureInfo.InvariantCulture;
		Assert.Equal(14, NumberBox.Rechne("2*(3+4)", kultur));
		Assert.Equal(512, NumberBox.Rechne("2^3^2", kultur));
		Assert.Null(NumberBox.Rechne("2*(3", kultur));
		Assert.Null(NumberBox.Rechne(new string('(', 70) + "1" + new string(')', 70), kultur));
		Assert.Null(NumberBox.Rechne("1+" + new string('1', 1000), kultur));
	}

	[Fact]
	public void NumericUpDown_kappt_getippte_Zahl_und_folgt_den_Pfeilen_NumberBox_rechnet()
	{
		var drehfeld = new NumericUpDown { Width = 120 };
		var zahl = new NumberBox { AcceptsExpression = true, Width = 120 };
		using var f = Fenster(drehfeld, zahl);

		f.Klicke(Finde<TextBox>(drehfeld));
		f.Eingabe("taste A strg", "text 150", "taste Enter");
		Assert.Equal(100, drehfeld.Value);
		f.Eingabe("taste Down");
		Assert.Equal(99, drehfeld.Value);
		f.Eingabe("taste A strg", "text zwei", "taste Enter");
		Assert.Equal(99, drehfeld.Value);

		f.Klicke(Finde<TextBox>(zahl));
		f.Eingabe("text 2*(3+4)", "taste Enter");
		Assert.Equal(14, zahl.Value);
	}

	[Fact]
	public void ColorView_liest_Hex_und_behaelt_die_Farbe_bei_Unlesbarem()
	{
		var wahl = new ColorView { Layout = ColorViewLayout.Stacked, Width = 360 };
		var meldungen = new List<(Color Alt, Color Neu)>();
		wahl.ColorChanged += (_, e) => meldungen.Add((e.OldColor, e.NewColor));
		using var f = Fenster(wahl);
		Color vorher = wahl.Color;
		var hex = Finde<TextBox>(wahl, t => t.Automation.Name == Standardtexte.Text(Standardtext.Hexwert));

		f.Klicke(hex);
		f.Eingabe("taste A strg", "text #FF8000", "taste Tab");
		Assert.Equal(Color.FromRgb(255, 128, 0), wahl.Color);
		Assert.Equal([(vorher, Color.FromRgb(255, 128, 0))], meldungen);

		f.Klicke(hex);
		f.Eingabe("taste A strg", "text #GG12", "taste Tab");
		Assert.Equal(Color.FromRgb(255, 128, 0), wahl.Color);
	}

	// ---- DomainUpDown ----

	[Fact]
	public void DomainUpDown_springt_mit_Wrap_vom_ersten_zum_letzten()
	{
		var auswahl = new DomainUpDown { Wrap = true };
		foreach (string eintrag in new[] { "rot", "gruen", "blau" })
			auswahl.Items.Add(eintrag);
		auswahl.SelectedIndex = 0;

		auswahl.UpButton();
		Assert.Equal(2, auswahl.SelectedIndex);
		auswahl.DownButton();
		Assert.Equal(0, auswahl.SelectedIndex);
	}

	// ---- Bewertung ----

	[Fact]
	public void RatingBar_halber_Stern_per_Klick_erneuter_Klick_loescht()
	{
		var sterne = new RatingBar { StepSize = 0.5, IsClearEnabled = true };
		using var f = Fenster(sterne);
		double x = 2.25 / 5; // die linke Hälfte des dritten von fünf Sternen

		f.Klicke(Stelle(sterne, x, 0.5));
		Assert.Equal(2.5, sterne.Rating);
		f.Klicke(Stelle(sterne, x, 0.5));
		Assert.Equal(0, sterne.Rating);

		sterne.IsIndicator = true;
		f.Klicke(Stelle(sterne, x, 0.5));
		Assert.Equal(0, sterne.Rating);
	}

	// ---- Behälter, Chips, Abzeichen ----

	[Fact]
	public void Expander_klappt_mit_Enter_InfoBadge_kappt_PersonPicture_kuerzt()
	{
		var klappe = new Expander { Header = "Kopf", Content = "Inhalt" };
		using var f = Fenster(klappe);
		Assert.True(klappe.Focus());
		f.Eingabe("taste Enter");
		Assert.True(klappe.IsExpanded);

		Assert.Equal("99+", new InfoBadge { Value = 150, MaxValue = 99 }.Anzeige);
		Assert.Equal("AB", PersonPicture.InitialenAus("Anna Berg"));
	}

	[Fact]
	public void ChipGroup_Einzelwahl_loest_den_vorigen_und_haelt_den_letzten()
	{
		var eins = new Chip { Content = "Eins", IsCheckable = true };
		var zwei = new Chip { Content = "Zwei", IsCheckable = true };
		var gruppe = new ChipGroup { IsSelectionRequired = true };
		gruppe.Items.Add(eins);
		gruppe.Items.Add(zwei);
		using var f = Fenster(gruppe);

		f.Klicke(eins);
		f.Klicke(zwei);
		Assert.Equal([false, true], new[] { eins.IsChecked == true, zwei.IsChecked == true });
		Assert.Same(zwei, gruppe.SelectedItem);

		f.Klicke(zwei);
		Assert.True(zwei.IsChecked);
	}

	// ---- Farbwahl: die Rechnung darunter ----

	[Fact]
	public void HSV_und_RGB_gehen_hin_und_zurueck()
	{
		var orange = Color.FromRgb(255, 128, 0);
		var hsv = HsvColor.FromColor(orange);

		Assert.Equal(30, hsv.H, 0);
		Assert.Equal((1d, 1d), (hsv.S, hsv.V));
		Assert.Equal(orange, hsv.ToColor());
	}

	[Fact]
	public void Farbrechnung_begrenzt_den_Kanal_und_behaelt_den_Farbton_bei_Schwarz_und_Grau()
	{
		var orange = Color.FromRgb(255, 128, 0);
		var hsv = HsvColor.FromColor(orange);

		var (farbe, stand) = Farbrechnung.Setze(orange, hsv, ColorComponent.Hue, 400);
		Assert.Equal(359, stand.H);
		Assert.Equal(Color.FromRgb(255, 0, 4), farbe);

		var (schwarz, schwarzStand) = Farbrechnung.Setze(orange, hsv, ColorComponent.Red, 0);
		Assert.Equal(Color.FromRgb(0, 128, 0), schwarz);
		Assert.Equal(120, schwarzStand.H, 0);
		Assert.Equal((hsv.H, hsv.S), (Farbrechnung.Mitgenommen(Color.FromRgb(0, 0, 0), hsv).H, Farbrechnung.Mitgenommen(Color.FromRgb(0, 0, 0), hsv).S));
		Assert.Equal(hsv.H, Farbrechnung.Mitgenommen(Color.FromRgb(90, 90, 90), hsv).H);
	}

	[Fact]
	public void Farbrechnung_schreibt_Hex_mit_und_ohne_Alpha()
	{
		Span<char> puffer = stackalloc char[9];
		var farbe = Color.FromArgb(0x80, 255, 128, 0);

		Assert.Equal("#FF8000", puffer[..Farbrechnung.Hex(farbe, puffer, false)].ToString());
		Assert.Equal("#80FF8000", puffer[..Farbrechnung.Hex(farbe, puffer, true)].ToString());
		Assert.Equal(0, Farbrechnung.Hex(farbe, puffer[..8], true));
	}

	[Fact]
	public void Farbnamen_nennt_Ton_Helligkeit_und_Grau_in_der_Sprache()
	{
		Assert.Equal("Orange", Farbnamen.Name(HsvColor.FromColor(Color.FromRgb(255, 128, 0)), "de"));
		Assert.Equal(["Hellblau", "Light blue", "Bleu clair", "Blu chiaro"],
			new[] { "de", "en", "fr", "it" }.Select(s => Farbnamen.Name(HsvColor.FromHsv(240, 0.3, 0.9), s)));
		Assert.Equal("Dunkelrot", Farbnamen.Name(HsvColor.FromHsv(350, 1, 0.3), "de"));
		Assert.Equal("Hellgrau", Farbnamen.Name(HsvColor.FromHsv(0, 0.05, 0.8), "de"));
	}
}

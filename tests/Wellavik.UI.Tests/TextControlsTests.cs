using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;

namespace Wellavik.UI.Tests;

/// <summary>
/// Textsteuerelemente: TextBlock mit Inlines, Hyperlink, SelectableTextBlock, TextBox, PasswordBox,
/// MaskedTextBox, AutoCompleteBox, SearchBox und LinkLabel. Je Aufgabe ein Gang durch ein Fenster des
/// kopflosen Host, dann die Regeln darunter.
/// </summary>
public class TextControlsTests
{
	/// <summary>Ein kopfloses Fenster von 500 × 400 mit dem Inhalt in einem Stapel; nach jeder Eingabe vergehen 16 ms, ein Bild.</summary>
	private static KopflosesFenster Fenster(UIElement inhalt)
	{
		KopflosesFenster k = new() { Takt = 16 };
		var tafel = new StackPanel();
		tafel.Children.Add(inhalt);
		k.Zeige(tafel, 500, 400);
		return k;
	}

	/// <summary>Der Punkt im Fenster vor dem Zeichen <paramref name="index"/> eines TextBlock, halb in dessen Höhe.</summary>
	private static Point Bei(TextBlock block, int index)
	{
		for (double x = 0; x < block.Bounds.Width; x += 0.5)
			if (block.IndexBei(new Point(x, block.Bounds.Height / 2)) >= index)
				return block.LokalZuWurzel.Transform(new Point(x + 2, block.Bounds.Height / 2));
		throw new InvalidOperationException($"Kein Punkt für Zeichen {index}.");
	}

	// TextBlock -------------------------------------------------------------------------------------

	[Fact]
	public void TextBlock_setzt_Inlines_zusammen_bricht_um_und_kuerzt_mit_Auslassung()
	{
		var block = new TextBlock { Width = 100 };
		block.Inlines.Add(new Run("Hallo "));
		block.Inlines.Add(new Bold(new Run("fette")));
		block.Inlines.Add(new LineBreak());
		block.Inlines.Add(new Italic(new Run("Welt")));
		using var f = Fenster(block);
		Assert.Equal("Hallo fette\nWelt", block.AngezeigterText.Replace("\r\n", "\n").Replace('\u2028', '\n'));
		double zwei = block.Bounds.Height;

		block.Inlines.Clear();
		block.Text = "Ein recht langer Satz, der nicht in hundert Pixel passt";
		block.TextTrimming = TextTrimming.CharacterEllipsis;
		f.Vor(16);
		Assert.EndsWith("…", block.AngezeigterText);

		block.TextTrimming = TextTrimming.None;
		block.TextWrapping = TextWrapping.Wrap;
		f.Vor(16);
		Assert.True(block.Bounds.Height > zwei, $"{block.Bounds.Height} <= {zwei}");
	}

	[Fact]
	public void Ein_Inline_in_zwei_Sammlungen_oder_ein_Span_in_sich_selbst_wird_abgewiesen()
	{
		var run = new Run("x");
		new TextBlock().Inlines.Add(run);
		Assert.Throws<InvalidOperationException>(() => new TextBlock().Inlines.Add(run));

		var span = new Span();
		Assert.Throws<InvalidOperationException>(() => span.Inlines.Add(span));
	}

	// Hyperlink -------------------------------------------------------------------------------------

	[Fact]
	public void Hyperlink_oeffnet_https_ueber_den_Verweisoeffner_aber_kein_javascript_und_nicht_behandelt()
	{
		var geoeffnet = new List<Uri>();
		Func<Uri, bool>? vorher = Anwendung.VerweisOeffner;
		Anwendung.VerweisOeffner = u => { geoeffnet.Add(u); return true; };
		try
		{
			var link = new Hyperlink(new Run("Handbuch")) { NavigateUri = new Uri("https://example.org/handbuch") };
			var block = new TextBlock();
			block.Inlines.Add(link);
			using var f = Fenster(block);
			int klicks = 0;
			link.Click += (_, _) => klicks++;

			f.Klicke(Bei(block, 3));
			Assert.Equal([new Uri("https://example.org/handbuch")], geoeffnet);
			Assert.Equal(1, klicks);

			link.NavigateUri = new Uri("javascript:alert(1)");
			f.Klicke(Bei(block, 3));
			Assert.Single(geoeffnet);

			link.NavigateUri = new Uri("https://example.org/anders");
			link.RequestNavigate += (_, e) => e.Handled = true;
			f.Klicke(Bei(block, 3));
			Assert.Single(geoeffnet);
			Assert.Equal(3, klicks);
		}
		finally
		{
			Anwendung.VerweisOeffner = vorher;
		}
	}

	// SelectableTextBlock ---------------------------------------------------------------------------

	[Fact]
	public void SelectableTextBlock_waehlt_ein_Wort_per_Doppelklick_und_kopiert_es()
	{
		var block = new SelectableTextBlock { Text = "Hallo schöne Welt" };
		using var f = Fenster(block);
		Point p = Bei(block, 8);

		f.Klicke(p);
		f.Klicke(p);
		Assert.Equal("schöne", block.SelectedText);

		f.Eingabe("taste C strg");
		Assert.Equal("schöne", f.Host.Zwischenablage.LeseText());

		block.Select(10, -4);
		Assert.True(block.SelectionStart <= block.SelectionEnd);
		block.ClearSelection();
		Assert.False(block.Copy());
	}

	// TextBox ---------------------------------------------------------------------------------------

	[Fact]
	public void TextBox_nimmt_Tippen_an_und_nimmt_es_zurueck_und_wiederholt_es()
	{
		var box = new TextBox { Width = 300 };
		using var f = Fenster(box);
		f.Klicke(box);
		f.Tippe("abc");
		Assert.Equal("abc", box.Text);
		Assert.Equal(3, box.CaretIndex);

		f.Eingabe("taste Z strg");
		Assert.Equal("", box.Text);
		f.Eingabe("taste Y strg");
		Assert.Equal("abc", box.Text);
	}

	[Fact]
	public void TextBox_springt_wortweise_waehlt_bis_zum_Zeilenende_kopiert_schneidet_aus_und_fuegt_ein()
	{
		var box = new TextBox { Width = 300, Text = "eins zwei drei" };
		using var f = Fenster(box);
		f.Klicke(box);
		f.Eingabe("taste Home", "taste Right strg");
		Assert.Equal(5, box.CaretIndex);

		f.Eingabe("taste End umschalt");
		Assert.Equal("zwei drei", box.SelectedText);

		f.Eingabe("taste C strg");
		Assert.Equal("zwei drei", f.Host.Zwischenablage.LeseText());
		f.Host.Zwischenablage.SchreibeText("");

		f.Eingabe("taste X strg");
		Assert.Equal("eins ", box.Text);
		Assert.Equal("zwei drei", f.Host.Zwischenablage.LeseText());

		f.Eingabe("taste Home", "taste V strg");
		Assert.Equal("zwei dreieins ", box.Text);
	}

	[Fact]
	public void TextBox_schneidet_ueber_MaxLength_ab_und_verweigert_Eingaben_wenn_schreibgeschuetzt()
	{
		var box = new TextBox { Width = 300, MaxLength = 4 };
		using var f = Fenster(box);
		f.Klicke(box);
		f.Tippe("abcdef");
		Assert.Equal("abcd", box.Text);

		f.Host.Zwischenablage.SchreibeText("xyz");
		box.IsReadOnly = true;
		f.Tippe("g");
		f.Eingabe("taste V strg", "taste Back");
		Assert.Equal("abcd", box.Text);
		Assert.False(box.Paste());
	}

	// PasswordBox -----------------------------------------------------------------------------------

	[Fact]
	public void PasswordBox_zeigt_Punkte_haelt_das_Kennwort_und_gibt_es_nicht_an_die_Zwischenablage()
	{
		var box = new PasswordBox { Width = 200 };
		using var f = Fenster(box);
		int meldungen = 0;
		box.PasswordChanged += (_, _) => meldungen++;
		f.Klicke(box);
		f.Tippe("geheim");
		Assert.Equal("geheim", box.Password);
		Assert.Equal(6, meldungen);
		Assert.Equal(new string(box.PasswordChar, 6), box.AnzeigeText());

		f.Host.Zwischenablage.SchreibeText("vorher");
		f.Eingabe("taste A strg", "taste C strg", "taste X strg");
		Assert.Equal("vorher", f.Host.Zwischenablage.LeseText());
		Assert.Equal("geheim", box.Password);
	}

	// MaskedTextBox ---------------------------------------------------------------------------------

	[Fact]
	public void MaskedTextBox_nimmt_Ziffern_an_und_weist_einen_Buchstaben_mit_Lage_und_Grund_ab()
	{
		var box = new MaskedTextBox { Width = 200, Mask = "00/00/0000" };
		using var f = Fenster(box);
		var abgewiesen = new List<MaskInputRejectedEventArgs>();
		box.MaskInputRejected += (_, e) => abgewiesen.Add(e);
		f.Klicke(box);
		f.Eingabe("taste Home");
		f.Tippe("12a");

		Assert.Equal("12/__/____", box.AnzeigeText());
		Assert.Equal("12/  /", box.Text);
		MaskInputRejectedEventArgs fehler = Assert.Single(abgewiesen);
		Assert.Equal(3, fehler.Position);
		Assert.Equal(MaskedTextResultHint.DigitExpected, fehler.RejectionHint);
	}

	// AutoCompleteBox -------------------------------------------------------------------------------

	[Fact]
	public void AutoCompleteBox_schlaegt_nach_Filter_vor_und_uebernimmt_die_Wahl_mit_Enter()
	{
		var box = new AutoCompleteBox { Width = 200, ItemsSource = new[] { "Berlin", "Bern", "Bonn" }, MinimumPrefixLength = 1 };
		using var f = Fenster(box);
		f.Klicke(box);
		f.Tippe("Be");
		f.Vor(100);
		Assert.Equal(["Berlin", "Bern"], box.Vorschlaege);
		Assert.True(box.IsDropDownOpen);

		f.Eingabe("taste Down", "taste Down", "taste Enter");
		Assert.Equal("Bern", box.Text);
		Assert.Equal("Bern", box.SelectedItem);
		Assert.False(box.IsDropDownOpen);

		box.FilterMode = AutoCompleteFilterMode.Contains;
		box.Text = "";
		f.Tippe("nn");
		f.Vor(100);
		Assert.Equal(["Bonn"], box.Vorschlaege);

		box.ItemsSource = Enumerable.Range(0, 300).Select(i => "Bonn" + i).ToArray();
		box.ItemsSource = new[] { "Bonn" };
		Assert.Equal(["Bonn"], box.Vorschlaege);
	}

	[Fact]
	public void AutoCompleteBox_oeffnet_unter_der_Mindestlaenge_nichts_und_Esc_stellt_den_getippten_Text_her()
	{
		var box = new AutoCompleteBox { Width = 200, ItemsSource = new[] { "Berlin", "Bern", "Bonn" }, MinimumPrefixLength = 2 };
		using var f = Fenster(box);
		f.Klicke(box);
		f.Tippe("B");
		f.Vor(100);
		Assert.False(box.IsDropDownOpen);

		f.Tippe("o");
		f.Vor(100);
		Assert.True(box.IsDropDownOpen);
		f.Eingabe("taste Down", "taste Escape");
		Assert.Equal("Bo", box.Text);
		Assert.Null(box.SelectedItem);
		Assert.False(box.IsDropDownOpen);
	}

	// SearchBox -------------------------------------------------------------------------------------

	[Fact]
	public void SearchBox_meldet_nach_der_Verzoegerung_einmal_sendet_mit_Enter_und_leert_mit_dem_Knopf()
	{
		var box = new SearchBox { Width = 200, SearchDelay = 300 };
		using var f = Fenster(box);
		int geaendert = 0, geleert = 0;
		var gesendet = new List<string>();
		box.SearchChanged += (_, _) => geaendert++;
		box.SearchCleared += (_, _) => geleert++;
		box.QuerySubmitted += (_, e) => gesendet.Add(e.QueryText);
		f.Klicke(box);
		f.Tippe("abc");
		Assert.Equal(0, geaendert);
		f.Vor(400);
		Assert.Equal(1, geaendert);

		f.Eingabe("taste Enter");
		Assert.Equal(["abc"], gesendet);

		f.Klicke(box.Loeschknopf!);
		Assert.Equal("", box.Text);
		Assert.Equal(1, geleert);

		f.Tippe("xy");
		f.Eingabe("taste A strg", "taste Back");
		Assert.Equal(2, geleert);
	}

	// LinkLabel -------------------------------------------------------------------------------------

	[Fact]
	public void LinkLabel_meldet_nur_den_Klick_auf_den_Verweisbereich()
	{
		var etikett = new LinkLabel { Text = "Siehe Handbuch", LinkArea = new LinkArea(6, 8), HorizontalAlignment = HorizontalAlignment.Left };
		using var f = Fenster(etikett);
		var geklickt = new List<LinkLabel.Link>();
		etikett.LinkClicked += (_, e) => geklickt.Add(e.Link);

		Point links = etikett.LokalZuWurzel.Transform(new Point(3, etikett.Bounds.Height / 2));
		f.Klicke(links);
		Assert.Empty(geklickt);

		Point rechts = etikett.LokalZuWurzel.Transform(new Point(etikett.Bounds.Width - 5, etikett.Bounds.Height / 2));
		f.Klicke(rechts);
		LinkLabel.Link link = Assert.Single(geklickt);
		Assert.Equal(6, link.Start);
		Assert.Equal(8, link.Length);

		Assert.Throws<ArgumentOutOfRangeException>(() => etikett.LinkArea = new LinkArea(-1, 3));
		Assert.Throws<ArgumentOutOfRangeException>(() => etikett.Links.Add(2, -1));
	}

	// Regeln darunter -------------------------------------------------------------------------------

	[Fact]
	public void Wortgrenzen_springen_ueber_Woerter_und_Satzzeichen()
	{
		long zaehler = 0;
		ReadOnlySpan<char> text = "eins, zwei  drei";
		Assert.Equal(4, Wortgrenzen.NaechstesWort(text, 0, ref zaehler));
		Assert.Equal(6, Wortgrenzen.NaechstesWort(text, 4, ref zaehler));
		Assert.Equal(12, Wortgrenzen.NaechstesWort(text, 6, ref zaehler));
		Assert.Equal(6, Wortgrenzen.VorigesWort(text, 12, ref zaehler));
		Assert.Equal(4, Wortgrenzen.VorigesWort(text, 6, ref zaehler));
		Assert.Equal(0, Wortgrenzen.VorigesWort(text, 3, ref zaehler));
		Assert.Equal((6, 10), Wortgrenzen.WortBei(text, 8, ref zaehler));
		Assert.Equal(2, Wortgrenzen.NaechsteGrenze("e\u0301x", 0));
	}

	[Fact]
	public void Hyperlink_der_sich_im_Click_selbst_ausloest_endet_nach_der_Hoechsttiefe_und_relative_Adressen_bleiben_zu()
	{
		var geoeffnet = new List<Uri>();
		Func<Uri, bool>? vorher = Anwendung.VerweisOeffner;
		Anwendung.VerweisOeffner = u => { geoeffnet.Add(u); return true; };
		try
		{
			var link = new Hyperlink(new Run("x")) { NavigateUri = new Uri("hilfe/seite.html", UriKind.Relative) };
			int klicks = 0;
			link.Click += (_, _) => { klicks++; link.Loese(); };
			link.Loese();
			Assert.Equal(Hyperlink.MaxSchachtelung, klicks);
			Assert.Empty(geoeffnet);
		}
		finally
		{
			Anwendung.VerweisOeffner = vorher;
		}
	}

	[Fact]
	public void SelectableTextBlock_laesst_das_Kopieren_im_Ereignis_abbrechen()
	{
		var block = new SelectableTextBlock { Text = "Hallo Welt" };
		using var f = Fenster(block);
		f.Host.Zwischenablage.SchreibeText("vorher");
		block.CopyingToClipboard += (_, e) => e.Handled = true;
		block.SelectAll();
		Assert.False(block.Copy());
		Assert.Equal("vorher", f.Host.Zwischenablage.LeseText());
	}

	[Fact]
	public void AutoCompleteBox_filtert_nach_Gross_und_Kleinschreibung_Gleichheit_eigenem_Filter_und_gar_nicht()
	{
		var box = new AutoCompleteBox { Width = 200, ItemsSource = new[] { "Berlin", "Bern", "Bonn", "bern" }, MinimumPrefixLength = 1 };
		using var f = Fenster(box);
		f.Klicke(box);
		IReadOnlyList<object> Vorschlaege(string text)
		{
			box.Text = "";
			f.Tippe(text);
			f.Vor(100);
			return box.Vorschlaege;
		}

		box.FilterMode = AutoCompleteFilterMode.StartsWithCaseSensitive;
		Assert.Equal(["bern"], Vorschlaege("be"));
		box.FilterMode = AutoCompleteFilterMode.EqualsOrdinal;
		Assert.Equal(["Bern", "bern"], Vorschlaege("BERN"));
		box.TextFilter = (suche, text) => text!.EndsWith(suche, StringComparison.Ordinal);
		Assert.Equal(AutoCompleteFilterMode.Custom, box.FilterMode);
		Assert.Equal(["Bonn"], Vorschlaege("nn"));
		box.ItemFilter = null;
		Assert.Equal(4, Vorschlaege("x").Count);
	}

	[Fact]
	public void TextPuffer_fasst_fortlaufendes_Tippen_zu_einem_Schritt_und_trennt_nach_einem_Sprung()
	{
		var puffer = new TextPuffer();
		foreach (char c in "ab")
			puffer.Ersetze([c], AenderungsArt.Tippen);
		puffer.Waehle(0, 0);
		puffer.Ersetze("x", AenderungsArt.Tippen);
		Assert.Equal("xab", puffer.ToString());

		Assert.True(puffer.Rueckgaengig());
		Assert.Equal("ab", puffer.ToString());
		Assert.True(puffer.Rueckgaengig());
		Assert.Equal("", puffer.ToString());
		Assert.False(puffer.KannRueckgaengig);

		puffer.Wiederholen();
		puffer.Ersetze("c", AenderungsArt.Tippen);
		Assert.False(puffer.KannWiederholen);
		Assert.Equal("abc", puffer.ToString());

		// Eingefügtes bildet je einen eigenen Schritt.
		puffer.Ersetze("yz");
		puffer.Ersetze("w");
		puffer.Rueckgaengig();
		Assert.Equal("abcyz", puffer.ToString());
	}

	[Fact]
	public void MaskedTextBox_weist_eine_unbekannte_Maske_ab_und_traegt_Literale_und_Platzhalter()
	{
		var box = new MaskedTextBox { Mask = "LL-000", PromptChar = '#', TextMaskFormat = MaskFormat.IncludePromptAndLiterals };
		Assert.Equal("##-###", box.Text);
		box.Text = "ab1";
		Assert.Equal("ab-1##", box.Text);
		Assert.False(box.MaskCompleted);
		box.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
		Assert.Equal("ab1", box.Text);
		Assert.ThrowsAny<ArgumentException>(() => box.Mask = new string('0', MaskedTextBox.MaxMaskenLaenge + 1));
	}
}

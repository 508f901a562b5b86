using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Die Gestalt der Designsprachen: Schrift, Standardakzent, Grundfarben und Maße, nach denen die Themes
/// von Adwaita, Breeze, macOS, Material, iOS und hohem Kontrast gebaut werden. Alle Sprachen zeichnen ihre
/// Steuerelemente mit den Fluent-Vorlagen; sie unterscheiden sich in Palette, Akzent, Schrift und Maßen.
/// </summary>
internal static class Gestalt
{
	/// <summary>Die festen Merkmale einer Designsprache.</summary>
	/// <param name="Schrift">Die Standardschrift.</param>
	/// <param name="Genauigkeit">Die Grundgröße der Schrift in DIP, auf die die Texte gesetzt werden.</param>
	/// <param name="Eckenradius">Der Eckenradius der Schaltflächen und Felder.</param>
	/// <param name="Hoehe">Die Mindesthöhe der Schaltflächen und Felder.</param>
	internal readonly record struct Sprachmerkmale(string Schrift, double Genauigkeit, double Eckenradius, double Hoehe);

	/// <summary>Die Grundfarben einer Spielart, aus denen alle Farbschlüssel abgeleitet werden.</summary>
	private readonly record struct Palette(Color Fenster, Color Flaeche, Color Text, Color Akzent);

	/// <summary>Die Merkmale der Designsprache; eine unbekannte Sprache erhält die von Fluent.</summary>
	internal static Sprachmerkmale Merkmale(Designsprache sprache) => sprache switch
	{
		Designsprache.Adwaita => new("Cantarell", 14.67, 6, 34),
		Designsprache.Breeze => new("Noto Sans", 13.33, 3, 30),
		Designsprache.MacOS => new("SF Pro Text", 13, 5, 22),
		Designsprache.Material => new("Roboto", 14, 20, 40),
		Designsprache.IOS => new("SF Pro Text", 17, 10, 44),
		Designsprache.HoherKontrast => new("Segoe UI", 14, 4, 32),
		_ => new("Segoe UI Variable", 14, 4, 32),
	};

	/// <summary>Der Standardakzent der Designsprache in der hellen oder dunklen Spielart.</summary>
	internal static Color StandardAkzent(Designsprache sprache, bool dunkel) => sprache switch
	{
		Designsprache.Adwaita => dunkel ? Color.FromRgb(0x78, 0xAE, 0xED) : Color.FromRgb(0x35, 0x84, 0xE4),
		Designsprache.Breeze => dunkel ? Color.FromRgb(0x3D, 0xAE, 0xE9) : Color.FromRgb(0x3D, 0xAE, 0xE9),
		Designsprache.MacOS or Designsprache.IOS => dunkel ? Color.FromRgb(0x0A, 0x84, 0xFF) : Color.FromRgb(0x00, 0x7A, 0xFF),
		Designsprache.Material => dunkel ? Color.FromRgb(0xD0, 0xBC, 0xFF) : Color.FromRgb(0x67, 0x50, 0xA4),
		_ => dunkel ? Fluent.AkzentDunkel : Fluent.AkzentHell,
	};

	/// <summary>Die Grundfarben der Designsprache ohne den Akzent.</summary>
	private static Palette Grundfarben(Designsprache sprache, bool dunkel, Color akzent) => sprache switch
	{
		Designsprache.Adwaita => dunkel
			? new(Color.FromRgb(0x24, 0x24, 0x24), Color.FromRgb(0x3A, 0x3A, 0x3A), Color.FromRgb(0xFF, 0xFF, 0xFF), akzent)
			: new(Color.FromRgb(0xFA, 0xFA, 0xFA), Color.FromRgb(0xEB, 0xEB, 0xEB), Color.FromArgb(0xCC, 0, 0, 0), akzent),
		Designsprache.Breeze => dunkel
			? new(Color.FromRgb(0x20, 0x23, 0x26), Color.FromRgb(0x29, 0x2C, 0x30), Color.FromRgb(0xFC, 0xFC, 0xFC), akzent)
			: new(Color.FromRgb(0xEF, 0xF0, 0xF1), Color.FromRgb(0xFC, 0xFC, 0xFC), Color.FromRgb(0x23, 0x26, 0x29), akzent),
		Designsprache.MacOS => dunkel
			? new(Color.FromRgb(0x1E, 0x1E, 0x1E), Color.FromRgb(0x3C, 0x3C, 0x3C), Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF), akzent)
			: new(Color.FromRgb(0xEC, 0xEC, 0xEC), Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromArgb(0xD9, 0, 0, 0), akzent),
		Designsprache.Material => dunkel
			? new(Color.FromRgb(0x14, 0x12, 0x18), Color.FromRgb(0x2B, 0x29, 0x30), Color.FromRgb(0xE6, 0xE0, 0xE9), akzent)
			: new(Color.FromRgb(0xFE, 0xF7, 0xFF), Color.FromRgb(0xF3, 0xED, 0xF7), Color.FromRgb(0x1D, 0x1B, 0x20), akzent),
		Designsprache.IOS => dunkel
			? new(Color.FromRgb(0x00, 0x00, 0x00), Color.FromRgb(0x1C, 0x1C, 0x1E), Color.FromRgb(0xFF, 0xFF, 0xFF), akzent)
			: new(Color.FromRgb(0xF2, 0xF2, 0xF7), Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x00, 0x00, 0x00), akzent),
		_ => dunkel
			? new(Color.FromRgb(0x20, 0x20, 0x20), Color.FromRgb(0x2D, 0x2D, 0x2D), Color.FromRgb(0xFF, 0xFF, 0xFF), akzent)
			: new(Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0xFB, 0xFB, 0xFB), Color.FromArgb(0xE4, 0, 0, 0), akzent),
	};

	/// <summary>
	/// Baut das Theme einer Designsprache: Grundfarben, Maße, Text, Vorlagen und Farbfamilien; mit
	/// <paramref name="kontrast"/> tragen Ränder und Nebentexte die volle Textfarbe. Das Theme ist eingefroren.
	/// </summary>
	internal static Theme Baue(Designsprache sprache, bool dunkel, Color? akzent, string familie, bool kontrast)
	{
		var theme = new Theme(sprache + (dunkel ? " dunkel" : " hell"))
		{
			Sprache = sprache,
			IstDunkel = dunkel,
			IstKontrast = kontrast
		};
		var r = theme.Ressourcen;
		TrageGrundfarben(r, Grundfarben(sprache, dunkel, akzent ?? StandardAkzent(sprache, dunkel)), dunkel, kontrast);
		TrageMasse(r, sprache);
		TrageText(r, familie, Merkmale(sprache).Genauigkeit);
		FluentVorlagen.Trage(theme);
		TrageFamilien(theme, null);
		FluentEingabe.Trage(theme);
		theme.Einfrieren();
		return theme;
	}

	/// <summary>Belegt die Fluent-Farbschlüssel aus den Grundfarben einer Spielart.</summary>
	private static void TrageGrundfarben(ResourceDictionary r, Palette p, bool dunkel, bool kontrast)
	{
		var text = p.Text with { A = 255 };
		var aufAkzent = Hell(p.Akzent) ? Color.FromRgb(0, 0, 0) : Color.FromRgb(255, 255, 255);
		S(r, Fluent.Farben.TextPrimaer, p.Text);
		S(r, Fluent.Farben.TextSekundaer, kontrast ? text : Deckung(text, 0x9E));
		S(r, Fluent.Farben.TextAus, Deckung(text, 0x5C));
		S(r, Fluent.Farben.FensterHintergrund, p.Fenster);
		S(r, Fluent.Farben.Flaeche, p.Flaeche);
		S(r, Fluent.Farben.FlaecheUeber, Mische(p.Flaeche, text, 0.05));
		S(r, Fluent.Farben.FlaecheGedrueckt, Mische(p.Flaeche, text, 0.10));
		S(r, Fluent.Farben.FlaecheAus, Deckung(p.Flaeche, 0x4D));
		S(r, Fluent.Farben.Rand, kontrast ? text : Deckung(text, 0x12));
		S(r, Fluent.Farben.RandUnten, kontrast ? text : Deckung(text, 0x29));
		S(r, Fluent.Farben.RandStark, kontrast ? text : Deckung(text, 0x72));
		S(r, Fluent.Farben.RandStarkAus, Deckung(text, 0x38));
		S(r, Fluent.Farben.AltFlaeche, Deckung(text, 0x06));
		S(r, Fluent.Farben.AltUeber, Deckung(text, 0x0F));
		S(r, Fluent.Farben.AltGedrueckt, Deckung(text, 0x18));
		S(r, Fluent.Farben.Akzent, p.Akzent);
		S(r, Fluent.Farben.AkzentUeber, Deckung(p.Akzent, 0xE6));
		S(r, Fluent.Farben.AkzentGedrueckt, Deckung(p.Akzent, 0xCC));
		S(r, Fluent.Farben.AkzentAus, Deckung(text, 0x38));
		S(r, Fluent.Farben.AkzentRand, Color.FromArgb(0x14, 255, 255, 255));
		S(r, Fluent.Farben.AkzentRandUnten, Color.FromArgb(dunkel ? (byte)0x24 : (byte)0x66, 0, 0, 0));
		S(r, Fluent.Farben.TextAufAkzent, aufAkzent);
		S(r, Fluent.Farben.TextAufAkzentAus, Deckung(aufAkzent, 0x87));
		S(r, Fluent.Farben.FokusAussen, text);
		S(r, Fluent.Farben.FokusInnen, Deckung(p.Fenster, 0xB3));
		S(r, Fluent.Farben.ToolTipFlaeche, p.Flaeche with { A = 255 });
		S(r, Fluent.Farben.ToolTipRand, kontrast ? text : Deckung(text, 0x12));
		S(r, Fluent.Farben.LeisteFlaeche, Deckung(p.Fenster, 0xE6));
		S(r, Fluent.Farben.EingabeAktiv, dunkel ? Mische(p.Fenster, Color.FromRgb(0, 0, 0), 0.15) : Color.FromRgb(255, 255, 255));
		S(r, Fluent.Farben.Kritisch, dunkel ? Color.FromRgb(0xFF, 0x99, 0xA4) : Color.FromRgb(0xC4, 0x2B, 0x1C));
		S(r, Fluent.Farben.Erfolg, dunkel ? Color.FromRgb(0x6C, 0xCB, 0x5F) : Color.FromRgb(0x0F, 0x7B, 0x0F));
		S(r, Fluent.Farben.Warnung, dunkel ? Color.FromRgb(0xFC, 0xE1, 0x00) : Color.FromRgb(0x9D, 0x5D, 0x00));
		S(r, Fluent.Farben.KnopfFlaeche, p.Flaeche with { A = 255 });

		S(r, ThemeFarben.RandUeber, kontrast ? p.Akzent : Deckung(text, 0x1F));
		S(r, ThemeFarben.SchaltflaecheText, p.Text);
		S(r, ThemeFarben.QuickInfoText, p.Text);
		S(r, ThemeFarben.LeisteGriff, Deckung(text, 0x72));
		TrageAllgemein(r);
	}

	/// <summary>
	/// Belegt die Fluent-Farbschlüssel aus einer Palette von Systemfarben: jede Fläche, jeder Rand und jeder Text
	/// trägt eine der acht Farben voll deckend.
	/// </summary>
	internal static void TrageKontrast(ResourceDictionary r, Systemfarben f)
	{
		S(r, Fluent.Farben.TextPrimaer, f.FensterText);
		S(r, Fluent.Farben.TextSekundaer, f.FensterText);
		S(r, Fluent.Farben.TextAus, f.TextAus);
		S(r, Fluent.Farben.FensterHintergrund, f.Fenster);
		S(r, Fluent.Farben.Flaeche, f.Schaltflaeche);
		S(r, Fluent.Farben.FlaecheUeber, f.Schaltflaeche);
		S(r, Fluent.Farben.FlaecheGedrueckt, f.Schaltflaeche);
		S(r, Fluent.Farben.FlaecheAus, f.Fenster);
		S(r, Fluent.Farben.Rand, f.SchaltflaecheText);
		S(r, Fluent.Farben.RandUnten, f.SchaltflaecheText);
		S(r, Fluent.Farben.RandStark, f.FensterText);
		S(r, Fluent.Farben.RandStarkAus, f.TextAus);
		S(r, Fluent.Farben.AltFlaeche, f.Fenster);
		S(r, Fluent.Farben.AltUeber, f.Fenster);
		S(r, Fluent.Farben.AltGedrueckt, f.Fenster);
		S(r, Fluent.Farben.Akzent, f.Hervorhebung);
		S(r, Fluent.Farben.AkzentUeber, f.Hervorhebung);
		S(r, Fluent.Farben.AkzentGedrueckt, f.Hervorhebung);
		S(r, Fluent.Farben.AkzentAus, f.TextAus);
		S(r, Fluent.Farben.AkzentRand, f.Hervorhebung);
		S(r, Fluent.Farben.AkzentRandUnten, f.Hervorhebung);
		S(r, Fluent.Farben.TextAufAkzent, f.HervorhebungText);
		S(r, Fluent.Farben.TextAufAkzentAus, f.Fenster);
		S(r, Fluent.Farben.FokusAussen, f.FensterText);
		S(r, Fluent.Farben.FokusInnen, f.Fenster);
		S(r, Fluent.Farben.ToolTipFlaeche, f.Fenster);
		S(r, Fluent.Farben.ToolTipRand, f.FensterText);
		S(r, Fluent.Farben.LeisteFlaeche, f.Fenster);
		S(r, Fluent.Farben.EingabeAktiv, f.Fenster);
		S(r, Fluent.Farben.Kritisch, f.FensterText);
		S(r, Fluent.Farben.Erfolg, f.FensterText);
		S(r, Fluent.Farben.Warnung, f.FensterText);
		S(r, Fluent.Farben.KnopfFlaeche, f.Schaltflaeche);

		S(r, ThemeFarben.RandUeber, f.Hervorhebung);
		S(r, ThemeFarben.SchaltflaecheText, f.SchaltflaecheText);
		S(r, ThemeFarben.QuickInfoText, f.FensterText);
		S(r, ThemeFarben.LeisteGriff, f.FensterText);
		TrageAllgemein(r);
	}

	/// <summary>Die allgemeinen Schlüssel aus den Fluent-Farben: Text, Auswahl, Einfügemarke.</summary>
	private static void TrageAllgemein(ResourceDictionary r)
	{
		r.TryGet<Brush>(Fluent.Farben.TextPrimaer, out var text);
		r.TryGet<Brush>(Fluent.Farben.Akzent, out var akzent);
		r.TryGet<Brush>(Fluent.Farben.TextAufAkzent, out var aufAkzent);
		r.Setze(Theme.Textfarbe, text);
		r.Setze(TextBoxBase.AuswahlFarbe, akzent);
		r.Setze(TextBoxBase.AuswahlTextFarbe, aufAkzent);
		r.Setze(TextBoxBase.CaretFarbe, text);
	}

	/// <summary>Setzt Schriftfamilie und Schriftgröße des Themes.</summary>
	internal static void TrageText(ResourceDictionary r, string familie, double genauigkeit)
	{
		r.Setze(Theme.Schriftfamilie, familie);
		r.Setze(Theme.Schriftgroesse, genauigkeit);
	}

	/// <summary>
	/// Setzt die Maße der Designsprache: Ecken, Höhen und Abstände nach ihren Merkmalen, der Rest wie bei Fluent.
	/// </summary>
	internal static void TrageMasse(ResourceDictionary r, Designsprache sprache)
	{
		var m = Merkmale(sprache);
		var ecke = new CornerRadius(m.Eckenradius);
		bool kontrast = sprache == Designsprache.HoherKontrast;

		r.Setze(ThemeMasse.Eckenradius, ecke);
		r.Setze(ThemeMasse.Schaltflaechenhoehe, m.Hoehe);
		r.Setze(ThemeMasse.FeldHoehe, m.Hoehe);
		r.Setze(ThemeMasse.FeldRadius, ecke);
		r.Setze(ThemeMasse.FeldAbstand, new Thickness(10, 5, 6, 6));
		r.Setze(ThemeMasse.Innenabstand, new Thickness(11, 5, 11, 6));
		r.Setze(ThemeMasse.Randdicke, new Thickness(kontrast ? 2 : 1));
		r.Setze(ThemeMasse.Kaestchen, 20d);
		r.Setze(ThemeMasse.KaestchenRadius, new CornerRadius(Math.Min(m.Eckenradius, 4)));
		r.Setze(ThemeMasse.KreisRadius, new CornerRadius(10));
		r.Setze(ThemeMasse.KaestchenRand, new Thickness(kontrast ? 2 : 1));
		r.Setze(ThemeMasse.Punkt, 12d);
		r.Setze(ThemeMasse.AuswahlAbstand, new Thickness(8, 0, 0, 0));
		r.Setze(ThemeMasse.FokusDicke, 2d);
		r.Setze(ThemeMasse.FokusInnenDicke, 1d);
		r.Setze(ThemeMasse.FokusAbstand, 3d);
		r.Setze(ThemeMasse.Leistendicke, 12d);
		r.Setze(ThemeMasse.Griffdicke, 6d);
		r.Setze(ThemeMasse.GriffdickeUeber, 8d);
		r.Setze(ThemeMasse.GriffRadius, new CornerRadius(3));
		r.Setze(ThemeMasse.QuickInfoRadius, new CornerRadius(Math.Min(m.Eckenradius, 8)));
		r.Setze(ThemeMasse.QuickInfoAbstand, new Thickness(9, 6, 9, 8));
		r.Setze(ThemeMasse.QuickInfoSchrift, 12d);
		r.Setze(ThemeMasse.QuickInfoBreite, 320d);
		r.Setze(ThemeMasse.ZeileHoehe, m.Hoehe);
		r.Setze(ThemeMasse.ZeileAbstand, new Thickness(12, 0, 12, 0));
		r.Setze(ThemeMasse.ZeileRadius, ecke);
		r.Setze(ThemeMasse.BaumAbstand, new Thickness(4, 0, 12, 0));
		r.Setze(ThemeMasse.MenueAbstand, new Thickness(11, 0, 11, 0));
		r.Setze(ThemeMasse.Einrueckung, 16d);
		r.Setze(ThemeMasse.KlappRadius, ecke);
		r.Setze(ThemeMasse.KlappAbstand, new Thickness(12, 5, 0, 7));
		r.Setze(ThemeMasse.ReiterHoehe, m.Hoehe);
		r.Setze(ThemeMasse.GitterKopfHoehe, m.Hoehe);
		r.Setze(ThemeMasse.LeisteRadius, ecke);
		r.Setze(ThemeMasse.KarteRadius, new CornerRadius(m.Eckenradius * 2));
		r.Setze(ThemeMasse.BalkenAnzeiger, 3d);
		r.Setze(ThemeMasse.ChipHoehe, m.Hoehe);
		r.Setze(ThemeMasse.ChipRadius, ecke);
		r.Setze(ThemeMasse.SegmentHoehe, m.Hoehe);
		r.Setze(ThemeMasse.SegmentRadius, ecke);
		r.Setze(ThemeMasse.SuchfeldEckenRadius, ecke);
		r.Setze(ThemeMasse.FarbreglerHoehe, 12d);
		r.Setze(ThemeMasse.FarbreglerRadius, new CornerRadius(6));
		r.Setze(ThemeMasse.KalenderZelle, 40d);
		r.Setze(ThemeMasse.TeilerGriffLaenge, 24d);
	}

	/// <summary>
	/// Belegt die Farbfamilien der Steuerelemente (Andocken, Chips, Segmente, Kalender, Dialoge, Code, Listen …)
	/// aus den schon gesetzten Fluent-Farben des Themes; mit <paramref name="farben"/> aus den Systemfarben
	/// des hohen Kontrasts, voll deckend.
	/// </summary>
	internal static void TrageFamilien(Theme theme, Systemfarben? farben)
	{
		var r = theme.Ressourcen;
		bool d = theme.IstDunkel;
		Color text = Lies(r, Fluent.Farben.TextPrimaer), sekundaer = Lies(r, Fluent.Farben.TextSekundaer), aus = Lies(r, Fluent.Farben.TextAus);
		Color fenster = Lies(r, Fluent.Farben.FensterHintergrund), flaeche = Lies(r, Fluent.Farben.Flaeche);
		Color ueber = Lies(r, Fluent.Farben.FlaecheUeber), gedrueckt = Lies(r, Fluent.Farben.FlaecheGedrueckt);
		Color rand = Lies(r, Fluent.Farben.Rand), randStark = Lies(r, Fluent.Farben.RandStark);
		Color akzent = Lies(r, Fluent.Farben.Akzent), aufAkzent = Lies(r, Fluent.Farben.TextAufAkzent);
		Color kritisch = Lies(r, Fluent.Farben.Kritisch), warnung = Lies(r, Fluent.Farben.Warnung), erfolg = Lies(r, Fluent.Farben.Erfolg);
		Color karte = Lies(r, Fluent.Farben.ToolTipFlaeche), verweis = akzent;
		Color zeileUeber = Deckung(text, 0x0F), zeileGewaehlt = Deckung(text, 0x0A), leicht = Deckung(text, 0x08);
		Color info = akzent;
		if (farben is { } f)
		{
			verweis = f.Verweis;
			zeileUeber = zeileGewaehlt = f.Hervorhebung;
			leicht = f.Fenster;
			info = f.FensterText;
		}
		Color auswahlText = farben is { } hk ? hk.HervorhebungText : text;

		// Andocken
		S(r, ThemeFarben.AndockTitelAktiv, akzent);
		S(r, ThemeFarben.AndockTitelAktivText, aufAkzent);
		S(r, ThemeFarben.AndockTitel, flaeche);
		S(r, ThemeFarben.AndockReiterGewaehlt, fenster);
		S(r, ThemeFarben.AndockLeiste, flaeche);
		r.Setze(ThemeFarben.AssistentKreise, true);

		// Chips und Segmente
		S(r, ThemeFarben.ChipFlaeche, flaeche);
		S(r, ThemeFarben.ChipFlaecheGewaehlt, akzent);
		S(r, ThemeFarben.ChipRand, rand);
		S(r, ThemeFarben.ChipRandGewaehlt, akzent);
		S(r, ThemeFarben.ChipText, text);
		S(r, ThemeFarben.ChipTextGewaehlt, aufAkzent);
		S(r, ThemeFarben.SegmentFlaeche, leicht);
		S(r, ThemeFarben.SegmentFlaecheGewaehlt, karte);
		S(r, ThemeFarben.SegmentRand, rand);
		S(r, ThemeFarben.SegmentText, sekundaer);
		S(r, ThemeFarben.SegmentTextGewaehlt, text);
		S(r, ThemeFarben.SegmentTrenner, rand);
		S(r, ThemeFarben.SegmentAuswahlFlaeche, akzent);
		S(r, ThemeFarben.SegmentAuswahlText, aufAkzent);
		S(r, ThemeFarben.SegmentPlatzhalterText, sekundaer);

		// Regler, Bewertung, Symbole
		S(r, ThemeFarben.BereichsreglerSpur, akzent);
		S(r, ThemeFarben.BereichsreglerSpurAus, aus);
		S(r, ThemeFarben.BereichsreglerBahn, randStark);
		S(r, ThemeFarben.BewertungStern, farben is null ? Color.FromRgb(0xFF, 0xB9, 0x00) : text);
		S(r, ThemeFarben.BewertungLeer, randStark);
		S(r, ThemeFarben.BewertungVorschau, akzent);
		S(r, ThemeFarben.BewertungAus, aus);
		S(r, ThemeFarben.Icon, sekundaer);
		S(r, ThemeFarben.IconAus, aus);

		// Code
		bool hk2 = farben is not null;
		S(r, ThemeFarben.CodeSchluesselwort, hk2 ? text : d ? Color.FromRgb(0x56, 0x9C, 0xD6) : Color.FromRgb(0x00, 0x00, 0xFF));
		S(r, ThemeFarben.CodeBezeichner, text);
		S(r, ThemeFarben.CodeZeichenkette, hk2 ? text : d ? Color.FromRgb(0xCE, 0x91, 0x78) : Color.FromRgb(0xA3, 0x15, 0x15));
		S(r, ThemeFarben.CodeZahl, hk2 ? text : d ? Color.FromRgb(0xB5, 0xCE, 0xA8) : Color.FromRgb(0x09, 0x86, 0x58));
		S(r, ThemeFarben.CodeKommentar, hk2 ? aus : d ? Color.FromRgb(0x6A, 0x99, 0x55) : Color.FromRgb(0x00, 0x80, 0x00));
		S(r, ThemeFarben.CodeOperator, text);
		S(r, ThemeFarben.CodeTyp, hk2 ? text : d ? Color.FromRgb(0x4E, 0xC9, 0xB0) : Color.FromRgb(0x26, 0x7F, 0x99));
		S(r, ThemeFarben.CodeFunktion, hk2 ? text : d ? Color.FromRgb(0xDC, 0xDC, 0xAA) : Color.FromRgb(0x79, 0x5E, 0x26));
		S(r, ThemeFarben.CodeVariable, hk2 ? text : d ? Color.FromRgb(0x9C, 0xDC, 0xFE) : Color.FromRgb(0x00, 0x10, 0x80));

		// Klappen, Diagramm, Dialoge
		S(r, ThemeFarben.DatumsklappeFlaeche, karte);
		S(r, ThemeFarben.DatumsklappeRand, rand);
		S(r, ThemeFarben.DiagrammKante, randStark);
		S(r, ThemeFarben.DiagrammAuswahl, akzent);
		S(r, ThemeFarben.DiagrammHintergrund, fenster);
		S(r, ThemeFarben.DialogFlaeche, karte);
		S(r, ThemeFarben.DialogRand, rand);
		S(r, ThemeFarben.DialogFussFlaeche, fenster);
		S(r, ThemeFarben.DialogAbdunklung, hk2 ? Color.Transparent : Color.FromArgb(0x4D, 0, 0, 0));
		S(r, ThemeFarben.SymbolInfo, info);
		S(r, ThemeFarben.SymbolWarnung, hk2 ? text : warnung);
		S(r, ThemeFarben.SymbolFehler, hk2 ? text : kritisch);
		S(r, ThemeFarben.SymbolFrage, info);
		S(r, ThemeFarben.DialogKopfbandBlau, hk2 ? akzent : Color.FromRgb(0x00, 0x5F, 0xB8));
		S(r, ThemeFarben.DialogKopfbandGrau, hk2 ? akzent : Color.FromRgb(0x5C, 0x5C, 0x5C));
		S(r, ThemeFarben.DialogKopfbandGelb, hk2 ? akzent : Color.FromRgb(0x9D, 0x5D, 0x00));
		S(r, ThemeFarben.DialogKopfbandRot, hk2 ? akzent : Color.FromRgb(0xC4, 0x2B, 0x1C));
		S(r, ThemeFarben.DialogKopfbandGruen, hk2 ? akzent : Color.FromRgb(0x0F, 0x7B, 0x0F));
		S(r, ThemeFarben.DialogKopfbandText, hk2 ? aufAkzent : Color.FromRgb(0xFF, 0xFF, 0xFF));

		// Felder, Griffe, Suchen, Walze
		S(r, ThemeFarben.DrehknopfFlaecheUeber, ueber);
		S(r, ThemeFarben.DrehknopfTrenner, rand);
		S(r, ThemeFarben.FeldRandFokus, akzent);
		S(r, ThemeFarben.GriffRand, rand);
		S(r, ThemeFarben.PlatzhalterText, sekundaer);
		S(r, ThemeFarben.FarbflaecheRand, rand);
		S(r, ThemeFarben.SuchfeldFlaeche, flaeche);
		S(r, ThemeFarben.SuchfeldRand, rand);
		S(r, ThemeFarben.SuchsymbolFarbe, sekundaer);
		S(r, ThemeFarben.LoeschknopfFarbe, sekundaer);
		S(r, ThemeFarben.WalzeAuswahlFlaeche, akzent);
		S(r, ThemeFarben.WalzeAuswahlText, aufAkzent);
		S(r, ThemeFarben.WalzeText, text);
		S(r, ThemeFarben.WalzeTextAus, aus);

		// Gitter
		S(r, ThemeFarben.GitterFlaeche, fenster);
		S(r, ThemeFarben.GitterLinie, rand);
		S(r, ThemeFarben.GitterKopf, flaeche);
		S(r, ThemeFarben.GitterKopfText, sekundaer);
		S(r, ThemeFarben.GitterKopfUeber, ueber);
		S(r, ThemeFarben.GitterKopfGedrueckt, gedrueckt);
		S(r, ThemeFarben.GitterZeileAbwechselnd, leicht);

		// Kalender
		S(r, ThemeFarben.KalenderFlaeche, karte);
		S(r, ThemeFarben.KalenderRand, rand);
		S(r, ThemeFarben.KalenderTitelText, text);
		S(r, ThemeFarben.KalenderWochentagText, text);
		S(r, ThemeFarben.KalenderTagText, text);
		S(r, ThemeFarben.KalenderAndererMonatText, sekundaer);
		S(r, ThemeFarben.KalenderTagUeber, zeileUeber);
		S(r, ThemeFarben.KalenderTagGedrueckt, gedrueckt);
		S(r, ThemeFarben.KalenderAuswahlFlaeche, Deckung(akzent, hk2 ? (byte)255 : (byte)0x24));
		S(r, ThemeFarben.KalenderAuswahlText, hk2 ? auswahlText : text);
		S(r, ThemeFarben.KalenderAuswahlRand, akzent);
		S(r, ThemeFarben.KalenderHeuteFlaeche, akzent);
		S(r, ThemeFarben.KalenderHeuteText, aufAkzent);
		S(r, ThemeFarben.KalenderHeuteRand, akzent);
		S(r, ThemeFarben.KalenderBereichFlaeche, Deckung(akzent, hk2 ? (byte)255 : (byte)0x14));
		S(r, ThemeFarben.KalenderGesperrtText, aus);
		S(r, ThemeFarben.KalenderWocheText, sekundaer);

		// Klappknöpfe, Umschalter, Zeilen
		S(r, ThemeFarben.KlappknopfTrenner, rand);
		S(r, ThemeFarben.KlappknopfKlappeFlaeche, karte);
		S(r, ThemeFarben.KlappknopfKlappeRand, rand);
		S(r, ThemeFarben.UmschaltknopfAn, akzent);
		S(r, ThemeFarben.ZeileUeber, zeileUeber);
		S(r, ThemeFarben.ZeileGewaehlt, zeileGewaehlt);
		S(r, ThemeFarben.ZeileGewaehltUeber, hk2 ? zeileGewaehlt : Deckung(text, 0x14));
		S(r, ThemeFarben.ZeileGewaehltText, auswahlText);
		S(r, ThemeFarben.ZeileFokus, zeileUeber);
		S(r, ThemeFarben.ZeileFokusText, hk2 ? auswahlText : text);
		S(r, ThemeFarben.ZeileMarke, akzent);
		S(r, ThemeFarben.KlappFlaeche, karte);
		S(r, ThemeFarben.KlappRand, rand);
		S(r, ThemeFarben.Trennlinie, rand);

		// Teiler, Textauswahl, Verweise, Vorschläge
		S(r, ThemeFarben.TeilerFlaeche, Color.Transparent);
		S(r, ThemeFarben.TeilerGriff, randStark);
		S(r, ThemeFarben.TeilerUeber, sekundaer);
		S(r, ThemeFarben.TeilerGedrueckt, akzent);
		S(r, ThemeFarben.TeilerVorschau, Deckung(akzent, hk2 ? (byte)255 : (byte)0x80));
		S(r, ThemeFarben.TextauswahlFlaeche, akzent);
		S(r, ThemeFarben.TextauswahlText, aufAkzent);
		S(r, ThemeFarben.TextauswahlFlaecheOhneFokus, hk2 ? akzent : Deckung(text, 0x29));
		S(r, ThemeFarben.Verweis, verweis);
		S(r, ThemeFarben.VerweisUeber, hk2 ? verweis : Deckung(verweis, 0xCC));
		S(r, ThemeFarben.VerweisGedrueckt, hk2 ? verweis : Deckung(verweis, 0x99));
		S(r, ThemeFarben.VerweisBesucht, hk2 ? verweis : d ? Color.FromRgb(0xC2, 0x9F, 0xFF) : Color.FromRgb(0x6B, 0x2F, 0xA8));
		S(r, ThemeFarben.VorschlagFlaeche, karte);
		S(r, ThemeFarben.VorschlagRand, rand);
		S(r, ThemeFarben.VorschlagTrefferText, akzent);
		S(r, ThemeFarben.TextGedrueckt, sekundaer);
	}

	/// <summary>Die Farbe eines schon gesetzten Vollfarbschlüssels; fehlt er, durchsichtig.</summary>
	private static Color Lies(ResourceDictionary r, RessourcenSchluessel<Brush> k)
		=> r.TryGet<Brush>(k, out var b) && b is SolidColorBrush s ? s.Color : Color.Transparent;

	private static void S(ResourceDictionary r, RessourcenSchluessel<Brush> k, Color farbe) => r.Setze<Brush>(k, new SolidColorBrush(farbe));

	/// <summary>Die Farbe mit der angegebenen Deckkraft.</summary>
	private static Color Deckung(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

	/// <summary>Mischt <paramref name="b"/> zum Anteil <paramref name="t"/> in <paramref name="a"/>; die Deckkraft bleibt die von a.</summary>
	private static Color Mische(Color a, Color b, double t)
	{
		static byte M(byte x, byte y, double t) => (byte)Math.Round(x + (y - x) * t);
		return Color.FromArgb(a.A, M(a.R, b.R, t), M(a.G, b.G, t), M(a.B, b.B, t));
	}

	/// <summary>Ob die Farbe hell genug für dunklen Text ist.</summary>
	private static bool Hell(Color c) => 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B >= 160;
}

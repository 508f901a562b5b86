using System.Globalization;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;
using Xunit;
using static Wellavik.UI.Tests.KopflosesFenster;
using Calendar = Wellavik.UI.Controls.Calendar;

namespace Wellavik.UI.Tests;

/// <summary>
/// Datum und Zeit: Calendar, MonthCalendar, DatePicker, TimePicker, DateTimePicker, Walze,
/// Kalenderformat und Tageswechsel. Je Aufgabe ein Gang durch ein Fenster des kopflosen Host,
/// dann die Regeln darunter.
/// </summary>
public class DatumZeitTests
{
	/// <summary>Eine von Hand gestellte Zeitquelle für <see cref="Kalenderdienst.Zeit"/>, in UTC.</summary>
	private sealed class Stellzeit(DateTime jetzt) : TimeProvider
	{
		public DateTime Jetzt = jetzt;
		public override DateTimeOffset GetUtcNow() => new(DateTime.SpecifyKind(Jetzt, DateTimeKind.Utc));
		public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
	}

	/// <summary>Ein kopfloses Fenster von 700 × 600 mit dem Inhalt; nach jeder Eingabe vergehen 16 ms, ein Bild.</summary>
	private static KopflosesFenster Fenster(UIElement inhalt)
	{
		KopflosesFenster k = new() { Takt = 16 };
		k.Zeige(inhalt, 700, 600);
		return k;
	}

	/// <summary>Der Knopf eines Tages im ersten Monat des Kalenders.</summary>
	private static CalendarDayButton Tag(Calendar kalender, int tag, int block = 0)
	{
		foreach (CalendarDayButton knopf in kalender.TagesknoepfeVon(block))
			if (knopf.HatDatum && !knopf.IsInactive && knopf.Datum.Day == tag)
				return knopf;
		throw new InvalidOperationException($"Kein Knopf für den {tag}.");
	}

	private static DateTime D(int jahr, int monat, int tag) => new(jahr, monat, tag);

	// ---- Calendar ----

	[Fact]
	public void Kalender_Klick_waehlt_Umschalt_Pfeil_dehnt_Bild_ab_blaettert_Titel_zeigt_das_Jahr()
	{
		var kalender = new Calendar { SelectionMode = CalendarSelectionMode.SingleRange, DisplayDate = D(2025, 3, 1) };
		using var fenster = Fenster(kalender);

		fenster.Klicke(Tag(kalender, 15));
		Assert.Equal(D(2025, 3, 15), kalender.SelectedDate);

		fenster.Eingabe("taste Right umschalt", "taste Right umschalt", "taste Right umschalt", "taste Right umschalt", "taste Right umschalt");
		Assert.Equal(6, kalender.SelectedDates.Count);
		Assert.Equal(D(2025, 3, 15), kalender.SelectedDates.Min());
		Assert.Equal(D(2025, 3, 20), kalender.SelectedDates.Max());
		Assert.True(Tag(kalender, 18).IsSelected);

		fenster.Eingabe("taste PageDown");
		Assert.Equal(4, kalender.DisplayDate.Month);
		Assert.Equal([D(2025, 4, 20)], kalender.SelectedDates);

		fenster.Klicke(Finde<Kalenderknopf>(kalender, k => k.Art == Knopfart.Titel));
		Assert.Equal(CalendarMode.Year, kalender.DisplayMode);
	}

	// ---- MonthCalendar ----

	[Fact]
	public void Monatskalender_kappt_die_Auswahl_bei_MaxSelectionCount_und_hebt_jaehrliche_Tage_fett_hervor()
	{
		var kalender = new MonthCalendar { MaxSelectionCount = 7 };
		kalender.AddAnnuallyBoldedDate(D(2000, 12, 24));
		kalender.SetDate(D(2025, 12, 3));
		using var fenster = Fenster(kalender);

		fenster.Klicke(Tag(kalender, 3));
		for (int i = 0; i < 9; i++)
			fenster.Eingabe("taste Right umschalt");

		Assert.Equal(D(2025, 12, 3), kalender.SelectionStart);
		Assert.Equal(D(2025, 12, 9), kalender.SelectionEnd);
		Assert.True(Tag(kalender, 24).IsBolded);
		Assert.False(Tag(kalender, 23).IsBolded);
	}

	// ---- DatePicker ----

	[Fact]
	public void Datumsfeld_liest_getippten_Text_meldet_Unlesbares_und_uebernimmt_den_Tag_aus_der_Klappe()
	{
		var feld = new DatePicker { Kalenderformat = Kalenderformat.Fuer("de-DE") };
		var fehler = new List<string>();
		feld.DateValidationError += (_, e) => fehler.Add(e.Text);
		using var fenster = Fenster(feld);

		fenster.Klicke(feld.Textfeld!);
		fenster.Eingabe("text 3.4.2025", "taste Enter");
		Assert.Equal(D(2025, 4, 3), feld.SelectedDate);

		fenster.Eingabe("taste A strg", "text 31.02.2025", "taste Enter");
		Assert.Equal(["31.02.2025"], fehler);
		Assert.Equal(D(2025, 4, 3), feld.SelectedDate);

		fenster.Klicke(feld.Knopf!);
		Assert.True(feld.IsDropDownOpen);
		fenster.Klicke(Tag(feld.Kalender!, 10));
		Assert.Equal(D(2025, 4, 10), feld.SelectedDate);
		Assert.Equal("10.04.2025", feld.Text);
		Assert.False(feld.IsDropDownOpen);
	}

	// ---- TimePicker ----

	[Fact]
	public void Zeitfeld_nimmt_getippte_Zeit_und_Pfeil_auf_der_Stunde_zaehlt_weiter()
	{
		var feld = new TimePicker { ClockIdentifier = TimePicker.Vierundzwanzigstunden };
		using var fenster = Fenster(feld);

		fenster.Klicke(feld.Segmente!.Zelle(0)!);
		fenster.Eingabe("text 1437");
		Assert.Equal(new TimeSpan(14, 37, 0), feld.SelectedTime);
		Assert.Equal("14:37", feld.Text);

		fenster.Klicke(feld.Segmente!.Zelle(0)!);
		fenster.Eingabe("taste Up");
		Assert.Equal(new TimeSpan(15, 37, 0), feld.SelectedTime);

		fenster.Klicke(feld.Knopf!);
		Assert.True(feld.IsDropDownOpen);
		fenster.Eingabe("taste Down");
		fenster.Klicke(feld.Zeitklappe!.Uebernehmen);
		Assert.Equal(new TimeSpan(16, 37, 0), feld.SelectedTime);
		Assert.False(feld.IsDropDownOpen);
	}

	// ---- DateTimePicker ----

	[Fact]
	public void Datumszeitfeld_dreht_das_Tagessegment_im_Monat_im_Kreis()
	{
		var feld = new DateTimePicker
		{
			Format = DateTimePickerFormat.Custom,
			CustomFormat = "dd.MM.yyyy HH:mm",
			Value = new DateTime(2025, 1, 31, 10, 5, 0),
		};
		using var fenster = Fenster(feld);
		Assert.Equal("31.01.2025 10:05", feld.Text);

		fenster.Klicke(feld.Segmente.Zelle(0)!);
		fenster.Eingabe("taste Up");

		Assert.Equal(new DateTime(2025, 1, 1, 10, 5, 0), feld.Value);
		Assert.Equal("01.01.2025 10:05", feld.Text);
	}

	// ---- Walze ----

	[Fact]
	public void Walze_folgt_dem_Ziehen_zeilenweise_und_rollt_nach_dem_letzten_zum_ersten()
	{
		var walze = new Walze(24, endlos: true) { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
		using var fenster = Fenster(walze);
		Point mitte = Mitte(walze);
		double h = walze.ZeilenHoehe;

		fenster.Druecke(mitte);
		fenster.Bewege(new Point(mitte.X, mitte.Y - 2 * h - 1));
		fenster.Lasse(new Point(mitte.X, mitte.Y - 2 * h - 1));
		Assert.Equal(2, walze.Gewaehlt);
		fenster.Uhr.Vor(200);
		fenster.Vor(16);
		Assert.Equal(0d, walze.GetValue(Walze.VersatzProperty));

		walze.Gewaehlt = 23;
		fenster.Vor(16);
		fenster.Eingabe("taste Down");
		Assert.Equal(0, walze.Gewaehlt);
		Assert.Equal("00", walze.TextVon(walze.Gewaehlt));
	}

	// ---- Kalenderformat ----

	[Fact]
	public void Kalenderformat_schreibt_deutsches_langes_Datum_und_zaehlt_die_ISO_Woche()
	{
		var de = Kalenderformat.Fuer("de-DE");

		Assert.Equal("Sonntag, 5. Januar 2025", de.Formatiere(D(2025, 1, 5), de.LangesDatum));
		Assert.Equal(53, de.Woche(D(2021, 1, 3)));
		Assert.Equal("KW", de.WocheKurz);
	}

	// ---- Tageswechsel ----

	[Fact]
	public void Heute_rueckt_nach_Mitternacht_im_offenen_Kalender_weiter()
	{
		TimeProvider vorher = Kalenderdienst.Zeit;
		var zeit = new Stellzeit(new DateTime(2025, 3, 10, 23, 59, 0));
		Kalenderdienst.Zeit = zeit;
		try
		{
			var kalender = new Calendar { DisplayDate = D(2025, 3, 1) };
			using var fenster = Fenster(kalender);
			Assert.True(Tag(kalender, 10).IsToday);

			zeit.Jetzt = new DateTime(2025, 3, 11, 0, 0, 30);
			fenster.Uhr.Vor(61_000);
			fenster.Vor(16);

			Assert.True(Tag(kalender, 11).IsToday);
			Assert.False(Tag(kalender, 10).IsToday);
		}
		finally
		{
			Kalenderdienst.Zeit = vorher;
		}
	}

	// ---- Regeln: erster Wochentag nach Kultur ----

	[Fact]
	public void Erster_Wochentag_und_Wochenzaehlung_folgen_der_Kultur()
	{
		var us = Kalenderformat.AusKultur(CultureInfo.GetCultureInfo("en-US"));
		var de = Kalenderformat.AusKultur(CultureInfo.GetCultureInfo("de-DE"));

		Assert.Equal(DayOfWeek.Sunday, us.ErsterWochentag);
		Assert.Equal(Wochenzaehlung.ErsterTag, us.Wochenzaehlung);
		Assert.Equal(DayOfWeek.Monday, de.ErsterWochentag);
		Assert.Equal(Wochenzaehlung.Iso, de.Wochenzaehlung);
		// 1. Januar 2022 ist ein Samstag: US-Woche 1, ISO-Woche 52 des Vorjahres
		Assert.Equal(1, us.Woche(D(2022, 1, 1)));
		Assert.Equal(52, de.Woche(D(2022, 1, 1)));
	}

	[Fact]
	public void Kalender_ordnet_die_Spalten_nach_dem_ersten_Wochentag_des_Formats()
	{
		using KopflosesFenster faden = new();
		var kalender = new Calendar { DisplayDate = D(2025, 6, 1), Kalenderformat = Kalenderformat.Fuer("en-US") };
		Assert.Equal(DayOfWeek.Sunday, kalender.FirstDayOfWeek);
		kalender.Kalenderformat = Kalenderformat.Fuer("de-CH");
		Assert.Equal(DayOfWeek.Monday, kalender.FirstDayOfWeek);

		var monthCalendar = new MonthCalendar();
		Assert.Equal(Day.Default, monthCalendar.FirstDayOfWeek);
		monthCalendar.FirstDayOfWeek = Day.Sunday;
		Assert.Equal(DayOfWeek.Sunday, ((Calendar)monthCalendar).FirstDayOfWeek);
		monthCalendar.FirstDayOfWeek = Day.Default;
		Assert.Equal(monthCalendar.Format.ErsterWochentag, ((Calendar)monthCalendar).FirstDayOfWeek);
	}

	[Fact]
	public void Monatsraster_stellt_eine_volle_Vorwoche_vor_einen_Monat_der_am_ersten_Wochentag_beginnt()
	{
		// Der 1. Juni 2025 ist ein Sonntag.
		var sonntags = Monatsraster.Fuer(D(2025, 6, 1), DayOfWeek.Sunday);
		var montags = Monatsraster.Fuer(D(2025, 6, 1), DayOfWeek.Monday);

		Assert.Equal(D(2025, 5, 25), sonntags.Tag(0));
		Assert.Equal(7, sonntags.Zelle(D(2025, 6, 1)));
		Assert.Equal(D(2025, 5, 26), montags.Tag(0));
		Assert.Equal(6, montags.Zelle(D(2025, 6, 1)));
		Assert.True(montags.ImMonat(6));
		Assert.True(montags.VorMonat(5));
	}

	// ---- Regeln: Lesen von Datum und Zeit ----

	[Fact]
	public void Datumsleser_liest_Zahlen_Namen_und_Ziffernfolgen_in_der_Reihenfolge_des_Musters()
	{
		var de = Kalenderformat.Fuer("de-DE");
		var us = Kalenderformat.Fuer("en-US");
		DateTime heute = D(2025, 6, 15);

		Assert.True(Datumsleser.LiesDatum("3.4.25", de, heute, out DateTime kurz).Gelungen);
		Assert.Equal(D(2025, 4, 3), kurz);
		Assert.True(Datumsleser.LiesDatum("Sonntag, 5. Januar 2025", de, heute, out DateTime lang).Gelungen);
		Assert.Equal(D(2025, 1, 5), lang);
		Assert.True(Datumsleser.LiesDatum("03042025", de, heute, out DateTime folge).Gelungen);
		Assert.Equal(D(2025, 4, 3), folge);
		Assert.True(Datumsleser.LiesDatum("4/3/2025", us, heute, out DateTime amerikanisch).Gelungen);
		Assert.Equal(D(2025, 4, 3), amerikanisch);
		Assert.True(Datumsleser.LiesDatum("24.12.", de, heute, out DateTime ohneJahr).Gelungen);
		Assert.Equal(D(2025, 12, 24), ohneJahr);
	}

	[Fact]
	public void Datumsleser_meldet_Fehler_mit_Art_und_Stelle()
	{
		var de = Kalenderformat.Fuer("de-DE");
		DateTime heute = D(2025, 6, 15);

		Leseergebnis februar = Datumsleser.LiesDatum("31.02.2025", de, heute, out _);
		Assert.Equal(Lesefehler.TagUngueltig, februar.Fehler);
		Assert.Equal(0, februar.Stelle);

		Leseergebnis monat = Datumsleser.LiesDatum("3.13.2025", de, heute, out _);
		Assert.Equal(Lesefehler.MonatUngueltig, monat.Fehler);
		Assert.Equal(2, monat.Stelle);

		Leseergebnis wort = Datumsleser.LiesDatum("3. Foo 2025", de, heute, out _);
		Assert.Equal(Lesefehler.Unlesbar, wort.Fehler);
		Assert.Equal(3, wort.Stelle);
		Assert.False(string.IsNullOrEmpty(wort.Text));

		Assert.Equal(Lesefehler.Leer, Datumsleser.LiesDatum("  ", de, heute, out _).Fehler);
		Assert.Equal(Lesefehler.ZuLang, Datumsleser.LiesDatum(new string('1', Datumsleser.MaxEingabe + 1), de, heute, out _).Fehler);
	}

	[Fact]
	public void Zweistelliges_Jahr_faellt_in_das_Fenster_von_achtzig_Jahren_vor_heute()
	{
		DateTime heute = D(2025, 6, 15);
		Assert.Equal(2044, Datumsleser.ZweistelligesJahr(44, 1, 1, heute));
		Assert.Equal(1946, Datumsleser.ZweistelligesJahr(46, 1, 1, heute));
		// Die Marke ist der 15. Juni 1945: der Tag davor gehört schon ins nächste Jahrhundert.
		Assert.Equal(2045, Datumsleser.ZweistelligesJahr(45, 14, 6, heute));
		Assert.Equal(1945, Datumsleser.ZweistelligesJahr(45, 15, 6, heute));
	}

	// ---- Regeln: Begrenzung der Bereiche ----

	[Fact]
	public void Anzeige_bleibt_zwischen_Anfang_und_Ende_und_der_Anfang_nicht_nach_dem_ersten_gewaehlten_Tag()
	{
		using KopflosesFenster faden = new();
		var kalender = new Calendar { DisplayDate = D(2025, 3, 1) };
		kalender.SelectedDate = D(2025, 3, 10);

		kalender.DisplayDateStart = D(2025, 3, 20);
		Assert.Equal(D(2025, 3, 10), kalender.DisplayDateStart);

		kalender.DisplayDateEnd = D(2025, 5, 31);
		kalender.DisplayDate = D(2026, 1, 1);
		Assert.Equal(D(2025, 5, 31), kalender.DisplayDate);
		kalender.DisplayDate = D(2024, 1, 1);
		Assert.Equal(D(2025, 3, 10), kalender.DisplayDate);
	}

	[Fact]
	public void Monatskalender_kappt_einen_zu_langen_Bereich_und_lehnt_Tage_ausserhalb_ab()
	{
		using KopflosesFenster faden = new();
		var kalender = new MonthCalendar { MaxSelectionCount = 5, MinDate = D(2025, 1, 1), MaxDate = D(2025, 12, 31) };

		kalender.SetSelectionRange(D(2025, 3, 1), D(2025, 3, 20));
		Assert.Equal(D(2025, 3, 1), kalender.SelectionStart);
		Assert.Equal(D(2025, 3, 5), kalender.SelectionEnd);

		kalender.SetSelectionRange(D(2025, 3, 30), D(2025, 3, 25));
		Assert.Equal(D(2025, 3, 30), kalender.SelectionStart);
		Assert.Equal(D(2025, 3, 30), kalender.SelectionEnd);

		Assert.Throws<ArgumentOutOfRangeException>(() => kalender.SetDate(D(2024, 12, 31)));
		Assert.Throws<InvalidOperationException>(() => kalender.SelectionMode = CalendarSelectionMode.MultipleRange);
	}

	// ---- Regeln: harmlose Fehler ----

	[Fact]
	public void Gesperrte_Tage_und_SelectionMode_None_weisen_die_Wahl_ab()
	{
		var kalender = new Calendar { DisplayDate = D(2025, 3, 1) };
		kalender.BlackoutDates.Add(new CalendarDateRange(D(2025, 3, 10), D(2025, 3, 12)));
		kalender.IstGesperrt = tag => tag.DayOfWeek == DayOfWeek.Sunday;
		using var fenster = Fenster(kalender);

		Assert.Throws<ArgumentOutOfRangeException>(() => kalender.SelectedDate = D(2025, 3, 11));
		Assert.True(Tag(kalender, 11).IsBlackedOut);
		Assert.True(Tag(kalender, 16).IsBlackedOut); // Sonntag nach dem Prüfer
		fenster.Klicke(Tag(kalender, 11));
		fenster.Klicke(Tag(kalender, 16));
		Assert.Null(kalender.SelectedDate);

		kalender.SelectionMode = CalendarSelectionMode.None;
		Assert.Throws<InvalidOperationException>(() => kalender.SelectedDate = D(2025, 3, 14));
	}

	[Fact]
	public void Sammlungen_weisen_zu_grosse_gesperrte_und_unerlaubte_Bereiche_ab()
	{
		using KopflosesFenster faden = new();
		var kalender = new Calendar { SelectionMode = CalendarSelectionMode.MultipleRange, DisplayDate = D(2025, 3, 1) };
		kalender.SelectedDates.AddRange(D(2025, 3, 3), D(2025, 3, 5));
		kalender.BlackoutDates.Add(new CalendarDateRange(D(2025, 3, 20), D(2025, 3, 21)));

		Assert.Throws<ArgumentOutOfRangeException>(() => kalender.BlackoutDates.Add(new CalendarDateRange(D(2025, 3, 4))));
		Assert.Throws<ArgumentOutOfRangeException>(() => kalender.SelectedDates.AddRange(D(2025, 3, 25), D(2025, 3, 18)));
		Assert.Throws<ArgumentOutOfRangeException>(() => kalender.SelectedDates.AddRange(D(2000, 1, 1), D(2000, 1, 1).AddDays(SelectedDatesCollection.MaxTage)));
		Assert.Equal(3, kalender.SelectedDates.Count);

		kalender.SelectionMode = CalendarSelectionMode.SingleDate;
		Assert.Throws<InvalidOperationException>(() => kalender.SelectedDates.AddRange(D(2025, 3, 3), D(2025, 3, 4)));
	}

	[Fact]
	public void Vergangene_Tage_sperren_bis_gestern_nach_der_Zeitquelle()
	{
		TimeProvider vorher = Kalenderdienst.Zeit;
		try
		{
			Kalenderdienst.Zeit = new Stellzeit(new DateTime(2025, 3, 10, 8, 0, 0));
			using KopflosesFenster faden = new();
			var kalender = new Calendar();
			kalender.BlackoutDates.AddDatesInPast();

			Assert.True(kalender.BlackoutDates.Contains(D(2025, 3, 9)));
			Assert.False(kalender.BlackoutDates.Contains(D(2025, 3, 10)));
		}
		finally
		{
			Kalenderdienst.Zeit = vorher;
		}
	}

	[Fact]
	public void Gesperrter_oder_unlesbarer_Text_laesst_den_alten_Wert_stehen()
	{
		using KopflosesFenster faden = new();
		var feld = new DatePicker { Kalenderformat = Kalenderformat.Fuer("de-DE"), SelectedDate = D(2025, 3, 1) };
		feld.BlackoutDates.Add(new CalendarDateRange(D(2025, 3, 11)));
		var fehler = new List<string>();
		feld.DateValidationError += (_, e) => fehler.Add(e.Text);

		feld.Text = "11.03.2025";
		Assert.Equal(["11.03.2025"], fehler);
		Assert.Equal(D(2025, 3, 1), feld.SelectedDate);
		feld.Text = "12.3.25";
		Assert.Equal(D(2025, 3, 12), feld.SelectedDate);

		var zeitfeld = new DateTimePicker { Kalenderformat = Kalenderformat.Fuer("de-DE"), Value = new DateTime(2025, 1, 31, 10, 5, 0) };
		Assert.Throws<FormatException>(() => zeitfeld.Text = "abc");
		Assert.Equal(new DateTime(2025, 1, 31, 10, 5, 0), zeitfeld.Value);
	}

	[Fact]
	public void Ungueltige_Einstellungen_der_Felder_und_Formate_werfen()
	{
		using KopflosesFenster faden = new();
		Assert.Throws<ArgumentException>(() => new TimePicker { ClockIdentifier = "36HourClock" });
		Assert.Throws<ArgumentException>(() => new DateTimePicker { CustomFormat = new string('d', 129) });
		var de = Kalenderformat.Fuer("de-DE");
		Assert.Throws<ArgumentException>(() => new Kalenderformat(new string('x', 33), "de", de.Monate, de.MonateKurz,
			de.Wochentage, de.WochentageKurz, de.WochentageKnapp, de.WochentageBuchstabe, DayOfWeek.Monday,
			Wochenzaehlung.Iso, "dd.MM.yyyy", "d. MMMM yyyy", "MMMM yyyy", "HH:mm", "HH:mm:ss", "", ""));
		Assert.Throws<ArgumentException>(() => new Kalenderformat("de-XX", "deu", de.Monate, de.MonateKurz,
			de.Wochentage, de.WochentageKurz, de.WochentageKnapp, de.WochentageBuchstabe, DayOfWeek.Monday,
			Wochenzaehlung.Iso, "dd.MM.yyyy", "d. MMMM yyyy", "MMMM yyyy", "HH:mm", "HH:mm:ss", "", ""));
	}

	// ---- Regeln: Mitternacht ----

	[Fact]
	public void Bis_zur_naechsten_Mitternacht_zaehlt_ab_der_Zeitquelle_mit_einer_Sekunde_Vorsprung()
	{
		TimeProvider vorher = Kalenderdienst.Zeit;
		try
		{
			Kalenderdienst.Zeit = new Stellzeit(new DateTime(2025, 3, 10, 23, 59, 0));
			Assert.Equal(TimeSpan.FromSeconds(61), Tageswechsel.BisNaechsteMitternacht());
			Kalenderdienst.Zeit = new Stellzeit(new DateTime(2025, 3, 10, 0, 0, 0));
			Assert.Equal(TimeSpan.FromHours(24) + TimeSpan.FromSeconds(1), Tageswechsel.BisNaechsteMitternacht());
			Assert.Equal(D(2025, 3, 10), Kalenderdienst.Heute);
		}
		finally
		{
			Kalenderdienst.Zeit = vorher;
		}
	}

	[Fact]
	public void Monatskalender_Heute_Knopf_aus_eigener_Vorlage_waehlt_heute()
	{
		var heute = new Button();
		var kalender = new MonthCalendar
		{
			TodayDate = D(2025, 3, 10),
			Template = ControlTemplate.Fuer<MonthCalendar>((_, k) => new Layout.StackPanel { Children = { k.Teil("PART_Heute", heute) } }),
		};
		kalender.SetDate(D(2025, 3, 1));
		using var fenster = Fenster(kalender);

		fenster.Klicke(heute);
		Assert.Equal(D(2025, 3, 10), kalender.SelectionStart);
	}
}

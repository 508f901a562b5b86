/*
 * Supplies the Fluent theme's template helpers. Small static functions pick brushes, corner radii,
 * thicknesses and flags from a control's state and from theme resources, which are looked up with
 * FindResource and a fallback value. Builders assemble element trees for the task dialog, segment
 * bar, date field, message card, calendar and split-button templates. They register named parts
 * through k.Teil and attach the helpers as bindings with k.Binde, where each helper receives the
 * templated control. Measurements taken from resources are bounded: negative or non-finite values
 * fall back, and large ones are capped at MaxMass.
 */
using Wellavik.UI.Bindung;
using Wellavik.UI.Animation;
using Wellavik.UI.Media;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Text;
using System;
using System.Runtime.InteropServices;
using Wellavik.UI.Themes;
using Wellavik.UI.Imaging;



namespace Wellavik.UI.Themes;

internal static partial class FluentVorlagen
{
	/// <summary>Platz des obersten Fehlersymbols.</summary>
	private const double FehlersymbolPlatz = 22;

	/// <summary>
	/// Built on the first read and stored in _leistenknopfStil, so later reads return the same
	/// instance. It derives from ButtonStil and overrides the template. It sets padding of 8
	/// horizontally and 4 vertically, no border, a 1-pixel margin and a minimum height of 28.
	/// </summary>
	private static Style LeistenknopfStil => _leistenknopfStil ??= new Style(typeof(ButtonBase), ButtonStil)
		.Setze(Control.TemplateProperty, LeistenknopfVorlage)
		.Setze(Control.PaddingProperty, new Thickness(8, 4, 8, 4))
		.Setze(Control.BorderThicknessProperty, default(Thickness))
		.Setze(FrameworkElement.MarginProperty, new Thickness(1))
		.Setze(FrameworkElement.MinHeightProperty, 28d);

	/// <summary>Symbolgröße der Stil-Schalter.</summary>
	private const double SymbolGroesse = 32;

	/// <summary>Innenecke der Stil-Schalter.</summary>
	private const double InnenEcke = 4;

	private static Style _dropDownStil;
	/// <summary>
	/// Backing field for LeistenknopfStil; it stays null until the property is first read.
	/// </summary>
	private static Style _leistenknopfStil;

	// Schutzkappe: der gespeicherte Wert ist frei.
	private const double MaxMass = 1000;

	/// <summary>Der aufklappbare Detailbereich einer Aufgabenkarte.</summary>
	private static DetailsAnsicht Details(Aufgabenkarte karte, VorlagenKontext k, TaskDialogExpander details)
	{
		// The header gets the dedicated DetailsKopfVorlage template before any handlers are
		// attached.
		DetailsAnsicht c = new();
		c.Kopf.Template = DetailsKopfVorlage;
		// Expanded and Collapsed both forward to the card with the expander model and the new
		// state, so a user toggle in the view reaches the card's handling of that model.
		c.Kopf.Expanded += (_, _) => karte.DetailsVomBenutzer(details, true);
		c.Kopf.Collapsed += (_, _) => karte.DetailsVomBenutzer(details, false);
		// Pairs the TaskDialogExpander model with the view just created, on the card that owns
		// both.
		karte.Registriere(details, c);
		return c;
	}

	/// <summary>Farbe des Kopfbands nach dem Symbol des Dialogs.</summary>
	private static RessourcenSchluessel<Wellavik.UI.Media.Brush> Kopfband(TaskDialogIcon symbol) => symbol switch
	{
		TaskDialogIcon.ShieldGrayBar => ThemeFarben.DialogKopfbandGrau,
		TaskDialogIcon.ShieldWarningYellowBar => ThemeFarben.DialogKopfbandGelb,
		TaskDialogIcon.ShieldErrorRedBar => ThemeFarben.DialogKopfbandRot,
		TaskDialogIcon.ShieldSuccessGreenBar => ThemeFarben.DialogKopfbandGruen,
		_ => ThemeFarben.DialogKopfbandBlau,
	};

	/// <summary>Ob die Segmentleiste mit einem Schieber gezeichnet wird.</summary>
	private static bool Schieber(Control c) => c.FindResource(ThemeMasse.SegmentSchieber, false);

	/// <summary>Füllung eines Segments nach seinem Zustand.</summary>
	private static Wellavik.UI.Media.Brush SegmentFuellung(Control c)
	{
		// The cast throws for any control that is not a SegmentedControlItem, so this helper is
		// only usable in segment templates.
		SegmentedControlItem segment = (SegmentedControlItem)c;
		// Order decides precedence: selection beats pressed, and both beat the slider check and
		// hover.
		if (segment.IsSelected) return R(c, ThemeFarben.SegmentFlaecheGewaehlt);
		if (segment.IsPressed) return R(c, Fluent.Farben.FlaecheGedrueckt);
		// When the bar draws a slider, an unselected, unpressed segment gets no fill at all, so
		// hover produces no fill either.
		if (Schieber(c)) return null;
		return segment.IsPointerOver && segment.IsEnabled
			? R(c, Fluent.Farben.FlaecheUeber)
			: R(c, ThemeFarben.SegmentFlaeche);
	}

	/// <summary>Ecken eines Segments nach seiner Lage in der Leiste.</summary>
	private static CornerRadius SegmentEcken(Control c)
	{
		ItemsControl leiste = ItemsControl.ItemsControlFromItemContainer(c);
		// Inner radius is the bar's top-left radius minus 3 with a slider or minus 1 without,
		// never below 0. Example: bar radius 8 gives 7 without a slider and 5 with one; radius 2
		// with a slider gives max(-1, 0) = 0. Without an owning ItemsControl the base is 0.
		double radius = Math.Max((leiste?.CornerRadius.TopLeft ?? 0) - (Schieber(c) ? 3 : 1), 0);
		// With a slider every segment is rounded on all four corners, whatever its position.
		if (Schieber(c)) return new CornerRadius(radius);
		// The first segment rounds only its left corners, the last only its right ones, and a
		// single segment rounds all four. Any other position falls to default, a zero radius.
		return ((SegmentedControlItem)c).Lage switch
		{
			SegmentLage.Einzeln => new CornerRadius(radius),
			SegmentLage.Erstes => new CornerRadius(radius, 0, 0, radius),
			SegmentLage.Letztes => new CornerRadius(0, radius, radius, 0),
			_ => default,
		};
	}

	/// <summary>Ob ein umschaltbarer Chip eingeschaltet ist.</summary>
	private static bool Gewaehlt(Control c) => c is Chip { IsCheckable: true, IsChecked: true };

	/// <summary>Kennfarbe einer Benachrichtigung nach ihrer Art.</summary>
	private static Wellavik.UI.Media.Brush Kennfarbe(Control c, NotificationType art) => art switch
	{
		NotificationType.Success => R(c, ThemeFarben.Erfolg),
		NotificationType.Warning => R(c, ThemeFarben.Warnung),
		NotificationType.Error => R(c, ThemeFarben.Kritisch),
		_ => R(c, ThemeFarben.Akzent),
	};

	/// <summary>Vorlage eines Klappschalters: Fläche nach Zustand und Symbol aus der Ressource.</summary>
	private static ControlTemplate KlappKnopfVorlage(RessourcenSchluessel<Wellavik.UI.Media.PathGeometry> symbolSchluessel, Wellavik.UI.Media.PathGeometry ersatz) =>
		ControlTemplate.Fuer<ButtonBase>((_, k) =>
		{
			// The 3-pixel margin insets the hover and pressed surface from the button edge.
			Border flaeche = new()
			{
				Margin = new Thickness(3),
				CornerRadius = new CornerRadius(InnenEcke),
			};
			// A disabled button is always transparent. When enabled, pressed is checked before
			// hover, and the pressed case only matches ButtonBase instances.
			k.Binde<Wellavik.UI.Media.Brush>(flaeche, Border.BackgroundProperty,
				c => c.IsEnabled
					? c switch
					{
						ButtonBase { IsPressed: true } => R(c, ThemeFarben.ZeileGewaehltUeber),
						{ IsPointerOver: true } => R(c, ThemeFarben.ZeileUeber),
						_ => ListBoxItem.Durchsichtig,
					}
					: ListBoxItem.Durchsichtig,
				DatumSchnell, DatumKnopfZustaende);
			// The icon is fixed at 16 by 16 and centred over the surface in the same Grid cell.
			PathIcon fluentSymbol = new()
			{
				Width = 16,
				Height = 16,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
			// The path comes from the given resource key, and ersatz is used when the key does not
			// resolve.
			k.Binde<Wellavik.UI.Media.PathGeometry>(fluentSymbol, PathIcon.DataProperty,
				c => c.FindResource(symbolSchluessel, ersatz));
			// The IsEnabled property list makes the foreground switch between secondary and
			// disabled text whenever enabled state changes.
			k.Binde<Wellavik.UI.Media.Brush>(fluentSymbol, TextElement.ForegroundProperty,
				c => R(c, c.IsEnabled ? Fluent.Farben.TextSekundaer : Fluent.Farben.TextAus),
				null, [UIElement.IsEnabledProperty]);
			// Grid children share one cell; the surface is added first so the icon draws on top.
			return new Grid { Children = { flaeche, fluentSymbol } };
		});

	/// <summary>Der verbundene Teil des Datumsfelds: die Fläche der Klappe.</summary>
	private static Wellavik.UI.Controls.Border DatumKlappenflaeche(VorlagenKontext k)
	{
		Wellavik.UI.Controls.Border a = new() { BorderThickness = new Thickness(1) };
		// The corner radius goes through DatumRadius, so invalid or oversized resource values
		// never reach the border.
		k.Binde<CornerRadius>(a, Wellavik.UI.Controls.Border.CornerRadiusProperty, (Wellavik.UI.Controls.Control ziel1) => DatumRadius(ziel1));
		// The bottom edge is 2 pixels when the DatumsklappeSchatten resource is true (the default)
		// and 1 otherwise; the other sides stay at 1.
		k.Binde<Thickness>(a, Wellavik.UI.Controls.Border.BorderThicknessProperty, (Wellavik.UI.Controls.Control ziel2) => new Thickness(1, 1, 1, ziel2.FindResource<bool>(ThemeMasse.DatumsklappeSchatten, true) ? 2 : 1));
		k.Binde<Wellavik.UI.Media.Brush>(a, Wellavik.UI.Controls.Border.BackgroundProperty, (Wellavik.UI.Controls.Control ziel3) => R(ziel3, ThemeFarben.DatumsklappeFlaeche));
		k.Binde<Wellavik.UI.Media.Brush>(a, Wellavik.UI.Controls.Border.BorderBrushProperty, (Wellavik.UI.Controls.Control ziel4) => R(ziel4, ThemeFarben.DatumsklappeRand));
		return a;
	}

	/// <summary>Ecken der Klappe: ungültige Werte fallen auf die Grundform zurück, große werden gekappt.</summary>
	private static CornerRadius DatumRadius(Control c)
	{
		// A corner counts as usable only if it is finite and not negative.
		static bool Gut(double d) => double.IsFinite(d) && d >= 0;
		CornerRadius r = c.FindResource(ThemeMasse.DatumsklappeRadius, new CornerRadius(InnenEcke * 2));
		// One bad corner replaces the whole radius with 8 (InnenEcke * 2); otherwise each corner
		// is capped at MaxMass. Example: (4, NaN, 4, 4) becomes 8 on all corners, while (2000, 4,
		// 4, 4) becomes (1000, 4, 4, 4).
		return !Gut(r.TopLeft) || !Gut(r.TopRight) || !Gut(r.BottomRight) || !Gut(r.BottomLeft)
			? new CornerRadius(InnenEcke * 2)
			: new CornerRadius(Math.Min(r.TopLeft, MaxMass), Math.Min(r.TopRight, MaxMass), Math.Min(r.BottomRight, MaxMass), Math.Min(r.BottomLeft, MaxMass));
	}

	/// <summary>Breite des Klappschalters im Datumsfeld.</summary>
	private static double DatumKnopfBreite(Control c) => Mass(c, ThemeMasse.DatumsfeldKnopfBreite, SymbolGroesse);

	/// <summary>
	/// Innenabstand des Datumsfelds: rechts mit Platz für den Klappschalter und das
	/// Fehlersymbol.
	/// </summary>
	private static Thickness DatumFeldAbstand(Control c)
	{
		// Unlike DatumRadius, sanitising here is per side: a negative or non-finite side becomes 0
		// and a large one is capped at MaxMass, while the other sides keep their values.
		static double Gut(double d) => !double.IsFinite(d) || d < 0 ? 0 : Math.Min(d, MaxMass);
		Thickness a = c.FindResource(ThemeMasse.FeldAbstand, new Thickness(10, 5, 6, 6));
		// The right side reserves room for the drop-down button and, while validation reports an
		// error, another 22 for the error symbol. Example: default padding (10, 5, 6, 6) with a
		// button width of 32 and an error gives a right padding of 6 + 32 + 22 = 60.
		return new Thickness(Gut(a.Left), Gut(a.Top),
			Gut(a.Right) + DatumKnopfBreite(c) + (Validation.GetHasError(c) ? FehlersymbolPlatz : 0),
			Gut(a.Bottom));
	}


	/// <summary>Ob der Fokus in einem Segment der Zeitzeile steckt.</summary>
	private static bool DatumZeitFokus(Control c) => c.GetValue(Wellavik.UI.Controls.DateTimePicker.SegmentFokusProperty);

	/// <summary>
	/// Hellgrund einer ausgewählten Kalenderzelle - der Akzent in niederer Deckkraft
	/// auf der Grundfläche. Ist der Akzent keine gewöhnliche Farbe, reicht die
	/// Füllauswahl zurück.
	/// </summary>
	private static Wellavik.UI.Media.Brush Textflaeche(Control c) => Von(c) switch
	{
		Zustand.Ausgewaehlt or Zustand.Gedrueckt
			when R(c, Fluent.Farben.Akzent) is SolidColorBrush v =>
			new SolidColorBrush(v.Color with { A = Von(c) == Zustand.Gedrueckt ? (byte)0x1F : (byte)0x14 }),
		_ => null,
	};

	/// <summary>Farbe, Symbol und Text einer Meldung.</summary>
	private static SymbolDaten? Symbol(Wellavik.UI.Controls.Meldungskarte karte) => karte.Symbol switch
	{
		MessageBoxImage.Hand => new SymbolDaten(Symbole.Fehler, ThemeFarben.SymbolFehler, Standardtext.Fehler),
		MessageBoxImage.Question => new SymbolDaten(Symbole.Frage, ThemeFarben.SymbolFrage, Standardtext.Frage),
		MessageBoxImage.Exclamation => new SymbolDaten(Symbole.Warnung, ThemeFarben.SymbolWarnung, Standardtext.Warnung),
		MessageBoxImage.Asterisk => new SymbolDaten(Symbole.Info, ThemeFarben.SymbolInfo, Standardtext.Information),
		_ => null,
	};

	private static Wellavik.UI.Controls.PathIcon Bild(VorlagenKontext k, Wellavik.UI.Controls.Meldungskarte karte, SymbolDaten symbol)
	{
		// Uses the part named PART_Symbol from the context, with a 32-by-32, top-aligned icon
		// showing the symbol's geometry as the default element.
		Wellavik.UI.Controls.PathIcon a = k.Teil<Wellavik.UI.Controls.PathIcon>("PART_Symbol", new Wellavik.UI.Controls.PathIcon { Data = symbol.Daten, Width = SymbolGroesse, Height = SymbolGroesse, VerticalAlignment = VerticalAlignment.Top });
		// The icon is exposed as an image named by the symbol's standard text, so the kind of
		// message can be read out without seeing the colour.
		a.Automation.Rolle = AutomationRolle.Bild;
		a.Automation.Name = Standardtexte.Text(symbol.Name);
		// Only the colour key is fixed here; the brush itself is resolved through the binding for
		// the templated control.
		k.Binde<Wellavik.UI.Media.Brush>(a, TextElement.ForegroundProperty, (Wellavik.UI.Controls.Control ziel) => R(ziel, symbol.Farbe));
		return a;
	}

	/// <summary>Füllung einer Kalenderzelle nach ihrem Zustand.</summary>
	private static Wellavik.UI.Media.Brush TagFlaeche(CalendarDayButton b) => b switch
	{
		{ IsEnabled: true, HatDatum: true, IsToday: true } when b.FindResource<bool>(ThemeMasse.KalenderHeuteGefuellt, true) => R(b, ThemeFarben.KalenderHeuteFlaeche),
		{ IsEnabled: true, HatDatum: true, IsHighlighted: true } when !AlsRand(b) => R(b, ThemeFarben.KalenderBereichFlaeche),
		{ IsEnabled: true, HatDatum: true, IsSelected: true } => R(b, ThemeFarben.KalenderAuswahlFlaeche),
		_ => null,
	};

	/// <summary>
	/// Arm order sets precedence. A filled today beats blacked-out days. Blacked-out beats
	/// selection. A selected day from another month uses the other-month colour. An unfilled today
	/// only applies to current-month days that are not selected.
	/// </summary>
	private static Wellavik.UI.Media.Brush TagText(CalendarDayButton b) => b switch
	{
		{ IsToday: true } when b.FindResource<bool>(ThemeMasse.KalenderHeuteGefuellt, true) => R(b, ThemeFarben.KalenderHeuteText),
		{ IsBlackedOut: true } => R(b, ThemeFarben.KalenderGesperrtText),
		{ IsSelected: true } when b.IsInactive => R(b, ThemeFarben.KalenderAndererMonatText),
		{ IsSelected: true } => R(b, ThemeFarben.KalenderAuswahlText),
		{ IsToday: true, IsInactive: false } => R(b, ThemeFarben.KalenderHeuteText),
		{ IsInactive: true } => R(b, ThemeFarben.KalenderAndererMonatText),
		_ => R(b, ThemeFarben.KalenderTagText),
	};

	/// <summary>
	/// Cells without a date never get a ring.
	/// </summary>
	private static Wellavik.UI.Media.Brush TagRing(CalendarDayButton b)
	{
		if (!b.HatDatum) return null;
		bool gefuellt = b.FindResource<bool>(ThemeMasse.KalenderHeuteGefuellt, true);
		// A selected cell uses the today rim when it is today and today is drawn filled; otherwise
		// it uses the selection rim.
		if (b.IsSelected) return R(b, b.IsToday && gefuellt ? ThemeFarben.KalenderHeuteRand : ThemeFarben.KalenderAuswahlRand);
		// An unselected cell gets a ring only when it is today and today is not filled, so the
		// ring stands in for the missing fill.
		return b.IsToday && !gefuellt ? R(b, ThemeFarben.KalenderHeuteRand) : null;
	}

	/// <summary>
	/// Bold text needs a date. IsBolded alone is enough; otherwise bold comes from resources whose
	/// default is false.
	/// </summary>
	private static bool TagFett(CalendarDayButton b)
	{
		if (!b.HatDatum) return false;
		// A selected day counts only within the current month, and today only while not selected.
		return b.IsBolded
			|| (b.IsSelected && !b.IsInactive && b.FindResource<bool>(ThemeMasse.KalenderAuswahlFett, false))
			|| (b.IsToday && !b.IsSelected && b.FindResource<bool>(ThemeMasse.KalenderHeuteFett, false));
	}

	/// <summary>Ob die Zelle zum zusammenhängenden Band einer Auswahlweite zählt.</summary>
	private static bool BandZelle(Control c) => c is CalendarDayButton b
		and { IsHighlighted: true, IsEnabled: true, HatDatum: true }
		&& (!b.IsToday || !b.FindResource<bool>(ThemeMasse.KalenderHeuteGefuellt, true))
		&& b.FindResource<bool>(ThemeMasse.KalenderBereichAlsBand, false);

	/// <summary>
	/// Ein Monat des Kalenders: Leiste, Wochentage, Tage und auf Wunsch die Monate.
	/// </summary>
	private static StackPanel MonatBlock(VorlagenKontext k, bool mitJahren)
	{
		// Each part comes from the context by name, and the object given is the default element
		// for that part.
		var titel = k.Teil<Kalenderknopf>("PART_Titel", new Kalenderknopf
		{
			Template = KalenderKnopfVorlage,
			Padding = new Thickness(8, 0, 8, 0),
			MinHeight = SymbolGroesse,
		});
		Button zurueck = k.Teil<Button>("PART_Zurueck", Pfeilknopf(k, GlyphenForm.PfeilLinks));
		Button vor = k.Teil<Button>("PART_Vor", Pfeilknopf(k, GlyphenForm.PfeilRechts));

		// Four columns: auto, star, auto, auto. The title always sits in the star column 1.
		Grid leiste = new Grid();
		leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
		leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(titel, 1);
		// With TitelLinks false, back is in column 0, the title is centred across column 1 and
		// forward is in column 2, leaving column 3 empty. With it true, the title is left-aligned
		// and both arrows move to columns 2 and 3 on the right.
		k.Binde<HorizontalAlignment>(titel, FrameworkElement.HorizontalAlignmentProperty, ziel => TitelLinks(ziel) ? HorizontalAlignment.Left : HorizontalAlignment.Stretch);
		k.Binde<HorizontalAlignment>(titel, Control.HorizontalContentAlignmentProperty, ziel => TitelLinks(ziel) ? HorizontalAlignment.Left : HorizontalAlignment.Center);
		k.Binde<int>(zurueck, Grid.ColumnProperty, ziel => TitelLinks(ziel) ? 2 : 0);
		k.Binde<int>(vor, Grid.ColumnProperty, ziel => TitelLinks(ziel) ? 3 : 2);
		leiste.Children.Add(zurueck);
		leiste.Children.Add(titel);
		leiste.Children.Add(vor);

		UniformGrid wochentage = k.Teil<UniformGrid>("PART_Wochentage", new UniformGrid { Rows = 1 });
		// Weekday headers use a fixed font size of 12, set locally rather than bound.
		wochentage.SetValue(TextElement.FontSizeProperty, 12d);
		k.Binde<Wellavik.UI.Media.Brush>(wochentage, TextElement.ForegroundProperty, ziel => R(ziel, ThemeFarben.KalenderWochentagText));

		StackPanel tage = k.Teil<StackPanel>("PART_Tage", new StackPanel { Orientation = Orientation.Vertical });
		// The days panel gets the weekday text colour as its inherited default.
		k.Binde<Wellavik.UI.Media.Brush>(tage, TextElement.ForegroundProperty, ziel => R(ziel, ThemeFarben.KalenderWochentagText));

		// The grid stacks the weekday row above the day rows.
		Kalendergitter gitter = k.Teil<Kalendergitter>("PART_Gitter", new Kalendergitter { Orientation = Orientation.Vertical });
		gitter.Children.Add(wochentage);
		gitter.Children.Add(tage);

		// A Grid is used so the optional month raster can occupy the same cell as the day grid.
		Grid inhalt = new Grid();
		inhalt.Children.Add(gitter);
		// Die Monate liegen verborgen über dem Gitter.
		if (mitJahren) inhalt.Children.Add(k.Teil<Kalenderraster>("PART_Monate", new Kalenderraster
		{
			Columns = 4,
			Rows = 3,
			Visibility = Visibility.Hidden,
		}));

		// The header bar sits above the content.
		return new StackPanel
		{
			Orientation = Orientation.Vertical,
			Children = { leiste, inhalt },
		};
	}

	/// <summary>Ob der Bereichszustand als Rand statt als Füllung erscheint.</summary>
	private static bool AlsRand(Control c) => c.FindResource(ThemeMasse.KalenderZustandAlsRand, false);

	/// <summary>Ob der Titel an der Oberkante links steht.</summary>
	private static bool TitelLinks(Control c) => c.FindResource(ThemeMasse.KalenderTitelOben, false);

	/// <summary>Ein Blättern-Schalter mit Pfeilglyphe.</summary>
	private static Button Pfeilknopf(VorlagenKontext k, GlyphenForm form)
	{
		// A 20-by-20 glyph is centred in a 32-by-32 button with zero padding, leaving 6 pixels on
		// each side.
		FluentGlyphe glyphe = new FluentGlyphe { Form = form, Width = 20, Height = 20 };
		k.Binde<Wellavik.UI.Media.Brush>(glyphe, FluentGlyphe.FuellungProperty, ziel => R(ziel, ThemeFarben.KalenderWochentagText));
		return new Kalenderknopf
		{
			Template = KalenderKnopfVorlage,
			Content = glyphe,
			Width = SymbolGroesse,
			Height = SymbolGroesse,
			Padding = new Thickness(0),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
		};
	}

	/// <summary>Ob die umschaltbare Klappschaltfläche eingeschaltet ist.</summary>
	private static bool An(Control c) => c is ToggleSplitButton { IsChecked: true };

	/// <summary>Zwischenraum der aufgeteilten Schaltfläche - 0 = zusammengerückt.</summary>
	private static double Luecke(Control c) => Mass(c, ThemeMasse.KlappknopfTrennerAbstand, 0);

	/// <summary>Außen- und Innenecke einer Teilhälfte am gemeinsamen Schnitt.</summary>
	/// <remarks>Innenecke höchstens 4, ohne Zwischenraum null.</remarks>
	private static CornerRadius Teilecken(Control c, bool links)
	{
		// Only the top corners are read when sizing the cut; the bottom corners are copied from
		// the same outer side unchanged.
		CornerRadius e = c.CornerRadius;
		// With a gap, the cut corner is the outer top corner on that side, limited to 4. Example:
		// outer radius 8 gives 4, and outer radius 2 gives 2. Without a gap it is 0 so the halves
		// meet flush.
		double schnitt = Luecke(c) > 0 ? Math.Min(InnenEcke, links ? e.TopLeft : e.TopRight) : 0;
		return links
			? new CornerRadius(e.TopLeft, schnitt, schnitt, e.BottomLeft)
			: new CornerRadius(schnitt, e.TopRight, e.BottomRight, schnitt);
	}
}

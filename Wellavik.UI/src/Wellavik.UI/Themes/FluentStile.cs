using Wellavik.UI.Animation;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Die Stile und Vorlagen der Fluent-Looks, die <see cref="Trage"/> in ein Theme einträgt: Schaltflächen,
/// Auswahlkästchen, Bildlaufleisten, Teiler, Verweise, Dialoge, Kalender, Datums- und Zeitfelder und die übrigen
/// Familien. Die Farben und Maße kommen als Ressourcen aus dem Theme.
/// </summary>
internal static partial class FluentVorlagen
{
	/// <summary>Der kurze Farbübergang bei Zustandswechseln.</summary>
	private static readonly Uebergang<Brush> Schnell = new(TimeSpan.FromMilliseconds(83), Interpolationen.Pinsel, null);

	/// <summary>Der Farbübergang der Klappschalter in Datums- und Zeitfeldern.</summary>
	private static readonly Uebergang<Brush> DatumSchnell = new(TimeSpan.FromMilliseconds(83), Interpolationen.Pinsel, null);

	/// <summary>Die Zustände, nach denen Schaltflächen und Kästchen neu gezeichnet werden.</summary>
	private static readonly WellavikProperty[] Zustaende =
	[
		UIElement.IsEnabledProperty,
		UIElement.IsPointerOverProperty,
		ButtonBase.IsPressedProperty,
		ToggleButton.IsCheckedProperty,
		Control.BackgroundProperty,
		TextElement.ForegroundProperty
	];

	/// <summary>Die Zustände der Klappschalter in Datums- und Zeitfeldern.</summary>
	private static readonly WellavikProperty[] DatumKnopfZustaende =
	[
		UIElement.IsEnabledProperty,
		UIElement.IsPointerOverProperty,
		ButtonBase.IsPressedProperty
	];

	/// <summary>Die Zustände einer Kalenderzelle.</summary>
	private static readonly WellavikProperty[] TagZustaende =
	[
		UIElement.IsEnabledProperty,
		UIElement.IsPointerOverProperty,
		ButtonBase.IsPressedProperty,
		CalendarDayButton.IsTodayProperty,
		CalendarDayButton.IsSelectedProperty,
		CalendarDayButton.IsInactiveProperty,
		CalendarDayButton.IsBlackedOutProperty,
		CalendarDayButton.IsHighlightedProperty,
		CalendarDayButton.IsBoldedProperty
	];

	// ---- Schaltflächen ------------------------------------------------------------------

	private static readonly ControlTemplate ButtonVorlage = ControlTemplate.Fuer<ButtonBase>((_, k) => Schaltflaeche(k, false));

	private static readonly ControlTemplate AkzentVorlage = ControlTemplate.Fuer<ButtonBase>((_, k) => Schaltflaeche(k, true));

	private static readonly ControlTemplate DropDownVorlage = ControlTemplate.Fuer<DropDownButton>((_, k) => Schaltflaeche(k, false, pfeil: true));

	private static readonly Style ButtonStil = new Style(typeof(ButtonBase))
		.Setze(Control.TemplateProperty, ButtonVorlage)
		.Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Flaeche)
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
		.Setze(Control.BorderThicknessProperty, ThemeMasse.Randdicke)
		.Setze(Control.CornerRadiusProperty, ThemeMasse.Eckenradius)
		.Setze(Control.PaddingProperty, ThemeMasse.Innenabstand)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.Schaltflaechenhoehe)
		.Setze(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
		.Setze(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

	/// <summary>Die Schaltfläche in Akzentfarbe.</summary>
	internal static Style AkzentButton { get; } = new Style(typeof(ButtonBase), ButtonStil)
		.Setze(Control.TemplateProperty, AkzentVorlage)
		.Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Akzent)
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextAufAkzent);

	/// <summary>Ein flacher Knopf: Fläche nur bei Zeiger, Druck oder eingerastet, Rand nie.</summary>
	private static readonly ControlTemplate LeistenknopfVorlage = ControlTemplate.Fuer<ButtonBase>((_, k) =>
	{
		var flaeche = k.Teil("PART_Flaeche", new Border());
		k.Binde(flaeche, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
		k.Binde(flaeche, Border.BackgroundProperty, c => Leistenflaeche(c), Schnell, Zustaende);
		var darsteller = ContentControl.Darsteller(k);
		k.Binde(darsteller, TextElement.ForegroundProperty,
			c => Von(c) == Zustand.Aus ? R(c, Fluent.Farben.TextAus) : c.Foreground ?? R(c, Fluent.Farben.TextPrimaer), Schnell, Zustaende);
		return new Grid { Children = { flaeche, darsteller, Fokusrahmen(k) } };
	});

	// ---- Auswahlkästchen, Bildlaufleiste, QuickInfo, Fenster ---------------------------

	private static readonly Style CheckBoxStil = Auswahlstil(typeof(CheckBox),
		ControlTemplate.Fuer<CheckBox>((_, k) => Auswahl(k, rund: false)), ThemeMasse.KaestchenRadius);

	private static readonly Style RadioStil = Auswahlstil(typeof(RadioButton),
		ControlTemplate.Fuer<RadioButton>((_, k) => Auswahl(k, rund: true)), ThemeMasse.KreisRadius);

	/// <summary>Der Pfeilknopf der Bildlaufleiste: nur die Glyphe auf einer durchsichtigen Trefferfläche.</summary>
	private static readonly ControlTemplate PfeilVorlage = ControlTemplate.Fuer<RepeatButton>((_, k) =>
		new Border { Background = ListBoxItem.Durchsichtig, Child = ContentControl.Darsteller(k) });

	private static readonly Style LeistenStil = new Style(typeof(ScrollBar))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<ScrollBar>((_, k) => Leiste(k)));

	private static readonly Style ToolTipStil = new Style(typeof(ToolTip))
		.Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.ToolTipFlaeche)
		.Setze<Brush>(Control.BorderBrushProperty, Fluent.Farben.ToolTipRand)
		.Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.QuickInfoText)
		.Setze(Control.BorderThicknessProperty, new Thickness(1))
		.Setze(Control.CornerRadiusProperty, ThemeMasse.QuickInfoRadius)
		.Setze(Control.PaddingProperty, ThemeMasse.QuickInfoAbstand)
		.Setze(TextElement.FontSizeProperty, ThemeMasse.QuickInfoSchrift)
		.Setze(FrameworkElement.MaxWidthProperty, ThemeMasse.QuickInfoBreite);

	private static readonly Style FensterStil = new Style(typeof(Window))
		.Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.FensterHintergrund)
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

	// ---- Teiler ------------------------------------------------------------------------

	/// <summary>Ein Teiler: durchsichtige Trefferfläche, mittig der Griff in der Farbe nach Zustand.</summary>
	private static UIElement Teiler(VorlagenKontext k, Func<Control, bool, double> griff)
	{
		var strich = new Border
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			CornerRadius = new CornerRadius(2),
		};
		WellavikProperty[] zustaende = [UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, Thumb.IsDraggingProperty];
		k.Binde(strich, FrameworkElement.WidthProperty, c => griff(c, true), null, zustaende);
		k.Binde(strich, FrameworkElement.HeightProperty, c => griff(c, false), null, zustaende);
		k.Binde(strich, Border.BackgroundProperty, c => c is Thumb { IsDragging: true } ? R(c, ThemeFarben.TeilerGedrueckt)
			: c.IsPointerOver ? R(c, ThemeFarben.TeilerUeber) ?? R(c, ThemeFarben.TeilerGriff)
			: R(c, ThemeFarben.TeilerGriff), Schnell, zustaende);
		var flaeche = new Border { Child = strich };
		k.Binde(flaeche, Border.BackgroundProperty, c => c.Background ?? ListBoxItem.Durchsichtig, null, Control.BackgroundProperty);
		return flaeche;
	}

	private static readonly Style TeilerStil = new Style(typeof(GridSplitter))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<GridSplitter>((_, k) => Teiler(k, Griff)))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.TeilerFlaeche);

	private static readonly Style SplitterStil = new Style(typeof(Splitter))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<Splitter>((_, k) => Teiler(k, SplitterGriff)))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.TeilerFlaeche);

	private static readonly Style TeilerContainerStil = new Style(typeof(SplitContainer))
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.Trennlinie);

	// ---- Verweise ----------------------------------------------------------------------

	private static readonly Style VerweisKnopfStil = new Style(typeof(HyperlinkButton))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<HyperlinkButton>((_, k) =>
		{
			var darsteller = ContentControl.Darsteller(k);
			k.Binde(darsteller, TextElement.ForegroundProperty, c => VerweisFarbe(c), Schnell, Zustaende);
			var flaeche = new Border { Background = ListBoxItem.Durchsichtig, Child = darsteller };
			k.Binde(flaeche, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
			return new Grid { Children = { flaeche, Fokusrahmen(k) } };
		}))
		.Setze(Control.CornerRadiusProperty, ThemeMasse.Eckenradius)
		.Setze(Control.PaddingProperty, new Thickness(4, 2, 4, 2))
		.Setze(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
		.Setze(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

	private static readonly Style EtikettStil = new Style(typeof(LinkLabel))
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

	// ---- Dialoge -----------------------------------------------------------------------

	/// <summary>Die Vorlage einer Meldung: Symbol, Titel und Text, darunter die Knöpfe.</summary>
	internal static readonly ControlTemplate MeldungskarteVorlage = ControlTemplate.Fuer<Meldungskarte>(Meldung);

	/// <summary>Die Vorlage einer Aufgabenseite.</summary>
	internal static readonly ControlTemplate AufgabenkarteVorlage = ControlTemplate.Fuer<Aufgabenkarte>(Aufgabe);

	/// <summary>Der Kopf der Details: ein Pfeil und der Kopftext, ohne Fläche.</summary>
	private static readonly ControlTemplate DetailsKopfVorlage = ControlTemplate.Fuer<Expander>((_, k) =>
	{
		var zeichen = new FluentGlyphe { Width = 12, Height = 12 };
		k.Binde(zeichen, FluentGlyphe.FormProperty, c => ((Expander)c).IsExpanded ? GlyphenForm.PfeilOben : GlyphenForm.PfeilUnten,
			null, Expander.IsExpandedProperty);
		k.Binde(zeichen, FluentGlyphe.FuellungProperty, c => R(c, Fluent.Farben.TextSekundaer));
		return Expander.Aufbau(k, zeichen);
	});

	private static readonly Style MeldungskarteStil = Dialogstil(typeof(Meldungskarte));

	private static readonly Style AufgabenkarteStil = Dialogstil(typeof(Aufgabenkarte));

	private static Style Dialogstil(Type typ) => new Style(typ)
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.DialogFlaeche)
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.DialogRand)
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
		.Setze(Control.BorderThicknessProperty, new Thickness(1));

	/// <summary>Die Karte eines Dialogs: Fläche und Rand des Besitzers, Ecken nach dem Theme.</summary>
	private static Border Dialogflaeche(VorlagenKontext k, UIElement inhalt)
	{
		var karte = new Border { Child = inhalt };
		k.Binde(karte, Border.BackgroundProperty, Control.BackgroundProperty);
		k.Binde(karte, Border.BorderBrushProperty, Control.BorderBrushProperty);
		k.Binde(karte, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
		k.Binde(karte, Border.CornerRadiusProperty, c => new CornerRadius(Mass(c, ThemeMasse.DialogEckenRadius, 8d)));
		return karte;
	}

	/// <summary>Der Textbereich eines Dialogs mit dem Abstand aus dem Theme.</summary>
	private static Border Dialogbereich(VorlagenKontext k, UIElement inhalt)
	{
		var bereich = new Border { Child = inhalt };
		k.Binde(bereich, Border.PaddingProperty, c => c.FindResource(ThemeMasse.DialogAbstand, new Thickness(24)));
		return bereich;
	}

	/// <summary>Die Fußleiste eines Dialogs mit den Knöpfen rechts.</summary>
	private static Border Dialogfuss(VorlagenKontext k, Panel knoepfe)
	{
		var fuss = new Border { Child = knoepfe, Padding = new Thickness(24) };
		k.Binde(fuss, Border.BackgroundProperty, c => R(c, ThemeFarben.DialogFussFlaeche));
		k.Binde(fuss, Border.BorderBrushProperty, c => R(c, ThemeFarben.DialogRand));
		fuss.BorderThickness = new Thickness(0, 1, 0, 0);
		return fuss;
	}

	private static StackPanel Knopfreihe(VorlagenKontext k)
	{
		var reihe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		k.Binde(reihe, StackPanel.SpacingProperty, c => Mass(c, ThemeMasse.DialogKnopfAbstand, 8d));
		return reihe;
	}

	private static UIElement Meldung(Meldungskarte karte, VorlagenKontext k)
	{
		var titel = new TextBlock
		{
			Text = karte.Titel,
			FontSize = 20,
			TextWrapping = TextWrapping.Wrap,
			Visibility = string.IsNullOrEmpty(karte.Titel) ? Visibility.Collapsed : Visibility.Visible,
		};
		titel.SetValue(TextElement.FontWeightProperty, 600);
		var text = new TextBlock { Text = karte.Text, TextWrapping = TextWrapping.Wrap };
		var texte = new StackPanel { Spacing = 12, Children = { titel, text } };

		var kopf = new Grid();
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
		if (Symbol(karte) is { } symbol)
		{
			var bild = Bild(k, karte, symbol);
			bild.Margin = new Thickness(0, 0, 16, 0);
			kopf.Children.Add(bild);
		}
		Grid.SetColumn(texte, 1);
		kopf.Children.Add(texte);

		var knoepfe = Knopfreihe(k);
		foreach (var ergebnis in karte.SichtbareFolge())
		{
			var knopf = new Button { Content = Meldungskarte.Beschriftung(ergebnis), MinWidth = 96, IsCancel = ergebnis == karte.Abbruch };
			if (ergebnis == karte.Standard)
			{
				knopf.Style = AkzentButton;
				karte.StandardKnopf = knopf;
			}
			knopf.Click += (_, _) => karte.Waehle(ergebnis);
			knoepfe.Children.Add(knopf);
		}

		return Dialogflaeche(k, new StackPanel { Children = { Dialogbereich(k, kopf), Dialogfuss(k, knoepfe) } });
	}

	private static UIElement Aufgabe(Aufgabenkarte karte, VorlagenKontext k)
	{
		TaskDialogPage seite = karte.Seite;

		var ueberschrift = new TextBlock { FontSize = 20, TextWrapping = TextWrapping.Wrap };
		ueberschrift.SetValue(TextElement.FontWeightProperty, 600);
		var beschreibung = new TextBlock { TextWrapping = TextWrapping.Wrap };
		karte.Ueberschrift = ueberschrift;
		karte.Beschreibung = beschreibung;

		// Kopf: Symbol, Überschrift und Text — bei den Bandsymbolen auf dem farbigen Kopfband.
		var kopf = new Grid();
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
		var (geometrie, farbe, name) = Aufgabenkarte.Symbol(seite.Icon);
		if (geometrie is not null)
		{
			var symbol = new PathIcon { Data = geometrie, Width = SymbolGroesse, Height = SymbolGroesse, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 0) };
			symbol.Automation.Rolle = Automation.AutomationRolle.Bild;
			symbol.Automation.Name = Standardtexte.Text(name);
			k.Binde(symbol, TextElement.ForegroundProperty, c => R(c, farbe));
			kopf.Children.Add(symbol);
		}
		var kopftexte = new StackPanel { Spacing = 12, Children = { ueberschrift } };
		Grid.SetColumn(kopftexte, 1);
		kopf.Children.Add(kopftexte);
		var band = new Border { Child = kopf };
		if (Aufgabenkarte.IstBand(seite.Icon))
		{
			band.Padding = new Thickness(24, 16, 24, 16);
			k.Binde(band, Border.BackgroundProperty, c => R(c, Kopfband(seite.Icon)));
			k.Binde(band, TextElement.ForegroundProperty, c => R(c, ThemeFarben.DialogKopfbandText));
		}

		// Inhalt: Text, Befehlslinks, Optionen, Fortschritt, Details.
		var inhalt = new StackPanel { Spacing = 12 };
		if (!Aufgabenkarte.IstBand(seite.Icon))
			inhalt.Children.Add(band);
		inhalt.Children.Add(beschreibung);
		var knoepfe = Knopfreihe(k);
		foreach (var b in seite.Buttons)
		{
			var knopf = new Button();
			knopf.Click += (_, _) => karte.Klick(b);
			if (ReferenceEquals(b, seite.DefaultButton))
			{
				knopf.Style = AkzentButton;
				karte.StandardKnopf = knopf;
			}
			if (b is TaskDialogCommandLinkButton)
			{
				knopf.HorizontalAlignment = HorizontalAlignment.Stretch;
				knopf.HorizontalContentAlignment = HorizontalAlignment.Left;
				inhalt.Children.Add(knopf);
			}
			else
			{
				knopf.MinWidth = 96;
				knoepfe.Children.Add(knopf);
			}
			karte.Registriere(b, knopf);
		}
		foreach (var option in seite.RadioButtons)
		{
			var wahl = new RadioButton();
			wahl.Checked += (_, _) => karte.OptionVomBenutzer(option, true);
			wahl.Unchecked += (_, _) => karte.OptionVomBenutzer(option, false);
			karte.Registriere(option, wahl);
			inhalt.Children.Add(wahl);
		}
		if (seite.ProgressBar is { } fortschritt)
		{
			var balken = new ProgressBar();
			karte.Registriere(fortschritt, balken);
			inhalt.Children.Add(balken);
		}
		if (seite.Expander is { } details)
			inhalt.Children.Add(Details(karte, k, details));

		// Fuß: Bestätigung links, Knöpfe rechts, darunter die Fußnote.
		var fussreihe = new DockPanel();
		if (seite.Verification is { } pruefung)
		{
			var feld = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
			feld.Checked += (_, _) => karte.PruefungVomBenutzer(pruefung, true);
			feld.Unchecked += (_, _) => karte.PruefungVomBenutzer(pruefung, false);
			karte.Registriere(pruefung, feld);
			DockPanel.SetDock(feld, Dock.Left);
			fussreihe.Children.Add(feld);
		}
		fussreihe.Children.Add(knoepfe);
		var fuss = new StackPanel { Spacing = 12, Children = { fussreihe } };
		var fussSymbol = new PathIcon { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 8, 0) };
		var fussText = new TextBlock { TextWrapping = TextWrapping.Wrap };
		Grid.SetColumn(fussText, 1);
		var fusszeile = new Grid { Children = { fussSymbol, fussText }, Visibility = Visibility.Collapsed };
		fusszeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		fusszeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
		karte.FussSymbol = fussSymbol;
		karte.FussText = fussText;
		karte.FussZeile = fusszeile;
		fuss.Children.Add(fusszeile);
		if (seite.Footnote is { } fussnote)
			karte.Registriere(fussnote, fusszeile);
		karte.FuehreTexte();

		var aufbau = new StackPanel();
		if (Aufgabenkarte.IstBand(seite.Icon))
			aufbau.Children.Add(band);
		aufbau.Children.Add(Dialogbereich(k, inhalt));
		aufbau.Children.Add(Dialogfuss(k, new StackPanel { Children = { fuss } }));
		return Dialogflaeche(k, aufbau);
	}

	// ---- Kalender ----------------------------------------------------------------------

	/// <summary>Die flachen Knöpfe des Kalenders: Titel und Blättern.</summary>
	private static readonly ControlTemplate KalenderKnopfVorlage = ControlTemplate.Fuer<Button>((_, k) =>
	{
		var flaeche = new Border();
		k.Binde(flaeche, Border.CornerRadiusProperty, c => new CornerRadius(InnenEcke));
		k.Binde(flaeche, Border.BackgroundProperty, c => Von(c) switch
		{
			Zustand.Gedrueckt => R(c, ThemeFarben.KalenderTagGedrueckt),
			Zustand.Ueber => R(c, ThemeFarben.KalenderTagUeber),
			_ => ListBoxItem.Durchsichtig,
		}, Schnell, Zustaende);
		var darsteller = ContentControl.Darsteller(k);
		k.Binde(darsteller, TextElement.ForegroundProperty,
			c => Von(c) == Zustand.Aus ? R(c, Fluent.Farben.TextAus) : R(c, ThemeFarben.KalenderTitelText), Schnell, Zustaende);
		return new Grid { Children = { flaeche, darsteller, Fokusrahmen(k) } };
	});

	private static readonly Style KalenderStil = new Style(typeof(Calendar))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<Calendar>((_, k) =>
		{
			var monat = k.Teil("PART_Monat", MonatBlock(k, mitJahren: true));
			var raster = k.Teil("PART_Raster", new UniformGrid { Children = { monat } });
			var flaeche = new Border { Child = raster };
			k.Binde(flaeche, Border.BackgroundProperty, Control.BackgroundProperty);
			k.Binde(flaeche, Border.BorderBrushProperty, Control.BorderBrushProperty);
			k.Binde(flaeche, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
			k.Binde(flaeche, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
			k.Binde(flaeche, Border.PaddingProperty, Control.PaddingProperty);
			return flaeche;
		}))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.KalenderFlaeche)
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.KalenderRand)
		.Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.KalenderTagText)
		.Setze(Control.BorderThicknessProperty, new Thickness(1))
		.Setze(Control.CornerRadiusProperty, new CornerRadius(InnenEcke * 2))
		.Setze(Control.PaddingProperty, new Thickness(8));

	private static readonly Style KalendermonatStil = new Style(typeof(Kalendermonat))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<Kalendermonat>((_, k) => MonatBlock(k, mitJahren: false)));

	/// <summary>Eine Tageszelle: Fläche und Ring nach Auswahl, heute und Bereich, Text nach Zustand.</summary>
	private static readonly Style TagStil = new Style(typeof(CalendarDayButton))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<CalendarDayButton>((_, k) =>
		{
			var zelle = new Border();
			k.Binde(zelle, Border.CornerRadiusProperty, c => BandZelle(c) ? default : new CornerRadius(Mass(c, ThemeMasse.KalenderZellRadius, 16d)), null, TagZustaende);
			k.Binde(zelle, Border.BackgroundProperty, c => TagFlaeche((CalendarDayButton)c) ?? (Von(c) switch
			{
				Zustand.Gedrueckt => R(c, ThemeFarben.KalenderTagGedrueckt),
				Zustand.Ueber => R(c, ThemeFarben.KalenderTagUeber),
				_ => ListBoxItem.Durchsichtig,
			}), Schnell, TagZustaende);
			k.Binde(zelle, Border.BorderBrushProperty, c => TagRing((CalendarDayButton)c), Schnell, TagZustaende);
			k.Binde(zelle, Border.BorderThicknessProperty, c => new Thickness(Mass(c, ThemeMasse.KalenderRingDicke, 1d)));
			var darsteller = ContentControl.Darsteller(k);
			k.Binde(darsteller, TextElement.ForegroundProperty, c => TagText((CalendarDayButton)c), Schnell, TagZustaende);
			k.Binde(darsteller, TextElement.FontWeightProperty,
				c => TagFett((CalendarDayButton)c) ? c.FindResource(ThemeMasse.KalenderFettGewicht, 600) : 400, null, TagZustaende);
			return new Grid { Children = { zelle, darsteller, Fokusrahmen(k) } };
		}))
		.Setze(FrameworkElement.MinWidthProperty, ThemeMasse.KalenderZelle)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.KalenderZelle)
		.Setze(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
		.Setze(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

	/// <summary>Eine Monatszelle: der Akzent in niederer Deckkraft, wenn sie gewählte Tage enthält.</summary>
	private static readonly Style MonatStil = new Style(typeof(CalendarButton))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<CalendarButton>((_, k) =>
		{
			var zelle = new Border { CornerRadius = new CornerRadius(InnenEcke) };
			WellavikProperty[] zustaende = [.. Zustaende, CalendarButton.HasSelectedDaysProperty, CalendarButton.IsInactiveProperty];
			k.Binde(zelle, Border.BackgroundProperty, c => Textflaeche(c) ?? (Von(c) == Zustand.Ueber ? R(c, ThemeFarben.KalenderTagUeber) : ListBoxItem.Durchsichtig),
				Schnell, zustaende);
			var darsteller = ContentControl.Darsteller(k);
			k.Binde(darsteller, TextElement.ForegroundProperty, c => ((CalendarButton)c).IsInactive
				? R(c, ThemeFarben.KalenderAndererMonatText) : R(c, ThemeFarben.KalenderTagText), Schnell, zustaende);
			return new Grid { Children = { zelle, darsteller, Fokusrahmen(k) } };
		}))
		.Setze(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
		.Setze(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

	// ---- Datums-, Zeit- und Vorschlagsfelder --------------------------------------------

	/// <summary>Die Eingabefelder: Fläche, Rand und Ecken der Felder aus dem Theme.</summary>
	private static Style Feldstil(Type typ) => new Style(typ)
		.Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Flaeche)
		.Setze<Brush>(Control.BorderBrushProperty, Fluent.Farben.Rand)
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
		.Setze(Control.BorderThicknessProperty, ThemeMasse.Randdicke)
		.Setze(Control.CornerRadiusProperty, ThemeMasse.FeldRadius)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.FeldHoehe);

	/// <summary>
	/// Der Fluent-Rahmen eines Felds aus Segmenten: die Fläche nach Zustand, ein feiner Rand mit kräftigerer
	/// Unterkante, die bei Fokus in einem Segment die Fokusfarbe trägt.
	/// </summary>
	private static Grid Segmentrahmen(VorlagenKontext k, UIElement inhalt, Func<Control, bool> fokus, WellavikProperty fokusEigenschaft)
	{
		WellavikProperty[] zustaende = [UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, fokusEigenschaft, Control.BackgroundProperty];
		var flaeche = new Border { Child = inhalt };
		k.Binde(flaeche, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
		k.Binde(flaeche, Border.BackgroundProperty, c => !c.IsEnabled ? R(c, Fluent.Farben.FlaecheAus)
			: fokus(c) ? R(c, Fluent.Farben.EingabeAktiv)
			: c.IsPointerOver ? R(c, Fluent.Farben.FlaecheUeber)
			: c.Background, Schnell, zustaende);
		var rand = new FluentRand();
		k.Binde(rand, FluentRand.CornerRadiusProperty, Control.CornerRadiusProperty);
		k.Binde(rand, FluentRand.RandProperty, c => R(c, Fluent.Farben.Rand), zustände: zustaende);
		k.Binde(rand, FluentRand.UntenProperty, c => fokus(c) ? R(c, ThemeFarben.FeldRandFokus)
			: R(c, c.IsEnabled ? Fluent.Farben.RandStark : Fluent.Farben.Rand), zustände: zustaende);
		return new Grid { Children = { flaeche, rand } };
	}

	/// <summary>Ein flacher Drehpfeil der Datums- und Zeitfelder.</summary>
	private static RepeatButton Drehpfeil(VorlagenKontext k, GlyphenForm form)
	{
		var glyphe = new FluentGlyphe { Form = form, Width = 16, Height = 16 };
		k.Binde(glyphe, FluentGlyphe.FuellungProperty, c => R(c, c.IsEnabled ? Fluent.Farben.TextSekundaer : Fluent.Farben.TextAus),
			null, UIElement.IsEnabledProperty);
		return new RepeatButton { Focusable = false, Width = 22, MinHeight = 0, Padding = default, Content = glyphe, Template = LeistenknopfVorlage };
	}

	/// <summary>Das Datumsfeld: das Textfeld mit Platz rechts für den Klappschalter, darunter die Kalenderklappe.</summary>
	private static readonly Style DatumsfeldStil = Feldstil(typeof(DatePicker))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<DatePicker>((_, k) =>
		{
			var text = k.Teil("PART_Text", new TextBox());
			k.Binde(text, Control.BackgroundProperty, Control.BackgroundProperty);
			k.Binde(text, Control.CornerRadiusProperty, Control.CornerRadiusProperty);
			k.Binde(text, Control.PaddingProperty, c => DatumFeldAbstand(c), null, Validation.HasErrorProperty);

			var platzhalter = k.Teil("PART_Platzhalter", new TextBlock { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center });
			k.Binde(platzhalter, TextBlock.TextProperty, DatePicker.PlatzhalterAnzeigeProperty);
			k.Binde(platzhalter, Visual.VisibilityProperty, c => ((DatePicker)c).PlatzhalterSichtbar ? Visibility.Visible : Visibility.Hidden,
				null, DatePicker.TextProperty, DatePicker.TextfeldFokusProperty);
			k.Binde(platzhalter, FrameworkElement.MarginProperty, c => new Thickness(DatumFeldAbstand(c).Left, 0, 0, 0), null, Validation.HasErrorProperty);
			k.Binde(platzhalter, TextElement.ForegroundProperty, c => R(c, ThemeFarben.PlatzhalterText));

			var knopf = k.Teil("PART_Knopf", new Button
			{
				Focusable = false,
				HorizontalAlignment = HorizontalAlignment.Right,
				Template = KlappKnopfVorlage(ThemeMasse.DatumsfeldKnopfSymbol, Symbole.Kalender),
			});
			k.Binde(knopf, FrameworkElement.WidthProperty, c => DatumKnopfBreite(c));
			k.Binde(knopf, FrameworkElement.MarginProperty, c => new Thickness(0, 0, Validation.GetHasError(c) ? FehlersymbolPlatz : 0, 0),
				null, Validation.HasErrorProperty);

			return new Grid { Children = { text, platzhalter, knopf, DatePicker.Klappe(k, DatumKlappenflaeche(k)) } };
		}));

	private static readonly Style SegmentfeldStil = Feldstil(typeof(Segmentfeld));

	/// <summary>Das Feld aus Datum und Zeit: Haken, Segmente, Drehpfeile und Klappschalter im Fluent-Rahmen.</summary>
	private static readonly Style DatumZeitStil = Feldstil(typeof(DateTimePicker))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<DateTimePicker>((_, k) =>
		{
			var haken = k.Teil("PART_Haken", new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
			DockPanel.SetDock(haken, Dock.Left);
			var knopf = k.Teil("PART_Knopf", new Button { Focusable = false, Template = KlappKnopfVorlage(ThemeMasse.DatumsfeldKnopfSymbol, Symbole.Kalender) });
			k.Binde(knopf, FrameworkElement.WidthProperty, c => DatumKnopfBreite(c));
			var hoch = k.Teil("PART_Hoch", Drehpfeil(k, GlyphenForm.PfeilOben));
			var runter = k.Teil("PART_Runter", Drehpfeil(k, GlyphenForm.PfeilUnten));
			DockPanel.SetDock(knopf, Dock.Right);
			DockPanel.SetDock(runter, Dock.Right);
			DockPanel.SetDock(hoch, Dock.Right);
			var segmente = k.Teil("PART_Segmente", new Segmentfeld { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) });
			var innen = new DockPanel { Children = { haken, knopf, runter, hoch, segmente, DateTimePicker.Klappe(k, DatumKlappenflaeche(k)) } };
			return Segmentrahmen(k, innen, DatumZeitFokus, DateTimePicker.SegmentFokusProperty);
		}));

	/// <summary>Das Zeitfeld: Segmente und Klappschalter im Fluent-Rahmen, darunter die Zeitklappe.</summary>
	private static readonly Style ZeitfeldStil = Feldstil(typeof(TimePicker))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<TimePicker>((_, k) =>
		{
			var knopf = k.Teil("PART_Knopf", new Button { Focusable = false, Template = KlappKnopfVorlage(ThemeMasse.ZeitfeldKnopfSymbol, Symbole.Uhr) });
			k.Binde(knopf, FrameworkElement.WidthProperty, c => DatumKnopfBreite(c));
			DockPanel.SetDock(knopf, Dock.Right);
			var segmente = k.Teil("PART_Segmente", new Segmentfeld { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) });
			var geruest = new DockPanel { Children = { knopf, segmente, TimePicker.Klappe(k, DatumKlappenflaeche(k)) } };
			return Segmentrahmen(k, geruest, SegmentFokus, TimePicker.SegmentFokusProperty);
		}));

	/// <summary>Das Vorschlagsfeld: das Textfeld und die Vorschlagsliste auf der Fluent-Fläche.</summary>
	private static readonly Style VorschlagStil = Feldstil(typeof(AutoCompleteBox))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<AutoCompleteBox>((_, k) =>
			new Grid { Children = { k.Teil("PART_TextBox", new TextBox()), AutoCompleteBox.Klappe(k, Vorschlagsflaeche(k)) } }));

	private static readonly Style SuchfeldStil = Feldstil(typeof(SearchBox))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.SuchfeldFlaeche)
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.SuchfeldRand)
		.Setze(Control.CornerRadiusProperty, ThemeMasse.SuchfeldEckenRadius);

	// ---- Klappknöpfe, Auswahlknöpfe, Drehknöpfe, Regler ---------------------------------

	/// <summary>
	/// Die aufgeteilte Schaltfläche: beide Hälften als Fluent-Schaltflächen mit Ecken nur außen, dazwischen der
	/// Trenner oder der Zwischenraum; eine eingeschaltete Umschaltvariante erscheint in Akzentfarbe.
	/// </summary>
	private static readonly Style SplitStil = new Style(typeof(SplitButton))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<SplitButton>((teilknopf, k) =>
		{
			var wurzel = SplitButton.Baue(k);
			WellavikProperty[] zustaende = teilknopf is ToggleSplitButton
				? [Control.CornerRadiusProperty, ToggleSplitButton.IsCheckedProperty]
				: [Control.CornerRadiusProperty];
			foreach (var (name, links) in new[] { ("PART_PrimaryButton", true), ("PART_SecondaryButton", false) })
			{
				if (k.Finde(name) is not Button haelfte)
					continue;
				k.Binde(haelfte, Control.CornerRadiusProperty, c => Teilecken(c, links), null, zustaende);
				k.Binde(haelfte, Control.BackgroundProperty, c => An(c) ? R(c, Fluent.Farben.Akzent) : R(c, Fluent.Farben.Flaeche), null, zustaende);
				k.Binde(haelfte, TextElement.ForegroundProperty, c => An(c) ? R(c, Fluent.Farben.TextAufAkzent) : c.Foreground, null, zustaende);
			}
			if (wurzel.Children[1] is Border trenner)
			{
				k.Binde(trenner, FrameworkElement.WidthProperty, c => Luecke(c) > 0 ? Luecke(c) : 1d);
				k.Binde(trenner, Border.BackgroundProperty, c => Luecke(c) > 0 ? ListBoxItem.Durchsichtig : R(c, ThemeFarben.KlappknopfTrenner));
			}
			return wurzel;
		}))
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
		.Setze(Control.CornerRadiusProperty, ThemeMasse.Eckenradius)
		.Setze(Control.PaddingProperty, ThemeMasse.Innenabstand)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.Schaltflaechenhoehe);

	private static readonly Style SegmentGruppenStil = new Style(typeof(SegmentedControl))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.SegmentFlaeche)
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.SegmentRand)
		.Setze(Control.BorderThicknessProperty, new Thickness(1))
		.Setze(Control.CornerRadiusProperty, ThemeMasse.SegmentRadius)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.SegmentHoehe);

	/// <summary>Ein Segment: Fläche nach Auswahl und Zustand, Ecken nach seiner Lage in der Leiste.</summary>
	private static readonly Style SegmentStil = new Style(typeof(SegmentedControlItem))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<SegmentedControlItem>((_, k) =>
		{
			WellavikProperty[] zustaende =
			[
				UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, Selector.IsSelectedProperty,
				SegmentedControlItem.IsPressedProperty, SegmentedControlItem.LageProperty
			];
			var schild = SegmentedControlItem.Baue(k);
			k.Binde(schild, Border.BackgroundProperty, c => SegmentFuellung(c), Schnell, zustaende);
			k.Binde(schild, Border.CornerRadiusProperty, c => SegmentEcken(c), null, zustaende);
			return new Grid { Children = { schild, Fokusrahmen(k) } };
		}))
		.Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.SegmentText)
		.Setze(Control.PaddingProperty, new Thickness(12, 4, 12, 4))
		.Mit(Trigger.Wenn(Selector.IsSelectedProperty, true).Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.SegmentTextGewaehlt));

	/// <summary>Ein Chip: eingeschaltet in der Auswahlfarbe, sonst die Fläche nach Zustand.</summary>
	private static readonly Style ChipStil = new Style(typeof(Chip))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<Chip>((_, k) =>
		{
			WellavikProperty[] zustaende =
			[
				UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, ButtonBase.IsPressedProperty,
				ToggleButton.IsCheckedProperty, Chip.IsCheckableProperty
			];
			var rahmen = Chip.Baue(k);
			k.Binde(rahmen, Border.BackgroundProperty, c => Gewaehlt(c) ? R(c, ThemeFarben.ChipFlaecheGewaehlt) : Von(c) switch
			{
				Zustand.Aus => R(c, Fluent.Farben.FlaecheAus),
				Zustand.Gedrueckt => R(c, Fluent.Farben.FlaecheGedrueckt),
				Zustand.Ueber => R(c, Fluent.Farben.FlaecheUeber),
				_ => R(c, ThemeFarben.ChipFlaeche),
			}, Schnell, zustaende);
			k.Binde(rahmen, Border.BorderBrushProperty, c => R(c, Gewaehlt(c) ? ThemeFarben.ChipRandGewaehlt : ThemeFarben.ChipRand), Schnell, zustaende);
			k.Binde(rahmen, TextElement.ForegroundProperty, c => !c.IsEnabled ? R(c, Fluent.Farben.TextAus)
				: R(c, Gewaehlt(c) ? ThemeFarben.ChipTextGewaehlt : ThemeFarben.ChipText), Schnell, zustaende);
			return new Grid { Children = { rahmen, Fokusrahmen(k) } };
		}))
		.Setze(Control.BorderThicknessProperty, new Thickness(1))
		.Setze(Control.CornerRadiusProperty, ThemeMasse.ChipRadius)
		.Setze(Control.PaddingProperty, new Thickness(10, 4, 10, 4))
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.ChipHoehe);

	private static readonly Style ChipGruppenStil = new Style(typeof(ChipGroup));

	private static readonly Style SchliessStil = new Style(typeof(Schliessknopf), ButtonStil)
		.Setze(Control.TemplateProperty, LeistenknopfVorlage)
		.Setze(Control.PaddingProperty, new Thickness(4))
		.Setze(FrameworkElement.MinHeightProperty, 0d);

	private static readonly Style DrehfeldStil = Feldstil(typeof(ButtonSpinner));

	private static readonly Style DrehknopfStil = new Style(typeof(Drehknopf))
		.Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextSekundaer)
		.Setze(Control.CornerRadiusProperty, new CornerRadius(InnenEcke));

	/// <summary>Der Bereichsregler mit den Fluent-Griffen der Schieberegler.</summary>
	private static readonly Style BereichsreglerStil = new Style(typeof(RangeSlider))
		.Setze(Control.TemplateProperty, ControlTemplate.Fuer<RangeSlider>((_, k) => RangeSlider.Baue(k, FluentEingabe.GriffVorlage)))
		.Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.BereichsreglerSpur)
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.BereichsreglerBahn);

	private static readonly Style BewertungStil = new Style(typeof(RatingBar))
		.Setze<Brush>(TextElement.ForegroundProperty, ThemeFarben.BewertungStern)
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.BewertungLeer);

	private static readonly Style FarbreglerStil = new Style(typeof(ColorSlider))
		.Setze<Brush>(Control.BorderBrushProperty, ThemeFarben.FarbflaecheRand)
		.Setze(Control.CornerRadiusProperty, ThemeMasse.FarbreglerRadius)
		.Setze(FrameworkElement.MinHeightProperty, ThemeMasse.FarbreglerHoehe);

	// ---- Leisten, Benachrichtigungen ----------------------------------------------------

	/// <summary>Ein Trennstrich der Leisten: waagrechte Leisten trennen senkrecht und umgekehrt.</summary>
	private static Style Trennerstil(bool senkrecht) => new Style(typeof(Separator))
		.Setze<Brush>(Control.BackgroundProperty, ThemeFarben.Trennlinie)
		.Setze(senkrecht ? FrameworkElement.HeightProperty : FrameworkElement.WidthProperty, 1d)
		.Setze(FrameworkElement.MarginProperty, senkrecht ? new Thickness(4, 2, 4, 2) : new Thickness(2, 4, 2, 4));

	private static readonly Style LeistentrennerStil = Trennerstil(senkrecht: false);

	private static readonly Style SenkrechterLeistentrennerStil = Trennerstil(senkrecht: true);

	/// <summary>Eine Benachrichtigung: Kennstreifen nach Art, daneben Titel und Text, rechts oben der Schließknopf.</summary>
	private static readonly ControlTemplate KartenVorlage = ControlTemplate.Fuer<NotificationCard>((karte, k) =>
	{
		var schliess = k.Teil("PART_Schliessknopf", new Schliessknopf { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) });
		schliess.Click += (_, _) => karte.SchliessenVerlangt?.Invoke();
		DockPanel.SetDock(schliess, Dock.Right);
		var streifen = new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 12, 0) };
		k.Binde(streifen, Border.BackgroundProperty, c => Kennfarbe(c, ((NotificationCard)c).NotificationType), null, NotificationCard.NotificationTypeProperty);
		var titel = new TextBlock { TextWrapping = TextWrapping.Wrap };
		titel.SetValue(TextElement.FontWeightProperty, 600);
		k.Binde(titel, TextBlock.TextProperty, c => ((NotificationCard)c).Title, null, NotificationCard.TitleProperty);
		var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
		k.Binde(text, TextBlock.TextProperty, c => ((NotificationCard)c).Message, null, NotificationCard.MessageProperty);
		var texte = new StackPanel { Spacing = 4, Children = { titel, text } };
		DockPanel.SetDock(streifen, Dock.Left);
		var flaeche = new Border { Child = new DockPanel { Children = { streifen, schliess, texte } }, Padding = new Thickness(12), BorderThickness = new Thickness(1) };
		k.Binde(flaeche, Border.BackgroundProperty, c => R(c, ThemeFarben.DialogFlaeche));
		k.Binde(flaeche, Border.BorderBrushProperty, c => R(c, ThemeFarben.DialogRand));
		k.Binde(flaeche, Border.CornerRadiusProperty, c => c.FindResource(ThemeMasse.BenachrichtigungRadius, new CornerRadius(8)));
		return flaeche;
	});

	/// <summary>Eine Kurzmeldung auf dunkler Fläche: der Text und, wenn einer gesetzt ist, der Aktionsknopf.</summary>
	private static readonly ControlTemplate SnackbarVorlage = ControlTemplate.Fuer<Snackbar>((leiste, k) =>
	{
		var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		k.Binde(text, TextBlock.TextProperty, c => ((Snackbar)c).Message, null, Snackbar.MessageProperty);
		k.Binde(text, TextElement.ForegroundProperty, c => R(c, Fluent.Farben.FensterHintergrund));
		var aktion = new Button { Margin = new Thickness(12, 0, 0, 0), Template = LeistenknopfVorlage, Padding = new Thickness(8, 4, 8, 4) };
		k.Binde(aktion, ContentControl.ContentProperty, c => (object?)((Snackbar)c).ActionText, null, Snackbar.ActionTextProperty);
		k.Binde(aktion, Visual.VisibilityProperty, c => string.IsNullOrEmpty(((Snackbar)c).ActionText) ? Visibility.Collapsed : Visibility.Visible,
			null, Snackbar.ActionTextProperty);
		k.Binde(aktion, TextElement.ForegroundProperty, c => R(c, Fluent.Farben.Akzent));
		aktion.Click += (_, _) => leiste.AktionGeklickt?.Invoke();
		DockPanel.SetDock(aktion, Dock.Right);
		var flaeche = new Border { Child = new DockPanel { Children = { aktion, text } }, Padding = new Thickness(16, 8, 8, 8) };
		k.Binde(flaeche, Border.BackgroundProperty, c => R(c, Fluent.Farben.TextPrimaer));
		k.Binde(flaeche, Border.CornerRadiusProperty, c => c.FindResource(ThemeMasse.SnackbarRadius, new CornerRadius(4)));
		return flaeche;
	});
}

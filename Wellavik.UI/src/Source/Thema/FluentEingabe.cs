/*
 * Attaches Fluent-style templates and styles for text fields, sliders, progress bars, toggle
 * switches and numeric up-down fields to a theme. Each Style sets a control template that is built
 * once as a static field. When the template is applied, its factory method assembles a visual tree
 * from a VorlagenKontext. Visual values are bound through k.Binde to functions of the templated
 * control, which are recomputed when the listed state properties change; some of them animate
 * through an Uebergang. Colours and sizes come from theme resources, and each size has a fallback,
 * so a theme without a size key still gets the default dimensions.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Bindung;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

using static Wellavik.UI.Animation.Beschleunigungen;
using static Wellavik.UI.Animation.Interpolationen;

namespace Wellavik.UI.Themes;

// Texteingaben, Schieber, Ladebalken, Kippschalter und Zahlenfeld.
internal static class FluentEingabe
{
    /// <summary>
    /// Hands the five shared static Style instances to the theme, one for each control type. Every
    /// theme passed here therefore receives the same Style objects.
    /// </summary>
    public static void Trage(Theme theme)
    {
        theme.SetzeStil(typeof(TextBoxBase), FeldStil);
        theme.SetzeStil(typeof(Slider), ReglerStil);
        theme.SetzeStil(typeof(ProgressBar), BalkenStil);
        theme.SetzeStil(typeof(ToggleSwitch), KippStil);
        theme.SetzeStil(typeof(NumericUpDown), ZahlStil);
    }

    // -- Farben und Maße ----------------------------------------------------

    private static Brush? R(Control c, RessourcenSchluessel<Brush> k) => c.FindResource(k);
    /// <summary>
    /// True while the validation system reports an error on the control. Error state overrides
    /// focus and normal colours in the field border and focus line.
    /// </summary>
    private static bool Fehler(Control c) => Validation.GetHasError(c);
    /// <summary>
    /// Looks up a numeric theme resource and returns ersatz when it is missing. Every size in this
    /// file goes through here with its own default.
    /// </summary>
    private static double Mass(Control c, RessourcenSchluessel<double> k, double ersatz) => c.FindResource(k, ersatz);

    // -- Texteingabe --------------------------------------------------------

    private static readonly Uebergang<Brush> Schnell = new(TimeSpan.FromMilliseconds(83), Pinsel);
    /// <summary>
    /// Changes to any of these properties re-run the field bindings that use this list. Background
    /// is included because the unfocused, unhovered underlay falls back to c.Background.
    /// </summary>
    private static readonly WellavikProperty[] FeldZustaende =
    [UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, UIElement.IsFocusedProperty, Validation.HasErrorProperty, Control.BackgroundProperty];
    /// <summary>
    /// Foreground is listed because the filled part of the slider takes the effective foreground
    /// when enabled.
    /// </summary>
    private static readonly WellavikProperty[] ReglerZustaende =
    [UIElement.IsEnabledProperty, TextElement.ForegroundProperty, Control.BackgroundProperty];
    /// <summary>
    /// Pointer-over and IsDragging change the size that Punkt computes, so both must trigger a
    /// recompute of the dot.
    /// </summary>
    private static readonly WellavikProperty[] GriffZustaende =
    [UIElement.IsPointerOverProperty, Thumb.IsDraggingProperty, UIElement.IsEnabledProperty, TextElement.ForegroundProperty];
    /// <summary>
    /// The multiline-dependent alignments of the content host and placeholder are recomputed only
    /// when one of these two properties changes.
    /// </summary>
    private static readonly WellavikProperty[] MehrzeilZustaende =
    [TextBoxBase.AcceptsReturnProperty, TextBoxBase.TextWrappingProperty];
    /// <summary>
    /// Every switch colour depends on enabled, hover and checked state.
    /// </summary>
    private static readonly WellavikProperty[] SchalterZustaende =
    [UIElement.IsEnabledProperty, UIElement.IsPointerOverProperty, ToggleButton.IsCheckedProperty];

    // Rand des Feldes: im Fehlerfall kritisch, bei Fokus die Fokusfarbe,
    // sonst die übergebene Farbe.
    private static Brush? FeldRand(Control c, RessourcenSchluessel<Brush> normal)
        => Fehler(c) ? R(c, Fluent.Farben.Kritisch)
        : c.IsFocused ? R(c, ThemeFarben.FeldRandFokus) ?? R(c, normal)
        : R(c, normal);

    /// <summary>
    /// Builds the text field template as a Grid of five layers: underlay, border, placeholder,
    /// content host and focus line.
    /// </summary>
    private static UIElement Feld(VorlagenKontext k)
    {
        // The underlay takes the control's corner radius, so its rounded corners match the border
        // drawn over it.
        var hintergrund = new Border();
        k.Binde(hintergrund, Border.CornerRadiusProperty, Control.CornerRadiusProperty);

        // Der Untergrund folgt dem Zustand: deaktiviert vor fokussiert vor
        // überfahren, sonst der Hintergrund des Feldes.
        k.Binde(hintergrund, Border.BackgroundProperty,
            static c => !c.IsEnabled ? R(c, Fluent.Farben.FlaecheAus)
                : c.IsFocused ? R(c, Fluent.Farben.EingabeAktiv)
                : c.IsPointerOver ? R(c, Fluent.Farben.FlaecheUeber)
                : c.Background, Schnell, FeldZustaende);

        // Feiner Rand ringsum mit dem kräftigeren unteren Strich.
        var rand = new FluentRand();
        // The border takes the same corner radius as the underlay so the two outlines line up.
        k.Binde(rand, FluentRand.CornerRadiusProperty, Control.CornerRadiusProperty);
        // Sides and top use the thin Rand colour. Error or focus replaces it through FeldRand, and
        // a missing FeldRandFokus resource falls back to this colour.
        k.Binde(rand, FluentRand.RandProperty,
            static c => FeldRand(c, Fluent.Farben.Rand), zustände: FeldZustaende);
        // The bottom stroke uses RandStark while enabled and Rand while disabled. Focus or error
        // overrides both, so for example a focused field with FeldRandFokus defined draws every
        // side in that colour.
        k.Binde(rand, FluentRand.UntenProperty,
            static c => FeldRand(c, c.IsEnabled ? Fluent.Farben.RandStark : Fluent.Farben.Rand), zustände: FeldZustaende);

        // Mehrzeilig füllt der Innenraum die Höhe, einzeilig steht er mittig.
        var inhalt = k.Teil("PART_ContentHost", new ScrollViewer());
        // The content host's margin equals the control padding, and the placeholder below gets the
        // same margin, so the hint text sits where typed text begins.
        k.Binde(inhalt, FrameworkElement.MarginProperty, Control.PaddingProperty);
        k.Binde(inhalt, FrameworkElement.VerticalAlignmentProperty,
            static c => ((TextBoxBase)c).IstMehrzeilig ? VerticalAlignment.Stretch : VerticalAlignment.Center,
            zustände: MehrzeilZustaende);

        // The placeholder is excluded from hit testing so it never takes pointer input meant for
        // the field.
        var platzhalter = k.Teil("PART_Platzhalter", new TextBlock
        {
            IsHitTestVisible = false,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A null PlaceholderText is shown as an empty string.
        k.Binde(platzhalter, TextBlock.TextProperty, static c => ((TextBoxBase)c).PlaceholderText ?? "", zustände: TextBoxBase.PlaceholderTextProperty);
        k.Binde(platzhalter, FrameworkElement.MarginProperty, Control.PaddingProperty);
        k.Binde(platzhalter, FrameworkElement.VerticalAlignmentProperty,
            static c => ((TextBoxBase)c).IstMehrzeilig ? VerticalAlignment.Top : VerticalAlignment.Center,
            zustände: MehrzeilZustaende);
        k.Binde(platzhalter, TextBlock.TextAlignmentProperty, TextBoxBase.TextAlignmentProperty);

        // Der Platzhalter erhält die eigene Platzhalterfarbe des Themas.
        k.Binde(platzhalter, TextElement.ForegroundProperty,
            static c => R(c, ThemeFarben.PlatzhalterText));
        // Visible while the control reports the placeholder as showing. Otherwise it is Collapsed
        // when there is no placeholder text and Hidden when there is, so a hidden hint keeps its
        // space in layout.
        k.Binde(platzhalter, Visual.VisibilityProperty,
            static c => ((TextBoxBase)c).PlatzhalterSichtbar ? Visibility.Visible
                : string.IsNullOrEmpty(((TextBoxBase)c).PlaceholderText) ? Visibility.Collapsed : Visibility.Hidden,
            zustände: [TextBoxBase.PlatzhalterSichtbarProperty, TextBoxBase.PlaceholderTextProperty]);

        // Fokuslinie unten: im Fehlerfall kritisch, sonst Akzent; Höhe 0 blendet
        // sie ganz aus.
        var fokuslinie = k.Teil("PART_Fokuslinie", new Border { VerticalAlignment = VerticalAlignment.Bottom });
        // The focus line's height is the FokuslinieDicke resource, 2 by default.
        k.Binde(fokuslinie, FrameworkElement.HeightProperty,
            static c => Mass(c, ThemeMasse.FokuslinieDicke, 2));
        // Top corners are square and bottom corners follow the control, so the line fits the
        // rounded bottom edge of the field.
        k.Binde(fokuslinie, Border.CornerRadiusProperty,
            static c => new CornerRadius(0, 0, c.CornerRadius.BottomRight, c.CornerRadius.BottomLeft), zustände: Control.CornerRadiusProperty);
        // An error shows Kritisch, otherwise the line uses Akzent.
        k.Binde(fokuslinie, Border.BackgroundProperty,
            static c => Fehler(c) ? R(c, Fluent.Farben.Kritisch) : R(c, Fluent.Farben.Akzent), zustände: FeldZustaende);

        // Shown only with focus or a validation error, and only when the thickness is above 0.
        // With thickness 0 the line stays Hidden even when the field is focused.
        k.Binde(fokuslinie, Visual.VisibilityProperty,
            static c => (c.IsFocused || Fehler(c)) && Mass(c, ThemeMasse.FokuslinieDicke, 2) > 0
                ? Visibility.Visible : Visibility.Hidden, zustände: FeldZustaende);

        // Later children are drawn over earlier ones, so typed text lies above the placeholder and
        // the focus line covers the bottom border.
        return new Grid { Children = { hintergrund, rand, platzhalter, inhalt, fokuslinie } };
    }

    // -- Schieber -----------------------------------------------------------

    private static UIElement Regler(VorlagenKontext k)
    {
        // The track, with its thumb and its two repeat buttons, comes from Slider.Bahn. This
        // method only styles and arranges it.
        Track spur = Slider.Bahn(k);

        Thumb griff = spur.Thumb;
        // The thumb gets GriffVorlage. This runs at template application, after every static field
        // is initialized.
        griff.Template = GriffVorlage;

        // Width and height share GriffGroesse, so the thumb is square and the half-size radius in
        // GriffVorlage makes it a circle.
        k.Binde(griff, FrameworkElement.WidthProperty, static c => Mass(c, ThemeMasse.GriffGroesse, 20));
        k.Binde(griff, FrameworkElement.HeightProperty, static c => Mass(c, ThemeMasse.GriffGroesse, 20));

        // Teil vom Anfang bis zum Griff: Akzentfarbe; Rest vom Griff bis zum Ende: der kräftige Untergrund.
        k.Binde(spur.DecreaseRepeatButton, Control.BackgroundProperty,
            static c => c.IsEnabled ? TextElement.WirksamerVordergrund(c) : R(c, Fluent.Farben.AkzentAus), zustände: ReglerZustaende);
        // The part after the thumb uses the control Background, which ReglerStil sets to
        // RandStark. Disabled, it switches to RandStarkAus.
        k.Binde(spur.IncreaseRepeatButton, Control.BackgroundProperty,
            static c => c.IsEnabled ? c.Background : R(c, Fluent.Farben.RandStarkAus), zustände: ReglerZustaende);

        var teilstriche = Slider.Teilstriche(k, TickPlacement.TopLeft, static c => R(c, Fluent.Farben.TextSekundaer));
        var teilstricheUnten = Slider.Teilstriche(k, TickPlacement.BottomRight, static c => R(c, Fluent.Farben.TextSekundaer));
        // Both tick bars reserve 20 units.
        teilstriche.ReservedSpace = teilstricheUnten.ReservedSpace = 20;

        var stapel = new DockPanel();
        // A vertical slider docks the tick bars left and right, a horizontal one top and bottom.
        // Only a change of Orientation re-evaluates this.
        k.Binde(teilstriche, DockPanel.DockProperty,
            static c => ((Slider)c).Orientation == Orientation.Vertical ? Dock.Left : Dock.Top,
            zustände: Slider.OrientationProperty);
        k.Binde(teilstricheUnten, DockPanel.DockProperty,
            static c => ((Slider)c).Orientation == Orientation.Vertical ? Dock.Right : Dock.Bottom,
            zustände: Slider.OrientationProperty);
        stapel.Children.Add(teilstriche);
        stapel.Children.Add(teilstricheUnten);
        // The track is added after both docked tick bars so it is laid out in the space between
        // them.
        stapel.Children.Add(spur);

        return stapel;
    }

    // Der Griff: ein Punkt in der Vordergrundfarbe auf einer runden Knopffläche,
    // größer beim Überfahren, kleiner beim Ziehen.
    internal static readonly ControlTemplate GriffVorlage = ControlTemplate.Fuer<Thumb>(static (_, k) =>
    {
        var kranz = new Border { BorderThickness = new Thickness(1) };
        // The ring's radius is half of GriffGroesse with the same default of 20 as the thumb size,
        // so the ring is a circle.
        k.Binde(kranz, Border.CornerRadiusProperty, static c => new CornerRadius(Mass(c, ThemeMasse.GriffGroesse, 20) / 2));
        k.Binde(kranz, Border.BackgroundProperty, static c => R(c, Fluent.Farben.KnopfFlaeche));
        // GriffRand is optional in a theme. Without it the ring uses the general Rand colour.
        k.Binde(kranz, Border.BorderBrushProperty, static c => R(c, ThemeFarben.GriffRand) ?? R(c, Fluent.Farben.Rand));

        var punkt = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Width, height and radius all come from Punkt, so the dot stays round while hover and
        // drag resize it.
        k.Binde(punkt, FrameworkElement.WidthProperty, static c => Punkt(c), zustände: GriffZustaende);
        k.Binde(punkt, FrameworkElement.HeightProperty, static c => Punkt(c), zustände: GriffZustaende);
        k.Binde(punkt, Border.CornerRadiusProperty, static c => new CornerRadius(Punkt(c) / 2), zustände: GriffZustaende);
        // Disabled thumbs show AkzentAus instead of the inherited foreground.
        k.Binde(punkt, Border.BackgroundProperty, static c => c.IsEnabled ? TextElement.WirksamerVordergrund(c) : R(c, Fluent.Farben.AkzentAus), zustände: GriffZustaende);

        return new Grid { Children = { kranz, punkt } };
    });

    /// <summary>
    /// Returns the dot diameter: ReglerPunkt (default 12) minus 2 while dragging, clamped at 0, or
    /// plus 2 while hovered. Dragging is checked first and so wins over hover. With 12: drag gives
    /// 10, hover 14. Any value of 0 or less yields 0.
    /// </summary>
    private static double Punkt(Control c)
    {
        double punkt = Mass(c, ThemeMasse.ReglerPunkt, 12);
        if (punkt <= 0) return 0;
        return c is Thumb { IsDragging: true } ? Math.Max(0, punkt - 2)
            : c.IsPointerOver ? punkt + 2 : punkt;
    }

    // -- Ladebalken ---------------------------------------------------------

    // Linien dicker als ein Pixel erhalten runde Enden mit der halben Dicke
    // als Radius.
    private static CornerRadius LinienRadius(double dicke) => new(dicke > 1 ? dicke / 2 : 0);

    /// <summary>
    /// Lays the thin track line and the thicker indicator on top of each other, both vertically
    /// centred in PART_Track.
    /// </summary>
    private static UIElement Balken(VorlagenKontext k)
    {
        var spur = new Border { VerticalAlignment = VerticalAlignment.Center };
        k.Binde(spur, FrameworkElement.HeightProperty, static c => Mass(c, ThemeMasse.BalkenLinie, 1));
        // A line of the default thickness 1 gets square ends. A thickness of 4 would get radius 2.
        k.Binde(spur, Border.CornerRadiusProperty, static c => LinienRadius(Mass(c, ThemeMasse.BalkenLinie, 1)));
        k.Binde(spur, Border.BackgroundProperty, Control.BackgroundProperty);

        // Anzeiger in der Vordergrundfarbe, deaktiviert gedämpft.
        var anzeiger = k.Teil("PART_Indicator", new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
        k.Binde(anzeiger, FrameworkElement.HeightProperty, static c => Mass(c, ThemeMasse.BalkenAnzeiger, 3));
        // Unlike the track, the indicator is always rounded to half its height: 3 gives 1.5.
        k.Binde(anzeiger, Border.CornerRadiusProperty, static c => new CornerRadius(Mass(c, ThemeMasse.BalkenAnzeiger, 3) / 2));
        k.Binde(anzeiger, Border.BackgroundProperty,
            static c => c.IsEnabled ? TextElement.WirksamerVordergrund(c) : R(c, Fluent.Farben.AkzentAus), zustände: [UIElement.IsEnabledProperty, TextElement.ForegroundProperty]);

        // Die Bahn ist mindestens so hoch wie der Anzeiger.
        var bahn = k.Teil("PART_Track", new Grid());
        // Without this minimum the Grid could be shorter than the indicator's height of 3 and clip
        // it.
        k.Binde(bahn, FrameworkElement.MinHeightProperty, static c => Mass(c, ThemeMasse.BalkenAnzeiger, 3));

        bahn.Children.Add(spur);
        bahn.Children.Add(anzeiger);
        return bahn;
    }

    // -- Kippschalter -------------------------------------------------------

    // Der Knopf der Pille sitzt links, rechts daneben die Beschriftung; eingeschaltet rutscht der Knopf nach rechts.
    private static UIElement Kippschalter(VorlagenKontext k)
    {
        // The pill defaults to 40 by 20 with radius 10, which gives fully round ends.
        var pille = k.Teil("PART_Pille", new Border { BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center });
        k.Binde(pille, FrameworkElement.WidthProperty, static c => Mass(c, ThemeMasse.KippBreite, 40));
        k.Binde(pille, FrameworkElement.HeightProperty, static c => Mass(c, ThemeMasse.KippHoehe, 20));
        k.Binde(pille, Border.CornerRadiusProperty, static c => new CornerRadius(Mass(c, ThemeMasse.KippHoehe, 20) / 2));
        // Checked uses the accent family, unchecked the alternate surfaces. Disabled is tested
        // before hover in both branches, and colour changes animate with Schnell.
        k.Binde(pille, Border.BackgroundProperty,
            static c => An(c) ? R(c, !c.IsEnabled ? Fluent.Farben.AkzentAus : c.IsPointerOver ? Fluent.Farben.AkzentUeber : Fluent.Farben.Akzent)
                : R(c, !c.IsEnabled ? Fluent.Farben.FlaecheAus : c.IsPointerOver ? Fluent.Farben.AltUeber : Fluent.Farben.AltFlaeche), Schnell, SchalterZustaende);
        // A checked switch has no border brush, so the filled accent pill has no outline.
        k.Binde(pille, Border.BorderBrushProperty,
            static c => An(c) ? null : R(c, c.IsEnabled ? Fluent.Farben.RandStark : Fluent.Farben.RandStarkAus), zustände: SchalterZustaende);

        // The knob is left-aligned, so its left margin alone sets its position along the pill.
        var knopf = k.Teil("PART_Knopf", new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
        k.Binde(knopf, FrameworkElement.WidthProperty, static c => Mass(c, ThemeMasse.KippKnopf, 12));
        k.Binde(knopf, FrameworkElement.HeightProperty, static c => Mass(c, ThemeMasse.KippKnopf, 12));
        k.Binde(knopf, Border.CornerRadiusProperty, static c => new CornerRadius(Mass(c, ThemeMasse.KippKnopf, 12) / 2));

        // Only IsChecked triggers the margin, and the slide is animated over
        // ToggleSwitch.Gleitzeit with the Ausrollen easing.
        k.Binde(knopf, FrameworkElement.MarginProperty, static c => KnopfRand(c),
            new Uebergang<Thickness>(ToggleSwitch.Gleitzeit, Interpolationen.Rand, Ausrollen), zustände: ToggleButton.IsCheckedProperty);
        // Checked knobs use the on-accent text colour, unchecked ones the secondary text colour,
        // each with a dimmed disabled variant.
        k.Binde(knopf, Border.BackgroundProperty,
            static c => An(c) ? R(c, c.IsEnabled ? Fluent.Farben.TextAufAkzent : Fluent.Farben.TextAufAkzentAus)
                : R(c, c.IsEnabled ? Fluent.Farben.TextSekundaer : Fluent.Farben.TextAus), zustände: SchalterZustaende);

        // The Grid places the knob on top of the pill in the same cell.
        var stapel = new Grid { VerticalAlignment = VerticalAlignment.Center };
        stapel.Children.Add(pille);
        stapel.Children.Add(knopf);

        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Children = { stapel } };
        // A 12-unit left margin separates the label from the pill.
        var inhalt = k.Teil("PART_Inhalt", new ContentPresenter { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // Any change to checked state or to the three content properties re-picks the label
        // through Beschriftung.
        k.Binde(inhalt, ContentPresenter.ContentProperty,
            static c => Beschriftung((ToggleSwitch)c), zustände: [ToggleButton.IsCheckedProperty, ToggleSwitch.OnContentProperty, ToggleSwitch.OffContentProperty, ContentControl.ContentProperty]);
        k.Binde(inhalt, TextElement.ForegroundProperty,
            static c => R(c, c.IsEnabled ? Fluent.Farben.TextPrimaer : Fluent.Farben.TextAus), zustände: [UIElement.IsEnabledProperty]);
        zeile.Children.Add(inhalt);
        return zeile;
    }

    /// <summary>
    /// Only IsChecked == true counts as on. Null, the indeterminate state, is treated as off.
    /// </summary>
    private static bool An(Control c) => c is ToggleButton { IsChecked: true };

    /// <summary>
    /// Insets the knob by half the height difference on both ends. With 40, 20 and 12: off gives
    /// left 4, on gives 40 − 12 − 4 = 24. Both values are clamped at 0 when the knob is larger than
    /// the pill.
    /// </summary>
    private static Thickness KnopfRand(Control c)
    {
        double breite = Mass(c, ThemeMasse.KippBreite, 40);
        double hoehe = Mass(c, ThemeMasse.KippHoehe, 20);
        double knopf = Mass(c, ThemeMasse.KippKnopf, 12);
        double links = Math.Max(0, (hoehe - knopf) / 2);
        return new Thickness(An(c) ? Math.Max(0, breite - knopf - links) : links, 0, 0, 0);
    }

    // Die Beschriftung der gerade aktiven Stellung, sonst der allgemeine Inhalt.
    private static object? Beschriftung(ToggleSwitch s)
        => (s.IsChecked == true ? s.OnContent : s.OffContent) ?? s.Content;

    // -- Zahleneingabe ------------------------------------------------------

    // Das Textfeld füllt alles außer den beiden in die Rechte Kante gedockten Pfeilknöpfen des Feldes.
    private static UIElement Zahlenfeld(VorlagenKontext k)
    {
        // The inner TextBox is never narrower than 32.
        var text = k.Teil("PART_Text", new TextBox { MinWidth = 32 });
        var hoch = k.Teil("PART_Hoch", Pfeilknopf(k, GlyphenForm.PfeilOben));
        var runter = k.Teil("PART_Runter", Pfeilknopf(k, GlyphenForm.PfeilUnten));
        // Both buttons dock to the right. Children dock in order, so runter, added first, takes
        // the outermost edge and hoch sits to its left.
        DockPanel.SetDock(hoch, Dock.Right);
        DockPanel.SetDock(runter, Dock.Right);

        return new DockPanel { Children = { runter, hoch, text } };
    }

    // Ein Pfeil im nicht fokussierbaren Wiederholknopf, höchstens so breit
    // wie das Feld hoch ist.
    internal static RepeatButton Pfeilknopf(VorlagenKontext k, GlyphenForm form)
    {
        // The arrow glyph has a fixed size of 24 by 24.
        var pfeil = new FluentGlyphe { Width = 24, Height = 24, Form = form };
        k.Binde(pfeil, FluentGlyphe.FuellungProperty,
            static c => R(c, c.IsEnabled ? Fluent.Farben.TextSekundaer : Fluent.Farben.TextAus), zustände: UIElement.IsEnabledProperty);

        // Being non-focusable keeps focus in the text box while the arrows are pressed.
        var knopf = new RepeatButton
        {
            Content = pfeil,
            Focusable = false,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = default
        };
        // The button width is FeldHoehe, capped at 32. A field height of 28 gives 28, and 40 gives
        // 32.
        k.Binde(knopf, FrameworkElement.WidthProperty,
            static c => Math.Min(Mass(c, ThemeMasse.FeldHoehe, 32), 32));
        return knopf;
    }

    // -- Vorlagen und Stile -------------------------------------------------

    private static readonly ControlTemplate FeldVorlage = ControlTemplate.Fuer<TextBoxBase>(static (_, k) => Feld(k));
    private static readonly ControlTemplate ReglerVorlage = ControlTemplate.Fuer<Slider>(static (_, k) => Regler(k));
    private static readonly ControlTemplate BalkenVorlage = ControlTemplate.Fuer<ProgressBar>(static (_, k) => Balken(k));
    private static readonly ControlTemplate KippVorlage = ControlTemplate.Fuer<ToggleSwitch>(static (_, k) => Kippschalter(k));
    private static readonly ControlTemplate ZahlVorlage = ControlTemplate.Fuer<NumericUpDown>(static (_, k) => Zahlenfeld(k));

    /// <summary>
    /// Static readonly fields initialize in declaration order, so each template field must stay
    /// above the style that uses it or the style would store null. The style supplies the field
    /// defaults that the template bindings read back, such as the Background used by the underlay.
    /// </summary>
    private static readonly Style FeldStil = new Style(typeof(TextBoxBase), null)
        .Setze<ControlTemplate>(Control.TemplateProperty, FeldVorlage)
        .Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Flaeche)
        .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze<Thickness>(Control.PaddingProperty, ThemeMasse.FeldAbstand)
        .Setze<CornerRadius>(Control.CornerRadiusProperty, ThemeMasse.FeldRadius)
        .Setze<Thickness>(Control.BorderThicknessProperty, new Thickness(1))
        .Setze<double>(FrameworkElement.MinHeightProperty, ThemeMasse.FeldHoehe);

    /// <summary>
    /// The foreground Akzent feeds the filled part and the thumb dot, and the background RandStark
    /// feeds the unfilled part.
    /// </summary>
    private static readonly Style ReglerStil = new Style(typeof(Slider), null)
        .Setze<ControlTemplate>(Control.TemplateProperty, ReglerVorlage)
        .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.Akzent)
        .Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.RandStark);

    /// <summary>
    /// The minimum height matches the indicator thickness key, just as PART_Track does.
    /// </summary>
    private static readonly Style BalkenStil = new Style(typeof(ProgressBar), null)
        .Setze<ControlTemplate>(Control.TemplateProperty, BalkenVorlage)
        .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.Akzent)
        .Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.RandStark)
        .Setze<double>(FrameworkElement.MinHeightProperty, ThemeMasse.BalkenAnzeiger);

    /// <summary>
    /// Left alignment keeps the switch at its natural width instead of stretching across its
    /// container.
    /// </summary>
    private static readonly Style KippStil = new Style(typeof(ToggleSwitch), null)
        .Setze<ControlTemplate>(Control.TemplateProperty, KippVorlage)
        .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze<double>(FrameworkElement.MinHeightProperty, ThemeMasse.Schaltflaechenhoehe)
        .Setze<HorizontalAlignment>(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);

    /// <summary>
    /// Only the template and the minimum height are set here. The arrows and the inner TextBox take
    /// their colours from their own bindings and styles.
    /// </summary>
    private static readonly Style ZahlStil = new Style(typeof(NumericUpDown), null)
        .Setze<ControlTemplate>(Control.TemplateProperty, ZahlVorlage)
        .Setze<double>(FrameworkElement.MinHeightProperty, ThemeMasse.FeldHoehe);
}

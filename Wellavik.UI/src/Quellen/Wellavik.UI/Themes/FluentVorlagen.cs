/*
 * Registers Fluent-styled `Style` objects per control type on a `Theme`, and supplies helpers that
 * pick brushes and sizes from a control's current state whenever a binding is evaluated. `Trage`
 * is the entry point. It sets styles for the base control types, then hands off to `FluentListen`,
 * `FluentGitter` and the grouped `Trage*Stile` methods, some of which also store styles under
 * toolbar and status bar resource keys. The state-based helpers share `Von`, which reduces a
 * control to one `Zustand`, plus `R` and `Mass` for resource lookups. `Leiste` and `Pfeil` build
 * the scrollbar template, binding its margins, sizes, radius and visibility to orientation, hover
 * and enabled state.
 */
using System;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

internal static partial class FluentVorlagen
{
    /// <summary>Fläche eines Leistenknopfs je nach Zustand; eingerastete Knöpfe erscheinen gedrückt.</summary>
    private static Brush? Leistenflaeche(Control c)
    {
        // `Von` resolves disabled, then pressed, then hover, so a checked `ToggleButton` that is
        // hovered shows the hover fill. Only the `Normal` and `Ausgewaehlt` states reach
        // `default`, where the checked test applies.
        switch (Von(c))
        {
            case Zustand.Aus:
                // Returning null leaves no fill at all, so a disabled button shows no background
                // even when it is checked.
                return null;
            case Zustand.Gedrueckt:
                return R(c, Fluent.Farben.FlaecheGedrueckt);
            case Zustand.Ueber:
                return R(c, Fluent.Farben.FlaecheUeber);
            default:
                return c is ToggleButton { IsChecked: true } ? R(c, Fluent.Farben.FlaecheGedrueckt) : null;
        }
    }

    private static double Griff(Control c, bool breit)
    {
        // The thickness is capped at 4 whatever the resource holds, while the grip length uses the
        // resource with a fallback of 0.
        double dicke = Math.Min(Mass(c, ThemeMasse.TeilerBreite, 4d), 4d);
        double laenge = Mass(c, ThemeMasse.TeilerGriffLaenge, 0d);
        // The length is returned when the splitter's axis differs from the requested one. For
        // example, a column splitter (`IstSpaltenTeiler` true) asked for its width (`breit` true)
        // gets `dicke`, at most 4, and asked for its height gets `laenge`.
        return ((GridSplitter)c).IstSpaltenTeiler != breit ? laenge : dicke;
    }

    private static double SplitterGriff(Control c, bool breit)
    {
        double dicke = Math.Min(Mass(c, ThemeMasse.TeilerBreite, 4d), 4d);
        double laenge = Mass(c, ThemeMasse.TeilerGriffLaenge, 0d);
        // This uses the same rule as `Griff`, but with `IsVertical` of a `Splitter`. The cast
        // throws if `c` is any other type.
        return ((Splitter)c).IsVertical != breit ? laenge : dicke;
    }

    /// <summary>Textfarbe eines Verweises; eine lokal gesetzte Vordergrundfarbe hat Vorrang.</summary>
    private static Brush? VerweisFarbe(Control c)
    {
        // A local value wins only when it is non-null; a locally set null falls through to the
        // state colours below.
        if (c.TryReadLocalValue<Brush>(TextElement.ForegroundProperty, out var lokal) && lokal is not null)
            return lokal;

        Brush? farbe;
        // The order decides precedence: disabled beats pressed, pressed beats visited, visited
        // beats hover. A pressed, visited link therefore shows the pressed colour.
        if (!c.IsEnabled)
            farbe = R(c, ThemeFarben.TextAus);
        else if (c is ButtonBase { IsPressed: true })
            farbe = R(c, ThemeFarben.VerweisGedrueckt);
        else if (c is HyperlinkButton { IsVisited: true })
            farbe = R(c, ThemeFarben.VerweisBesucht);
        else if (c.IsPointerOver)
            farbe = R(c, ThemeFarben.VerweisUeber);
        else
            farbe = R(c, ThemeFarben.Verweis);

        // `R` returns null when a key is not found, so a missing state colour falls back to the
        // general text colour.
        return farbe ?? R(c, ThemeFarben.Text);
    }

    /// <summary>
    /// Each `SetzeStil` call binds one control type to a style. `FluentListen` and `FluentGitter`
    /// register their own groups on the same theme.
    /// </summary>
    public static void Trage(Theme theme)
    {
        theme.SetzeStil(typeof(ButtonBase), ButtonStil);
        theme.SetzeStil(typeof(CheckBox), CheckBoxStil);
        theme.SetzeStil(typeof(RadioButton), RadioStil);
        theme.SetzeStil(typeof(ScrollBar), LeistenStil);
        theme.SetzeStil(typeof(ToolTip), ToolTipStil);
        theme.SetzeStil(typeof(Window), FensterStil);
        FluentListen.Trage(theme);
        FluentGitter.Trage(theme);
        TrageTeilerStile(theme);
        TrageVerweisStile(theme);
        TrageDialogStile(theme);
        TrageKalenderStile(theme);
        TrageDatumsfeldStile(theme);
        TrageZeitStile(theme);
        TrageVorschlagStile(theme);
        TrageKlappknopfStile(theme);
        TrageAuswahlknopfStile(theme);
        TrageDrehknopfStile(theme);
        TrageBereichsreglerStile(theme);
        TrageBewertungStile(theme);
        TrageFarbwahlStile(theme);
        TrageLeistenStile(theme);
        TrageBenachrichtigungsStile(theme);
        TrageAndockStile(theme);
    }

    private static void TrageTeilerStile(Theme theme)
    {
        theme.SetzeStil(typeof(GridSplitter), TeilerStil);
        theme.SetzeStil(typeof(SplitContainer), TeilerContainerStil);
        theme.SetzeStil(typeof(Splitter), SplitterStil);
    }

    private static void TrageVerweisStile(Theme theme)
    {
        theme.SetzeStil(typeof(HyperlinkButton), VerweisKnopfStil);
        theme.SetzeStil(typeof(LinkLabel), EtikettStil);
    }

    private static void TrageDialogStile(Theme theme)
    {
        theme.SetzeStil(typeof(Meldungskarte), MeldungskarteStil);
        theme.SetzeStil(typeof(Aufgabenkarte), AufgabenkarteStil);
    }

    private static void TrageKalenderStile(Theme theme)
    {
        theme.SetzeStil(typeof(Calendar), KalenderStil);
        theme.SetzeStil(typeof(Kalendermonat), KalendermonatStil);
        theme.SetzeStil(typeof(CalendarDayButton), TagStil);
        theme.SetzeStil(typeof(CalendarButton), MonatStil);
    }

    private static void TrageDatumsfeldStile(Theme theme)
    {
        theme.SetzeStil(typeof(DatePicker), DatumsfeldStil);
        theme.SetzeStil(typeof(Segmentfeld), SegmentfeldStil);
        theme.SetzeStil(typeof(DateTimePicker), DatumZeitStil);
    }

    private static void TrageZeitStile(Theme theme)
    {
        theme.SetzeStil(typeof(TimePicker), ZeitfeldStil);
    }

    private static void TrageVorschlagStile(Theme theme)
    {
        theme.SetzeStil(typeof(AutoCompleteBox), VorschlagStil);
        theme.SetzeStil(typeof(SearchBox), SuchfeldStil);
    }

    private static void TrageKlappknopfStile(Theme theme)
    {
        theme.SetzeStil(typeof(SplitButton), SplitStil);
        // `??=` builds the `DropDownButton` style once and then reuses that same instance when
        // `Trage` runs again. It passes `ButtonStil` where the other styles pass null, and only
        // swaps in `DropDownVorlage` as the template.
        theme.SetzeStil(typeof(DropDownButton), _dropDownStil ??= new Style(typeof(DropDownButton), ButtonStil)
            .Setze<ControlTemplate>(Control.TemplateProperty, DropDownVorlage));
    }

    private static void TrageLeistenStile(Theme theme)
    {
        theme.SetzeStil(typeof(ToolBar), new Style(typeof(ToolBar), null)
            .Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Flaeche)
            .Setze<Thickness>(Control.PaddingProperty, new Thickness(2d))
            .Setze<CornerRadius>(Control.CornerRadiusProperty, ThemeMasse.LeisteRadius));
        // Plain buttons and toggle buttons in a toolbar are given the same style under two
        // resource keys.
        theme.Ressourcen.Setze<Style>(ToolBar.ButtonStyleKey, LeistenknopfStil);
        theme.Ressourcen.Setze<Style>(ToolBar.ToggleButtonStyleKey, LeistenknopfStil);
        theme.Ressourcen.Setze<Style>(ToolBar.SeparatorStyleKey, LeistentrennerStil);
        theme.Ressourcen.Setze<Style>(ToolBar.VerticalSeparatorStyleKey, SenkrechterLeistentrennerStil);
        // Only the top edge gets a 1-unit border, which separates the status bar from the content
        // above it.
        theme.SetzeStil(typeof(StatusBar), new Style(typeof(StatusBar), null)
            .Setze<Brush>(Control.BackgroundProperty, Fluent.Farben.Flaeche)
            .Setze<Brush>(Control.BorderBrushProperty, Fluent.Farben.Rand)
            .Setze<Thickness>(Control.BorderThicknessProperty, new Thickness(0d, 1d, 0d, 0d))
            .Setze<Thickness>(Control.PaddingProperty, new Thickness(4d, 2d, 4d, 2d)));
        // Items are padded 6 horizontally and 2 vertically, and their content is centred
        // vertically within the bar height.
        theme.SetzeStil(typeof(StatusBarItem), new Style(typeof(StatusBarItem), null)
            .Setze<Thickness>(Control.PaddingProperty, new Thickness(6d, 2d, 6d, 2d))
            .Setze<VerticalAlignment>(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        theme.Ressourcen.Setze<Style>(StatusBar.SeparatorStyleKey, LeistentrennerStil);
    }

    private static void TrageBenachrichtigungsStile(Theme theme)
    {
        theme.SetzeStil(typeof(NotificationCard), new Style(typeof(NotificationCard), null)
            .Setze<ControlTemplate>(Control.TemplateProperty, KartenVorlage)
            .Setze<double>(FrameworkElement.MinWidthProperty, 240d));
        // The snackbar width is kept between 288 and 568, while notification cards only get a
        // lower bound of 240.
        theme.SetzeStil(typeof(Snackbar), new Style(typeof(Snackbar), null)
            .Setze<ControlTemplate>(Control.TemplateProperty, SnackbarVorlage)
            .Setze<double>(FrameworkElement.MinWidthProperty, 288d)
            .Setze<double>(FrameworkElement.MaxWidthProperty, 568d));
        theme.SetzeStil(typeof(Card), new Style(typeof(Card), null)
            .Setze<CornerRadius>(Control.CornerRadiusProperty, ThemeMasse.KarteRadius));
        // The ring is square, with both sides set from `SymbolGroesse`, and is drawn in the accent
        // colour through `Foreground`.
        theme.SetzeStil(typeof(ProgressRing), new Style(typeof(ProgressRing), null)
            .Setze<double>(FrameworkElement.WidthProperty, SymbolGroesse)
            .Setze<double>(FrameworkElement.HeightProperty, SymbolGroesse)
            .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.Akzent));
    }

    private static void TrageAndockStile(Theme theme)
    {
        // These styles carry no setters; they only register the dock types on the theme.
        theme.SetzeStil(typeof(DockTabHeader), new Style(typeof(DockTabHeader), null));
        theme.SetzeStil(typeof(DockAutoHideTab), new Style(typeof(DockAutoHideTab), null));
        theme.SetzeStil(typeof(DockSymbolKnopf), new Style(typeof(DockSymbolKnopf), null));
    }

    private static void TrageAuswahlknopfStile(Theme theme)
    {
        theme.SetzeStil(typeof(SegmentedControl), SegmentGruppenStil);
        theme.SetzeStil(typeof(SegmentedControlItem), SegmentStil);
        theme.SetzeStil(typeof(Chip), ChipStil);
        theme.SetzeStil(typeof(ChipGroup), ChipGruppenStil);
        theme.SetzeStil(typeof(Schliessknopf), SchliessStil);
        // Leerer Stil: die Karte behält ihre eigene Vorlage statt der Knopfvorlage von ButtonBase.
        theme.SetzeStil(typeof(SelectorBarItem), new Style(typeof(SelectorBarItem), null));
    }

    private static void TrageDrehknopfStile(Theme theme)
    {
        theme.SetzeStil(typeof(ButtonSpinner), DrehfeldStil);
        theme.SetzeStil(typeof(Drehknopf), DrehknopfStil);
    }

    private static void TrageBereichsreglerStile(Theme theme)
    {
        theme.SetzeStil(typeof(RangeSlider), BereichsreglerStil);
    }

    private static void TrageBewertungStile(Theme theme)
    {
        theme.SetzeStil(typeof(RatingBar), BewertungStil);
    }

    private static void TrageFarbwahlStile(Theme theme)
    {
        theme.SetzeStil(typeof(ColorSlider), FarbreglerStil);
    }

    /// <summary>
    /// The cast throws for any control that is not a `ScrollBar`. It is only called from scrollbar
    /// template bindings.
    /// </summary>
    private static bool Senkrecht(Control c) => ((ScrollBar)c).Orientation == Orientation.Vertical;

    /// <summary>Baut die Vorlage einer Bildlaufleiste aus Bahn, Griff und zwei Pfeilknöpfen.</summary>
    private static UIElement Leiste(VorlagenKontext k)
    {
        // Bindings that receive this array are re-evaluated when hover, orientation or enabled
        // state changes on the scrollbar.
        WellavikProperty[] abhaengig = [UIElement.IsPointerOverProperty, ScrollBar.OrientationProperty, UIElement.IsEnabledProperty];
        Track bahn = ScrollBar.Bahn(k);
        Thumb daumen = bahn.Thumb;

        k.Binde<Thickness>(daumen, FrameworkElement.MarginProperty, c =>
        {
            // The margin centres the thumb across the bar. With `Dicke` 12 and a normal grip of 6,
            // the margin is (12-6)/2 = 3 on each side; on hover, with 8, it is 2, so the thumb
            // thickens. `Math.Max` keeps the margin at zero or above when the grip resource
            // exceeds the bar thickness.
            double abstand = Math.Max(0d, (Dicke(c) - (c.IsPointerOver ? Mass(c, ThemeMasse.GriffdickeUeber, 8d) : Mass(c, ThemeMasse.Griffdicke, 6d))) / 2d);
            return Senkrecht(c) ? new Thickness(abstand, 0d, abstand, 0d) : new Thickness(0d, abstand, 0d, abstand);
        }, null, abhaengig);
        // Using `Hidden` rather than collapsing the thumb keeps its space in layout while the bar
        // is disabled.
        k.Binde<Visibility>(daumen, Visual.VisibilityProperty,
            c => c.IsEnabled ? Visibility.Visible : Visibility.Hidden, null, abhaengig);

        // The arrows are registered under these part names so the control can find its line-up and
        // line-down buttons.
        RepeatButton zurueck = k.Teil<RepeatButton>("PART_ZeileZurueck", Pfeil(k, false));
        RepeatButton vor = k.Teil<RepeatButton>("PART_ZeileVor", Pfeil(k, true));
        // The arrow docks follow orientation: top and bottom for a vertical bar, left and right
        // for a horizontal one.
        k.Binde<Dock>(zurueck, DockPanel.DockProperty,
            c => Senkrecht(c) ? Dock.Top : Dock.Left, null, abhaengig);
        k.Binde<Dock>(vor, DockPanel.DockProperty,
            c => Senkrecht(c) ? Dock.Bottom : Dock.Right, null, abhaengig);

        var panel = new DockPanel();
        panel.Children.Add(zurueck);
        panel.Children.Add(vor);
        // The track is added after both arrows, so the arrows are docked first and the track takes
        // the space between them.
        panel.Children.Add(bahn);

        var rahmen = new Border { Child = panel };
        k.Binde<Brush?>(rahmen, Border.BackgroundProperty,
            c => c.IsPointerOver && c.IsEnabled ? R(c, Fluent.Farben.LeisteFlaeche) : null, Schnell, abhaengig);
        // The corner radius is half the bar thickness, giving rounded ends (12 gives 6). This
        // binding has no dependency list.
        k.Binde<CornerRadius>(rahmen, Border.CornerRadiusProperty,
            c => new CornerRadius(Dicke(c) / 2d), null);
        // `NaN` leaves the size along the bar unset, so only the cross-axis size is fixed to
        // `Dicke`.
        k.Binde<double>(rahmen, FrameworkElement.WidthProperty,
            c => Senkrecht(c) ? Dicke(c) : double.NaN, null, abhaengig);
        k.Binde<double>(rahmen, FrameworkElement.HeightProperty,
            c => Senkrecht(c) ? double.NaN : Dicke(c), null, abhaengig);
        return rahmen;
    }

    private static double Dicke(Control c) => Mass(c, ThemeMasse.Leistendicke, 12d);

    /// <summary>Pfeilknopf einer Bildlaufleiste; nur sichtbar, solange der Zeiger über der aktiven Leiste steht.</summary>
    private static RepeatButton Pfeil(VorlagenKontext k, bool vor)
    {
        RepeatButton knopf = ScrollBar.Schaltflaeche();
        knopf.Template = PfeilVorlage;

        var glyphe = new FluentGlyphe();
        k.Binde<double>(glyphe, FrameworkElement.WidthProperty, c => Dicke(c), null);
        k.Binde<double>(glyphe, FrameworkElement.HeightProperty, c => Dicke(c), null);
        // `vor` picks the down or right glyph and otherwise the up or left glyph, depending on the
        // scrollbar's orientation.
        k.Binde<GlyphenForm>(glyphe, FluentGlyphe.FormProperty,
            c => Senkrecht(c)
                ? (vor ? GlyphenForm.PfeilUnten : GlyphenForm.PfeilOben)
                : (vor ? GlyphenForm.PfeilRechts : GlyphenForm.PfeilLinks),
            null, [ScrollBar.OrientationProperty]);
        k.Binde<Brush?>(glyphe, FluentGlyphe.FuellungProperty, c => R(c, Fluent.Farben.TextSekundaer), null);
        knopf.Content = glyphe;

        // `c` here is the scrollbar, so both arrows appear while the pointer is anywhere over an
        // enabled bar.
        k.Binde<Visibility>(knopf, Visual.VisibilityProperty,
            c => c.IsPointerOver && c.IsEnabled ? Visibility.Visible : Visibility.Hidden,
            null, [UIElement.IsPointerOverProperty, UIElement.IsEnabledProperty]);
        // The arrow button is sized like the glyph along the bar's axis and left unset across it.
        // For a vertical bar, the height is `Dicke` and the width is `NaN`.
        k.Binde<double>(knopf, FrameworkElement.WidthProperty,
            c => Senkrecht(c) ? double.NaN : Dicke(c), null, [ScrollBar.OrientationProperty]);
        k.Binde<double>(knopf, FrameworkElement.HeightProperty,
            c => Senkrecht(c) ? Dicke(c) : double.NaN, null, [ScrollBar.OrientationProperty]);
        return knopf;
    }

    private static Style Auswahlstil(Type typ, ControlTemplate vorlage, RessourcenSchluessel<CornerRadius> ecken)
    {
        // Left alignment keeps the control from stretching across its container, and `MinHeight`
        // keeps its height at or above `Schaltflaechenhoehe` even when the content is smaller.
        return new Style(typ, null)
            .Setze<ControlTemplate>(Control.TemplateProperty, vorlage)
            .Setze<Brush>(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
            .Setze<Thickness>(Control.PaddingProperty, ThemeMasse.AuswahlAbstand)
            .Setze<CornerRadius>(Control.CornerRadiusProperty, ecken)
            .Setze<Thickness>(Control.BorderThicknessProperty, ThemeMasse.KaestchenRand)
            .Setze<double>(FrameworkElement.MinHeightProperty, ThemeMasse.Schaltflaechenhoehe)
            .Setze<HorizontalAlignment>(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left)
            .Setze<HorizontalAlignment>(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
            .Setze<VerticalAlignment>(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
    }

    private static Zustand Von(Control c)
    {
        // Disabled is checked first, so a disabled button that still reports `IsPressed` counts as
        // `Aus`.
        if (!c.IsEnabled)
            return Zustand.Aus;
        if (c is ButtonBase { IsPressed: true })
            return Zustand.Gedrueckt;
        // A `CalendarButton` with selected days reports `Ausgewaehlt` even while hovered, because
        // this test comes before the hover check.
        if (c is CalendarButton { HasSelectedDays: true })
            return Zustand.Ausgewaehlt;
        return c.IsPointerOver ? Zustand.Ueber : Zustand.Normal;
    }

    /// <summary>
    /// Passing null as the default makes a missing brush come back as null, which callers such as
    /// `VerweisFarbe` treat as a fallback case.
    /// </summary>
    private static Brush? R(Control c, RessourcenSchluessel<Brush> k) => c.FindResource<Brush>(k, null);

    /// <summary>Liest ein Maß aus den Ressourcen; ungültige Werte fallen auf den Ersatz zurück, zu große werden gekappt.</summary>
    internal static double Mass(Control c, RessourcenSchluessel<double> k, double ersatz)
    {
        double wert = c.FindResource<double>(k, ersatz);
        // `NaN`, infinities and negatives return `ersatz`; for example -1 yields the fallback.
        // Valid values above `MaxMass` are capped to it, but `ersatz` itself is returned uncapped.
        if (!double.IsFinite(wert) || !(wert >= 0d))
            return ersatz;
        return Math.Min(wert, MaxMass);
    }

    private static RessourcenSchluessel<Brush> RandFuer(Control c)
        => Von(c) == Zustand.Ueber ? ThemeFarben.RandUeber : Fluent.Farben.Rand;

    /// <summary>Unterer Rand: bei Zeigerkontakt die Hover-Farbe, sofern sie sich vom normalen Rand unterscheidet.</summary>
    private static Brush? UntenFuer(Control c)
    {
        // The colours are compared only when both brushes are `SolidColorBrush`. If either one is
        // missing or another brush type, or the two colours are equal, the result falls back to
        // `RandUnten`, so the bottom edge keeps its own colour.
        if (Von(c) == Zustand.Ueber
            && R(c, ThemeFarben.RandUeber) is SolidColorBrush ueber
            && R(c, Fluent.Farben.Rand) is SolidColorBrush rand
            && ueber.Color != rand.Color)
        {
            return ueber;
        }
        return R(c, Fluent.Farben.RandUnten);
    }
}

/*
 * Supplies the Fluent look for list, tree, combo box, tab, expander, group box, menu and separator
 * controls, and Trage registers the styles on a theme, keyed by control type. Each template builds
 * a small element tree through the VorlagenKontext. It binds element properties to lambdas that
 * read the templated control's state and theme resources, passing along the state properties each
 * lambda depends on. Most background bindings also pass the 83 ms Schnell transition. List and
 * tree rows share Eintrag, whose lambdas also handle ComboBoxItem highlighting, and the combo box
 * and menu item share the Flyout popup box. The template and style objects are static, so every
 * theme passed to Trage gets the same instances.
 */
using Wellavik.UI.Layout;

namespace Wellavik.UI.Themes;

/// <summary>
/// Fluent-Aussehen für Listen, Klappfelder, Bäume, Reiter, Karten, Gruppen und Menüs.
/// </summary>
internal static class FluentListen
{
    /// <summary>
    /// Upper cap that Radius and Abstand apply to every corner or side read from a resource: a
    /// value of 2000 becomes 1000, and smaller values pass unchanged.
    /// </summary>
    private const double MaxMass = 1000.0;

    /// <summary>
    /// Shared 83 ms brush transition, interpolated with Animation.Interpolationen.Pinsel, used by
    /// the row, field, tab and menu background bindings and the tab header colour so that these
    /// colours ease instead of jumping.
    /// </summary>
    private static readonly Animation.Uebergang<Media.Brush> Schnell =
        new(TimeSpan.FromMilliseconds(83), Animation.Interpolationen.Pinsel, null);

    /// <summary>
    /// States that drive the row background, the selection marker and the menu background. Both the
    /// Selector and the TreeViewItem selection properties are listed because Gewaehlt reads one or
    /// the other depending on the control.
    /// </summary>
    private static readonly WellavikProperty[] ZeilenZustaende = [
        UIElement.IsPointerOverProperty,
        UIElement.IsFocusedProperty,
        UIElement.IsEnabledProperty,
        Controls.Selector.IsSelectedProperty,
        Controls.ComboBoxItem.IsHighlightedProperty,
        Controls.TreeViewItem.IsSelectedProperty,
        Controls.MenuItem.IsSubmenuOpenProperty];

    /// <summary>
    /// States for the row text colour and the tree checkbox rim. ForegroundProperty is listed
    /// because the text lambda in Eintrag returns the control's own Foreground in several branches,
    /// so a changed Foreground must refresh it.
    /// </summary>
    private static readonly WellavikProperty[] TextZustaende = [
        UIElement.IsEnabledProperty,
        Controls.Selector.IsSelectedProperty,
        Controls.TreeViewItem.IsSelectedProperty,
        Controls.TextElement.ForegroundProperty,
        Controls.ComboBoxItem.IsHighlightedProperty];

    // Eintrag einer Liste: Fluent zeigt die Auswahl zusätzlich als senkrechten Balken am Rand —
    // Hintergrund und Markierungs-Riegel sind zwei Teile, einzeln steuerbar.
    private static readonly Controls.ControlTemplate EintragVorlage =
        Controls.ControlTemplate.Fuer<Controls.ListBoxItem>(
            (_, k) => Eintrag(k, Controls.ListBoxItem.Zeile(k)));

    /// <summary>
    /// Tree row template: an expand arrow and a checkbox are handed to TreeViewItem.Zeile, and the
    /// resulting row is then wrapped by Eintrag exactly like a list row.
    /// </summary>
    private static readonly Controls.ControlTemplate BaumZeileVorlage =
        Controls.ControlTemplate.Fuer<Controls.TreeViewItem>((_, k) =>
        {
            var form = new FluentGlyphe { Width = 12, Height = 12 };
            // The cast relies on the template being declared for TreeViewItem through Fuer; the
            // shape is recomputed on IsExpanded alone.
            k.Binde(form, FluentGlyphe.FormProperty, c =>
                ((Controls.TreeViewItem)c).IsExpanded ? GlyphenForm.PfeilUnten : GlyphenForm.PfeilRechts,
                null, [Controls.TreeViewItem.IsExpandedProperty]);
            // No state list is passed, so the arrow fill stays the secondary text brush in every
            // row state.
            k.Binde(form, FluentGlyphe.FuellungProperty,
                c => R(c, Fluent.Farben.TextSekundaer));
            var kaestchen = Controls.TreeViewItem.Kaestchen(k, new Controls.CheckBox());
            // Liegt die gewählte Zeile auf dem Akzentton, bekommt das Kästchen einen hellen Rand,
            // damit es sich vom Hintergrund abhebt.
            k.Binde(kaestchen, Controls.Border.BorderBrushProperty,
                c => AufAkzent(c) ? R(c, ThemeFarben.ZeileGewaehltText) : null, null, TextZustaende);
            // The 1-unit rim set here is what the margin binding below offsets. Left, top and
            // bottom go from 0 to -1 and right from 4 to 3, so the outer footprint stays the same.
            // Off the accent, default gives zero thickness.
            k.Binde(kaestchen, Controls.Border.BorderThicknessProperty,
                c => AufAkzent(c) ? new Thickness(1) : default, null, TextZustaende);
            // Radius 5 applies only while the rim is shown; default(CornerRadius) leaves square
            // corners otherwise.
            k.Binde(kaestchen, Controls.Border.CornerRadiusProperty,
                c => AufAkzent(c) ? new CornerRadius(5) : default, null, TextZustaende);
            // Der zusätzliche Rand wird im Abstand ausgeglichen, damit das Kästchen nicht springt.
            k.Binde(kaestchen, FrameworkElement.MarginProperty,
                c => AufAkzent(c) ? new Thickness(-1, -1, 3, -1) : new Thickness(0, 0, 4, 0),
                null, TextZustaende);
            // Eintrag adds the background surface, selection marker, text colour and focus frame
            // around the tree row.
            return Eintrag(k, Controls.TreeViewItem.Zeile(k, form, kaestchen));
        });

    /// <summary>
    /// The combo box, tab, expander and menu item templates delegate to the builders below; each
    /// call creates fresh elements.
    /// </summary>
    private static readonly Controls.ControlTemplate ComboBoxVorlage =
        Controls.ControlTemplate.Fuer<Controls.ComboBox>((_, k) => Klappfeld(k));

    private static readonly Controls.ControlTemplate ReiterVorlage =
        Controls.ControlTemplate.Fuer<Controls.TabItem>((_, k) => Reiter(k));

    private static readonly Controls.ControlTemplate ExpanderVorlage =
        Controls.ControlTemplate.Fuer<Controls.Expander>((_, k) => Karte(k));

    private static readonly Controls.ControlTemplate GruppenVorlage =
        Controls.ControlTemplate.Fuer<Controls.GroupBox>((_, k) =>
        {
            var aufbau = Controls.GroupBox.Aufbau(k);
            // Sets the first child of the GroupBox layout to weight 600; this relies on Aufbau
            // returning at least one child.
            aufbau.Children[0].SetValue(Controls.TextElement.FontWeightProperty, 600);
            return aufbau;
        });

    private static readonly Controls.ControlTemplate MenueEintragVorlage =
        Controls.ControlTemplate.Fuer<Controls.MenuItem>((_, k) => MenueEintrag(k));

    /// <summary>
    /// A usable resource measure is finite and not negative: NaN, either infinity or -2 fail, while
    /// 0 passes.
    /// </summary>
    private static bool Brauchbar(double wert) => double.IsFinite(wert) && wert >= 0;

    /// <summary>
    /// Reads a corner radius resource and returns ersatz whole if any corner is unusable, rather
    /// than mixing good and fallback corners; otherwise each corner is capped at MaxMass. Example:
    /// (8, NaN, 8, 8) yields ersatz, while (1500, 4, 4, 4) yields (1000, 4, 4, 4).
    /// </summary>
    private static CornerRadius Radius(Controls.Control c, RessourcenSchluessel<CornerRadius> k, CornerRadius ersatz)
    {
        var wert = c.FindResource(k, ersatz);
        if (!Brauchbar(wert.TopLeft) || !Brauchbar(wert.TopRight) || !Brauchbar(wert.BottomRight) || !Brauchbar(wert.BottomLeft))
            return ersatz;
        return new CornerRadius(Math.Min(wert.TopLeft, MaxMass), Math.Min(wert.TopRight, MaxMass),
            Math.Min(wert.BottomRight, MaxMass), Math.Min(wert.BottomLeft, MaxMass));
    }

    /// <summary>
    /// Same rule for a thickness resource: one negative or non-finite side, as in (0, -2, 0, 2),
    /// replaces the whole value with ersatz, and sides above 1000 are clamped to 1000.
    /// </summary>
    private static Thickness Abstand(Controls.Control c, RessourcenSchluessel<Thickness> k, Thickness ersatz)
    {
        var wert = c.FindResource(k, ersatz);
        if (!Brauchbar(wert.Left) || !Brauchbar(wert.Top) || !Brauchbar(wert.Right) || !Brauchbar(wert.Bottom))
            return ersatz;
        return new Thickness(Math.Min(wert.Left, MaxMass), Math.Min(wert.Top, MaxMass),
            Math.Min(wert.Right, MaxMass), Math.Min(wert.Bottom, MaxMass));
    }

    /// <summary>
    /// Registers thirteen styles on the given theme, one per control type.
    /// </summary>
    public static void Trage(Theme theme)
    {
        theme.SetzeStil(typeof(Controls.ListBox), ListBoxStil);
        theme.SetzeStil(typeof(Controls.ListBoxItem), EintragStil);
        theme.SetzeStil(typeof(Controls.ComboBox), KlappStil);
        theme.SetzeStil(typeof(Controls.TreeView), BaumStil);
        theme.SetzeStil(typeof(Controls.TreeViewItem), BaumZeileStil);
        theme.SetzeStil(typeof(Controls.TabControl), RegisterStil);
        theme.SetzeStil(typeof(Controls.TabItem), ReiterStil);
        theme.SetzeStil(typeof(Controls.Expander), ExpanderStil);
        theme.SetzeStil(typeof(Controls.GroupBox), GruppenStil);
        theme.SetzeStil(typeof(Controls.Menu), MenueStil);
        theme.SetzeStil(typeof(Controls.ContextMenu), KontextStil);
        theme.SetzeStil(typeof(Controls.MenuItem), MenueEintragStil);
        theme.SetzeStil(typeof(Controls.Separator), TrennStil);
    }

    /// <summary>
    /// Brush lookup with null as the fallback, so a missing brush resource leaves the bound
    /// property null.
    /// </summary>
    private static Media.Brush R(Controls.Control c, RessourcenSchluessel<Media.Brush> k)
        => c.FindResource(k, null);

    /// <summary>
    /// Forwards to FluentVorlagen.Mass. The fallbacks used in this file are 3 for the marker width
    /// and the tab bar thickness, and 16 for the marker height.
    /// </summary>
    private static double Mass(Controls.Control c, RessourcenSchluessel<double> k, double ersatz)
        => FluentVorlagen.Mass(c, k, ersatz);

    /// <summary>
    /// TreeViewItem has its own IsSelected, which is read directly; every other control, including
    /// ListBoxItem and TabItem, is read through Selector.IsSelectedProperty.
    /// </summary>
    private static bool Gewaehlt(Controls.Control c)
        => c is Controls.TreeViewItem baum
            ? baum.IsSelected
            : c.GetValue<bool>(Controls.Selector.IsSelectedProperty);

    // Wahr, wenn die gewählte Zeile im Akzentton gefüllt ist.
    private static bool AufAkzent(Controls.Control c)
        => c.IsEnabled && Gewaehlt(c)
            && R(c, ThemeFarben.ZeileGewaehlt) is Media.SolidColorBrush gewaehlt
            && R(c, ThemeFarben.Akzent) is Media.SolidColorBrush akzent
            && gewaehlt.Color == akzent.Color;

    /// <summary>
    /// Pointer hover, or keyboard highlight on a combo box item; it picks the hover variant of the
    /// selected colour.
    /// </summary>
    private static bool Hervorgehoben(Controls.Control c)
        => c.IsPointerOver || (c is Controls.ComboBoxItem klapp && klapp.IsHighlighted);

    // Gemeinsamer Aufbau einer Zeile in Liste, Baum und Klappliste: Hintergrundfläche,
    // Auswahlmarke, Inhalt und Fokusrahmen.
    private static Grid Eintrag(Controls.VorlagenKontext k, Controls.Border zeile)
    {
        // Background surface inset by 4 horizontally and 2 vertically, with the control's
        // CornerRadius, so the fill sits as a rounded shape inside the row bounds.
        var flaeche = k.Teil("PART_Flaeche", new Controls.Border { Margin = new Thickness(4, 2, 4, 2) });
        k.Binde(flaeche, Controls.Border.CornerRadiusProperty, Controls.Control.CornerRadiusProperty);
        // Priority: a disabled row gives null. A selected row gives ZeileGewaehltUeber when
        // hovered or highlighted, otherwise ZeileGewaehlt. An unselected highlighted combo box
        // item gives ZeileFokus, plain hover gives ZeileUeber, and anything else gives
        // Durchsichtig. A selected, hovered row therefore never shows the plain hover colour.
        k.Binde(flaeche, Controls.Border.BackgroundProperty, c =>
        {
            if (!c.IsEnabled)
                return null;
            if (Gewaehlt(c))
                return R(c, Hervorgehoben(c) ? ThemeFarben.ZeileGewaehltUeber : ThemeFarben.ZeileGewaehlt);
            if (c is Controls.ComboBoxItem klapp && klapp.IsHighlighted)
                return R(c, ThemeFarben.ZeileFokus);
            return c.IsPointerOver ? R(c, ThemeFarben.ZeileUeber) : Controls.ListBoxItem.Durchsichtig;
        }, Schnell, ZeilenZustaende);

        // Selection marker: a bar pinned to the left edge, inset by 4 and vertically centred.
        var marke = k.Teil("PART_Auswahl", new Controls.Border
        {
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        });
        // With the fallbacks the bar is 3 wide and 16 high.
        k.Binde(marke, FrameworkElement.WidthProperty, c => Mass(c, ThemeMasse.MarkeBreite, 3));
        k.Binde(marke, FrameworkElement.HeightProperty, c => Mass(c, ThemeMasse.MarkeHoehe, 16));
        // Half the width as the radius rounds both ends fully: a width of 3 gives a radius of 1.5.
        k.Binde(marke, Controls.Border.CornerRadiusProperty,
            c => new CornerRadius(Mass(c, ThemeMasse.MarkeBreite, 3) / 2));
        k.Binde(marke, Controls.Border.BackgroundProperty, c => R(c, ThemeFarben.ZeileMarke));
        // Shown only for a selected row with a positive marker width, so setting MarkeBreite to 0
        // turns the bar off.
        k.Binde(marke, Visual.VisibilityProperty,
            c => Gewaehlt(c) && Mass(c, ThemeMasse.MarkeBreite, 3) > 0 ? Visibility.Visible : Visibility.Hidden,
            null, ZeilenZustaende);

        // Die Zeile trägt nur Luft und Text; Hintergrund und Ecken kommen von der Fläche darunter.
        zeile.Margin = new Thickness(4, 2, 4, 2);
        zeile.Background = null;
        // Text colour: a disabled row keeps the control's Foreground, a selected row gets
        // ZeileGewaehltText, a highlighted combo box item gets ZeileFokusText, and all other rows
        // keep Foreground. No transition is passed, so the text switches at once while the
        // background eases.
        k.Binde(zeile, Controls.TextElement.ForegroundProperty, c =>
        {
            if (!c.IsEnabled)
                return c.Foreground;
            if (Gewaehlt(c))
                return R(c, ThemeFarben.ZeileGewaehltText);
            return c is Controls.ComboBoxItem klapp && klapp.IsHighlighted
                ? R(c, ThemeFarben.ZeileFokusText)
                : c.Foreground;
        }, null, TextZustaende);

        // All four parts share one grid cell and are added in this order, with the focus frame
        // last.
        return new Grid { Children = { flaeche, marke, zeile, FluentVorlagen.Fokusrahmen(k) } };
    }

    // Der gemeinsame Kasten eines aufklappenden Popups — Klappfeld und Menüeintrag.
    private static Controls.Border Flyout(Controls.VorlagenKontext k, double mindestBreite)
    {
        // MinWidth comes from the caller: 0 for the combo box popup and 120 for submenus, the same
        // minimum that KontextStil uses.
        var kasten = new Controls.Border { BorderThickness = new Thickness(1), MinWidth = mindestBreite };
        // Radius and padding go through Radius and Abstand, so an unusable KlappRadius or
        // KlappAbstand resource falls back to 8 or to (0, 2, 0, 2).
        k.Binde(kasten, Controls.Border.CornerRadiusProperty, c => Radius(c, ThemeMasse.KlappRadius, new CornerRadius(8)));
        k.Binde(kasten, Controls.Border.PaddingProperty,
            c => Abstand(c, ThemeMasse.KlappAbstand, new Thickness(0, 2, 0, 2)));
        // Fill and rim are plain lookups with no state list, so they do not follow the control's
        // state.
        k.Binde(kasten, Controls.Border.BackgroundProperty, c => R(c, ThemeFarben.KlappFlaeche));
        k.Binde(kasten, Controls.Border.BorderBrushProperty, c => R(c, ThemeFarben.KlappRand));
        return kasten;
    }

    // Das geschlossene Klappfeld: Fläche, Rand, Inhalt mit Pfeil rechts, Fokusrahmen und die Klappe.
    private static Grid Klappfeld(Controls.VorlagenKontext k)
    {
        // States that the field background reads. BackgroundProperty is listed because the idle
        // branch returns the control's own Background.
        WellavikProperty[] lagen = [UIElement.IsPointerOverProperty,
            UIElement.IsEnabledProperty, Controls.ComboBox.IsDropDownOpenProperty,
            Controls.Control.BackgroundProperty];
        var feld = k.Teil("PART_Flaeche", new Controls.Border());
        k.Binde(feld, Controls.Border.CornerRadiusProperty, Controls.Control.CornerRadiusProperty);
        // Priority: disabled gives FlaecheAus, an open drop-down gives FlaecheGedrueckt, hover
        // gives FlaecheUeber, and otherwise the control's Background is used, which KlappStil sets
        // to Fluent.Farben.Flaeche. The cast relies on the template being declared for ComboBox.
        k.Binde(feld, Controls.Border.BackgroundProperty,
            c => !c.IsEnabled
                ? R(c, Fluent.Farben.FlaecheAus)
                : ((Controls.ComboBox)c).IsDropDownOpen
                    ? R(c, Fluent.Farben.FlaecheGedrueckt)
                    : c.IsPointerOver ? R(c, Fluent.Farben.FlaecheUeber) : c.Background,
            Schnell, lagen);
        // The outline uses the Rand brush plus a separate RandUnten brush, and shares the
        // control's corner radius with the field.
        var rand = new FluentRand();
        k.Binde(rand, FluentRand.CornerRadiusProperty, Controls.Control.CornerRadiusProperty);
        k.Binde(rand, FluentRand.RandProperty, c => R(c, Fluent.Farben.Rand));
        k.Binde(rand, FluentRand.UntenProperty, c => R(c, Fluent.Farben.RandUnten));

        // The drop arrow is a fixed 12 by 12, sits 11 in from the right and is vertically centred;
        // its shape never changes.
        var pfeil = new FluentGlyphe
        {
            Width = 12,
            Height = 12,
            Form = GlyphenForm.PfeilUnten,
            Margin = new Thickness(0, 0, 11, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The arrow turns TextAus when disabled and is recomputed only on IsEnabled.
        k.Binde(pfeil, FluentGlyphe.FuellungProperty,
            c => R(c, c.IsEnabled ? Fluent.Farben.TextSekundaer : Fluent.Farben.TextAus), null, [UIElement.IsEnabledProperty]);
        DockPanel.SetDock(pfeil, Dock.Right);

        var box = Controls.ComboBox.Box(k);
        // The box's own background is cleared so that the field surface bound above provides the
        // fill.
        box.Background = null;
        var inhalt = new DockPanel();
        // Order matters in the DockPanel: the right-docked arrow is added first and the box after
        // it.
        inhalt.Children.Add(pfeil);
        inhalt.Children.Add(box);
        // The popup uses the Flyout box with no minimum width and is offset 4 vertically from the
        // field.
        var klappe = Controls.ComboBox.Klappe(k, Flyout(k, 0));
        klappe.VerticalOffset = 4;
        return new Grid { Children = { feld, rand, inhalt, FluentVorlagen.Fokusrahmen(k), klappe } };
    }

    // Der Reiter: Fläche, Kopf und ein Auswahlstrich an der Innenkante.
    private static Grid Reiter(Controls.VorlagenKontext k)
    {
        // States for the tab background, header colour and bar visibility. The bar's size and
        // alignment are tracked separately through TabStripPlacement.
        WellavikProperty[] zustaende = [UIElement.IsPointerOverProperty,
            Controls.Selector.IsSelectedProperty, UIElement.IsEnabledProperty];
        var flaeche = new Controls.Border();
        k.Binde(flaeche, Controls.Border.CornerRadiusProperty, Controls.Control.CornerRadiusProperty);
        // If ReiterStrich is 0 or less there is no bar, so a selected tab is marked by the
        // ZeileGewaehlt fill instead. With a bar (3 by fallback), the background only reacts to
        // hover. Disabled tabs stay Durchsichtig.
        k.Binde(flaeche, Controls.Border.BackgroundProperty, c =>
            !c.IsEnabled
                ? Controls.ListBoxItem.Durchsichtig
                : Gewaehlt(c) && Mass(c, ThemeMasse.ReiterStrich, 3) <= 0
                    ? R(c, ThemeFarben.ZeileGewaehlt)
                    : c.IsPointerOver ? R(c, ThemeFarben.ZeileUeber) : Controls.ListBoxItem.Durchsichtig,
            Schnell, zustaende);
        var kopf = Controls.HeaderedContentControl.Kopfdarsteller(k);
        // The header presenter takes the tab's Padding as its margin, for example (12, 6, 12, 9)
        // from ReiterStil.
        k.Binde(kopf, FrameworkElement.MarginProperty, Controls.Control.PaddingProperty);
        // Header colour: disabled tabs get TextAus. A selected tab without a bar gets
        // ZeileGewaehltText on the selected fill, and a selected tab with a bar gets TextPrimaer.
        // Unselected tabs get TextSekundaer.
        k.Binde(kopf, Controls.TextElement.ForegroundProperty, c =>
            R(c, !c.IsEnabled ? Fluent.Farben.TextAus
                : Gewaehlt(c) && Mass(c, ThemeMasse.ReiterStrich, 3) <= 0
                    ? ThemeFarben.ZeileGewaehltText
                    : Gewaehlt(c) ? Fluent.Farben.TextPrimaer : Fluent.Farben.TextSekundaer), Schnell, zustaende);
        // Der Strich der Auswahl läuft an der Innenkante des Reiters entlang — an der unteren bei
        // oben angelegten Reitern, an der oberen bei unten angelegten.
        var strich = new Controls.Border();
        // The bar's size and alignment are recomputed on placement changes, without a transition.
        WellavikProperty[] anlage = [Controls.TabItem.TabStripPlacementProperty];
        // Side placements turn the bar. For Left or Right the height is the bar length and the
        // width is the ReiterStrich thickness; for Top or Bottom it is the other way round. With
        // the fallbacks, a top tab gets a bar 16 wide and 3 high.
        k.Binde(strich, FrameworkElement.HeightProperty,
            c => TabStripGedreht(c) ? TabStripBreite(c) : Mass(c, ThemeMasse.ReiterStrich, 3), default(Animation.Uebergang<double>?), anlage);
        k.Binde(strich, FrameworkElement.WidthProperty,
            c => TabStripGedreht(c) ? Mass(c, ThemeMasse.ReiterStrich, 3) : TabStripBreite(c), default(Animation.Uebergang<double>?), anlage);
        // A radius of half the thickness rounds the ends: a thickness of 3 gives 1.5.
        k.Binde(strich, Controls.Border.CornerRadiusProperty,
            c => new CornerRadius(Mass(c, ThemeMasse.ReiterStrich, 3) / 2));
        // Left and Right placements pin the bar to that edge. For Top and Bottom it is centred
        // when MarkeBreite is positive and stretched otherwise, which pairs with the NaN length
        // from TabStripBreite.
        k.Binde(strich, FrameworkElement.HorizontalAlignmentProperty, c => ((Controls.TabItem)c).TabStripPlacement switch
        {
            Controls.TabStripPlacement.Left => HorizontalAlignment.Left,
            Controls.TabStripPlacement.Right => HorizontalAlignment.Right,
            _ => Mass(c, ThemeMasse.MarkeBreite, 3) > 0 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch
        }, default(Animation.Uebergang<HorizontalAlignment>?), anlage);
        // Top placement puts the bar on the bottom edge and Bottom placement on the top edge; side
        // placements centre or stretch it by the same MarkeBreite test.
        k.Binde(strich, FrameworkElement.VerticalAlignmentProperty, c => ((Controls.TabItem)c).TabStripPlacement switch
        {
            Controls.TabStripPlacement.Top => VerticalAlignment.Bottom,
            Controls.TabStripPlacement.Bottom => VerticalAlignment.Top,
            _ => Mass(c, ThemeMasse.MarkeBreite, 3) > 0 ? VerticalAlignment.Center : VerticalAlignment.Stretch
        }, default(Animation.Uebergang<VerticalAlignment>?), anlage);
        k.Binde(strich, Controls.Border.BackgroundProperty, c => R(c, Fluent.Farben.Akzent));
        // Visible only for a selected tab with a positive ReiterStrich, which is the opposite of
        // the condition that selects the no-bar fill and header colour.
        k.Binde(strich, Visual.VisibilityProperty,
            c => Gewaehlt(c) && Mass(c, ThemeMasse.ReiterStrich, 3) > 0 ? Visibility.Visible : Visibility.Hidden, null, zustaende);

        return new Grid { Children = { flaeche, kopf, strich, FluentVorlagen.Fokusrahmen(k) } };
    }

    // Platz und Länge des Reiterstrichs nach der Querseite, an die der Reiter angelegt ist
    internal static bool TabStripGedreht(Controls.Control c)
    {
        // The cast requires a TabItem; any other control throws InvalidCastException here.
        Controls.TabStripPlacement strip = ((Controls.TabItem)c).TabStripPlacement;
        return strip == Controls.TabStripPlacement.Left || strip == Controls.TabStripPlacement.Right;
    }

    /// <summary>
    /// Bar length: MarkeHoehe (16 by fallback) while MarkeBreite is positive, otherwise NaN, which
    /// the alignment bindings pair with Stretch.
    /// </summary>
    internal static double TabStripBreite(Controls.Control c)
        => Mass(c, ThemeMasse.MarkeBreite, 3) > 0 ? Mass(c, ThemeMasse.MarkeHoehe, 16) : double.NaN;

    // Die Karte: Kopfzeile mit Pfeil und, je nach Aufklapprichtung darunter oder darüber, der Inhalt.
    private static DockPanel Karte(Controls.VorlagenKontext k)
    {
        // Both states that flip the card layout: whether the card is open, and in which direction
        // it opens.
        WellavikProperty[] lagen = [Controls.Expander.IsExpandedProperty,
            Controls.Expander.ExpandDirectionProperty];
        var pfeil = new FluentGlyphe
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // When the card opens downward, the arrow points down while closed and up while open; when
        // it opens upward, the two shapes are swapped.
        k.Binde(pfeil, FluentGlyphe.FormProperty, c =>
            c is Controls.Expander e && e.ExpandDirection == Controls.ExpandDirection.Up
                ? (e.IsExpanded ? GlyphenForm.PfeilUnten : GlyphenForm.PfeilOben)
                : (((Controls.Expander)c).IsExpanded ? GlyphenForm.PfeilOben : GlyphenForm.PfeilUnten), null, lagen);
        k.Binde(pfeil, FluentGlyphe.FuellungProperty,
            c => R(c, Fluent.Farben.TextSekundaer));
        DockPanel.SetDock(pfeil, Dock.Right);
        var kopfzeile = new DockPanel();
        // The arrow is added before the header presenter, which makes the presenter child index 1.
        kopfzeile.Children.Add(pfeil);
        kopfzeile.Children.Add(Controls.HeaderedContentControl.Kopfdarsteller(k));
        // Header strip at least 48 high, with an inset of 16 on both sides.
        var kopf = k.Teil("PART_Kopfzeile", new Controls.Border
        {
            MinHeight = 48,
            Padding = new Thickness(16, 0, 16, 0),
            Child = kopfzeile
        });
        // Index 1 is the header presenter added above; it is centred vertically in the strip.
        kopfzeile.Children[1].SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The header takes the expander's own background, border brush and border thickness, which
        // ExpanderStil sets.
        k.Binde(kopf, Controls.Border.BackgroundProperty, Controls.Control.BackgroundProperty);
        k.Binde(kopf, Controls.Border.BorderBrushProperty, Controls.Control.BorderBrushProperty);
        k.Binde(kopf, Controls.Border.BorderThicknessProperty, Controls.Control.BorderThicknessProperty);
        // An open card rounds only the header corners facing away from the content (radius 4), so
        // header and content join flush. A closed card uses the control's CornerRadius, which is 4
        // from the style. Opening upward rounds the bottom corners because the header then sits at
        // the bottom.
        k.Binde(kopf, Controls.Border.CornerRadiusProperty, c =>
            c is Controls.Expander e && e.IsExpanded
                ? (e.ExpandDirection == Controls.ExpandDirection.Up
                    ? new CornerRadius(0, 0, 4, 4)
                    : new CornerRadius(4, 4, 0, 0))
                : c.CornerRadius,
            null, [Controls.Expander.IsExpandedProperty, Controls.Expander.ExpandDirectionProperty,
                Controls.Control.CornerRadiusProperty]);
        // Klappt die Karte nach oben auf, steht der Kopf unten.
        k.Binde(kopf, DockPanel.DockProperty, c =>
            c is Controls.Expander e && e.ExpandDirection == Controls.ExpandDirection.Up
                ? Dock.Bottom
                : Dock.Top, null, lagen);

        // The content presenter sits in a border filled with AltFlaeche, so the open area is set
        // apart from the header.
        var inhalt = new Controls.Border { Child = Controls.ContentControl.Darsteller(k) };
        k.Binde(inhalt, Controls.Border.BackgroundProperty, c => R(c, Fluent.Farben.AltFlaeche));
        // Der Inhalt hat an drei Seiten einen Rand; an der Seite zum Kopf bleibt er offen.
        k.Binde(inhalt, Controls.Border.BorderBrushProperty, Controls.Control.BorderBrushProperty);
        // Example: opening upward gives (1, 1, 1, 0), leaving the bottom side toward the header
        // open; otherwise (1, 0, 1, 1) leaves the top open.
        k.Binde(inhalt, Controls.Border.BorderThicknessProperty, c =>
            ((Controls.Expander)c).ExpandDirection == Controls.ExpandDirection.Up
                ? new Thickness(1, 1, 1, 0) : new Thickness(1, 0, 1, 1), null, lagen);
        // The content corners mirror the header's: they are rounded on the side away from it.
        k.Binde(inhalt, Controls.Border.CornerRadiusProperty, c =>
            ((Controls.Expander)c).ExpandDirection == Controls.ExpandDirection.Up
                ? new CornerRadius(4, 4, 0, 0) : new CornerRadius(0, 0, 4, 4), null, lagen);

        // A closed card collapses the content, leaving only the header in the panel.
        k.Binde(inhalt, Visual.VisibilityProperty,
            c => ((Controls.Expander)c).IsExpanded ? Visibility.Visible : Visibility.Collapsed,
            null, lagen);

        // The header is the first child and docked top or bottom; the content follows as the last
        // child.
        return new DockPanel { Children = { kopf, inhalt } };
    }

    // Der Text des Menüeintrags folgt seinem Zustand: offenes Kopfmenü, Fokus, sonst Primärtext
    static Media.Brush MenueTextFarbe(Controls.Control c)
        => R(c, !c.IsEnabled ? Fluent.Farben.TextAus
            : ((Controls.MenuItem)c).IsSubmenuOpen && ((Controls.MenuItem)c).Role == Controls.MenuItemRole.TopLevelHeader ? ThemeFarben.ZeileGewaehltText
            : c.IsFocused ? ThemeFarben.ZeileFokusText : Fluent.Farben.TextPrimaer);

    // Der Menüeintrag im Fluent-Maß: Haken, Text und Pfeil auf einem inneren Feld mit abgerundeten Ecken
    private static Grid MenueEintrag(Controls.VorlagenKontext k)
    {
        // The inner surface carries the item's CornerRadius and Padding; MenuItem.Zeile fills it
        // with the row.
        var flaeche = new Controls.Border();
        k.Binde(flaeche, Controls.Border.CornerRadiusProperty, Controls.Control.CornerRadiusProperty);
        k.Binde(flaeche, Controls.Border.PaddingProperty, Controls.Control.PaddingProperty);
        // Der Eintrag eines Untermenüs steht eingerückt; der Eintrag der Leiste bleibt fast am Rand
        k.Binde(flaeche, FrameworkElement.MarginProperty, c =>
            ((Controls.MenuItem)c).Role is Controls.MenuItemRole.SubmenuItem or Controls.MenuItemRole.SubmenuHeader
                ? new Thickness(4, 2, 4, 2) : new Thickness(2, 0, 2, 0),
            null, [Controls.MenuItem.RoleProperty]);
        // Background priority mirrors MenueTextFarbe: disabled gives Durchsichtig, an open
        // top-level header gives ZeileGewaehltUeber, focus gives ZeileFokus, and hover or any open
        // submenu gives ZeileUeber; otherwise Durchsichtig. An open submenu header inside a
        // submenu therefore shows the hover colour, not the selected one.
        k.Binde(flaeche, Controls.Border.BackgroundProperty, c =>
            !c.IsEnabled ? Controls.ListBoxItem.Durchsichtig
            : ((Controls.MenuItem)c).IsSubmenuOpen && ((Controls.MenuItem)c).Role == Controls.MenuItemRole.TopLevelHeader ? R(c, ThemeFarben.ZeileGewaehltUeber)
            : c.IsFocused ? R(c, ThemeFarben.ZeileFokus)
            : c.IsPointerOver || ((Controls.MenuItem)c).IsSubmenuOpen ? R(c, ThemeFarben.ZeileUeber) : Controls.ListBoxItem.Durchsichtig,
            Schnell, ZeilenZustaende);

        // The 16 by 16 check glyph follows the text colour through the same function and states.
        var haken = new FluentGlyphe { Width = 16, Height = 16, Form = GlyphenForm.Haken };
        k.Binde(haken, FluentGlyphe.FuellungProperty, MenueTextFarbe, null, MenueTextZustaende);

        // The 12 by 12 submenu arrow always uses the secondary text colour.
        var pfeil = new FluentGlyphe { Width = 12, Height = 12, Form = GlyphenForm.PfeilRechts };
        k.Binde(pfeil, FluentGlyphe.FuellungProperty,
            c => R(c, Fluent.Farben.TextSekundaer));
        Controls.MenuItem.Zeile(k, flaeche, haken, pfeil);

        // Expects MenuItem.Zeile to have set a DockPanel as the surface's child; any other child
        // type throws InvalidCastException.
        var zeile = (DockPanel)flaeche.Child;
        k.Binde(zeile, Controls.TextElement.ForegroundProperty, MenueTextFarbe, null, MenueTextZustaende);
        // The third child of that row panel keeps TextSekundaer instead of taking the row text
        // colour.
        k.Binde(zeile.Children[2],
            Controls.TextElement.ForegroundProperty, c => R(c, Fluent.Farben.TextSekundaer));

        // The submenu popup uses the Flyout box with a minimum width of 120.
        return new Grid { Children = { flaeche, Controls.MenuItem.Klappe(k, Flyout(k, 120)) } };
    }

    /// <summary>
    /// The ListBox sets only the text colour and a vertical padding of 2; its rows get their look
    /// from EintragStil.
    /// </summary>
    private static readonly Style ListBoxStil = new Style(typeof(Controls.ListBox))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze(Controls.Control.PaddingProperty, new Thickness(0, 2, 0, 2));

    /// <summary>
    /// The CornerRadius set here is what the surface in Eintrag binds to, and the Padding is the
    /// row spacing from ThemeMasse.
    /// </summary>
    private static readonly Style EintragStil = new Style(typeof(Controls.ListBoxItem))
        .Setze(Controls.Control.TemplateProperty, EintragVorlage)
        .Setze(Controls.Control.PaddingProperty, ThemeMasse.ZeileAbstand)
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.ZeileRadius)
        .Setze(FrameworkElement.MinHeightProperty, ThemeMasse.ZeileHoehe)
        .Setze(Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
        .Setze(Controls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

    /// <summary>
    /// The Background set here is the idle fill that the Klappfeld template falls back to; the
    /// field is at least 64 wide.
    /// </summary>
    private static readonly Style KlappStil = new Style(typeof(Controls.ComboBox))
        .Setze(Controls.Control.TemplateProperty, ComboBoxVorlage)
        .Setze(Controls.Control.BackgroundProperty, Fluent.Farben.Flaeche)
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze(Controls.Control.PaddingProperty, ThemeMasse.Innenabstand)
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.Eckenradius)
        .Setze(Controls.Control.BorderThicknessProperty, new Thickness(1))
        .Setze(FrameworkElement.MinHeightProperty, ThemeMasse.Schaltflaechenhoehe)
        .Setze(FrameworkElement.MinWidthProperty, 64.0)
        .Setze(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left)
        .Setze(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
        .Setze(Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
        .Setze(Controls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

    private static readonly Style BaumStil = new Style(typeof(Controls.TreeView))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze(Controls.TreeView.EinrueckungProperty, ThemeMasse.Einrueckung)
        .Setze(Controls.Control.PaddingProperty, new Thickness(0, 2, 0, 2));

    // Aufklapp-Pfeil folgt IsExpanded (rechter Zeiger zugeklappt, unterer aufgeklappt)
    private static readonly Style BaumZeileStil = new Style(typeof(Controls.TreeViewItem))
        .Setze(Controls.Control.TemplateProperty, BaumZeileVorlage)
        .Setze(Controls.Control.PaddingProperty, ThemeMasse.BaumAbstand)
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.ZeileRadius)
        .Setze(FrameworkElement.MinHeightProperty, ThemeMasse.ZeileHoehe)
        .Setze(Controls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

    /// <summary>
    /// TabControl frame: a Trennlinie border of 1, radius 4 and padding 12.
    /// </summary>
    private static readonly Style RegisterStil = new Style(typeof(Controls.TabControl))
        .Setze(Controls.Control.BackgroundProperty, Fluent.Farben.Flaeche)
        .Setze(Controls.Control.BorderBrushProperty, ThemeFarben.Trennlinie)
        .Setze(Controls.Control.BorderThicknessProperty, new Thickness(1))
        .Setze(Controls.Control.CornerRadiusProperty, new CornerRadius(4))
        .Setze(Controls.Control.PaddingProperty, new Thickness(12))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    /// <summary>
    /// This Padding becomes the header margin in Reiter, leaving 3 more below the header than above
    /// it.
    /// </summary>
    private static readonly Style ReiterStil = new Style(typeof(Controls.TabItem))
        .Setze(Controls.Control.TemplateProperty, ReiterVorlage)
        .Setze(Controls.Control.PaddingProperty, new Thickness(12, 6, 12, 9))
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.ZeileRadius)
        .Setze(FrameworkElement.MinHeightProperty, ThemeMasse.ReiterHoehe);

    /// <summary>
    /// The header in Karte binds the background, border brush and thickness set here; the content
    /// border reuses only the brush.
    /// </summary>
    private static readonly Style ExpanderStil = new Style(typeof(Controls.Expander))
        .Setze(Controls.Control.TemplateProperty, ExpanderVorlage)
        .Setze(Controls.Control.BackgroundProperty, Fluent.Farben.Flaeche)
        .Setze(Controls.Control.BorderBrushProperty, Fluent.Farben.Rand)
        .Setze(Controls.Control.BorderThicknessProperty, new Thickness(1))
        .Setze(Controls.Control.CornerRadiusProperty, new CornerRadius(4))
        .Setze(Controls.Control.PaddingProperty, new Thickness(16))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    /// <summary>
    /// The GroupBox frame uses the same values as the TabControl: a Trennlinie border of 1, radius
    /// 4 and padding 12.
    /// </summary>
    private static readonly Style GruppenStil = new Style(typeof(Controls.GroupBox))
        .Setze(Controls.Control.TemplateProperty, GruppenVorlage)
        .Setze(Controls.Control.BorderBrushProperty, ThemeFarben.Trennlinie)
        .Setze(Controls.Control.BorderThicknessProperty, new Thickness(1))
        .Setze(Controls.Control.CornerRadiusProperty, new CornerRadius(4))
        .Setze(Controls.Control.PaddingProperty, new Thickness(12))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    private static readonly Style MenueStil = new Style(typeof(Controls.Menu))
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer)
        .Setze(Controls.Control.PaddingProperty, new Thickness(4, 2, 4, 2));

    /// <summary>
    /// Context menus repeat the Flyout values (KlappFlaeche, KlappRand, thickness 1, KlappRadius,
    /// KlappAbstand and a minimum width of 120), so they match the submenu popups.
    /// </summary>
    private static readonly Style KontextStil = new Style(typeof(Controls.ContextMenu))
        .Setze(Controls.Control.BackgroundProperty, ThemeFarben.KlappFlaeche)
        .Setze(Controls.Control.BorderBrushProperty, ThemeFarben.KlappRand)
        .Setze(Controls.Control.BorderThicknessProperty, new Thickness(1))
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.KlappRadius)
        .Setze(Controls.Control.PaddingProperty, ThemeMasse.KlappAbstand)
        .Setze(FrameworkElement.MinWidthProperty, 120.0)
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    /// <summary>
    /// The inner surface in MenueEintrag binds the CornerRadius and Padding set here.
    /// </summary>
    private static readonly Style MenueEintragStil = new Style(typeof(Controls.MenuItem))
        .Setze(Controls.Control.TemplateProperty, MenueEintragVorlage)
        .Setze(Controls.Control.PaddingProperty, ThemeMasse.MenueAbstand)
        .Setze(Controls.Control.CornerRadiusProperty, ThemeMasse.ZeileRadius)
        .Setze(Controls.TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    /// <summary>
    /// The separator colour is supplied through Background.
    /// </summary>
    private static readonly Style TrennStil = new Style(typeof(Controls.Separator))
        .Setze(Controls.Control.BackgroundProperty, ThemeFarben.Trennlinie)
        .Setze(Controls.Control.PaddingProperty, new Thickness(0, 2, 0, 2));

    /// <summary>
    /// States for MenueTextFarbe and the check glyph. RoleProperty is included because the
    /// top-level header test reads Role.
    /// </summary>
    private static readonly WellavikProperty[] MenueTextZustaende = [
        UIElement.IsEnabledProperty,
        UIElement.IsFocusedProperty,
        Controls.MenuItem.IsSubmenuOpenProperty,
        Controls.MenuItem.RoleProperty];
}

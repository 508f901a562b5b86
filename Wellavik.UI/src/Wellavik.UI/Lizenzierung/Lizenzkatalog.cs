/*
 * Maps each screen-element type to a feature string of the form area.component, taken from one
 * fixed array of (type, feature) pairs in which a null type marks a feature with no element type
 * of its own. On first use of the class, the static initializers run in declaration order: the two
 * area lists, the array, the type-keyed dictionary built from it, the empty cache, and the public
 * pair list copied from the array. MerkmalVon resolves a type through its base-class chain and
 * caches the answer, while HatEigenenEintrag checks only the exact type. Apart from that cache,
 * nothing changes after initialization.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Charts;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Controls.Ink;
using Wellavik.UI.Layout;
using Wellavik.UI.Shapes;
using Wellavik.UI.Themes;
using GraphicsView = Wellavik.UI.Controls.GraphicsView;
using Viewbox = Wellavik.UI.Layout.Viewbox;

namespace Wellavik.UI.Lizenzierung;

/// <summary>
///  Katalog aller lizenzpflichtigen Bildschirmelemente: je Typ sein Merkmal.
/// </summary>
/// <remarks>
///  <list type="bullet">
///   <item>Merkmal - Zeichenkette der Form <c>[Bereich.]Baustein</c>.</item>
///   <item>Bereich - Gliederung quer zu den Bausteinen; die Bereiche stehen in <see cref="Bereiche"/>,
///   die ohne Lizenz freigegebenen in <see cref="FuerAlleFrei"/>.</item>
///  </list>
/// </remarks>
public static class Lizenzkatalog
{
    /// <summary>
    ///  Der Bereich der Grundelemente; ihm gehört auch das, was für sich keinen Bereich trägt.
    /// </summary>
    public const string Grundlagen = "Grundlagen";

    /// <summary>Präfix der <c>Steuerelemente.</c>-Bereiche.</summary>
    private const string S = "Steuerelemente.";

    /// <summary>
    ///  Merkmal eines Bildschirmelement-Typs: Steht der Typ nicht selbst im Katalog, wird die
    ///  Klassenhierarchie nach oben durchsucht, bis ein eingetragener Obertyp gefunden ist.
    ///  Das Ergebnis wird je Typ zwischengespeichert.
    /// </summary>
    public static string? MerkmalVon(Type typ)
    {
        // A null argument throws ArgumentNullException at once, so it never reaches GetOrAdd,
        // whose key may not be null either. This is the method's only precondition. Any other Type
        // is accepted, whether a control, an interface or a type unrelated to the screen elements,
        // and it resolves either to a feature or to null. The check runs on every call, including
        // calls whose answer is already cached.
        ArgumentNullException.ThrowIfNull(typ);
        // The factory runs only when the type is not yet in the cache. If several threads ask for
        // the same new type at once, it may run more than once, but every run reads only the fixed
        // NachTyp dictionary, so all runs give the same answer and only one of them is stored. A
        // null answer is stored as well, so a type with no listed ancestor is walked once and then
        // answered from the cache. The cache is never cleared. That stays correct because NachTyp
        // does not change after initialization.
        return Geerbt.GetOrAdd(typ, t => {
            // The walk starts at the type itself, so a directly listed type is found in the first
            // step. After that it follows only BaseType. Example: for a class MeinKnopf that
            // derives from Button and has no entry of its own, the first step misses and the
            // second reaches Button, which yields Steuerelemente.Schaltflaechen.Button.
            // Implemented interfaces are never visited. A listed interface such as ICodeSprache
            // therefore matches only when that interface type itself is passed in, and since an
            // interface's BaseType is null, the loop ends after that one step.
            for (Type? tt = t; tt is not null; tt = tt.BaseType)
            {
                // The first hit ends the walk, so the nearest listed ancestor decides the answer.
                // If a type and one of its base classes were both listed with different features,
                // the more derived entry would be returned and the base entry would never be
                // reached for that type. Several listed types share one feature, such as the
                // ToolStrip family. A subclass of any of them therefore gets that shared feature
                // string, and it cannot be told apart from its siblings through this method.
                if (NachTyp.TryGetValue(tt, out var merkmal)) return merkmal;
            }
            // This is reached when BaseType runs out: after System.Object, whose BaseType is null,
            // or after an interface or a type with no listed ancestor. Null means that no type in
            // the chain has an entry. The method substitutes no default area such as Grundlagen,
            // so callers receive null and must decide for themselves what an unlisted type means.
            // Because this null is cached in Geerbt, later calls for the same type return it
            // without walking again.
            return null;
        });
    }

    /// <summary>Steht der Typ selbst (ohne Überlieferung) im Katalog?</summary>
    internal static bool HatEigenenEintrag(Type typ) => NachTyp.ContainsKey(typ);

    /// <summary>Baut die Zuordnung Typ → Merkmal aus den Einträgen, die einen Typ tragen.</summary>
    private static Dictionary<Type, string> Baue()
    {
        // Baue is called from the NachTyp field initializer, so it depends on the order of static
        // initialization. Eintraege is declared above NachTyp and is therefore already assigned
        // when this runs. If NachTyp were moved above Eintraege, the foreach would meet a null
        // array. The resulting NullReferenceException would escape the static initializer and
        // surface as a TypeInitializationException on the first use of any member of the class,
        // including the constants' neighbours Bereiche, FuerAlleFrei and Alle.
        var dict = new Dictionary<Type, string>();
        // Entries are visited in array order, and each tuple is split into its two named parts.
        // Only the type is the key, so several types may share one feature, as the three Adorner
        // types or the DataGrid parts do. The order decides only which duplicate key would throw
        // first. It does not affect the result, because a dictionary keyed by type gives the same
        // mapping whatever the order in which its distinct keys were added.
        foreach (var (typ, merkmal) in Eintraege)
        {
            // Entries with a null type, the two Werkzeuge features, are skipped here and appear
            // only in Alle, so MerkmalVon can never return them. Add throws ArgumentException when
            // a type is listed twice, even with the same feature. Each type must therefore appear
            // at most once in Eintraege. A duplicate would not be skipped silently: its exception
            // would escape the static initializer and make every member of the class unusable from
            // then on.
            if (typ is not null) dict.Add(typ, merkmal);
        }
        // The new dictionary is stored only in NachTyp, and the shown members afterwards only read
        // it through TryGetValue and ContainsKey, so it has no writer once initialization ends.
        // That is why a plain Dictionary serves here, while the per-type cache, which is written
        // during lookups, is a ConcurrentDictionary. NachTyp holds one key per non-null entry,
        // which is the count of Eintraege minus the two Werkzeuge features.
        return dict;
    }

    /// <summary>Alle Bereiche des Katalogs.</summary>
    public static IReadOnlyList<string> Bereiche { get; } =
    [
        Grundlagen, S + "Schaltflaechen", S + "Text", S + "Eingabe", S + "Werte", S + "Farben", S + "Listen", S + "Menues",
        S + "Grid", S + "DatumZeit", S + "Layout", S + "Drucken", S + "Leisten", S + "Navigation", S + "Dokumente", S + "Andocken",
        S + "Code", S + "Diagramm", S + "Zeichnen", S + "Medien", "Werkzeuge",
    ];

    /// <summary>Die ohne Lizenz freigegebenen Bereiche.</summary>
    public static IReadOnlyList<string> FuerAlleFrei { get; } =
    [
        Grundlagen, S + "Schaltflaechen", S + "Text", S + "Eingabe", S + "Werte", S + "Farben", S + "Listen", S + "Menues",
        S + "Grid", S + "DatumZeit", S + "Layout", S + "Drucken", S + "Leisten", S + "Navigation", S + "Dokumente", S + "Andocken",
        S + "Code", S + "Diagramm", S + "Zeichnen", S + "Medien", "Werkzeuge.Designer", "Werkzeuge.Sprachdienste",
    ];

    /// <summary>Ein Eintrag je Typ mit seinem Merkmal; Merkmale ohne eigenen Typ tragen <c>null</c>.</summary>
    private static readonly (Type? Typ, string Merkmal)[] Eintraege =
    [
        // Grundlagen
        (typeof(Border),            Grundlagen + ".Border"),
        (typeof(ContentControl),    Grundlagen + ".ContentControl"),
        (typeof(ContentPresenter),  Grundlagen + ".ContentPresenter"),
        (typeof(HeaderedContentControl), Grundlagen + ".HeaderedContentControl"),
        (typeof(HeaderedItemsControl),   Grundlagen + ".HeaderedItemsControl"),
        (typeof(ItemsControl),      Grundlagen + ".ItemsControl"),
        (typeof(Image),             Grundlagen + ".Image"),
        (typeof(Label),             Grundlagen + ".Label"),
        (typeof(PathIcon),          Grundlagen + ".PathIcon"),
        (typeof(Popup),             Grundlagen + ".Popup"),
        (typeof(ScrollBar),         Grundlagen + ".ScrollBar"),
        (typeof(Separator),         Grundlagen + ".Separator"),
        (typeof(TextBlock),         Grundlagen + ".TextBlock"),
        (typeof(Thumb),             Grundlagen + ".Thumb"),
        (typeof(TickBar),           Grundlagen + ".TickBar"),
        (typeof(Track),             Grundlagen + ".Track"),
        (typeof(RepeatButton),      Grundlagen + ".RepeatButton"),
        (typeof(Schiene),           Grundlagen + ".Schiene"),
        (typeof(Zelltext),          Grundlagen + ".Zelltext"),
        (typeof(Wellavik.UI.Controls.ToolTip), Grundlagen + ".ToolTip"),
        (typeof(Wellavik.UI.Controls.UserControl), Grundlagen + ".UserControl"),
        (typeof(AdornerDecorator),  Grundlagen + ".Adorner"),
        (typeof(AdornerLayer),      Grundlagen + ".Adorner"),
        (typeof(Adorner),           Grundlagen + ".Adorner"),
        (typeof(Wellavik.UI.Controls.Window), Grundlagen + ".Window"),
        (typeof(VirtualizingStackPanel), Grundlagen + ".VirtualizingStackPanel"),
        (typeof(Fensterwurzel),     Grundlagen + ".Fensterwurzel"),
        (typeof(OverlayEbene),      Grundlagen + ".OverlayEbene"),
        (typeof(OverlayEintrag),    Grundlagen + ".OverlayEintrag"),
        (typeof(FluentGlyphe),      Grundlagen + ".FluentGlyphe"),
        (typeof(FluentRand),        Grundlagen + ".FluentRand"),

        // Grundlagen - Anordnung der Kinder
        (typeof(Canvas),            Grundlagen + ".Canvas"),
        (typeof(DockPanel),         Grundlagen + ".DockPanel"),
        (typeof(Grid),              Grundlagen + ".Grid"),
        (typeof(StackPanel),        Grundlagen + ".StackPanel"),
        (typeof(WrapPanel),         Grundlagen + ".WrapPanel"),
        (typeof(ScrollViewer),      Grundlagen + ".ScrollViewer"),
        (typeof(SichererBereich),      Grundlagen + ".SichererBereich"),

        // Grundlagen - Vektorbausteine
        (typeof(Ellipse),           Grundlagen + ".Ellipse"),
        (typeof(Line),              Grundlagen + ".Line"),
        (typeof(Shapes.Path),       Grundlagen + ".Path"),
        (typeof(Polygon),           Grundlagen + ".Polygon"),
        (typeof(Polyline),          Grundlagen + ".Polyline"),
        (typeof(Shapes.Rectangle),  Grundlagen + ".Rectangle"),

        // Steuerelemente.Schaltflaechen
        (typeof(Button),            S + "Schaltflaechen.Button"),
        (typeof(ToggleButton),      S + "Schaltflaechen.ToggleButton"),
        (typeof(CheckBox),          S + "Schaltflaechen.CheckBox"),
        (typeof(RadioButton),       S + "Schaltflaechen.RadioButton"),
        (typeof(ToggleSwitch),      S + "Schaltflaechen.ToggleSwitch"),
        (typeof(HyperlinkButton),   S + "Schaltflaechen.HyperlinkButton"),
        (typeof(SplitButton),       S + "Schaltflaechen.SplitButton"),
        (typeof(DropDownButton),    S + "Schaltflaechen.DropDownButton"),
        (typeof(ToggleSplitButton), S + "Schaltflaechen.ToggleSplitButton"),
        (typeof(SegmentedControl),     S + "Schaltflaechen.SegmentedControl"),
        (typeof(SegmentedControlItem), S + "Schaltflaechen.SegmentedControl"),
        (typeof(Chip),                    S + "Schaltflaechen.Chip"),
        (typeof(ChipGroup),               S + "Schaltflaechen.Chip"),

        // Steuerelemente.Text
        (typeof(TextBox),           S + "Text.TextBox"),
        (typeof(PasswordBox),       S + "Text.PasswordBox"),
        (typeof(SelectableTextBlock), S + "Text.SelectableTextBlock"),
        (typeof(LinkLabel),           S + "Text.LinkLabel"),

        // Steuerelemente.Eingabe
        (typeof(ComboBox),          S + "Eingabe.ComboBox"),
        (typeof(ComboBoxItem),      S + "Eingabe.ComboBox"),
        (typeof(AutoCompleteBox),   S + "Eingabe.AutoCompleteBox"),
        (typeof(MaskedTextBox),     S + "Eingabe.MaskedTextBox"),
        (typeof(NumericUpDown),     S + "Eingabe.NumericUpDown"),
        (typeof(ButtonSpinner),     S + "Eingabe.ButtonSpinner"),
        (typeof(DomainUpDown),      S + "Eingabe.DomainUpDown"),
        (typeof(SearchBox),         S + "Eingabe.SearchBox"),

        // Steuerelemente.Werte
        (typeof(Slider),            S + "Werte.Slider"),
        (typeof(RangeSlider),       S + "Werte.RangeSlider"),
        (typeof(ProgressBar),       S + "Werte.ProgressBar"),
        (typeof(RatingBar),         S + "Werte.RatingBar"),

        // Steuerelemente.Farben
        (typeof(ColorPicker),    S + "Farben.ColorPicker"),
        (typeof(ColorView),      S + "Farben.ColorView"),
        (typeof(ColorSlider),    S + "Farben.ColorSlider"),
        (typeof(ColorSpectrum),  S + "Farben.ColorSpectrum"),

        // Steuerelemente.Listen
        (typeof(ListBox),           S + "Listen.ListBox"),
        (typeof(ListBoxItem),       S + "Listen.ListBox"),
        (typeof(TreeView),          S + "Listen.TreeView"),
        (typeof(TreeViewItem),      S + "Listen.TreeView"),
        (typeof(TabControl),        S + "Listen.TabControl"),
        (typeof(TabItem),           S + "Listen.TabControl"),

        // Steuerelemente.Menues
        (typeof(Menu),              S + "Menues.Menu"),
        (typeof(MenuItem),          S + "Menues.Menu"),
        (typeof(ContextMenu),       S + "Menues.ContextMenu"),

        // Steuerelemente.Grid
        (typeof(DataGrid),          S + "Grid.DataGrid"),
        (typeof(DataGridRow),       S + "Grid.DataGrid"),
        (typeof(DataGridCell),      S + "Grid.DataGrid"),
        (typeof(DataGridColumnHeader), S + "Grid.DataGrid"),
        (typeof(DataGridGroupHeader),  S + "Grid.DataGrid"),
        (typeof(TreeDataGrid),          S + "Grid.TreeDataGrid"),
        (typeof(DataGridExpanderCell),  S + "Grid.TreeDataGrid"),
        (typeof(CheckedListBox),       S + "Listen.CheckedListBox"),
        (typeof(CheckedListBoxItem),    S + "Listen.CheckedListBox"),
        (typeof(ListView),             S + "Listen.ListView"),
        (typeof(ListViewItem),          S + "Listen.ListView"),
        (typeof(ListViewGroupHeader),    S + "Listen.ListView"),
        (typeof(GridViewHeaderRowPresenter),   S + "Listen.ListView"),
        (typeof(GridViewColumnHeader),           S + "Listen.ListView"),
        (typeof(ItemsRepeater),     S + "Listen.ItemsRepeater"),

        // Steuerelemente.DatumZeit
        (typeof(Calendar),          S + "DatumZeit.Calendar"),
        (typeof(CalendarButton),    S + "DatumZeit.Calendar"),
        (typeof(CalendarDayButton), S + "DatumZeit.Calendar"),
        (typeof(CalendarDatePicker), S + "DatumZeit.CalendarDatePicker"),
        (typeof(DatePicker),        S + "DatumZeit.DatePicker"),
        (typeof(DateTimePicker),    S + "DatumZeit.DateTimePicker"),
        (typeof(MonthCalendar),     S + "DatumZeit.MonthCalendar"),
        (typeof(TimePicker),        S + "DatumZeit.TimePicker"),

        // Steuerelemente.Layout
        (typeof(Expander),          S + "Layout.Expander"),
        (typeof(GroupBox),          S + "Layout.GroupBox"),
        (typeof(GridSplitter),      S + "Layout.GridSplitter"),
        (typeof(Splitter),          S + "Layout.GridSplitter"),
        (typeof(SplitContainer),    S + "Layout.SplitContainer"),
        (typeof(UniformGrid),       S + "Layout.UniformGrid"),
        (typeof(RelativePanel),     S + "Layout.RelativePanel"),
        (typeof(AnchorPanel),       S + "Layout.AnchorPanel"),
        (typeof(TableLayoutPanel),  S + "Layout.TableLayoutPanel"),
        (typeof(FlowLayoutPanel),   S + "Layout.FlowLayoutPanel"),
        (typeof(FlexLayout),           S + "Layout.FlexLayout"),
        (typeof(AbsoluteLayout),       S + "Layout.AbsoluteLayout"),
        (typeof(VerticalStackLayout),  S + "Layout.StackLayout"),
        (typeof(HorizontalStackLayout), S + "Layout.StackLayout"),

        // Steuerelemente.Andocken - mehrfensterfähige Arbeitsumgebung (MDI)
        (typeof(MdiClient),         S + "Andocken.Mdi"),
        (typeof(MdiChildWindow),    S + "Andocken.Mdi"),

        // Steuerelemente.Navigation
        (typeof(ContentDialog),     S + "Navigation.ContentDialog"),
        (typeof(InfoBar),           S + "Leisten.InfoBar"),
        (typeof(TeachingTip),       S + "Leisten.TeachingTip"),
        (typeof(SelectorBar),       S + "Navigation.SelectorBar"),
        (typeof(SelectorBarItem),   S + "Navigation.SelectorBar"),
        (typeof(PersonPicture),     S + "Navigation.PersonPicture"),
        (typeof(ContentPage),     S + "Navigation.Seitenarten"),
        (typeof(NavigationPage),  S + "Navigation.Seitenarten"),
        (typeof(TabbedPage),      S + "Navigation.Seitenarten"),
        (typeof(FlyoutPage),      S + "Navigation.Seitenarten"),
        (typeof(Shell),     S + "Navigation.Shell"),
        (typeof(CollectionView),     S + "Listen.CollectionView"),
        (typeof(CollectionViewItem), S + "Listen.CollectionView"),
        (typeof(SwipeView),          S + "Listen.SwipeView"),
        (typeof(TableView),       S + "Listen.TableView"),
        (typeof(IndicatorView),   S + "Navigation.Carousel"),
        (typeof(Stepper),                S + "Eingabe.Stepper"),
        (typeof(ImageButton),            S + "Schaltflaechen.ImageButton"),
        (typeof(BoxView),            Grundlagen + ".BoxView"),
        (typeof(TableViewRow),    S + "Listen.TableView"),
        (typeof(GraphicsView),      S + "Zeichnen.GraphicsView"),
        (typeof(NumberBox),         S + "Werte.NumberBox"),
        (typeof(PictureBox),        Grundlagen + ".PictureBox"),
        (typeof(Viewbox),                S + "Layout.Viewbox"),
        (typeof(LayoutTransformControl),  S + "Layout.LayoutTransformControl"),
        (typeof(PrintPreview),           S + "Drucken.PrintPreview"),

        // Leisten - ToolBar/ToolStrip
        (typeof(ToolBar),           S + "Leisten.ToolBar"),
        (typeof(ToolBarPanel),      S + "Leisten.ToolBar"),
        (typeof(ToolBarTray),       S + "Leisten.ToolBarTray"),
        (typeof(ToolStrip),         S + "Leisten.ToolStrip"),
        (typeof(ToolStripContainer), S + "Leisten.ToolStrip"),
        (typeof(ToolStripButton),   S + "Leisten.ToolStrip"),
        (typeof(ToolStripSeparator), S + "Leisten.ToolStrip"),
        (typeof(ToolStripLabel),    S + "Leisten.ToolStrip"),
        (typeof(ToolStripDropDownButton), S + "Leisten.ToolStrip"),
        (typeof(ToolStripSplitButton),    S + "Leisten.ToolStrip"),
        (typeof(StatusBar),         S + "Leisten.StatusBar"),
        (typeof(StatusBarItem),     S + "Leisten.StatusBar"),
        (typeof(StatusBarPanel),    S + "Leisten.StatusBar"),
        (typeof(StatusStrip),       S + "Leisten.StatusBar"),
        (typeof(ToolStripStatusLabel), S + "Leisten.StatusBar"),
        (typeof(MenuFlyoutItem),          S + "Leisten.MenuFlyout"),
        (typeof(NotificationCard),      S + "Leisten.Benachrichtigungen"),
        (typeof(Snackbar),              S + "Leisten.Benachrichtigungen"),
        (typeof(ProgressRing),          S + "Leisten.ProgressRing"),
        (typeof(InfoBadge),             S + "Leisten.InfoBadge"),
        (typeof(Card),                  S + "Leisten.Card"),

        // Navigation
        (typeof(TransitioningContentControl), S + "Navigation.TransitioningContentControl"),
        (typeof(Frame),              S + "Navigation.Frame"),
        (typeof(Page),               S + "Navigation.Frame"),
        (typeof(SplitView),          S + "Navigation.SplitView"),
        (typeof(TabStrip),        S + "Navigation.TabStrip"),
        (typeof(TabStripItem),    S + "Navigation.TabStrip"),
        (typeof(NavigationView),     S + "Navigation.NavigationView"),
        (typeof(NavigationViewItem), S + "Navigation.NavigationView"),
        (typeof(AppBar),             S + "Navigation.AppBar"),
        (typeof(Sheet),                S + "Navigation.Sheet"),
        (typeof(BottomSheet),          S + "Navigation.Sheet"),
        (typeof(SideSheet),            S + "Navigation.Sheet"),
        (typeof(RefreshContainer),     S + "Navigation.RefreshContainer"),
        (typeof(Carousel),              S + "Navigation.Carousel"),
        (typeof(PipsPager),             S + "Navigation.Carousel"),
        (typeof(FloatingActionButton),  S + "Navigation.FloatingActionButton"),

        // Dokumente
        (typeof(DokumentAnsicht),           S + "Dokumente.FlowDocument"),
        (typeof(FlowDocumentScrollViewer),  S + "Dokumente.FlowDocument"),
        (typeof(FlowDocumentPageViewer),    S + "Dokumente.FlowDocument"),
        (typeof(FlowDocumentReader),        S + "Dokumente.FlowDocument"),
        (typeof(RichTextBox),               S + "Dokumente.RichTextBox"),
        (typeof(DocumentViewer),            S + "Dokumente.FixedDocument"),
        (typeof(FixedPage),                 S + "Dokumente.FixedDocument"),

        // Andocksystem
        (typeof(DockSplitPanel),   S + "Andocken.DockSplitPanel"),
        (typeof(DockContent),      S + "Andocken.DockTabGroup"),
        (typeof(DockPane),         S + "Andocken.DockTabGroup"),
        (typeof(DockDocument),     S + "Andocken.DockTabGroup"),
        (typeof(DockTabGroup),     S + "Andocken.DockTabGroup"),
        (typeof(DockTabHeader),    S + "Andocken.DockTabGroup"),
        (typeof(DockManager),      S + "Andocken.DockManager"),
        (typeof(DockDropTarget),   S + "Andocken.DockManager"),
        (typeof(DockAutoHideTab),  S + "Andocken.DockManager"),
        (typeof(DockFloatingWindow), S + "Andocken.DockManager"),
        (typeof(DockSplitter),     S + "Andocken.DockSplitPanel"),
        (typeof(DockLayoutResult), S + "Andocken.DockManager"),

        // Steuerelemente.Code - Editor, Sprachen und Ausgabe-Terminal
        (typeof(CodeEditor),            S + "Code.CodeEditor"),
        (typeof(ICodeSprache),          S + "Code.CodeEditor"),
        (typeof(CodeAbschnitt),         S + "Code.CodeEditor"),
        (typeof(CodeArt),               S + "Code.CodeEditor"),
        (typeof(ICodeKommentar),        S + "Code.CodeEditor"),
        (typeof(SqlSprache),            S + "Code.Sprachen"),
        (typeof(SqlDialekt),            S + "Code.Sprachen"),
        (typeof(KlartextSprache),       S + "Code.Sprachen"),
        (typeof(CodeDokument),          S + "Code.CodeEditor"),
        (typeof(CodeAenderung),         S + "Code.CodeEditor"),
        (typeof(CodeSuchOptionen),      S + "Code.CodeEditor"),
        (typeof(CodeSuchleiste),        S + "Code.CodeEditor"),
        (typeof(CodeZeilensprung),      S + "Code.CodeEditor"),
        (typeof(CodeFaltbereich),       S + "Code.CodeEditor"),
        (typeof(ICodeFaltung),          S + "Code.CodeEditor"),
        (typeof(CodeVorschlag),         S + "Code.CodeEditor"),
        (typeof(CodeVorschlagArt),      S + "Code.CodeEditor"),
        (typeof(ICodeVorschlaege),      S + "Code.CodeEditor"),
        (typeof(CodeSignatur),          S + "Code.CodeEditor"),
        (typeof(ICodeParameterhilfe),   S + "Code.CodeEditor"),
        (typeof(CodeDiagnose),          S + "Code.CodeEditor"),
        (typeof(CodeSchwere),           S + "Code.CodeEditor"),
        (typeof(TerminalView),          S + "Code.TerminalView"),
        (typeof(TerminalPuffer),        S + "Code.TerminalView"),
        (typeof(TerminalZeile),         S + "Code.TerminalView"),
        (typeof(TerminalZelle),         S + "Code.TerminalView"),
        (typeof(TerminalFarbe),         S + "Code.TerminalView"),
        (typeof(TerminalMerkmal),       S + "Code.TerminalView"),
        (typeof(TerminalCursorForm),    S + "Code.TerminalView"),
        (typeof(TerminalFarbschema),    S + "Code.TerminalView"),
        (typeof(Terminalbreite),        S + "Code.TerminalView"),

        // Steuerelemente.Medien
        (typeof(WebView),              S + "Medien.WebView"),
        (typeof(MediaElement),            S + "Medien.MediaElement"),
        (typeof(MediaTransportControls),  S + "Medien.MediaElement"),

        // NativeControlHost gehört zum allgemeinen Bereich Grundlagen
        (typeof(NativeControlHost), Grundlagen),

        // Steuerelemente.Leisten - Menüband
        (typeof(Ribbon),                    S + "Leisten.Ribbon"),
        (typeof(RibbonGroup),               S + "Leisten.Ribbon"),
        (typeof(RibbonButton),              S + "Leisten.Ribbon"),
        (typeof(RibbonToggleButton),        S + "Leisten.Ribbon"),
        (typeof(RibbonApplicationMenuItem), S + "Leisten.Ribbon"),

        // Steuerelemente.Zeichnen
        (typeof(Wellavik.UI.Controls.Ink.InkCanvas), S + "Zeichnen.InkCanvas"),

        // Steuerelemente.Diagramm
        (typeof(Wellavik.UI.Controls.Charts.CartesianChart), S + "Diagramm.Charts"),
        (typeof(Wellavik.UI.Controls.Charts.PieChart),       S + "Diagramm.Charts"),
        (typeof(Wellavik.UI.Controls.DiagramSurface),        S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramNode),           S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramNodeCollection), S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramEdge),           S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramEdgeCollection), S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.EdgeRouting),           S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.EdgeArrowHead),         S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramNodesMovedEventArgs), S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramLayout),             S + "Diagramm.DiagramSurface"),
        (typeof(Wellavik.UI.Controls.DiagramLayoutDirection),    S + "Diagramm.DiagramSurface"),

        // Steuerelemente.Layout - Wizard
        (typeof(Wellavik.UI.Controls.Wizard),                   S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardPage),               S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardPageCollection),     S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardValidatingEventArgs), S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardPageChangingEventArgs), S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardPageChangedEventArgs),  S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardStepItem),           S + "Layout.Wizard"),
        (typeof(Wellavik.UI.Controls.WizardStepState),          S + "Layout.Wizard"),

        // Steuerelemente.Listen - Eigenschaftsgitter
        (typeof(Wellavik.UI.Controls.PropertyGrid),                   S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.PropertyGridProperty),           S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.IPropertyGridSource),            S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.PropertyGridCategory),           S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.PropertyGridRow),                S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.PropertyGridValueChangedEventArgs), S + "Listen.PropertyGrid"),
        (typeof(Wellavik.UI.Controls.PropertyGridSorting),            S + "Listen.PropertyGrid"),

        // Werkzeuge - Merkmale ohne eigenen Bildschirmtyp
        (null,           "Werkzeuge.Designer"),
        (null,           "Werkzeuge.Sprachdienste"),
    ];

    /// <summary>Merkmal je eingetragenem Typ.</summary>
    private static readonly Dictionary<Type, string> NachTyp = Baue();

    /// <summary>
    /// Geerbt caches MerkmalVon results per type, including null for types without a listed
    /// ancestor. It starts empty and gains one entry on the first lookup of each distinct type, so
    /// later lookups cost one hash access instead of a base-class walk. It is the only state of the
    /// class that changes after initialization, and it is a ConcurrentDictionary so that lookups
    /// from several threads can fill it at the same time. It is declared after NachTyp, but
    /// MerkmalVon reads it only at call time, after the whole type initializer has finished.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> Geerbt = new();

    /// <summary>
    ///  Alle Einträge des Katalogs als Paare aus Merkmal und Typ; der Typ ist <c>null</c> bei Merkmalen
    ///  ohne eigenen Bildschirmtyp.
    /// </summary>
    public static IReadOnlyList<(string Merkmal, Type? Typ)> Alle { get; } =
        Array.ConvertAll(Eintraege, e => (e.Merkmal, e.Typ));
}

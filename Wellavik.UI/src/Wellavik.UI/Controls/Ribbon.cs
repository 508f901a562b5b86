/*
 * Renders a ribbon as a header row and a group strip: the header holds an application button, the
 * quick-access items and one toggle per visible tab, and the strip holds the groups of every tab
 * but shows only those of the selected tab. Changes to the selected index, the minimized state,
 * the density, the menu header and the quick-access collection all lead to ReiterGeaendert, which
 * rebuilds the header and re-sorts the groups. It can do nothing until Aufbau has created the
 * panels. The strip shrinks groups from the right until they fit the width. Keys drive a KeyTip
 * mode with two levels, tabs and then the selected tab's buttons, which a hit-test-transparent
 * overlay draws.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das Ribbon — die Leiste oben im Fenster mit Reitern, Gruppen und Schaltern.
/// </summary>
public class Ribbon : Control
{
    /// <summary>Der gewählte Reiter ist bindbar.</summary>
    public static readonly WellavikProperty<int> SelectedIndexProperty = WellavikProperty.Register<Ribbon, int>(nameof(SelectedIndex), new PropertyMetadata<int>(0)
    {
        Begrenzung = (o, t) => Math.Clamp(t, 0, Math.Max(0, ((Ribbon)o).Tabs.Count - 1)),
        Geaendert = (o, _, _) => ((Ribbon)o).ReiterGeaendert()
    });

    /// <summary>
    /// Runs once per type, setting the shared template and routing KeyDown on every Ribbon to Taste
    /// through a class handler.
    /// </summary>
    static Ribbon()
    {
        Standard = ControlTemplate.Fuer<Ribbon>((c, k) => c.Aufbau(k));
        EventManager.RegisterClassHandler<Wellavik.UI.Eingabe.KeyEventArgs>(typeof(Ribbon), KeyDownEvent,
            (s, e) => ((Ribbon)s).Taste(e));
    }

    /// <summary>Ist die Gruppenleiste eingeklappt, bleibt nur die Kopfzeile.</summary>
    public static readonly WellavikProperty<bool> IsMinimizedProperty = WellavikProperty.Register<Ribbon, bool>(nameof(IsMinimized), new PropertyMetadata<bool>(false)
    {
        Geaendert = (o, _, _) => ((Ribbon)o).ReiterGeaendert()
    });

    /// <summary>Die Darstellungsdichte der Gruppen.</summary>
    public static readonly WellavikProperty<RibbonDarstellung> DarstellungProperty = WellavikProperty.Register<Ribbon, RibbonDarstellung>(nameof(Darstellung), new PropertyMetadata<RibbonDarstellung>(RibbonDarstellung.Klassisch)
    {
        Geaendert = (o, _, _) => ((Ribbon)o).ReiterGeaendert()
    });

    /// <summary>
    /// One template shared by all instances; its factory calls Aufbau on whichever ribbon is being
    /// templated.
    /// </summary>
    private static readonly ControlTemplate Standard;

    /// <summary>
    /// Keyed by the tab's position in Tabs, not its position in the header row; hidden tabs have no
    /// entry. It is rebuilt on every header rebuild and read by Kopf and the KeyTip code.
    /// </summary>
    private readonly Dictionary<int, ToggleButton> _kopfVon = new();
    /// <summary>
    /// Menu items that already carry the close-on-click handler, so the frequent ReiterGeaendert
    /// calls subscribe each item only once.
    /// </summary>
    private readonly HashSet<RibbonApplicationMenuItem> _gemeldet = new();
    /// <summary>
    /// Both panels stay null until Aufbau runs, and ReiterGeaendert returns early while they are
    /// null.
    /// </summary>
    private Wellavik.UI.Layout.StackPanel? _koepfe;
    private Gruppenleiste? _gruppen;

    /// <summary>Die zeichnet sich <b>über</b> dem Inhalt — nach den Gruppen, vor der Klappe des Menüs.</summary>
    private sealed class KeyTipEbene : FrameworkElement
    {
        private readonly Ribbon _ribbon;

        public KeyTipEbene(Ribbon ribbon) { _ribbon = ribbon; }
        /// <summary>
        /// Returning false lets pointer input fall through the overlay to the buttons beneath it.
        /// </summary>
        protected override bool HitTestCore(Wellavik.UI.Media.Point lokal) => false;

        protected override void OnRender(Wellavik.UI.Media.DrawingContext dc)
        {
            // Nothing is drawn when there are no tips or when the overlay's transform to the root
            // cannot be inverted.
            if (_ribbon._keyTips.Count is 0 || !LokalZuWurzel.TryInvert(out Wellavik.UI.Media.Matrix umkehr)) return;
            Wellavik.UI.Text.Schrift? schrift = TextElement.LoeseSchrift(this);
            // Without a resolved font no tip is drawn.
            if (schrift is null) return;
            TextFormatierer fmt = new(TextElement.WirksameBibliothek(this));
            SolidColorBrush hinter = new(Wellavik.UI.Media.Color.FromRgb(0x30, 0x30, 0x30));
            SolidColorBrush vorn = new(Wellavik.UI.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
            // Tips are drawn in list order, so a later tip overlaps an earlier one where they
            // meet.
            foreach ((string tip, UIElement ziel) in _ribbon._keyTips)
            {
                // Laid out at size 11 with no width limit and centered.
                Wellavik.UI.Text.TextLayout text = fmt.Formatiere(tip, schrift, 11, double.PositiveInfinity, Wellavik.UI.Text.TextAusrichtung.Mitte);
                // The anchor is the target's horizontal center, 4 units above its bottom edge,
                // mapped to root space and back into the overlay. For a 60×66 button it is (30,
                // 62) in the button's own space.
                Wellavik.UI.Media.Point spitze = umkehr.Transform(ziel.LokalZuWurzel.Transform(new Wellavik.UI.Media.Point(ziel.Bounds.Width / 2, ziel.Bounds.Height - 4)));
                // The box is centered on the anchor with 3 units of padding at each side and 2
                // units of extra height, its top at the anchor. Text 8 wide and 13 high at anchor
                // (30, 62) gives a box at (23, 62) sized 14×15.
                Wellavik.UI.Media.Rect rahmen = new(spitze.X - text.Breite / 2 - 3, spitze.Y, text.Breite + 6, text.Hoehe + 2);
                dc.DrawRoundedRectangle(hinter, null, rahmen, 2, 2);
                // The text inset (3, 1) matches the padding added to the box.
                Wellavik.UI.Text.TextZeichner.DrawTextLayout(dc, vorn, text, new Wellavik.UI.Media.Point(rahmen.X + 3, rahmen.Y + 1));
            }
        }
    }

    /// <summary>
    /// Die Gruppenleiste: misst die sichtbaren Gruppen in voller Größe und klappt sie von
    /// rechts her Stufe um Stufe zusammen, bis alle in die verfügbare Breite passen.
    /// </summary>
    private sealed class Gruppenleiste : Panel
    {
        /// <summary>Die Breite, die die Gruppen zuletzt wirklich brauchten.</summary>
        public double Belegt { get; private set; }

        /// <summary>
        /// Measures every visible group at its largest stage, then steps groups down one at a time
        /// from the right, remeasuring after each step, until the total fits or no group can shrink
        /// further.
        /// </summary>
        protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
        {
            List<RibbonGroup> sichtbar = Children.OfType<RibbonGroup>().Where(g => g.Visibility is Visibility.Visible).ToList();

            // Remeasures the visible groups with unlimited width at the given height, so each
            // reports its width at its current stage.
            double Summe()
            {
                double summe = 0;
                foreach (RibbonGroup g in sichtbar) { g.Measure(new Wellavik.UI.Media.Size(double.PositiveInfinity, verfuegbar.Height)); summe += g.DesiredSize.Width; }
                return summe;
            }
            // Hidden groups are measured at zero so they hold no stale size.
            foreach (RibbonGroup g in Children.OfType<RibbonGroup>().Where(g => g.Visibility is not Visibility.Visible))
                g.Measure(new Wellavik.UI.Media.Size(0, 0));

            // Resetting to Gross on every pass lets groups grow again when more width becomes
            // available; groups marked Fest keep their stage.
            foreach (RibbonGroup g in sichtbar) if (!g.Fest) g.SetzeStufe(RibbonGroupStufe.Gross);

            double bedarf = Summe();
            while (bedarf > verfuegbar.Width)
            {
                bool verkleinert = false;
                // Walks right to left and stops as soon as the total fits. Groups of 200 and 150
                // in 300 units shrink the right group first and reach the left one only if that is
                // still too wide.
                for (int i = sichtbar.Count - 1; i >= 0 && bedarf > verfuegbar.Width; i--)
                {
                    RibbonGroup g = sichtbar[i];
                    // Advances the group by one stage; a group at Zugeklappt or marked Fest is
                    // skipped.
                    if (!g.Fest && g.Stufe is not RibbonGroupStufe.Zugeklappt) { g.SetzeStufe(g.Stufe + 1); verkleinert = true; bedarf = Summe(); }
                }
                // A pass with no change means nothing more can shrink, so the loop ends and the
                // total may stay above the available width.
                if (!verkleinert) break;
            }
            // Kept uncapped so Gruppenbreite reports the real need even when it overflows.
            Belegt = bedarf;
            // The width is capped at a finite available width, so a need of 420 in 400 reports
            // 400. The height is 36 when the first visible group is single-line and 88 otherwise,
            // matching the heights ReiterGeaendert sets.
            return new Wellavik.UI.Media.Size(double.IsFinite(verfuegbar.Width) ? Math.Min(bedarf, verfuegbar.Width) : bedarf, sichtbar.Count > 0 && sichtbar[0].Einzeilig ? 36 : 88);
        }

        /// <summary>
        /// Places the visible groups side by side at their measured widths, 2 units from the top;
        /// anything past the final width simply overflows.
        /// </summary>
        protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
        {
            double x = 0;
            foreach (RibbonGroup kind in Children.OfType<RibbonGroup>())
            {
                if (kind.Visibility is not Visibility.Visible) continue;
                kind.Arrange(new Wellavik.UI.Media.Rect(x, 2, kind.DesiredSize.Width, kind.DesiredSize.Height));
                x += kind.DesiredSize.Width;
            }
            return endgroesse;
        }

        /// <summary>
        /// Draws a separator at the right edge of each visible group, offset by half a unit so a
        /// 1-unit line lands on a pixel column.
        /// </summary>
        protected override void OnRender(Wellavik.UI.Media.DrawingContext dc)
        {
            base.OnRender(dc);
            // Gray with alpha 48, so the line shows faintly over any background.
            Pen linie = new(new SolidColorBrush(Wellavik.UI.Media.Color.FromArgb(48, 128, 128, 128)), 1);
            double x = 0;
            foreach (RibbonGroup kind in Children.OfType<RibbonGroup>())
            {
                if (kind.Visibility is not Visibility.Visible) continue;
                x += kind.DesiredSize.Width;
                dc.DrawLine(linie, new Wellavik.UI.Media.Point(x - 0.5, 6), new Wellavik.UI.Media.Point(x - 0.5, 82));
            }
        }
    }

    /// <summary>Die Reiter. Reihenfolge = Reihenfolge der Kopfzeile.</summary>
    public Ribbon()
    {
        // Exposes the ribbon to automation as a tab list; each header button gets the tab role.
        Automation.Rolle = AutomationRolle.Registerliste;
        Tabs = new RibbonTabCollection(this);
    }
    public RibbonTabCollection Tabs { get; }

    /// <summary>
    /// The metadata clamps values to 0..Count−1, or to 0 with no tabs, and every change triggers
    /// ReiterGeaendert.
    /// </summary>
    public int SelectedIndex { get => GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
    /// <summary>
    /// With no tabs the index is clamped to 0, and 0 &lt; 0 fails, so the result is null.
    /// </summary>
    public RibbonTab? SelectedTab => SelectedIndex >= 0 && SelectedIndex < Tabs.Count ? Tabs[SelectedIndex] : null;

    /// <summary>Die Zeile des Reiters im Wurzelraum — «die Spur nachziehen».</summary>
    public Wellavik.UI.Media.Rect Kopf(int index)
    {
        // Returns Rect.Empty for a hidden tab, before the header is built, or when the ribbon's
        // transform cannot be inverted.
        if (!_kopfVon.TryGetValue(index, out ToggleButton? knopf) || !LokalZuWurzel.TryInvert(out Wellavik.UI.Media.Matrix umkehr)) return Wellavik.UI.Media.Rect.Empty;
        // The button's origin goes to root space and back into the ribbon's space; the size is
        // taken from the button's bounds unchanged.
        Wellavik.UI.Media.Point o = umkehr.Transform(knopf.LokalZuWurzel.Transform(new Wellavik.UI.Media.Point(0, 0)));
        return new Wellavik.UI.Media.Rect(o.X, o.Y, knopf.Bounds.Width, knopf.Bounds.Height);
    }

    /// <summary>
    /// Zero until the template has created the strip.
    /// </summary>
    public double Gruppenbreite => _gruppen?.Belegt ?? 0;

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Builds a two-row grid with the header in row 0 and the strip in row 1. The overlay spans
    /// both rows and is added after them so it draws above, and the popup comes last.
    /// </summary>
    private UIElement Aufbau(VorlagenKontext k)
    {
        _koepfe = new Wellavik.UI.Layout.StackPanel { Orientation = Wellavik.UI.Layout.Orientation.Horizontal };
        // The starting height; ReiterGeaendert sets 36 or 88 from the density.
        _gruppen = new Gruppenleiste { Height = 88 };

        Wellavik.UI.Layout.Grid raster = new();
        raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Wellavik.UI.Layout.Grid.SetRow(_gruppen, 1);
        _keyTipEbene = new KeyTipEbene(this);
        Wellavik.UI.Layout.Grid.SetRowSpan(_keyTipEbene, 2);
        raster.Children.Add(_koepfe);
        raster.Children.Add(_gruppen);
        raster.Children.Add(_keyTipEbene);

        // Die Klappe des Anwendungsmenüs: schließt sie sich, gilt das Menü als zu.
        _menueKlappe = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false };
        // Closing the popup by any route, such as a click outside, sets the menu closed, which
        // reaches MenueGeoeffnet(false).
        _menueKlappe.Closed += (_, _) => { if (_menue is not null) _menue.IsOpen = false; };
        raster.Children.Add(_menueKlappe);

        Border rahmen = new() { Child = raster };
        k.Binde(rahmen, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
        // The first full build, possible now because the panels exist; earlier calls returned
        // early.
        ReiterGeaendert();
        return rahmen;
    }

    /// <summary>
    /// Rebuilds the header, applies density and minimization, moves every tab's groups into the
    /// strip and shows only the selected tab's groups.
    /// </summary>
    internal void ReiterGeaendert()
    {
        if (_koepfe is null || _gruppen is null) return;
        // Nur ein sichtbarer Reiter kann zeigen — sonst wählen die Gruppen ins Leere.
        if (SelectedTab is { IsVisible: false } versteckt)
        {
            // If no tab is visible, the hidden selection stays and every group ends up collapsed.
            RibbonTab? erster = Tabs.FirstOrDefault(t => t.IsVisible);
            // Setting SelectedIndex re-enters this method through the property callback, so this
            // call stops here.
            if (erster is not null && Tabs.IndexOf(erster) != SelectedIndex) { SelectedIndex = Tabs.IndexOf(erster); return; }
        }
        if (_menue is not null)
            foreach (RibbonApplicationMenuItem eintrag in _menue.Items)
                if (_gemeldet.Add(eintrag)) MeldeMenueeintrag(eintrag, _menue);
        // Rebuilt on every call, so header buttons are new objects each time.
        BaueKopfzeile(_koepfe);

        // Die Gruppenleiste hält die Gruppen aller Reiter als Kinder: nur die des gewählten Reiters
        // sind sichtbar und werden ausgelegt.
        bool vereinfacht = Darstellung == RibbonDarstellung.Vereinfacht;
        // 36 units for the simplified density and 88 for the classic one.
        _gruppen.Height = vereinfacht ? 36 : 88;
        _gruppen.Visibility = IsMinimized ? Visibility.Collapsed : Visibility.Visible;
        foreach (RibbonTab t in Tabs)
            foreach (RibbonGroup g in t.Groups) g.Einzeilig = vereinfacht;

        // Groups that left a tab are removed from the strip; the ToList calls keep removal off the
        // enumerated collection.
        var alle = Tabs.SelectMany(t => t.Groups).ToList();
        foreach (RibbonGroup verwaiste in _gruppen.Children.OfType<RibbonGroup>().Where(g => !alle.Contains(g)).ToList())
            _gruppen.Children.Remove(verwaiste);
        foreach (RibbonGroup g in alle)
            if (!_gruppen.Children.Contains(g))
            {
                // Aus dem bisherigen Elternteil lösen.
                if (g.VisualParent is Wellavik.UI.Layout.Panel alterReiter) alterReiter.Children.Remove(g);
                // The group is detached from any earlier panel parent before it joins the strip.
                _gruppen.Children.Add(g);
            }

        RibbonTab? gewaehlt = SelectedTab;
        // A group is visible only if its tab is the selected one and that tab is visible.
        foreach (RibbonTab t in Tabs)
            foreach (RibbonGroup g in t.Groups)
                g.Visibility = ReferenceEquals(t, gewaehlt) && t.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        // Forces the strip to rerun its shrinking pass for the new set of groups.
        _gruppen.InvalidateMeasure();
    }

    /// <summary>Der Schnellzugriff: Schalter links neben den Reitern.</summary>
    public RibbonQuickAccessCollection QuickAccessItems => _schnellzugriff ??= new RibbonQuickAccessCollection(this);
    /// <summary>
    /// Created on first access of QuickAccessItems.
    /// </summary>
    private RibbonQuickAccessCollection? _schnellzugriff;
    /// <summary>
    /// Setting the same instance does nothing, and a menu owned by another ribbon throws. The old
    /// menu loses its owner so its header and open changes stop reaching this ribbon, then the
    /// header is rebuilt.
    /// </summary>
    public RibbonApplicationMenu? ApplicationMenu { get => _menue; set { if (ReferenceEquals(_menue, value)) return; if (value?.Besitzer is not null) throw new InvalidOperationException("Das Menü gehört schon zu einem Ribbon."); if (_menue is not null) _menue.Besitzer = null; _menue = value; if (value is not null) value.Besitzer = this; KopfzeileNeu(); } }
    public bool IsMinimized { get => GetValue(IsMinimizedProperty); set => SetValue(IsMinimizedProperty, value); }
    public RibbonDarstellung Darstellung { get => GetValue(DarstellungProperty); set => SetValue(DarstellungProperty, value); }

    /// <summary>Der Anwendungsknopf der Kopfzeile — er öffnet und schließt das Anwendungsmenü.</summary>
    public Button? Anwendungsknopf => _anwendungsknopf;

    /// <summary>Stufe −1 ruhend, 0 die Reiter, 1 die Schalter des gewählten Reiters.</summary>
    private int _keyTipStufe = -1;
    /// <summary>
    /// The typed prefix of a longer tip, kept between keys.
    /// </summary>
    private string _keyTipEingabe = "";
    /// <summary>
    /// Tips in display order; matching in Taste takes the first equal tip.
    /// </summary>
    private readonly List<(string Tip, UIElement Ziel)> _keyTips = new();
    private RibbonApplicationMenu? _menue;
    private Button? _anwendungsknopf;
    private Popup? _menueKlappe;
    private KeyTipEbene? _keyTipEbene;

    /// <summary>Sind KeyTips angezeigt?</summary>
    public bool KeyTipsAktiv => _keyTipStufe >= 0;

    /// <summary>Die angezeigten KeyTips, in der Reihenfolge ihrer Aufnahme.</summary>
    public IEnumerable<string> SichtbareKeyTips => _keyTips.Select(k => k.Tip);

    /// <summary>
    /// Header changes trigger the full refresh, groups included.
    /// </summary>
    internal void KopfzeileNeu() => ReiterGeaendert();

    /// <summary>
    /// On opening, moves each menu item into a new stack inside a fresh bordered popup content;
    /// closing only hides the popup.
    /// </summary>
    internal void MenueGeoeffnet(bool offen)
    {
        // Does nothing before the template exists or when there is no menu.
        if (_menueKlappe is null || _menue is null) return;
        if (offen)
        {
            Wellavik.UI.Layout.StackPanel inhalt = new();
            foreach (RibbonApplicationMenuItem e in _menue.Items)
            {
                // Items leave the stack from the previous opening before joining the new one.
                if (e.VisualParent is Wellavik.UI.Layout.Panel p) p.Children.Remove(e);
                inhalt.Children.Add(e);
            }
            _menueKlappe.Child = new Border
            {
                Child = inhalt,
                Background = new SolidColorBrush(Wellavik.UI.Media.Color.FromRgb(0xFA, 0xFA, 0xFA)),
                BorderBrush = new SolidColorBrush(Wellavik.UI.Media.Color.FromRgb(0xC8, 0xC8, 0xC8)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4)
            };
        }
        _menueKlappe.IsOpen = offen;
    }

    /// <summary>Anwendungsknopf (wenn ein Menü vorliegt), Schnellzugriff, dann die Reiter.</summary>
    private void BaueKopfzeile(Wellavik.UI.Layout.StackPanel koepfe)
    {
        // The map is cleared with the panel so it never points at discarded buttons.
        koepfe.Children.Clear();
        _kopfVon.Clear();
        if (_menue is not null)
        {
            // The application button is created once and reused, showing an empty caption when the
            // menu has no header.
            _anwendungsknopf ??= NeuerAnwendungsknopf();
            _anwendungsknopf.Content = _menue.Header ?? "";
            koepfe.Children.Add(_anwendungsknopf);
        }
        foreach (UIElement element in QuickAccessItems)
        {
            // Quick-access entries are always forced to the small size.
            if (element is IRibbonEintrag e) e.ActualSize = RibbonItemSize.Small;
            if (element.VisualParent is Wellavik.UI.Layout.Panel p) p.Children.Remove(element);
            koepfe.Children.Add(element);
        }
        for (int i = 0; i < Tabs.Count; i++)
        {
            // Hidden tabs get no button, but i keeps its position in Tabs.
            if (!Tabs[i].IsVisible) continue;
            // A copy per iteration so each click handler selects its own tab.
            int index = i;
            RibbonTab tab = Tabs[i];
            ToggleButton kopf = new()
            {
                Content = tab.Header ?? "",
                IsChecked = i == SelectedIndex,
                Padding = new Thickness(12, 4, 12, 4)
            };
            // Contextual tabs get an orange tint at alpha 64.
            if (tab.IsContextual)
                kopf.Background = new SolidColorBrush(Wellavik.UI.Media.Color.FromArgb(64, 242, 142, 43));
            kopf.Automation.Rolle = AutomationRolle.Registerkarte;
            // The index change rebuilds the header, which refreshes the check states.
            kopf.Click += (_, _) => SelectedIndex = index;
            // Doppeltippen auf einen Reiter klappt die Leiste ein oder auf.
            kopf.AddHandler<TappedEventArgs>(DoubleTappedEvent, (_, _) => IsMinimized = !IsMinimized);
            _kopfVon[i] = kopf;
            koepfe.Children.Add(kopf);
        }
    }

    /// <summary>Der Anwendungsknopf schaltet das Menü auf und zu.</summary>
    private Button NeuerAnwendungsknopf()
    {
        Button knopf = new() { Padding = new Thickness(12, 4, 12, 4) };
        // The toggle goes through the menu's IsOpen callback to MenueGeoeffnet.
        knopf.Click += (_, _) => { if (_menue is not null) _menue.IsOpen = !_menue.IsOpen; };
        if (_menueKlappe is not null) _menueKlappe.PlacementTarget = knopf;
        return knopf;
    }

    /// <summary>Ein Klick auf einen Menüeintrag schließt das Menü.</summary>
    internal static void MeldeMenueeintrag(RibbonApplicationMenuItem e, RibbonApplicationMenu menue)
        => e.Click += (_, _) => menue.IsOpen = false;

    /// <summary>
    /// Handles Ctrl+F1 and the KeyTip mode; events already handled elsewhere are ignored.
    /// </summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled) return;
        ModifierKeys m = e.Modifikatoren;
        // Only Control alone counts; Ctrl+Shift+F1 falls through.
        if (e.Key is Key.F1 && m is ModifierKeys.Control) { IsMinimized = !IsMinimized; e.Handled = true; return; }

        // Die Alt-Taste zeigt die KeyTips der Reiter.
        if (e.Key is Key.LeftAlt or Key.RightAlt && _keyTipStufe < 0) { ZeigeKeyTips(0); e.Handled = true; return; }
        // Outside KeyTip mode only Alt and Ctrl+F1 are handled.
        if (_keyTipStufe < 0) return;

        // Escape steps from buttons back to tabs, and from tabs out of the mode.
        if (e.Key is Key.Escape) { ZeigeKeyTips(_keyTipStufe == 1 ? 0 : -1); e.Handled = true; return; }
        // Digit keys are named like D1, so the D is stripped to match numeric tips.
        string name = e.Key.ToString();
        if (name.StartsWith('D') && name.Length == 2) name = name.Substring(1);
        string vorher = _keyTipEingabe;
        string eingabe = vorher + name;
        _keyTipEingabe = "";
        // If the new key fits no tip, it is dropped and the previous prefix is used alone.
        if (vorher.Length > 0 && !_keyTips.Any(k => k.Tip.StartsWith(eingabe, StringComparison.OrdinalIgnoreCase))) eingabe = vorher;
        // Waits while a longer tip still starts with the input. With tips F and FA, F waits; then
        // X reverts to F, which selects the F tip.
        if (eingabe.Length > vorher.Length && _keyTips.Any(k => k.Tip.Length > eingabe.Length && k.Tip.StartsWith(eingabe, StringComparison.OrdinalIgnoreCase)))
        { _keyTipEingabe = eingabe; e.Handled = true; return; }
        name = eingabe;
        foreach ((string tip, UIElement ziel) in _keyTips)
        {
            // An exact match ignoring case; when nothing matches, the event stays unhandled and
            // the mode stays.
            if (!string.Equals(tip, name, StringComparison.OrdinalIgnoreCase)) continue;
            e.Handled = true;
            if (_keyTipStufe == 0)
            {
                // Finds the tab index by looking up the header button in the map.
                if (ziel is ToggleButton kopf && _kopfVon.FirstOrDefault(p => ReferenceEquals(p.Value, kopf)) is { Value: not null })
                    SelectedIndex = _kopfVon.First(p => ReferenceEquals(p.Value, kopf)).Key;
                // Level 1 is built for the tab just selected.
                ZeigeKeyTips(1);
            }
            else
            {
                // The mode ends before the click, so click handlers see KeyTipsAktiv as false.
                ZeigeKeyTips(-1);
                if (ziel is ButtonBase schalter) schalter.KlickeDurchAutomation();
            }
            break;
        }
    }

    /// <summary>
    /// Sets the level, clears the prefix and the list, and fills the list for level 0 or 1; −1
    /// leaves it empty.
    /// </summary>
    private void ZeigeKeyTips(int stufe)
    {
        _keyTipStufe = stufe;
        _keyTipEingabe = "";
        _keyTips.Clear();
        if (stufe == 0)
        {
            HashSet<string> frei = new(System.StringComparer.OrdinalIgnoreCase);
            foreach ((int index, ToggleButton knopf) in _kopfVon)
            {
                RibbonTab tab = Tabs[index];
                // Uses the tab's own KeyTip, else the upper-cased first letter of its header, else
                // its 1-based position.
                string tip = tab.KeyTip is { Length: > 0 } k ? k : tab.Header is { Length: > 0 } h ? h.Substring(0, 1).ToUpperInvariant() : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A case-insensitive duplicate falls back to the position; tabs Start and Seite at
                // 0 and 1 give S and 2.
                if (!frei.Add(tip)) tip = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                _keyTips.Add((tip, knopf));
            }
        }
        else if (stufe == 1)
        {
            RibbonTab? tab = SelectedTab;
            if (tab is not null)
            {
                // The counter advances only for buttons without their own KeyTip: K, none, none
                // gives K, 1, 2.
                int zaehler = 1;
                foreach (RibbonGroup g in tab.Groups)
                    foreach (UIElement e in g.Items)
                        if (e is ButtonBase b)
                        {
                            string tip = e is RibbonButton rb && rb.KeyTip is { Length: > 0 } k1 ? k1 : e is RibbonToggleButton rt && rt.KeyTip is { Length: > 0 } k2 ? k2 : (zaehler++).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            _keyTips.Add((tip, b));
                        }
            }
        }
        // Redraws the overlay; before the template there is none.
        _keyTipEbene?.InvalidateVisual();
    }
}

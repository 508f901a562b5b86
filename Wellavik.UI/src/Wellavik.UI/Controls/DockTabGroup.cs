/*
 * A tabbed docking group that mirrors its Items collection as a list of DockTabHeader objects and
 * shows the selected content inside one content border. Tool groups also get a title bar with
 * close and pin buttons. Changes to Items arrive through Geaendert, which fixes the selection and
 * then calls Synchronisiere to rebuild the headers; every selection change ends in Gewaehlt, which
 * updates the header flags, the hosted child, the title texts and the automation names, and raises
 * WahlGeaendert. The template part fields stay null until OnApplyTemplate runs, and every sync
 * step skips null parts. Key and pointer input is routed per class to Taste and Gedrueckt, while
 * pinning and dragging are handed to DockManager.Von(this).
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Ein Registerblatt mit eigener Reiterleiste und eigenem Inhaltsbereich.</summary>
[ContentProperty("Items")]
[AblageVorgabe("IsDocumentGroup=\"True\"")]
public class DockTabGroup : Control
{
    /// <summary>
    /// Changing the group kind re-runs Synchronisiere, because the visibility of the strip and of
    /// the whole group depends on it.
    /// </summary>
    public static readonly WellavikProperty<bool> IsDocumentGroupProperty =
        WellavikProperty.Register<DockTabGroup, bool>("IsDocumentGroup",
            new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, _) => ((DockTabGroup)o).Synchronisiere(),
            });

    /// <summary>
    /// Only raises WahlGeaendert here. The title bar colours follow IsActive through the template
    /// bindings.
    /// </summary>
    public static readonly WellavikProperty<bool> IsActiveProperty =
        WellavikProperty.Register<DockTabGroup, bool>("IsActive",
            new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, _) =>
                    ((DockTabGroup)o).WahlGeaendert?.Invoke(o, EventArgs.Empty),
            });

    public static readonly WellavikProperty<bool> IsFloatingProperty =
        WellavikProperty.Register<DockTabGroup, bool>("IsFloating");

    public static readonly WellavikProperty<bool> IsInNativeWindowProperty =
        WellavikProperty.Register<DockTabGroup, bool>("IsInNativeWindow");

    /// <summary>
    /// Each new selection goes through Gewaehlt, so the header flags and the hosted child always
    /// follow the property.
    /// </summary>
    public static readonly WellavikProperty<DockContent?> SelectedContentProperty =
        WellavikProperty.Register<DockTabGroup, DockContent?>("SelectedContent",
            new PropertyMetadata<DockContent?>(null)
            {
                Geaendert = (o, _, _) => ((DockTabGroup)o).Gewaehlt(),
            });

    private static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 0, 0, 0));

    private TextBlock? _titel;
    private Button? _titelZu;
    private Button? _ueberlauf;
    private Button? _pin;
    private FrameworkElement? _reiterleiste;
    private FrameworkElement? _titelleiste;
    private DockTabStrip? _leiste;
    private Border? _inhalt;

    static DockTabGroup()
    {
        // The class handlers route input to instance methods for every DockTabGroup without
        // per-instance subscription.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DockTabGroup), KeyDownEvent,
            (s, e) => ((DockTabGroup)s).Taste(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockTabGroup), PointerPressedEvent,
            (s, e) => ((DockTabGroup)s).Gedrueckt(e), false);
    }

    public DockTabGroup()
    {
        // Items must exist before Synchronisiere runs, since it enumerates them. At that point
        // there is no template and no item, so a tool group starts out Collapsed.
        Items = new DockContentCollection(this);
        Automation.Rolle = AutomationRolle.Registerliste;
        Synchronisiere();
    }

    public DockContentCollection Items { get; }

    public bool IsDocumentGroup
    {
        get { return GetValue(IsDocumentGroupProperty); }
        set { SetValue(IsDocumentGroupProperty, value); }
    }

    public bool IsActive
    {
        get { return GetValue(IsActiveProperty); }
        internal set { SetValue(IsActiveProperty, value); }
    }

    public bool IsFloating
    {
        get { return GetValue(IsFloatingProperty); }
        internal set { SetValue(IsFloatingProperty, value); }
    }

    /// <summary>Zeigt an, ob die Gruppe in ihrem eigenen nativen Fenster steht.</summary>
    public bool IsInNativeWindow
    {
        get { return GetValue(IsInNativeWindowProperty); }
        internal set { SetValue(IsInNativeWindowProperty, value); }
    }

    /// <summary>Das Schwebefenster der Gruppe.</summary>
    internal DockFloatingWindow? Schwebefenster { get; set; }

    internal event EventHandler? WahlGeaendert;

    /// <summary>Der gewählte Inhalt.</summary>
    public DockContent? SelectedContent
    {
        get { return GetValue(SelectedContentProperty); }
        set { SetValue(SelectedContentProperty, value); }
    }

    /// <summary>Die Reiter der Gruppe.</summary>
    public IReadOnlyList<DockTabHeader> Reiter => _reiter;

    /// <summary>Die Reiterleiste.</summary>
    public FrameworkElement Reiterleiste => _reiterleiste ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

    internal FrameworkElement? Leiste => _leiste;

    /// <summary>Der Knopf zum automatischen Ausblenden.</summary>
    public Button PinButton => _pin ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

    /// <summary>Der Knopf für das Überlaufmenü.</summary>
    public Button UeberlaufKnopf => _ueberlauf ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

    /// <summary>Die angezeigte Titelzeile des Schwebefensters.</summary>
    public string TitelText => _titel?.Text ?? "";

    protected override ControlTemplate StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer() => new DockTabGroupAutomationPeer(this);

    /// <summary>
    /// Built once and shared by every instance. The factory only creates parts and bindings that
    /// read the control passed in.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DockTabGroup>((_, k) =>
    {
        var titel = k.Teil("PART_Titel", new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });

        var zu = k.Teil("PART_TitelSchliessen", new DockSymbolKnopf(Symbole.Schliessen, "Schliessen") { Padding = new Thickness(6, 4, 6, 4) });
        DockPanel.SetDock(zu, Dock.Right);

        var pin = k.Teil("PART_TitelAnheften", new DockSymbolKnopf(Symbole.Anheften, "Automatisch ausblenden") { Padding = new Thickness(6, 4, 6, 4) });
        // The pin button appears only on tool groups that are not inside their own native window.
        k.Binde(pin, VisibilityProperty, c => (c is DockTabGroup g && !g.IsDocumentGroup && !g.IsInNativeWindow) ? Visibility.Visible : Visibility.Collapsed, null, IsDocumentGroupProperty, IsInNativeWindowProperty);
        DockPanel.SetDock(pin, Dock.Right);

        var titelzeile = k.Teil("PART_Titelleiste", new Border
        {
            MinHeight = 28,
            Child = new DockPanel { Children = { zu, pin, titel } },
        });
        k.Binde(titelzeile, Border.BackgroundProperty, c => DockFarben.Titel(c, ((DockTabGroup)c).IsActive), null, IsActiveProperty);
        k.Binde(titelzeile, TextElement.ForegroundProperty, c => DockFarben.TitelText(c, ((DockTabGroup)c).IsActive), null, IsActiveProperty);
        // The title bar is hidden for document groups. It is also hidden when the group floats
        // outside a native window: IsFloating true with IsInNativeWindow false gives Collapsed,
        // while floating inside a native window shows it.
        k.Binde(titelzeile, VisibilityProperty, c => (c is DockTabGroup g && !g.IsDocumentGroup && !(g.IsFloating && !g.IsInNativeWindow)) ? Visibility.Visible : Visibility.Collapsed, null, IsDocumentGroupProperty, IsFloatingProperty, IsInNativeWindowProperty);
        DockPanel.SetDock(titelzeile, Dock.Top);

        var ueberlauf = k.Teil("PART_Ueberlauf", new DockSymbolKnopf(Symbole.ChevronUnten, "Alle Reiter")
        {
            Padding = new Thickness(6, 2, 6, 2),
            Visibility = Visibility.Hidden,
        });
        // Hidden rather than Collapsed, so the button keeps its space in the strip until the strip
        // reports overflow.
        DockPanel.SetDock(ueberlauf, Dock.Right);

        var reiter = k.Teil("PART_Reiter", new DockTabStrip());
        var reiterzeile = k.Teil("PART_Reiterleiste", new DockPanel { Children = { ueberlauf, reiter } });
        k.Binde(reiterzeile, Panel.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.AndockLeiste) ?? c.FindResource<Brush>(ThemeFarben.FlaecheUeber));
        // Document groups put their tabs on top and tool groups at the bottom, by switching the
        // dock side of the strip row.
        k.Binde(reiterzeile, DockPanel.DockProperty, c =>
            ((DockTabGroup)c).IsDocumentGroup ? Dock.Top : Dock.Bottom,
            null, IsDocumentGroupProperty);

        var inhalt = k.Teil("PART_Inhalt", new Border());
        // A Background set on the group wins over the theme surface brush.
        k.Binde(inhalt, Border.BackgroundProperty, c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche), null, BackgroundProperty);
        k.Binde(inhalt, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.Rand));
        inhalt.BorderThickness = new Thickness(1);

        return new DockPanel { Children = { titelzeile, reiterzeile, inhalt } };
    });

    protected override void OnApplyTemplate()
    {
        _titel = GetTemplateChild<TextBlock>("PART_Titel", false);

        // The handler is detached from the old button before the part is looked up again, so a
        // re-applied template does not leave handlers on stale buttons or subscribe twice.
        if (_titelZu != null)
            _titelZu.Click -= TitelSchliessen;
        _titelZu = GetTemplateChild<Button>("PART_TitelSchliessen", false);
        if (_titelZu != null)
            _titelZu.Click += TitelSchliessen;

        if (_pin != null)
            _pin.Click -= PinGeklickt;
        _pin = GetTemplateChild<Button>("PART_TitelAnheften", false);
        if (_pin != null)
            _pin.Click += PinGeklickt;

        if (_ueberlauf != null)
            _ueberlauf.Click -= UeberlaufGeklickt;
        _ueberlauf = GetTemplateChild<Button>("PART_Ueberlauf", false);
        if (_ueberlauf != null)
            _ueberlauf.Click += UeberlaufGeklickt;

        _reiterleiste = GetTemplateChild<FrameworkElement>("PART_Reiterleiste", false);
        _titelleiste = GetTemplateChild<FrameworkElement>("PART_Titelleiste", false);

        _leiste = GetTemplateChild<DockTabStrip>("PART_Reiter", false);
        if (_leiste != null)
        {
            // The strip reports overflow through this callback, and it only toggles the overflow
            // button when that part exists.
            _leiste.UeberlaufGeaendert = ueber =>
            {
                if (_ueberlauf != null)
                    _ueberlauf.Visibility = ueber ? Visibility.Visible : Visibility.Hidden;
            };
        }

        _inhalt = GetTemplateChild<Border>("PART_Inhalt", false);

        // Earlier calls ran without parts, so the strip, the content and the titles are filled now
        // that the fields are set.
        Synchronisiere();
        Gewaehlt();
    }

    // ---------------------------------------------------------------- Reiter

    private readonly List<DockTabHeader> _reiter = new();

    /// <summary>
    /// Called with the added content, the removed content and the index of the change. Example:
    /// Items A,B,C with B selected, and B removed at index 1 leaves A,C; the clamp picks index 1,
    /// which is C. If C is removed at index 2 from A,B,C, the clamp gives 1 and B is selected. An
    /// index of -1 counts as 0.
    /// </summary>
    internal void Geaendert(DockContent? neu, DockContent? alt, int index = -1)
    {
        if (SelectedContent != null && !Items.Contains(SelectedContent))
        {
            // Der gewählte Inhalt ist nicht mehr in der Gruppe. Damit das Blatt nicht leer bleibt,
            // rückt der Reiter an derselben Stelle nach, andernfalls der letzte.
            SelectedContent = Items.Count == 0
                ? null
                : Items[Math.Clamp(index < 0 ? 0 : index, 0, Items.Count - 1)];
        }

        // When nothing is selected, newly added content becomes the selection.
        if (neu != null && SelectedContent == null)
            SelectedContent = neu;

        Synchronisiere();

        // The manager is told about the removal only after the headers reflect the new Items.
        if (alt != null)
            Entfernt(alt);
    }

    internal void Entfernt(DockContent alt)
    {
        // Does nothing when no DockManager is found for this group.
        DockManager.Von(this)?.Entfernt(alt, this);
    }

    /// <summary>Aktualisiert Reiter und Titelzeile, wenn sich der Titel eines Inhalts geändert hat.</summary>
    internal void TitelGeaendert(DockContent inhalt)
    {
        // Only the headers of the changed content refresh. The title bar is only redrawn when that
        // content is the selected one.
        foreach (var reiter in _reiter)
        {
            if (ReferenceEquals(reiter.Inhalt, inhalt))
                reiter.Aktualisiere();
        }
        if (ReferenceEquals(inhalt, SelectedContent))
            Gewaehlt();
    }

    private void Synchronisiere()
    {
        // Header objects of content still present are reused by reference, headers of removed
        // content are dropped, and only new content gets a new header.
        var alt = _reiter.ToArray();
        _reiter.Clear();
        foreach (var inhalt in Items)
        {
            var reiter = Array.Find(alt, x => ReferenceEquals(x.Inhalt, inhalt)) ?? new DockTabHeader(this, inhalt);
            reiter.Aktualisiere();
            _reiter.Add(reiter);
        }

        if (_leiste != null)
        {
            // The strip children are fully replaced so their order matches Items, for example
            // after NachVorn moves an item.
            _leiste.Children.Clear();
            foreach (var reiter in _reiter)
                _leiste.Children.Add(reiter);
        }

        // Eine Dokumentengruppe zeigt ihre Reiterleiste immer, sonst erst ab zwei Reitern.
        if (_reiterleiste != null)
            _reiterleiste.Visibility = IsDocumentGroup || Items.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        // An empty tool group collapses itself, while a document group stays visible even with no
        // items.
        var sichtbar = IsDocumentGroup || Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (Visibility != sichtbar)
            Visibility = sichtbar;

        Gewaehlt();
    }

    private void Gewaehlt()
    {
        var gewaehlt = SelectedContent;
        foreach (var reiter in _reiter)
            reiter.IsSelected = ReferenceEquals(reiter.Inhalt, gewaehlt);

        // The child is swapped only when it differs. The new content is attached only if it has no
        // visual parent, otherwise the area stays empty.
        if (_inhalt != null && !ReferenceEquals(_inhalt.Child, gewaehlt))
        {
            _inhalt.Child = null;
            if (gewaehlt != null && gewaehlt.VisualParent is null)
                _inhalt.Child = gewaehlt;
        }

        if (_titel != null)
            _titel.Text = gewaehlt?.Title ?? "";
        // The title close button is shown only when the selected content reports CanClose.
        if (_titelZu != null)
            _titelZu.Visibility = gewaehlt != null && gewaehlt.CanClose ? Visibility.Visible : Visibility.Collapsed;

        var name = gewaehlt?.Title ?? "";
        if (_titelZu != null)
            _titelZu.Automation.Name = DockFarben.Name(Standardtext.InhaltSchliessen, name);
        if (_pin != null)
            _pin.Automation.Name = DockFarben.Name(Standardtext.InhaltAusblenden, name);
        if (_ueberlauf != null)
            _ueberlauf.Automation.Name = Standardtexte.Text(Standardtext.AlleReiter);

        // Raised on every call, including those from Synchronisiere and OnApplyTemplate, so
        // listeners may see it without a real selection change.
        WahlGeaendert?.Invoke(this, EventArgs.Empty);
    }

    private void TitelSchliessen(object? sender, RoutedEventArgs e)
        => SelectedContent?.Close();

    private void PinGeklickt(object? sender, RoutedEventArgs e)
        => DockManager.Von(this)?.AutoHide(this);

    /// <summary>
    /// The menu is rebuilt on each click from the current Items and then assigned as the button's
    /// Flyout.
    /// </summary>
    private void UeberlaufGeklickt(object? sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
        foreach (var inhalt in Items)
        {
            // Content with an empty title gets a placeholder text, so its menu entry is not blank.
            var eintrag = new MenuFlyoutItem { Text = inhalt.Title.Length == 0 ? "(ohne Titel)" : inhalt.Title };
            eintrag.Click += (_, _) => NachVorn(inhalt);
            menu.Items.Add(eintrag);
        }
        ((Button)sender!).Flyout = menu;
    }

    // ---------------------------------------------------------- Wahl und Ziehen

    /// <summary>Rückt den Inhalt an die erste Stelle und wählt ihn.</summary>
    public void NachVorn(DockContent inhalt)
    {
        // Content not in this group is ignored. Example: A,B,C and NachVorn(C) gives C,A,B with C
        // selected.
        var index = Items.IndexOf(inhalt);
        if (index < 0) return;
        Items.Move(index, 0);
        SelectedContent = inhalt;
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Reacts only to left presses that no other handler has marked as handled.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
        // Needs a selected content to drag and an applied template with a title bar.
        if (SelectedContent is not { } inhalt || _titelleiste is null) return;

        // Nur aus der Titelleiste lässt sich die Gruppe greifen.
        if (!Innerhalb(e.Source, _titelleiste) || Innerhalb(e.Source, _titelZu) || Innerhalb(e.Source, _pin)) return;

        // Marked handled before the manager selects the tab and starts dragging the selected
        // content.
        e.Handled = true;
        var verwaltung = DockManager.Von(this);
        verwaltung?.ReiterGewaehlt(inhalt);
        verwaltung?.BeginneZiehen(inhalt, e);
    }

    /// <summary>
    /// Walks up the visual parents from the event source. A null element never matches, so missing
    /// buttons do not block dragging.
    /// </summary>
    private static bool Innerhalb(object? quelle, Visual? element)
    {
        if (element == null) return false;
        for (var aktuell = quelle as Visual; aktuell != null; aktuell = aktuell.VisualParent)
            if (ReferenceEquals(aktuell, element)) return true;
        return false;
    }

    private void Taste(KeyEventArgs e)
    {
        // The key is passed through Schreibrichtung.Waagrecht before the Handled check, and all
        // checks below use this result.
        var taste = Schreibrichtung.Waagrecht(this, e.Key);
        if (e.Handled) return;

        // Arrow, Home and End keys count only when pressed without modifiers on a header that
        // belongs to this group.
        if (e.Source is DockTabHeader reiter && ReferenceEquals(reiter.Gruppe, this)
            && e.Modifikatoren == ModifierKeys.None && Items.Count > 0
            && taste is Key.Left or Key.Right or Key.Home or Key.End)
        {
            e.Handled = true;
            var index = Items.IndexOf(reiter.Inhalt);
            var anzahl = Items.Count;
            // Left and Right wrap around. With 3 items, Left at index 0 gives (0-1+3)%3 = 2, and
            // Right at index 2 gives 0. The result indexes _reiter, which relies on Synchronisiere
            // keeping it in the same order as Items.
            var ziel = taste switch
            {
                Key.Left => (index - 1 + anzahl) % anzahl,
                Key.Right => (index + 1) % anzahl,
                Key.Home => 0,
                _ => anzahl - 1, // Key.End
            };
            // The target header is selected first and then receives focus.
            _reiter[ziel].Waehle();
            _reiter[ziel].Focus();
            return;
        }

        // Ctrl+F4 closes the selected content, but only in document groups.
        if (taste == Key.F4 && e.Modifikatoren == ModifierKeys.Control && IsDocumentGroup
            && SelectedContent is { } aktuell)
        {
            e.Handled = true;
            aktuell.Close();
            return;
        }

        // The mask ignores Shift, so Ctrl+Tab and Ctrl+Shift+Tab both match. Example: 3 items with
        // index 0 selected and Shift held give (0-1+3)%3 = 2. With no selection, the cycle counts
        // from index 0.
        if (taste == Key.Tab && (e.Modifikatoren & ~ModifierKeys.Shift) == ModifierKeys.Control && Items.Count > 1)
        {
            e.Handled = true;
            var index = SelectedContent is { } d ? Items.IndexOf(d) : 0;
            var schritt = (e.Modifikatoren & ModifierKeys.Shift) != 0 ? -1 : 1;
            SelectedContent = Items[(index + schritt + Items.Count) % Items.Count];
        }
    }
}

using System.ComponentModel;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Wellavik.UI.Automation;

namespace Wellavik.UI.Controls;

/// <summary>Navigation über einen <b>Stapel</b>: die vorherige Seite <i>lebt weiter</i>, beim Zurückgehen kehrt
/// genau sie wieder. Toolbar-Einträge erscheinen als Knöpfe in der oberen Leiste, <see cref="ToolbarItemOrder.Secondary"/>
/// im Menü hinter „…“.</summary>
[DefaultEvent(nameof(Pushed))]
public class NavigationPage : Control
{
    /// <summary>Ob die obere Leiste bei dieser Seite sichtbar ist.</summary>
    public static readonly WellavikProperty<bool> HasNavigationBarProperty = WellavikProperty.RegisterAttached<NavigationPage, bool>(
        "HasNavigationBar", new PropertyMetadata<bool>(true)
        { Geaendert = (o, _, _) => (o as ContentPage)?.Navigation?.Aktualisiere() });

    /// <summary>Ob die Zurück-Taste sichtbar ist.</summary>
    public static readonly WellavikProperty<bool> HasBackButtonProperty = WellavikProperty.RegisterAttached<NavigationPage, bool>(
        "HasBackButton", new PropertyMetadata<bool>(true)
        { Geaendert = (o, _, _) => (o as ContentPage)?.Navigation?.Aktualisiere() });

    public static readonly WellavikProperty<Brush?> BarBackgroundProperty = WellavikProperty.Register<NavigationPage, Brush?>(
        nameof(BarBackground), new PropertyMetadata<Brush?>(null) { Geaendert = (o, _, _) => ((NavigationPage)o!).Aktualisiere() });

    /// <summary>Höchstzahl der Seiten im Stapel.</summary>
    public const int MaxSeiten = 1000;

    private readonly Border _leiste;
    private readonly Button _zurueck;

    /// <summary>Die Menü-Taste der oberen Leiste – links neben der Zurück-Taste, nur sichtbar, wenn <see cref="Klappknopf"/>
    /// gesetzt ist.</summary>
    private readonly Button _menue;

    private readonly TextBlock _titel;
    private readonly StackPanel _befehle;
    private readonly Button _mehr;
    private readonly Border _flaeche;
    private readonly List<ContentPage> _stapel = new();

    public NavigationPage()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        Focusable = false;
        using (Lizenzwaechter.Innen())
        {
            _zurueck = new Button
            {
                Content = new PathIcon { Data = Symbole.PfeilLinks, Width = 16, Height = 16 },
                Padding = new Thickness(10, 6, 10, 6)
            };
            _zurueck.Automation.Name = Standardtexte.Text(Standardtext.Zurueck);
            _zurueck.Click += (_, _) => ZurueckGehen();

            // Menü-Taste der Leiste – sichtbar nur, wenn Klappknopf gesetzt ist.
            _menue = new Button
            {
                Content = new PathIcon { Data = Symbole.Menue, Width = 16, Height = 16 },
                Padding = new Thickness(10, 6, 10, 6),
                Visibility = Visibility.Collapsed
            };
            _menue.Automation.Name = Standardtexte.Text(Standardtext.Navigation);
            _menue.Click += (_, _) => Klappknopf?.Invoke();
            DockPanel.SetDock(_menue, Dock.Left);

            _titel = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _titel.SetValue(TextElement.FontWeightProperty, 600);
            TextElement.SetFontSize(_titel, 18);
            _befehle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            _mehr = new Button { Content = "…", Visibility = Visibility.Collapsed };
            _mehr.Automation.Name = Standardtexte.Text(Standardtext.WeitereOptionen);
            DockPanel.SetDock(_zurueck, Dock.Left);
            DockPanel.SetDock(_mehr, Dock.Right);
            DockPanel.SetDock(_befehle, Dock.Right);
            _leiste = new Border
            {
                MinHeight = 48, Padding = new Thickness(4),
                Child = new DockPanel { Children = { _menue, _zurueck, _mehr, _befehle, _titel } }
            };
            _flaeche = new Border();
            var aufbau = new DockPanel { Children = { _leiste, _flaeche } };
            DockPanel.SetDock(_leiste, Dock.Top);
            AddVisualChild(aufbau);
            Aufbau = aufbau;
            // Runs once for the empty stack, so the bar shows without a back button or commands.
            Aktualisiere();
        }
    }

    /// <summary>Verdrahtet die Zurück-Geste mit dem Stapel jeder <see cref="NavigationPage"/>.</summary>
    static NavigationPage()
    {
        // Marks the gesture handled only if the top page took it or a page was popped. At the root
        // ZurueckGehen returns false, so the event stays unhandled for handlers further out.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(NavigationPage), UIElement.ZurueckEvent, (s, e) => { if (!e.Handled && ((NavigationPage)s!).ZurueckGehen()) e.Handled = true; }, false);
    }

    /// <summary>Die Stapelwurzel als Seite.</summary>
    public NavigationPage(ContentPage root) : this() => PushAsync(root);

    /// <summary>Der Aufbau aus Leiste und Fläche – das einzige visuelle Kind.</summary>
    private DockPanel Aufbau { get; }

    /// <summary>Der Stapel, von der Wurzel (0) bis zur obersten Seite.</summary>
    public IReadOnlyList<ContentPage> NavigationStack => _stapel;

    /// <summary>Die Wurzelseite, <see langword="null"/> bei leerem Stapel.</summary>
    public ContentPage? RootPage => _stapel.Count > 0 ? _stapel[0] : null;

    /// <summary>Die oberste Seite.</summary>
    public ContentPage? CurrentPage => _stapel.Count > 0 ? _stapel[^1] : null;

    /// <summary>Hintergrund der oberen Leiste. <see langword="null"/> nimmt den Themen-Pinsel der Leisten.</summary>
    public Brush? BarBackground { get => GetValue<Brush?>(BarBackgroundProperty); set => SetValue(BarBackgroundProperty, value); }

    /// <summary>Die obere Leiste.</summary>
    public FrameworkElement NavigationBar => _leiste;

    /// <summary>Die Zurück-Taste der Leiste.</summary>
    public Button BackButton => _zurueck;

    /// <summary>Die Knöpfe der Toolbar-Einträge in der Leiste.</summary>
    public IReadOnlyList<UIElement> ToolbarButtons
    {
        get
        {
            var kinder = _befehle.Children;
            var knoepfe = new UIElement[kinder.Count];
            var i = 0;
            // This is a snapshot. Aktualisiere replaces every button, so a list taken earlier does
            // not follow later changes.
            foreach (UIElement k in kinder) knoepfe[i++] = k;
            return Array.AsReadOnly(knoepfe);
        }
    }

    public event EventHandler<PageNavigationEventArgs>? Pushed;

    public event EventHandler<PageNavigationEventArgs>? Popped;

    public event EventHandler<PageNavigationEventArgs>? PoppedToRoot;

    public static bool GetHasNavigationBar(UIElement page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return page.GetValue(HasNavigationBarProperty);
    }

    public static void SetHasNavigationBar(UIElement page, bool wert)
    {
        ArgumentNullException.ThrowIfNull(page);
        page.SetValue(HasNavigationBarProperty, wert);
    }

    public static bool GetHasBackButton(UIElement page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return page.GetValue(HasBackButtonProperty);
    }

    public static void SetHasBackButton(UIElement page, bool wert)
    {
        ArgumentNullException.ThrowIfNull(page);
        page.SetValue(HasBackButtonProperty, wert);
    }

    /// <summary>Schiebt eine Seite auf den Stapel; die bisherige wird ausgeblendet (ihre <i>Instanz</i> bleibt).</summary>
    public System.Threading.Tasks.Task PushAsync(ContentPage page, bool animated = true)
    {
        // Read before the push, because afterwards CurrentPage is already the new page and the old
        // one would miss its disappearing notice.
        var vorher = CurrentPage;
        ArgumentNullException.ThrowIfNull(page);
        // Must come before Navigation is set, because Pruefe rejects any page whose Navigation is
        // not null.
        Pruefe(page);
        page.Navigation = this;
        _stapel.Add(page);
        // The order is: the old page disappears, the new page is shown, the new page appears, then
        // Pushed is raised.
        vorher?.MeldeVerschwinden();
        Zeige();
        page.MeldeErscheinen();
        Pushed?.Invoke(this, new PageNavigationEventArgs(page));
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>Nimmt die oberste Seite vom Stapel – nie die Wurzel. Die Seite wird <i>nicht</i> entsorgt und darf
    /// per <see cref="PushAsync"/> wieder aufgeschoben werden.</summary>
    public System.Threading.Tasks.Task<ContentPage> PopAsync(bool animated = true)
    {
        // With only the root or an empty stack, nothing is removed and the task result is null.
        if (_stapel.Count < 2) return System.Threading.Tasks.Task.FromResult<ContentPage>(null!);
        var oben = _stapel[^1];
        _stapel.RemoveAt(_stapel.Count - 1);
        // Clearing Navigation is what lets Pruefe accept this page in a later push.
        oben.Navigation = null;
        oben.MeldeVerschwinden();
        Zeige();
        CurrentPage?.MeldeErscheinen();
        Popped?.Invoke(this, new PageNavigationEventArgs(oben));
        return System.Threading.Tasks.Task.FromResult(oben);
    }

    /// <summary>Nimmt alle Seiten bis auf die Wurzel vom Stapel.</summary>
    public System.Threading.Tasks.Task PopToRootAsync(bool animated = true)
    {
        if (_stapel.Count < 2) return System.Threading.Tasks.Task.CompletedTask;
        var oben = _stapel[^1];
        // Only the top page was visible, so only it is told it disappears. The pages in between
        // get their Navigation cleared.
        oben.MeldeVerschwinden();
        for (var i = _stapel.Count - 1; i >= 1; i--) _stapel[i].Navigation = null;
        _stapel.RemoveRange(1, _stapel.Count - 1);
        Zeige();
        _stapel[0].MeldeErscheinen();
        PoppedToRoot?.Invoke(this, new PageNavigationEventArgs(oben));
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>Fügt ohne Anzeige ein.</summary>
    public void InsertPageBefore(ContentPage page, ContentPage before)
    {
        ArgumentNullException.ThrowIfNull(page); ArgumentNullException.ThrowIfNull(before);
        var i = _stapel.IndexOf(before);
        if (i < 0) throw new ArgumentException("Die Seite liegt nicht im Stapel.", nameof(before));
        Pruefe(page);
        page.Navigation = this;
        _stapel.Insert(i, page);
        // CurrentPage does not change here, but the stack count does, so only the bar is
        // refreshed. That can make the back button appear.
        Aktualisiere();
    }

    /// <summary>Entfernt eine Seite unterhalb der obersten.</summary>
    public void RemovePage(ContentPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (ReferenceEquals(page, CurrentPage)) throw new InvalidOperationException("Die oberste Seite geht mit PopAsync.");
        // A page that is not in the stack is ignored without an error.
        if (!_stapel.Remove(page)) return;
        page.Navigation = null;
        Aktualisiere();
    }

    /// <summary>Wurzelwechsel: leert den Stapel und schiebt die neue Wurzel auf.</summary>
    internal void SetzeWurzel(ContentPage page)
    {
        // The stack is emptied before PushAsync, so the old top page is notified here. Clearing
        // Navigation first lets the old root be pushed again as the new root without Pruefe
        // rejecting it.
        CurrentPage?.MeldeVerschwinden();
        foreach (var s in _stapel) s.Navigation = null;
        _stapel.Clear();
        PushAsync(page);
    }

    /// <summary>Aktion der Menü-Taste der Leiste – <see langword="null"/> blendet die Taste aus.</summary>
    internal Action? Klappknopf
    {
        get => _klappknopf;
        set { _klappknopf = value; Aktualisiere(); }
    }
    private Action? _klappknopf;

    /// <summary>Die Menü-Taste der Leiste.</summary>
    public Button FlyoutButton => _menue;

    private void Pruefe(ContentPage page)
    {
        // Checking the stack as well as Navigation also rejects a page pushed twice. With
        // MaxSeiten at 1000, the 1001st page throws.
        if (page.Navigation != null || _stapel.Contains(page))
            throw new InvalidOperationException("Die Seite liegt schon in einer Navigation.");
        if (_stapel.Count >= MaxSeiten) throw new InvalidOperationException($"Höchstens {MaxSeiten} Seiten.");
    }

    /// <summary>Fragt zuerst die oberste Seite; behandelt sie das Zurück nicht selbst, geht die Navigation zurück.</summary>
    private bool ZurueckGehen()
    {
        if (_stapel.Count < 2) return false;
        // If the page handles back itself, the gesture still counts as handled and nothing is
        // popped.
        if (CurrentPage is { } p && p.FrageZurueck()) return true;
        // PopAsync finishes synchronously, so the discarded task carries no pending work.
        _ = PopAsync();
        return true;
    }

    private void Zeige()
    {
        _flaeche.Child = CurrentPage;
        Aktualisiere();
    }

    internal void Aktualisiere()
    {
        var seite = CurrentPage;
        _titel.Text = seite?.Title ?? "";
        // With an empty stack the bar stays visible.
        _leiste.Visibility = seite == null || GetHasNavigationBar(seite) ? Visibility.Visible : Visibility.Collapsed;
        _zurueck.Visibility = _stapel.Count > 1 && seite != null && GetHasBackButton(seite) ? Visibility.Visible : Visibility.Collapsed;
        // Die Menü-Taste nur, wenn eine Aktion da ist <b>und</b> die Zurück-Taste nicht gezeigt wird.
        _menue.Visibility = _klappknopf != null && _zurueck.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        _leiste.Background = BarBackground ?? FindResource<Brush>(Wellavik.UI.Themes.ThemeFarben.LeisteFlaeche, null);
        // Commands are rebuilt on every update. The reset happens before the empty-stack return,
        // so no stale buttons or "…" remain.
        _befehle.Children.Clear();
        _mehr.Visibility = Visibility.Collapsed;
        if (seite == null) return;
        using (Lizenzwaechter.Innen())
        {
            var mehr = new MenuFlyout();
            foreach (var it in seite.ToolbarItems)
            {
                var item = it;
                if (item.Order == ToolbarItemOrder.Secondary)
                {
                    var mi = new MenuFlyoutItem { Header = item.Text, IsEnabled = item.IsEnabled };
                    mi.Click += (_, _) => item.Melde();
                    mehr.Items.Add(mi);
                    continue;
                }
                var b = new Button
                {
                    Content = item.Icon is { } geo ? new PathIcon { Data = geo, Width = 16, Height = 16 } : item.Text,
                    IsEnabled = item.IsEnabled, Padding = new Thickness(10, 6, 10, 6)
                };
                b.Automation.Name = item.Text;
                b.Click += (_, _) => item.Melde();
                _befehle.Children.Add(b);
            }
            // "…" is shown only when at least one Secondary item exists.
            if (mehr.Items.Count > 0) { _mehr.Flyout = mehr; _mehr.Visibility = Visibility.Visible; }
        }
    }

    protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
    { Aufbau.Measure(verfuegbar); return Aufbau.DesiredSize; }

    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        Aufbau.Arrange(new Wellavik.UI.Media.Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }
}

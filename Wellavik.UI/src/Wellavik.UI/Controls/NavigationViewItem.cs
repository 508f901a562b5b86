/*
 * Implements an entry of a navigation view whose look is built per instance from the layout kind
 * (sidebar, top or bottom) and the compact flag that the owning view sets. Sub-entries in
 * MenuItems get their parent link from the collection-changed handler, and NavigationsAnsicht
 * climbs those links to the root entry's owner. Class handlers for a left pointer press and for
 * Enter or Space hand the entry to that view's Ausgeloest. IsSelected and IsExpanded also set or
 * clear their bit in the automation state, and changing the kind or the sub-entries rebuilds the
 * template.
 */
using System.Collections.ObjectModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>Ein Eintrag in <see cref="NavigationView"/> — in einer bestimmten <see cref="Art"/>, die die Navigationsansicht festlegt.</summary>
public class NavigationViewItem : ContentControl
{
    /// <summary>Das Symbol.</summary>
    public static readonly WellavikProperty<object?> IconProperty = WellavikProperty.Register<NavigationViewItem, object?>(nameof(Icon), null);

    /// <summary>Die Plakette.</summary>
    public static readonly WellavikProperty<object?> BadgeProperty = WellavikProperty.Register<NavigationViewItem, object?>(nameof(Badge), null);

    /// <summary>Ob ein Eintrag mit Kindern aufgedrückt ist.</summary>
    public static readonly WellavikProperty<bool> IsExpandedProperty = WellavikProperty.Register<NavigationViewItem, bool>(
        nameof(IsExpanded), new PropertyMetadata<bool>(false) { Geaendert = static (o, _, neu) => ((NavigationViewItem)o).Aufgeklappt(neu) });

    /// <summary>Ob das Antippen diesen Eintrag auswählt.</summary>
    public static readonly WellavikProperty<bool> SelectsOnInvokedProperty = WellavikProperty.Register<NavigationViewItem, bool>(nameof(SelectsOnInvoked), new PropertyMetadata<bool>(true));

    /// <summary>
    /// The key stays private so that only this class can write IsSelected; outside code gets the
    /// read-only IsSelectedProperty.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IsSelectedPropertyKey
        = WellavikProperty.RegisterReadOnly<NavigationViewItem, bool>(nameof(IsSelected), null);

    /// <summary>Ob dieser Eintrag gerade die Navigationsansicht bestimmt. Nur abgelesen.</summary>
    public static readonly WellavikProperty<bool> IsSelectedProperty = IsSelectedPropertyKey.Property;

    /// <summary>Die Unterpunkte. In der Leiste werden sie eingerückt unter dem Eintrag gezeigt.</summary>
    public ObservableCollection<NavigationViewItem> MenuItems { get; } = new();

    /// <summary>Das Symbol.</summary>
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>Die Plakette.</summary>
    public object? Badge { get => GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }

    /// <summary>Ob der Eintrag aufgedrückt ist.</summary>
    public bool IsExpanded { get => GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

    /// <summary>Ob das Antippen den Eintrag auswählt.</summary>
    public bool SelectsOnInvoked { get => GetValue(SelectsOnInvokedProperty); set => SetValue(SelectsOnInvokedProperty, value); }

    /// <summary>Ob dieser Eintrag gerade die Navigationsansicht bestimmt.</summary>
    public bool IsSelected { get => GetValue(IsSelectedProperty); internal set { SetValue(IsSelectedPropertyKey, value); var a = Automation; a.Zustand = (AutomationZustand)(ushort)(value ? a.Zustand | AutomationZustand.Ausgewaehlt : a.Zustand & ~AutomationZustand.Ausgewaehlt); } }

    /// <summary>
    /// Read only at the top of the parent chain, so on a nested entry its value is never consulted.
    /// </summary>
    internal NavigationView? Besitzer { get; set; }

    /// <summary>Die <see cref="Controls.NavigationView"/>, zu der dieser — auch verschachtelte — Eintrag gehört. Nur abgelesen.</summary>
    internal NavigationView? NavigationsAnsicht
    {
        get
        {
            var e = this;
            // Follows _eltern up to the entry that has no parent, but stops after 64 steps. For a
            // grandchild the walk goes grandchild, child, root, and the root's owner is returned.
            for (int i = 0; e._eltern is not null && i < 64; e = e._eltern, i++) { }
            return e.Besitzer;   // nur ein Eintrag an der Wurzel war einmal in die Liste gesteckt worden
        }
    }

    /// <summary>
    /// Defaults to Leiste, the first member, until the view assigns a kind.
    /// </summary>
    private Art _art;

    internal enum Art : byte
    {
        Leiste, Oben, Unten
    }

    /// <summary>Die Lage. Die Ebene bestimmt sie; die Vorlage fragt sie ab.</summary>
    internal Art Darstellung
    {
        get => _art;
        // Assigning the same kind again returns early, so no needless template rebuild happens.
        set { if (_art == value) return; _art = value; BaueVorlageNeu(); }
    }

    private bool _kompakt;

    /// <summary>Ob nur das Symbol sichtbar bleibt.</summary>
    internal bool Kompakt
    {
        get => _kompakt;
        // Before the template is built _text is null; the flag is only stored here and Aufbau
        // applies it when it creates the title presenter.
        set
        {
            _kompakt = value;
            if (_text is not null) _text.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// One template is shared by all instances; it calls Aufbau on each entry, which fills that
    /// entry's own _text and _kinder fields.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<NavigationViewItem>((c, k) => c.Aufbau(k));

    /// <summary>
    /// Exists only for a sidebar entry that has sub-entries; otherwise it stays null.
    /// </summary>
    private Wellavik.UI.Layout.StackPanel? _kinder;

    private ContentPresenter? _text;

    /// <summary>
    /// Maintained by the owner's MenuItems handler, never set directly.
    /// </summary>
    private NavigationViewItem? _eltern;

    static NavigationViewItem()
    {
        // Entries left-align their content by default instead of using the inherited default.
        Control.HorizontalContentAlignmentProperty.OverrideMetadata(typeof(NavigationViewItem), Wellavik.UI.HorizontalAlignment.Left);

        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(NavigationViewItem), PointerPressedEvent, static (s, e) =>
        {
            // Marking the press handled stops it from reaching an enclosing parent entry, whose
            // nested child panel also contains this entry.
            if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
            var a = (NavigationViewItem)s;
            e.Handled = true;
            a.Focus();
            a.NavigationsAnsicht?.Ausgeloest(a);
        });
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(NavigationViewItem), KeyDownEvent, static (s, e) =>
        {
            var a = (NavigationViewItem)s;
            // The source check keeps a key that bubbles up from a nested sub-entry from also
            // triggering the parent entry.
            if (e.Handled || e.Modifikatoren != ModifierKeys.None || e.Source != a) return;
            if (e.Key is Key.Enter or Key.Space) { e.Handled = true; a.NavigationsAnsicht?.Ausgeloest(a); }
        });
    }

    public NavigationViewItem()
    {
        Automation.Rolle = AutomationRolle.Listeneintrag;
        Automation.Aktionen = AutomationAktionen.Auswaehlen;
        // The template rebuild is needed because Aufbau decides, from MenuItems.Count, whether the
        // child panel and the arrow exist.
        MenuItems.CollectionChanged += (_, e) =>
        {
            if (e.OldItems is not null) foreach (NavigationViewItem k in e.OldItems) k._eltern = null;
            if (e.NewItems is not null) foreach (NavigationViewItem k in e.NewItems) k._eltern = this;
            BaueVorlageNeu();
        };
    }

    private UIElement Aufbau(VorlagenKontext k)
    {
        var icon = new ContentPresenter { HorizontalAlignment = Wellavik.UI.HorizontalAlignment.Center, VerticalAlignment = Wellavik.UI.VerticalAlignment.Center };
        k.Binde<object?>(icon, ContentPresenter.ContentProperty, IconProperty, null);

        _text = ContentControl.Darsteller(k);
        _text.VerticalAlignment = Wellavik.UI.VerticalAlignment.Center;
        _text.Visibility = _kompakt ? Visibility.Collapsed : Visibility.Visible;

        var plakette = new ContentPresenter { VerticalAlignment = Wellavik.UI.VerticalAlignment.Center };
        k.Binde<object?>(plakette, ContentPresenter.ContentProperty, BadgeProperty, null);

        // Only the bottom kind centres the title under the icon.
        if (_art == Art.Unten) _text.HorizontalAlignment = Wellavik.UI.HorizontalAlignment.Center;

        // Top places icon, title and badge in a row; bottom stacks icon, badge and title
        // vertically; every other kind uses the sidebar row.
        UIElement inhalt = _art switch
        {
            Art.Oben => new Wellavik.UI.Layout.StackPanel { Orientation = Wellavik.UI.Layout.Orientation.Horizontal, Children = { icon, _text, plakette }, Margin = new Thickness(8, 0, 8, 0) },
            Art.Unten => new Wellavik.UI.Layout.StackPanel { Children = { icon, plakette, _text }, Margin = new Thickness(8, 4, 8, 4) },
            _ => Leiste(k, icon, plakette),
        };

        var rand = new Border { Child = inhalt };
        // The background is recomputed whenever IsSelectedProperty changes; if the entry has no
        // view yet, a selected entry gets a null brush.
        k.Binde(rand, Border.BackgroundProperty, (Control o) => ((NavigationViewItem)o).IsSelected ? ((NavigationViewItem)o).NavigationsAnsicht?.AuswahlPinsel : ListBoxItem.Durchsichtig, null, IsSelectedProperty);

        // Top and bottom entries never show sub-entries, so they return only the bordered row.
        if (_art != Art.Leiste || MenuItems.Count == 0) return rand;

        // Indented by 16 under the row and shown or hidden according to the current IsExpanded
        // value.
        _kinder = new Wellavik.UI.Layout.StackPanel { Margin = new Thickness(16, 0, 0, 0), Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed };
        foreach (var k2 in MenuItems) { (k2.VisualParent as Wellavik.UI.Layout.Panel)?.Children.Remove(k2); _kinder.Children.Add(k2); }   // erst vom bisherigen Elternteil lösen
        return new Wellavik.UI.Layout.StackPanel { Children = { rand, _kinder } };
    }

    private void Aufgeklappt(bool offen)
    {
        // _kinder is null when there are no sub-entries or the template is not built yet; Aufbau
        // then applies IsExpanded itself.
        if (_kinder is not null) _kinder.Visibility = offen ? Visibility.Visible : Visibility.Collapsed;
        // Only the Aufgedrueckt bit is set or cleared; all other automation state bits are kept.
        var a = Automation; a.Zustand = (AutomationZustand)(ushort)(offen ? a.Zustand | AutomationZustand.Aufgedrueckt : a.Zustand & ~AutomationZustand.Aufgedrueckt);
    }

    /// <summary>Die Zeile in der Leiste — Symbol links, Plakette rechts, der Titel füllt den Rest.</summary>
    private UIElement Leiste(VorlagenKontext k, ContentPresenter icon, ContentPresenter plakette)
    {
        // A fixed 48-wide column keeps icons aligned across rows, including in compact mode when
        // the title is hidden.
        icon.Width = 48;

        var g = new Wellavik.UI.Layout.DockPanel { MinHeight = 40 };
        Wellavik.UI.Layout.DockPanel.SetDock(icon, Wellavik.UI.Layout.Dock.Left);       // links, der Titel füllt den Rest
        Wellavik.UI.Layout.DockPanel.SetDock(plakette, Wellavik.UI.Layout.Dock.Right);

        // The title must be added after every docked child, so these go first.
        g.Children.Add(icon);
        g.Children.Add(plakette);

        // Trägt der Eintrag Unterpunkte, zeigt ein Pfeilchen rechts an, ob er aufgeklappt ist.
        if (MenuItems.Count > 0)
        {
            var pfeilchen = new Wellavik.UI.Controls.TextBlock { VerticalAlignment = Wellavik.UI.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // The arrow is re-evaluated whenever IsExpandedProperty changes.
            k.Binde(pfeilchen, Wellavik.UI.Controls.TextBlock.TextProperty, (Control o) => ((NavigationViewItem)o).IsExpanded ? "⌃" : "⌄", null, IsExpandedProperty);
            Wellavik.UI.Layout.DockPanel.SetDock(pfeilchen, Wellavik.UI.Layout.Dock.Right);
            g.Children.Add(pfeilchen);
        }

        // _text is never null here because Aufbau assigns it before it calls Leiste.
        g.Children.Add(_text!);   // der Titel füllt den Rest
        return g;
    }
}

/*
 * Implements a menu entry that acts as a bar item, a submenu entry or the header of a nested
 * submenu, and picks one of four roles from whether its item parent is a Menu and whether it has
 * children. Pointer, key and text input arrive through class handlers registered once in the
 * static constructor, and they lead into Betaetige or OnClick: entries with children open their
 * popup, the others toggle the check, close the menu tree, raise Click and run Command. Opening a
 * submenu closes its siblings' submenus and closing one closes its descendants' submenus; the
 * default template binds the popup's IsOpen to IsSubmenuOpen. Access keys are parsed from a string
 * header and matched among the parent's entries, and a weakly held command observer keeps
 * IsEnabled in step with CanExecute.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Ein Eintrag im Menü, Untermenü oder in der Menüleiste.</summary>
[DefaultEvent(nameof(Click))]
public class MenuItem : HeaderedItemsControl
{
    /// <summary>Die größte Tiefe, in die Untermenüs geschachtelt werden.</summary>
    public const int MaxTiefe = 32;

    /// <summary>Wird ausgelöst, wenn der Eintrag gewählt wird.</summary>
    public event RoutedEventHandler<RoutedEventArgs> Click
    {
        add => AddHandler<RoutedEventArgs>(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    /// <summary>Meldet den Eintrag beim Hilfenetz an.</summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new MenuItemAutomationPeer(this);

    /// <summary>Der Auslöser des Eintrags.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Click), RoutingStrategy.Bubble, typeof(MenuItem));

    /// <summary>Der Befehl, der beim Anklicken ausgeführt wird.</summary>
    public static readonly WellavikProperty<ICommand?> CommandProperty =
        WellavikProperty.Register<MenuItem, ICommand?>(nameof(Command), new PropertyMetadata<ICommand?>(null)
        {
            Geaendert = static (o, _, neu) => ((MenuItem)o).CommandGewechselt(neu),
        });

    /// <summary>Die Angabe beim Ausführen des Befehls.</summary>
    public static readonly WellavikProperty<object?> CommandParameterProperty =
        WellavikProperty.Register<MenuItem, object?>(nameof(CommandParameter), new PropertyMetadata<object?>(null)
        {
            Geaendert = static (o, _, _) => ((MenuItem)o).PruefeCommand(),
        });

    /// <summary>Gibt an, ob der Eintrag ein- und auszuschalten ist.</summary>
    public static readonly WellavikProperty<bool> IsCheckableProperty =
        WellavikProperty.Register<MenuItem, bool>(nameof(IsCheckable));

    /// <summary>Gibt an, ob ein einschaltbarer Eintrag angekreuzt ist.</summary>
    public static readonly WellavikProperty<bool> IsCheckedProperty =
        WellavikProperty.Register<MenuItem, bool>(nameof(IsChecked), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, _) => ((MenuItem)o).AutomationNeu(),
        });

    /// <summary>Der Text des Kurzbefehls.</summary>
    public static readonly WellavikProperty<string> InputGestureTextProperty =
        WellavikProperty.Register<MenuItem, string>(nameof(InputGestureText),
            new PropertyMetadata<string>("")
            {
                Begrenzung = static (_, w) => w ?? "",
            });

    /// <summary>Gibt an, ob das Untermenü sichtbar ist.</summary>
    public static readonly WellavikProperty<bool> IsSubmenuOpenProperty =
        WellavikProperty.Register<MenuItem, bool>(nameof(IsSubmenuOpen), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, neu) => ((MenuItem)o).UntermenueGeaendert(neu),
        });

    /// <summary>
    /// The key stays private, so only this class can write Role, which AktualisiereRolle sets from
    /// the parent type and HasItems.
    /// </summary>
    private static readonly WellavikPropertyKey<MenuItemRole> RolePropertyKey =
        WellavikProperty.RegisterReadOnly<MenuItem, MenuItemRole>(nameof(Role));

    /// <summary>Die Stellung des Eintrags.</summary>
    public static readonly WellavikProperty<MenuItemRole> RoleProperty = RolePropertyKey.Property;

    /// <summary>Der angezeigte Teil des Eintrags.</summary>
    public object? AnzeigeKopf => GetValue<object?>(AnzeigeKopfProperty);

    /// <summary>
    /// Written only by OnHeaderChanged, which stores either the header object unchanged or a string
    /// header with its access-key underscores removed.
    /// </summary>
    private static readonly WellavikPropertyKey<object?> AnzeigeKopfPropertyKey =
        WellavikProperty.RegisterReadOnly<MenuItem, object?>(nameof(AnzeigeKopf));

    /// <summary>Identifiziert <see cref="AnzeigeKopf"/> für die Datenbindung.</summary>
    public static readonly WellavikProperty<object?> AnzeigeKopfProperty = AnzeigeKopfPropertyKey.Property;

    /// <summary>
    /// The default template is a Grid holding the visible row and the submenu popup, built by the
    /// public helpers Zeile and Klappe so that other templates can reuse them.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<MenuItem>(static (_, k) =>
    {
        FluentGlyphe haken = new() { Width = 16, Height = 16, Form = GlyphenForm.Haken };
        FluentGlyphe pfeil = new() { Width = 12, Height = 12, Form = GlyphenForm.PfeilRechts };
        Border flaeche = new();
        // With no Background set, the row falls back to ListBoxItem.Durchsichtig; the last
        // argument lists the property whose changes re-evaluate this binding.
        k.Binde(flaeche, Border.BackgroundProperty,
            static c => c.Background ?? ListBoxItem.Durchsichtig, null, Control.BackgroundProperty);
        k.Binde(flaeche, Border.PaddingProperty, Control.PaddingProperty);
        return new Grid { Children = { Zeile(k, flaeche, haken, pfeil), Klappe(k, new Border()) } };
    });

    /// <summary>
    /// Set in OnApplyTemplate and read when a submenu closes; it is null until a template supplies
    /// a part named PART_Popup.
    /// </summary>
    private Popup? _popup;
    /// <summary>
    /// Holds the subscription to the current Command's CanExecuteChanged, so that CommandGewechselt
    /// can detach it before a new command is attached.
    /// </summary>
    private BefehlsBeobachter? _beobachter;

    /// <summary>
    /// The class handlers are registered once for the type, and each one forwards the event to the
    /// instance that received it.
    /// </summary>
    static MenuItem()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MenuItem),
            PointerPressedEvent, (s, e) => ((MenuItem)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MenuItem),
            PointerReleasedEvent, (s, e) => ((MenuItem)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MenuItem),
            PointerEnteredEvent, (s, _) => ((MenuItem)s).Betreten());
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(MenuItem),
            KeyDownEvent, (s, e) => ((MenuItem)s).TasteRunter(e));
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(MenuItem),
            TextInputEvent, (s, e) => ((MenuItem)s).TextRunter(e));
    }

    /// <summary>Gibt an, ob der Befehl ausgeführt werden kann.</summary>
    private bool _befehlErlaubt = true;

    /// <summary>Legt einen neuen Eintrag an.</summary>
    public MenuItem()
    {
        Automation.Rolle = AutomationRolle.Menueeintrag;
        Automation.Aktionen = AutomationAktionen.Ausloesen;
        // The value is set at style precedence rather than as a local value, which keeps menu
        // entries out of the normal tab order.
        SetValue(IsTabStopProperty, false, Vorrang.Stil);
    }

    // ----------------------------------------------------------- Eigenschaften

    /// <summary>Der Befehl, der beim Anklicken ausgeführt wird.</summary>
    public ICommand? Command
    {
        get => GetValue<ICommand?>(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>Die Angabe beim Ausführen des Befehls.</summary>
    public object? CommandParameter
    {
        get => GetValue<object?>(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>Gibt an, ob der Eintrag ein- und auszuschalten ist.</summary>
    public bool IsCheckable
    {
        get => GetValue<bool>(IsCheckableProperty);
        set => SetValue(IsCheckableProperty, value);
    }

    /// <summary>Gibt an, ob ein einschaltbarer Eintrag angekreuzt ist.</summary>
    public bool IsChecked
    {
        get => GetValue<bool>(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    /// <summary>Der Text des Kurzbefehls.</summary>
    public string InputGestureText
    {
        get => GetValue<string>(InputGestureTextProperty);
        set => SetValue(InputGestureTextProperty, value);
    }

    /// <summary>Gibt an, ob das Untermenü sichtbar ist.</summary>
    public bool IsSubmenuOpen
    {
        get => GetValue<bool>(IsSubmenuOpenProperty);
        set => SetValue(IsSubmenuOpenProperty, value);
    }

    /// <summary>Die Stellung des Eintrags.</summary>
    public MenuItemRole Role => GetValue<MenuItemRole>(RoleProperty);

    /// <summary>Das Zeichen hinter dem <c>_</c> im Kopf; <c>null</c>, wenn keins da ist.</summary>
    public char? Zugriffstaste { get; private set; }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override bool IsEnabledCore => _befehlErlaubt;

    /// <summary>Richtet die Zeile aus Glyphe, Kopf, Kurzbefehl und Untermenüglyphe ein.</summary>
    public static Border Zeile(VorlagenKontext k, Border flaeche,
                               UIElement haken, UIElement pfeil)
    {
        // The template context and the background border are required; the two glyphs are placed
        // as given, and only FrameworkElement glyphs also receive a margin.
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(flaeche);

        // The header presenter is registered as the part PART_Kopf and shows AnzeigeKopf, the
        // header after its underscores have been removed.
        ContentPresenter kopf = k.Teil("PART_Kopf", new ContentPresenter
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        k.Binde(kopf, ContentPresenter.ContentProperty, AnzeigeKopfProperty);
        k.Binde(kopf, ContentPresenter.ContentTemplateProperty, HeaderTemplateProperty);

        TextBlock kurz = new()
        {
            Margin = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        k.Binde(kurz, TextBlock.TextProperty, InputGestureTextProperty);
        // The shortcut text appears only on plain submenu entries that have non-empty text;
        // InputGestureText is coerced from null to an empty string, so Length can be read here
        // without a null check.
        k.Binde(kurz, Visual.VisibilityProperty, static c =>
        {
            var m = (MenuItem)c;
            return m.InputGestureText.Length > 0 && m.Role == MenuItemRole.SubmenuItem
                ? Visibility.Visible : Visibility.Collapsed;
        }, null, InputGestureTextProperty, RoleProperty);

        // A checked entry always shows the check mark. An unchecked entry inside a submenu keeps
        // the mark's space as Hidden, so headers line up in a column; in the bar the mark is
        // Collapsed and takes no space.
        k.Binde(haken, Visual.VisibilityProperty, static c =>
        {
            var i = (MenuItem)c;
            return i.IsChecked ? Visibility.Visible
                : i.Role is MenuItemRole.SubmenuItem or MenuItemRole.SubmenuHeader
                    ? Visibility.Hidden : Visibility.Collapsed;
        }, null, IsCheckedProperty, RoleProperty);
        // The arrow is shown only on entries that open a nested submenu, which means a
        // SubmenuHeader but never a TopLevelHeader.
        k.Binde(pfeil, Visual.VisibilityProperty, static c =>
            ((MenuItem)c).Role == MenuItemRole.SubmenuHeader
                ? Visibility.Visible : Visibility.Collapsed, null, RoleProperty);
        if (haken is FrameworkElement he)
        {
            he.Margin = new Thickness(0, 0, 8, 0);
        }

        if (pfeil is FrameworkElement pe)
        {
            pe.Margin = new Thickness(16, 0, 0, 0);
        }

        // The check mark is docked left, and the arrow and the shortcut text are docked right; the
        // header presenter is added last, after all the docked parts.
        DockPanel.SetDock(haken, Dock.Left);
        DockPanel.SetDock(pfeil, Dock.Right);
        DockPanel.SetDock(kurz, Dock.Right);

        DockPanel zeile = new();
        zeile.Children.Add(haken);
        zeile.Children.Add(pfeil);
        zeile.Children.Add(kurz);
        zeile.Children.Add(kopf);
        flaeche.Child = zeile;
        return flaeche;
    }

    /// <summary>Richtet die Klappe aus Fläche und Elementfeld ein.</summary>
    public static Popup Klappe(VorlagenKontext k, Border flaeche)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(flaeche);

        // The panel that holds the child entries comes from ElementPanel and sits inside the given
        // border, which becomes the popup's content.
        flaeche.Child = ElementPanel(k);

        // The popup is registered as PART_Popup, the name OnApplyTemplate looks up to watch its
        // Closed event, and it is placed relative to the owning entry.
        Popup klappe = k.Teil("PART_Popup", new Popup
        {
            Child = flaeche,
            PlacementTarget = k.Besitzer,
        });
        k.Binde(klappe, Popup.IsOpenProperty, IsSubmenuOpenProperty);
        // Bar headers drop their popup below themselves; every other entry places it to the right,
        // as a cascading submenu.
        k.Binde(klappe, Popup.PlacementProperty, static c =>
            ((MenuItem)c).Role == MenuItemRole.TopLevelHeader
                ? PlacementMode.Bottom : PlacementMode.Right, null, RoleProperty);

        return klappe;
    }

    /// <summary>Gibt an, ob der übergebene Eintrag selbst ein einzelner Container ist.</summary>
    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is MenuItem or Separator;

    /// <summary>Liefert den Container für den Eintrag.</summary>
    protected override UIElement GetContainerForItemOverride() => new MenuItem();

    /// <summary>Bereitet den Container nach seiner Anlage vor.</summary>
    protected override void PrepareContainerForItemOverride(UIElement container, object item)
    {
        base.PrepareContainerForItemOverride(container, item);
        Vorbereiten(container, item, ItemTemplate);
    }

    /// <summary>Folgt Änderungen am Block und aktualisiert die Stellung des Eintrags.</summary>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        // The role depends on HasItems, so adding the first child or removing the last one turns
        // an item role into a header role or back.
        base.OnItemsChanged(e);
        AktualisiereRolle();
    }

    /// <inheritdoc/>
    protected override void OnHeaderChanged(object? neu)
    {
        base.OnHeaderChanged(neu);
        // The old key is cleared first, so a header with no usable underscore, or a header that is
        // not a string, leaves the entry with no access key.
        Zugriffstaste = null;

        // Ein Text trägt den Kurzbefehlbuchstaben nach dem Unterstrich.
        if (neu is not string text)
        {
            SetValue(AnzeigeKopfPropertyKey, neu);
            return;
        }

        // Each underscore is dropped and the character after it is kept. The first such letter or
        // digit becomes the upper-case key: "_Datei" gives key 'D' and shows "Datei", and "_a_b"
        // gives 'A' and shows "ab". A doubled "__" yields a literal underscore and no key, so
        // "A__B" shows "A_B", and a trailing lone underscore is kept.
        StringBuilder sb = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '_' && i + 1 < text.Length)
            {
                i++;
                if (text[i] != '_' && Zugriffstaste is null && char.IsLetterOrDigit(text[i]))
                {
                    Zugriffstaste = char.ToUpperInvariant(text[i]);
                }
            }

            sb.Append(text[i]);
        }

        // The stripped text also becomes the automation name; non-string headers leave the
        // automation name unchanged.
        Automation.Name = sb.ToString();
        SetValue(AnzeigeKopfPropertyKey, Automation.Name);
    }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Detaching from the previous popup before the new part is looked up keeps a re-templated
        // entry from receiving Closed through both popups.
        if (_popup is not null)
        {
            _popup.Closed -= PopupZu;
        }

        _popup = GetTemplateChild<Popup>("PART_Popup");

        if (_popup is not null)
        {
            _popup.Closed += PopupZu;
        }

        // The role is recomputed here because the template's bindings for glyphs, shortcut text
        // and popup placement all read Role.
        AktualisiereRolle();
    }

    /// <summary>Der Augenblick, in dem der Eintrag betätigt wird.</summary>
    protected virtual void OnClick()
    {
        if (!IsEnabled)
        {
            return;
        }

        // The root, the command and its parameter are read before the check is toggled, the menu
        // is closed and Click runs, so a Click handler that changes Command or CommandParameter
        // does not alter which command runs here.
        MenuBase? wurzel = Wurzel();
        ICommand? befehl = Command;
        object? angabe = CommandParameter;

        if (IsCheckable)
        {
            IsChecked = !IsChecked;
        }

        // A context menu is closed through its IsOpen property; any other root closes all its open
        // submenus and returns focus.
        if (wurzel is ContextMenu kontext)
        {
            kontext.IsOpen = false;
        }
        else
        {
            wurzel?.SchliesseAlle(fokusZurueck: true);
        }

        RaiseEvent(new RoutedEventArgs(ClickEvent));

        if (befehl is null)
        {
            return;
        }

        // CanExecute is checked again at run time even though IsEnabled already reflects it. An
        // exception from either call is swallowed when Anwendung.MeldeAusnahme returns true;
        // otherwise the filter fails and the exception propagates.
        try
        {
            if (befehl.CanExecute(angabe))
            {
                befehl.Execute(angabe);
            }
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
            return;
        }
    }

    // ------------------------------------------------------------- Hilfsmittel

    /// <summary>Gibt dem Container den Kopfwert und die Vorlage des Elements.</summary>
    internal static void Vorbereiten(UIElement container, object item, DataTemplate? vorlage)
    {
        // Separators and other non-MenuItem containers are skipped; a MenuItem that is its own
        // item keeps its own Header and HeaderTemplate, and only its role is refreshed.
        if (container is not MenuItem eintrag)
        {
            return;
        }

        if (!ReferenceEquals(container, item))
        {
            eintrag.Header = item;
            eintrag.HeaderTemplate = vorlage;
        }

        eintrag.AktualisiereRolle();
    }

    /// <summary>Zählt die Einträge im besessenen Block auf.</summary>
    internal static KinderFolge Kinder(ItemsControl besitzer) => new(besitzer);

    /// <summary>
    /// The command's event holds this observer strongly, but the observer holds the entry only
    /// weakly, so a long-lived command does not keep a discarded entry alive.
    /// </summary>
    private sealed class BefehlsBeobachter
    {
        private readonly WeakReference<MenuItem> _ziel;
        private readonly ICommand _befehl;

        public BefehlsBeobachter(MenuItem ziel, ICommand befehl)
        {
            _ziel = new WeakReference<MenuItem>(ziel);
            _befehl = befehl;
            befehl.CanExecuteChanged += Geaendert;
        }

        public void Loese() => _befehl.CanExecuteChanged -= Geaendert;

        // Nachdem der Eintrag weg ist, nimmt die Beobachtung sich selbst vom Befehl zurück.
        private void Geaendert(object? sender, EventArgs e)
        {
            if (_ziel.TryGetTarget(out MenuItem? eintrag))
            {
                eintrag.PruefeCommand();
            }
            else
            {
                Loese();
            }
        }
    }

    /// <summary>Gibt das Zeichen zurück, wenn der Text als Kurzbefehlbuchstabe taugt.</summary>
    internal static char? ZeichenAusText(Rune zeichen)
    {
        // Runes up to 0x7F and runes outside the Basic Multilingual Plane yield null, so only
        // non-ASCII letters and digits come through here. ASCII letters and digits are matched
        // through the key path instead, where Zeichen maps Key.A to Key.Z and Key.D0 to Key.D9.
        return zeichen.Value <= 0x7F || zeichen.Value > char.MaxValue
            || !char.IsLetterOrDigit((char)zeichen.Value)
            ? null : (char)zeichen.Value;
    }

    /// <summary>
    /// Betätigt im Block den einzigen Eintrag mit dieser Zugriffstaste.
    /// Gibt es mehrere Treffer, wandert der Fokus zum nächsten Treffer
    /// hinter dem fokussierten Eintrag.
    /// </summary>
    internal static bool ZugriffstasteDruecken(ItemsControl eltern, char zeichen)
    {
        // Only enabled, visible entries whose key matches are counted; erster records the first
        // match, and naechster records the first match that follows the focused one.
        UIElement? fokus = EingabeVerwaltung.Von(eltern)?.Fokus;
        MenuItem? erster = null;
        MenuItem? naechster = null;
        int treffer = 0;
        bool nachher = false;

        foreach (MenuItem i in Kinder(eltern))
        {
            if (!i.IsEnabled || i.Visibility != Visibility.Visible || !i.HatZugriffstaste(zeichen))
            {
                continue;
            }

            treffer++;
            erster ??= i;

            // This check runs before the focus test, so the focused entry never counts as its own
            // successor. With matches A, B and C and focus on B, the result is C; with focus on C,
            // naechster stays null and the search wraps to A.
            if (nachher)
            {
                naechster = i;
                nachher = false;
            }

            if (ReferenceEquals(i, fokus))
            {
                nachher = true;
            }
        }

        if (erster is null)
        {
            return false;
        }

        // A single match is focused and then activated. With several matches the search only moves
        // focus to one of them, so repeated presses cycle through the matches.
        MenuItem ziel = treffer == 1 ? erster : naechster ?? erster;
        ziel.Focus();

        if (treffer == 1)
        {
            // Genau ein Eintrag: Er wird sofort betätigt.
            ziel.Betaetige(tastatur: true);
        }

        return true;
    }

    /// <summary>Gibt die Zugriffstaste zur Buchstabentaste der Tastatur.</summary>
    internal static char? Zeichen(Key taste) => taste switch
    {
        >= Key.A and <= Key.Z => (char)('A' + (taste - Key.A)),
        >= Key.D0 and <= Key.D9 => (char)('0' + (taste - Key.D0)),
        _ => null,
    };

    /// <summary>
    /// Zugriffstaste is stored in upper case, so the given character is converted to upper case
    /// before it is compared, which makes the match case-insensitive.
    /// </summary>
    internal bool HatZugriffstaste(char zeichen) =>
        Zugriffstaste is { } t && t == char.ToUpperInvariant(zeichen);

    /// <summary>Betätigt den Eintrag, gleich ob mit der Maus oder auf der Tastatur.</summary>
    internal void Betaetige(bool tastatur)
    {
        if (!IsEnabled)
        {
            return;
        }

        if (HasItems)
        {
            // The template is applied first so that the popup part exists before the submenu
            // opens. IsSubmenuOpen is then read again because the depth check in
            // UntermenueGeaendert can set it back to false.
            ApplyTemplate();
            IsSubmenuOpen = true;
            if (tastatur && IsSubmenuOpen)
            {
                FokussiereErsten();
            }
        }
        else
        {
            OnClick();
        }
    }

    /// <summary>Bestimmt die eigene Stellung aus Lage im Block und Zahl der Kinder.</summary>
    private void AktualisiereRolle()
    {
        // Only an entry directly inside a Menu counts as top level; entries in a context menu or
        // in another MenuItem take the submenu roles.
        bool topLevel = ItemsControl.ItemsControlFromItemContainer(this) is Menu;
        MenuItemRole rolle = (topLevel, HasItems) switch
        {
            (true, true) => MenuItemRole.TopLevelHeader,
            (true, false) => MenuItemRole.TopLevelItem,
            (false, true) => MenuItemRole.SubmenuHeader,
            (false, false) => MenuItemRole.SubmenuItem,
        };
        SetValue(RolePropertyKey, rolle);
        AutomationNeu();
    }

    private void AutomationNeu()
    {
        // Both flags are cleared and then set again from the current values. Angekreuzt also
        // requires IsCheckable, so IsChecked on a non-checkable entry is not reported.
        AutomationZustand z = (Automation.Zustand & ~(AutomationZustand.Angekreuzt | AutomationZustand.Aufgeklappt));
        if (IsCheckable && IsChecked)
        {
            z |= AutomationZustand.Angekreuzt;
        }

        if (IsSubmenuOpen)
        {
            z |= AutomationZustand.Aufgeklappt;
        }

        Automation.Zustand = z;
        // Entries with children report expand and collapse, checkable leaf entries report toggle,
        // and the other entries report invoke.
        Automation.Aktionen = HasItems ? AutomationAktionen.AufZuklappen
            : (IsCheckable ? AutomationAktionen.Umschalten : AutomationAktionen.Ausloesen);
    }

    /// <summary>Folgt der Kette der Besitzer bis zum Behälter.</summary>
    private MenuBase? Wurzel()
    {
        var e = ItemsControl.ItemsControlFromItemContainer(this);
        int t = 0;
        // The walk climbs while the parent is another MenuItem and stops after MaxBaumTiefe steps;
        // whatever it reaches is returned only if it is a MenuBase.
        while (e is MenuItem m && t < MaxBaumTiefe)
        {
            e = ItemsControl.ItemsControlFromItemContainer(m);
            t++;
        }

        return e as MenuBase;
    }
    private ItemsControl? Eltern => ItemsControl.ItemsControlFromItemContainer(this);

    /// <summary>Zählt die Ahnen dazu, diese Zahl gibt die Tiefe frei.</summary>
    private int Tiefe()
    {
        // The count starts at 1 for this entry and adds one for each MenuItem ancestor, so an
        // entry directly in a Menu has depth 1.
        int t = 1;
        var e = Eltern;
        while (e is MenuItem m && t < MaxBaumTiefe)
        {
            t++;
            e = ItemsControl.ItemsControlFromItemContainer(m);
        }

        return t;
    }

    private void UntermenueGeaendert(bool offen)
    {
        // An entry whose depth exceeds MaxTiefe cannot open; an entry with 32 MenuItem ancestors
        // has depth 33 and is refused. The property is reset before the exception is reported, and
        // the exception is thrown only if Anwendung.MeldeAusnahme does not accept it.
        if (offen && Tiefe() > MaxTiefe)
        {
            SetValue(IsSubmenuOpenProperty, false);
            var ausnahme = new InvalidOperationException(
                $"Untermenüs sind höchstens {MaxTiefe} Ebenen tief.");
            if (!Anwendung.MeldeAusnahme(ausnahme))
            {
                throw ausnahme;
            }

            return;
        }

        AutomationNeu();
        if (offen)
        {
            var eltern = Eltern;
            if (eltern is not null)
            {
                // Closing each sibling's submenu keeps at most one submenu open per level.
                foreach (MenuItem i in Kinder(eltern))
                {
                    if (!ReferenceEquals(i, this))
                    {
                        i.IsSubmenuOpen = false;   // Gleichrangige klappen sich ein
                    }
                }
            }

            Wurzel()?.Angemeldet();
        }
        else
        {
            // Each child's own change handler then closes that child's children, so the whole
            // subtree below this entry collapses.
            foreach (MenuItem k in Kinder(this))
            {
                k.IsSubmenuOpen = false;   // Wer offen blieb, klappt sich ein
            }

            // Eine noch offene Klappe wird geschlossen.
            if (_popup is { IsOpen: true })
            {
                // The popup is closed directly, at template precedence, in case it is still open
                // after IsSubmenuOpen changed.
                _popup.SetValue(Popup.IsOpenProperty, false, Vorrang.Vorlage);
            }

            Wurzel()?.PruefeAnmeldung();
        }
    }

    private void PopupZu(object? sender, EventArgs e)
    {
        // The popup can close without IsSubmenuOpen changing, so this handler copies that into the
        // property; the check avoids a redundant write when the property is already false.
        if (IsSubmenuOpen)
        {
            IsSubmenuOpen = false;
        }
    }

    private void FokussiereErsten()
    {
        foreach (MenuItem m in Kinder(this))
        {
            // Focus() returns whether focus was taken, so an entry that refuses focus is skipped,
            // and if none of the entries accepts it the focus stays where it was.
            if (m.IsEnabled && m.Visibility == Visibility.Visible && m.Focus())
            {
                return;
            }
        }
    }

    // ------------------------------------------------------------- Ereignisse

    /// <summary>Öffnet oder schließt beim Drücken das Untermenü.</summary>
    private void Gedrueckt(PointerEventArgs e)
    {
        // Kopf finds the nearest MenuItem above the event source. Because pointer events bubble, a
        // press inside a nested entry also reaches its ancestors, and this test lets only the
        // innermost entry react.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || Kopf(e.Source) != this)
        {
            return;
        }

        e.Handled = true;
        if (!HasItems)
        {
            // Das Anklicken kommt beim Loslassen.
            return;
        }

        // A second press on an open header closes it. Closing a bar header this way also closes
        // the whole menu and returns focus.
        IsSubmenuOpen = !IsSubmenuOpen;
        if (!IsSubmenuOpen && Role == MenuItemRole.TopLevelHeader)
        {
            Wurzel()?.SchliesseAlle(fokusZurueck: true);
        }
    }

    /// <summary>
    /// Löst beim Loslassen das Anklicken eines Eintrags ohne Untermenü aus.
    /// </summary>
    private void Losgelassen(PointerEventArgs e)
    {
        // Only leaf entries respond on release, which matches Gedrueckt leaving them unhandled at
        // press time; headers already reacted to the press.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || HasItems || Kopf(e.Source) != this)
        {
            return;
        }

        e.Handled = true;
        if (IsEnabled)
        {
            OnClick();
        }
    }

    /// <summary>
    /// Folgt der Maus: Der Eintrag erhält den Fokus und öffnet sein Untermenü
    /// oder klappt die Untermenüs seiner Geschwister ein.
    /// </summary>
    private void Betreten()
    {
        if (!IsEnabled || Eltern is not { } eltern)
        {
            return;
        }

        if (Role is MenuItemRole.TopLevelHeader or MenuItemRole.TopLevelItem)
        {
            // In der Leiste folgt die Maus nur, wenn schon ein Untermenü offen ist.
            bool irgendwo = false;
            // In the bar, hovering only moves focus and submenus if one of the bar's submenus is
            // already open; otherwise moving over the bar changes nothing.
            foreach (MenuItem i in Kinder(eltern))
            {
                irgendwo |= i.IsSubmenuOpen;
            }

            if (!irgendwo)
            {
                return;
            }

            Focus();
            if (HasItems)
            {
                IsSubmenuOpen = true;
            }
            else
            {
                foreach (MenuItem i in Kinder(eltern))
                {
                    i.IsSubmenuOpen = false;
                }
            }
        }
        else
        {
            // Inside a submenu, hovering always takes focus. A header opens its own submenu, which
            // closes the siblings' submenus; a leaf closes all sibling submenus itself.
            Focus();
            if (HasItems)
            {
                IsSubmenuOpen = true;
            }
            else
            {
                foreach (MenuItem i in Kinder(eltern))
                {
                    i.IsSubmenuOpen = false;
                }
            }
        }
    }

    private static MenuItem? Kopf(object? quelle)
    {
        int t = 0;
        // The walk follows visual parents for at most MaxBaumTiefe steps and returns null if the
        // source is not a Visual or no MenuItem is reached.
        for (Visual? e = quelle as Visual; e is not null && t < MaxBaumTiefe; e = e.VisualParent, t++)
        {
            if (e is MenuItem m)
            {
                return m;
            }
        }
        return null;
    }

    /// <summary>Antwortet auf Enter, Leertaste, Escape, Pfeiltasten und Zugriffstasten.</summary>
    private void TasteRunter(KeyEventArgs e)
    {
        // Gibt das Tastenbild der Richtung waagrecht.
        Key taste = Schreibrichtung.Waagrecht(this, e.Key);

        // Only keys aimed at this entry itself are handled, so an ancestor entry does not act a
        // second time on a key that bubbles up from a nested entry.
        if (e.Handled || e.Source != this)
        {
            return;
        }

        ItemsControl? eltern = Eltern;
        bool oben = Role is MenuItemRole.TopLevelHeader or MenuItemRole.TopLevelItem;

        // Access keys are tried first, and only without modifiers; a key that matches none of the
        // parent's entries falls through to the navigation keys below.
        if (e.Modifikatoren == ModifierKeys.None && Zeichen(taste) is { } z
            && eltern is not null && ZugriffstasteDruecken(eltern, z))
        {
            e.Handled = true;
            return;
        }

        switch (e.Modifikatoren, taste)
        {
            case (ModifierKeys.None, Key.Enter or Key.Space):
                e.Handled = true;
                Betaetige(tastatur: true);
                break;

            case (ModifierKeys.None, Key.Escape):
                e.Handled = true;
                // Escape takes one step at a time: it closes this entry's own submenu, or else
                // closes the parent submenu and focuses the parent, or, on the bar, closes the
                // whole menu.
                if (IsSubmenuOpen)
                {
                    IsSubmenuOpen = false;   // Der Kopf behält den Fokus
                }
                else if (!oben && eltern is MenuItem vater)
                {
                    vater.IsSubmenuOpen = false;
                    vater.Focus();
                }
                else
                {
                    Wurzel()?.SchliesseAlle(fokusZurueck: true);
                }
                break;

            // On the bar, Up and Down open a header's submenu and focus its first entry; they do
            // nothing on a bar item with no children.
            case (ModifierKeys.None, Key.Down or Key.Up) when oben:
                e.Handled = true;
                if (HasItems)
                {
                    Betaetige(tastatur: true);   // Draufgehen öffnet mit
                }

                break;

            case (ModifierKeys.None, Key.Down or Key.Up):
                if (eltern is null)
                {
                    break;
                }

                e.Handled = true;
                // Inside a submenu, Down and Up move to the next or previous enabled, visible
                // sibling and wrap around the ends.
                Nachbar(eltern, taste == Key.Down ? +1 : -1)?.Focus();
                break;

            case (ModifierKeys.None, Key.Right or Key.Left) when oben && eltern is not null:
                e.Handled = true;
                WechsleLeiste(this, taste == Key.Right ? +1 : -1);
                break;

            // Right opens a nested submenu only on a SubmenuHeader. On other submenu entries it
            // moves to the next bar header after the top-level ancestor, and does nothing if there
            // is no such ancestor.
            case (ModifierKeys.None, Key.Right):
                if (Role is not (MenuItemRole.SubmenuHeader))
                {
                    var leiste = ObersterKopf();
                    if (leiste is not null)
                    {
                        e.Handled = true;
                        WechsleLeiste(leiste, +1);
                    }

                    break;
                }

                e.Handled = true;
                Betaetige(tastatur: true);
                break;

            case (ModifierKeys.None, Key.Left):
                // Left in the first submenu level moves to the previous bar header; deeper down it
                // closes the parent submenu and puts focus back on the parent.
                if (eltern is MenuItem oberer && oberer.Role == MenuItemRole.TopLevelHeader)
                {
                    e.Handled = true;
                    WechsleLeiste(oberer, -1);
                }
                else if (eltern is MenuItem zurueck)
                {
                    e.Handled = true;
                    zurueck.IsSubmenuOpen = false;
                    zurueck.Focus();
                }
                break;
        }
    }

    private MenuItem? ObersterKopf()
    {
        var e = Eltern;
        int t = 0;
        while (e is MenuItem m && t < MaxBaumTiefe)
        {
            // The walk returns the nearest ancestor whose role is TopLevelHeader, or null if none
            // is found within MaxBaumTiefe steps.
            if (m.Role == MenuItemRole.TopLevelHeader)
            {
                return m;
            }

            e = ItemsControl.ItemsControlFromItemContainer(m);
            t++;
        }

        return null;
    }

    private static void WechsleLeiste(MenuItem kopf, int richtung)
    {
        ItemsControl? eltern = ItemsControl.ItemsControlFromItemContainer(kopf);
        if (eltern is null)
        {
            return;
        }

        MenuItem? ziel = Nachbar(eltern, richtung, kopf);
        if (ziel is null)
        {
            return;
        }

        // The open state of the old header is read before it closes, so moving along the bar with
        // a submenu open opens the target's submenu too; moving with every submenu closed only
        // moves focus.
        bool offen = kopf.IsSubmenuOpen;
        kopf.IsSubmenuOpen = false;
        ziel.Focus();

        if (offen && ziel.HasItems)
        {
            ziel.Betaetige(tastatur: true);
        }
    }

    private MenuItem? Nachbar(ItemsControl eltern, int richtung)
        => Nachbar(eltern, richtung, this);

    /// <summary>Geht dem Block von einer Stellung aus reihum.</summary>
    private static MenuItem? Nachbar(ItemsControl eltern, int richtung, MenuItem von)
    {
        int n = eltern.Items.Count;
        int index = -1;
        for (int i = 0; i < n; i++)
        {
            // The start position is found by comparing each container with the start entry; an
            // entry that is not a container of this parent yields null.
            if (ReferenceEquals(eltern.ItemContainerGenerator.ContainerFromIndex(i), von))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return null;
        }

        for (int i = 1; i < n; i++)
        {
            // The double modulo keeps the index in range for negative steps: with n = 5, index = 0
            // and richtung = -1, ((0 - 1) % 5 + 5) % 5 is 4, the last entry. At most n - 1
            // candidates are tried, so the start entry itself is never returned.
            int kandidat = ((index + richtung * i) % n + n) % n;
            if (eltern.ItemContainerGenerator.ContainerFromIndex(kandidat) is MenuItem m
                && m.IsEnabled && m.Visibility == Visibility.Visible)
            {
                return m;
            }
        }

        return null;
    }

    /// <summary>Übernimmt einen Buchstaben als Anspringhilfe im Block.</summary>
    private void TextRunter(TextInputEventArgs e)
    {
        // Text input is used for access keys only if it has no modifiers, targets this entry, maps
        // to a character through ZeichenAusText, and the entry has an item parent.
        if (e.Handled || e.Source != this || e.Modifikatoren != ModifierKeys.None
            || ZeichenAusText(e.Zeichen) is not { } zeichen || Eltern is not { } eltern)
        {
            return;
        }

        if (ZugriffstasteDruecken(eltern, zeichen))
        {
            e.Handled = true;
        }
    }

    private void CommandGewechselt(ICommand? neu)
    {
        // The old observer is detached before the new one is created, so a replaced command no
        // longer updates this entry.
        _beobachter?.Loese();
        _beobachter = neu is null ? null : new BefehlsBeobachter(this, neu);
        PruefeCommand();
    }

    private void PruefeCommand()
    {
        ICommand? b = Command;
        // A missing command always allows the entry. The parameter is passed to CanExecute, which
        // is why a change to CommandParameter also leads here.
        bool erlaubt = b is null || b.CanExecute(CommandParameter);
        // IsEnabled is recalculated only when the result changes, so repeated CanExecuteChanged
        // notifications with the same outcome cause no update.
        if (erlaubt == _befehlErlaubt)
        {
            return;
        }

        _befehlErlaubt = erlaubt;
        AktualisiereIsEnabled();
    }
}

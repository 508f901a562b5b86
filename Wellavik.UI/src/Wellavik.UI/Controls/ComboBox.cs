using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Klappt eine Liste von Auswahlen aus und wählt eine davon; ist sie editierbar, lässt
/// sie sich auch hineintippen (<see cref="IsEditable"/>).
/// </summary>
public class ComboBox : Selector
{
    /// <summary>
    /// Pause in Millisekunden, nach der die Handtastensuche neu beginnt.
    /// </summary>
    public const int SuchPause = 1000;

    /// <summary>
    /// Höchstzahl der Einträge, die eine Suche durchgeht.
    /// </summary>
    public const int MaxSuche = 100_000;

    public static readonly WellavikProperty<bool> IsDropDownOpenProperty =
        WellavikProperty.Register<ComboBox, bool>("IsDropDownOpen", new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, neu) => ((ComboBox)o).OffenGeaendert(neu),
        });

    public static readonly WellavikProperty<double> MaxDropDownHeightProperty =
        WellavikProperty.Register<ComboBox, double>("MaxDropDownHeight", new PropertyMetadata<double>(300)
        {
            Validierung = h => h >= 0 && !double.IsNaN(h),
        });

    /// <summary>
    /// The key stays private, so only the box can set SelectionBoxItem.
    /// </summary>
    private static readonly WellavikPropertyKey<object?> SelectionBoxItemPropertyKey =
        WellavikProperty.RegisterReadOnly<ComboBox, object?>("SelectionBoxItem", null);

    public static readonly WellavikProperty<object?> SelectionBoxItemProperty =
        SelectionBoxItemPropertyKey.Property;

    private static readonly ItemsPanelTemplate Virtuell = new(() => new VirtualizingStackPanel());
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ComboBox>((_, k) =>
    {
        Border anzeige = Box(k);
        return new Grid
        {
            Children =
            {
                anzeige,
                Klappe(k),
            },
        };
    });

    private Popup? _popup;
    private UIElement? _liste;
    /// <summary>
    /// −1 means no entry is highlighted.
    /// </summary>
    private int _hervorgehoben = -1;

    // Die Handtastensuche über die Einträge.
    private string _suche = "";
    /// <summary>
    /// long.MinValue marks that no keystroke has come yet.
    /// </summary>
    private long _sucheZeit = long.MinValue;

    static ComboBox()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ComboBox), UIElement.PointerPressedEvent,
            new RoutedEventHandler<PointerEventArgs>((s, e) => ((ComboBox)s).Gedrueckt(e)), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ComboBox), UIElement.KeyDownEvent,
            new RoutedEventHandler<KeyEventArgs>((s, e) => ((ComboBox)s).TasteRunter(e)), false);
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(ComboBox), UIElement.TextInputEvent,
            new RoutedEventHandler<TextInputEventArgs>((s, e) => ((ComboBox)s).Getippt(e)), false);
        // Auch ein schon behandelter Fokusverlust schließt die Liste.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(ComboBox), UIElement.LostFocusEvent,
            new RoutedEventHandler<RoutedEventArgs>((s, e) => ((ComboBox)s).FokusVerloren(e)), true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(ComboBox), UIElement.GotFocusEvent,
            new RoutedEventHandler<RoutedEventArgs>((s, e) => ((ComboBox)s).FokusErhalten(e)), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ComboBox), UIElement.PreviewPointerPressedEvent,
            new RoutedEventHandler<PointerEventArgs>((s, e) => ((ComboBox)s).VorDruck(e)), true);
    }

    public ComboBox()
    {
        SetValue(ItemsControl.ItemsPanelProperty, Virtuell, Vorrang.Implizit);

        Automation.Rolle = AutomationRolle.Kombinationsfeld;
        Automation.Aktionen = AutomationAktionen.AufZuklappen
                            | AutomationAktionen.Auswaehlen;
    }

    /// <summary>
    /// Die Liste ist ausgeklappt; wer sie zumacht, setzt <see cref="IsDropDownOpen"/> auf
    /// <see langword="false"/>.
    /// </summary>
    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    /// <inheritdoc/>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => new ComboBoxAutomationPeer(this);

    /// <summary>
    /// Höhe, über die die Liste nicht hinauswächst: Passt ihr Inhalt nicht hinein, scrollt sie.
    /// </summary>
    public double MaxDropDownHeight
    {
        get => GetValue(MaxDropDownHeightProperty);
        set => SetValue(MaxDropDownHeightProperty, value);
    }

    /// <summary>
    /// Was im geschlossenen Kopf steht: der ausgewählte Eintrag oder der Inhalt seines Behälters;
    /// Elemente erscheinen dort nicht.
    /// </summary>
    public object? SelectionBoxItem
        => GetValue(SelectionBoxItemProperty);

    /// <summary>
    /// Eintrag, den der Zeiger (oder die Tastatur) gerade hervorhebt — nicht zwingend die Auswahl.
    /// </summary>
    public int HervorgehobenerIndex
        => _hervorgehoben;

    /// <summary>
    /// Die Liste geht auf.
    /// </summary>
    public event EventHandler? DropDownOpened;

    /// <summary>
    /// Die Liste geht zu.
    /// </summary>
    public event EventHandler? DropDownClosed;

    /// <inheritdoc/>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>
    /// Der geschlossene Kopf: »PART_Anzeige« zeigt den Eintrag der Auswahl, »PART_EditierHost«
    /// rahmt ihn ein und nimmt im Bearbeitungsmodus das Textfeld auf.
    /// </summary>
    public static Border Box(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        ContentPresenter anzeige = k.Teil<ContentPresenter>("PART_Anzeige", new ContentPresenter());
        k.Binde(anzeige, ContentPresenter.ContentProperty, SelectionBoxItemProperty);
        // Die Gestaltung der Einträge gilt auch im geschlossenen Kopf.
        k.Binde(anzeige, ContentPresenter.ContentTemplateProperty, ItemTemplateProperty);
        k.Binde(anzeige, FrameworkElement.MarginProperty, PaddingProperty);
        k.Binde(anzeige, FrameworkElement.VerticalAlignmentProperty, VerticalContentAlignmentProperty);
        k.Binde(anzeige, FrameworkElement.HorizontalAlignmentProperty, HorizontalContentAlignmentProperty);

        Border host = k.Teil("PART_EditierHost", new Border { Child = anzeige });
        k.Binde(host, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(host, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(host, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(host, Border.CornerRadiusProperty, CornerRadiusProperty);
        return host;
    }

    /// <summary>
    /// Klappe mit der scrollbaren Liste: »PART_Liste« ist die Fläche, in der die Liste liegt.
    /// Ohne eigene Fläche entsteht ein Rahmen in Hintergrund und Rand der Box.
    /// </summary>
    public static Popup Klappe(VorlagenKontext k, Border? flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        ScrollViewer liste = new() { Content = Wellavik.UI.Controls.ItemsControl.ElementPanel(k) };
        k.Binde(liste, FrameworkElement.MaxHeightProperty, MaxDropDownHeightProperty);
        if (flaeche is null)
        {
            flaeche = new Border();
            k.Binde(flaeche, Border.BackgroundProperty, BackgroundProperty);
            k.Binde(flaeche, Border.BorderBrushProperty, BorderBrushProperty);
            k.Binde(flaeche, Border.BorderThicknessProperty, BorderThicknessProperty);
        }
        flaeche.Child = liste;
        Popup popup = k.Teil("PART_Popup", new Popup
        {
            StaysOpen = false,
            Child = k.Teil("PART_Liste", flaeche),
        });
        popup.PlacementTarget = k.Besitzer;
        return popup;
    }

    /// <inheritdoc/>
    protected override bool IsItemItsOwnContainerOverride(object item)
        => item is ComboBoxItem;

    /// <inheritdoc/>
    protected override UIElement GetContainerForItemOverride()
        => new ComboBoxItem();

    /// <inheritdoc/>
    protected override void PrepareContainerForItemOverride(UIElement container, object? item)
    {
        base.PrepareContainerForItemOverride(container, item);
        if (container is ComboBoxItem e)
        {
            // Containers that the virtualizing panel creates after Hebe ran get their highlight
            // here. Hebe only reaches children that already exist.
            e.SetzeHervorgehoben(
                ItemContainerGenerator.IndexFromContainer(container) == _hervorgehoben && _hervorgehoben >= 0);
        }
    }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_popup is not null)
        {
            // The handler leaves the old popup first, so a popup from a replaced template can no
            // longer close the list.
            _popup.Closed -= PopupZu;
        }
        _popup = GetTemplateChild<Popup>("PART_Popup", false);
        _liste = GetTemplateChild<UIElement>("PART_Liste", false);
        // Das Textfeld zieht in den Kopf der neuen Vorlage um.
        HostGefunden(GetTemplateChild<Border>("PART_EditierHost", false));
        if (_popup is null)
        {
            return;
        }
        _popup.Closed += PopupZu;

        // Steht die Liste schon offen, geht auch der Popup der neuen Vorlage gleich auf.
        _popup.IsOpen = IsDropDownOpen;
    }

    /// <inheritdoc/>
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        object? gewaehlt = SelectedItem;
        // A container shows its content in the head; a bare item shows itself. UIElements are
        // never placed in the head, and null leaves it empty.
        SetValue(SelectionBoxItemPropertyKey, gewaehlt is ContentControl c
            ? (c.Content is UIElement ? null : c.Content) // ein Element ist kein Eintragsinhalt
            : (gewaehlt is UIElement ? null : gewaehlt));
        AuswahlZumText();
    }

    /// <summary>
    /// Ein angeklickter Eintrag wird ausgewählt, die Liste geht zu.
    /// </summary>
    internal void EintragGeklickt(ComboBoxItem eintrag)
    {
        // A container this generator doesn't know yields −1 and is ignored.
        int index = ItemContainerGenerator.IndexFromContainer(eintrag);
        if (index < 0)
        {
            return;
        }
        Auswahl.Waehle(LiesElement(index), index);
        IsDropDownOpen = false;
        Focus(); // im Bearbeitungsmodus reicht die Box den Fokus an das Textfeld weiter
    }

    // Ein Druck mit der linken Taste auf die Box klappt die Liste auf oder zu.
    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != Eingabe.ZeigerTasten.Links)
        {
            return;
        }

        // Drücke in die offene Liste zählen nicht.
        if (_popup?.Child is UIElement liste && e.Source is Visual vorfahre && LiegtIn(vorfahre, liste))
        {
            return;
        }

        e.Handled = true;
        // The state is read before Fokussiere, which can close the list through FokusVerloren, so
        // the toggle follows what the user saw.
        bool war = IsDropDownOpen;
        Fokussiere(); // vor dem Aufklappen
        // Focus moves before the list opens. Moving focus from the box to the text field raises
        // LostFocus on the box, and FokusVerloren would then close a list that had already opened.
        IsDropDownOpen = !war;
    }

    // Verliert die Box den Fokus, geht die Liste zu.
    private void FokusVerloren(RoutedEventArgs e)
    {
        // Only the box's own focus loss counts. A LostFocus bubbling up from the text field has
        // that field as its source and leaves the list open.
        if (e.Source == this && IsDropDownOpen)
        {
            IsDropDownOpen = false;
        }
    }

    /// <summary>Ob <paramref name="kind"/> im visuellen Baum unter <paramref name="vorfahr"/> liegt
    /// oder es selbst ist.</summary>
    private static bool LiegtIn(Visual kind, Visual vorfahr)
    {
        int schritte = 0;
        // The walk stops after MaxBaumTiefe steps and then answers false, even if the ancestor
        // lies deeper.
        for (Visual? v = kind; v is not null && schritte < MaxBaumTiefe; v = v.VisualParent, schritte++)
        {
            if (ReferenceEquals(v, vorfahr))
            {
                return true;
            }
        }
        return false;
    }

    private void OffenGeaendert(bool offen)
    {
        // Only the Aufgeklappt flag is replaced; all other state flags stay.
        Automation.Zustand = (Automation.Zustand & ~AutomationZustand.Aufgeklappt)
                           | (offen ? AutomationZustand.Aufgeklappt : 0);
        if (offen)
        {
            // Die Klappe ist mindestens so breit wie die Box.
            if (_liste is FrameworkElement f)
            {
                // MinWidth is taken from Bounds.Width each time the list opens, so it follows the
                // box's latest size.
                f.MinWidth = Bounds.Width;
            }

            // The highlight starts on the selection, or on nothing (−1) when there is none.
            Hebe(SelectedIndex);
            if (SelectedIndex >= 0)
            {
                BringIndexIntoView(SelectedIndex);
            }
        }
        else
        {
            Hebe(-1);
        }

        // Mit StaysOpenOnEdit lässt sich ins Textfeld tippen, ohne dass die Liste zugeht.
        if (_popup is not null)
        {
            // Durchlass is cleared whenever the list closes or the box isn't editable.
            _popup.Durchlass = offen && StaysOpenOnEdit && IsEditable ? _textfeld : null;
        }

        // When the popup closed on its own, PopupZu brings us here with the popup already shut, so
        // it is not set again.
        if (_popup is not null && _popup.IsOpen != offen)
        {
            _popup.IsOpen = offen;
        }

        try
        {
            // Exceptions from handlers go to Anwendung.MeldeAusnahme; if it returns false, they
            // propagate. The state and popup are already updated by then.
            if (offen) DropDownOpened?.Invoke(this, EventArgs.Empty); else DropDownClosed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
        }
    }

    private void PopupZu(object? sender, EventArgs e)
    {
        // Geht der Popup von selbst zu, folgt IsDropDownOpen.
        if (IsDropDownOpen)
        {
            IsDropDownOpen = false;
        }
    }

    private void Hebe(int index)
    {
        _hervorgehoben = index;
        // Without a Panel host, only the index is kept; PrepareContainerForItemOverride applies it
        // later.
        if (ItemsHost is not Panel panel)
        {
            return;
        }
        foreach (UIElement kind in panel.Children)
        {
            if (kind is ComboBoxItem eintrag)
            {
                eintrag.SetzeHervorgehoben(index >= 0 && ItemContainerGenerator.IndexFromContainer(eintrag) == index);
            }
        }
        if (index >= 0)
        {
            BringIndexIntoView(index);
        }
    }

    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }
        int eintraege = Items.Count;
        bool alt = (e.Modifikatoren & Eingabe.ModifierKeys.Alt) != 0;
        // F4 oder Alt+Auf/Ab klappt die Liste auf und zu.
        bool umschalten = e.Key == Key.F4 || (alt && e.Key is Key.Up or Key.Down);
        if (umschalten)
        {
            IsDropDownOpen = !IsDropDownOpen;
            e.Handled = true;
            return;
        }

        if (IsDropDownOpen)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // The uint cast rejects both −1 and indexes past the end in one comparison.
                    if ((uint)_hervorgehoben < (uint)eintraege)
                    {
                        Auswahl.Waehle(LiesElement(_hervorgehoben), _hervorgehoben);
                    }
                    IsDropDownOpen = false;
                    e.Handled = true;
                    return;
                case Key.Escape or Key.Tab:
                    IsDropDownOpen = false;
                    // ESC bricht die Liste ab; Tab wandert weiter.
                    e.Handled = e.Key == Key.Escape;
                    return;
            }
        }

        if (eintraege == 0)
        {
            return;
        }
        // With no highlight or selection, the base is −1. Down then gives 0, and Up gives Max(−2,
        // 0) = 0.
        int basis = IsDropDownOpen ? _hervorgehoben : SelectedIndex;
        int ziel = e.Key switch
        {
            Key.Up => Math.Max(basis - 1, 0),
            Key.Down => Math.Min(basis + 1, eintraege - 1),
            Key.Home => 0,
            Key.End => eintraege - 1,
            _ => -1,
        };
        if (ziel < 0)
        {
            return;
        }
        e.Handled = true;
        Gehe(ziel);
    }

    private void Gehe(int index)
    {
        if (IsDropDownOpen)
        {
            Hebe(index);
            return;
        }
        Auswahl.Waehle(LiesElement(index), index);
    }

    // Handtastensuche: Zeichen, die kurz nacheinander kommen, bilden ein Suchwort; wird nur
    // dasselbe Zeichen wiederholt, springt die Suche von Eintrag zu Eintrag mit diesem Anfang.
    private void Getippt(TextInputEventArgs e)
    {
        // Control characters below 32 never start or extend a search.
        if (e.Handled || e.Zeichen.Value < 32 || Items.Count == 0 || IsEditable)
        {
            return; // im Bearbeitungsmodus geht die Eingabe an das Textfeld
        }
        string zeichen = e.Zeichen.ToString();
        // A new search word starts on the first keystroke, after more than SuchPause ms, or when
        // the time runs backwards. Example: keys at 0, 400 and 1500 ms give two words, because
        // 1500 − 400 = 1100 > 1000.
        bool neu = _sucheZeit == long.MinValue || e.Zeit - _sucheZeit > SuchPause || e.Zeit < _sucheZeit;
        _sucheZeit = e.Zeit;
        // The word stops growing at 64 characters. Further keys within the pause are dropped, but
        // they still refresh the timer.
        _suche = neu ? zeichen : (_suche.Length < 64 ? _suche + zeichen : _suche);

        // Trimming the first character from a word like "aaa" leaves nothing, so the word counts
        // as repeated. The search then looks for "a" alone and moves on to the next entry each
        // time.
        bool wiederholt = _suche.Length > 1 && _suche.AsSpan().Trim(_suche[0]).IsEmpty;
        string muster = wiederholt ? zeichen : _suche;
        int anzahl = Items.Count;
        int aktuell = IsDropDownOpen ? _hervorgehoben : SelectedIndex;
        // A fresh or repeated word searches from the entry after the current one. A growing word
        // starts at the current entry, so it stays put while it still matches. With nothing
        // current (−1), a fresh search begins at 0.
        int beginn = wiederholt || neu ? aktuell + 1 : Math.Max(aktuell, 0);
        // At most MaxSuche entries are checked, even in longer lists.
        for (int i = 0; i < anzahl && i < MaxSuche; i++)
        {
            // The modulo wraps the search around the list. Example: 5 entries starting at 3 visit
            // 3, 4, 0, 1, 2.
            int index = (beginn + i) % anzahl;
            if ((Textergaenzung.TextVon(LiesElement(index)) ?? "").StartsWith(muster, StringComparison.CurrentCultureIgnoreCase))
            {
                Gehe(index);
                e.Handled = true;
                return;
            }
        }
    }

    // ── Textergänzung ─────────────────────────────────
    // Mit IsEditable wird der Kopf zum Textfeld. Der Text lebt in der Eigenschaft Text,
    // die Auswahl in der Box; beide spiegeln sich gegenseitig.

    public static readonly WellavikProperty<bool> IsEditableProperty =
        WellavikProperty.Register<ComboBox, bool>("IsEditable", new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, _) => ((ComboBox)o).EditierbarGeaendert(),
        });

    public bool IsEditable
    {
        get => GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }

    public static readonly WellavikProperty<bool> IsReadOnlyProperty =
        WellavikProperty.Register<ComboBox, bool>("IsReadOnly", new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, neu) => { if (((ComboBox)o)._textfeld is { } f) f.IsReadOnly = neu; },
        });

    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    // Die Liste bleibt offen, während ins Textfeld getippt wird.
    public static readonly WellavikProperty<bool> StaysOpenOnEditProperty =
        WellavikProperty.Register<ComboBox, bool>("StaysOpenOnEdit", null);

    public bool StaysOpenOnEdit
    {
        get => GetValue(StaysOpenOnEditProperty);
        set => SetValue(StaysOpenOnEditProperty, value);
    }

    public static readonly WellavikProperty<bool> IsTextSearchEnabledProperty =
        WellavikProperty.Register<ComboBox, bool>("IsTextSearchEnabled", new PropertyMetadata<bool>(true));

    public bool IsTextSearchEnabled
    {
        get => GetValue(IsTextSearchEnabledProperty);
        set => SetValue(IsTextSearchEnabledProperty, value);
    }

    public static readonly WellavikProperty<bool> IsTextSearchCaseSensitiveProperty =
        WellavikProperty.Register<ComboBox, bool>("IsTextSearchCaseSensitive", null);

    public bool IsTextSearchCaseSensitive
    {
        get => GetValue(IsTextSearchCaseSensitiveProperty);
        set => SetValue(IsTextSearchCaseSensitiveProperty, value);
    }

    /// <summary>
    /// null is stored as an empty string, so Text is never null.
    /// </summary>
    public static readonly WellavikProperty<string> TextProperty =
        WellavikProperty.Register<ComboBox, string>("Text", new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? "",
            Geaendert = (o, _, neu) => ((ComboBox)o).TextGesetzt(neu),
        });

    /// <summary>
    /// Der Text des ausgewählten Eintrags, im Bearbeitungsmodus der Inhalt des Textfelds.
    /// Wird er gesetzt, sucht die Box den passenden Eintrag dazu.
    /// </summary>
    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly WellavikProperty<string?> PlaceholderTextProperty =
        WellavikProperty.Register<ComboBox, string?>("PlaceholderText", new PropertyMetadata<string?>(null)
        {
            Geaendert = (o, _, neu) => { if (((ComboBox)o)._textfeld is { } f) f.PlaceholderText = neu; },
        });

    /// <summary>
    /// Text, den das Textfeld zeigt, solange es leer ist — nur im Bearbeitungsmodus.
    /// </summary>
    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>
    /// Das Textfeld im Bearbeitungsmodus, sonst <see langword="null"/>.
    /// </summary>
    public TextBox? Textfeld
        => _textfeld;

    // Das Textfeld des Bearbeitungsmodus und der Kopf, in dem es liegt.
    private Bearbeitungsfeld? _textfeld;
    private Border? _host;
    private UIElement? _anzeige;
    private bool _feldSchreibt;   // die Box schreibt selbst ins Textfeld
    private bool _textVonFeld;    // der Text kommt aus dem Textfeld
    private bool _textVonAuswahl; // der Text kommt aus der Auswahl
    private bool _auswahlVonText; // die Auswahl kommt aus dem Text
    // Konnte das neue Textfeld den Fokus noch nicht nehmen, holt die Anordnung das nach.
    private bool _fokusNachholen;

    /// <summary>
    /// Zieht das Textfeld aus dem alten Kopf in den neuen um.
    /// </summary>
    private void HostGefunden(Border? host)
    {
        LoeseTextfeld();
        _host = host;
        SetzeTextfeld();
    }

    private void SetzeTextfeld()
    {
        // This does nothing without a head, without a field, or when the field is already in
        // place.
        if (_host is null || _textfeld is not { } feld || ReferenceEquals(_host.Child, feld))
        {
            return;
        }
        // The old child is kept so LoeseTextfeld can restore it.
        _anzeige = _host.Child;
        // Das Textfeld übernimmt Innenabstand und senkrechte Ausrichtung der Anzeige.
        feld.Margin = Padding;
        feld.VerticalAlignment = VerticalContentAlignment;
        _host.Child = feld;
    }

    private void LoeseTextfeld()
    {
        // The head is restored only while the field is actually inside it.
        if (_host is not { } h || _textfeld is not { } feld || !ReferenceEquals(h.Child, feld))
        {
            return;
        }
        h.Child = _anzeige;
        _anzeige = null;
    }

    /// <summary>
    /// Legt das Textfeld an oder baut es ab; hatte die Box den Fokus, wandert er mit.
    /// </summary>
    private void EditierbarGeaendert()
    {
        // Focus is read before the field changes, so it can follow into the new field or back to
        // the box.
        bool fokus = IsFocused || _textfeld?.IsFocused == true;
        if (IsEditable)
        {
            // A new field is created each time editing turns on.
            _textfeld = new Bearbeitungsfeld(this)
            {
                IsReadOnly = IsReadOnly,
                PlaceholderText = PlaceholderText,
            };
            // _feldSchreibt keeps TextfeldGeaendert from treating this write as user input.
            _feldSchreibt = true;
            try
            {
                _textfeld.Text = Text;
            }
            finally
            {
                _feldSchreibt = false;
            }

            SetzeTextfeld();
            // Im Bearbeitungsmodus ist das Textfeld der Tabstopp, nicht die Box.
            SetValue(UIElement.IsTabStopProperty, false, Vorrang.Implizit);
            Automation.Zustand |= AutomationZustand.Editierbar;
            // Liegt das Textfeld noch in keinem Baum, holt die Anordnung den Fokus nach.
            if (fokus && !_textfeld.Focus())
            {
                _fokusNachholen = true;
                InvalidateArrange();
            }
            return;
        }

        if (_textfeld is { } aktive)
        {
            if (fokus)
            {
                // Focus returns to the box before the field is detached, so the focus has
                // somewhere to go.
                Focus();
            }
            // With no owner, later changes in the detached field no longer reach this box.
            aktive.Besitzer = null;
            LoeseTextfeld();
            _textfeld = null;
        }
        ClearValue(UIElement.IsTabStopProperty, Vorrang.Implizit);
        Automation.Zustand &= ~AutomationZustand.Editierbar;
    }

    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        Wellavik.UI.Media.Size gemacht = base.ArrangeOverride(endgroesse);
        // Focus is caught up once, after layout, and only if the box or the field still holds it.
        if (_fokusNachholen && _textfeld is { } feld && (IsFocused || feld.IsFocused))
        {
            _fokusNachholen = false;
            feld.Focus();
            return gemacht;
        }
        // When the field is gone, a pending catch-up is dropped.
        if (_textfeld is null)
        {
            _fokusNachholen = false;
        }
        return gemacht;
    }

    /// <summary>
    /// Im Bearbeitungsmodus reicht die Box den Fokus an das Textfeld weiter.
    /// </summary>
    private void FokusErhalten(RoutedEventArgs e)
    {
        // The field only takes focus once it lies in the tree.
        if (e.Source == this && IsEditable && _textfeld is { VisualParent: not null } feld)
        {
            feld.Focus();
        }
    }

    /// <summary>
    /// Fokussiert im Bearbeitungsmodus das Textfeld, sonst die Box.
    /// </summary>
    private void Fokussiere()
    {
        if (IsEditable && _textfeld is { VisualParent: not null } feld)
        {
            feld.Focus();
        }
        else
        {
            Focus();
        }
    }

    // Ohne StaysOpenOnEdit schließt ein Druck ins Textfeld die offene Liste.
    private void VorDruck(PointerEventArgs e)
    {
        if (IsDropDownOpen && !StaysOpenOnEdit && _textfeld is { } feld && e.Source is Visual vorfahre && LiegtIn(vorfahre, feld))
        {
            IsDropDownOpen = false;
        }
    }

    /// <summary>
    /// Ein von außen gesetzter Text geht ins Textfeld; mit <see cref="IsTextSearchEnabled"/>
    /// wird der Eintrag mit genau diesem Text ausgewählt.
    /// </summary>
    private void TextGesetzt(string neu)
    {
        // This breaks the loop: Text set from the field or from the selection is not searched
        // again.
        if (_textVonFeld || _textVonAuswahl)
        {
            return;
        }
        if (_textfeld is not null && _textfeld.Text != neu)
        {
            _feldSchreibt = true;
            try
            {
                _textfeld.Text = neu;
            }
            finally
            {
                _feldSchreibt = false;
            }
        }
        // Only an exact match selects. With no match, or with search turned off, the index is −1
        // and the selection is cleared.
        int index = IsTextSearchEnabled
            ? Textergaenzung.SucheGleich(Items, neu.AsSpan(), MaxSuche, Textergaenzung.TextVon)
            : -1;
        WaehleVomText(index);
    }

    private void WaehleVomText(int index)
    {
        if (index == SelectedIndex)
        {
            return;
        }
        // The previous flag value is restored rather than reset, so nested calls keep an outer
        // true.
        bool war = _auswahlVonText;
        _auswahlVonText = true;
        try
        {
            SelectedIndex = index;
        }
        finally
        {
            _auswahlVonText = war;
        }
        if (IsDropDownOpen)
        {
            Hebe(index);
        }
    }

    /// <summary>
    /// Übernimmt den Text der neuen Auswahl in <see cref="Text"/> und ins Textfeld.
    /// </summary>
    private void AuswahlZumText()
    {
        if (_auswahlVonText)
        {
            return; // die Auswahl kam selbst aus dem Text
        }
        // Ohne Eintrag bleibt ein von Hand geschriebener Text stehen.
        if (SelectedItem is null && IsEditable) return;
        // Without a selection in non-editable mode, Text becomes empty.
        string text = SelectedItem is null ? "" : (Textergaenzung.TextVon(SelectedItem) ?? "");
        _textVonAuswahl = true;
        try
        {
            // _textVonAuswahl keeps TextGesetzt from searching for this text again.
            Text = text;
        }
        finally
        {
            _textVonAuswahl = false;
        }
        if (_textfeld is not { } feld)
        {
            return;
        }
        _feldSchreibt = true;
        try
        {
            if (feld.Text != text)
            {
                feld.Text = text;
            }
            feld.SelectAll(); // ein neuer Eintrag steht markiert da
        }
        finally
        {
            _feldSchreibt = false;
        }
    }

    private void TextfeldGeaendert(Bearbeitungsfeld feld)
    {
        // The kind is read and cleared before any early return, so a stale kind never carries over
        // to the next change.
        Textaenderungsart? art = feld.LetzteArt;
        feld.LetzteArt = null;
        // A field that is no longer the current one, or text the box writes itself, is not
        // reflected back.
        if (!ReferenceEquals(feld, _textfeld) || _feldSchreibt)
        {
            return;
        }
        string text = feld.Text;
        int index = -1;
        if (IsTextSearchEnabled)
        {
            index = Textergaenzung.Suche(Items, text.AsSpan(), IsTextSearchCaseSensitive, MaxSuche, Textergaenzung.TextVon);
            // Beim Tippen am Ende wird der Rest des gefundenen Eintrags ergänzt und markiert.
            if (index >= 0 && art is Textaenderungsart.Tippen && feld.CaretIndex == text.Length
                && Textergaenzung.TextVon(LiesElement(index)) is { } eintrag && eintrag.Length > text.Length)
            {
                _feldSchreibt = true;
                try
                {
                    feld.Text = eintrag;
                    feld.Select(text.Length, eintrag.Length - text.Length);
                }
                finally
                {
                    _feldSchreibt = false;
                }
                // Text then takes the completed entry, not just the typed part.
                text = eintrag;
            }
        }
        _textVonFeld = true;
        try
        {
            Text = text;
        }
        finally
        {
            _textVonFeld = false;
        }
        // A text with no matching entry clears the selection.
        WaehleVomText(index);
    }

    /// <summary>
    /// Das rahmenlose Textfeld im Kopf der Box; es meldet jede Änderung samt ihrer Art an die Box.
    /// </summary>
    private sealed class Bearbeitungsfeld : TextBox
    {
        public Bearbeitungsfeld(ComboBox besitzer)
        {
            Besitzer = besitzer;
            // Rahmen und Hintergrund stellt der Kopf der Box.
            Template = RahmenloseVorlage;
            Background = null;
            BorderThickness = default;
            Padding = default;
            MinHeight = 0;
        }

        public ComboBox? Besitzer { get; set; }
        public Textaenderungsart? LetzteArt { get; set; }

        protected override bool PruefeAenderung(in Textaenderung aenderung)
        {
            // Every change is accepted; only its kind is recorded for TextfeldGeaendert.
            LetzteArt = aenderung.Art;
            return true;
        }

        protected override void OnTextGeaendert()
        {
            base.OnTextGeaendert();
            if (Besitzer is { } box)
            {
                box.TextfeldGeaendert(this);
            }
            else
            {
                // Without an owner, the recorded kind is thrown away.
                LetzteArt = null;
            }
        }
    }
}

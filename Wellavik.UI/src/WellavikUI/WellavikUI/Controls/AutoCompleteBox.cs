/*
 * Implements a text box with a drop-down of filtered suggestions. Entries from ItemsSource are
 * cached with their comparison texts, and typing in the template's TextBox flows through
 * FeldGeaendert into Text and Suche. Suche filters either at once or after a restartable delay,
 * optionally through an AsyncPopulator whose result becomes the new ItemsSource. Filtering fills
 * _treffer, which the template's ListBox shows directly; it then either completes the text from
 * the first prefix hit or selects an exact match, and opens or closes the drop-down. Text, the
 * field's text, SelectedItem, the list selection and IsDropDownOpen update one another, so a set
 * of boolean guard fields marks which side is writing and stops each change from echoing back. The
 * parts are found again on every OnApplyTemplate, and each use checks them for null, so the
 * control keeps its state even without a template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Controls;

/// <summary>Texteingabe mit aufklappender, gefilterter Vorschlagsliste.</summary>
[DefaultEvent(nameof(TextChanged))]
public class AutoCompleteBox : Control
{
    // ═══ Standardmaske ════════════════════════════════════════════════════════════════════════


    /// <summary>Der Text des Feldes.</summary>
    public static readonly WellavikProperty<string> TextProperty =
        WellavikProperty.Register<AutoCompleteBox, string>(nameof(Text), new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? "",
            Geaendert = (o, alt, neu) => ((AutoCompleteBox)o).TextGeaendert(alt, neu)
        });


    /// <summary>Die Quelle der Vorschläge.</summary>
    public static readonly WellavikProperty<IEnumerable?> ItemsSourceProperty =
        WellavikProperty.Register<AutoCompleteBox, IEnumerable?>(nameof(ItemsSource), new PropertyMetadata<IEnumerable?>(null)
        {
            Geaendert = (o, _, neu) => ((AutoCompleteBox)o).QuelleGesetzt(neu)
        });


    /// <summary>Der gewählte Eintrag. Ergänzung UND Klick setzen dasselbe.</summary>
    public static readonly WellavikProperty<object?> SelectedItemProperty =
        WellavikProperty.Register<AutoCompleteBox, object?>(nameof(SelectedItem), new PropertyMetadata<object?>(null)
        {
            Geaendert = (o, alt, neu) => ((AutoCompleteBox)o).WahlGeaendert(alt, neu)
        });


    /// <summary>Die Art des mitgelieferten Filters.</summary>
    public static readonly WellavikProperty<AutoCompleteFilterMode> FilterModeProperty =
        WellavikProperty.Register<AutoCompleteBox, AutoCompleteFilterMode>(nameof(FilterMode), new PropertyMetadata<AutoCompleteFilterMode>(AutoCompleteFilterMode.StartsWith)
        {
            Validierung = w => w <= AutoCompleteFilterMode.Custom
        });


    /// <summary>Ab wie vielen Zeichen gesucht wird — darunter geht die Liste zu. -1 schaltet die Suche ab.</summary>
    public static readonly WellavikProperty<int> MinimumPrefixLengthProperty =
        WellavikProperty.Register<AutoCompleteBox, int>(nameof(MinimumPrefixLength), new PropertyMetadata<int>(1)
        {
            Begrenzung = (_, w) => Math.Max(w, -1)
        });


    /// <summary>Wie lange nach dem letzten Zeichen gewartet wird, bevor gesucht wird. Null: keine Wartezeit.</summary>
    public static readonly WellavikProperty<TimeSpan> MinimumPopulateDelayProperty =
        WellavikProperty.Register<AutoCompleteBox, TimeSpan>(nameof(MinimumPopulateDelay), new PropertyMetadata<TimeSpan>(TimeSpan.Zero)
        {
            Begrenzung = (_, w) => w < TimeSpan.Zero ? TimeSpan.Zero : w > TimeSpan.FromMilliseconds(MaxVerzoegerung) ? TimeSpan.FromMilliseconds(MaxVerzoegerung) : w
        });


    /// <summary>Ob der Text beim Tippen um den Rest des ersten passenden Eintrags ergänzt wird.</summary>
    public static readonly WellavikProperty<bool> IsTextCompletionEnabledProperty =
        WellavikProperty.Register<AutoCompleteBox, bool>(nameof(IsTextCompletionEnabled), null);


    /// <summary>Ob die Vorschlagsliste aufgeklappt ist.</summary>
    public static readonly WellavikProperty<bool> IsDropDownOpenProperty =
        WellavikProperty.Register<AutoCompleteBox, bool>(nameof(IsDropDownOpen), new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, neu) => ((AutoCompleteBox)o).OffenGeaendert(neu)
        });


    /// <summary>Die größte Höhe der Vorschlagsliste.</summary>
    public static readonly WellavikProperty<double> MaxDropDownHeightProperty =
        WellavikProperty.Register<AutoCompleteBox, double>(nameof(MaxDropDownHeight), new PropertyMetadata<double>(300)
        {
            Validierung = h => h >= 0 && !double.IsNaN(h)
        });


    /// <summary>Der grau gesetzte Platzhaltertext im leeren Feld.</summary>
    public static readonly WellavikProperty<string?> PlaceholderTextProperty =
        WellavikProperty.Register<AutoCompleteBox, string?>(nameof(PlaceholderText), new PropertyMetadata<string?>(null)
        {
            Geaendert = (o, _, _) => ((AutoCompleteBox)o).ZeigePlatzhalter()
        });


    /// <summary>Das Zeichen-Limit des Feldes — «0» heißt keines.</summary>
    public static readonly WellavikProperty<int> MaxLengthProperty =
        WellavikProperty.Register<AutoCompleteBox, int>(nameof(MaxLength), new PropertyMetadata<int>(0)
        {
            Validierung = w => w >= 0,
            Geaendert = (o, _, neu) => { var t = ((AutoCompleteBox)o)._textfeld; if (t is not null) t.MaxLength = neu; }
        });


    /// <summary>Die Vorlage je Vorschlag.</summary>
    public static readonly WellavikProperty<DataTemplate?> ItemTemplateProperty =
        WellavikProperty.Register<AutoCompleteBox, DataTemplate?>(nameof(ItemTemplate), null);


    /// <summary>Wenn der ausgewählte Eintrag wechselt (ergänzt oder geklickt).</summary>
    public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
        EventManager.Register<SelectionChangedEventArgs>(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(AutoCompleteBox));

    /// <inheritdoc cref="SelectionChangedEvent"/>
    public event RoutedEventHandler<SelectionChangedEventArgs>? SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }


    /// <summary>
    /// Raised from TextGeaendert after every change of Text, whether it comes from typing,
    /// completion, a selection or code, and before any search starts.
    /// </summary>
    public event EventHandler? TextChanged;

    /// <summary>
    /// Raised in Fuelle with the search text only when no AsyncPopulator is set; setting Cancel
    /// skips filtering, completion and the open/close step, so the previous hits and selection
    /// remain.
    /// </summary>
    public event EventHandler<PopulatingEventArgs>? Populating;

    /// <summary>
    /// Raised after Filtere but before completion or exact-match selection, so handlers already see
    /// the new Vorschlaege but still the previous SelectedItem.
    /// </summary>
    public event EventHandler? Populated;

    /// <summary>
    /// Cancelable; a cancel puts IsDropDownOpen back to false through Setze, so no closing events
    /// follow.
    /// </summary>
    public event EventHandler<CancelEventArgs>? DropDownOpening;

    /// <summary>
    /// Raised after the popup is opened and the Aufgeklappt automation flag is set.
    /// </summary>
    public event EventHandler? DropDownOpened;

    /// <summary>
    /// Raised only for closes requested from outside; closes made through Setze skip it, and a
    /// cancel puts IsDropDownOpen back to true.
    /// </summary>
    public event EventHandler<CancelEventArgs>? DropDownClosing;

    /// <summary>
    /// Raised at the end of every close that OffenGeaendert handles, internal ones included, unless
    /// the close is internal and there is no popup part.
    /// </summary>
    public event EventHandler? DropDownClosed;


    // ═══ Erzeugung ════════════════════════════════════════════════════════════════════════════


    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<AutoCompleteBox>((_, k) =>
        new Grid { Children = {
            k.Teil("PART_TextBox", new TextBox()),
            Klappe(k) } });


    static AutoCompleteBox()
    {
        // TextChanged bubbles up from the template's TextBox; FeldGeaendert keeps only the events
        // whose source is its own field.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(AutoCompleteBox), TextBoxBase.TextChangedEvent, (s, e) => ((AutoCompleteBox)s).FeldGeaendert(e), false);
        // Keys typed in the field bubble up to here, which is how arrow, Enter, Escape, Tab and F4
        // reach Taste while the field has focus.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(AutoCompleteBox), KeyDownEvent, (s, e) => ((AutoCompleteBox)s).Taste(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(AutoCompleteBox), GotFocusEvent, (s, e) => ((AutoCompleteBox)s).FokusErhalten(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(AutoCompleteBox), LostFocusEvent, (s, _) => ((AutoCompleteBox)s).FokusVerloren(), true);
    }


    /// <summary>
    /// Subscription to the current source's change notifications; it is replaced, and the old one
    /// released, every time ItemsSource changes.
    /// </summary>
    private AutoCompleteBox.Weiterleitung? _abo;


    /// <summary>Die Treffer der Filterung.</summary>
    private readonly Vorschlagsliste _treffer = new();

    /// <summary>
    /// Parallel to _texte: slot i holds an entry and _texte[i] holds its comparison text, and only
    /// the first _anzahl slots are valid.
    /// </summary>
    private object[] _elemente = Array.Empty<object>();
    private string[] _texte = Array.Empty<string>();
    private int _anzahl;
    /// <summary>
    /// The text the last filtering used; Breche restores it on Escape, and it is emptied when the
    /// text falls below the minimum prefix length.
    /// </summary>
    private string _suchText = "";

    /// <summary>
    /// Template parts stay null until OnApplyTemplate finds them, and may stay null afterwards
    /// because all three are optional.
    /// </summary>
    private TextBox? _textfeld;
    private Popup? _popup;
    private ListBox? _liste;

    /// <summary>
    /// Set while Text is copied from the field, so TextGeaendert neither writes it back nor starts
    /// a second search (FeldGeaendert searches itself).
    /// </summary>
    private bool _textVonFeld;
    /// <summary>
    /// Set while the control writes the field's text, so FeldGeaendert ignores the TextChanged
    /// event that write raises.
    /// </summary>
    private bool _feldSchreibt;
    /// <summary>
    /// Set while Text is written from a selection, a completion or Escape, so TextGeaendert does
    /// not refilter on that text.
    /// </summary>
    private bool _textVonWahl;
    /// <summary>
    /// Set while SelectedItem is chosen to match the text, so WahlGeaendert does not rewrite the
    /// text from the selection.
    /// </summary>
    private bool _wahlVonText;
    /// <summary>
    /// Set while the control itself changes the list's items or highlight, so ListeGewaehlt does
    /// not treat that as a user pick.
    /// </summary>
    private bool _listeSchreibt;
    /// <summary>
    /// Set by Setze for internal open/close and by Hebe for arrow-key highlighting; it skips the
    /// closing events and keeps ListeGewaehlt from closing the list.
    /// </summary>
    private bool _offenSchreibt;
    /// <summary>
    /// True only while the current search came from typing; only such a search opens the list when
    /// it finds hits.
    /// </summary>
    private bool _benutzerSuche;


    public AutoCompleteBox()
    {
        // Must be focusable so focus can land on the box itself and be passed on to the field by
        // FokusErhalten.
        Focusable = true;
        IsTabStop = false; // das FELD bekommt die Tab-Stelle

        // Announces the control as an editable combo box with a popup; Filtere keeps the help text
        // set to the current hit count.
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Kombinationsfeld;
        Automation.Zustand |= Wellavik.UI.Automation.AutomationZustand.HatPopup | Wellavik.UI.Automation.AutomationZustand.Editierbar;
        Automation.LiveSetting = Wellavik.UI.Automation.AutomationLiveSetting.Polite;
    }


    /// <summary>
    /// The default template is a Grid holding a TextBox named PART_TextBox and the popup built by
    /// Klappe.
    /// </summary>
    protected override ControlTemplate StandardVorlage => Standard;


    protected override AutomationPeer OnCreateAutomationPeer() => new Wellavik.UI.Automation.Peers.AutoCompleteBoxAutomationPeer(this);


    // ═══ Eigenschaften ════════════════════════════════════════════════════════════════════════


    /// <inheritdoc cref="TextProperty"/>
    public string Text { get => GetValue(TextProperty)!; set => SetValue(TextProperty, value); }


    /// <inheritdoc cref="ItemsSourceProperty"/>
    public IEnumerable? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }


    /// <inheritdoc cref="SelectedItemProperty"/>
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }


    /// <inheritdoc cref="FilterModeProperty"/>
    public AutoCompleteFilterMode FilterMode { get => GetValue(FilterModeProperty); set => SetValue(FilterModeProperty, value); }


    /// <inheritdoc cref="MinimumPrefixLengthProperty"/>
    public int MinimumPrefixLength { get => GetValue(MinimumPrefixLengthProperty); set => SetValue(MinimumPrefixLengthProperty, value); }


    /// <inheritdoc cref="MinimumPopulateDelayProperty"/>
    public TimeSpan MinimumPopulateDelay { get => GetValue(MinimumPopulateDelayProperty); set => SetValue(MinimumPopulateDelayProperty, value); }


    /// <summary>Der asynchrone Abfrager: bekommt den Suchtext und ein Abbruchsignal und liefert die Vorschläge, die dann als <see cref="ItemsSource"/> gesetzt werden. Setzen bricht einen laufenden Abruf ab.</summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>>? AsyncPopulator
    {
        get => _populator;
        // Any set, even of the same delegate, cancels the running fetch first, so a result from
        // the previous populator is never applied.
        set { BrichLaufAb(); _populator = value; }
    }
    private Func<string, CancellationToken, Task<IEnumerable<object>>>? _populator;


    /// <inheritdoc cref="IsTextCompletionEnabledProperty"/>
    public bool IsTextCompletionEnabled { get => GetValue(IsTextCompletionEnabledProperty); set => SetValue(IsTextCompletionEnabledProperty, value); }


    /// <inheritdoc cref="IsDropDownOpenProperty"/>
    public bool IsDropDownOpen { get => GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }


    /// <inheritdoc cref="MaxDropDownHeightProperty"/>
    public double MaxDropDownHeight { get => GetValue(MaxDropDownHeightProperty); set => SetValue(MaxDropDownHeightProperty, value); }


    /// <inheritdoc cref="PlaceholderTextProperty"/>
    public string? PlaceholderText { get => GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }


    /// <inheritdoc cref="MaxLengthProperty"/>
    public int MaxLength { get => GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }


    /// <inheritdoc cref="ItemTemplateProperty"/>
    public DataTemplate? ItemTemplate { get => GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }


    /// <summary>Der eigene Filter je Eintrag. Setzen schaltet die Art auf <see cref="AutoCompleteFilterMode.Custom"/>, null auf <see cref="AutoCompleteFilterMode.None"/>.</summary>
    public AutoCompleteFilterPredicate<object>? ItemFilter
    {
        get => _itemFilter;
        // Null switches to None even when a TextFilter is set, so that text filter is then ignored
        // until FilterMode is set back to Custom.
        set { _itemFilter = value; FilterMode = value is null ? AutoCompleteFilterMode.None : AutoCompleteFilterMode.Custom; }
    }
    private AutoCompleteFilterPredicate<object>? _itemFilter;


    /// <summary>Der eigene Filter auf dem Vergleichstext. Setzen schaltet die Art auf <see cref="AutoCompleteFilterMode.Custom"/>.</summary>
    public AutoCompleteFilterPredicate<string>? TextFilter
    {
        get => _textFilter;
        // Setting null leaves FilterMode unchanged; under Custom, Passt then uses ItemFilter or
        // lets every entry through.
        set { _textFilter = value; if (value is not null) FilterMode = AutoCompleteFilterMode.Custom; }
    }
    private AutoCompleteFilterPredicate<string>? _textFilter;


    /// <summary>Wie ein Eintrag zu seinem Vergleichstext kommt; ohne Setzen gilt <see cref="Textergaenzung.TextVon"/>.</summary>
    public Func<object, string>? TextSelector
    {
        get => _textSelector;
        // Re-reads all comparison texts of the current source at once but does not refilter; the
        // next search uses the new texts.
        set { _textSelector = value; MerkeTexte(); }
    }
    private Func<object, string>? _textSelector;


    /// <summary>Das Eingabefeld aus der Vorlage.</summary>
    public TextBox? Textfeld => _textfeld;


    /// <summary>Die Vorschlagsliste aus der Vorlage.</summary>
    public ListBox? Liste => _liste;


    /// <summary>Die aktuellen Treffer der Filterung.</summary>
    public IReadOnlyList<object> Vorschlaege => _treffer;


    // ═══ Aufbau ═══════════════════════════════════════════════════════════════════════════════


    /// <summary>Baut den aufklappenden Teil der Vorlage: Vorschlagsliste in einer Fläche in einem Popup unter dem Besitzer.</summary>
    public static Popup Klappe(VorlagenKontext k, Border? flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        // The list cannot take focus, so keyboard focus stays in the field while Hebe moves the
        // highlight.
        var liste = k.Teil("PART_SelectingItemsControl", new ListBox { Background = null, BorderThickness = default, Focusable = false });
        // These bindings tie the list's height and item template to the owning box's
        // MaxDropDownHeight and ItemTemplate.
        k.Binde(liste, FrameworkElement.MaxHeightProperty, MaxDropDownHeightProperty);
        k.Binde(liste, ItemsControl.ItemTemplateProperty, ItemTemplateProperty);
        // A caller-supplied surface keeps its own look; only the default Border gets bound to the
        // owner's background and border.
        if (flaeche is null)
        {
            flaeche = new Border();
            k.Binde(flaeche, Border.BackgroundProperty, BackgroundProperty);
            k.Binde(flaeche, Border.BorderBrushProperty, BorderBrushProperty);
            k.Binde(flaeche, Border.BorderThicknessProperty, BorderThicknessProperty);
        }
        flaeche.Child = liste;
        var klappe = k.Teil("PART_Popup", new Popup { StaysOpen = true, Child = flaeche, Placement = PlacementMode.Bottom });
        // Placing against the owner positions the popup under the whole box rather than under the
        // field alone.
        klappe.PlacementTarget = k.Besitzer;
        return klappe;
    }


    /// <summary>Nach jeder Vorlagenanwendung die Teile neu anknüpfen.</summary>
    protected override void OnApplyTemplate()
    {
        // The old parts are unhooked before the lookup so a replaced list or popup no longer calls
        // back and the old list lets go of _treffer.
        if (_liste is not null)
        {
            _liste.SelectionChanged -= ListeGewaehlt;
            _liste.ItemsSource = null;
        }
        if (_popup is not null)
            _popup.Closed -= PopupZu;

        // Parts are optional; with a part missing, the features that need it are skipped wherever
        // the field is checked for null.
        _textfeld = GetTemplateChild<TextBox>("PART_TextBox", required: false);
        _popup = GetTemplateChild<Popup>("PART_Popup", required: false);
        _liste = GetTemplateChild<ListBox>("PART_SelectingItemsControl", required: false);

        if (_textfeld is { } t)
        {
            t.PlaceholderText = WirksamerPlatzhalter;
            t.MaxLength = MaxLength;
            // Brings the new field up to Text under _feldSchreibt, so swapping templates starts no
            // search.
            if (t.Text != Text) { _feldSchreibt = true; try { t.Text = Text; } finally { _feldSchreibt = false; } }
        }
        if (_liste is { } l)
        {
            // The list shows _treffer itself; Filtere refills that same list in place instead of
            // assigning a new one.
            l.ItemsSource = _treffer;
            l.SelectionChanged += ListeGewaehlt;
        }
        if (_popup is { } p)
        {
            p.Closed += PopupZu;
            // The popup follows the property, so a drop-down opened before the template was
            // applied shows now.
            p.IsOpen = IsDropDownOpen;
        }
    }


    // ═══ Platzhalter ══════════════════════════════════════════════════════════════════════════


    /// <summary>Der Platzhaltertext, der ins Feld geht.</summary>
    private protected virtual string? WirksamerPlatzhalter => PlaceholderText;


    private protected void ZeigePlatzhalter()
    {
        // Reads the virtual WirksamerPlatzhalter, so a derived class's choice of placeholder wins
        // over PlaceholderText.
        if (_textfeld is { } t) t.PlaceholderText = WirksamerPlatzhalter;
    }


    // ═══ Tastatur ═════════════════════════════════════════════════════════════════════════════


    /// <summary>Vorverarbeitung einer Taste vor der gemeinsamen Behandlung; true heißt: erledigt.</summary>
    private protected virtual bool VorTaste(KeyEventArgs e) => false;


    /// <summary>Ob die Liste offen ist und einen hervorgehobenen Eintrag hat.</summary>
    private protected bool HatHervorgehobenen => IsDropDownOpen && _liste is { SelectedIndex: >= 0 };


    // ═══ Datenquelle → Treffer ════════════════════════════════════════════════════════════════


    /// <summary>Die größte Anzahl durchgesehener Einträge der Quelle.</summary>
    public const int MaxDurchsuchte = 100000;

    /// <summary>Die größte Anzahl Vorschläge.</summary>
    public const int MaxVorschlaege = 10000;

    /// <summary>Die größte Wartezeit in Millisekunden.</summary>
    public const int MaxVerzoegerung = 10000;


    /// <summary>
    /// Token source of the running async fetch, or null when none runs; BrichLaufAb cancels and
    /// disposes it, and Warte disposes it after a completed fetch.
    /// </summary>
    private CancellationTokenSource? _lauf;
    /// <summary>
    /// Created on the first delayed search and then reused; each keystroke restarts it, so one
    /// search runs after typing pauses.
    /// </summary>
    private DispatcherTimer? _verzoegerung;
    /// <summary>
    /// Completion flag for the pending delayed search; the last keystroke before the tick decides
    /// it.
    /// </summary>
    private bool _ergaenzenSpaeter;


    /// <summary>Gesetzt, während ein asynchroner Abruf seine Ergebnisse als Quelle setzt.</summary>
    private bool _quelleVomLauf;


    /// <summary>Übernimmt eine neue Datenquelle und folgt ihren Änderungen, falls sie diese meldet.</summary>
    private void QuelleGesetzt(IEnumerable? quelle)
    {
        // The old source is unhooked before the new one is hooked, so changes in a replaced
        // collection no longer reach this control.
        _abo?.Loese();
        // Only sources that report changes are followed; any other source is read again only when
        // MerkeTexte runs.
        _abo = quelle is INotifyCollectionChanged inkc ? new Weiterleitung(this, inkc) : null;
        MerkeTexte();
        // Refilters with the old search text only when the list is open or a filter has already
        // run; example: a source set before the first keystroke (_letzteAnzahl -1, closed) is just
        // cached. A source set by Warte is skipped because FuelleFertig filters right after.
        if (!_quelleVomLauf && (IsDropDownOpen || _letzteAnzahl >= 0)) FuelleNeu();
    }


    /// <summary>Merkt sich für jeden Eintrag seinen Vergleichstext.</summary>
    private void MerkeTexte()
    {
        var quelle = ItemsSource;
        int z = 0;
        if (quelle is not null)
        {
            // Collections give their count, capped at 100000; for other enumerables 16 is a
            // starting guess that the loop grows.
            int kapazitaet = quelle is ICollection k0 ? Math.Min(k0.Count, MaxDurchsuchte) : 16;
            // Reallocates when too small or more than four times too large with a floor of 64;
            // example: length 1000 with 100 needed gives new 100-slot arrays, while length 50 with
            // 20 needed keeps the arrays.
            if (_elemente.Length < kapazitaet || _elemente.Length > Math.Max(64, kapazitaet * 4))
            { _elemente = new object[kapazitaet]; _texte = new string[kapazitaet]; _anzahl = 0; }
            try
            {
                foreach (var e in quelle)
                {
                    // At most MaxDurchsuchte entries are read; the rest of the source is never
                    // seen by the filter.
                    if (z >= MaxDurchsuchte) break;
                    // Doubles from the current count, at least 16 and at most MaxDurchsuchte;
                    // example: full at 16 grows to 32.
                    if (z == _elemente.Length) { Array.Resize(ref _elemente, Math.Min(MaxDurchsuchte, Math.Max(16, z * 2))); Array.Resize(ref _texte, _elemente.Length); }
                    _elemente[z] = e!;
                    _texte[z] = TextVon(e!);
                    z++;
                }
            }
            catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { }
        }
        // Reste der vorigen Quelle freigeben
        if (z < _anzahl) { Array.Clear(_elemente, z, _anzahl - z); Array.Clear(_texte, z, _anzahl - z); }
        _anzahl = z;
    }


    private string TextVon(object element)
    {
        if (_textSelector is not null)
            try { return _textSelector(element); } catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { return null!; }
        return Textergaenzung.TextVon(element);
    }


    /// <summary>
    /// Reached through Weiterleitung on each collection change; it re-caches every entry but
    /// refilters only while the list is open.
    /// </summary>
    private void QuelleGeaendert()
    {
        MerkeTexte();
        if (IsDropDownOpen) FuelleNeu();
    }


    // ═══ Schreiben ════════════════════════════════════════════════════════════════════════════


    private void FeldGeaendert(RoutedEventArgs e)
    {
        // Only TextChanged from its own field counts, and not the echo of a write the control made
        // itself.
        if (e.Source == _textfeld && !_feldSchreibt && _textfeld is { } feld)
        {
            _textVonFeld = true;
            try { Text = feld.Text; } finally { _textVonFeld = false; }
            // Growing means longer than the last search text with the caret at the end; example:
            // "ber" to "berl" with caret 4 completes, while deleting to "be" does not.
            Suche(benutzer: true, gewachsen: feld.Text.Length > _suchText.Length && feld.CaretIndex == feld.Text.Length);
        }
    }


    private void TextGeaendert(string alt, string neu)
    {
        // Programmatic Text changes are pushed into the field with the caret at the end, guarded
        // so FeldGeaendert ignores them.
        if (!_textVonFeld && _textfeld is { } feld && feld.Text != neu)
        { _feldSchreibt = true; try { feld.Text = neu; feld.CaretIndex = neu.Length; } finally { _feldSchreibt = false; } }
        TextChanged?.Invoke(this, EventArgs.Empty);
        // Programmatic changes still refilter and pick an exact match, but as a non-user search
        // they never open the list.
        if (!_textVonFeld && !_textVonWahl)
            Suche(benutzer: false, gewachsen: false);
    }


    /// <summary>Startet die Suche, sofort oder nach der eingestellten Wartezeit. <paramref name="benutzer"/> unterscheidet die Eingabe des Benutzers vom programmatischen Setzen — nur jene klappt die Liste bei Treffern auf.</summary>
    private void Suche(bool benutzer, bool gewachsen)
    {
        int min = MinimumPrefixLength;
        // Below the minimum, or with -1, the search text and selection are cleared and the list
        // closes; example: minimum 2 and text "a". With minimum 0, empty text searches, and
        // StartsWith lets every entry through.
        if (min < 0 || Text.Length < min) { _suchText = ""; WaehleVomText(null); IsDropDownOpen = false; return; }
        // Stored in a field because the delayed tick and the async completion read it later in
        // FuelleFertig.
        _benutzerSuche = benutzer;
        // Waiting happens only when a dispatcher is current; without one the search runs at once
        // despite the delay.
        if (MinimumPopulateDelay > TimeSpan.Zero && Threading.Dispatcher.Aktuell is { } d)
        {
            _ergaenzenSpaeter = gewachsen && benutzer;
            _verzoegerung ??= Verzoegerung(d);
            _verzoegerung.Interval = MinimumPopulateDelay;
            // Stop then Start restarts the countdown; example: with 300 ms and a keystroke every
            // 100 ms, one search runs 300 ms after the last key.
            _verzoegerung.Stop();
            _verzoegerung.Start();
        }
        else Fuelle(gewachsen && benutzer);
    }


    private DispatcherTimer Verzoegerung(Threading.Dispatcher dispatcher)
    {
        var t = new DispatcherTimer(dispatcher, Threading.DispatcherPrioritaet.ContextIdle);
        // The timer stops itself on each tick, so each restart yields exactly one search.
        t.Tick += (_, _) => { t.Stop(); Fuelle(_ergaenzenSpaeter); };
        return t;
    }


    /// <summary>Quelle → Filter → (Ergänzung) → Auswahl → Aufklappen; mit Abfrager asynchron.</summary>
    private void Fuelle(bool ergaenzen)
    {
        // Captures the text now; Escape later restores exactly this value.
        _suchText = Text;
        // With a populator set, the Populating event is not raised and its cancel is not offered.
        if (_populator is { } p) { FuelleAsynchron(p, ergaenzen); return; }
        var args = new PopulatingEventArgs(_suchText);
        Populating?.Invoke(this, args);
        if (args.Cancel) return;
        FuelleFertig(ergaenzen);
    }


    private void FuelleFertig(bool ergaenzen)
    {
        Filtere();
        Populated?.Invoke(this, EventArgs.Empty);
        // Completion runs only for typing that grew the text and only if enabled; otherwise the
        // selection becomes the exact match or null.
        if (ergaenzen && IsTextCompletionEnabled) Ergaenze();
        else WaehleVomText(GenauerTreffer());
        // Opens only for user searches with hits and closes on zero hits; a programmatic search
        // with hits leaves the open state as it was.
        if (_benutzerSuche && _treffer.Count > 0) IsDropDownOpen = true;
        else if (_treffer.Count == 0) IsDropDownOpen = false;
    }


    private void FuelleAsynchron(Func<string, CancellationToken, Task<IEnumerable<object>>> populator, bool ergaenzen)
    {
        // The previous run is cancelled first, so only the newest fetch can apply its result.
        BrichLaufAb();
        var lauf = new CancellationTokenSource();
        _lauf = lauf;
        Task<IEnumerable<object>> aufgabe;
        // If the populator throws synchronously and the exception is swallowed, the new token
        // source is discarded and nothing else changes.
        try { aufgabe = populator(_suchText, lauf.Token); }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { if (_lauf == lauf) _lauf = null; lauf.Dispose(); return; }
        // Not awaited here; Warte handles its own failures and applies the result.
        _ = Warte(aufgabe, lauf, ergaenzen);
    }


    private async Task Warte(Task<IEnumerable<object>> aufgabe, CancellationTokenSource lauf, bool ergaenzen)
    {
        IEnumerable<object> quelle;
        try { quelle = await aufgabe; }
        catch (OperationCanceledException) when (lauf.IsCancellationRequested) { return; }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { return; }
        // The same check also discards results after the AsyncPopulator setter cancelled the run.
        if (_lauf != lauf || lauf.IsCancellationRequested) return; // ein neuerer Lauf ist gestartet
        // When EingabeVerwaltung.Von returns null for this control, the result is dropped and the
        // run is cancelled.
        if (Eingabe.EingabeVerwaltung.Von(this) is null)
        { BrichLaufAb(); return; }
        // The run is finished, so it is released here; a later BrichLaufAb finds no run to cancel.
        _lauf = null;
        lauf.Dispose();
        // The fetched entries replace ItemsSource; the flag keeps QuelleGesetzt from filtering, so
        // FuelleFertig filters once with the completion flag.
        _quelleVomLauf = true;
        try { ItemsSource = quelle; }
        finally { _quelleVomLauf = false; }
        FuelleFertig(ergaenzen);
    }


    private void BrichLaufAb()
    {
        var lauf = _lauf;
        if (lauf is null) return;
        // The field is cleared before Cancel, so Warte's identity check fails for this run even if
        // its task still completes.
        _lauf = null;
        lauf.Cancel();
        lauf.Dispose();
    }


    /// <summary>Die Quelle mit dem bisherigen Suchtext neu filtern; ohne Treffer geht die Liste zu.</summary>
    private void FuelleNeu()
    {
        // Applies the same prefix rule as Suche but leaves the selection alone and never opens the
        // list.
        if (MinimumPrefixLength < 0 || Text.Length < MinimumPrefixLength) return;
        Filtere();
        if (_treffer.Count == 0) IsDropDownOpen = false;
    }


    private void Filtere()
    {
        // The guard covers the clearing and refill, so the list's resulting selection changes are
        // not taken as picks.
        _listeSchreibt = true;
        try
        {
            _treffer.Leere();
            var suche = _suchText;
            var art = FilterMode;
            // Stops at MaxVorschlaege hits even when entries remain; at most _anzahl, itself
            // capped at MaxDurchsuchte, entries are tested.
            for (int i = 0; i < _anzahl && _treffer.Count < MaxVorschlaege; i++)
                if (Passt(art, suche, i)) _treffer.Fuege(_elemente[i]);
            // Melde runs once after the refill rather than once per added entry.
            _treffer.Melde();
        }
        finally { _listeSchreibt = false; }
        // Updates the help text only when the count changed or it is empty; example: 5 hits give
        // "5 " followed by the localized suggestions text, and 0 gives the no-hits text.
        if (_treffer.Count != _letzteAnzahl || Automation.Hilfetext.Length == 0)
            Automation.Hilfetext = _treffer.Count > 0 ? $"{_treffer.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Standardtexte.Text(Standardtext.Vorschlaege)}" : Standardtexte.Text(Standardtext.KeineTreffer);
        _letzteAnzahl = _treffer.Count;
    }


    /// <summary>Die Trefferzahl der letzten Filterung; -1, solange noch nicht gefiltert wurde.</summary>
    private int _letzteAnzahl = -1;


    private bool Passt(AutoCompleteFilterMode art, string suche, int i)
    {
        // An exception from a filter that Anwendung.MeldeAusnahme accepts counts as no match for
        // that entry.
        try
        {
            if (art == AutoCompleteFilterMode.Custom)
                return _itemFilter?.Invoke(suche, _elemente[i]) ?? _textFilter?.Invoke(suche, _texte[i]) ?? true;
            if (art == AutoCompleteFilterMode.None) return true;
            // A null comparison text is tested as "", which passes StartsWith and Contains only
            // for an empty search.
            var txt = (_texte[i] ?? "").AsSpan();
            // Only the case-sensitive modes compare ordinally with case; every other mode ignores
            // case, so StartsWith and StartsWithOrdinal behave the same here. Example: "Ber" vs
            // "berlin" passes StartsWith but not StartsWithCaseSensitive.
            bool gross = art is AutoCompleteFilterMode.StartsWithCaseSensitive or AutoCompleteFilterMode.StartsWithOrdinalCaseSensitive
                            or AutoCompleteFilterMode.ContainsCaseSensitive or AutoCompleteFilterMode.ContainsOrdinalCaseSensitive
                            or AutoCompleteFilterMode.EqualsCaseSensitive or AutoCompleteFilterMode.EqualsOrdinalCaseSensitive;
            var vgl = gross ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Modes not listed as StartsWith or Contains, the Equals modes, fall to a whole-text
            // comparison.
            return art switch
            {
                AutoCompleteFilterMode.StartsWith or AutoCompleteFilterMode.StartsWithCaseSensitive
                    or AutoCompleteFilterMode.StartsWithOrdinal or AutoCompleteFilterMode.StartsWithOrdinalCaseSensitive => txt.StartsWith(suche.AsSpan(), vgl),
                AutoCompleteFilterMode.Contains or AutoCompleteFilterMode.ContainsCaseSensitive
                    or AutoCompleteFilterMode.ContainsOrdinal or AutoCompleteFilterMode.ContainsOrdinalCaseSensitive => txt.Contains(suche.AsSpan(), vgl),
                _ => txt.Equals(suche.AsSpan(), vgl),
            };
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { return false; }
    }


    /// <summary>Ergänzt den Text um den Rest des ersten Treffers, der mit ihm beginnt, und markiert den ergänzten Teil.</summary>
    private void Ergaenze()
    {
        var suche = Text;
        for (int i = 0; i < _treffer.Count; i++)
        {
            var e = _treffer[i];
            var wert = TextVon(e);
            // Ignores case and the FilterMode, taking the first hit in list order; example: "ber"
            // with hits Bern, Berlin picks Bern, sets Text to "Bern" and highlights the trailing
            // "n".
            if (wert is not null && wert.StartsWith(suche, StringComparison.OrdinalIgnoreCase))
            {
                // Selecting first under the text guard keeps WahlGeaendert from writing the text a
                // second time.
                WaehleVomText(e);
                // A hit exactly as long as the typed text only selects the entry and leaves the
                // text alone.
                if (wert.Length > suche.Length && _textfeld is { } f)
                {
                    _textVonWahl = true; try { Text = wert; } finally { _textVonWahl = false; }
                    // Select must come after the Text write, because TextGeaendert moves the caret
                    // to the end and would drop the highlight.
                    _feldSchreibt = true; try { f.Text = wert; f.Select(suche.Length, wert.Length - suche.Length); } finally { _feldSchreibt = false; }
                }
                return;
            }
        }
        // No hit starts with the text, so any earlier selection is dropped.
        WaehleVomText(null);
    }


    /// <summary>
    /// Exact, case-sensitive match among the current hits only; an entry filtered out or beyond
    /// MaxVorschlaege is never found.
    /// </summary>
    private object? GenauerTreffer()
    {
        var suche = Text;
        for (int i = 0; i < _treffer.Count; i++)
            if (string.Equals(TextVon(_treffer[i]), suche, StringComparison.Ordinal))
                return _treffer[i];
        return null;
    }


    /// <summary>Setzt die Auswahl, ohne den Text daraus neu zu schreiben.</summary>
    private void WaehleVomText(object? element)
    {
        _wahlVonText = true;
        try { SelectedItem = element; } finally { _wahlVonText = false; }
    }


    private void WahlGeaendert(object? alt, object? neu)
    {
        // Selections not made from the text, such as clicks, arrow highlights or code, rewrite the
        // text; clearing the selection restores the search text.
        if (!_wahlVonText == true)
        {
            // A selected entry whose text is null writes an empty Text.
            var zeile = neu is not null ? TextVon(neu) ?? "" : _suchText;
            _textVonWahl = true; try { Text = zeile; } finally { _textVonWahl = false; }
            if (_textfeld is { } f) f.CaretIndex = f.Text.Length;
        }
        // Raised for every change, including matches made from the text, with empty arrays
        // standing for null.
        RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, neu is not null ? [neu] : [], alt is not null ? [alt] : []));
    }


    // ═══ Listenwahl ═══════════════════════════════════════════════════════════════════════════


    private void ListeGewaehlt(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores other senders, the control's own list writes and a deselection to -1.
        if (sender != _liste || _listeSchreibt || _liste is not { SelectedIndex: >= 0 } liste) return;
        // Set without the text guard, so Text follows the highlighted entry.
        SelectedItem = liste.SelectedItem;
        // Arrow keys run under _offenSchreibt, so the text only previews the entry and the list
        // stays open; a click goes on to Uebernimm.
        if (_offenSchreibt) return;
        Uebernimm();
    }


    /// <summary>Übernimmt die Auswahl: Liste zu, Schreibmarke ans Ende, Fokus ins Feld.</summary>
    private protected void Uebernimm()
    {
        IsDropDownOpen = false;
        if (_textfeld is { } f)
        {
            f.CaretIndex = f.Text.Length;
            // Focus returns to the field because the list itself cannot take focus.
            f.Focus();
        }
    }


    /// <summary>Verwirft die Auswahl und stellt den Suchtext wieder her.</summary>
    private protected void Breche()
    {
        // Order matters: the selection is dropped quietly, the search text is restored without
        // refiltering, then its exact match is reselected; example: "Bern" typed, arrow to Berlin,
        // Escape gives "Bern" with the Bern entry selected.
        WaehleVomText(null);
        _textVonWahl = true; try { Text = _suchText; } finally { _textVonWahl = false; }
        WaehleVomText(GenauerTreffer());
        IsDropDownOpen = false;
    }


    private void OffenGeaendert(bool offen)
    {
        // An internal set with no popup part stops here, so such opens and closes raise no events.
        if (_offenSchreibt && _popup is null) return;
        // Captured before any nested Setze call can change the guard.
        bool intern = _offenSchreibt;
        if (offen)
        {
            // An outside open with no hits (F4, Down or code) filters first; if that still finds
            // nothing it reverts to closed without the opening events.
            if (!_offenSchreibt && _treffer.Count == 0)
            {
                _benutzerSuche = false;
                Filtere();
                if (_treffer.Count == 0) { Setze(false); return; }
            }
            var oeffnen = new CancelEventArgs();
            DropDownOpening?.Invoke(this, oeffnen);
            if (oeffnen.Cancel) { Setze(false); return; }
            if (_popup is not null)
            {
                // The surface is made at least as wide as the box.
                if (_popup.Child is FrameworkElement flaeche) flaeche.MinWidth = Bounds.Width;
                _popup.IsOpen = true;
            }
            Automation.Zustand |= Wellavik.UI.Automation.AutomationZustand.Aufgeklappt;
            DropDownOpened?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Internal closes, such as PopupZu, skip the cancelable closing event.
        if (!intern)
        {
            var schliessen = new CancelEventArgs();
            DropDownClosing?.Invoke(this, schliessen);
            if (schliessen.Cancel) { Setze(true); return; }
        }
        if (_liste is { } l)
        {
            // Clearing the highlight makes the next Down start at index 0, since Hebe clamps -1 +
            // 1.
            _listeSchreibt = true;
            try { l.SelectedIndex = -1; } finally { _listeSchreibt = false; }
        }
        // The popup is closed only if it is still open.
        if (_popup is { IsOpen: true }) _popup.IsOpen = false;
        Automation.Zustand &= ~Wellavik.UI.Automation.AutomationZustand.Aufgeklappt;
        DropDownClosed?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>Setzt den Offen-Zustand von innen, ohne erneute Abfrage der Ereignisse.</summary>
    private void Setze(bool offen)
    {
        // The previous guard value is restored rather than reset, since OffenGeaendert can call
        // Setze while already inside Setze.
        bool vorher = _offenSchreibt;
        _offenSchreibt = true;
        try { IsDropDownOpen = offen; } finally { _offenSchreibt = vorher; }
    }


    private void PopupZu(object? sender, EventArgs e)
    {
        // When the popup closes itself, the property follows as an internal close, without the
        // cancelable event.
        if (IsDropDownOpen) Setze(false);
    }


    private void Taste(KeyEventArgs e)
    {
        if (e.Handled) return;
        // A derived class's VorTaste runs first and can take any key.
        if (VorTaste(e)) { e.Handled = true; return; }
        // F4 toggles in either state.
        if (e.Key == Key.F4) { IsDropDownOpen = !IsDropDownOpen; e.Handled = true; return; }
        if (!IsDropDownOpen)
        {
            // While closed only Down is used, opening the list; every other key passes on to the
            // field.
            if (e.Key != Key.Down) return;
            _benutzerSuche = false;
            IsDropDownOpen = true;
            e.Handled = true;
            return;
        }
        switch (e.Key)
        {
            case Key.Up:
            case Key.Down:
                Hebe(e.Key == Key.Down ? 1 : -1);
                break;
            case Key.Enter:
                Uebernimm();
                break;
            case Key.Escape:
                Breche();
                break;
            case Key.Tab:
                // Closes but leaves the key unhandled so focus still moves on.
                IsDropDownOpen = false;
                return;
            default:
                // Other keys stay unhandled so they keep reaching the field as typing.
                return;
        }
        e.Handled = true;
    }


    /// <summary>Verschiebt die Hervorhebung in der Liste um <paramref name="richtung"/>.</summary>
    private void Hebe(int richtung)
    {
        if (_liste is not { } liste || _treffer.Count == 0) return;
        // Clamped to the hits; example: from -1 Up gives 0, and Down on the last entry stays
        // there.
        int index = Math.Clamp(liste.SelectedIndex + richtung, 0, _treffer.Count - 1);
        // The guard makes ListeGewaehlt preview the entry without closing the list.
        _offenSchreibt = true;
        try { liste.SelectedIndex = index; } finally { _offenSchreibt = false; }
        liste.ScrollIntoView(_treffer[index]);
    }


    private void FokusErhalten(RoutedEventArgs e)
    {
        // Only focus on the box itself is forwarded; focus bubbling up from the field would
        // otherwise call Focus again.
        if (e.Source != this || _textfeld is not { } f) return;
        f.Focus();
        // An existing selection, such as a completion highlight, is kept.
        if (f.SelectionLength == 0) f.SelectAll();
    }


    private void FokusVerloren()
    {
        // Nothing happens while closed or when no focused element is known.
        if (!IsDropDownOpen || EingabeVerwaltung.Von(this)?.Fokus is not { } fokus) return;
        if (LiegtIn(fokus, this)) return;
        // The popup surface is checked on its own as well, so focus moving into the drop-down
        // keeps it open.
        if (_popup?.Child is { } flaeche && LiegtIn(fokus, flaeche)) return;
        IsDropDownOpen = false;
    }


    /// <summary>
    /// Walks VisualParent upward and answers false after MaxBaumTiefe steps even if the chain goes
    /// on.
    /// </summary>
    private static bool LiegtIn(Visual kind, Visual vorfahr)
    {
        int tiefe = 0;
        for (Visual? v = kind; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
            if (v == vorfahr) return true;
        return false;
    }


    /// <summary>Leitet Änderungen der Quelle weiter, ohne das Steuerelement am Leben zu halten.</summary>
    private sealed class Weiterleitung
    {
        /// <summary>
        /// A weak reference, so the source holding this handler does not keep the control alive.
        /// </summary>
        private readonly WeakReference<AutoCompleteBox> _ziel;
        private INotifyCollectionChanged? _quelle;


        public Weiterleitung(AutoCompleteBox ziel, INotifyCollectionChanged quelle)
        {
            _ziel = new WeakReference<AutoCompleteBox>(ziel);
            _quelle = quelle;
            quelle.CollectionChanged += Rufe;
        }


        /// <summary>
        /// Idempotent: the field is cleared first, so a second call does nothing.
        /// </summary>
        public void Loese()
        {
            var q = _quelle;
            _quelle = null;
            if (q is null) return;
            // A failing unsubscribe is passed to Anwendung.MeldeAusnahme and swallowed if it
            // returns true.
            try { q.CollectionChanged -= Rufe; } catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { }
        }


        private void Rufe(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Once the control has been collected, the next change notification unhooks this
            // forwarder.
            if (_ziel.TryGetTarget(out var box)) box.QuelleGeaendert();
            else Loese();
        }
    }
}

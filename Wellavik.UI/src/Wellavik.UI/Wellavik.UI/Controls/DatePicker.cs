using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Bindung;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Datumsfeld: ein TextBox mit Platzhalter, ein Knopf, und beim Klick ein Popup mit einem
/// <see cref="Calendar"/>. Wie bei WPF gibt es drei Dinge, die sich fast getrennt ändern lassen:
/// <see cref="SelectedDate"/> ist das gewählte Datum, <see cref="DisplayDate"/> der dargestellte
/// Monat, <see cref="Text"/> die zuletzt im Feld aufgenommene Eingabe. Gelesen wird <c>Text</c> nach
/// dem Kalenderformat des Feldes oder der Kultur.
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(SelectedDateChanged))]
public class DatePicker : Control, IKalenderBesitzer, IKlappenbesitzer
{
    private const int MaxUebernahmeTiefe = 8;

    /// <summary>Wird ausgelöst, wenn ein neues Datum gewählt wird, auch aus dem Feld.</summary>
    public static readonly RoutedEvent<SelectionChangedEventArgs> SelectedDateChangedEvent =
        EventManager.Register<SelectionChangedEventArgs>(nameof(SelectedDateChanged),
            RoutingStrategy.Bubble, typeof(DatePicker));

    /// <summary>Das gewählte Datum; <c>null</c> heißt: nichts gewählt.</summary>
    public static readonly WellavikProperty<DateTime?> SelectedDateProperty = WellavikProperty.Register<DatePicker, DateTime?>(
        nameof(SelectedDate), new PropertyMetadata<DateTime?>
        {
            Begrenzung = (o, w) => ((DatePicker)o).KoerziereWahl(w),
            Geaendert = (o, alt, neu) => ((DatePicker)o).WahlGeaendert(alt, neu)
        });

    /// <summary>Der dargestellte Monat; leer: heute (Fundament-Regel 33). Begrenzt auf Start/Ende.</summary>
    public static readonly WellavikProperty<DateTime> DisplayDateProperty = WellavikProperty.Register<DatePicker, DateTime>(
        nameof(DisplayDate), new PropertyMetadata<DateTime>(DateTime.MinValue)
        {
            Begrenzung = (o, w) => w == DateTime.MinValue ? w
                : Kalenderregeln.KoerziereAnzeige(w, ((DatePicker)o).DisplayDateStart, ((DatePicker)o).DisplayDateEnd)
        });

    /// <summary>Früheste anzeigbare Zeit.</summary>
    public static readonly WellavikProperty<DateTime?> DisplayDateStartProperty = WellavikProperty.Register<DatePicker, DateTime?>(
        nameof(DisplayDateStart), new PropertyMetadata<DateTime?>
        {
            Begrenzung = (o, w) => Kalenderregeln.KoerziereStart(w, ((DatePicker)o).SelectedDate),
            Geaendert = (o, _, _) => ((DatePicker)o).GrenzeGeaendert()
        });

    /// <summary>Späteste anzeigbare Zeit.</summary>
    public static readonly WellavikProperty<DateTime?> DisplayDateEndProperty = WellavikProperty.Register<DatePicker, DateTime?>(
        nameof(DisplayDateEnd), new PropertyMetadata<DateTime?>
        {
            Begrenzung = (o, w) => Kalenderregeln.KoerziereEnde(w, ((DatePicker)o).DisplayDateStart, ((DatePicker)o).SelectedDate),
            Geaendert = (o, _, _) => ((DatePicker)o).GrenzeGeaendert()
        });

    /// <summary>Ob die Kalenderklappe offen ist. Ein gesperrtes Feld hält sie geschlossen.</summary>
    public static readonly WellavikProperty<bool> IsDropDownOpenProperty = WellavikProperty.Register<DatePicker, bool>(
        nameof(IsDropDownOpen), new PropertyMetadata<bool>(false)
        {
            // nicht offen lassen, solange das Feld gesperrt ist
            Begrenzung = (o, w) => w && !((DatePicker)o).IsEnabled ? false : w,
            Geaendert = (o, _, neu) => ((DatePicker)o).OffenGeaendert(neu)
        });

    /// <summary>Ob der heutige Tag im Kalender hervorgehoben wird.</summary>
    public static readonly WellavikProperty<bool> IsTodayHighlightedProperty = WellavikProperty.Register<DatePicker, bool>(
        nameof(IsTodayHighlighted), new PropertyMetadata<bool>(true));

    /// <summary><c>null</c> heißt: der erste Wochentag des Kalenderformats.</summary>
    public static readonly WellavikProperty<DayOfWeek?> FirstDayOfWeekProperty = WellavikProperty.Register<DatePicker, DayOfWeek?>(
        nameof(FirstDayOfWeek), new PropertyMetadata<DayOfWeek?>(null)
        {
            Validierung = w => w is null || Enum.IsDefined(w.Value)
        });

    /// <summary>Das Format, in dem <c>Text</c> zum gewählten Datum gebaut wird.</summary>
    public static readonly WellavikProperty<DatePickerFormat> SelectedDateFormatProperty = WellavikProperty.Register<DatePicker, DatePickerFormat>(
        nameof(SelectedDateFormat), new PropertyMetadata<DatePickerFormat>(DatePickerFormat.Short)
        {
            Validierung = w => w <= DatePickerFormat.Custom,
            Geaendert = (o, _, _) => ((DatePicker)o).FormatGeaendert()
        });

    /// <summary>Nur bei <c>Custom</c> verwendet. Bei <c>Short</c> und <c>Long</c> kommt das Kalenderformat des Feldes zum Zug.</summary>
    public static readonly WellavikProperty<string?> CustomDateFormatProperty = WellavikProperty.Register<DatePicker, string?>(
        nameof(CustomDateFormat), new PropertyMetadata<string?>(null)
        {
            Geaendert = (o, _, _) => ((DatePicker)o).FormatGeaendert()
        });

    /// <summary>Der Platzhalter im leeren Feld; nichts heißt: „Datum wählen“.</summary>
    public static readonly WellavikProperty<string?> PlaceholderTextProperty = WellavikProperty.Register<DatePicker, string?>(
        nameof(PlaceholderText), new PropertyMetadata<string?>(null)
        {
            Geaendert = (o, _, _) => ((DatePicker)o).AktualisierePlatzhalter()
        });

    /// <summary>Was im Feld steht: was getippt wurde oder das gewählte Datum als Text.</summary>
    public static readonly WellavikProperty<string> TextProperty = WellavikProperty.Register<DatePicker, string>(
        nameof(Text), new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? "",
            Geaendert = (o, _, neu) => ((DatePicker)o).TextGeaendert(neu)
        });

    /// <summary>Das Kalenderformat des Datumsfeldes; <c>null</c> folgt <c>Kalenderformat.Aktuell</c>.</summary>
    public static readonly WellavikProperty<Kalenderformat?> KalenderformatProperty = WellavikProperty.Register<DatePicker, Kalenderformat?>(
        nameof(Kalenderformat), new PropertyMetadata<Kalenderformat?>(null)
        {
            Geaendert = (o, _, _) => ((DatePicker)o).FormatGeaendert()
        });

    /// <summary>Eine Sperrlogik, parallel zu <c>BlackoutDates</c>. Tage, die sie nur
    /// verneint, bleiben erlaubt.</summary>
    public static readonly WellavikProperty<Func<DateTime, bool>?> IstGesperrtProperty = WellavikProperty.Register<DatePicker, Func<DateTime, bool>?>(
        nameof(IstGesperrt), new PropertyMetadata<Func<DateTime, bool>?>(null));

    /// <summary>Ob das Textfeld den Fokus hat; steuert die Sichtbarkeit des Platzhalters.</summary>
    private static readonly WellavikPropertyKey<bool> TextfeldFokusKey =
        WellavikProperty.RegisterReadOnly<DatePicker, bool>("TextfeldFokus", null);

    internal static readonly WellavikProperty<bool> TextfeldFokusProperty = TextfeldFokusKey.Property;

    /// <summary>Der Platzhalter für's Textfeld: abgeleitet aus <c>PlaceholderText</c>.</summary>
    private static readonly WellavikPropertyKey<string> PlatzhalterAnzeigeKey =
        WellavikProperty.RegisterReadOnly<DatePicker, string>("PlatzhalterAnzeige", null);

    internal static readonly WellavikProperty<string> PlatzhalterAnzeigeProperty = PlatzhalterAnzeigeKey.Property;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DatePicker>((_, k) =>
    {
        var text = k.Teil<TextBox>("PART_Text", new TextBox());
        k.Binde(text, BackgroundProperty, BackgroundProperty);
        k.Binde(text, BorderBrushProperty, BorderBrushProperty);
        k.Binde(text, BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(text, PaddingProperty, PaddingProperty);

        var platzhalter = k.Teil<TextBlock>("PART_Platzhalter", new TextBlock
        {
            // fängt keine Mausklicks ab, die dem Textfeld gelten
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        });
        k.Binde(platzhalter, TextBlock.TextProperty, PlatzhalterAnzeigeProperty);
        k.Binde(platzhalter, VisibilityProperty,
            (Func<Control, Visibility>)(c => ((DatePicker)c).PlatzhalterSichtbar ? Visibility.Visible : Visibility.Hidden),
            null, TextProperty, TextfeldFokusProperty);

        var knopf = k.Teil<Button>("PART_Knopf", new Button
        {
            Focusable = false,
            Width = 28,
            Content = new PathIcon { Data = Symbole.Kalender, Width = 16, Height = 16 }
        });
        DockPanel.SetDock(knopf, Dock.Right);

        var feld = new Grid();
        feld.Children.Add(text);
        feld.Children.Add(platzhalter);

        var zeile = new DockPanel();
        zeile.Children.Add(knopf);
        zeile.Children.Add(feld);

        feld.Children.Add(Klappe(k));
        return zeile;
    });

    private TextBox? _text;
    private Button? _knopf;
    private Kalenderklappe? _klappe;
    private int _intern;
    private int _uebernahmeTiefe;
    private string? _zuletztUebernommen;
    private object? _eigeneQuickInfo;
    private bool _quickInfoVonUns;
    private bool _sperrenVeraltet;
    private bool _fokusNachBau;

    static DatePicker()
    {
        // Den Fokus nimmt das Textfeld, nicht das Feld selbst.
        FocusableProperty.OverrideMetadata(typeof(DatePicker), false);

        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DatePicker), PreviewKeyDownEvent,
            (s, e) => ((DatePicker)s).TasteRunter(e));
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DatePicker), GotFocusEvent,
            (s, e) => ((DatePicker)s).FokusWechsel(e.Source, true),
            true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DatePicker), LostFocusEvent,
            (s, e) => ((DatePicker)s).FokusWechsel(e.Source, false),
            true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DatePicker), TextBoxBase.TextChangedEvent,
            (s, e) => ((DatePicker)s).FeldTextGeaendert(e),
            true);
    }

    /// <summary>Legt das Datumsfeld an. <c>BlackoutDates</c> wird einmal angelegt; <c>Text</c> und
    /// <c>SelectedDate</c> bleiben leer. Das Feld folgt danach Änderungen des aktuellen Kalenderformats.</summary>
    public DatePicker()
    {
        Automation.Rolle = AutomationRolle.Datumsfeld;
        Automation.Aktionen = AutomationAktionen.AufZuklappen | AutomationAktionen.WertSetzen;

        BlackoutDates = [];
        BlackoutDates.Anmelden(this);

        // Wird das Feld gesperrt, schließt sich die Klappe.
        Abonniere(IsEnabledProperty, () => CoerceValue(IsDropDownOpenProperty));

        AktualisierePlatzhalter();
        Kalenderformat.AktuellGeaendert += SprachFormatGeaendert;
    }

    // ------------------------------------------------------------------ öffentliche Eigenschaften

    /// <summary>Das gewählte Datum; <c>null</c> heißt: nichts gewählt. Ein Datum, das nach
    /// <see cref="BlackoutDates"/> gesperrt ist, lässt sich nicht in <c>SelectedDate</c> setzen
    /// (<see cref="ArgumentOutOfRangeException"/>).</summary>
    public DateTime? SelectedDate
    {
        get => GetValue(SelectedDateProperty);
        set
        {
            if (value is { } tag && !Kalenderregeln.IstWaehlbar(tag, BlackoutDates))
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Der Tag ist gesperrt.");
            }

            var alt = GetValue(SelectedDateProperty);
            SetValue(SelectedDateProperty, value);
            if (alt == GetValue(SelectedDateProperty))
            {
                // Die Wahl blieb gleich; im geänderten Fall richtet WahlGeaendert
                // LoescheFehler + ZeigeWert aus.
                LoescheFehler();
                ZeigeWert();
            }
        }
    }

    /// <summary>Der dargestellte Monat; nicht gesetzt: <see cref="Kalenderdienst.Heute"/>.
    /// Geclippt auf <see cref="DisplayDateStart"/>/<see cref="DisplayDateEnd"/>.</summary>
    public DateTime DisplayDate
    {
        get
        {
            var wert = GetValue(DisplayDateProperty);
            return wert == DateTime.MinValue ? Kalenderdienst.Heute : wert;
        }
        set => SetValue(DisplayDateProperty, value);
    }

    /// <summary>Frühestes anzeigbares Datum; <c>null</c> heißt: keine Untergrenze.</summary>
    public DateTime? DisplayDateStart
    {
        get => GetValue(DisplayDateStartProperty);
        set => SetValue(DisplayDateStartProperty, value);
    }

    /// <summary>Spätestes anzeigbares Datum; <c>null</c> heißt: keine Obergrenze.</summary>
    public DateTime? DisplayDateEnd
    {
        get => GetValue(DisplayDateEndProperty);
        set => SetValue(DisplayDateEndProperty, value);
    }

    /// <summary>Ob die Kalenderklappe offen ist. Die Klappe öffnet sich erst, wenn die
    /// Vorlage gebaut ist; ein vorher gesetzter Wert greift beim Bauen.</summary>
    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    /// <summary>Ob der heutige Tag im Kalender hervorgehoben wird.</summary>
    public bool IsTodayHighlighted
    {
        get => GetValue(IsTodayHighlightedProperty);
        set => SetValue(IsTodayHighlightedProperty, value);
    }

    /// <summary>Der Wochentag, mit dem die Woche beginnt; nicht gesetzt: <see cref="Kalenderformat.ErsterWochentag"/>.</summary>
    public DayOfWeek FirstDayOfWeek
    {
        get => GetValue(FirstDayOfWeekProperty) ?? Format.ErsterWochentag;
        set => SetValue(FirstDayOfWeekProperty, (DayOfWeek?)value);
    }

    /// <summary>Das Anzeigeformat für <c>Text</c>.</summary>
    public DatePickerFormat SelectedDateFormat
    {
        get => GetValue(SelectedDateFormatProperty);
        set => SetValue(SelectedDateFormatProperty, value);
    }

    /// <summary>Das eigene Format, wenn <c>SelectedDateFormat</c> <c>Custom</c> ist; sonst wird es
    /// nicht benutzt.</summary>
    public string? CustomDateFormat
    {
        get => GetValue(CustomDateFormatProperty);
        set => SetValue(CustomDateFormatProperty, value);
    }

    /// <summary>Der Platzhalter im leeren Feld; leer heißt: „Datum wählen“.</summary>
    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>Der Text im Feld: das, was getippt wurde, oder das gewählte Datum. Ob der Text ein
    /// Datum ist, stellt sich erst beim Übernehmen heraus.</summary>
    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Das Kalenderformat des Datumsfeldes; <c>null</c> heißt: die Kultur der Anwendung.</summary>
    public Kalenderformat? Kalenderformat
    {
        get => GetValue(KalenderformatProperty);
        set => SetValue(KalenderformatProperty, value);
    }

    /// <summary>Eine Sperrlogik parallel zu <c>BlackoutDates</c>: bleibt <c>null</c>, fehlt die Sperrlogik.</summary>
    public Func<DateTime, bool>? IstGesperrt
    {
        get => GetValue(IstGesperrtProperty);
        set => SetValue(IstGesperrtProperty, value);
    }

    /// <summary>Die gesperrten Tage; beim Öffnen der Klappe werden sie in deren Kalender übernommen.</summary>
    public CalendarBlackoutDatesCollection BlackoutDates { get; }

    /// <summary>Das Textfeld im Feld; <c>null</c>, solange keine Vorlage gebaut ist.</summary>
    public TextBox? Textfeld => _text;

    /// <summary>Der Knopf zum Aufklappen; <c>null</c>, solange keine Vorlage gebaut ist.</summary>
    public Button? Knopf => _knopf;

    /// <summary>Der Kalender in der Klappe; <c>null</c>, wenn die Klappe nicht gebaut ist.</summary>
    public Calendar? Kalender => _klappe?.Kalender;

    /// <summary>Wird ausgelöst, wenn ein neues Datum gewählt wird, auch aus dem Feld.</summary>
    public event RoutedEventHandler<SelectionChangedEventArgs> SelectedDateChanged
    {
        add => AddHandler(SelectedDateChangedEvent, value);
        remove => RemoveHandler(SelectedDateChangedEvent, value);
    }

    /// <summary>Wird ausgelöst, wenn sich die Kalenderklappe geöffnet hat.</summary>
    public event EventHandler? CalendarOpened;

    /// <summary>Wird ausgelöst, wenn sich die Kalenderklappe geschlossen hat.</summary>
    public event EventHandler? CalendarClosed;

    /// <summary>Wird ausgelöst, wenn sich ein eingegebenes Datum nicht übernehmen lässt: nicht
    /// erkannt oder unzulässig.</summary>
    public event EventHandler<DatePickerDateValidationErrorEventArgs>? DateValidationError;

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new DatePickerAutomationPeer(this);

    // ----------------------------------------------------------------------- Vorlage und Klappe

    /// <summary>Baut die Kalenderklappe in der Vorlage eines Datumsfelds und bindet ihren Kalender
    /// an dessen Eigenschaften.</summary>
    /// <param name="k">Die Vorlagenbindung, aus der die Vorlage der Klappe gebaut wird.</param>
    /// <param name="flaeche">Die Fläche, auf der die Klappe liegt; <c>null</c> für die Standardfläche.</param>
    public static Popup Klappe(VorlagenKontext k, Border? flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        if (k.Besitzer is not DatePicker besitzer)
        {
            throw new InvalidOperationException("Die Klappe baut sich nur in der Vorlage eines DatePicker.");
        }

        var klappe = Kalenderklappe.Baue(k, besitzer, flaeche);

        // Der Kalender der Klappe folgt den Grenzen, dem Kalenderformat und der Sperrlogik des Datumsfelds.
        k.Binde(klappe.Kalender, Calendar.DisplayDateStartProperty, DisplayDateStartProperty);
        k.Binde(klappe.Kalender, Calendar.DisplayDateEndProperty, DisplayDateEndProperty);
        k.Binde(klappe.Kalender, Calendar.FirstDayOfWeekProperty, FirstDayOfWeekProperty);
        k.Binde(klappe.Kalender, Calendar.IsTodayHighlightedProperty, IsTodayHighlightedProperty);
        k.Binde(klappe.Kalender, Calendar.KalenderformatProperty, KalenderformatProperty);
        k.Binde(klappe.Kalender, Calendar.IstGesperrtProperty, IstGesperrtProperty);

        // Der Besitzer merkt sich die Klappe.
        besitzer.KlappeGebaut(klappe);

        return klappe.Popup;
    }

    // ---------------------------------------------------------------------- Format und Kultur

    /// <summary>Das verwendete Kalenderformat: das gesetzte, sonst <see cref="Kalenderformat.Aktuell"/>.</summary>
    internal Kalenderformat Format => Kalenderformat ?? Controls.Kalenderformat.Aktuell;

    internal bool PlatzhalterSichtbar => Text.Length == 0 && GetValue(TextfeldFokusProperty) is false;

    internal string? Platzhalter => GetValue(PlatzhalterAnzeigeProperty);
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_knopf is not null)
        {
            _knopf.Click -= KnopfGeklickt;
        }

        var hattenFokus = _fokusNachBau;
        _fokusNachBau = false;

        _text = GetTemplateChild<TextBox>("PART_Text", required: true);
        _knopf = GetTemplateChild<Button>("PART_Knopf");

        if (_knopf is not null)
        {
            _knopf.Click += KnopfGeklickt;
            _knopf.Automation.Zustand |= AutomationZustand.HatPopup;
            _knopf.Automation.Name = Standardtexte.Text(Standardtext.KalenderOeffnen);
        }

        if (_text is not null)
        {
            // Das neue Textfeld übernimmt den Text, ohne eine Übernahme auszulösen.
            _intern++;
            try
            {
                if (_text.Text != Text)
                {
                    _text.Text = Text;
                }
            }
            finally
            {
                _intern--;
            }

            // Ein Fehler, der vor dem Bau gemeldet wurde, auch am neuen Textfeld zeigen.
            var fehler = Validation.GetFehler(this);
            if (fehler is not null)
            {
                Validation.Setze(_text, fehler);
            }

            // Fokus, der beim Schließen der Klappe nicht gesetzt werden konnte, aufs neue Textfeld legen.
            if (hattenFokus)
            {
                _text.Focus();
            }
        }

        if (IsDropDownOpen)
        {
            OeffneKlappe();
        }
    }

    /// <summary>Merkt sich die neu gebaute Kalenderklappe und löst die alte.</summary>
    internal void KlappeGebaut(Kalenderklappe klappe)
    {
        _klappe?.Loese();
        _klappe = klappe;
        // Vorhandene Sperren müssen erst in den neuen Kalender übernommen werden.
        _sperrenVeraltet = BlackoutDates.Count > 0;
    }

    // --------------------------------------------------------------------------------- Klappen

    void IKlappenbesitzer.KlappeZu()
    {
        if (IsDropDownOpen)
        {
            SetValue(IsDropDownOpenProperty, false);
        }
    }

    void IKlappenbesitzer.TagGewaehlt(DateTime tag)
    {
        if (Pruefe(tag) is not null)
        {
            // Nach WPF ändert ein gesperrter Klick am `Calendar` nichts: kein SelectedDate,
            // kein DateValidationError, die Klappe bleibt offen.
            return;
        }

        LoescheFehler();
        ZeigeDatum(tag);
        SetValue(SelectedDateProperty, (DateTime?)tag);
        if (IsDropDownOpen)
        {
            SetValue(IsDropDownOpenProperty, false);
        }
    }

    private void KnopfGeklickt(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, _knopf))
        {
            return;
        }

        IsDropDownOpen = !IsDropDownOpen;
    }

    private void OffenGeaendert(bool offen)
    {
        Automation.Zustand = offen
            ? (Automation.Zustand & ~AutomationZustand.Aufgeklappt) | AutomationZustand.Aufgeklappt
            : Automation.Zustand & ~AutomationZustand.Aufgeklappt;

        if (offen)
        {
            // Was vor dem Öffnen noch im Feld stand, wird zuerst übernommen; schließt das
            // die Klappe wieder, bleibt sie zu.
            UebernimmWennGeaendert();

            if (!IsDropDownOpen)
            {
                return;
            }

            OeffneKlappe();
        }
        else
        {
            SchliesseKlappe();
        }

        try
        {
            if (offen) CalendarOpened?.Invoke(this, EventArgs.Empty);
            else CalendarClosed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        { // Ausnahmen der Handler werden gemeldet, nicht weitergereicht.
        }
    }

    private void OeffneKlappe()
    {
        if (_klappe is not { IstGeloest: false })
        {
            return;
        }

        // Sperren, die erst nach dem Anhang dazukamen, in den Kalender übernehmen, bevor die
        // Klappe sich zeigt.
        if (_sperrenVeraltet)
        {
            SperrenAbgleichen();
        }

        _klappe.Oeffne(DisplayDate, SelectedDate);
    }

    private void SchliesseKlappe()
    {
        _klappe?.Schliesse();

        // Lag der Fokus in der Klappe oder nirgends, kehrt er ins Textfeld zurück; liegt er
        // anderswo, bleibt er dort. Die Klappe ist ein Popup, daher wird ihr eigener Baum geprüft.
        var fokus = EingabeVerwaltung.Von(this)?.Fokus;
        if (fokus is not null)
        {
            var flaeche = _klappe?.Popup.Child;
            if (flaeche is null || !IstIn(fokus, flaeche))
            {
                return;
            }
        }

        if (_text is null || !_text.Focus())
        {
            _fokusNachBau = true;
        }
    }

    /// <summary>Prüft, ob <paramref name="kind"/> im Visual-Baum <paramref name="vorfahr"/> selbst ist
    /// oder darunter liegt, höchstens <c>MaxBaumTiefe</c> Ebenen weit.</summary>
    private static bool IstIn(Visual kind, Visual vorfahr)
    {
        var tiefe = 0;
        for (Visual? normal = kind; normal is not null && tiefe < MaxBaumTiefe; normal = normal.VisualParent, tiefe++)
        {
            if (ReferenceEquals(normal, vorfahr))
            {
                return true;
            }
        }

        return false;
    }

    // ------------------------------------------------------------------------------- Eingabe

    // F4 und Alt+Unten/Alt+Oben klappen den Kalender auf und zu wie bei WPF; Enter im Textfeld
    // übernimmt die Eingabe.
    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        var alt = (e.Modifikatoren & ModifierKeys.Alt) != 0;
        if (e.Key == Key.F4
            || (alt && e.Key is Key.Up or Key.Down))
        {
            IsDropDownOpen = !IsDropDownOpen;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && e.Modifikatoren == 0 && ReferenceEquals(e.Source, _text))
        {
            UebernimmWennGeaendert(fehlertextNeu: true);
        }
    }

    private void FokusWechsel(object? quelle, bool erhalten)
    {
        if (_text is null || !ReferenceEquals(quelle, _text))
        {
            return;
        }

        // Den Fokus des Textfelds für den Platzhalter festhalten.
        SetValue(TextfeldFokusKey, erhalten);

        if (!erhalten)
        {
            UebernimmWennGeaendert();
        }
    }

    /// <summary>Übernimmt den Feldtext, wenn seit der letzten Übernahme etwas anderes darin steht;
    /// mit <paramref name="fehlertextNeu"/> auch einen unveränderten Text, solange ein Fehler gemeldet ist.</summary>
    internal void UebernimmWennGeaendert(bool fehlertextNeu = false)
    {
        if (_zuletztUebernommen == Text && (!fehlertextNeu || Validation.GetFehler(this) is null))
        {
            return;
        }

        Uebernimm();
    }

    private void FeldTextGeaendert(RoutedEventArgs e)
    {
        if (_intern > 0 || _text is null || !ReferenceEquals(e.Source, _text))
        {
            return;
        }

        _intern++;
        try
        {
            SetValue(TextProperty, _text.Text);
        }
        finally
        {
            _intern--;
        }
    }

    /// <summary>Übernimmt <c>Text</c> als <c>SelectedDate</c>, wie ein Klick in der Klappe.
    /// Ist der Text kein Datum oder der Tag unzulässig, bleibt <c>SelectedDate</c> und ein Fehler
    /// wird gemeldet.</summary>
    internal void Uebernimm()
    {
        PruefeZugriff();

        // Handler, die Text erneut setzen, führen hierher zurück; die Tiefe ist begrenzt.
        if (_uebernahmeTiefe >= MaxUebernahmeTiefe)
        {
            return;
        }

        _uebernahmeTiefe++;
        try
        {
            var text = Text;
            _zuletztUebernommen = text;

            if (string.IsNullOrWhiteSpace(text))
            {
                LoescheFehler();
                ZeigeDatum(null);
                SetValue(SelectedDateProperty, (DateTime?)null);
                return;
            }

            // Gelesen wird nach dem Kalenderformat; ein eigenes CustomDateFormat gibt das Muster vor.
            var kalenderformat = Format;
            var ergebnis = Datumsleser.LiesDatumNachMuster(
                text.AsSpan(), kalenderformat, OrdnungsMuster(), Kalenderdienst.Heute, out var tag);

            if (!ergebnis.Gelungen)
            {
                Fehler(ergebnis.Text, new FormatException($"„{Kuerze(text)}“ ist kein Datum (Stelle {ergebnis.Stelle})."),
                    text);
            }
            else
            {
                var sperre = Pruefe(tag);
                if (sperre is { } grund)
                {
                    // Vollständig geparst, aber dieser Tag ist hier unzulässig: Fehlermeldung,
                    // SelectedDate bleibt.
                    Fehler(Standardtexte.Text(grund),
                        new ArgumentOutOfRangeException(nameof(text), grund == Standardtext.DatumGesperrt
                            ? "Das Datum ist gesperrt."
                            : "Das Datum liegt ausserhalb des erlaubten Bereichs."), text);
                }
                else
                {
                    LoescheFehler();
                    ZeigeDatum(tag);
                    SetValue(SelectedDateProperty, (DateTime?)tag);
                }
            }
        }
        finally
        {
            _uebernahmeTiefe--;
        }
    }

    private static string Kuerze(string text) => text.Length <= 40 ? text
        : string.Concat(text.AsSpan(0, char.IsHighSurrogate(text[39]) ? 39 : 40), "…");

    /// <summary>Prüft, ob der Tag gewählt werden darf: <c>null</c>, wenn ja, sonst der Grund.
    /// Unzulässig sind Tage vor <see cref="DisplayDateStart"/> oder nach <see cref="DisplayDateEnd"/>
    /// und Tage, die nach <see cref="BlackoutDates"/> oder <see cref="IstGesperrt"/> gesperrt sind.</summary>
    private Standardtext? Pruefe(DateTime tag)
    {
        tag = tag.Date;
        if (DisplayDateStart is { } fruehster && tag < fruehster.Date
            || DisplayDateEnd is { } spaetester && tag > spaetester.Date)
        {
            return Standardtext.DatumAusserhalbBereich;
        }

        if (BlackoutDates.Contains(tag))
        {
            return Standardtext.DatumGesperrt;
        }

        if (IstGesperrt is { } sperren)
        {
            try
            {
                if (sperren(tag))
                {
                    return Standardtext.DatumGesperrt;
                }
            }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
            {
                // Eine Ausnahme der Sperrlogik wird gemeldet; der Tag gilt dann als frei.
            }
        }

        return null;
    }

    private void Fehler(string meldung, Exception ausnahme, string text)
    {
        Validation.Setze(this, meldung);
        if (_text is not null)
        {
            Validation.Setze(_text, meldung);
        }

        // Die Fehlermeldung als Quick-Info zeigen; die vorige wird gemerkt und beim Löschen
        // des Fehlers wiederhergestellt.
        if (!_quickInfoVonUns)
        {
            _eigeneQuickInfo = ToolTipService.GetToolTip(this);
        }
        _quickInfoVonUns = true;
        ToolTipService.SetToolTip(this, meldung);

        var ereignis = DateValidationError;
        if (ereignis is null)
        {
            return;
        }

        var ereignisArgs = new DatePickerDateValidationErrorEventArgs(ausnahme, text);
        foreach (var empfaenger in ereignis.GetInvocationList())
        {
            try
            {
                ((EventHandler<DatePickerDateValidationErrorEventArgs>)empfaenger)(this, ereignisArgs);
            }
            catch (Exception handlerAusnahme) when (Anwendung.MeldeAusnahme(handlerAusnahme))
            {
            }
        }
    }

    private void LoescheFehler()
    {
        if (_quickInfoVonUns)
        {
            _quickInfoVonUns = false;
            ToolTipService.SetToolTip(this, _eigeneQuickInfo);
            _eigeneQuickInfo = null;
        }

        // Nur zurücksetzen, was gesetzt ist.
        if (Validation.GetFehler(this) is not null)
        {
            Validation.Setze(this, null);
        }

        if (_text is not null && Validation.GetFehler(_text) is not null)
        {
            Validation.Setze(_text, null);
        }
    }

    // --------------------------------------------------------------------------------- Format

    /// <summary>Das Muster fürs Rückparsen: nur ein eigenes Custom-Format, sonst nichts; dann liest
    /// der Datumsleser nach dem Kalenderformat.</summary>
    private string? OrdnungsMuster() =>
        SelectedDateFormat == DatePickerFormat.Custom && CustomDateFormat is { Length: > 0 } eigenes
            ? eigenes
            : null;

    /// <summary>Das Formatmuster, aus dem <c>Text</c> zum gewählten Datum gebaut wird: das kurze oder
    /// lange Datumsmuster des Kalenderformats, das eigene Layout für Custom.</summary>
    internal string AnzeigeMuster() => SelectedDateFormat switch
    {
        DatePickerFormat.Long => Format.LangesDatum,
        DatePickerFormat.Custom when CustomDateFormat is { Length: > 0 } eigenes => eigenes,
        _ => Format.KurzesDatum
    };

    private void ZeigeDatum(DateTime? tag)
    {
        var text = tag is { } wert ? Format.Formatiere(wert, AnzeigeMuster(), true) : "";
        _zuletztUebernommen = text;
        SetzeText(text);
    }

    private void ZeigeWert() => ZeigeDatum(SelectedDate);

    private void SetzeText(string text)
    {
        _intern++;
        try
        {
            SetValue(TextProperty, text);
            if (_text is not null && _text.Text != text)
            {
                _text.Text = text;
            }
        }
        finally
        {
            _intern--;
        }
    }

    private void TextGeaendert(string neu)
    {
        if (_intern > 0)
        {
            return;
        }

        if (_text is not null && _text.Text != neu)
        {
            _intern++;
            try
            {
                _text.Text = neu;
            }
            finally
            {
                _intern--;
            }
        }

        Uebernimm();
    }

    // ---------------------------------------------------------------------- Koerzitivitaet

    private DateTime? KoerziereWahl(DateTime? wert)
    {
        DateTime? tag = wert.HasValue ? wert.Value.Date : null;
        if (tag is { } verlangt && !Kalenderregeln.IstWaehlbar(verlangt, BlackoutDates))
        {
            return GetValue(SelectedDateProperty);
        }

        return tag;
    }

    private void WahlGeaendert(DateTime? alt, DateTime? neu)
    {
        CoerceValue(DisplayDateStartProperty);
        CoerceValue(DisplayDateEndProperty);
        CoerceValue(DisplayDateProperty);
        LoescheFehler();
        ZeigeWert();

        if (IsDropDownOpen)
        {
            _klappe?.Folge(DisplayDate, neu);
        }

        // Das Ereignis kommt zuletzt: Handler sehen den neuen Wert und den passenden Text.
        RaiseEvent(new SelectionChangedEventArgs(SelectedDateChangedEvent,
            neu is null ? [] : [neu],
            alt is null ? [] : [alt]));
    }

    private void GrenzeGeaendert()
    {
        CoerceValue(DisplayDateStartProperty);
        CoerceValue(DisplayDateEndProperty);
        CoerceValue(DisplayDateProperty);
    }

    void IKalenderBesitzer.GewaehltGeaendert(IReadOnlyList<DateTime> entfernt, IReadOnlyList<DateTime> hinzu)
    {
    }

    void IKalenderBesitzer.SperrenGeaendert()
    {
        _sperrenVeraltet = true;
        if (IsDropDownOpen)
        {
            // Die offene Klappe übernimmt die Sperren beim nächsten Messen.
            InvalidateMeasure();
        }
    }

    private void SperrenAbgleichen()
    {
        _sperrenVeraltet = false;
        _klappe?.UebernimmSperren(BlackoutDates);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        if (_sperrenVeraltet && IsDropDownOpen)
        {
            SperrenAbgleichen();
        }

        return base.MeasureOverride(verfuegbar);
    }

    private void AktualisierePlatzhalter()
    {
        SetValue(PlatzhalterAnzeigeKey, PlaceholderText ?? Standardtexte.Text(Standardtext.DatumWaehlen));

        if (_knopf is not null)
        {
            _knopf.Automation.Name = Standardtexte.Text(Standardtext.KalenderOeffnen);
        }
    }

    private void FormatGeaendert()
    {
        // Bei einem gültigen Feld folgt der Text der neuen Fassung. Ein schon gemeldeter Fehler
        // bleibt stehen.
        if (Validation.GetFehler(this) is null)
        {
            ZeigeWert();
        }

        AktualisierePlatzhalter();
    }

    private void SprachFormatGeaendert(object? sender, EventArgs e)
    {
        try
        {
            // An einer expliziten Fassung ändert die Sprache nichts; am Datumsfeld darf der
            // Platzhalter trotzdem auf die neue Sprache ziehen.
            if (Kalenderformat is null)
            {
                FormatGeaendert();
            }
            else
            {
                AktualisierePlatzhalter();
            }
        }
        catch (InvalidOperationException)
        {
            // Das Ereignis kam aus einem anderen Thread; das Feld bleibt unverändert.
        }
    }
}

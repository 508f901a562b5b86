using System;
using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Ein Uhrzeitfeld als Bedienfeld: die Segmente im Kasten, die Uhr in der Klappe.</summary>
[DefaultEvent(nameof(SelectedTimeChanged))]
public class TimePicker : Control, IZeitklappenbesitzer
{
    /// <summary>Die 12‑Stunden‑Uhr (<see cref="ClockIdentifier"/>).</summary>
    public const string Zwoelfstunden = "12HourClock";
    /// <summary>Die 24‑Stunden‑Uhr.</summary>
    public const string Vierundzwanzigstunden = "24HourClock";
    /// <summary>Der Tag, auf den der Kasten gestellt wird.</summary>
    private static readonly DateTime Basis = new(2000, 1, 1);

    public static readonly WellavikProperty<TimeSpan?> SelectedTimeProperty =
        WellavikProperty.Register<TimePicker, TimeSpan?>(
            nameof(SelectedTime), new PropertyMetadata<TimeSpan?>(null)
            {
                Begrenzung = static (o, w) => w is null || Gilt(w.Value)
                    ? w : ((TimePicker)o).SelectedTime,
                Geaendert = static (o, alt, neu) => ((TimePicker)o).ZeitGeaendert(alt, neu)
            });

    public static readonly WellavikProperty<string?> ClockIdentifierProperty =
        WellavikProperty.Register<TimePicker, string?>(
            nameof(ClockIdentifier), new PropertyMetadata<string?>(null)
            {
                // nur die beiden bekannten Uhren; sonst bleibt der bisherige Wert
                Begrenzung = static (o, w) => w is null or Zwoelfstunden or Vierundzwanzigstunden
                    ? w : ((TimePicker)o).GesetzteUhr,
                Geaendert = static (o, _, _) => ((TimePicker)o).AnzeigeGeaendert()
            });

    public static readonly WellavikProperty<int> MinuteIncrementProperty =
        WellavikProperty.Register<TimePicker, int>(
            nameof(MinuteIncrement), new PropertyMetadata<int>(1)
            {
                Begrenzung = static (o, w) => w is >= 1 and <= 59 ? w : ((TimePicker)o).MinuteIncrement,
                Geaendert = static (o, _, _) => ((TimePicker)o).AnzeigeGeaendert()
            });

    public static readonly WellavikProperty<bool> UseSecondsProperty =
        WellavikProperty.Register<TimePicker, bool>(
            nameof(UseSeconds), new PropertyMetadata<bool>(false)
            {
                Geaendert = static (o, _, _) => ((TimePicker)o).AnzeigeGeaendert()
            });

    public static readonly WellavikProperty<string?> PlaceholderTextProperty =
        WellavikProperty.Register<TimePicker, string?>(nameof(PlaceholderText), new PropertyMetadata<string?>(null));

    public static readonly WellavikProperty<bool> IsDropDownOpenProperty =
        WellavikProperty.Register<TimePicker, bool>(
            nameof(IsDropDownOpen), new PropertyMetadata<bool>(false)
            {
                // ein gesperrtes Feld klappt nicht auf
                Begrenzung = static (o, w) => w && !((TimePicker)o).IsEnabled ? false : w,
                Geaendert = static (o, _, neu) => ((TimePicker)o).OffenGeaendert(neu)
            });

    /// <summary>Das Sprachformat dieses Felds; <c>null</c> steht für <see cref="Kalenderformat.Aktuell"/>.</summary>
    public static readonly WellavikProperty<Kalenderformat?> KalenderformatProperty =
        WellavikProperty.Register<TimePicker, Kalenderformat?>(
            nameof(Kalenderformat), new PropertyMetadata<Kalenderformat?>(null)
            {
                Geaendert = static (o, _, _) => ((TimePicker)o).AnzeigeGeaendert()
            });

    /// <summary>Die Standardvorlage: Rand, Knopf, Segmente und Klappe.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TimePicker>(static (_, k) =>
    {
        var hinter = new Border();
        k.Binde(hinter, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(hinter, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(hinter, Border.BorderThicknessProperty, BorderThicknessProperty);
        var knopf = k.Teil("PART_Knopf", new Button { Focusable = false, Width = 28, Content = new PathIcon { Data = Symbole.Uhr, Width = 16, Height = 16 } });
        DockPanel.SetDock(knopf, Dock.Right);
        var segmente = k.Teil("PART_Segmente", new Segmentfeld { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        var geruest = new DockPanel();
        geruest.Children.Add(knopf);
        geruest.Children.Add(segmente);
        geruest.Children.Add(Klappe(k));
        hinter.Child = geruest;
        return hinter;
    });

    /// <summary>Ob der Fokus im Segmentfeld steht; nur-lesbar über <see cref="SegmentFokusProperty"/>.</summary>
    private static readonly WellavikPropertyKey<bool> SegmentFokusKey =
        WellavikProperty.RegisterReadOnly<TimePicker, bool>("SegmentFokus", null);

    internal static readonly WellavikProperty<bool> SegmentFokusProperty = SegmentFokusKey.Property;

    private Segmentfeld? _segmente;

    private Button? _knopf;

    private Zeitklappe? _klappe;

    /// <summary>Schleife gegen die Rückkehr aus dem Kasten, solange der Wert von hier aus gesetzt wird.</summary>
    private int _intern;

    /// <summary>Ob der Fokus beim nächsten Anwenden der Vorlage in den Kasten rückt.</summary>
    private bool _fokusNachBau;

    static TimePicker()
    {
        FocusableProperty.OverrideMetadata(typeof(TimePicker), false);

        EventManager.RegisterClassHandler<KeyEventArgs>(
            typeof(TimePicker), PreviewKeyDownEvent,
            (object s, KeyEventArgs e) => ((TimePicker)s).TasteRunter(e));
        EventManager.RegisterClassHandler<RoutedEventArgs>(
            typeof(TimePicker), GotFocusEvent,
            (object s, RoutedEventArgs e) => ((TimePicker)s).FokusWechsel(e.Source, erhalten: true), handledEventsToo: true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(
            typeof(TimePicker), LostFocusEvent,
            (object s, RoutedEventArgs e) => ((TimePicker)s).FokusWechsel(e.Source, erhalten: false), handledEventsToo: true);
    }

    /// <summary>Ein neues Uhr-Feld.</summary>
    public TimePicker()
    {
        Automation.Rolle = AutomationRolle.Datumsfeld;
        Automation.Aktionen = AutomationAktionen.AufZuklappen | AutomationAktionen.WertSetzen;
        // ein gesperrtes Feld klappt zu
        Abonniere(IsEnabledProperty, () => CoerceValue(IsDropDownOpenProperty));
        Kalenderformat.AktuellGeaendert += SprachFormatGeaendert;
    }

    /// <summary>Die gewählte Uhrzeit (ab <c>00:00</c>, unter <c>24&#xA0;Stunden</c>); <c>null</c>, wenn keine gewählt ist.</summary>
    public TimeSpan? SelectedTime
    {
        get => GetValue(SelectedTimeProperty);
        set
        {
            if (value is { } zeit && !Gilt(zeit))
                throw new ArgumentOutOfRangeException(nameof(value), zeit, "Die Zeit muss zwischen 0 und unter 24 Stunden liegen.");
            SetValue(SelectedTimeProperty, value);
        }
    }

    /// <summary>Die Uhr: <see cref="Zwoelfstunden"/> oder <see cref="Vierundzwanzigstunden"/>; ohne Vorgabe die des Sprachformats.</summary>
    public string ClockIdentifier
    {
        get
        {
            var w = GetValue(ClockIdentifierProperty);
            return w ?? (Format.Zwoelfstunden ? Zwoelfstunden : Vierundzwanzigstunden);
        }
        set
        {
            if (value is not (Zwoelfstunden or Vierundzwanzigstunden))
                throw new ArgumentException("Erlaubt sind „12HourClock“ und „24HourClock“.", nameof(value));
            SetValue(ClockIdentifierProperty, value);
        }
    }

    /// <summary>Der Minutenschritt der Uhr (1 bis 59).</summary>
    public int MinuteIncrement
    {
        get => GetValue(MinuteIncrementProperty);
        set
        {
            if (value is < 1 or > 59)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Der Minutenschritt liegt zwischen 1 und 59.");
            SetValue(MinuteIncrementProperty, value);
        }
    }

    /// <summary>Ob die Sekunden gezeigt werden.</summary>
    public bool UseSeconds
    {
        get => GetValue(UseSecondsProperty);
        set => SetValue(UseSecondsProperty, value);
    }

    /// <summary>Der Text, solange keine Zeit gewählt ist.</summary>
    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>Ob die Klappe offen ist.</summary>
    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public Kalenderformat? Kalenderformat
    {
        get => GetValue(KalenderformatProperty);
        set => SetValue(KalenderformatProperty, value);
    }

    /// <summary>Der Knopf aus der Vorlage, der die Klappe öffnet.</summary>
    public Button? Knopf => _knopf;

    public event EventHandler<TimePickerSelectedValueChangedEventArgs>? SelectedTimeChanged;

    internal Segmentfeld? Segmente => _segmente;

    internal Zeitklappe? Zeitklappe => _klappe;

    /// <summary>Das wirksame Sprachformat.</summary>
    internal Kalenderformat Format => Kalenderformat ?? Kalenderformat.Aktuell;

    internal string Platzhalter => PlaceholderText ?? Standardtexte.Text(Standardtext.ZeitWaehlen);

    /// <summary>Der angezeigte Inhalt: die gewählte Zeit im Muster des Kastens; ohne Wahl leer.</summary>
    internal string Text => SelectedTime is { } zeit ? SegmentFormat.Formatiere(Basis + zeit, Muster) : "";

    internal bool IstZwoelf => ClockIdentifier == Zwoelfstunden;

    /// <summary>Der gesetzte Wert von <see cref="ClockIdentifierProperty"/>, ohne Vorgabe.</summary>
    private string? GesetzteUhr => GetValue(ClockIdentifierProperty);

    /// <summary>Das Sprachformat des Kastens.</summary>
    private Kalenderformat SegmentFormat =>
        !IstZwoelf || (Format.Vormittag.Length > 0 && Format.Nachmittag.Length > 0)
            ? Format
            // ohne AM/PM-Bezeichnungen im Sprachformat braucht der Kasten doch welche
            : Kalenderformat.Fuer("en-CH");

    /// <summary>Das Muster des Kastens aus <see cref="ClockIdentifier"/> und <see cref="UseSeconds"/>.</summary>
    private string Muster => IstZwoelf
        ? (UseSeconds ? "h:mm:ss tt" : "h:mm tt")
        : (UseSeconds ? "HH:mm:ss" : "HH:mm");

    protected override ControlTemplate? StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer() => new TimePickerAutomationPeer(this);

    /// <summary>Baut die Zeitklappe in der Vorlage eines <see cref="TimePicker"/> und gibt ihr Popup zurück.</summary>
    public static Popup Klappe(VorlagenKontext k, Border? flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        if (k.Besitzer is not TimePicker t)
            throw new InvalidOperationException("Die Klappe baut sich nur in der Vorlage eines TimePicker.");
        var zu = Zeitklappe.Baue(k, t, flaeche, false);
        t.KlappeGebaut(zu);
        return zu.Popup;
    }

    /// <returns>Ob die Zeit innerhalb eines Tages liegt.</returns>
    private static bool Gilt(TimeSpan t) => t >= TimeSpan.Zero && t < TimeSpan.FromDays(1);

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_knopf is not null) _knopf.Click -= KnopfGeklickt;
        if (_segmente is not null) _segmente.WertGeaendert -= SegmentWertGeaendert;

        var fokus = _fokusNachBau;
        _fokusNachBau = false;
        _segmente = GetTemplateChild<Segmentfeld>("PART_Segmente");
        _knopf = GetTemplateChild<Button>("PART_Knopf", required: false);

        if (_knopf is not null)
        {
            _knopf.Click += KnopfGeklickt;
            _knopf.Automation.Zustand |= AutomationZustand.HatPopup;
            _knopf.Automation.Name = Standardtexte.Text(Standardtext.ZeitWaehlen);
        }

        if (_segmente is not null)
        {
            _segmente.WertGeaendert += SegmentWertGeaendert;
            ZeigeWert();
            if (fokus) _segmente.Focus();
        }

        if (IsDropDownOpen) OeffneKlappe();
    }

    /// <summary>Die Vorlage hat die Klappe gebaut: eine frühere wird gelöst.</summary>
    internal void KlappeGebaut(Zeitklappe klappe)
    {
        _klappe?.Loese();
        _klappe = klappe;
    }

    private void KnopfGeklickt(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, _knopf)) return;
        IsDropDownOpen = !IsDropDownOpen;
    }

    /// <summary>Der Wert hat gewechselt: Kasten nachholen, dann <see cref="SelectedTimeChanged"/> auslösen.</summary>
    private void ZeitGeaendert(TimeSpan? alt, TimeSpan? neu)
    {
        ZeigeWert();
        var handler = SelectedTimeChanged;
        if (handler is null) return;
        var args = new TimePickerSelectedValueChangedEventArgs(alt, neu);
        foreach (var einzeln in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler<TimePickerSelectedValueChangedEventArgs>)einzeln)(this, args);
            }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
            {
            }
        }
    }

    /// <summary>Holt den Kasten auf den gesetzten Stand nach.</summary>
    private void ZeigeWert()
    {
        var kasten = _segmente;
        if (kasten is null) return;

        _intern++;
        try
        {
            kasten.Kalenderformat = SegmentFormat;
            kasten.Muster = Muster;
            var gesetzt = SelectedTime;
            var wert = Basis + (gesetzt ?? TimeSpan.Zero);
            // nur bei Änderung setzen
            if (kasten.Wert != wert) kasten.Wert = wert;
            kasten.IstLeer = gesetzt is null;
        }
        finally
        {
            _intern--;
        }
    }

    /// <summary>Eine Einstellung der Anzeige hat gewechselt: Kasten und offene Klappe nachholen.</summary>
    private void AnzeigeGeaendert()
    {
        ZeigeWert();
        if (IsDropDownOpen) StelleKlappe();
    }

    /// <summary>Das aktuelle Sprachformat hat gewechselt; gilt nur ohne eigenes Format.</summary>
    private void SprachFormatGeaendert(object? sender, EventArgs e)
    {
        try
        {
            if (Kalenderformat is null) AnzeigeGeaendert();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Der Kasten hat gewechselt: seine Uhrzeit wird übernommen.</summary>
    private void SegmentWertGeaendert(Segmentfeld feld)
    {
        if (_intern > 0 || !ReferenceEquals(feld, _segmente)) return;
        if (feld.IstLeer) return;
        _intern++;
        try
        {
            SetValue(SelectedTimeProperty, feld.Wert.TimeOfDay);
        }
        finally
        {
            _intern--;
        }
        // hat die Begrenzung den Wert verworfen, springt der Kasten auf den gesetzten zurück
        if (SelectedTime != feld.Wert.TimeOfDay) ZeigeWert();
    }

    private void OffenGeaendert(bool offen)
    {
        var z = Automation.Zustand & ~AutomationZustand.Aufgeklappt;
        Automation.Zustand = offen ? z | AutomationZustand.Aufgeklappt : z;
        if (offen) OeffneKlappe();
        else SchliesseKlappe();
    }

    /// <summary>Stellt die Klappe auf Uhr, Sekunden, Minutenschritt und AM/PM-Bezeichnungen.</summary>
    private void StelleKlappe()
    {
        var format = SegmentFormat;
        _klappe?.Stelle(IstZwoelf, UseSeconds, MinuteIncrement,
            format.Vormittag, format.Nachmittag);
    }

    /// <summary>Öffnet die Klappe auf der gewählten Zeit, sonst auf der aktuellen.</summary>
    private void OeffneKlappe()
    {
        var zu = _klappe;
        if (zu is null || zu.IstGeloest) return;
        StelleKlappe();
        zu.Oeffne(null, SelectedTime ?? Jetzt());
    }

    /// <summary>Die aktuelle Uhrzeit.</summary>
    private static TimeSpan Jetzt()
    {
        try
        {
            return Kalenderdienst.Zeit.GetLocalNow().TimeOfDay;
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
            return DateTime.Now.TimeOfDay;
        }
    }

    /// <summary>Schließt die Klappe; lag der Fokus in ihr oder nirgends, rückt er in den Kasten.</summary>
    private void SchliesseKlappe()
    {
        _klappe?.Schliesse();

        var fokus = EingabeVerwaltung.Von(this)?.Fokus;
        if (fokus is not null)
        {
            var auf = _klappe?.Popup.Child;
            if (auf is null || !IstIn(fokus, auf)) return;
        }
        if (_segmente is null || !_segmente.Focus())
            _fokusNachBau = true;
    }

    /// <returns>Ob <paramref name="kind"/> im visuellen Baum unter <paramref name="vorfahr"/> liegt.</returns>
    private static bool IstIn(Visual kind, Visual vorfahr)
    {
        var tiefe = 0;
        for (Visual? v = kind; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
        {
            if (ReferenceEquals(v, vorfahr)) return true;
        }
        return false;
    }

    void IZeitklappenbesitzer.ZeitklappeZu()
    {
        if (IsDropDownOpen) SetValue(IsDropDownOpenProperty, false);
    }

    void IZeitklappenbesitzer.ZeitUebernommen(DateTime? tag, TimeSpan zeit)
        => SetValue(SelectedTimeProperty, zeit);

    /// <summary>Führt <see cref="SegmentFokusProperty"/> mit dem Fokus des Kastens nach.</summary>
    private void FokusWechsel(object quelle, bool erhalten)
    {
        if (_segmente is not null && ReferenceEquals(quelle, _segmente))
            SetValue(SegmentFokusKey, erhalten);
    }

    /// <summary>F4 und Alt+Pfeil auf/ab klappen auf und zu.</summary>
    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled) return;
        var alt = (e.Modifikatoren & ModifierKeys.Alt) != 0;
        if (e.Key == Key.F4 || (alt && e.Key is Key.Up or Key.Down))
        {
            IsDropDownOpen = !IsDropDownOpen;
            e.Handled = true;
        }
    }

    /// <summary>Liest eine Uhrzeit im Format des Kastens; ein leerer Text löscht die Wahl.</summary>
    internal bool LiesText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            SelectedTime = null;
            return true;
        }
        if (!Datumsleser.LiesZeit(text.AsSpan(), SegmentFormat, out var ticks).Gelungen
            || !Gilt(ticks))
            return false;
        SelectedTime = ticks;
        return true;
    }
}

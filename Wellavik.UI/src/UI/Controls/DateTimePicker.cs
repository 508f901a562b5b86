using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Feld für Datum und Zeit, nach dem Format der Anwendung und mit dem Monatsfeld; die Segmente zeigen jedes das, was das Format darin verlangt.
/// </summary>
/// <remarks>
/// Stellt das Muster eine Uhrzeit dar, liest die <see cref="Value"/> nur die Uhrzeit und hält ihren Tag fest.
/// </remarks>
[System.ComponentModel.DefaultEvent(nameof(ValueChanged))]
public partial class DateTimePicker : Control, IZeitklappenbesitzer
{
    /// <summary>Die früheste Zeit eines Datumsfeldes.</summary>
    public static readonly DateTime MinimumDateTime = new(1753, 01, 01);
    /// <summary>Die späteste Zeit eines Datumsfeldes.</summary>
    public static readonly DateTime MaximumDateTime = new(9998, 12, 31);

    /// <summary>Die Tiefe, bis zu der eine Meldung sich selbst tragen darf.</summary>
    /// <remarks>
    /// Ab acht Verschachtelungen geht die Meldung verloren; das ist besser, als die Ausgabe an einem
    /// Zuhörer sich aufaddieren zu lassen, der seine Anzeige in demselben Augenblick nachzieht.
    /// </remarks>
    private const int MaxTiefe = 8;

    /// <summary>Die Zeit des Feldes; im Haken-Feld kommt auf <see cref="Checked"/>.</summary>
    /// <remarks>Klemmt die Zeit in <see cref="MinDate"/> bis <see cref="MaxDate"/>.</remarks>
    public static readonly WellavikProperty<DateTime> ValueProperty = WellavikProperty.Register<DateTimePicker, DateTime>(nameof(Value),
        new PropertyMetadata<DateTime>(MinimumDateTime)
        {
            Begrenzung = (o, w) => ((DateTimePicker)o).Begrenze(w),
            Geaendert = (o, _, _) => ((DateTimePicker)o).WertGeaendert()
        });

    /// <summary>Die frühste Zeit, auf die das Feld einstellen lässt.</summary>
    public static readonly WellavikProperty<DateTime> MinDateProperty = WellavikProperty.Register<DateTimePicker, DateTime>(nameof(MinDate),
        new PropertyMetadata<DateTime>(MinimumDateTime)
        {
            Geaendert = (o, _, _) => ((DateTimePicker)o).GrenzeGeaendert()
        });

    /// <summary>Die späteste Zeit, auf die das Feld einstellen lässt.</summary>
    public static readonly WellavikProperty<DateTime> MaxDateProperty = WellavikProperty.Register<DateTimePicker, DateTime>(nameof(MaxDate),
        new PropertyMetadata<DateTime>(MaximumDateTime)
        {
            Geaendert = (o, _, _) => ((DateTimePicker)o).GrenzeGeaendert()
        });

    /// <summary>Das Format des Feldes; mit <see langword="Long"/> liefert es das Format der Anwendung.</summary>
    public static readonly WellavikProperty<DateTimePickerFormat> FormatProperty = WellavikProperty.Register<DateTimePicker, DateTimePickerFormat>(nameof(Format),
        new PropertyMetadata<DateTimePickerFormat>(DateTimePickerFormat.Long)
        {
            Begrenzung = (o, w) => Enum.IsDefined(w) ? w : ((DateTimePicker)o).Format,
            Geaendert = (o, _, _) => ((DateTimePicker)o).FormatGeaendert()
        });

    /// <summary>Das eigene Muster für <see cref="DateTimePickerFormat.Custom"/> in der Schreibweise, die auch <see cref="System.DateTime"/> kennt.</summary>
    public static readonly WellavikProperty<string> CustomFormatProperty = WellavikProperty.Register<DateTimePicker, string>(nameof(CustomFormat),
        new PropertyMetadata<string>(null)
        {
            Begrenzung = (o, w) => w != null && w.Length > 128 ? ((DateTimePicker)o).CustomFormat : w,
            Geaendert = (o, _, _) => ((DateTimePicker)o).Anzeigen()
        });

    /// <summary>Ob ein Haken am Anfang des Feldes steht.</summary>
    public static readonly WellavikProperty<bool> ShowCheckBoxProperty = WellavikProperty.Register<DateTimePicker, bool>(nameof(ShowCheckBox),
        new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((DateTimePicker)o).TeileZeigen() });

    /// <summary>Ob die Zeit im Haken-Feld gilt; eine leere Zelle heißt daneben, ohne Zeit.</summary>
    public static readonly WellavikProperty<bool> CheckedProperty = WellavikProperty.Register<DateTimePicker, bool>(nameof(Checked),
        new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((DateTimePicker)o).HakenGeaendert() });

    /// <summary>Ob Dreh-Knöpfe rechts den Kalender ersetzen.</summary>
    public static readonly WellavikProperty<bool> ShowUpDownProperty = WellavikProperty.Register<DateTimePicker, bool>(nameof(ShowUpDown),
        new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((DateTimePicker)o).DrehknoepfeGeaendert() });

    /// <summary>Die Lage des Kalenders unter dem Feld.</summary>
    public static readonly WellavikProperty<LeftRightAlignment> DropDownAlignProperty = WellavikProperty.Register<DateTimePicker, LeftRightAlignment>(nameof(DropDownAlign),
        new PropertyMetadata<LeftRightAlignment>(LeftRightAlignment.Left)
        {
            Validierung = w => w == LeftRightAlignment.Left || w == LeftRightAlignment.Right
        });

    /// <summary>Das Kalenderformat; <see langword="null"/> folgt der Sprache der Anwendung.</summary>
    public static readonly WellavikProperty<Kalenderformat> KalenderformatProperty = WellavikProperty.Register<DateTimePicker, Kalenderformat>(nameof(Kalenderformat),
        new PropertyMetadata<Kalenderformat>(null) { Geaendert = (o, _, _) => ((DateTimePicker)o).Anzeigen() });

    /// <summary>Sagt, ob der Fokus im Feld steht.</summary>
    private static readonly WellavikPropertyKey<bool> SegmentFokusKey =
        WellavikProperty.RegisterReadOnly<DateTimePicker, bool>("SegmentFokus");

    /// <summary>Sagt, ob der Fokus im Feld steht.</summary>
    internal static readonly WellavikProperty<bool> SegmentFokusProperty = SegmentFokusKey.Property;

    /// <summary>Die Zeit des Feldes; im Haken-Feld kommt auf <see cref="Checked"/>.</summary>
    /// <remarks>Die Zeit muss zwischen <see cref="MinDate"/> und <see cref="MaxDate"/> liegen.</remarks>
    public DateTime Value
    {
        get => GetValue(ValueProperty);
        set
        {
            if (value < MinDate || value > MaxDate)
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Der Wert muss zwischen {MinDate:d} und {MaxDate:d} liegen.");
            SetValue(ValueProperty, value);
        }
    }

    /// <summary>Die frühste Zeit, auf die das Feld einstellen lässt.</summary>
    /// <remarks>Die Zeit muss zwischen <see cref="MinimumDateTime"/> und <see cref="MaximumDateTime"/> liegen.</remarks>
    public DateTime MinDate
    {
        get => GetValue(MinDateProperty);
        set
        {
            if (value < MinimumDateTime || value > MaximumDateTime)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MinDate liegt ausserhalb von MinimumDateTime bis MaximumDateTime.");
            if (value > MaxDate)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MinDate darf nicht nach MaxDate liegen.");
            SetValue(MinDateProperty, value);
        }
    }

    /// <summary>Die späteste Zeit, auf die das Feld einstellen lässt.</summary>
    /// <remarks>Die Zeit muss zwischen <see cref="MinimumDateTime"/> und <see cref="MaximumDateTime"/> liegen.</remarks>
    public DateTime MaxDate
    {
        get => GetValue(MaxDateProperty);
        set
        {
            if (value < MinimumDateTime || value > MaximumDateTime)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MaxDate liegt ausserhalb von MinimumDateTime bis MaximumDateTime.");
            if (value < MinDate)
                throw new ArgumentOutOfRangeException(nameof(value), value, "MaxDate darf nicht vor MinDate liegen.");
            SetValue(MaxDateProperty, value);
        }
    }

    /// <summary>Das Format des Feldes; mit <see cref="DateTimePickerFormat.Long"/> liefert es das Format der Anwendung.</summary>
    public DateTimePickerFormat Format
    {
        get => GetValue(FormatProperty);
        set
        {
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekanntes Format.");
            SetValue(FormatProperty, value);
        }
    }

    /// <summary>Das eigene Muster für <see cref="DateTimePickerFormat.Custom"/> in der Schreibweise, die auch <see cref="System.DateTime"/> kennt.</summary>
    public string CustomFormat
    {
        get => GetValue(CustomFormatProperty);
        set
        {
            if (value != null && value.Length > 128)
                throw new ArgumentException("Das Muster darf höchstens " + 128 + " Zeichen haben.", nameof(value));
            SetValue(CustomFormatProperty, value);
        }
    }

    /// <summary>Ob ein Haken am Anfang des Feldes steht.</summary>
    public bool ShowCheckBox { get => GetValue(ShowCheckBoxProperty); set => SetValue(ShowCheckBoxProperty, value); }

    /// <summary>Ob die Zeit im Haken-Feld gilt; eine leere Zelle heißt daneben, ohne Zeit.</summary>
    public bool Checked { get => GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }

    /// <summary>Ob Dreh-Knöpfe rechts den Kalender ersetzen.</summary>
    public bool ShowUpDown { get => GetValue(ShowUpDownProperty); set => SetValue(ShowUpDownProperty, value); }

    /// <summary>Die Lage des Kalenders unter dem Feld; <see cref="LeftRightAlignment.Right"/> zieht ihn an die rechte Kante.</summary>
    public LeftRightAlignment DropDownAlign { get => GetValue(DropDownAlignProperty); set => SetValue(DropDownAlignProperty, value); }

    /// <summary>Das Kalenderformat; <see langword="null"/> folgt der Sprache der Anwendung.</summary>
    public Kalenderformat Kalenderformat { get => GetValue(KalenderformatProperty); set => SetValue(KalenderformatProperty, value); }

    /// <summary>Der Text des Feldes; mit Vorlage die Texte der Segmente aneinander.</summary>
    /// <remarks>
    /// Gesetzt wird ein Text, den das aktuelle Format lesen kann; sonst verwirft das Feld ihn und
    /// wirft eine <see cref="FormatException"/>.
    /// </remarks>
    public string Text
    {
        get
        {
            // Fertig gebaut: der Text des Feldes sind seine Segmente, höchstens 256 Zeichen.
            Segmentfeld segmente = _segmente;
            if (segmente != null)
            {
                Span<char> puffer = stackalloc char[256];
                int laenge = 0;
                for (int i = 0; i < (segmente.AnzahlTeile); i++)
                {
                    ReadOnlySpan<char> teil = segmente.TextVon(i).AsSpan();
                    if (laenge + teil.Length > puffer.Length) break;
                    teil.CopyTo(puffer.Slice(laenge));
                    laenge += teil.Length;
                }
                return new string(puffer.Slice(0, laenge));
            }

            return SegmentFormat.Formatiere(Value, Muster);
        }
        set { if (!LiesText(value ?? "")) throw new FormatException("„" + value + "“ ist kein Datum."); }
    }

    /// <summary>Der Wert oder der Haken hat sich geändert.</summary>
    public event EventHandler ValueChanged;
    /// <summary>Das Format hat sich geändert.</summary>
    public event EventHandler FormatChanged;
    /// <summary>Der Kalender klappt sich auf.</summary>
    public event EventHandler DropDown;
    /// <summary>Der Kalender klappt sich zu.</summary>
    public event EventHandler CloseUp;

    /// <summary>Der Knopf, der den Kalender aufklappt; leer, solange keine Vorlage im Spiel ist.</summary>
    public Button Knopf => _knopf;
    /// <summary>Der obere Dreh-Knopf; leer, solange keine Vorlage im Spiel ist.</summary>
    public RepeatButton Hoch => _hoch;
    /// <summary>Der untere Dreh-Knopf; leer, solange keine Vorlage im Spiel ist.</summary>
    public RepeatButton Runter => _runter;
    /// <summary>Der Haken; leer, solange keine Vorlage im Spiel ist.</summary>
    public CheckBox Haken => _haken;
    /// <summary>Die Segmente; leer, solange keine Vorlage im Spiel ist.</summary>
    internal Segmentfeld Segmente => _segmente;
    /// <summary>Die Zeitklappe; leer, solange keine Vorlage im Spiel ist.</summary>
    internal Zeitklappe Zeitklappe => _klappe;
    /// <summary>Wahr, wenn die Zeitklappe offen ist.</summary>
    internal bool IstOffen => _offen;

    /// <summary>Das wirksame Kalenderformat: das eigene, sonst das der Anwendung.</summary>
    internal Kalenderformat WirksamesFormat => Kalenderformat ?? Wellavik.UI.Controls.Kalenderformat.Aktuell;

    /// <summary>Das wirksame Muster des Feldes; <see cref="DateTimePickerFormat.Custom"/> ohne Muster fällt auf das kurze Format der Anwendung.</summary>
    internal string Muster
    {
        get
        {
            Kalenderformat format = WirksamesFormat;
            return Format switch
            {
                DateTimePickerFormat.Long => format.LangesDatum,
                DateTimePickerFormat.Time => format.LangeZeit,
                DateTimePickerFormat.Custom => string.IsNullOrEmpty(CustomFormat) ? format.KurzesDatum : CustomFormat,
                _ => format.KurzesDatum
            };
        }
    }

    /// <summary>Das Format der Segmente: die Vormittagszeichen immer mit ertasten, steht <c>t</c> im Muster.</summary>
    private Kalenderformat SegmentFormat
    {
        get
        {
            Kalenderformat format = WirksamesFormat;
            if (format.Vormittag.Length > 0 && format.Nachmittag.Length > 0) return format;
            // Ein Format ohne Vormittagszeichen lässt das Segment nichts ertasten; dann gilt Englisch.
            if (!Muster.Contains('t', StringComparison.Ordinal)) return format;
            return Wellavik.UI.Controls.Kalenderformat.Fuer("en-CH");
        }
    }

    /// <summary>Meldet die Klasse an den Ereignissen für Tasten und Fokus an.</summary>
    static DateTimePicker()
    {
        FocusableProperty.OverrideMetadata(typeof(DateTimePicker), false);
        EventManager.RegisterClassHandler<Eingabe.KeyEventArgs>(typeof(DateTimePicker), PreviewKeyDownEvent,
            (s, e) => ((DateTimePicker)s).TasteRunter(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DateTimePicker), GotFocusEvent,
            (s, e) => ((DateTimePicker)s).FokusWechsel(e.Source, true), true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DateTimePicker), LostFocusEvent,
            (s, e) => ((DateTimePicker)s).FokusWechsel(e.Source, false), true);
    }

    /// <summary>Baut ein Datumsfeld für die Zeit der Welt.</summary>
    public DateTimePicker()
    {
        Automation.Rolle = AutomationRolle.Datumsfeld;
        Automation.Aktionen = AutomationAktionen.AufZuklappen | AutomationAktionen.WertSetzen;

        _intern++;
        try { SetValue(ValueProperty, Jetzt()); }
        finally { _intern--; }

        Abonniere(IsEnabledProperty, () =>
        {
            if (!IsEnabled) Schliesse();
            Sperre();
        });

        Kalenderformat.AktuellGeaendert += SprachFormatGeaendert;
    }
}

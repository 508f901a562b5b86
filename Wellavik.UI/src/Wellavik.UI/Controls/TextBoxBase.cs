using System.ComponentModel;
namespace Wellavik.UI.Controls;

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

/// <summary>
/// Ausgangspunkt f&#252;r alle bearbeitbaren Textsteuerelemente.
/// Die Ansicht liegt in einem <see cref="ScrollViewer"/>-Bereich; Tastatur, Zeiger,
/// Zwischenablage, Eingabemethode und Schreibmark werden hier behandelt. Die Ansicht zeigt, was
/// <see cref="AnzeigeText"/> liefert. Der Platzhaltertext steht allen Ableitungen zur Verf&#252;gung.
/// </summary>
[DefaultEvent(nameof(TextChanged))]
public abstract class TextBoxBase : Control
{
    /// <summary>Standard-Blinkzeit des Schreibmarkes.</summary>
    public const int StandardBlinkzeit = 530;

    /// <summary>
    /// Wie lange der Schreibmark nach einer Eingabe blinkt, ehe er dauerhaft sichtbar bleibt.
    /// </summary>
    public const int BlinkDauer = 5000;

    /// <summary>Zeit zwischen zwei Zeigerknopfdr&#252;cken, die noch als Doppelklick z&#228;hlt.</summary>
    public const int DoppelklickZeit = 500;

    /// <summary>
    /// Wie weit ein Zeigerknopfdruck vom vorigen entfernt sein darf, damit er noch als
    /// Mehrfachklick z&#228;hlt.
    /// </summary>
    public const double DoppelklickWeg = 4;

    /// <summary>Malmittel der Auswahl von Text im Bildlauf.</summary>
    public static readonly RessourcenSchluessel<Media.Brush> AuswahlFarbe = new("TextBoxBase.Auswahl");

    /// <summary>Kennzeichnungsfarbe des Textes innerhalb der Auswahl von Text im Bildlauf.</summary>
    public static readonly RessourcenSchluessel<Media.Brush> AuswahlTextFarbe = new("TextBoxBase.AuswahlText");

    /// <summary>Malmittel des Schreibmarkes.</summary>
    public static readonly RessourcenSchluessel<Media.Brush> CaretFarbe = new("TextBoxBase.Caret");

    internal static readonly SolidColorBrush StandardAuswahl = new(Color.FromRgb(0x00, 0x78, 0xD4));
    internal static readonly SolidColorBrush StandardAuswahlText = new(Color.FromRgb(0xFF, 0xFF, 0xFF));

    /// <summary><see cref="RoutedEvent"/> des Ereignisses <see cref="TextChanged"/>.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> TextChangedEvent = EventManager.Register<RoutedEventArgs>(
        nameof(TextChanged), RoutingStrategy.Bubble, typeof(TextBoxBase));

    /// <summary><see cref="RoutedEvent"/> des Ereignisses <see cref="SelectionChanged"/>.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> SelectionChangedEvent = EventManager.Register<RoutedEventArgs>(
        nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(TextBoxBase));

    /// <summary><see cref="RoutedEvent"/> des Ereignisses <see cref="EingabeaktionAusgeloest"/>.</summary>
    public static readonly RoutedEvent<EingabeaktionEventArgs> EingabeaktionAusgeloestEvent =
        EventManager.Register<EingabeaktionEventArgs>(nameof(EingabeaktionAusgeloest), RoutingStrategy.Bubble,
            typeof(TextBoxBase));

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="Tastatur"/>.</summary>
    public static readonly WellavikProperty<Tastaturart> TastaturProperty = WellavikProperty.Register<TextBoxBase, Tastaturart>(nameof(Tastatur),
        new PropertyMetadata<Tastaturart>(Tastaturart.Text)
        {
            Validierung = w => w <= Tastaturart.Suche,
            Geaendert = (o, _, _) => ((TextBoxBase)o).MeldeTexteingabe()
        });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="Eingabeaktion"/>.</summary>
    public static readonly WellavikProperty<Eingabeaktion> EingabeaktionProperty = WellavikProperty.Register<TextBoxBase, Eingabeaktion>(nameof(Eingabeaktion),
        new PropertyMetadata<Eingabeaktion>(Eingabeaktion.Standard)
        {
            Validierung = w => w <= Eingabeaktion.Senden,
            Geaendert = (o, _, _) => ((TextBoxBase)o).MeldeTexteingabe()
        });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="IsReadOnly"/>.</summary>
    public static readonly WellavikProperty<bool> IsReadOnlyProperty = WellavikProperty.Register<TextBoxBase, bool>(nameof(IsReadOnly), new PropertyMetadata<bool>(false)
    {
        Geaendert = (o, _, neu) => ((TextBoxBase)o).SchreibschutzGeaendert(neu)
    });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="MaxLength"/>.</summary>
    public static readonly WellavikProperty<int> MaxLengthProperty = WellavikProperty.Register<TextBoxBase, int>(nameof(MaxLength), new PropertyMetadata<int>(0)
    {
        Validierung = w => w is >= 0 and <= 16 * 1024 * 1024,
        Geaendert = (o, _, neu) => ((TextBoxBase)o).Puffer.MaxLength = neu
    });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="CaretBlinkzeit"/>.</summary>
    public static readonly WellavikProperty<int> CaretBlinkzeitProperty = WellavikProperty.Register<TextBoxBase, int>(nameof(CaretBlinkzeit),
        new PropertyMetadata<int>(StandardBlinkzeit)
        {
            Validierung = w => w is >= 0 and <= 10000,
            Geaendert = (o, _, _) => ((TextBoxBase)o).BlinkzeitGeaendert()
        });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="UndoLimit"/>.</summary>
    public static readonly WellavikProperty<int> UndoLimitProperty = WellavikProperty.Register<TextBoxBase, int>(nameof(UndoLimit), new PropertyMetadata<int>(100)
    {
        Validierung = w => w is >= 0 and <= 10000,
        Geaendert = (o, _, neu) => ((TextBoxBase)o).Puffer.RueckgaengigGrenze = ((TextBoxBase)o).ProtokollErlaubt
            ? neu : 0
    });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="AcceptsReturn"/>.</summary>
    public static readonly WellavikProperty<bool> AcceptsReturnProperty = WellavikProperty.Register<TextBoxBase, bool>(nameof(AcceptsReturn),
        new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((TextBoxBase)o).BildlaufGeaendert() });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="AcceptsTab"/>.</summary>
    public static readonly WellavikProperty<bool> AcceptsTabProperty = WellavikProperty.Register<TextBoxBase, bool>(nameof(AcceptsTab));

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="TextWrapping"/>.</summary>
    public static readonly WellavikProperty<TextWrapping> TextWrappingProperty = WellavikProperty.Register<TextBoxBase, TextWrapping>(nameof(TextWrapping),
        new PropertyMetadata<TextWrapping>(Controls.TextWrapping.NoWrap)
        {
            Validierung = w => w <= Controls.TextWrapping.Wrap,
            Geaendert = (o, _, _) => ((TextBoxBase)o).BildlaufGeaendert()
        });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="TextAlignment"/>.</summary>
    public static readonly WellavikProperty<TextAusrichtung> TextAlignmentProperty = WellavikProperty.Register<TextBoxBase, TextAusrichtung>(nameof(TextAlignment),
        new PropertyMetadata<TextAusrichtung>(TextAusrichtung.Links)
        {
            Validierung = w => w <= TextAusrichtung.Justiert,
            Geaendert = (o, _, _) => ((TextBoxBase)o).Ansicht.InvalidateMeasure()
        });

    /// <summary>Malmittel der Auswahl.</summary>
    public static readonly WellavikProperty<Brush> SelectionBrushProperty =
        WellavikProperty.Register<TextBoxBase, Brush>(nameof(SelectionBrush), new PropertyMetadata<Brush>(null)
        {
            Geaendert = (o, _, _) => ((TextBoxBase)o).Ansicht.InvalidateVisual()
        });

    /// <summary>Malmittel des Schreibmarkes.</summary>
    public static readonly WellavikProperty<Brush> CaretBrushProperty =
        WellavikProperty.Register<TextBoxBase, Brush>(nameof(CaretBrush), new PropertyMetadata<Brush>(null)
        {
            Geaendert = (o, _, _) => ((TextBoxBase)o).Ansicht.InvalidateVisual()
        });

    /// <summary><see cref="WellavikProperty"/> der Eigenschaft <see cref="PlaceholderText"/>.</summary>
    public static readonly WellavikProperty<string> PlaceholderTextProperty =
        WellavikProperty.Register<TextBoxBase, string>(nameof(PlaceholderText), new PropertyMetadata<string>(null)
        {
            Geaendert = (o, _, _) => ((TextBoxBase)o).ZeigePlatzhalter()
        });

    /// <summary>
    /// <see cref="WellavikPropertyKey{T}"/> der schreibgeschützten Eigenschaft <see cref="PlatzhalterSichtbar"/>.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> PlatzhalterSichtbarKey =
        WellavikProperty.RegisterReadOnly<TextBoxBase, bool>(nameof(PlatzhalterSichtbar));

    /// <summary>
    /// <see cref="WellavikProperty"/> der schreibgeschützten Eigenschaft <see cref="PlatzhalterSichtbar"/>.
    /// </summary>
    public static readonly WellavikProperty<bool> PlatzhalterSichtbarProperty =
        PlatzhalterSichtbarKey.Property;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TextBoxBase>((_, k) =>
    {
        Border rahmen = new();

        k.Binde(rahmen, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(rahmen, Border.CornerRadiusProperty, CornerRadiusProperty);

        ScrollViewer inhalt = k.Teil("PART_ContentHost", new ScrollViewer());
        k.Binde(inhalt, FrameworkElement.MarginProperty, PaddingProperty);

        rahmen.Child = inhalt;
        return rahmen;
    });

    /// <summary>
    /// Vorlage ohne Rahmen und Innenabstand: der Platzhaltertext <c>PART_Platzhalter</c> und
    /// dar&#252;ber die Ansicht in <c>PART_ContentHost</c>, beide senkrecht mittig.
    /// </summary>
    internal static readonly ControlTemplate RahmenloseVorlage = ControlTemplate.Fuer<TextBoxBase>((_, k) =>
    {
        // Zuerst der Platzhaltertext, damit die Ansicht darüber zu liegen kommt.
        TextBlock platzhalter = k.Teil("PART_Platzhalter", new TextBlock
        {
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        k.Binde(platzhalter, TextBlock.TextProperty,
            w => ((TextBoxBase)w).PlaceholderText ?? string.Empty, null, PlaceholderTextProperty);
        k.Binde(platzhalter, TextElement.ForegroundProperty,
            w => w.FindResource<Brush>(ThemeFarben.PlatzhalterText, null)!);
        k.Binde(platzhalter, VisibilityProperty,
            w => ((TextBoxBase)w).PlatzhalterSichtbar ? Visibility.Visible : Visibility.Collapsed,
            null, PlatzhalterSichtbarProperty);

        ScrollViewer inhalt = k.Teil("PART_ContentHost", new ScrollViewer
        {
            VerticalAlignment = VerticalAlignment.Center
        });

        return new Layout.Grid { Children = { platzhalter, inhalt } };
    });

    static TextBoxBase()
    {
        FocusableProperty.OverrideMetadata(typeof(TextBoxBase), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(TextBoxBase), KeyDownEvent,
            (s, e) => ((TextBoxBase)s).Taste(e));
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(TextBoxBase), TextInputEvent,
            (s, e) => ((TextBoxBase)s).Zeichen(e));
        EventManager.RegisterClassHandler<TextCompositionEventArgs>(typeof(TextBoxBase), TextCompositionEvent,
            (s, e) => ((TextBoxBase)s).Komposition(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TextBoxBase), PointerPressedEvent,
            (s, e) => ((TextBoxBase)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TextBoxBase), PointerMovedEvent,
            (s, e) => ((TextBoxBase)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TextBoxBase), PointerReleasedEvent,
            (s, e) => ((TextBoxBase)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TextBoxBase), PointerCaptureLostEvent,
            (s, _) => ((TextBoxBase)s)._zeiger = null);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TextBoxBase), GotFocusEvent,
            (s, e) => { if (ReferenceEquals(s, e.Source)) ((TextBoxBase)s).FokusGeaendert(true); });
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TextBoxBase), LostFocusEvent,
            (s, e) => { if (ReferenceEquals(s, e.Source)) ((TextBoxBase)s).FokusGeaendert(false); });
    }

    private readonly TextBoxBase.Taktgeber _takt;
    private readonly RoutedEventArgs _textArgs = new(TextChangedEvent);
    private readonly RoutedEventArgs _auswahlArgs = new(SelectionChangedEvent);

    private ScrollViewer? _host;
    private uint? _zeiger;
    private bool _wortweise;
    private int _klicks;
    private int _wortAnker;
    private long _letzterKlick;
    private bool _hatKlick;
    private bool _zeilenweise;
    private Point _letzteKlickLage;

    // Beginn der Blinkphase; -1, bis der nächste Takt ihn setzt.
    private long _blinkStart = -1;

    // Zielspalte vertikaler Bewegung in Pixeln; NaN, wenn unbekannt.
    private double _zielX = double.NaN;

    // Von der Komposition ersetzter Text und Zwischenspeicher beim Übernehmen.
    private char[] _ersetzt = [];
    private char[] _kopie = [];

    private bool _zeigeCaret;

    // Zustand der laufenden IME-Komposition.
    private bool _komponiert;
    private int _kompAnfang;
    private int _kompLaenge;
    private int _ersetztLaenge;

    // Version des Puffers, für die der Zustand der Komposition noch stimmt.
    private long _kompVersion;

    /// <summary>Legt Puffer, Ansicht und Taktgeber an.</summary>
    protected TextBoxBase()
    {
        Puffer = new TextPuffer(null);
        Puffer.RueckgaengigGrenze = ProtokollErlaubt ? UndoLimit : 0;
        Ansicht = new TextAnsicht(this) { CaretSichtbar = false };
        _takt = new Taktgeber(this);
        Automation.Rolle = AutomationRolle.Eingabefeld;
    }

    /// <summary>Liefert den in der Ansicht darzustellenden Text.</summary>
    /// <returns>Der in der Ansicht darzustellende Text.</returns>
    protected internal abstract string AnzeigeText();

    /// <summary>Puffer mit Text, Auswahl und Änderungsverlauf.</summary>
    protected TextPuffer Puffer { get; }

    /// <summary>Ansicht des Textes; gemeinsamer Aufdruck- und Layoutbereich der Ableitungen.</summary>
    internal TextAnsicht Ansicht { get; }

    /// <summary>Der Text des Puffers.</summary>
    internal ReadOnlySpan<char> TextIntern => Puffer.Text;

    /// <summary>Rechteck des Zeichens an einer Stelle in Koordinaten des Steuerelementes; leer bei leerem Text.</summary>
    internal Rect ZeichenRechteck(int index)
    {
        int lang = Puffer.Laenge;
        if (lang == 0)
            return default;

        index = Math.Clamp(index, 0, lang - 1);
        Rect erstes = Ansicht.CaretBei(index);
        Rect folgendes = Ansicht.CaretBei(index + 1);
        if (erstes.IsEmpty)
            return default;

        // Bricht die Zeile nach dem Zeichen um, gilt nur der Schreibmark davor.
        double links = folgendes.Y == erstes.Y ? Math.Min(erstes.X, folgendes.X) : erstes.X;
        double rechts = folgendes.Y == erstes.Y ? Math.Max(erstes.X, folgendes.X) : erstes.Right;
        Rect innen = new(links, erstes.Y, Math.Max(1, rechts - links), erstes.Height);

        Matrix hinein = Matrix.Identity;
        int tiefe = 0;
        for (Visual? m = Ansicht; m is not null && !ReferenceEquals(m, this) && tiefe < MaxBaumTiefe; m = m.VisualParent, tiefe++)
            hinein *= m.LokalZuEltern;

        return Visual.Transformiere(innen, hinein);
    }

    /// <summary>Tritt nach einer Änderung des Textes ein.</summary>
    public event RoutedEventHandler<RoutedEventArgs> TextChanged
    {
        add => AddHandler(TextChangedEvent, value);
        remove => RemoveHandler(TextChangedEvent, value);
    }

    /// <summary>Tritt nach einer Änderung der Auswahl oder des Schreibmarkes ein.</summary>
    public event RoutedEventHandler<RoutedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>Tritt ein, wenn die Eingabetaste die <see cref="Eingabeaktion"/> auslöst.</summary>
    public event RoutedEventHandler<EingabeaktionEventArgs> EingabeaktionAusgeloest
    {
        add => AddHandler(EingabeaktionAusgeloestEvent, value);
        remove => RemoveHandler(EingabeaktionAusgeloestEvent, value);
    }

    /// <summary><see cref="TastaturProperty"/></summary>
    public Tastaturart Tastatur
    {
        get => GetValue(TastaturProperty);
        set => SetValue(TastaturProperty, value);
    }

    /// <summary><see cref="EingabeaktionProperty"/></summary>
    public Eingabeaktion Eingabeaktion
    {
        get => GetValue(EingabeaktionProperty);
        set => SetValue(EingabeaktionProperty, value);
    }

    /// <summary><see cref="IsReadOnlyProperty"/></summary>
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary><see cref="MaxLengthProperty"/></summary>
    public int MaxLength
    {
        get => GetValue(MaxLengthProperty);
        set => SetValue(MaxLengthProperty, value);
    }

    /// <summary><see cref="CaretBlinkzeitProperty"/></summary>
    public int CaretBlinkzeit
    {
        get => GetValue(CaretBlinkzeitProperty);
        set => SetValue(CaretBlinkzeitProperty, value);
    }

    /// <summary><see cref="UndoLimitProperty"/></summary>
    public int UndoLimit
    {
        get => GetValue(UndoLimitProperty);
        set => SetValue(UndoLimitProperty, value);
    }

    /// <summary><see cref="AcceptsReturnProperty"/></summary>
    public bool AcceptsReturn
    {
        get => GetValue(AcceptsReturnProperty);
        set => SetValue(AcceptsReturnProperty, value);
    }

    /// <summary><see cref="AcceptsTabProperty"/></summary>
    public bool AcceptsTab
    {
        get => GetValue(AcceptsTabProperty);
        set => SetValue(AcceptsTabProperty, value);
    }

    /// <summary><see cref="TextWrappingProperty"/></summary>
    public TextWrapping TextWrapping
    {
        get => GetValue(TextWrappingProperty);
        set => SetValue(TextWrappingProperty, value);
    }

    /// <summary><see cref="TextAlignmentProperty"/></summary>
    public TextAusrichtung TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary><see cref="SelectionBrushProperty"/></summary>
    public Brush? SelectionBrush
    {
        get => GetValue(SelectionBrushProperty);
        set => SetValue(SelectionBrushProperty, value);
    }

    /// <summary><see cref="CaretBrushProperty"/></summary>
    public Brush? CaretBrush
    {
        get => GetValue(CaretBrushProperty);
        set => SetValue(CaretBrushProperty, value);
    }

    /// <summary><see cref="PlaceholderTextProperty"/></summary>
    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary><see cref="PlatzhalterSichtbarProperty"/></summary>
    public bool PlatzhalterSichtbar => GetValue(PlatzhalterSichtbarProperty);

    /// <summary>Index des Schreibmarkes.</summary>
    public int CaretIndex
    {
        get => Puffer.Caret;
        set => Select(value, 0);
    }

    /// <summary>Anfang der Auswahl.</summary>
    public int SelectionStart => Puffer.AuswahlAnfang;

    /// <summary>Länge der Auswahl.</summary>
    public int SelectionLength => Puffer.AuswahlEnde - Puffer.AuswahlAnfang;

    /// <summary>Gibt an, ob Änderungen rückgängig gemacht werden können.</summary>
    /// <remarks><see langword="false"/> bei schreibgeschütztem Text.</remarks>
    public bool CanUndo => Puffer.KannRueckgaengig && !IsReadOnly;

    /// <summary>Gibt an, ob Änderungen wiederholt werden können.</summary>
    /// <remarks><see langword="false"/> bei schreibgeschütztem Text.</remarks>
    public bool CanRedo => Puffer.KannWiederholen && !IsReadOnly;

    /// <summary>Option des Textfeldes, ob der Text darin mehrzeilig ist.</summary>
    public bool IstMehrzeilig => AcceptsReturn || TextWrapping == TextWrapping.Wrap;

    /// <summary>Wird in der Ansicht gerade der Schreibmark gezeichnet?</summary>
    public bool CaretSichtbar => Ansicht.CaretSichtbar;

    /// <summary>Wählt einen Textbereich.</summary>
    /// <remarks>Eine Länge von <c>0</c> setzt den Schreibmark an den Anker <paramref name="start"/>.</remarks>
    /// <param name="start">Anfang der Auswahl.</param>
    /// <param name="laenge">Länge der Auswahl.</param>
    public void Select(int start, int laenge)
    {
        PruefeZugriff();
        _zielX = double.NaN;

        long bis = (long)Math.Max(0, start) + Math.Max(0, laenge);
        Waehle(start, (int)Math.Min(bis, int.MaxValue));
    }

    /// <summary>Wählt den gesamten Text aus.</summary>
    public void SelectAll()
    {
        PruefeZugriff();
        _zielX = double.NaN;
        Waehle(0, Puffer.Laenge);
    }

    /// <summary>Macht die letzte Änderung rückgängig.</summary>
    /// <returns>Ob die Änderung rückgängig gemacht wurde.</returns>
    public bool Undo()
    {
        PruefeZugriff();
        if (IsReadOnly)
            return false;

        UebernimmKomposition();
        if (!PruefeAenderung(new Textaenderung(Textaenderungsart.Rueckgaengig, Puffer.AuswahlAnfang,
                Puffer.AuswahlEnde, default)))
            return false;

        Stand vorher = Merke();
        bool erfolgt = Puffer.Rueckgaengig();
        Melde(vorher);
        return erfolgt;
    }

    /// <summary>Wiederholt die letzte rückgängig gemachte Änderung.</summary>
    /// <returns>Ob die Änderung wiederholt wurde.</returns>
    public bool Redo()
    {
        PruefeZugriff();
        if (IsReadOnly)
            return false;

        UebernimmKomposition();
        if (!PruefeAenderung(new Textaenderung(Textaenderungsart.Wiederholen, Puffer.AuswahlAnfang,
                Puffer.AuswahlEnde, default)))
            return false;

        Stand vorher = Merke();
        bool erfolgt = Puffer.Wiederholen();
        Melde(vorher);
        return erfolgt;
    }

    /// <summary>Kopiert die Auswahl.</summary>
    /// <returns><c>false</c> bei fehlender Auswahl.</returns>
    public bool Copy()
    {
        PruefeZugriff();
        if (!KopierenErlaubt || !Puffer.HatAuswahl ||
            EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage)
            return false;

        try
        {
            string? kopie;
            return (kopie = KopierText(Puffer.AuswahlAnfang, Puffer.AuswahlEnde)) is null
                ? zwischenablage.SchreibeText(Puffer.Text[Puffer.AuswahlAnfang..Puffer.AuswahlEnde])
                : zwischenablage.SchreibeText(kopie.AsSpan());
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            // Eine gesperrte Zwischenablage lässt den Vorgang scheitern.
            return false;
        }
    }

    /// <summary>Schneidet die Auswahl aus.</summary>
    /// <returns><c>false</c> bei fehlender Auswahl.</returns>
    public bool Cut()
    {
        if (IsReadOnly || !Copy())
            return false;

        return Ersetze(default, AenderungsArt.Einfuegen, Textaenderungsart.Ausschneiden);
    }

    /// <summary>Fügt die Zwischenablage ein.</summary>
    /// <returns><c>false</c> bei verbotener Änderung oder fehlendem Text.</returns>
    public bool Paste()
    {
        PruefeZugriff();
        if (IsReadOnly || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage)
            return false;

        string? text;
        try
        {
            text = zwischenablage.LeseText();
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            return false;
        }

        if (text is null)
            return false;

        ReadOnlySpan<char> neu = text;
        if (!AcceptsReturn)
        {
            int schnitt = neu.IndexOfAny('\r', '\n');
            if (schnitt >= 0)
                neu = neu[..schnitt];
        }

        return Ersetze(neu, AenderungsArt.Einfuegen, Textaenderungsart.Einfuegen);
    }

    /// <summary>
    /// Einhängestelle, an der Ableitungen jede Änderung vor ihrer Ausführung prüfen.
    /// </summary>
    /// <param name="aenderung">Die beabsichtigte Änderung.</param>
    /// <returns>Ob die Änderung ausgeführt werden darf.</returns>
    protected virtual bool PruefeAenderung(in Textaenderung aenderung) => true;

    /// <summary>
    /// Liefert den zu kopierenden Text eines Bereichs oder <see langword="null"/> für den Text des Puffers.
    /// </summary>
    private protected virtual string? KopierText(int von, int bis) => null;

    /// <summary>Gibt an, ob der Text gedämpfte Stellen enthält.</summary>
    internal virtual bool HatGedaempfte => false;

    /// <summary>Gibt an, ob die Stelle gedämpft ist.</summary>
    /// <param name="index">Stelle.</param>
    /// <returns>Ob die Stelle gedämpft ist.</returns>
    internal virtual bool IstGedaempft(int index) => false;

    /// <summary>Prüft einen Wert, der den gesamten Text ersetzen soll, mit <see cref="PruefeAenderung"/>.</summary>
    /// <param name="wert">Wert.</param>
    /// <returns>Ob der Wert zulässig ist.</returns>
    internal bool PruefeWert(ReadOnlySpan<char> wert) =>
        PruefeAenderung(new Textaenderung(Textaenderungsart.Wert, 0, Puffer.Laenge, wert));

    /// <summary>Setzt Text und Schreibmark ohne Prüfung der Änderung; eine laufende Komposition wird verworfen.</summary>
    /// <param name="text">Inhalt.</param>
    /// <param name="caret">Einstellung des Schreibmarkes.</param>
    private protected void SetzeAnzeige(ReadOnlySpan<char> text, int caret)
    {
        VerwerfeKomposition();
        Stand vorher = Merke();

        if (!Puffer.Text.SequenceEqual(text))
            Puffer.SetzeText(text);

        caret = Math.Clamp(caret, 0, Puffer.Laenge);
        Puffer.Waehle(caret, caret);

        Melde(vorher);
    }

    /// <summary>Gibt an, ob Text kopiert werden darf.</summary>
    protected virtual bool KopierenErlaubt => true;

    /// <summary>Gibt an, ob der Änderungsverlauf aufgezeichnet wird.</summary>
    protected virtual bool ProtokollErlaubt => true;

    /// <summary>Gibt an, ob Wort- und Zeilengrenzen gelten; sonst zählt der gesamte Text als ein Wort.</summary>
    protected virtual bool WortgrenzenErlaubt => true;

    /// <summary>Gibt an, ob eine Eingabemethode (IME) verwendet werden darf.</summary>
    protected virtual bool ImeErlaubt => !IsReadOnly;

    /// <summary>Gibt an, ob das Feld ein Kennwortfeld ist.</summary>
    protected virtual bool Kennwortfeld => false;

    /// <summary>
    /// Der von der Eingabemethode (IME) gerade gestaltete Textbereich (Anfang und Länge), in
    /// Zeichen, oder ein <c>default</c>-Wert bei abgeschlossener Eingabe.
    /// </summary>
    /// <remarks>Der Text selbst steht im Puffer.</remarks>
    public (int Anfang, int Laenge) KompositionsBereich => _komponiert ? (_kompAnfang, _kompLaenge) : (0, 0);

    /// <summary>Wird nach jeder Änderung des Textes aufgerufen, bevor <see cref="TextChanged"/> eintritt.</summary>
    protected virtual void OnTextGeaendert()
    {
    }

    /// <summary>Wird bei jedem Takt und beim Verlust des Fokus aufgerufen.</summary>
    protected virtual void OnTakt()
    {
    }

    /// <summary>Gibt an, ob die Ableitung weitere Takte braucht.</summary>
    protected virtual bool BrauchtTakt => false;

    /// <summary>Fordert einen Takt an.</summary>
    protected void FordereTaktAn() => EingabeVerwaltung.Von(this)?.MeldeAnimation(_takt);

    /// <summary>Setzt den Text ohne Prüfung der Änderung; eine laufende Komposition wird verworfen.</summary>
    /// <param name="text">Text.</param>
    protected void SetzeTextVonAussen(ReadOnlySpan<char> text)
    {
        VerwerfeKomposition();
        Puffer.SetzeText(text);
        NachAenderung(textGeaendert: true, auswahlGeaendert: true);
    }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Size tatsaechlich = base.ArrangeOverride(endgroesse);
        if (_zeigeCaret && _host is not null && Ansicht.Layout is not null)
        {
            _zeigeCaret = false;
            _host.ScrollIntoView(Ansicht.CaretBei(Puffer.Caret));
        }

        MeldeTexteingabe();
        return tatsaechlich;
    }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        // Die Ansicht aus der alten Vorlage lösen.
        if (_host is not null && ReferenceEquals(_host.Content, Ansicht))
            _host.Content = null;

        _host = GetTemplateChild<ScrollViewer>("PART_ContentHost");
        if (_host is null)
            return;

        _host.Content = Ansicht;
        BildlaufGeaendert();
    }

    // Stand des Textfeldes, ehe etwas geändert wird.
    private readonly record struct Stand(long Version, int Anker, int Caret);

    private Stand Merke() => new(Puffer.Version, Puffer.Anker, Puffer.Caret);

    // Meldet, was sich seit dem gemerkten Stand geändert hat.
    private void Melde(Stand vorher) => NachAenderung(
        textGeaendert: Puffer.Version != vorher.Version,
        auswahlGeaendert: Puffer.Anker != vorher.Anker || Puffer.Caret != vorher.Caret);

    /// <summary>Ersetzt die Auswahl, wenn <see cref="PruefeAenderung"/> es zulässt.</summary>
    /// <param name="neu">Neuer Inhalt.</param>
    /// <param name="art">Art.</param>
    /// <returns>Ob der Text geändert wurde.</returns>
    protected bool Ersetze(ReadOnlySpan<char> neu, AenderungsArt art) => Ersetze(neu, art, art switch
    {
        AenderungsArt.Tippen => Textaenderungsart.Tippen,
        AenderungsArt.Loeschen => Textaenderungsart.Entfernen,
        AenderungsArt.Komposition => Textaenderungsart.Komposition,
        _ => Textaenderungsart.Einfuegen
    });

    private bool Ersetze(ReadOnlySpan<char> neu, AenderungsArt art, Textaenderungsart herkunft)
    {
        UebernimmKomposition();
        if (!PruefeAenderung(new Textaenderung(herkunft, Puffer.AuswahlAnfang, Puffer.AuswahlEnde, neu)))
            return false;

        Stand vorher = Merke();
        bool geaendert = Puffer.Ersetze(neu, art);
        Melde(vorher);
        return geaendert;
    }

    private void Waehle(int anker, int caret)
    {
        UebernimmKomposition();
        Stand vorher = Merke();
        Puffer.Waehle(anker, caret);
        Melde(vorher);
    }

    private void Loesche(bool rueckwaerts, bool wort)
    {
        UebernimmKomposition();
        int caret = Puffer.Caret;
        int von, bis;
        if (Puffer.HatAuswahl)
        {
            von = Puffer.AuswahlAnfang;
            bis = Puffer.AuswahlEnde;
        }
        else if (wort && !WortgrenzenErlaubt)
        {
            if (!rueckwaerts)
                (von, bis) = (caret, Puffer.Laenge);
            else
                (von, bis) = (0, caret);
        }
        else if (rueckwaerts)
        {
            int weg = wort ? Puffer.VorigesWort(caret) : Puffer.VorigeGrenze(caret);
            (von, bis) = (weg, caret);
        }
        else
        {
            int weg = wort ? Puffer.NaechstesWort(caret) : Puffer.NaechsteGrenze(caret);
            (von, bis) = (caret, weg);
        }

        if (!PruefeAenderung(new Textaenderung(rueckwaerts ? Textaenderungsart.Ruecktaste : Textaenderungsart.Entfernen,
                von, bis, default, wort)))
            return;

        Stand vorher = Merke();

        if (wort && !WortgrenzenErlaubt)
        {
            if (!Puffer.HatAuswahl)
                Puffer.Waehle(rueckwaerts ? 0 : Puffer.Laenge, Puffer.Caret);

            Puffer.Ersetze(default, AenderungsArt.Loeschen);
        }
        else if (rueckwaerts)
        {
            Puffer.LoescheRueckwaerts(wort);
        }
        else
        {
            Puffer.LoescheVorwaerts(wort);
        }

        Melde(vorher);
    }

    // Zeile an einer Stelle samt Zeilenumbruch; ohne Wortgrenzen der gesamte Text.
    private (int Anfang, int Ende) ZeileBei(int index)
    {
        if (!WortgrenzenErlaubt)
            return (0, Puffer.Laenge);

        int anfang = Puffer.ZeilenAnfang(index);
        int ende = Puffer.ZeilenEnde(index);
        ReadOnlySpan<char> text = Puffer.Text;
        if (ende < text.Length)
            ende += text[ende] == '\r' && ende + 1 < text.Length && text[ende + 1] == '\n' ? 2 : 1;

        return (anfang, ende);
    }

    private (int Anfang, int Ende) WortBei(int index) =>
        WortgrenzenErlaubt ? Puffer.WortBei(index) : (0, Puffer.Laenge);

    // Änderungsdurchführung nach einem Eingriff.
    private void NachAenderung(bool textGeaendert, bool auswahlGeaendert)
    {
        if (textGeaendert)
        {
            _zielX = double.NaN;
            Ansicht.InvalidateMeasure();
            ZeigePlatzhalter();
            OnTextGeaendert();
            HebeAn(_textArgs);
        }

        if (auswahlGeaendert || textGeaendert)
        {
            Ansicht.InvalidateArrange();
            Ansicht.InvalidateVisual();
            Belebe();
        }

        if (auswahlGeaendert)
            HebeAn(_auswahlArgs);
    }

    private void HebeAn(RoutedEventArgs args)
    {
        // Ist das Argument noch unterwegs, ein neues verwenden.
        if (args.Source is not null)
        {
            args = new RoutedEventArgs(args.RoutedEvent);
        }

        try
        {
            args.Handled = false;
            RaiseEvent(args);
        }
        finally
        {
            args.Source = null;
        }
    }

    // Nach einer Änderung zeigt sich der Schreibmark sofort und wird ins Bild gerollt.
    private void Belebe()
    {
        _blinkStart = -1;
        _zeigeCaret = true;
        InvalidateArrange();
        Ansicht.CaretSichtbar = IsFocused && !Puffer.HatAuswahl;
        if (IsFocused)
            FordereTaktAn();
    }

    private void BlinkzeitGeaendert()
    {
        _blinkStart = -1;
        if (IsFocused)
            FordereTaktAn();
    }

    private void FokusGeaendert(bool fokus)
    {
        if (!fokus)
        {
            _zeiger = null;
            UebernimmKomposition();
        }
        else
        {
            MeldeTexteingabe();
        }

        Ansicht.InvalidateVisual();
        Belebe();
        if (!fokus)
        {
            _zeigeCaret = false;
            OnTakt();
        }
    }

    private void SchreibschutzGeaendert(bool neu)
    {
        UebernimmKomposition();
        Puffer.SchliesseSchritt();
        MeldeTexteingabe();

        if (neu)
            Automation.Zustand |= AutomationZustand.Schreibgeschuetzt;
        else
            Automation.Zustand &= ~AutomationZustand.Schreibgeschuetzt;
    }

    private void BildlaufGeaendert()
    {
        Ansicht.InvalidateMeasure();
        if (_host is null)
            return;

        bool mehrzeilig = AcceptsReturn || TextWrapping == TextWrapping.Wrap;
        _host.HorizontalScrollBarVisibility = TextWrapping == TextWrapping.Wrap
            ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        _host.VerticalScrollBarVisibility = mehrzeilig ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
    }

    /// <summary>Meldet Lage des Schreibmarkes und Art der Eingabe bei der Eingabeverwaltung.</summary>
    private void MeldeTexteingabe()
    {
        if (!IsFocused || EingabeVerwaltung.Von(this) is not {} verwaltung)
            return;

        Rect caret = Ansicht.CaretBei(Puffer.Caret);
        Matrix hinein = Matrix.Identity;
        int tiefe = 0;
        for (Visual? m = Ansicht; m is not null && !ReferenceEquals(m, this) && tiefe < MaxBaumTiefe; m = m.VisualParent, tiefe++)
            hinein *= m.LokalZuEltern;

        Point eingelaufen = hinein.Transform(new Point(caret.X, caret.Y));
        verwaltung.MeldeTexteingabe(this, ImeErlaubt,
            new Rect(eingelaufen.X, eingelaufen.Y, caret.Width, caret.Height),
            IsReadOnly ? Tastaturart.Keine : Tastatur, Eingabeaktion, AcceptsReturn, Kennwortfeld);
    }

    // -----------------------------------------------------------------------------------------
    // Eingabemethode (IME)
    // -----------------------------------------------------------------------------------------
    // Der Text der Komposition steht ohne Eintrag im Änderungsverlauf im Puffer; erst beim
    // Abschluss wird er als gewöhnliche Änderung übernommen.

    /// <summary>Verarbeitet eine Stufe der Komposition.</summary>
    private void Komposition(TextCompositionEventArgs e)
    {
        if (e.Handled || !ImeErlaubt)
            return;

        e.Handled = true;
        PruefeKomposition();

        Stand vorher = Merke();
        switch (e.Art)
        {
            case KompositionsArt.Beginn:
                UebernimmKomposition();
                vorher = Merke();
                BeginneKomposition();
                break;

            case KompositionsArt.Aenderung:
                if (!_komponiert)
                    BeginneKomposition();

                _kompLaenge = Puffer.ErsetzeOhneProtokoll(_kompAnfang, _kompAnfang + _kompLaenge, e.Text.AsSpan());
                int caret = _kompAnfang + Math.Min(e.Cursor, _kompLaenge);
                Puffer.Waehle(caret, caret);
                _kompVersion = Puffer.Version;
                break;

            case KompositionsArt.Ende:
                if (!_komponiert)
                    BeginneKomposition();

                _komponiert = false;
                StelleErsetztesHer();
                if (e.Text.Length > 0 && PruefeAenderung(new Textaenderung(Textaenderungsart.Komposition,
                        Puffer.AuswahlAnfang, Puffer.AuswahlEnde, e.Text.AsSpan())))
                    Puffer.Ersetze(e.Text.AsSpan(), AenderungsArt.Komposition);

                LeereErsetzt();
                break;
        }

        Melde(vorher);
        ZeigePlatzhalter();
        Ansicht.InvalidateVisual();
    }

    private void ZeigePlatzhalter() =>
        this.SetValue(PlatzhalterSichtbarKey,
            !string.IsNullOrEmpty(GetValue(PlaceholderTextProperty)) && Puffer.Laenge == 0 && !_komponiert);

    // Merkt sich die Auswahl, die die Komposition ersetzt.
    private void BeginneKomposition()
    {
        int anfang = Puffer.AuswahlAnfang, laenge = Puffer.AuswahlEnde - anfang;
        if (_ersetzt.Length < laenge)
            _ersetzt = new char[laenge];
        Puffer.Text[anfang..(anfang + laenge)].CopyTo(_ersetzt);

        _komponiert = true;
        (_kompAnfang, _kompLaenge, _ersetztLaenge, _kompVersion) = (anfang, laenge, laenge, Puffer.Version);
    }

    // Verwirft die Komposition, wenn sich der Puffer ohne sie geändert hat.
    private void PruefeKomposition()
    {
        if (_komponiert && (Puffer.Version != _kompVersion ||
            _kompAnfang < 0 || _kompLaenge < 0 || (long)_kompAnfang + _kompLaenge > Puffer.Laenge ||
            _ersetztLaenge > _ersetzt.Length))
            VerwerfeKomposition();
    }

    private void VerwerfeKomposition()
    {
        if (!_komponiert)
            return;

        _komponiert = false;
        LeereErsetzt();
        ZeigePlatzhalter();
        Ansicht.InvalidateVisual();
    }

    // Setzt den von der Komposition ersetzten Text wieder ein und wählt ihn.
    private void StelleErsetztesHer()
    {
        int max = Puffer.MaxLength;
        Puffer.MaxLength = 0; // Ohne Längengrenze, damit der alte Text sicher wieder hineinpasst.
        try
        {
            Puffer.ErsetzeOhneProtokoll(_kompAnfang, _kompAnfang + _kompLaenge, _ersetzt.AsSpan(0, _ersetztLaenge));
            Puffer.Waehle(_kompAnfang, _kompAnfang + _ersetztLaenge);
        }
        finally
        {
            Puffer.MaxLength = max;
        }
    }

    private void LeereErsetzt()
    {
        // Den gemerkten Text löschen; einen großen Zwischenspeicher freigeben.
        Array.Clear(_ersetzt, 0, Math.Min(_ersetztLaenge, _ersetzt.Length));
        _ersetztLaenge = 0;
        if (_ersetzt.Length > 4096)
            _ersetzt = [];
    }

    // Schließt eine laufende Komposition ab und übernimmt ihren Text als gewöhnliche Änderung.
    private void UebernimmKomposition()
    {
        if (!_komponiert)
            return;

        PruefeKomposition();
        if (!_komponiert)
            return;

        Stand vorher = Merke();

        _komponiert = false;
        int laenge = _kompLaenge;
        if (_kopie.Length < laenge)
            _kopie = new char[laenge];
        Puffer.Text.Slice(_kompAnfang, laenge).CopyTo(_kopie);
        StelleErsetztesHer();

        if (laenge > 0 && PruefeAenderung(new Textaenderung(Textaenderungsart.Komposition,
                Puffer.AuswahlAnfang, Puffer.AuswahlEnde, _kopie.AsSpan(0, laenge))))
            Puffer.Ersetze(_kopie.AsSpan(0, laenge), AenderungsArt.Komposition);

        Array.Clear(_kopie, 0, laenge);
        LeereErsetzt();
        Melde(vorher);
        ZeigePlatzhalter();
        Ansicht.InvalidateVisual();
    }

    // -----------------------------------------------------------------------------------------

    private void Zeichen(TextInputEventArgs e)
    {
        if (e.Handled || IsReadOnly)
            return;

        e.Handled = true;
        UebernimmKomposition();

        // Ein Zeichen belegt höchstens zwei UTF-16-Einheiten.
        Span<char> zeichen = stackalloc char[2];
        Ersetze(zeichen[..e.Zeichen.EncodeToUtf16(zeichen)], AenderungsArt.Tippen);
    }

    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || (e.Modifikatoren & ModifierKeys.Alt) != 0)
            return;

        bool strg = (e.Modifikatoren & ModifierKeys.Control) != 0;
        bool umschalt = (e.Modifikatoren & ModifierKeys.Shift) != 0;
        e.Handled = Taste(e.Key, strg, umschalt);
    }

    private bool Taste(Key taste, bool strg, bool umschalt)
    {
        bool schreibbar = !IsReadOnly;
        int caret = Puffer.Caret;

        switch (taste)
        {
            case Key.Left:
            case Key.Right:
                bool vorwaerts = taste == Key.Right ^ ZeileVonRechts(caret);
                Bewege(strg && !WortgrenzenErlaubt ? vorwaerts ? Puffer.Laenge : 0
                    : strg ? vorwaerts ? Puffer.NaechstesWort(caret) : Puffer.VorigesWort(caret)
                    : Puffer.HatAuswahl && !umschalt
                        ? vorwaerts ? Puffer.AuswahlEnde : Puffer.AuswahlAnfang
                        : vorwaerts ? Puffer.NaechsteGrenze(caret) : Puffer.VorigeGrenze(caret),
                    umschalt);
                return true;

            case Key.Home:
            case Key.End:
                Bewege(strg ? taste == Key.Home ? 0 : Puffer.Laenge : ZeilenRand(caret, taste == Key.End), umschalt);
                return true;

            case Key.Up:
            case Key.Down:
                if (!IstMehrzeilig)
                    break;

                Zeilenwechsel(taste == Key.Down ? 1 : -1, umschalt);
                return true;

            case Key.PageUp:
            case Key.PageDown:
                if (!IstMehrzeilig)
                    break;

                Seitenwechsel(taste == Key.PageDown ? 1 : -1, umschalt);
                return true;

            case Key.Back:
                if (!schreibbar)
                    break;

                Loesche(true, strg);
                return true;

            case Key.Delete:
                if (umschalt && !strg)
                {
                    // Umschalt+Entf schneidet aus.
                    Cut();
                    return true;
                }

                if (!schreibbar)
                    break;

                Loesche(false, strg);
                return true;

            case Key.Insert:
                if (strg == umschalt)
                    break;

                if (strg)
                    Copy();
                else
                    Paste();
                return true;

            case Key.A:
                if (strg && !umschalt)
                {
                    SelectAll();
                    return true;
                }

                break;

            case Key.C:
                if (strg && !umschalt)
                {
                    Copy();
                    return true;
                }

                break;

            case Key.X:
                if (strg && !umschalt)
                {
                    Cut();
                    return true;
                }

                break;

            case Key.V:
                if (strg && !umschalt)
                {
                    Paste();
                    return true;
                }

                break;

            case Key.Z:
                if (strg)
                {
                    if (umschalt)
                        Redo();
                    else
                        Undo();
                    return true;
                }

                break;

            case Key.Y:
                if (strg && !umschalt)
                {
                    Redo();
                    return true;
                }

                break;

            case Key.Enter:
                if (AcceptsReturn && schreibbar && !strg)
                {
                    Ersetze("\n".AsSpan(), AenderungsArt.Tippen);
                    return true;
                }

                if (!AcceptsReturn && !strg && !umschalt)
                    return LoeseEingabeaktionAus();

                break;

            case Key.Tab:
                if (AcceptsTab && schreibbar && !strg)
                {
                    Ersetze("\t".AsSpan(), AenderungsArt.Tippen);
                    return true;
                }

                break;
        }

        return false;
    }

    // Löst die Eingabeaktion aus; ohne Behandlung durch das Ereignis wird der Fokus
    // weitergegeben oder abgegeben.
    // Gibt zurück, ob die Taste verbraucht wird.
    private bool LoeseEingabeaktionAus()
    {
        UebernimmKomposition();

        Eingabeaktion aktion = Eingabeaktion;
        EingabeaktionEventArgs e = new(aktion);
        RaiseEvent(e);
        if (e.Handled)
            return true;

        if (!IsFocused)
            return true;

        if (aktion is Eingabeaktion.Weiter or Eingabeaktion.Fertig &&
            EingabeVerwaltung.Von(this) is { } verwaltung)
        {
            if (aktion == Eingabeaktion.Weiter && verwaltung.BewegeFokus(false))
                return true;

            verwaltung.Fokussiere(null);
            return true;
        }

        return false;
    }

    /// <summary>Versetzt den Schreibmark und verwirft die Vertikalstelle.</summary>
    private void Bewege(int ziel, bool erweitern)
    {
        _zielX = double.NaN;
        Waehle(erweitern ? Puffer.Anker : ziel, ziel);
    }

    /// <summary>Gibt an, ob die Zeile am Schreibmark von rechts nach links geschrieben wird.</summary>
    private bool ZeileVonRechts(int index)
    {
        TextLayout? layout = Ansicht.Layout;
        return layout is not null && layout.Zeilen[layout.ZeileVon(index)].RechtsNachLinks;
    }

    // Anfang oder Ende der Zeile an einer Stelle; ohne Layout nach dem Puffer.
    private int ZeilenRand(int index, bool ende)
    {
        TextLayout? layout = Ansicht.AktuellesLayout();
        if (layout is null)
            return ende ? Puffer.ZeilenEnde(index) : Puffer.ZeilenAnfang(index);

        TextZeile z = layout.Zeilen[layout.ZeileVon(index)];
        return layout.IndexBei(new Point(ende != z.RechtsNachLinks ? double.PositiveInfinity : double.NegativeInfinity,
            z.Oben + z.Hoehe / 2));
    }

    private void Zeilenwechsel(int richtung, bool erweitern)
    {
        TextLayout? layout = Ansicht.AktuellesLayout();
        if (layout is null)
            return;

        int zeile = layout.ZeileVon(Puffer.Caret) + richtung;
        if (zeile < 0 || zeile >= layout.Zeilen.Count)
            return;

        if (double.IsNaN(_zielX))
            _zielX = layout.Caret(Puffer.Caret).X;

        TextZeile ziel = layout.Zeilen[zeile];
        int index = layout.IndexBei(new Point(_zielX, ziel.Oben + ziel.Hoehe / 2));
        Waehle(erweitern ? Puffer.Anker : index, index);
    }

    private void Seitenwechsel(int richtung, bool erweitern)
    {
        TextLayout? layout = Ansicht.AktuellesLayout();
        if (layout is null)
            return;

        // Eine Seite ist die Höhe des Ausschnitts; ohne Ausschnitt eine Zeilenhöhe.
        Wellavik.UI.Layout.ScrollViewer? r = _host;
        double seite = r is not null && r.ViewportSize.Height > 0d ? r.ViewportSize.Height
            : Ansicht.ZeilenHoehe;

        Rect caret = layout.Caret(Puffer.Caret);
        if (double.IsNaN(_zielX))
            _zielX = caret.X;

        int index = layout.IndexBei(new Point(_zielX, caret.Y + caret.Height / 2 + richtung * seite));
        _host?.ScrolleUm(0, richtung * seite);
        Waehle(erweitern ? Puffer.Anker : index, index);
    }

    private int IndexBei(PointerEventArgs e) =>
        Ansicht.AktuellesLayout()?.IndexBei(e.PositionIn(Ansicht)) ?? 0;

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
            return;

        e.Handled = true;
        UebernimmKomposition();

        long wann = e.Zeit;
        bool doppelt = _hatKlick && wann - _letzterKlick is >= 0 and <= DoppelklickZeit
            && Math.Abs(e.Position.X - _letzteKlickLage.X) <= DoppelklickWeg
            && Math.Abs(e.Position.Y - _letzteKlickLage.Y) <= DoppelklickWeg;
        _klicks = doppelt ? Math.Min(_klicks + 1, 3) : 1;
        _zielX = double.NaN;
        _letzterKlick = wann;
        _letzteKlickLage = e.Position;
        _hatKlick = true;
        int index = IndexBei(e);

        _wortweise = _klicks == 2;
        _zeilenweise = _klicks == 3;
        if (_zeilenweise)
        {
            (int anfang, int ende) = ZeileBei(index);
            _wortAnker = anfang;
            Waehle(anfang, ende);
        }
        else if (_wortweise)
        {
            (int anfang, int ende) = WortBei(index);
            _wortAnker = anfang;
            Waehle(anfang, ende);
        }
        else
        {
            Waehle((e.Modifikatoren & ModifierKeys.Shift) != 0 ? Puffer.Anker : index, index);
        }

        if (CapturePointer(e.ZeigerId))
            _zeiger = e.ZeigerId;
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
            return;

        e.Handled = true;
        _zielX = double.NaN;
        int index = IndexBei(e);

        if (!_wortweise && !_zeilenweise)
        {
            Waehle(Puffer.Anker, index);
            return;
        }

        (int anfang, int ende) = _zeilenweise ? ZeileBei(index) : WortBei(index);
        (int aAnfang, int aEnde) = _zeilenweise ? ZeileBei(_wortAnker) : WortBei(_wortAnker);
        Waehle(index < _wortAnker ? aEnde : aAnfang, index < _wortAnker ? anfang : ende);
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
            return;

        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    // Lässt den Schreibmark blinken; gibt zurück, ob weitere Takte gebraucht werden.
    private bool Schritt(long zeit)
    {
        OnTakt();

        if (!IsFocused)
        {
            Ansicht.CaretSichtbar = false;
            return BrauchtTakt;
        }

        if (_blinkStart < 0)
            _blinkStart = zeit;

        long seit = zeit - _blinkStart;
        int zyklus = CaretBlinkzeit;
        bool ohnePause = zyklus == 0 || seit >= BlinkDauer || Puffer.HatAuswahl;
        Ansicht.CaretSichtbar = !Puffer.HatAuswahl && (ohnePause || seit / zyklus % 2 == 0);

        return !ohnePause || BrauchtTakt;
    }

    // Leitet die Takte an das Textfeld weiter.
    private sealed class Taktgeber(TextBoxBase besitzer) : ITaktTeilnehmer
    {
        public bool Takt(long zeit) => besitzer.Schritt(zeit);
    }
}

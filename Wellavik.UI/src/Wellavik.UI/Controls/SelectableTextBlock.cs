using System.Runtime.CompilerServices;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Controls.Text;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein ein- oder mehrzeiliger Text, dessen Inhalt der Anwender mit der Maus oder der Tastatur auswählen kann.
/// </summary>
/// <remarks>
/// <c>SelectionStart</c> <c>7</c>, <c>SelectionEnd</c> <c>3</c> liefert denselben Bereich wie
/// <c>SelectionStart</c> <c>3</c>, <c>SelectionEnd</c> <c>7</c>. Ohne Auswahl sind Anker und Ende gleich.
/// </remarks>
public class SelectableTextBlock : TextBlock
{
    private const int MaxTiefe = 16;

    /// <summary>Wird vor dem Schreiben in die Zwischenablage gemeldet.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> CopyingToClipboardEvent =
        EventManager.Register<RoutedEventArgs>("CopyingToClipboard", RoutingStrategy.Bubble, typeof(SelectableTextBlock));

    public static readonly WellavikProperty<int> SelectionStartProperty =
        WellavikProperty.Register<SelectableTextBlock, int>(nameof(SelectionStart), new PropertyMetadata<int>(0)
        {
            Begrenzung = (o, w) => ((SelectableTextBlock)o).Begrenze(w, false),
            Geaendert = (o, _, _) => ((SelectableTextBlock)o).AuswahlGeaendert()
        });

    public static readonly WellavikProperty<int> SelectionEndProperty =
        WellavikProperty.Register<SelectableTextBlock, int>(nameof(SelectionEnd), new PropertyMetadata<int>(0)
        {
            Begrenzung = (o, w) => ((SelectableTextBlock)o).Begrenze(w, true),
            Geaendert = (o, _, _) => ((SelectableTextBlock)o).AuswahlGeaendert()
        });

    /// <summary>Eigene Markierungsfarbe; ohne sie gilt die des Themas. Fehlt auch die, gilt die Standardauswahl.</summary>
    public static readonly WellavikProperty<Brush?> SelectionBrushProperty =
        WellavikProperty.Register<SelectableTextBlock, Brush?>(nameof(SelectionBrush), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateVisual()
        });

    public static readonly WellavikProperty<Brush?> SelectionForegroundBrushProperty =
        WellavikProperty.Register<SelectableTextBlock, Brush?>(nameof(SelectionForegroundBrush), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateVisual()
        });

    static SelectableTextBlock()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SelectableTextBlock), UIElement.PointerPressedEvent,
            (s, e) => ((SelectableTextBlock)s).Gedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SelectableTextBlock), UIElement.PointerMovedEvent,
            (s, e) => ((SelectableTextBlock)s).Bewegt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SelectableTextBlock), UIElement.PointerReleasedEvent,
            (s, e) => ((SelectableTextBlock)s).Losgelassen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SelectableTextBlock), UIElement.PointerCaptureLostEvent,
            (s, _) => ((SelectableTextBlock)s)._zeiger = null, false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(SelectableTextBlock), UIElement.KeyDownEvent,
            (s, e) => ((SelectableTextBlock)s).Taste(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(SelectableTextBlock), UIElement.LostFocusEvent,
            (s, e) =>
            {
                if (s == e.Source)
                    ((SelectableTextBlock)s).FokusVerloren();
            }, false);
    }

    // Zwischengespeicherte Auswahlrechtecke; neu berechnet, sobald Layout oder Bereich wechseln.
    private readonly List<Rect> _rechtecke = [];
    private TextLayout? _rechteckLayout;
    private int _rechteckVon = -1, _rechteckBis = -1;
    private string _inhalt = "";

    private readonly ContextMenu _menue;
    private readonly MenuItem _kopieren;
    private readonly MenuItem _alles;

    private uint? _zeiger;
    private int _klicks;
    private int _wortAnker, _wortEnde;
    private int _tiefe;
    private bool _wortweise;
    private bool _hatKlick;
    private bool _imWaehlen, _geaendertImWaehlen;
    private bool _beruehrt;
    private long _letzterKlick;
    private Point _letzteKlickLage;
    private Point _beruehrtLage;

    /// <summary>
    /// Fokussierbar, Zeiger-Symbol <c>IBeam</c> und Kontextmenü mit den Auswahlbefehlen.
    /// </summary>
    public SelectableTextBlock()
    {
        Focusable = true;
        Cursor = Cursors.IBeam;

        _kopieren = new MenuItem();
        _kopieren.Click += (_, _) => Copy();
        _alles = new MenuItem();
        _alles.Click += (_, _) => SelectAll();
        _menue = new ContextMenu();
        _menue.Items.Add(_kopieren);
        _menue.Items.Add(_alles);
        _menue.Opened += (_, _) => MenueOffen();

        BeschrifteMenue();
        ContextMenuService.SetContextMenu(this, _menue);
    }

    public int SelectionStart
    {
        get => GetValue(SelectionStartProperty);
        set => SetValue(SelectionStartProperty, value);
    }

    public int SelectionEnd
    {
        get => GetValue(SelectionEndProperty);
        set => SetValue(SelectionEndProperty, value);
    }

    public Brush? SelectionBrush
    {
        get => GetValue(SelectionBrushProperty);
        set => SetValue(SelectionBrushProperty, value);
    }

    public Brush? SelectionForegroundBrush
    {
        get => GetValue(SelectionForegroundBrushProperty);
        set => SetValue(SelectionForegroundBrushProperty, value);
    }

    /// <summary>Der ausgewählte Text; leer ohne Auswahl.</summary>
    public string SelectedText
    {
        get
        {
            var (anker, ende) = Bereich();
            return anker != ende ? InhaltIntern[anker..ende] : "";
        }
    }

    public bool CanCopy => SelectionStart != SelectionEnd;

    /// <summary>Wird vor Schreiben in die Zwischenablage gemeldet. Markiert ein Behandler das Ereignis als behandelt, wird nicht kopiert.</summary>
    public event RoutedEventHandler<RoutedEventArgs> CopyingToClipboard
    {
        add => AddHandler(CopyingToClipboardEvent, value);
        remove => RemoveHandler(CopyingToClipboardEvent, value);
    }

    /// <summary>Wird gemeldet, wenn sich <see cref="SelectionStart"/> oder <see cref="SelectionEnd"/> ändert.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Markiert ab <paramref name="start"/> den Bereich der Länge <paramref name="laenge"/>; negative Längen gelten als 0.
    /// </summary>
    public void Select(int start, int laenge)
    {
        // Die Summe in long, mit anschließender Begrenzung, damit sie nicht überläuft.
        Waehle(start, (int)Math.Clamp((long)start + Math.Max(0, laenge), int.MinValue, int.MaxValue));
    }

    /// <summary>Die Auswahl auf den ganzen Text.</summary>
    public void SelectAll() => Waehle(0, InhaltIntern.Length);

    /// <summary>Der Cursor an das Ende der Auswahl.</summary>
    public void ClearSelection() => Waehle(SelectionEnd, SelectionEnd);

    /// <summary>
    /// Schreibt die Auswahl nach <see cref="CopyingToClipboard"/> in die Zwischenablage. <c>false</c>, wenn nichts
    /// ausgewählt ist, ein Behandler das Kopieren unterbindet oder keine Zwischenablage verfügbar ist.
    /// </summary>
    public bool Copy()
    {
        if (!CanCopy)
            return false;

        var ereignis = new RoutedEventArgs(CopyingToClipboardEvent);
        RaiseEvent(ereignis);
        if (ereignis.Handled || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage)
            return false;

        var (anker, ende) = Bereich();
        try { return zwischenablage.SchreibeText(InhaltIntern.AsSpan(anker, ende - anker)); }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return false; }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SelectableTextBlockAutomationPeer(this);

    /// Der zuletzt übernommene Inhalt.
    internal string InhaltIntern => _inhalt;

    /// <summary>
    /// Rechteck des Zeichens an <paramref name="index"/>, für die Eingabehilfe. Ohne Layout oder Inhalt leer.
    /// </summary>
    internal Rect ZeichenRechteck(int index)
    {
        if (Layout is not { } layout || InhaltIntern.Length is 0)
            return default;
        index = Math.Clamp(index, 0, InhaltIntern.Length - 1);

        var anfang = layout.Caret(index);
        var ende = layout.Caret(Wortgrenzen.NaechsteGrenze(InhaltIntern.AsSpan(), index));
        var links = anfang.Y == ende.Y ? Math.Min(anfang.X, ende.X) : anfang.X;
        var rechts = anfang.Y == ende.Y ? Math.Max(anfang.X, ende.X) : anfang.X + 1;
        return new Rect(links, anfang.Y, Math.Max(1, rechts - links), anfang.Height);
    }

    private protected override void InhaltGeaendert()
    {
        _inhalt = Inhalt();
        // Über Begrenze auf den neuen Inhalt zurückführen, damit die Auswahl nicht über das Ende hinausreicht.
        Waehle(SelectionStart, SelectionEnd);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var groesse = base.MeasureOverride(verfuegbar);
        AbgleichNachSetzen();
        return groesse;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        var groesse = base.ArrangeOverride(endgroesse);
        AbgleichNachSetzen();
        return groesse;
    }

    /// <summary>
    /// Übernimmt einen seit dem letzten Abgleich geänderten Inhalt und führt die Auswahl darauf zurück.
    /// </summary>
    private void AbgleichNachSetzen()
    {
        var inhalt = Inhalt();
        if (ReferenceEquals(inhalt, _inhalt))
            return;
        _inhalt = inhalt;
        // Über Begrenze auf den neuen Inhalt zurückführen, damit die Auswahl nicht über das Ende hinausreicht.
        Waehle(SelectionStart, SelectionEnd);
    }

    // --- Zeichnen ---------------------------------------------------------------

    /// Zeichnet die Auswahlfläche unter dem Text und den ausgewählten Text in der Auswahl-Vordergrundfarbe darüber.
    protected override void OnRender(DrawingContext dc)
    {
        var (anker, ende) = Bereich();
        if (anker == ende || Layout is not { } layout)
        {
            base.OnRender(dc);
            return;
        }

        if (!ReferenceEquals(layout, _rechteckLayout) || anker != _rechteckVon || ende != _rechteckBis)
        {
            (_rechteckLayout, _rechteckVon, _rechteckBis) = (layout, anker, ende);
            _rechtecke.Clear();
            layout.Auswahl(anker, ende, _rechtecke);
        }

        var fokussiert = IsFocused || _menue.IsOpen;
        var flaeche = SelectionBrush
                      ?? FindResource<Brush>(fokussiert ? ThemeFarben.TextauswahlFlaeche : ThemeFarben.TextauswahlFlaecheOhneFokus)
                      ?? TextBoxBase.StandardAuswahl;

        foreach (var rechteck in _rechtecke)
            dc.DrawRectangle(flaeche, null, rechteck);

        base.OnRender(dc);

        if ((SelectionForegroundBrush ?? FindResource<Brush>(ThemeFarben.TextauswahlText)) is not { } vordergrund)
            return;

        // Innerhalb der Rechtecke in der Auswahl-Vordergrundfarbe, an der Stelle des Textes.
        foreach (var rechteck in _rechtecke)
        {
            dc.PushClip(rechteck);
            TextZeichner.DrawTextLayout(dc, vordergrund, layout, default);
            dc.Pop();
        }
    }

    // --- Auswahl ----------------------------------------------------------------

    private (int v, int b) Bereich()
    {
        var a = Math.Min(SelectionStart, InhaltIntern.Length);
        var b = Math.Min(SelectionEnd, InhaltIntern.Length);
        return a > b ? (b, a) : (a, b);
    }

    /// <summary>
    /// Begrenzt <paramref name="wert"/> auf den Inhalt und rückt ihn auf eine Zeichengrenze: auf die vorige oder,
    /// bei <paramref name="vorwaerts"/>, auf die nächste.
    /// </summary>
    private int Begrenze(int wert, bool vorwaerts)
    {
        var inhalt = InhaltIntern.AsSpan();
        var grenze = Math.Clamp(wert, 0, inhalt.Length);
        if (grenze is 0 || grenze == inhalt.Length)
            return grenze;
        var ausBidi = default(long);
        var vor = Wortgrenzen.VorigeGrenze(inhalt, grenze + 1, ref ausBidi);
        if (vor == grenze)
            return grenze;
        return vorwaerts ? Wortgrenzen.NaechsteGrenze(inhalt, vor) : vor;
    }

    /// <summary>
    /// Setzt <see cref="SelectionStart"/> und <see cref="SelectionEnd"/> im Paar und meldet <see cref="SelectionChanged"/>
    /// höchstens einmal, nach beiden Werten.
    /// </summary>
    private void Waehle(int anker, int ende)
    {
        var warImWaehlen = _imWaehlen;
        var warGeaendert = _geaendertImWaehlen;
        _imWaehlen = true;
        _geaendertImWaehlen = false;
        try
        {
            SetValue(SelectionStartProperty, anker);
            SetValue(SelectionEndProperty, ende);
        }
        finally { _imWaehlen = warImWaehlen; }

        var geaendert = _geaendertImWaehlen;
        _geaendertImWaehlen = warGeaendert | geaendert;
        if (geaendert && !warImWaehlen)
            Melde();
    }

    private void AuswahlGeaendert()
    {
        InvalidateVisual();
        // Innerhalb von Waehle meldet erst Waehle selbst, nachdem beide Werte gesetzt sind.
        if (_imWaehlen)
            _geaendertImWaehlen = true;
        else
            Melde();
    }

    private void Melde()
    {
        if (_tiefe >= MaxTiefe || SelectionChanged is not { } diese)
            return;
        _tiefe++;
        try { diese(this, EventArgs.Empty); }
        finally { _tiefe--; }
    }

    // --- Zeiger -----------------------------------------------------------------

    private int IndexBei(PointerEventArgs e) => Layout?.IndexBei(e.PositionIn(this)) ?? 0;

    private (int Anker, int Ende) WortBei(int index)
    {
        var ausBidi = 0L;
        return Wortgrenzen.WortBei(InhaltIntern.AsSpan(), index, ref ausBidi);
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste is not ZeigerTasten.Links)
            return;

        // Eine Berührung wählt nicht; die Stelle wird für das Kontextmenü gemerkt.
        if (e.ZeigerArt is not ZeigerArt.Maus)
        {
            (_beruehrt, _beruehrtLage) = (true, e.PositionIn(this));
            if (CanCopy)
                ClearSelection();
            return;
        }

        e.Handled = true;
        Focus();

        var zeit = e.Zeit - _letzterKlick;
        var mehr = _hatKlick
                   && zeit is >= 0 and <= 500
                   && Math.Abs(e.Position.X - _letzteKlickLage.X) <= 4
                   && Math.Abs(e.Position.Y - _letzteKlickLage.Y) <= 4;

        _klicks = mehr ? Math.Min(_klicks + 1, 3) : 1;
        (_letzterKlick, _letzteKlickLage, _hatKlick) = (e.Zeit, e.Position, true);

        var index = IndexBei(e);
        _wortweise = _klicks is 2;

        if (_klicks is 3)
            SelectAll();
        else if (_wortweise)
        {
            (_wortAnker, _wortEnde) = WortBei(index);
            Waehle(_wortAnker, _wortEnde);
        }
        else
            Waehle(e.Modifikatoren.HasFlag(ModifierKeys.Shift) ? SelectionStart : index, index);

        if (_klicks is < 3 && CapturePointer(e.ZeigerId))
            _zeiger = e.ZeigerId;
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
            return;
        e.Handled = true;
        var index = IndexBei(e);

        if (!_wortweise)
        {
            Waehle(SelectionStart, index);
            return;
        }

        var (anker, ende) = WortBei(index);
        // Rückwärts vom Ende des Ausgangsworts aus.
        if (index < _wortAnker)
            Waehle(_wortEnde, anker);
        else
            Waehle(_wortAnker, ende);
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (e.ZeigerArt is not ZeigerArt.Maus)
            _beruehrt = false;

        if (_zeiger != e.ZeigerId)
            return;
        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    /// <summary>
    /// Nach einer Berührung markiert das Öffnen des Kontextmenüs das berührte Wort; danach werden die Einträge
    /// beschriftet und „Kopieren“ freigegeben, wenn etwas ausgewählt ist.
    /// </summary>
    private void MenueOffen()
    {
        if (_beruehrt && Layout is { } layout)
        {
            _beruehrt = false;
            var (anfang, ende) = WortBei(layout.IndexBei(_beruehrtLage));
            Waehle(anfang, ende);
        }
        BeschrifteMenue();
        _kopieren.IsEnabled = CanCopy;
    }

    private void BeschrifteMenue()
    {
        _kopieren.Header = Standardtexte.Text(Standardtext.Kopieren);
        _alles.Header = Standardtexte.Text(Standardtext.AllesAuswaehlen);
    }

    private void FokusVerloren()
    {
        _zeiger = null;
        // Geht der Fokus an das offene Kontextmenü, bleibt die Markierung stehen.
        if (!_menue.IsOpen)
            ClearSelection();
    }

    /// <summary>
    /// Tastaturbefehle: Strg+A, Strg+C bzw. Strg+Einfg, Esc, Umschalt(+Strg)+Links/Rechts und Umschalt+Pos1/Ende.
    /// </summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled)
            return;
        var mod = e.Modifikatoren;
        var strg = mod.HasFlag(ModifierKeys.Control);
        var umschalt = mod.HasFlag(ModifierKeys.Shift);

        switch (e.Key)
        {
            case Key.A when mod is ModifierKeys.Control:
                SelectAll();
                break;
            case Key.C or Key.Insert when mod is ModifierKeys.Control:
                if (CanCopy) Copy(); else return;
                break;
            case Key.Escape when mod is ModifierKeys.None:
                if (CanCopy) ClearSelection(); else return;
                break;
            case Key.Left or Key.Right
                when umschalt && (mod & ~(ModifierKeys.Control | ModifierKeys.Shift)) is ModifierKeys.None:
                var ausBidi = 0L;
                var ende = SelectionEnd;
                var nachRechts = e.Key is Key.Right;
                ende = nachRechts != (Layout is { } layout && layout.Zeilen[layout.ZeileVon(ende)].RechtsNachLinks)
                    ? strg ? Wortgrenzen.NaechstesWort(InhaltIntern.AsSpan(), ende, ref ausBidi)
                        : Wortgrenzen.NaechsteGrenze(InhaltIntern.AsSpan(), ende)
                    : strg ? Wortgrenzen.VorigesWort(InhaltIntern.AsSpan(), ende, ref ausBidi)
                        : Wortgrenzen.VorigeGrenze(InhaltIntern.AsSpan(), ende, ref ausBidi);
                Waehle(SelectionStart, ende);
                break;
            case Key.Home or Key.End when mod is ModifierKeys.Shift:
                Waehle(SelectionStart, e.Key is Key.Home ? 0 : InhaltIntern.Length);
                break;
            default:
                return;
        }
        e.Handled = true;
    }
}

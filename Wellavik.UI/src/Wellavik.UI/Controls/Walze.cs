using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Walze des Picker-Rädchens: eine Bahn aus Zeilen um den ausgewählten Eintrag.
/// <c>Endlos</c> läßt sie rollen: auf den letzten Eintrag folgt wieder der erste.
/// </summary>
internal sealed class Walze : Control
{
    /// <summary>Höchstzahl an Einträgen einer Walze.</summary>
    public const int MaxEintraege = 1000;
    /// <summary>Höchste Verschachtelungstiefe der Änderungsmeldung.</summary>
    public const int MaxTiefe = 8;
    /// <summary>Höchstzahl sichtbarer Zeilen (Theme-Spielraum).</summary>
    private const int MaxZeilen = 15;
    private const int StandardZeilen = 5;
    private const double StandardHoehe = 32d;
    /// <summary>Versatz der Zeilen in Zeilenhöhen; die Gleitanimation führt ihn gegen 0.</summary>
    internal static readonly WellavikProperty<double> VersatzProperty = WellavikProperty.Register<Walze, double>(
        "Versatz",
        new PropertyMetadata<double>(0d) { Geaendert = static (o, _, _) => ((Walze)o)._bahn?.InvalidateArrange() });

    private static readonly Uebergang<double> Gleiten =
        new(TimeSpan.FromMilliseconds(120), Interpolationen.Zahl, Beschleunigungen.Ausrollen);

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Walze>(static (_, k) => new Grid
    {
        ClipToBounds = true,
        Children =
        {
            k.Teil<Border>("PART_Band", new Border
            {
                VerticalAlignment = Wellavik.UI.VerticalAlignment.Center,
                IsHitTestVisible = false,
            }),
            k.Teil<Walzenbahn>("PART_Zeilen", new Walzenbahn()),
        },
    });

    private readonly int _anzahl;
    private readonly int _anfang;
    private readonly int _schritt;
    private readonly bool _endlos;
    private readonly bool _zweistellig;
    private readonly string[]? _namen;
    private readonly Walzenzeile[] _zeilen = new Walzenzeile[MaxZeilen + 2];

    private int _gewaehlt;
    private int _zeilenzahl;
    private int _sichtbar = StandardZeilen;
    private double _hoehe = StandardHoehe;
    private Walzenbahn? _bahn;
    private Border? _band;

    // Tastenpuffer: Zifferngruppen wie "23" treffen erst die 2, dann die 23.
    private int _tiefe;
    private int _puffer;
    private int _pufferN;

    // Ziehen: der Finger dreht die Walze je Zeilenhöhe um einen Schritt.
    private bool _ziehen;
    private bool _gezogen;
    private uint _zeigerId;
    private double _startY;
    private int _angewendet;

    static Walze()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(Walze), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Walze), UIElement.KeyDownEvent,
            static (s, e) => ((Walze)s).Taste(e), false);
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(Walze), UIElement.TextInputEvent,
            static (s, e) => ((Walze)s).Zeichen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Walze), UIElement.PointerPressedEvent,
            static (s, e) => ((Walze)s).ZeigerRunter(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Walze), UIElement.PointerMovedEvent,
            static (s, e) => ((Walze)s).ZeigerBewegt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Walze), UIElement.PointerReleasedEvent,
            static (s, e) => ((Walze)s).ZeigerHoch(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Walze), UIElement.PointerCaptureLostEvent,
            static (s, _) => ((Walze)s)._ziehen = false, true);
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(Walze), UIElement.PointerWheelChangedEvent,
            static (s, e) => ((Walze)s).RadGedreht(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Walze), UIElement.LostFocusEvent,
            static (s, _) => ((Walze)s)._pufferN = 0, true);
    }

    internal Walze(int anzahl, bool endlos, int anfang = 0, int schritt = 1, bool zweistellig = true,
        string[]? namen = null)
    {
        // Mit Namen ist die Anzahl die Länge der Liste.
        if (namen is { Length: > 0 }) anzahl = namen.Length;
        if (anzahl > MaxEintraege)
            Kalenderregeln.MeldeUeberlauf($"Eine Walze hat höchstens {MaxEintraege} Einträge; die weiteren entfallen.");
        _anzahl = Math.Clamp(anzahl, 1, MaxEintraege);
        _endlos = endlos;
        _anfang = anfang;
        _schritt = Math.Max(1, schritt);
        _zweistellig = zweistellig;
        _namen = namen is { Length: > 0 } ? namen : null;
        Automation.Rolle = AutomationRolle.Liste;
    }

    /// <summary>Anzahl der Einträge im Band.</summary>
    public int Anzahl => _anzahl;

    /// <summary>Ob die Walze rollt: auf den letzten Eintrag folgt wieder der erste.</summary>
    public bool Endlos => _endlos;

    /// <summary>Stelle des ausgewählten Eintrags (0-basiert).</summary>
    public int Gewaehlt
    {
        get => _gewaehlt;
        set { PruefeZugriff(); Setze(Index(value), animiert: false); }
    }

    /// <summary>Die ausgewählte Zahl.</summary>
    public int Zahl => ZahlVon(_gewaehlt);

    public int SichtbareZeilen => _sichtbar;
    public double ZeilenHoehe => _hoehe;
    /// <summary>Anzahl der vorbereiteten Zeilen (Sichtbare plus Puffer).</summary>
    public int Zeilenzahl => _zeilenzahl;

    public event Action<Walze>? GewaehltGeaendert;

    protected override ControlTemplate StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer() => new WalzePeer(this);

    internal Walzenzeile Zeile(int stelle)
    {
        if ((uint)stelle >= (uint)_zeilenzahl) throw new ArgumentOutOfRangeException(nameof(stelle));
        return _zeilen[stelle];
    }

    /// <summary>
    /// Text der Zeile im Abstand zum Mittelpunkt (0 = ausgewählt); bei einer
    /// nicht rollenden Walze außerhalb des Bandes leer.
    /// </summary>
    internal string ZeilenText(int abstand)
    {
        if (!Eintrag(abstand, out int index)) return "";
        return TextVon(index);
    }

    /// <summary>Text des Eintrags: angezeigter Name oder Zahl.</summary>
    internal string TextVon(int index)
    {
        Span<char> ziel = stackalloc char[44];
        int n = Schreibe(index, ziel);
        return new string(ziel[..n]);
    }

    /// <summary>
    /// Dreht die Walze um Schritte (positiv: vorwärts, mit dem Rad nach unten).
    /// </summary>
    internal void Drehe(int schritte)
    {
        if (schritte == 0) return;
        long ziel = (long)_gewaehlt + schritte;
        Setze(Index(ziel), animiert: true);
    }

    protected override void OnApplyTemplate()
    {
        _band = GetTemplateChild<Border>("PART_Band");
        _bahn = GetTemplateChild<Walzenbahn>("PART_Zeilen");
        LiesTheme();
        BaueZeilen();
    }

    protected override void OnThemeChanged(Theme alt, Theme neu)
    {
        base.OnThemeChanged(alt, neu);
        LiesTheme();
        BaueZeilen();
    }

    protected override void OnRessourcenGeaendert()
    {
        base.OnRessourcenGeaendert();
        LiesTheme();
        BaueZeilen();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        Size wunsch = base.MeasureOverride(verfuegbar);
        return new Size(Math.Max(wunsch.Width, 48), _sichtbar * _hoehe);
    }

    private void LiesTheme()
    {
        int zeilen = FindResource(ThemeMasse.WalzeZeilen, StandardZeilen);
        if (zeilen < 1 || zeilen > MaxZeilen) zeilen = StandardZeilen;
        if (zeilen % 2 == 0) zeilen++;   // Spielraum herum braucht eine Mitte
        _sichtbar = zeilen;

        double hoehe = FindResource(ThemeMasse.WalzeZeilenHoehe, StandardHoehe);
        _hoehe = double.IsFinite(hoehe) && hoehe >= 8 ? Math.Min(hoehe, 200) : StandardHoehe;

        if (_band is { } band)
        {
            band.Height = _hoehe;
            band.Background = FindResource<Brush?>(ThemeFarben.WalzeAuswahlFlaeche);
            band.CornerRadius = new CornerRadius(4);
        }
        InvalidateMeasure();
    }

    /// <summary>
    /// Legt die sichtbaren Zeilen plus eine Pufferzeile an jedem Ende an; bleibt die
    /// Zahl gleich, bleiben auch die Zeilen und bekommen nur neue Texte.
    /// </summary>
    private void BaueZeilen()
    {
        if (_bahn is not { } bahn) return;
        int noetig = _sichtbar + 2;
        if (noetig != _zeilenzahl || bahn.Children.Count != noetig)
        {
            bahn.Children.Clear();
            for (int i = 0; i < noetig; i++)
            {
                var zeile = new Walzenzeile(this, i);
                _zeilen[i] = zeile;
                bahn.Children.Add(zeile);
            }
            _zeilenzahl = noetig;
        }
        bahn.Walze = this;
        Zeige();
        Faerbe();
    }

    /// <summary>Füllt die Texte der Zeilen.</summary>
    private void Zeige()
    {
        Span<char> ziel = stackalloc char[44];
        for (int i = 0; i < _zeilenzahl; i++)
        {
            Walzenzeile zeile = _zeilen[i];
            int n = Eintrag(zeile.Abstand, out int index) ? Schreibe(index, ziel) : 0;
            zeile.Inhalt.SetzeText(ziel[..n]);
        }
    }

    /// <summary>Mittlere Zeile in der Auswahlfarbe, die übrigen normal; inaktiv alle matt.</summary>
    private void Faerbe()
    {
        Brush? matt = FindResource<Brush?>(ThemeFarben.WalzeTextAus);
        Brush? normal = IsEnabled ? FindResource<Brush?>(ThemeFarben.WalzeText) : matt;
        Brush? gewaehlt = IsEnabled ? FindResource(ThemeFarben.WalzeAuswahlText, normal) : matt;
        for (int i = 0; i < _zeilenzahl; i++)
        {
            Walzenzeile zeile = _zeilen[i];
            Brush? cur = zeile.Abstand == 0 ? gewaehlt : normal;
            if (cur is null) zeile.ClearValue(TextElement.ForegroundProperty);
            else if (!ReferenceEquals(zeile.GetValue<Brush?>(TextElement.ForegroundProperty), cur))
                zeile.SetValue(TextElement.ForegroundProperty, cur);
        }
    }

    /// <summary>
    /// Ordnet die Zeilen untereinander, um eine Zeile nach oben und um den
    /// Versatz der Gleitanimation verschoben.
    /// </summary>
    internal void Ordne(Walzenbahn bahn, Size groesse)
    {
        double versatz = GetValue(VersatzProperty);
        if (!double.IsFinite(versatz)) versatz = 0;
        for (int i = 0; i < bahn.Children.Count; i++)
            bahn.Children[i].Arrange(
                new Rect(0, ((i - 1) + versatz) * _hoehe, groesse.Width, _hoehe));
    }

    /// <summary>Stelle oder Abstand auf den Eintrag abbilden.</summary>
    private int Index(long wert)
    {
        if (_endlos)
        {
            long m = wert % _anzahl;
            return (int)(m < 0 ? m + _anzahl : m);
        }
        return (int)Math.Clamp(wert, 0, _anzahl - 1);
    }

    /// <summary>Eintrag im Abstand zum Mittelpunkt; außerhalb eines offenen Bandes unzugänglich.</summary>
    private bool Eintrag(int abstand, out int index)
    {
        long wert = (long)_gewaehlt + abstand;
        if (!_endlos && (wert < 0 || wert >= _anzahl))
        {
            index = -1;
            return false;
        }
        index = Index(wert);
        return true;
    }

    private int ZahlVon(int index) => _anfang + index * _schritt;

    /// <summary>Schreibt den Anzeigetext des Eintrags in einen Puffer.</summary>
    private int Schreibe(int index, Span<char> ziel)
    {
        if (_namen is { } namen)
        {
            ReadOnlySpan<char> name = namen[index].AsSpan();
            int len = Math.Min(name.Length, ziel.Length);
            name[..len].CopyTo(ziel);
            return len;
        }
        int zahl = ZahlVon(index);
        if (_zweistellig && zahl is >= 0 and < 10)
        {
            ziel[0] = '0';
            ziel[1] = (char)('0' + zahl);
            return 2;
        }
        return zahl.TryFormat(ziel, out int n, default, CultureInfo.InvariantCulture) ? n : 0;
    }

    private void Setze(int index, bool animiert)
    {
        if (index == _gewaehlt) return;
        int davor = _gewaehlt;
        _gewaehlt = index;
        Zeige();

        if (animiert && _bahn is not null)
        {
            // Kürzester Weg; im endlosen Band schließt sich der Ring.
            int schritt = index - davor;
            if (_endlos)
            {
                if (schritt > _anzahl / 2) schritt -= _anzahl;
                else if (schritt < -_anzahl / 2) schritt += _anzahl;
            }
            // Die Bahn gleitet höchstens eine Zeile weit nach.
            Animator.Animiere(this, VersatzProperty, Math.Clamp(schritt, -1, 1), 0,
                Gleiten, Vorrang.Geste);
        }
        Melde();
    }

    private void Melde()
    {
        if (_tiefe >= MaxTiefe)
        {
            Kalenderregeln.MeldeUeberlauf(
                $"{nameof(GewaehltGeaendert)} wurde {MaxTiefe}-mal verschachtelt "
                + "ausgelöst; die weiteren Meldungen entfallen.");
            return;
        }
        var meldung = GewaehltGeaendert;
        if (meldung is null) return;
        _tiefe++;
        try { meldung(this); }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { }
        finally { _tiefe--; }
    }

    // --- Eingabe

    /// <summary>Pfeile drehen, Bild auf/ab blättert eine Seite, Pos1/Ende springen an die Enden.</summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || (e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
        switch (e.Key)
        {
            case Key.Up: Drehe(-1); break;
            case Key.Down: Drehe(+1); break;
            case Key.PageUp: Drehe(-_sichtbar); break;
            case Key.PageDown: Drehe(+_sichtbar); break;
            case Key.Home: Setze(0, animiert: true); break;
            case Key.End: Setze(_anzahl - 1, animiert: true); break;
            default: return;
        }
        _pufferN = 0;
        e.Handled = true;
    }

    /// <summary>
    /// Tastatursuche: Ziffern wählen bei einer Zahlenwalze, Buchstaben bei einer
    /// Namenswalze. «23» trifft erst die 2, dann die 23.
    /// </summary>
    private void Zeichen(TextInputEventArgs e)
    {
        if (e.Handled || (e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
        int z = e.Zeichen.Value;
        if (z is >= '0' and <= '9' && _namen is null)
        {
            Ziffer(z - '0');
            e.Handled = true;
        }
        else if (z <= 0xFFFF && char.IsLetter((char)z) && _namen is not null)
        {
            Buchstabe((char)z);
            e.Handled = true;
        }
    }

    private void Ziffer(int ziffer)
    {
        int zahl = _pufferN > 0 ? _puffer * 10 + ziffer : ziffer;
        // Paßt die Ziffer weder als Zahl noch als Anfang einer, beginnt die Eingabe neu.
        if (_pufferN >= 4 || (!Gibt(zahl) && !Beginnt(zahl)))
        {
            zahl = ziffer;
            _pufferN = 0;
        }
        _puffer = zahl;
        _pufferN++;

        int index = Suche(zahl);
        if (index >= 0) Setze(index, animiert: true);
        if (!Beginnt(zahl)) _pufferN = 0;
    }

    /// <summary>Index der Zahl oder -1.</summary>
    private int Suche(int zahl)
    {
        if (zahl < _anfang || (zahl - _anfang) % _schritt != 0) return -1;
        long index = (zahl - _anfang) / _schritt;
        if (index >= _anzahl) return -1;
        return (int)index;
    }

    private bool Gibt(int zahl) => Suche(zahl) >= 0;

    /// <summary>
    /// Ob die Zahl Anfang einer längeren Zahl der Walze ist (1 → 15); geprüft werden
    /// bis zu drei weitere Stellen, höchstens bis zur letzten Zahl der Walze.
    /// </summary>
    private bool Beginnt(int zahl)
    {
        long niedrig = zahl * 10L;
        long hoch = niedrig + 9;
        for (int stellen = 0; stellen < 3 && niedrig <= ZahlVon(_anzahl - 1); stellen++)
        {
            for (int j = 0; j < _anzahl; j++)
            {
                int nr = ZahlVon(j);
                if (nr >= niedrig && nr <= hoch) return true;
            }
            niedrig *= 10;
            hoch = hoch * 10 + 9;
        }
        return false;
    }

    /// <summary>Mit einem Buchstaben zum ersten Eintrag, der ihn trägt.</summary>
    private void Buchstabe(char c)
    {
        string[]? namen = _namen;
        if (namen is null) return;
        ReadOnlySpan<char> gesucht = MemoryMarshal.CreateReadOnlySpan(ref c, 1);
        for (int j = 0; j < namen.Length; j++)
            if (namen[j].AsSpan().StartsWith(gesucht, StringComparison.OrdinalIgnoreCase))
            {
                Setze(j, animiert: true);
                return;
            }
    }

    /// <summary>
    /// Wendet das Rad an: das Rad nach unten macht die Zahl größer.
    /// </summary>
    private void RadGedreht(PointerWheelEventArgs e)
    {
        if (e.Handled || e.RadY == 0 || !IsEnabled) return;
        Drehe(e.RadY > 0 ? -1 : +1);
        e.Handled = true;
    }

    private void ZeigerRunter(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || !IsEnabled) return;
        Focus();
        _ziehen = CapturePointer(e.ZeigerId);
        _zeigerId = e.ZeigerId;
        _startY = e.Position.Y;
        _angewendet = 0;
        _gezogen = false;
        e.Handled = true;
    }

    private void ZeigerBewegt(PointerEventArgs e)
    {
        if (!_ziehen || e.ZeigerId != _zeigerId) return;
        double dy = _startY - e.Position.Y;   // hoch = Zahlen kommen von unten nach
        if (Math.Abs(dy) >= 4) _gezogen = true;
        // Je volle Zeilenhöhe dreht die Walze einen Schritt weiter.
        int schritte = (int)Math.Truncate(dy / _hoehe);
        if (schritte == _angewendet) return;
        int plus = schritte - _angewendet;
        _angewendet = schritte;
        Drehe(plus);
    }

    /// <summary>
    /// Ein Tippen wählt die Zahl, auf die es trifft; das Ziehen hat das Band
    /// während der Bewegung bereits nachgeführt. Eine leere Zeile außerhalb
    /// des Bandes wählt nichts.
    /// </summary>
    private void ZeigerHoch(PointerEventArgs e)
    {
        if (!_ziehen || e.ZeigerId != _zeigerId) return;
        _ziehen = false;
        ReleasePointerCapture(e.ZeigerId);
        if (_gezogen) return;
        Point ort = e.PositionIn(this);
        if (!double.IsFinite(ort.Y)) return;
        int schritte = (int)Math.Floor(ort.Y / _hoehe) - _sichtbar / 2;
        if (Eintrag(schritte, out _)) Drehe(schritte);
    }
}

/// <summary>
/// Die Bahn der Zeilen. Geordnet werden sie in <see cref="Walze"/>, nicht hier:
/// die Bahn mißt nur die Breite der breitesten Zeile.
/// </summary>
internal sealed class Walzenbahn : Panel
{
    internal Walze? Walze { get; set; }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double breiteste = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            UIElement zeile = Children[i];
            zeile.Measure(new Size(verfuegbar.Width, double.PositiveInfinity));
            breiteste = Math.Max(breiteste, zeile.DesiredSize.Width);
        }
        return new Size(breiteste, 0);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Walze?.Ordne(this, endgroesse);
        return endgroesse;
    }
}

/// <summary>Bedienhilfe einer Walze: meldet sie als Liste.</summary>
internal sealed class WalzePeer : UIElementAutomationPeer
{
    public WalzePeer(Walze walze) : base(walze) { }

    public override AutomationRolle GetRolle() => AutomationRolle.Liste;
}

/// <summary>
/// Bedienhilfe einer Zeile: eine sichtbare Zeile mit Text ist ein auswählbarer
/// Listeneintrag, die übrigen haben keine Rolle.
/// </summary>
internal sealed class WalzenzeilePeer(Walzenzeile zeile) : UIElementAutomationPeer(zeile),
    Wellavik.UI.Automation.Provider.ISelectionItemProvider
{
    private Walzenzeile _zeile = zeile;

    private bool Sichtbar => _zeile.Stelle >= 1 && _zeile.Stelle <= _zeile.Walze.SichtbareZeilen
        && _zeile.Text.Length > 0;

    public override AutomationRolle GetRolle() => Sichtbar ? AutomationRolle.Listeneintrag : AutomationRolle.Keine;

    public override string GetName() => _zeile.Text;

    public override int GetPositionInSet() => _zeile.Stelle;

    public override int GetSizeOfSet() => _zeile.Walze.SichtbareZeilen;

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.SelectionItem && Sichtbar ? this : base.GetPattern(patternInterface);

    public bool IsSelected => _zeile.Abstand == 0;

    public UIElement SelectionContainer => _zeile.Walze;

    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(_zeile.Walze, "Wählen");
        _zeile.Walze.Drehe(_zeile.Abstand);
    }

    public void AddToSelection() { Select(); }

    public void RemoveFromSelection() { }
}

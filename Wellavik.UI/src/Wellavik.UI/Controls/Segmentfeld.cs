/*
 * A date entry control that splits a pattern into up to 32 parts and shows each part in a cell
 * inside the template's horizontal panel. Key, text, pointer and wheel input reach the active
 * editable part through class handlers. Digits collect in a small buffer and are committed once
 * the value is unambiguous, and letters pick month names or the day period. Committed changes go
 * through Aenderung, which clamps to Minimum and Maximum, leaves the empty state, redraws and
 * raises WertGeaendert under a nesting limit. Zeige writes the cell texts and Faerbe their colors,
 * and both do nothing until the template has supplied the cells.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Datumsfeld in Segmenten.</summary>
internal sealed class Segmentfeld : Control
{
    /// <summary>Obergrenze der Segmente.</summary>
    public const int MaxSegmente = 32;
    /// <summary>Verschachtelungstiefe der Wertsmeldung.</summary>
    public const int MaxTiefe = 8;
    /// <summary>
    /// Size of the stack buffer for one part's text; Schreibe returns 0 when buffered year digits
    /// would not fit.
    /// </summary>
    private const int MaxZeichen = 192;

    /// <summary>
    /// Built once in the static constructor as a single horizontal StackPanel named PART_Segmente
    /// that hosts the cells.
    /// </summary>
    private static readonly ControlTemplate Standard;

    /// <summary>
    /// Number of parsed parts in _teile, while _zellenzahl counts cells actually created and stays
    /// 0 until a host panel exists.
    /// </summary>
    private int _anzahl;
    private int _zellenzahl;
    /// <summary>
    /// Current nesting depth of WertGeaendert calls, limited by MaxTiefe.
    /// </summary>
    private int _tiefe;
    /// <summary>
    /// Digits typed so far for the active part and their count; typing 2 then 0 gives 20 and 2.
    /// </summary>
    private int _pufferWert;
    private int _pufferN;
    /// <summary>
    /// Number of letters in _buchstaben that form the month-name prefix being searched.
    /// </summary>
    private int _buchstabenN;
    private string? _muster;
    private Kalenderformat? _format;
    private DateTime _wert;
    /// <summary>
    /// When true, each non-literal part shows two dashes and gets the placeholder color.
    /// </summary>
    private bool _leer;
    private bool _nurLesen;
    private StackPanel? _host;
    private readonly Segmentteil[] _teile = new Segmentteil[MaxSegmente];
    private readonly Segmentzelle?[] _zellen = new Segmentzelle?[MaxSegmente];
    private readonly char[] _buchstaben = new char[32];
    /// <summary>
    /// Index into _teile of the part receiving input, or -1 when no part is editable.
    /// </summary>
    private int _aktiv = -1;
    /// <summary>
    /// The pattern actually parsed, cut to 128 characters; each part's Start and Ende index into
    /// this string.
    /// </summary>
    private string _wirksam = "";
    private DateTime _minimum = DateTime.MinValue;
    private DateTime _maximum = DateTime.MaxValue;

    static Segmentfeld()
    {
        Standard = ControlTemplate.Fuer<Segmentfeld>((_, k) =>
            k.Teil<StackPanel>("PART_Segmente", new StackPanel { Orientation = Orientation.Horizontal }));
        FocusableProperty.OverrideMetadata(typeof(Segmentfeld), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Segmentfeld), KeyDownEvent,
            (s, e) => ((Segmentfeld)s).Taste(e), false);
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(Segmentfeld), TextInputEvent,
            (s, e) => ((Segmentfeld)s).Zeichen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Segmentfeld), PointerPressedEvent,
            (s, e) => ((Segmentfeld)s).ZeigerGedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(Segmentfeld), PointerWheelChangedEvent,
            (s, e) => ((Segmentfeld)s).RadGedreht(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Segmentfeld), GotFocusEvent,
            (s, _) => ((Segmentfeld)s).FokusGeaendert(), true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Segmentfeld), LostFocusEvent,
            (s, _) => ((Segmentfeld)s).FokusGeaendert(), true);
    }

    /// <summary>
    /// Starts at today's date, and the static AktuellGeaendert subscription lets a field without
    /// its own format follow the current one. Parts are built at once, but cells come only after
    /// the template is applied.
    /// </summary>
    internal Segmentfeld()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        _wert = Kalenderdienst.Heute;
        Kalenderformat.AktuellGeaendert += FormatGeaendert;
        Abonniere(IsEnabledProperty, Faerbe);
        BaueTeile();
    }

    // ================ Wert und Grenzen ================

    /// <summary>Der Wert; begrenzt auf Bereich und Grenzen, ohne Gültigkeitsprüfung.</summary>
    public DateTime Wert
    {
        get => _wert;
        set
        {
            PruefeZugriff();
            var v = Begrenze(value);
            // Discarding the buffer does not redraw, so the field remembers whether partial digits
            // were visible. An unchanged clamped value then only redraws and raises no event, and
            // this setter leaves IstLeer as it is.
            bool brauchtZeige = _pufferN > 0;
            VerwerfePuffer();
            if (v == _wert) { if (brauchtZeige) Zeige(); return; }
            _wert = v;
            Zeige(); MeldeWert();
        }
    }

    /// <summary>Die Untergrenze.</summary>
    public DateTime Minimum
    {
        get => _minimum;
        set
        {
            PruefeZugriff();
            // Raising Minimum above Maximum pulls Maximum up to it, so the range stays ordered
            // before the value is re-clamped.
            _minimum = value;
            if (_maximum < value) _maximum = value;
            NeuBegrenzen();
        }
    }

    /// <summary>Die Obergrenze.</summary>
    public DateTime Maximum
    {
        get => _maximum;
        set
        {
            PruefeZugriff();
            _maximum = value;
            if (_minimum > value) _minimum = value;
            NeuBegrenzen();
        }
    }

    // ================ Eigenschaften ================

    /// <summary>Das Muster, Vorgabe das kurze Datumsformat.</summary>
    public string? Muster
    {
        get => _muster;
        set
        {
            PruefeZugriff();
            // The string comparison uses value equality; null selects the format's short date
            // pattern in BaueTeile.
            if (_muster == value) return;
            _muster = value;
            BaueTeile();
        }
    }

    /// <summary>Das Kalenderformat des Feldes, Vorgabe das aktuelle.</summary>
    public Kalenderformat? Kalenderformat
    {
        get => _format;
        set
        {
            PruefeZugriff();
            // Compared by reference, so a different but equal format object still rebuilds the
            // parts.
            if (ReferenceEquals(_format, value)) return;
            _format = value;
            BaueTeile();
        }
    }

    /// <summary>Ob kein Datum gewählt ist; das Feld zeigt dann je Segment einen Strich.</summary>
    public bool IstLeer
    {
        get => _leer;
        set
        {
            PruefeZugriff();
            if (_leer == value) return;
            // Partial input is dropped before the state changes, and Faerbe runs because the
            // placeholder color depends on _leer.
            VerwerfePuffer();
            _leer = value;
            Zeige(); Faerbe();
        }
    }

    /// <summary>Ob das Feld schreibgeschützt ist; dann lassen sich die Anteile nicht ändern.</summary>
    public bool IsReadOnly
    {
        get => _nurLesen;
        set
        {
            PruefeZugriff();
            if (_nurLesen == value) return;
            _nurLesen = value;
            // Switching to read-only removes buffered digits from the display, while switching
            // back needs no update.
            if (value && _pufferN > 0) { VerwerfePuffer(); Zeige(); }
        }
    }

    // ================ aktives Segment ================

    /// <summary>Der Index des aktiven Teils im Muster, -1 wenn keiner bearbeitbar ist.</summary>
    public int AktivesSegment => _aktiv;

    /// <summary>Die Art des aktiven Teils, Literal wenn keiner gesetzt ist.</summary>
    public Segmentart AktiveArt => _aktiv < 0 ? Segmentart.Literal : _teile[_aktiv].Art;

    /// <summary>Die Anzahl der Teile im Muster.</summary>
    public int AnzahlTeile => _anzahl;

    /// <summary>Die Anzahl der eingesetzten Zellen.</summary>
    public int Zellenzahl => _zellenzahl;

    // ================ Meldung ================

    /// <summary>Tritt ein, wenn <see cref="Wert"/> geändert wurde; der Parameter ist dieses Feld.</summary>
    public event Action<Segmentfeld>? WertGeaendert;

    // ================ Innerliches ================

    /// <summary>Das wirksame Kalenderformat; das zugewiesene, sonst das aktuelle.</summary>
    internal Kalenderformat Format => _format ?? Kalenderformat.Aktuell;

    /// <summary>Die Art des Teils am Index.</summary>
    public Segmentart ArtVon(int index) => (uint)index < (uint)_anzahl ? _teile[index].Art : Segmentart.Literal;

    /// <summary>Der angezeigte Text des Teils am Index.</summary>
    public string TextVon(int index)
    {
        // Casting to uint turns a negative index into a huge value, so one comparison rejects both
        // negatives and indices past the end; the same check recurs below.
        if ((uint)index >= (uint)_anzahl) return "";
        Span<char> puffer = stackalloc char[MaxZeichen];
        int n = Schreibe(index, puffer);
        return new string(puffer[..Math.Max(n, 0)]);
    }

    /// <summary>
    /// Returns null for indices beyond the created cells, and so for every index before the
    /// template is applied.
    /// </summary>
    internal Segmentzelle? Zelle(int index) => (uint)index < (uint)_zellenzahl ? _zellen[index] : null;
    /// <summary>Die feste Vorlage.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Baut den zum Steuerelement gehörenden Eingabehelfer.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new SegmentfeldPeer(this);

    // ================ Zeichnen ================

    /// <summary>Nimmt die Teile und stellt die Anzeige her.</summary>
    protected override void OnApplyTemplate()
    {
        // Cells are rebuilt against the new host, because parts parsed earlier had no panel to go
        // into.
        _host = GetTemplateChild<StackPanel>("PART_Segmente", false);
        BaueZellen();
        Zeige(); Faerbe();
    }

    /// <summary>Faerbt neu.</summary>
    protected override void OnThemeChanged(Theme alt, Theme neu) { base.OnThemeChanged(alt, neu); Faerbe(); }

    /// <summary>Faerbt neu.</summary>
    protected override void OnRessourcenGeaendert() { base.OnRessourcenGeaendert(); Faerbe(); }

    // ================ Muster und Wert ================

    private void FormatGeaendert(object? sender, EventArgs e)
    {
        // Only a field without its own format follows the current one; an
        // InvalidOperationException from the rebuild is ignored here, while other exceptions
        // propagate.
        try { if (_format is null) BaueTeile(); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Zerlegt das Muster; das aktive Segment bleibt der Art nach erhalten, sonst das erste.</summary>
    private void BaueTeile()
    {
        // The kind of the active part is saved so that after re-parsing the first part of the same
        // kind becomes active, even if the new pattern places it elsewhere.
        bool hatteAktiv = _aktiv >= 0;
        var merkArt = hatteAktiv ? _teile[_aktiv].Art : Segmentart.Literal;
        string muster = _muster ?? Format.KurzesDatum;
        if (muster.Length > 128) muster = muster[..128];
        _wirksam = muster;
        // Zerlege fills at most the array's 32 slots and reports overflow instead of failing; the
        // message is sent only after the display is rebuilt.
        _anzahl = Segmente.Zerlege(muster.AsSpan(), _teile, out bool ueberlauf);
        _aktiv = -1;
        if (hatteAktiv)
            for (int i = 0; i < _anzahl && _aktiv < 0; i++) if (_teile[i].Art == merkArt) _aktiv = i;
        // Otherwise the first editable part becomes active, or -1 when none exists.
        if (_aktiv < 0) _aktiv = Naechster(-1, +1);
        VerwerfePuffer();
        BaueZellen();
        Zeige(); Faerbe();
        if (ueberlauf)
            Kalenderregeln.MeldeUeberlauf(
                string.Concat("Das Muster hat mehr als ", MaxSegmente.ToString(CultureInfo.InvariantCulture),
                              " Teile; gezeigt werden die ersten ", MaxSegmente.ToString(CultureInfo.InvariantCulture), "."));
    }

    /// <summary>Setzt je Teil eine Zelle ein.</summary>
    private void BaueZellen()
    {
        // Old cells are detached and cleared before the count is reset, and without a host the
        // count stays 0.
        for (int k = 0; k < _zellenzahl; k++) { _zellen[k]?.Loese(); _zellen[k] = null; }
        _zellenzahl = 0;
        var host = _host;
        if (host is null) return;
        host.Children.Clear();
        for (int i = 0; i < _anzahl; i++)
        {
            // Each cell carries its owner, index and kind, which the pointer handler uses to map a
            // click back to a part.
            var z = new Segmentzelle(this, i, _teile[i].Art, new Zelltext { VerticalAlignment = VerticalAlignment.Center });
            _zellen[i] = z;
            host.Children.Add(z);
        }
        _zellenzahl = _anzahl;
    }

    /// <summary>Schreibt den angezeigten Text eines Teils in den Puffer und gibt die Länge zurück.</summary>
    private int Schreibe(int index, Span<char> ziel)
    {
        var teil = _teile[index];
        // In the empty state every non-literal part shows two dashes whatever its width, while
        // literals keep their text.
        if (teil.Art != Segmentart.Literal && _leer)
        {
            if (ziel.Length < 2) return 0;
            char s = '-'; ziel[0] = ziel[1] = s;
            return 2;
        }
        // Only year parts show raw buffer digits while typing, because other kinds commit each
        // digit at once and their formatted value already includes it.
        bool schreibeAktiv = index == _aktiv && _pufferN > 0
            && teil.Art is Segmentart.Jahr2 or Segmentart.Jahr4;
        if (schreibeAktiv)
        {
            // The width is the larger of the buffered digit count and the part's minimum. A Jahr4
            // part of run 4 with buffer 20 (two digits) gets n = 4 and is filled from the right as
            // "0020".
            int n = Math.Max(_pufferN, teil.Art == Segmentart.Jahr4 ? Math.Max(4, teil.Lauf) : 2);
            if (n > ziel.Length) return 0;
            int v = _pufferWert;
            for (int k = n - 1; k >= 0; k--) { ziel[k] = (char)('0' + v % 10); v /= 10; }
            return n;
        }
        // Other cases are formatted with the part's own slice of the pattern, and a negative
        // result counts as empty text.
        return Math.Max(Format.Formatiere(_wert, _wirksam.AsSpan(teil.Start, teil.Ende - teil.Start), ziel), 0);
    }

    /// <summary>Zeigt den Wert in den Zellen.</summary>
    private void Zeige()
    {
        if (_zellenzahl == 0) return;
        Span<char> puffer = stackalloc char[MaxZeichen];
        for (int i = 0; i < _zellenzahl; i++)
        {
            int n = Schreibe(i, puffer);
            _zellen[i]?.Inhalt.SetzeText(puffer[..Math.Max(n, 0)]);
        }
    }

    /// <summary>Faerbt die Zellen nach Fokus, Zustand und Leere.</summary>
    private void Faerbe()
    {
        if (_zellenzahl == 0) return;
        bool hatFokus = IsFocused;
        for (int i = 0; i < _zellenzahl; i++)
        {
            var z = _zellen[i];
            if (z is null) continue;
            Brush? flaeche = null;
            Brush? vorder = null;
            // The focused active cell gets selection colors first, then disabled text, then
            // placeholder text for empty non-literal parts. Otherwise both brushes stay null, so
            // the cell inherits again.
            if (hatFokus && i == _aktiv)
            {
                flaeche = FindResource<Brush>(ThemeFarben.SegmentAuswahlFlaeche);
                vorder = FindResource<Brush>(ThemeFarben.SegmentAuswahlText);
            }
            else if (!IsEnabled)
            {
                vorder = FindResource<Brush>(ThemeFarben.TextAus);
            }
            else if (_leer && z.Art != Segmentart.Literal)
            {
                vorder = FindResource<Brush>(ThemeFarben.SegmentPlatzhalterText);
            }
            // Brushes are assigned only when the reference differs, and clearing the foreground
            // lets the inherited value apply again.
            if (!ReferenceEquals(z.Background, flaeche)) z.Background = flaeche;
            if (!ReferenceEquals(z.Vordergrund, vorder))
            {
                z.Vordergrund = vorder;
                if (vorder is null) z.ClearValue(TextElement.ForegroundProperty);
                else z.SetValue(TextElement.ForegroundProperty, vorder);
            }
        }
    }

    // ================ Wert ================

    private DateTime Begrenze(DateTime w) => w < _minimum ? _minimum : w > _maximum ? _maximum : w;

    /// <summary>
    /// Re-clamps after a bound change; only when the value actually moves does the field drop the
    /// buffer, redraw and raise the event.
    /// </summary>
    private void NeuBegrenzen()
    {
        var b = Begrenze(_wert);
        if (b == _wert) return;
        VerwerfePuffer();
        _wert = b;
        Zeige(); MeldeWert();
    }

    /// <summary>Übernimmt einen neuen Wert; begrenzt und meldet bei Änderung.</summary>
    private void Aenderung(DateTime neu)
    {
        // An unchanged value still goes through when the field was empty, so entering a part in an
        // empty field shows the date and raises the event.
        neu = Begrenze(neu);
        bool warLeer = _leer;
        if (neu == _wert && !warLeer) return;
        _leer = false;
        _wert = neu;
        Zeige();
        // Recolors only when leaving the empty state, since only then does the placeholder color
        // go away.
        if (warLeer) Faerbe();
        MeldeWert();
    }

    private void MeldeWert()
    {
        // When handlers keep changing the value from inside WertGeaendert, the ninth nested call
        // reports overflow and stops notifying; the stored value keeps its change.
        if (_tiefe >= MaxTiefe)
        {
            Kalenderregeln.MeldeUeberlauf(
                string.Concat("WertGeaendert wurde ", MaxTiefe.ToString(CultureInfo.InvariantCulture), "-mal verschachtelt ausgelöst; die weiteren Meldungen entfallen."));
            return;
        }
        var ziel = WertGeaendert;
        if (ziel is null) return;
        _tiefe++;
        // A handler's exception goes to the application's exception report, and finally restores
        // the depth either way.
        try { ziel(this); }
        catch (Exception ex) { TryMeldeAusnahme(ex); }
        finally { _tiefe--; }
    }

    private void TryMeldeAusnahme(Exception ex)
    {
        // A failing report is swallowed, so the value change still stands.
        try { Anwendung.MeldeAusnahme(ex); } catch (Exception) { /* Meldungssystem nicht benutzbar; die Änderung bleibt wirksam */ }
    }

    /// <summary>Der nächste bearbeitbare Teilindex in der Richtung, sonst -1.</summary>
    private int Naechster(int von, int richtung)
    {
        // Walks from von + richtung over parts IstBearbeitbar accepts, and the uint cast stops the
        // loop at both ends; von = -1 with +1 yields the first editable part.
        for (int i = von + richtung; (uint)i < (uint)_anzahl; i += richtung)
            if (Segmente.IstBearbeitbar(_teile[i].Art)) return i;
        return -1;
    }

    /// <summary>Macht den Teil zum aktiven Segment.</summary>
    private void SetzeAktiv(int index)
    {
        // Ignores the current or an out-of-range index; a switch resets the letter prefix, while
        // callers commit the digit buffer beforehand.
        if (index == _aktiv || (uint)index >= (uint)_anzahl) return;
        _aktiv = index;
        _buchstabenN = 0;
        Faerbe();
    }

    /// <summary>
    /// Drops typed digits and letters without committing them.
    /// </summary>
    private void VerwerfePuffer() { _pufferN = 0; _pufferWert = 0; _buchstabenN = 0; }

    /// <summary>Die 1-basierte Stelle unter den bearbeitbaren Teilen; groesse ist die Anzahl dieser Teile.</summary>
    internal int Position(int index, out int groesse)
    {
        // If only day, month and year of "dd.MM.yyyy" are editable, the month at index 2 gives
        // position 2 and size 3; a non-editable index returns 0.
        int stelle = 0;
        groesse = 0;
        for (int i = 0; i < _anzahl; i++)
            if (Segmente.IstBearbeitbar(_teile[i].Art)) { groesse++; if (i == index) stelle = groesse; }
        return stelle;
    }

    /// <summary>Ob das Segment aktiv ist und das Steuerelement den Fokus hat.</summary>
    internal bool HatAktivenFokus(int index) => IsFocused && index == _aktiv;

    /// <summary>
    /// Reads the part's number from the current value, or 0 for an invalid index.
    /// </summary>
    internal int Zahl(int index) => (uint)index < (uint)_anzahl ? Segmente.Lies(_teile[index].Art, _wert) : 0;

    internal void Bereich(int index, out int tief, out int hoch)
    {
        tief = hoch = 0;
        if ((uint)index >= (uint)_anzahl) return;
        var art = _teile[index].Art;
        Segmente.Bereich(art, _wert, out tief, out hoch);
        // Year parts are further narrowed to the years of Minimum and Maximum, so 2000-03-01 to
        // 2030-06-30 limits them to 2000..2030.
        if (art is Segmentart.Jahr2 or Segmentart.Jahr4)
        {
            tief = Math.Max(tief, _minimum.Year);
            hoch = Math.Min(hoch, _maximum.Year);
        }
    }

    internal void SetzeSegment(int index, int zahl)
    {
        if ((uint)index >= (uint)_anzahl || !Segmente.IstBearbeitbar(_teile[index].Art)) return;
        // Committing a pending year may change the value and raise WertGeaendert, whose handlers
        // can rebuild the parts, so the index is checked again afterwards.
        SchliessePuffer();
        if ((uint)index >= (uint)_anzahl) return;
        Aenderung(Segmente.Setze(_teile[index].Art, _wert, zahl));
    }

    /// <summary>
    /// Only an editable part becomes active, but focus is requested in every case, and its result
    /// is returned.
    /// </summary>
    internal bool Aktiviere(int index)
    {
        if ((uint)index < (uint)_anzahl && Segmente.IstBearbeitbar(_teile[index].Art))
        {
            SchliessePuffer();
            SetzeAktiv(index);
        }
        return Focus();
    }

    internal void SetzeSegmentText(int index, string? text)
    {
        if ((uint)index >= (uint)_anzahl || text is null) return;
        var art = _teile[index].Art;
        if (!Segmente.IstBearbeitbar(art)) return;
        text = text.Trim();
        // NumberStyles.None accepts digits only, so after trimming "07" sets 7 while "-3" falls
        // through to the name matching below.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int v))
        { SetzeSegment(index, v); return; }
        var format = Format;
        if (art is Segmentart.MonatName)
        {
            // Full and short month names are compared case-insensitively; text matching no name is
            // ignored.
            for (int m = 1; m <= 12; m++)
                if (string.Equals(text, format.MonatsName(m), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, format.MonatKurz(m), StringComparison.OrdinalIgnoreCase))
                { SetzeSegment(index, m); return; }
        }
        else if (art == Segmentart.Tageszeit)
        {
            if (string.Equals(text, format.Vormittag, StringComparison.OrdinalIgnoreCase)) SetzeSegment(index, 0);
            else if (string.Equals(text, format.Nachmittag, StringComparison.OrdinalIgnoreCase)) SetzeSegment(index, 1);
        }
    }

    // ================ Eingabe ================

    private void Taste(KeyEventArgs e)
    {
        // The key is first mapped by Schreibrichtung.Waagrecht, and the switch works on that
        // result.
        var taste = Schreibrichtung.Waagrecht(this, e.Key);
        // Presses with Alt, Control or Windows are left for other handlers.
        if (e.Handled || (e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
        switch (taste)
        {
            case Key.Left: Bewege(-1); break;
            case Key.Right: Bewege(+1); break;
            // In read-only mode moving between parts still works, but stepping and jumping to the
            // range ends are refused.
            case Key.Up: if (_nurLesen) return; Drehe(+1); break;
            case Key.Down: if (_nurLesen) return; Drehe(-1); break;
            case Key.Home: if (_nurLesen) return; Rand(false); break;
            case Key.End: if (_nurLesen) return; Rand(true); break;
            // Enter commits buffered digits but returns before marking the event handled.
            case Key.Enter: SchliessePuffer(); return;
            default: return;
        }
        e.Handled = true;
    }

    private void Bewege(int richtung)
    {
        // At either end nothing happens, and the buffer is kept.
        int ziel = Naechster(_aktiv, richtung);
        if (ziel < 0) return;
        SchliessePuffer();
        SetzeAktiv(ziel);
    }

    internal void Drehe(int richtung)
    {
        // The active index is checked again after the commit because WertGeaendert handlers may
        // rebuild the parts.
        if (_aktiv < 0 || _nurLesen) return;
        SchliessePuffer();
        if (_aktiv < 0) return;
        Aenderung(Segmente.Dreh(_teile[_aktiv].Art, _wert, richtung));
    }

    private void Rand(bool oben)
    {
        if (_aktiv < 0) return;
        SchliessePuffer();
        if (_aktiv < 0) return;
        var art = _teile[_aktiv].Art;
        // Home and End use the part's plain range from Segmente.Bereich, and Aenderung still
        // clamps the result to Minimum and Maximum.
        Segmente.Bereich(art, _wert, out int tief, out int hoch);
        Aenderung(Segmente.Setze(art, _wert, oben ? hoch : tief));
    }

    private void Zeichen(TextInputEventArgs e)
    {
        if (e.Handled || _nurLesen || _aktiv < 0
            || (e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
        // The character arrives as an int code point, so values above 0xFFFF are kept away from
        // letter handling below.
        int z = e.Zeichen.Value;
        if (z >= '0' && z <= '9')
        {
            Ziffer(z - '0');
            e.Handled = true;
            return;
        }
        // Letters count as handled only when the active part is a month name or the day period.
        if (z <= 0xFFFF && char.IsLetter((char)z) && Buchstabe((char)z)) e.Handled = true;
    }

    /// <summary>Sammelt eine Ziffer im Puffer des aktiven Segments und übernimmt sie, sobald sie eindeutig ist.</summary>
    private void Ziffer(int ziffer)
    {
        var teil = _teile[_aktiv];
        if (!Segmente.IstZahl(teil.Art)) return;
        int aktiv = _aktiv;
        bool istJahr = teil.Art is Segmentart.Jahr2 or Segmentart.Jahr4;
        // Jahr4 takes four digits and every other numeric kind two.
        int stellen = teil.Art == Segmentart.Jahr4 ? 4 : 2;
        Segmente.Bereich(teil.Art, _wert, out int tief, out int hoch);
        int wert = _pufferN > 0 ? _pufferWert * 10 + ziffer : ziffer;
        int n = _pufferN + 1;
        // Too many digits, or a non-year value above the maximum, restarts the buffer with this
        // digit. For a month of 1..12, typing 1 then 3 gives 13, which restarts as 3.
        if (n > stellen || !istJahr && wert > hoch) { wert = ziffer; n = 1; }
        _pufferWert = wert;
        _pufferN = n;
        if (istJahr)
        {
            // Year digits only show until the part is full; a two-digit year is then resolved
            // against today and the current day and month.
            if (n < stellen) { Zeige(); return; }
            VerwerfePuffer();
            Uebernimm(teil.Art, teil.Art == Segmentart.Jahr2
                ? Datumsleser.ZweistelligesJahr(wert, _wert.Day, _wert.Month, Kalenderdienst.Heute)
                : wert);
            // Moves on only if the handlers left the same kind of part active.
            WeiterNach(aktiv, teil.Art);
            return;
        }
        // Each digit commits right away when it reaches the minimum, so a leading 0 in a day stays
        // buffered and is not set.
        if (wert >= tief) Aenderung(Segmente.Setze(teil.Art, _wert, wert));
        // Ends the entry when the digits are used up or another digit could only exceed the
        // maximum. After month 3, 30 > 12 ends it, and after day 05 two digits end it.
        if (n >= stellen || wert * 10 > hoch)
        {
            VerwerfePuffer();
            // A finished entry below the minimum, such as 00, keeps the part active instead of
            // moving on.
            if (wert >= tief) { Zeige(); WeiterNach(aktiv, teil.Art); return; }
        }
        Zeige();
    }

    /// <summary>Geht zum nächsten bearbeitbaren Teil, wenn das aktive Segment unverändert ist.</summary>
    private void WeiterNach(int aktiv, Segmentart art)
    {
        if (aktiv != _aktiv || (uint)aktiv >= (uint)_anzahl || _teile[aktiv].Art != art) { Zeige(); return; }
        int naechster = Naechster(_aktiv, +1);
        if (naechster >= 0) SetzeAktiv(naechster);
        Zeige();
    }

    private void Uebernimm(Segmentart art, int jahr)
    {
        // Years below 1 are ignored and years above 9999 are cut to 9999.
        if (jahr < 1) { Zeige(); return; }
        Aenderung(Segmente.Setze(art, _wert, Math.Min(jahr, 9999)));
        Zeige();
    }

    /// <summary>Übernimmt eine angefangene Jahreseingabe und leert den Puffer.</summary>
    private void SchliessePuffer()
    {
        // The letter prefix always resets; digits need committing only for year parts, since other
        // kinds applied each digit already.
        _buchstabenN = 0;
        if (_pufferN == 0) return;
        int n = _pufferN;
        int wert = _pufferWert;
        VerwerfePuffer();
        if (_aktiv < 0) return;
        var art = _teile[_aktiv].Art;
        if (art is Segmentart.Jahr2 or Segmentart.Jahr4)
        {
            // Up to two buffered digits are read as a two-digit year even in a Jahr4 part, while
            // three digits such as 202 become year 202.
            Uebernimm(art, n <= 2 ? Datumsleser.ZweistelligesJahr(wert, _wert.Day, _wert.Month, Kalenderdienst.Heute) : wert);
            return;
        }
        Zeige();
    }

    private bool Buchstabe(char c)
    {
        var art = _teile[_aktiv].Art;
        if (art == Segmentart.MonatName)
        {
            int lauf = _teile[_aktiv].Lauf;
            // When the extended prefix matches nothing, the search starts over with this letter
            // alone. With English names, "J", "Ju" and "Jul" pick January, June and July, and a
            // following "a" restarts at April.
            if (!SucheMonat(c, lauf))
            {
                _buchstabenN = 0;
                SucheMonat(c, lauf);
            }
            return true;
        }
        if (art == Segmentart.Tageszeit)
        {
            WaehleTageszeit(c);
            return true;
        }
        return false;
    }

    /// <summary>Sucht den ersten Monat, dessen Name mit den getippten Buchstaben beginnt.</summary>
    private bool SucheMonat(char c, int lauf)
    {
        // The prefix wraps back to empty after 32 letters.
        if (_buchstabenN >= _buchstaben.Length) _buchstabenN = 0;
        _buchstaben[_buchstabenN++] = c;
        var getippt = new ReadOnlySpan<char>(_buchstaben, 0, _buchstabenN);
        var format = Format;
        for (int m = 1; m <= 12; m++)
            if ((lauf >= 4 ? format.MonatsName(m) : format.MonatKurz(m)).AsSpan().StartsWith(getippt, StringComparison.OrdinalIgnoreCase))
            {
                Aenderung(Segmente.Setze(Segmentart.MonatName, _wert, m));
                return true;
            }
        // The letter that matched nothing is removed from the prefix again.
        _buchstabenN--;
        return false;
    }

    private void WaehleTageszeit(char c)
    {
        var format = Format;
        char gross = char.ToUpperInvariant(c);
        bool vor = format.Vormittag.Length > 0 && char.ToUpperInvariant(format.Vormittag[0]) == gross;
        bool nach = format.Nachmittag.Length > 0 && char.ToUpperInvariant(format.Nachmittag[0]) == gross;
        // A letter matching only one period's first letter picks it. If both or neither match, P
        // chooses afternoon and A morning, and other letters change nothing.
        int wahl = vor && !nach ? 0
            : nach && !vor ? 1
            : gross == 'P' ? 1
            : gross == 'A' ? 0
            : -1;
        if (wahl >= 0) Aenderung(Segmente.Setze(Segmentart.Tageszeit, _wert, wahl));
    }

    private void ZeigerGedrueckt(PointerEventArgs e)
    {
        if (e.Handled) return;
        Focus();
        Segmentzelle? zelle = null;
        int schritte = 0;
        // Walks up at most 8 visual levels from the source, stopping at this control, to find the
        // clicked cell.
        for (var v = e.Source as Visual; v != null && schritte < 8 && !ReferenceEquals(v, this); v = v.VisualParent, schritte++)
            if (v is Segmentzelle z) { zelle = z; break; }
        // Only a cell owned by this field with an editable kind becomes active, but the event is
        // marked handled after focusing either way.
        if (zelle != null && ReferenceEquals(zelle.Besitzer, this) && Segmente.IstBearbeitbar(zelle.Art))
        {
            SchliessePuffer();
            SetzeAktiv(zelle.Index);
        }
        e.Handled = true;
    }

    private void RadGedreht(PointerWheelEventArgs e)
    {
        if (e.Handled || _nurLesen || _aktiv < 0 || e.RadY == 0d) return;
        // A positive wheel delta steps the active part up by one, a negative one down.
        Drehe(e.RadY > 0d ? +1 : -1);
        e.Handled = true;
    }

    private void FokusGeaendert()
    {
        // Losing focus commits a buffered year, and recoloring shows or hides the selection on the
        // active cell.
        if (!IsFocused) SchliessePuffer();
        Faerbe();
    }
}

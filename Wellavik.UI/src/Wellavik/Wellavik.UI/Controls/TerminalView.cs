/*
 * Renders a terminal buffer as a grid of fixed-size cells and turns key, text, mouse, wheel, paste
 * and input-method events into the sequences an attached program expects, raised through the
 * Senden event. Buffer changes may arrive on any thread; PufferGeaendert folds them into one
 * dispatched Uebernimm, which invalidates the arrangement, and OrdneZeilen then assigns one
 * TerminalZeilenBild per screen row, whose line ZeichneZeile paints. The selection is kept as
 * absolute line numbers (discarded lines plus buffer index) in _anker and _ende, and Grenzen
 * normalises it into _von and _bis under the buffer's Sperre lock. The same coordinates feed the
 * clipboard text and the accessibility text with its offsets. Font metrics from Metriken set the
 * cell size that layout, hit testing and drawing all share.
 */
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>Zeigt einen <see cref="TerminalPuffer"/> an und gibt Tastatur- und Mauseingaben an das Programm weiter.</summary>
/// <remarks>
/// <para>Die Steuerung ordnet pro Bildschirmzeile ein <see cref="TerminalZeilenBild"/> an; dazu kommen der Cursor
/// und die Auswahl.</para>
/// <para>Die Schrift muss fest breit sein.</para>
/// </remarks>
public class TerminalView : Control
{
    /// <summary>
    /// Two left clicks on the same cell closer together than this count as a repeated click;
    /// Gedrueckt compares the pointer timestamps in milliseconds against it.
    /// </summary>
    public static readonly System.TimeSpan Doppelklickzeit = System.TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Interval of the blink timer; each tick flips the cursor and the blinking text once, so a
    /// full on-off cycle takes twice this long.
    /// </summary>
    public static readonly System.TimeSpan Blinkphase = System.TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Null schemes are rejected by the validation; any accepted change bumps the signature through
    /// AllesNeu, so every line image repaints with the new colours.
    /// </summary>
    public static readonly WellavikProperty<TerminalFarbschema> FarbschemaProperty =
        WellavikProperty.Register<TerminalView, TerminalFarbschema>(
            nameof(Farbschema),
            new PropertyMetadata<TerminalFarbschema>(TerminalFarbschema.Dunkel)
            {
                Validierung = w => w != null,
                Geaendert   = (o, _, _) => ((TerminalView)o).AllesNeu()
            });

    /// <summary>
    /// When true, bold cells pass a flag to the scheme's colour lookup in Vorne; toggling it forces
    /// a full repaint.
    /// </summary>
    public static readonly WellavikProperty<bool> FettAlsFarbeProperty =
        WellavikProperty.Register<TerminalView, bool>(
            nameof(FettAlsFarbe),
            new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((TerminalView)o).AllesNeu() });

    /// <summary>
    /// When true, bold cells use the bold face chosen in Glyphe; when false the regular face is
    /// used even for bold cells.
    /// </summary>
    public static readonly WellavikProperty<bool> FettAlsSchriftProperty =
        WellavikProperty.Register<TerminalView, bool>(
            nameof(FettAlsSchrift),
            new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((TerminalView)o).AllesNeu() });

    /// <summary>
    /// Turning blinking on or off shows the cursor and restarts or stops the timer through
    /// BlinkenGeaendert.
    /// </summary>
    public static readonly WellavikProperty<bool> CursorBlinkenProperty =
        WellavikProperty.Register<TerminalView, bool>(
            nameof(CursorBlinken),
            new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((TerminalView)o).BlinkenGeaendert() });

    /// <summary>
    /// Swaps the scheme's default foreground and background in Grundfarben; explicit cell colours
    /// are not swapped.
    /// </summary>
    public static readonly WellavikProperty<bool> UmgekehrtProperty =
        WellavikProperty.Register<TerminalView, bool>(
            nameof(Umgekehrt),
            new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((TerminalView)o).AllesNeu() });

    /// <summary>
    /// Only a new arrangement is needed, because ArrangeOverride is where the column and row count
    /// are derived from the size.
    /// </summary>
    public static readonly WellavikProperty<bool> GroesseAnpassenProperty =
        WellavikProperty.Register<TerminalView, bool>(
            nameof(GroesseAnpassen),
            new PropertyMetadata<bool>(true)
            {
                Geaendert = (o, _, _) => ((TerminalView)o).InvalidateArrange()
            });

    /// <summary>Wie die Aktionen auf Tastendruck und Mausklick bewertet werden.</summary>
    public TerminalBedienung Bedienung { get; set; }

    public bool HatAuswahl => _hatAuswahl;

    public TerminalAuswahlArt AuswahlArt => _art;

    /// <summary>Liefert den gewählten Text; die Zeilenwechsel werden nur dort eingefügt, wo der Text nicht fortläuft.</summary>
    /// <remarks>
    /// <para>Im Rechteck wird je Zeile nur der Bereich genommen.</para>
    /// </remarks>
    public string Auswahltext
    {
        get
        {
            // Without a selection the text is empty, which also makes Kopiere return false without
            // touching the clipboard.
            if (!_hatAuswahl) return "";
            var t = new System.Text.StringBuilder();
            // The lock keeps the buffer from scrolling or discarding lines while rows are read by
            // index.
            lock (_puffer.Sperre)
            {
                var ungueltig = _puffer.Verworfen;
                // Selection rows are absolute numbers; subtracting the discarded count gives the
                // buffer index, and rows already discarded are skipped by starting at that count.
                // Example: with 100 lines discarded and a selection from row 95 to row 103,
                // reading starts at row 100, index 0, and ends at index 3.
                for (long z = Math.Max(_von.Zeile, ungueltig); z <= _bis.Zeile && z - ungueltig < _puffer.GesamtZeilen; z++)
                {
                    var inhalt = _puffer.ZeileGesamt((int)(z - ungueltig));
                    (int von, int bis) = Spalten(z, inhalt);
                    bool rechteck = _art == TerminalAuswahlArt.Rechteck;
                    // A row that wraps into the next one and is selected up to its last column is
                    // joined to the next row without a newline, and its third Text argument is
                    // false; rectangle selections always break rows.
                    bool umbruch = !rechteck && inhalt.Umgebrochen && bis >= inhalt.Breite && z < _bis.Zeile;
                    t.Append(inhalt.Text(von, bis, !umbruch));
                    // No newline follows the last selected row.
                    if (z < _bis.Zeile && !umbruch) t.Append('\n');
                }
            }
            return t.ToString();
        }
    }

    /// <summary>Wählt alles.</summary>
    public void WaehleAlles()
    {
        lock (_puffer.Sperre)
        {
            // The anchor is the first column of the oldest retained line and the end the last
            // column of the last line, both in absolute numbering.
            _anker = (_puffer.Verworfen, 0);
            _ende = (_puffer.Verworfen + _puffer.GesamtZeilen - 1, _puffer.Spalten - 1);
            _art  = TerminalAuswahlArt.Zeichen;
            // Grenzen derives _von and _bis and reads buffer lines in word and line mode, which is
            // why it runs inside the lock.
            Grenzen();
        }
        _hatAuswahl = true;
        InvalidateArrange();
    }

    /// <summary>Hebt die Auswahl auf.</summary>
    public void HebeAuswahlAuf()
    {
        // Returning early avoids an invalidation when nothing was selected.
        if (!_hatAuswahl) return;
        _hatAuswahl = false;
        InvalidateArrange();
    }

    /// <summary>Legt den gewählten Text in die Zwischenablage.</summary>
    /// <returns>True, wenn eine Zwischenablage verknüpft ist und etwas gewählt war.</returns>
    public bool Kopiere()
    {
        var text = Auswahltext;
        // An empty selection skips the clipboard lookup; a missing input manager or clipboard, or
        // SchreibeText returning false, also yields false.
        var ablage = text.Length == 0 ? null : Eingabe.EingabeVerwaltung.Von(this)?.Zwischenablage;
        return ablage != null && ablage.SchreibeText(text.AsSpan());
    }

    /// <summary>Der gewählte Bereich innerhalb einer Zeile.</summary>
    private (int von, int bis) AuswahlIn(long zeile, TerminalZeile inhalt)
    {
        // Rows outside _von to _bis get the empty range (0, 0), which OrdneZeilen compares with
        // the range an image last drew to decide on a repaint.
        if (!_hatAuswahl || zeile < _von.Zeile || zeile > _bis.Zeile) return (0, 0);
        return Spalten(zeile, inhalt);
    }

    /// <summary>Die Spalten des Bereichs einer Zeile, angehoben auf Fortsetzungszellen.</summary>
    private (int von, int bis) Spalten(long zeile, TerminalZeile inhalt)
    {
        int breite = inhalt.Breite;
        int von, bis;
        // A rectangle uses the same column span on every row, taken from the anchor and end
        // columns whichever row comes first; the end is exclusive, hence the +1.
        if (_art == TerminalAuswahlArt.Rechteck)
        {
            int anfang = Math.Min(_anker.Spalte, _ende.Spalte);
            int ende   = Math.Max(_anker.Spalte, _ende.Spalte) + 1;
            (von, bis) = (anfang, ende);
        }
        else
        {
            // Character, word and line selections start at _von.Spalte only on their first row and
            // end after _bis.Spalte only on their last; rows between span the full width. Example:
            // from (5, 3) to (7, 10) on 80-column lines gives (3, 80), (0, 80) and (0, 11).
            int anfang = zeile == _von.Zeile ? _von.Spalte : 0;
            int ende   = zeile == _bis.Zeile ? _bis.Spalte + 1 : breite;
            (von, bis) = (anfang, ende);
        }
        // Clamping keeps both ends within the row and bis not before von; line mode's end column
        // of int.MaxValue - 1 becomes the row width here.
        von = Math.Clamp(von, 0, breite);
        bis = Math.Clamp(bis, von, breite);
        // A wide character occupies a lead cell and a continuation cell; an edge landing on the
        // continuation half is widened to take the whole character. Example: a wide character in
        // columns 10 and 11 with the end column at 10 gives bis 11, a continuation cell, so bis
        // becomes 12.
        if (von > 0 && von < breite && inhalt.Zellen[von].IstFortsetzung) von--;
        if (bis > 0 && bis < breite && inhalt.Zellen[bis].IstFortsetzung) bis++;
        return (von, bis);
    }

    /// <summary>Ordnet Anfang und Ende so, dass der Anfang vorne liegt; das Wort greift aus.</summary>
    private void Grenzen()
    {
        (long Zeile, int Spalte) anfang = _anker.CompareTo(_ende) <= 0 ? _anker : _ende;
        (long Zeile, int Spalte) ende   = _anker.CompareTo(_ende) <= 0 ? _ende : _anker;

        // The tuple comparison orders by line first, then column, so a backwards drag still yields
        // a start before the end; character and rectangle modes keep those ordered points
        // unchanged.
        switch (_art)
        {
            // Word mode widens the start leftwards and the end rightwards to whole words; on a
            // non-word cell each end stays where it is.
            case TerminalAuswahlArt.Wort:
                anfang.Spalte = WortAnfang(anfang);
                ende.Spalte   = WortEnde(ende);
                break;
            // Line mode walks up while the previous line wraps into this one and down while this
            // one wraps into an existing next line, so a wrapped logical line is selected as a
            // whole.
            case TerminalAuswahlArt.Zeile:
                while (Zeile(anfang.Zeile - 1)?.Umgebrochen == true) anfang.Zeile--;
                while (Zeile(ende.Zeile)?.Umgebrochen == true && Zeile(ende.Zeile + 1) != null) ende.Zeile++;
                anfang.Spalte = 0;
                // int.MaxValue - 1 rather than int.MaxValue, because Spalten and BarriereAuswahl
                // add one to the end column and that must not overflow.
                ende.Spalte   = int.MaxValue - 1;
                break;
        }

        (_von, _bis) = (anfang, ende);
    }

    private TerminalZeile Zeile(long zeile)
    {
        // Maps an absolute line number to a buffer index; discarded lines and numbers past the
        // last line give null, which callers treat as no line.
        long i = zeile - _puffer.Verworfen;
        return i < 0 || i >= _puffer.GesamtZeilen ? null : _puffer.ZeileGesamt((int)i);
    }

    /// <summary>Ein Zeichen, das zu einem Wort gehören kann.</summary>
    private bool IstWortzeichen(int zeichen) => zeichen <= 0 ? false
        : zeichen <= 0xFFFF
            ? char.IsLetterOrDigit((char)zeichen) || Wortzeichen.Contains((char)zeichen, StringComparison.Ordinal)
            : !System.Text.Rune.IsWhiteSpace(new System.Text.Rune(zeichen));

    /// <summary>
    /// Returns the column where the word under the point starts. A point on the continuation half
    /// of a wide character first moves to its lead cell, and continuation cells met while walking
    /// left count as part of the word. Example: with the default Wortzeichen, in "ls /usr/bin x" a
    /// click on the u gives column 3, the first slash.
    /// </summary>
    private int WortAnfang((long Zeile, int Spalte) stelle)
    {
        var inhalt = Zeile(stelle.Zeile);
        if (inhalt == null) return stelle.Spalte;
        var zellen = inhalt.Zellen;
        int x = Math.Clamp(stelle.Spalte, 0, zellen.Length - 1);
        if (zellen[x].IstFortsetzung && x > 0) x--;
        if (!IstWortzeichen(zellen[x].Zeichen)) return x;
        while (x > 0 && (IstWortzeichen(zellen[x - 1].Zeichen) || zellen[x - 1].IstFortsetzung)) x--;
        return x;
    }

    /// <summary>
    /// Counterpart of WortAnfang returning the last column of the word, inclusive, which Spalten
    /// makes exclusive by adding one. In the same example a click on the u gives column 10, the
    /// final n of /usr/bin.
    /// </summary>
    private int WortEnde((long Zeile, int Spalte) stelle)
    {
        var inhalt = Zeile(stelle.Zeile);
        if (inhalt == null) return stelle.Spalte;
        var zellen = inhalt.Zellen;
        int x = Math.Clamp(stelle.Spalte, 0, zellen.Length - 1);
        if (zellen[x].IstFortsetzung && x > 0) x--;
        if (!IstWortzeichen(zellen[x].Zeichen)) return x;
        while (x < zellen.Length - 1 && (IstWortzeichen(zellen[x + 1].Zeichen) || zellen[x + 1].IstFortsetzung)) x++;
        return x;
    }

    private void BeginneAuswahl((long Zeile, int Spalte) zelle, TerminalAuswahlArt art)
    {
        lock (_puffer.Sperre)
        {
            _anker = _ende = zelle;
            _art   = art;
            Grenzen();
        }
        // A single click selects nothing until SetzeAuswahlEnde moves the end away from the
        // anchor; word and line selections are visible at once.
        _hatAuswahl = art is TerminalAuswahlArt.Wort or TerminalAuswahlArt.Zeile;
        InvalidateArrange();
    }

    private void SetzeAuswahlEnde((long Zeile, int Spalte) zelle)
    {
        lock (_puffer.Sperre) { _ende = zelle; Grenzen(); }
        // Once set, the flag stays set even if the drag returns to the anchor cell, so the
        // selection shrinks to one cell instead of vanishing.
        _hatAuswahl = _hatAuswahl || _ende != _anker;
        InvalidateArrange();
    }

    /// <summary>Sagt neue Ausgaben an.</summary>
    public bool NeueAusgabeAnsagen { get; set; }

    /// <summary>
    /// Exposes the control to accessibility clients through its own automation peer.
    /// </summary>
    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new Wellavik.UI.Automation.Peers.TerminalViewAutomationPeer(this);

    /// <summary>Der Pufferinhalt als ein Text, wie die Hilfstechnik ihn braucht.</summary>
    internal (string Text, int[] Anfang) Barrieretext()
    {
        lock (_puffer.Sperre)
        {
            // The joined text is cached and reused while the buffer's Stand and discarded count
            // are unchanged; the cache starts with -1 markers.
            if (_barriere.Stand == _puffer.Stand && _barriere.Verworfen == _puffer.Verworfen)
                return (_barriere.Text, _barriere.Anfang);

            var text = new System.Text.StringBuilder();
            // Lines are joined by newlines and anfang holds each line's starting offset. Example:
            // lines "ab", "" and "xyz" give a text of ab, newline, newline, xyz with starts 0, 3
            // and 4.
            var anfang = new int[_puffer.GesamtZeilen];
            for (int i = 0; i < anfang.Length; i++)
            {
                if (i > 0) text.Append('\n');
                anfang[i] = text.Length;
                text.Append(_puffer.ZeileGesamt(i).Text(0, int.MaxValue, true));
            }
            _barriere = (_puffer.Stand, _puffer.Verworfen, text.ToString(), anfang);
            return (_barriere.Text, anfang);
        }
    }

    /// <summary>
    /// Converts a buffer line index and a column to a character offset in the cached text, using
    /// the length of the line's text up to that column. Barrieretext takes the same lock, which is
    /// allowed because the lock statement lets the holding thread enter again.
    /// </summary>
    private int Stelle(int zeile, int spalte)
    {
        var (text, anfang) = Barrieretext();
        // An empty buffer has no lines, so offset 0 is the only answer.
        if (anfang.Length == 0) return 0;
        zeile = Math.Clamp(zeile, 0, anfang.Length - 1);
        // For every line but the last, the end is the offset of the newline that closes it, so the
        // result never points into the next line.
        int ende = zeile + 1 < anfang.Length ? anfang[zeile + 1] - 1 : text.Length;
        lock (_puffer.Sperre)
        {
            int zeichen = _puffer.ZeileGesamt(zeile).Text(0, Math.Max(0, spalte), false).Length;
            return Math.Min(anfang[zeile] + zeichen, ende);
        }
    }

    /// <summary>Die Zelle (Zeile im Puffer und Spalte) zu einem Zeichenversatz.</summary>
    private (int Zeile, int Spalte) Zelle(int stelle)
    {
        var barriere = Barrieretext();
        if (barriere.Anfang.Length == 0) return (0, 0);
        int zeile = Array.BinarySearch(barriere.Anfang, stelle);
        if (zeile < 0) zeile = ~zeile - 1;
        zeile = Math.Clamp(zeile, 0, barriere.Anfang.Length - 1);
        int rest = stelle - barriere.Anfang[zeile];
        lock (_puffer.Sperre)
        {
            var zellen = _puffer.ZeileGesamt(zeile).Zellen;
            int spalte = 0, zeichen = 0;
            // Walks cells until the remaining characters are used up; code points above U+FFFF
            // count two because they take a surrogate pair in the text, and continuation cells
            // count nothing.
            while (spalte < zellen.Length && zeichen < rest)
            {
                if (!zellen[spalte].IstFortsetzung) zeichen += zellen[spalte].Zeichen > 0xFFFF ? 2 : 1;
                spalte++;
            }
            while (spalte < zellen.Length && zellen[spalte].IstFortsetzung) spalte++;
            return (zeile, spalte);
        }
    }

    /// <summary>Die Stelle des Cursors im Bildschirmtext.</summary>
    internal int BarriereCaret()
    {
        // Scrollback lines come before the screen in buffer index order, so the cursor's line
        // index is the scrollback count plus its screen row.
        lock (_puffer.Sperre)
            return Stelle(_puffer.RueckblickAnzahl + _puffer.CursorY, _puffer.CursorX);
    }

    /// <summary>Die Stelle und Länge der Auswahl im Bildschirmtext; ohne Auswahl die des Cursors.</summary>
    internal (int Start, int Laenge) BarriereAuswahl()
    {
        // Without a selection the caret position is reported with length zero.
        if (!_hatAuswahl) return (BarriereCaret(), 0);
        long ungueltig;
        lock (_puffer.Sperre) ungueltig = _puffer.Verworfen;
        // Selection rows become buffer indices; a start already discarded is clamped to the first
        // retained line, and the end is made exclusive by adding one to its column.
        int start = Stelle((int)Math.Max(0, _von.Zeile - ungueltig), _von.Spalte);
        int ende  = Stelle((int)Math.Max(0, _bis.Zeile - ungueltig), _bis.Spalte + 1);
        return (start, Math.Max(0, ende - start));
    }

    /// <summary>Wählt die Stellen beginnend bei <paramref name="start"/> über <paramref name="laenge"/> Zeichen.</summary>
    internal void WaehleBarriere(int start, int laenge)
    {
        // A zero or negative length clears the selection rather than selecting one character.
        if (laenge <= 0) { HebeAuswahlAuf(); return; }
        // The end offset is the last selected character, one less than start plus length.
        var (von, bis) = (Zelle(start), Zelle(start + laenge - 1));
        long ungueltig;
        lock (_puffer.Sperre) ungueltig = _puffer.Verworfen;
        // Buffer indices are turned back into absolute lines by adding the discarded count.
        BeginneAuswahl((ungueltig + von.Zeile, von.Spalte), TerminalAuswahlArt.Zeichen);
        SetzeAuswahlEnde((ungueltig + bis.Zeile, bis.Spalte));
        // Forced because a one-character range leaves end equal to anchor, which BeginneAuswahl
        // and SetzeAuswahlEnde treat as no selection.
        _hatAuswahl = true;
    }

    /// <summary>Das Rechteck einer Stelle auf dem Bildschirm.</summary>
    internal Rect BarriereRechteck(int stelle)
    {
        var (zeile, spalte) = Zelle(stelle);
        int versatz;
        lock (_puffer.Sperre) versatz = Versatz();
        // The first shown line has buffer index RueckblickAnzahl minus the scroll offset; rows
        // outside the screen height give an empty rectangle. Example: 500 scrollback lines, offset
        // 20 and line index 490 give visible row 10.
        int sichtbar = zeile - (_puffer.RueckblickAnzahl - versatz);
        return sichtbar >= 0 && sichtbar < _puffer.Zeilen
            ? new Rect(spalte * ZellBreite, sichtbar * ZellHoehe, ZellBreite, ZellHoehe)
            : default;
    }

    /// <summary>Sagt neue Ausgaben der Hilfstechnik an.</summary>
    private void SageAn()
    {
        // While announcements are off the marker still follows the buffer, so switching them on
        // later does not read out older output.
        if (!NeueAusgabeAnsagen) { _angesagt = _puffer.Stand; return; }
        var meldung = new System.Text.StringBuilder();
        lock (_puffer.Sperre)
        {
            // On the first run the marker starts at the current state, so nothing already present
            // is announced.
            if (_angesagt < 0) _angesagt = _puffer.Stand;
            for (int i = 0; i < _puffer.Zeilen; i++)
            {
                var zeile = _puffer.Bildschirmzeile(i);
                // Only screen rows whose own Stand is newer than the last announced state are
                // read, joined by newlines; empty rows are left out.
                if (zeile.Stand <= _angesagt) continue;
                string t = zeile.Text(0, int.MaxValue, true);
                if (t != null && t.Length > 0)
                {
                    if (meldung.Length > 0) meldung.Append('\n');
                    meldung.Append(t);
                }
            }
            _angesagt = _puffer.Stand;
        }
        // The polite setting asks clients to announce the output without interrupting speech in
        // progress.
        if (meldung.Length > 0)
            Wellavik.UI.Automation.AutomationBeobachtung.Meldung(this, meldung.ToString(), Wellavik.UI.Automation.AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// Cached accessibility text: the buffer Stand and discarded count it was built for, the joined
    /// text and the line start offsets.
    /// </summary>
    private (long Stand, long Verworfen, string Text, int[] Anfang) _barriere = (-1, -1, "", Array.Empty<int>());
    /// <summary>
    /// Buffer Stand up to which output has been announced; -1 until SageAn first runs.
    /// </summary>
    private long _angesagt = -1;

    /// <summary>Die Zeichen, die außer Buchstaben und Ziffern zu einem Wort gehören.</summary>
    public string Wortzeichen { get; set; } = "-_./~:@";

    /// <summary>Der Puffer, der angezeigt wird.</summary>
    private TerminalPuffer _puffer;

    /// <summary>
    /// Taken at construction and, if still null, in MeasureOverride; PufferGeaendert posts updates
    /// to it from other threads.
    /// </summary>
    private Dispatcher _dispatcher           = Dispatcher.Aktuell;
    /// <summary>
    /// _anker and _ende are the raw press and drag points as absolute line numbers (discarded lines
    /// plus buffer index), in the order the user made them.
    /// </summary>
    private (long Zeile, int Spalte) _anker;
    private (long Zeile, int Spalte) _ende;
    /// <summary>
    /// _von and _bis are the ordered and widened bounds Grenzen computes from _anker and _ende;
    /// _bis.Spalte is inclusive.
    /// </summary>
    private (long Zeile, int Spalte) _von;
    private (long Zeile, int Spalte) _bis;
    private TerminalAuswahlArt _art;
    private bool _hatAuswahl     = false;
    /// <summary>
    /// One image per screen row, created and removed in OrdneZeilen; each remembers the line, state
    /// and selection it last drew.
    /// </summary>
    private readonly List<TerminalZeilenBild> _bilder = [];
    private readonly TerminalCursorBild _cursor;

    /// <summary>Wandert die Ansicht mit der Ausgabe?</summary>
    public bool   BeiAusgabeNachUnten { get; set; } = true;
    /// <summary>
    /// True while the view follows the bottom of the buffer; scrolling back clears it, and while
    /// set Versatz returns 0 whatever _ersteZeile holds.
    /// </summary>
    private bool  _nachUnten          = true;
    /// <summary>
    /// 1 while an Uebernimm is pending, so a burst of buffer changes from any thread causes a
    /// single dispatched update.
    /// </summary>
    private int   _gemeldet           = 0;
    /// <summary>
    /// Bumped whenever everything must repaint although the lines are unchanged, such as after a
    /// colour or font change; each image compares it with the value it last drew with.
    /// </summary>
    private long  _signatur           = 0;
    /// <summary>
    /// Absolute number of the topmost shown line; it pins the view to its content while scrolled
    /// back.
    /// </summary>
    private long  _ersteZeile         = 0;
    /// <summary>
    /// Current phase of blinking text, toggled by BlinkTakt and read when a line image is
    /// repainted.
    /// </summary>
    private bool  _textSichtbar       = true;
    private DispatcherTimer _blinkUhr;

    /// <summary>
    /// Half of long.MinValue, so subtracting it from a timestamp up to long.MaxValue / 2 stays in
    /// range and still gives a gap far longer than a double click.
    /// </summary>
    private long                   _letzterKlick = long.MinValue / 2;
    /// <summary>
    /// The (-1, -1) start cannot equal a clicked cell because ZelleBei never returns a negative
    /// column.
    /// </summary>
    private System.ValueTuple<long, int> _letzteZelle = (-1, -1);
    private const int KeinKnopf = -1;
    /// <summary>
    /// Button code of a press reported to the program, or KeinKnopf when no reported press is in
    /// progress.
    /// </summary>
    private int                    _mausKnopf    = KeinKnopf;
    /// <summary>
    /// Last screen cell sent in a mouse report, used to drop motion reports that stay within one
    /// cell.
    /// </summary>
    private System.ValueTuple<int, int>        _letzteMeldung= (-1, -1);
    /// <summary>
    /// True between a left press that started or extended a local selection and its release.
    /// </summary>
    private bool                   _waehlt;
    /// <summary>
    /// 1, 2 or 3 for single, double and triple click.
    /// </summary>
    private int                    _klicks;

    /// <summary>Gibt an, ob der Cursor in der Blinkphase gerade verborgen ist.</summary>
    internal bool CursorVerborgen => _cursor.Verborgen;

    internal int ZeilenGezeichnet { get; set; }

    // Anzeige --------------------------------------------------------
    private bool _altText;
    /// <summary>Der Text, den ein Eingabedienst über der Schrift am Cursor nachträgt; noch nicht gefestigt.</summary>
    public string Vorlaeufig { get; private set; } = "";

    /// <summary>
    /// Last caret rectangle reported to the input method; it starts at an origin of -1 so the first
    /// real caret differs from it.
    /// </summary>
    private Rect                  _gemeldetesCaret= new(-1, -1, 0, 0);
    private const int                 MaxGlyphenspeicher = 8192;
    /// <summary>
    /// Glyph cache keyed by code point and style (0 regular, 1 bold, 2 italic, 3 both), holding the
    /// face actually used, which may be a fallback face.
    /// </summary>
    private readonly Dictionary<(int Zeichen, int Stil), (Schrift Schrift, int Glyphe)>  _glyphen= [];
    /// <summary>
    /// Reusable glyph index and position buffers for one glyph run; Haenge doubles both together
    /// when they are full.
    /// </summary>
    private int[]                 _lauf           = new int[256];
    private Point[]               _lagen          = new Point[256];
    // Zelle ------------------------------------------------------------

    /// <summary>Breite und Höhe einer Zelle; in einer Zeile doppelter Breite zählt eine Zelle doppelt.</summary>
    public double ZellBreite { get; private set; } = 8;
    /// <summary>
    /// Both cell measures start at 8 by 16 and are replaced from the font in Metriken; layout, hit
    /// testing and drawing all multiply by them.
    /// </summary>
    public double ZellHoehe  { get; private set; } = 16;

    private Schrift               _schrift;
    private Schrift _fett, _kursiv, _fettKursiv;
    private Schriftbibliothek     _bibliothek;
    private double                _groesse;
    /// <summary>
    /// Baseline offset from the top of a cell, used for glyph runs and line decorations.
    /// </summary>
    private double                _grundlinie     = 12;

    public TerminalView()
    {
        // Starts with an 80 by 24 buffer; ArrangeOverride resizes it to the control when
        // GroesseAnpassen is on.
        _puffer = new TerminalPuffer(80, 24, 10_000);
        _puffer.Geaendert += PufferGeaendert;
        ClipToBounds = true;
        _cursor = new TerminalCursorBild(this);
        // The cursor is its own visual child, so blinking repaints only the cursor and not the
        // line images.
        AddVisualChild(_cursor);
        // Both focus events go to one handler, which reads IsFocused to tell a gain from a loss.
        GotFocus  += (_, _) => FokusGeaendert();
        LostFocus += (_, _) => FokusGeaendert();
        InitialisiereEingabe();
    }

    /// <summary>Der angezeigte Puffer.</summary>
    public TerminalPuffer Puffer
    {
        get => _puffer;
        set
        {
            // Null is rejected and setting the same buffer again does nothing; otherwise the
            // change handler moves to the new buffer, so the old one no longer triggers updates.
            System.ArgumentNullException.ThrowIfNull(value);
            PruefeZugriff();
            if (ReferenceEquals(value, _puffer)) return;
            _puffer.Geaendert -= PufferGeaendert;
            _puffer = value;
            _puffer.Geaendert += PufferGeaendert;
            // A new buffer is shown from its bottom, and measuring again lets its size be adapted.
            _nachUnten = true;
            AllesNeu();
            InvalidateMeasure();
        }
    }

    public TerminalFarbschema Farbschema
    {
        get => GetValue(FarbschemaProperty);
        set => SetValue(FarbschemaProperty, value);
    }

    public bool FettAlsFarbe
    {
        get => GetValue(FettAlsFarbeProperty);
        set => SetValue(FettAlsFarbeProperty, value);
    }

    public bool FettAlsSchrift
    {
        get => GetValue(FettAlsSchriftProperty);
        set => SetValue(FettAlsSchriftProperty, value);
    }

    public bool CursorBlinken
    {
        get => GetValue(CursorBlinkenProperty);
        set => SetValue(CursorBlinkenProperty, value);
    }

    public bool Umgekehrt
    {
        get => GetValue(UmgekehrtProperty);
        set => SetValue(UmgekehrtProperty, value);
    }

    /// <summary>Ob die Steuerung die Anzahl der Spalten und Zeilen des Puffers aus der Größe der Ansicht errechnet.</summary>
    public bool GroesseAnpassen
    {
        get => GetValue(GroesseAnpassenProperty);
        set => SetValue(GroesseAnpassenProperty, value);
    }

    /// <summary>Wird gemeldet, wenn die Steuerung die Spalten und Zeilen des Puffers geändert hat.</summary>
    public event Action<int, int> GroesseGeaendert;

    /// <summary>Wird mit jeder Folge gemeldet, die an das Programm gehen soll.</summary>
    public event Action<string> Senden;

    /// <summary>Um wie viele Zeilen die Ansicht in den Rücklauf zurückgerollt ist; 0 zeigt den Bildschirm.</summary>
    public int RueckblickVersatz
    {
        get { lock (_puffer.Sperre) return Versatz(); }
        set
        {
            PruefeZugriff();
            lock (_puffer.Sperre)
            {
                // The alternate screen has no scrollback view, so its offset is forced to 0;
                // otherwise the value is clamped to the available scrollback lines.
                int neuVersatz = _puffer.AlternativerBildschirm ? 0 : Math.Clamp(value, 0, _puffer.RueckblickAnzahl);
                _ersteZeile = _puffer.Verworfen + _puffer.RueckblickAnzahl - neuVersatz;
                _nachUnten  = neuVersatz == 0;
            }
            InvalidateArrange();
        }
    }

    /// <summary>
    /// Recomputes the scroll offset from the pinned top line: the scrollback count minus that
    /// line's buffer index, clamped to 0 through RueckblickAnzahl. When the pinned line has been
    /// discarded, the result clamps to the oldest line.
    /// </summary>
    private int Versatz()
    {
        if (_nachUnten || _puffer.AlternativerBildschirm) return 0;
        long ungueltig = _puffer.Verworfen;
        long start     = _ersteZeile - ungueltig;
        return (int)Math.Clamp(_puffer.RueckblickAnzahl - start, 0, _puffer.RueckblickAnzahl);
    }

    private void PufferGeaendert()
    {
        // Exchange returns the previous flag; if an update is already pending, this change is
        // folded into it.
        if (Interlocked.Exchange(ref _gemeldet, 1) == 1) return;
        // On the UI thread the update runs at once; from other threads it is posted at display
        // priority, and without a dispatcher the flag is cleared so a later change can try again.
        if (HatZugriff) { Uebernimm(); return; }
        var dispatcher = Volatile.Read(ref _dispatcher);
        if (dispatcher != null) dispatcher.Post(DispatcherPrioritaet.Angezeigt, Uebernimm);
        else Volatile.Write(ref _gemeldet, 0);
    }

    private void Uebernimm()
    {
        // The flag is cleared first so changes made while this update runs schedule another update
        // instead of being lost.
        Volatile.Write(ref _gemeldet, 0);
        // Auf Wunsch springt die Ansicht bei neuer Ausgabe ans Ende.
        if (BeiAusgabeNachUnten) _nachUnten = true;
        // New output shows the cursor and restarts the blink interval, so the cursor stays visible
        // for a full phase after activity.
        _cursor.Verborgen = false;
        StarteBlinken();
        InvalidateArrange();
        _cursor.InvalidateVisual();
        SageAn();
    }

    /// <summary>Alle Gestalt von Grund auf neu ziehen, ohne dass der Puffer sich ändert.</summary>
    private void AllesNeu()
    {
        // Bumping the signature makes OrdneZeilen repaint every line image at the next arrange.
        _signatur++;
        _cursor.InvalidateVisual();
        InvalidateVisual();
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _dispatcher ??= Dispatcher.Aktuell;
        Metriken();
        // Without a finite constraint the control asks for 80 by 24 cells; otherwise it takes all
        // offered space.
        double breite = double.IsInfinity(verfuegbar.Width) ? 80 * ZellBreite : verfuegbar.Width;
        double hoehe  = double.IsInfinity(verfuegbar.Height) ? 24 * ZellHoehe : verfuegbar.Height;
        return new Size(breite, hoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Metriken();
        if (GroesseAnpassen)
        {
            // Cells that only partly fit are dropped, with at least 2 columns and 1 row. Example:
            // 650 by 400 with 8 by 16 cells gives 81 columns and 25 rows.
            int spalten = Math.Max(2, (int)(endgroesse.Width / ZellBreite));
            int zeilen  = Math.Max(1, (int)(endgroesse.Height / ZellHoehe));
            if (spalten != _puffer.Spalten || zeilen != _puffer.Zeilen)
            {
                _puffer.SetzeGroesse(spalten, zeilen);
                // Clears the pending-update flag so the next buffer change is delivered again.
                Volatile.Write(ref _gemeldet, 0);
                GroesseGeaendert?.Invoke(_puffer.Spalten, _puffer.Zeilen);
            }
        }
        // Images are assigned under the lock so the buffer cannot change between reading its lines
        // and laying them out.
        lock (_puffer.Sperre) OrdneZeilen(endgroesse.Width);
        return endgroesse;
    }

    private void OrdneZeilen(double breite)
    {
        int zeilen  = _puffer.Zeilen;
        int versatz = Versatz();
        // Buffer index of the first shown line: scrollback count minus scroll offset; _ersteZeile
        // is refreshed from it, so the pin follows the bottom while the view is there.
        int rueck   = _puffer.RueckblickAnzahl - versatz;
        _ersteZeile = _puffer.Verworfen + rueck;

        // The pool is grown or shrunk to exactly one image per screen row.
        while (_bilder.Count < zeilen)
        {
            var bild = new TerminalZeilenBild(this);
            InsertVisualChild(_bilder.Count, bild);
            _bilder.Add(bild);
        }
        while (_bilder.Count > zeilen)
        {
            RemoveVisualChild(_bilder[^1]);
            _bilder.RemoveAt(_bilder.Count - 1);
        }

        // Wo die Zeile dieselbe bleibt, behält die Bildfassung ihre Lage; nur der Rest wird auf die übrig bleibenden
        // Fassungen verteilt und bekommt eine neue Zeile.
        var zu = new TerminalZeilenBild[zeilen];
        var frei = new List<TerminalZeilenBild>();
        var behalten = new Dictionary<TerminalZeile, TerminalZeilenBild>(ReferenceEqualityComparer.Instance);
        // An image whose line is not yet claimed is kept under that line; images without a line,
        // or repeating a line an earlier image claimed, become free. Reference equality is used
        // because only the identical line object shows that the image's drawing still fits.
        foreach (var bild in _bilder)
        {
            var zeile = bild.Zeile;
            if (zeile != null && !behalten.TryAdd(zeile, bild)) { frei.Add(bild); continue; }
            if (bild.Zeile == null) frei.Add(bild);
        }
        // Shown lines claim the image that already holds them; images whose line is no longer
        // shown join the free list, which then holds exactly as many images as rows left
        // unclaimed.
        for (int i = 0; i < zeilen; i++)
            if (behalten.Remove(_puffer.ZeileGesamt(rueck + i), out var behalte)) zu[i] = behalte;
        frei.AddRange(behalten.Values);
        int naechste = 0;

        for (int i = 0; i < zeilen; i++)
        {
            var zeile = _puffer.ZeileGesamt(rueck + i);
            var bild = zu[i] ?? frei[naechste++];
            // Absolute line number, used to look up this row's selection range.
            long zeileNr = _ersteZeile + i;

            // Neu gezeichnet wird nur, wenn sich Zeile, Stand, Signatur, Auswahl oder die Blinkphase geändert haben.
            bool veraendert = !ReferenceEquals(bild.Zeile, zeile)
                || bild.Stand != zeile.Stand
                || bild.Signatur != _signatur
                || bild.Auswahl != AuswahlIn(zeileNr, zeile)
                || (bild.Blinkt && bild.BlinkSichtbar != _textSichtbar);
            // Unchanged images skip InvalidateVisual and are only moved to their row, so scrolling
            // moves existing drawings instead of repainting them.
            if (veraendert)
            {
                bild.Zeile          = zeile;
                bild.Stand          = zeile.Stand;
                bild.Signatur       = _signatur;
                bild.Auswahl        = AuswahlIn(zeileNr, zeile);
                bild.BlinkSichtbar  = _textSichtbar;
                bild.InvalidateVisual();
            }

            // Each row spans the full width and one cell height, stacked from the top.
            var lage = new Rect(0, i * ZellHoehe, breite, ZellHoehe);
            bild.Measure(new Size(lage.Width, lage.Height));
            bild.Arrange(lage);
        }

        // Der Cursor steht in der Schnittmenge des Bildschirms, die die Ansicht zeigt; zeigt sie den Rücklauf, entfällt er.
        var cursor = new Rect(_puffer.CursorX * ZellBreite, (_puffer.CursorY + versatz) * ZellHoehe,
                              ZellBreite, ZellHoehe);
        _cursor.Lage = cursor;
        // The input method learns the caret before it is widened for preedit text.
        MeldeTexteingabe(cursor);
        if (Vorlaeufig.Length > 0)
        {
            // Der Cursor wird auf die Breite des vorläufigen Textes gedehnt.
            int breit = 0;
            // Widths come from Terminalbreite per rune; Max keeps at least one cell even when
            // every preedit rune has zero width.
            foreach (var r in Vorlaeufig.EnumerateRunes()) breit += Terminalbreite.Von(r.Value, _puffer.MehrdeutigBreit);
            cursor = cursor with { Width = Math.Max(1, breit) * ZellBreite };
        }
        _cursor.Measure(new Size(cursor.Width, cursor.Height));
        _cursor.Arrange(cursor);
        // The cursor shows only when the buffer wants it and the view is not scrolled back, so it
        // is hidden while reading scrollback.
        _cursor.Zeigen = _puffer.CursorSichtbar && versatz == 0 && _puffer.CursorY + versatz < zeilen;
        _cursor.InvalidateVisual();
    }

    /// <summary>Meldet den Fokuswechsel dem Programm und dem Eingabedienst.</summary>
    private void FokusGeaendert()
    {
        // Focus reports go to the program only when it asked for them; gaining focus also reports
        // the caret to the input method again.
        if (_puffer.FokusMelden) Sende(IsFocused ? "\x1b[I" : "\x1b[O", false);
        if (IsFocused) MeldeTexteingabe(_cursor.Lage, true);
        _cursor.Verborgen = false;
        StarteBlinken();
        _cursor.InvalidateVisual();
    }

    private void BlinkenGeaendert()
    {
        _cursor.Verborgen = false;
        StarteBlinken();
        _cursor.InvalidateVisual();
    }

    private void StarteBlinken()
    {
        // Before the first measure there may be no dispatcher, and no timer is created.
        if (_dispatcher == null) return;
        // The timer runs while a focused cursor may blink or any line image holds blinking text.
        bool blinkt = IsFocused && CursorBlinken || _bilder.Exists(b => b.Blinkt);
        if (!blinkt)
        {
            _blinkUhr?.Stop();
            return;
        }
        if (_blinkUhr == null)
        {
            _blinkUhr = new DispatcherTimer { Interval = Blinkphase };
            _blinkUhr.Tick += (_, _) => BlinkTakt();
        }
        // Stop then Start restarts the interval, so the phase begins anew with each call.
        _blinkUhr.Stop();
        _blinkUhr.Start();
    }

    internal void BlinkTakt()
    {
        // Der Cursor blinkt nur mit Fokus und nur, wenn Steuerung und Programm es verlangen.
        bool cursorBlinkt = IsFocused && CursorBlinken && _puffer.CursorBlinkt;
        // Hides the cursor on every second tick while blinking applies; in every other case it is
        // forced visible.
        _cursor.Verborgen = cursorBlinkt && !_cursor.Verborgen;
        _cursor.InvalidateVisual();

        // Blinkender Text: hier wird nur die Phase gekippt; das Anordnen zeichnet die betroffenen Zeilen neu.
        if (_bilder.Exists(b => b.Blinkt))
        {
            _textSichtbar = !_textSichtbar;
            InvalidateArrange();
        }
        else _textSichtbar = true;

        // Ohne Blinken läuft die Uhr nicht weiter; sie wird mit dem nächsten blinkenden Text neu gestartet.
        if (!cursorBlinkt && !_bilder.Exists(b => b.Blinkt)) _blinkUhr?.Stop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        System.ArgumentNullException.ThrowIfNull(dc);
        // Only the background is painted here; line images and the cursor paint over it, which is
        // why ZeichneZeile skips cells with the default background.
        dc.DrawRectangle(new SolidColorBrush(Grundfarben().Hinten), null, new Rect(0, 0, Bounds.Width, Bounds.Height));
    }

    internal void ZeichneZeile(DrawingContext dc, TerminalZeilenBild bild)
    {
        var zeile = bild.Zeile;
        // Reset here and set again by any blinking cell below, so StarteBlinken and BlinkTakt see
        // the state of the latest drawing.
        bild.Blinkt = false;
        if (_schrift == null) return;            // noch keine Schrift im Baum: der Hintergrund der Steuerung bleibt stehn
        var schema = Farbschema;
        var (grundVorne, grundHinten) = Grundfarben();

        var zellen = zeile.Zellen;
        int n = zellen.Length;

        // Doppelte Breite, bei doppelter Höhe auch doppelt hoch; die untere Hälfte wird nach oben verschoben.
        bool gross = zeile.Groesse is >= 1 and <= 3;
        // Groesse 1 doubles the width only; 2 and 3 also double the height, and 3 is moved up by
        // one cell so its lower half fills the row. Coordinates below stay in the line's own cell
        // units.
        if (gross) dc.PushTransform(new Matrix(2, 0, 0, zeile.Groesse == 1 ? 1 : 2, 0,
                                               zeile.Groesse == 3 ? -ZellHoehe : 0));
        var (auswahl, auswahlEnde) = bild.Auswahl;

        // Farbfelder zusammengefasst: gleiche Hintergründe nebeneinander ergeben ein Rechteck.
        int lauf = 0; Color? herkunft = null;
        // Looping to n inclusive adds a sentinel step that flushes the last run. Example: cells
        // red, red, red, default, red give rectangles for columns 0 to 3 and 4 to 5, with nothing
        // drawn for column 3.
        for (int x = 0; x <= n; x++)
        {
            Color? dieseFarbe = null;
            if (x < n)
            {
                var z = zellen[x];
                // The selection colour wins over cell colours; inverse cells use their foreground
                // as background.
                var f = x >= auswahl && x < auswahlEnde ? schema.Auswahl
                      : (z.Merkmale & TerminalMerkmal.Umgekehrt) != 0 ? Vorne(schema, z, grundVorne)
                      : schema.Von(z.Hintergrund, grundHinten, false);
                // The default background maps to null so it is never painted over the control's
                // own background.
                dieseFarbe = f == grundHinten ? null : f;
            }
            if (x == n || dieseFarbe != herkunft)
            {
                if (herkunft is Color f && x > lauf)
                    dc.DrawRectangle(new SolidColorBrush(f), null, new Rect(lauf * ZellBreite, 0, (x - lauf) * ZellBreite, ZellHoehe));
                lauf = x; herkunft = dieseFarbe;
            }
        }

        // Text: Zeichen gleicher Farbe und Schrift werden zu einem Glyphenlauf zusammengefasst.
        int laufende = 0, laufGlyphe = 0; Color laufFarbe = grundVorne; Schrift laufSchrift = _schrift;
        for (int x = 0; x <= n; x++)
        {
            bool ende = x == n;
            TerminalZelle z = default;
            Color fg = grundVorne; Schrift s = _schrift; int glyphe = 0; bool malt = false;
            if (!ende)
            {
                z = zellen[x];
                // Inverse cells draw their text in the cell's background colour.
                fg = (z.Merkmale & TerminalMerkmal.Umgekehrt) != 0 ? schema.Von(z.Hintergrund, grundHinten, false)
                                                              : Vorne(schema, z, grundVorne);
                // Schwach: die Farbe wird auf zwei Drittel abgedunkelt.
                if ((z.Merkmale & TerminalMerkmal.Schwach) != 0)
                    fg = Color.FromRgb((byte)(fg.R * 2 / 3), (byte)(fg.G * 2 / 3), (byte)(fg.B * 2 / 3));
                // Any blinking cell marks the image, even in its hidden phase, so the timer keeps
                // running.
                if ((z.Merkmale & TerminalMerkmal.Blinkend) != 0) bild.Blinkt = true;
                // Empty, hidden and hidden-phase blinking cells are not painted but do not end the
                // run; positions are relative to the run's first column, so the gap stays.
                malt = z.Zeichen > 0 && (z.Merkmale & TerminalMerkmal.Verborgen) == 0
                    && ((z.Merkmale & TerminalMerkmal.Blinkend) == 0 || bild.BlinkSichtbar);
                if (malt) (s, glyphe) = Glyphe(z.Zeichen, Stil(z.Merkmale));
            }
            // The run is flushed at the end of the line or when a painted cell needs another
            // colour or face.
            if (laufende > 0 && (ende || (malt && (fg != laufFarbe || s != laufSchrift))))
            {
                dc.DrawGlyphRun(new SolidColorBrush(laufFarbe),
                    new GlyphRun(laufSchrift, _groesse, new Point(laufGlyphe * ZellBreite, _grundlinie), _lauf.AsSpan(0, laufende), _lagen.AsSpan(0, laufende)));
                laufende = 0;
            }
            if (ende) break;
            if (malt)
            {
                if (laufende == 0) { laufGlyphe = x; laufFarbe = fg; laufSchrift = s; }
                // Each glyph sits at its column offset from the run's first column, so cells stay
                // aligned whatever advances the font has.
                Haenge(glyphe, (x - laufGlyphe) * ZellBreite, ref laufende);
                // Combining characters stored for this column are appended after the base glyph,
                // at the following cell's offset, and only when the chosen face can draw them.
                if (zeile.Kombiniert != null && zeile.Kombiniert.TryGetValue(x, out var tf))
                    foreach (var r in tf.EnumerateRunes())
                        if (s.KannZeichnen(r.Value)) Haenge(s.GlyphFuer(r.Value), (x - laufGlyphe + 1) * ZellBreite, ref laufende);
            }
            // Decorations are drawn per cell, including unpainted cells, in the cell's text
            // colour.
            Linien(dc, z.Merkmale, x, fg);
        }
        // Undoes the double-size transform pushed at the top.
        if (gross) dc.Pop();
    }

    private void Haenge(int glyphe, double x, ref int anzahl)
    {
        // Both buffers grow together, so an index valid in one is valid in the other.
        if (anzahl == _lauf.Length)
        { Array.Resize(ref _lauf, anzahl * 2); Array.Resize(ref _lagen, anzahl * 2); }
        _lauf[anzahl] = glyphe;
        _lagen[anzahl++] = new Point(x, 0);
    }

    /// <summary>
    /// Bold may change the looked-up colour when FettAlsFarbe is on; the scheme decides how.
    /// </summary>
    private Color Vorne(TerminalFarbschema schema, TerminalZelle z, Color grundVorne)
        => schema.Von(z.Vordergrund, grundVorne, FettAlsFarbe && (z.Merkmale & TerminalMerkmal.Fett) != 0);

    /// <summary>Die Schriftlage einer Zelle: fett und kursiv in der Stilfolge.</summary>
    private static int Stil(TerminalMerkmal m)
        => ((m & TerminalMerkmal.Fett) != 0 ? 1 : 0) | ((m & TerminalMerkmal.Kursiv) != 0 ? 2 : 0);

    private void Linien(DrawingContext dc, TerminalMerkmal m, int x, Color vorne)
    {
        // Cells without any line decoration return before a brush is created.
        if ((m & (TerminalMerkmal.Unterstrichen | TerminalMerkmal.Durchgestrichen
                | TerminalMerkmal.DoppeltUnterstrichen | TerminalMerkmal.Ueberstrichen)) == 0) return;
        var pinsel = new SolidColorBrush(vorne);
        double links = x * ZellBreite;
        // One unit below the baseline, kept inside the cell; a double underline adds a second line
        // two units lower. Example: baseline 12 and cell height 16 give lines at 13 and 15, and
        // strike-through at 8 from 12 × 0.65 rounded.
        double unten = Math.Min(_grundlinie + 1, ZellHoehe - 1);
        if ((m & (TerminalMerkmal.Unterstrichen | TerminalMerkmal.DoppeltUnterstrichen)) != 0)
            dc.DrawRectangle(pinsel, null, new Rect(links, unten, ZellBreite, 1));
        if ((m & TerminalMerkmal.DoppeltUnterstrichen) != 0)
            dc.DrawRectangle(pinsel, null, new Rect(links, Math.Min(unten + 2, ZellHoehe - 1), ZellBreite, 1));
        if ((m & TerminalMerkmal.Durchgestrichen) != 0)
            dc.DrawRectangle(pinsel, null, new Rect(links, Math.Round(_grundlinie * 0.65), ZellBreite, 1));
        if ((m & TerminalMerkmal.Ueberstrichen) != 0)
            dc.DrawRectangle(pinsel, null, new Rect(links, 0, ZellBreite, 1));
    }

    /// <summary>Zeichnet den vorläufigen Text des Eingabedienstes am Cursor.</summary>
    internal void ZeichneVorlaeufig(DrawingContext dc, double breite, double hoehe)
    {
        if (_schrift == null) return;
        var (vorne, hinten) = Grundfarben();
        // The preedit area is cleared with the default background first, hiding the cell contents
        // under it.
        dc.DrawRectangle(new SolidColorBrush(hinten), null, new Rect(0, 0, breite, hoehe));
        // Der Unterstrich zeigt, dass das Zeichen noch nicht festsitzt.
        var pinsel = new SolidColorBrush(vorne);
        int x = 0;
        foreach (var rune in Vorlaeufig.EnumerateRunes())
        {
            int breit = Terminalbreite.Von(rune.Value, _puffer.MehrdeutigBreit);
            // Zero-width runes are skipped; the others advance by their terminal width in cells
            // and are drawn in the regular style.
            if (breit == 0) continue;
            var (schrift, glyphe) = Glyphe(rune.Value, 0);
            dc.DrawGlyphRun(pinsel, new GlyphRun(schrift, _groesse,
                new Point(x * ZellBreite, _grundlinie), new[] { glyphe }, new[] { new Point() }));
            x += breit;
        }
        dc.DrawRectangle(pinsel, null, new Rect(0, Math.Min(_grundlinie + 1, hoehe - 1), breite, 1));
    }

    internal void ZeichneCursor(DrawingContext dc, double breite, double hoehe)
    {
        if (_schrift == null) return;
        var pinsel = new SolidColorBrush(Farbschema.Cursor);
        switch (_puffer.CursorForm)
        {
            case TerminalCursorForm.Block:
                // A focused block is filled and the character under it is drawn again in the
                // background colour to stay readable; unfocused, only a one-unit outline is drawn,
                // inset by half a unit so the line stays inside the cursor rectangle.
                if (IsFocused)
                {
                    dc.DrawRectangle(pinsel, null, new Rect(0, 0, breite, hoehe));
                    TerminalZelle unter;
                    // The column is capped at the last column so the cell lookup stays inside the
                    // row.
                    lock (_puffer.Sperre) unter = _puffer.Bildschirmzeile(_puffer.CursorY).Zellen[Math.Min(_puffer.CursorX, _puffer.Spalten - 1)];
                    if (unter.Zeichen > 0)
                    {
                        var (schrift, glyphe) = Glyphe(unter.Zeichen, Stil(unter.Merkmale));
                        dc.DrawGlyphRun(new SolidColorBrush(Grundfarben().Hinten),
                            new GlyphRun(schrift, _groesse, new Point(0, _grundlinie), new[] { glyphe }, new[] { new Point(0, 0) }));
                    }
                }
                else dc.DrawRectangle(null, new Pen(pinsel, 1), new Rect(0.5, 0.5, breite - 1, hoehe - 1));
                break;
            // An underline cursor is two units high at the cell bottom; every other form falls to
            // the default and is drawn as a two-unit bar at the left edge.
            case TerminalCursorForm.Unterstrich:
                dc.DrawRectangle(pinsel, null, new Rect(0, hoehe - 2, breite, 2));
                break;
            default:
                dc.DrawRectangle(pinsel, null, new Rect(0, 0, 2, hoehe));
                break;
        }
    }

    // Eingabe --------------------------------------------------------
    private void InitialisiereEingabe()
    {
        // The control must be focusable to receive key and text events.
        Focusable = true;
        PointerPressed     += Gedrueckt;
        PointerMoved       += Bewegt;
        PointerReleased    += Losgelassen;
        PointerWheelChanged+= Rad;
        KeyDown            += Taste;
        TextInput          += Text;
        TextComposition    += Komposition;
    }

    private void Komposition(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true;
        // A finished composition is sent as typed text and the preedit cleared; an ongoing one
        // only updates the preedit, whose width the following arrange applies to the cursor.
        if (e.Art == KompositionsArt.Ende) { Vorlaeufig = ""; Sende(e.Text, true); }
        else Vorlaeufig = e.Text;
        InvalidateArrange();
    }

    /// <summary>Meldet die Stelle des Cursors dem Eingabedienst, nur wenn sie sich ändert.</summary>
    private void MeldeTexteingabe(Rect cursor, bool immer = false)
    {
        // Unfocused controls never report; an unchanged rectangle is reported again only when
        // forced, as on focus gain.
        if (!IsFocused || !immer && cursor == _gemeldetesCaret) return;
        var dienst = Eingabe.EingabeVerwaltung.Von(this);
        if (dienst == null) return;
        _gemeldetesCaret = cursor;
        dienst.MeldeTexteingabe(this, true, cursor, Eingabe.Tastaturart.Text, Eingabe.Eingabeaktion.Standard, true, false);
    }

    /// <summary>Gibt Text wie beim Einfügen an das Programm weiter.</summary>
    /// <remarks>
    /// <para>Das ist der Text, der zum Beispiel aus einer Datei oder von der Zwischenablage kommt, und der in
    /// das Programm eingegeben werden muss.</para>
    /// </remarks>
    /// <param name="text">Der Text, der eingegeben werden soll.</param>
    public void FuegeEin(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // An empty string sends nothing.
        if (text.Length == 0) return;
        // Die Zeilenwechsel bekommt das Programm als Rückführung.
        string uebergabe = text.Replace("\r\n", "\r").Replace('\n', '\r');
        // When the program enabled bracketed paste, the text is framed by start and end markers
        // and escape characters inside are removed, so the pasted text cannot carry a closing
        // marker of its own.
        if (_puffer.KlammerEinfuegen)
            uebergabe = "\x1b[200~" + uebergabe.Replace("\x1b", "") + "\x1b[201~";
        Sende(uebergabe, true);
    }

    private void FuegeAusAblageEin()
    {
        // A missing input manager, clipboard or text pastes nothing.
        var text = Eingabe.EingabeVerwaltung.Von(this)?.Zwischenablage?.LeseText();
        if (text != null) FuegeEin(text);
    }

    private void Sende(string folge, bool nachUnten = false)
    {
        if (folge.Length == 0) return;
        // Typed and pasted input scrolls a scrolled-back view to the bottom; mouse reports pass
        // false and leave the view alone.
        if (nachUnten && !_nachUnten) RueckblickVersatz = 0;
        Senden?.Invoke(folge);
    }

    private ((long Zeile, int Spalte) Zelle, int Bildzeile) ZelleBei(Point lage)
    {
        lock (_puffer.Sperre)
        {
            // Rows are clamped to the screen, so points above or below the control map to the
            // first or last row.
            int zeile = Math.Clamp((int)Math.Floor(lage.Y / ZellHoehe), 0, _puffer.Zeilen - 1);
            // The absolute line is the first shown line plus the row.
            long absolut = _puffer.Verworfen + _puffer.RueckblickAnzahl - Versatz() + zeile;
            var inhalt = Zeile(absolut);
            byte groesse = inhalt?.Groesse ?? 0;
            // Double-size lines have cells twice as wide. Example: x at 100 with 8-unit cells
            // gives column 12, or 6 on a double-width line.
            double breite = groesse is >= 1 and <= 3 ? 2 * ZellBreite : ZellBreite;
            int spalte = Math.Clamp((int)Math.Floor(lage.X / breite), 0, _puffer.Spalten - 1);
            return ((absolut, spalte), zeile);
        }
    }

    /// <summary>
    /// Holding Shift bypasses mouse reporting so the user can still select locally.
    /// </summary>
    private bool MausGemeldet(ModifierKeys mod)
        => _puffer.MausModus != TerminalMausModus.Aus && (mod & ModifierKeys.Shift) == 0;

    /// <summary>Baut die Folge einer Maustaste am Bildschirm <paramref name="spalte"/>, <paramref name="zeile"/>.</summary>
    public static string Mausfolge(int knopf, int spalte, int zeile, bool gedrueckt, ModifierKeys mod, bool bewegung, bool sgr)
    {
        // Modifier bits 4, 8 and 16 and the motion bit 32 are added to the button code.
        int code = knopf
              | ((mod & ModifierKeys.Shift) != 0 ? 4 : 0)
              | ((mod & ModifierKeys.Alt) != 0 ? 8 : 0)
              | ((mod & ModifierKeys.Control) != 0 ? 16 : 0)
              | (bewegung ? 32 : 0);
        // SGR encoding writes decimal one-based coordinates and marks press or release by its
        // final letter. Example: a left press with Ctrl at column 9, row 4 gives ESC [ < 16 ; 10 ;
        // 5 M.
        if (sgr)
            return $"\x1b[<{code};{spalte + 1};{zeile + 1}{(gedrueckt ? 'M' : 'm')}";
        // The legacy encoding has no release letter, so a release replaces the two low button bits
        // with 3.
        if (!gedrueckt) code = (code & ~3) | 3;
        var folge = new System.Text.StringBuilder("\x1b[M");
        // Each value is sent as one character offset by 32; coordinates are capped at 223 so the
        // character stays at most 255.
        folge.Append((char)(32 + code)).Append((char)(32 + Math.Min(spalte + 1, 223))).Append((char)(32 + Math.Min(zeile + 1, 223)));
        return folge.ToString();
    }

    private void MeldeMaus(int knopf, int bildzeile, int spalte, bool gedrueckt, ModifierKeys mod, bool bewegung)
    {
        // Rows are counted from the top of the live screen, so the scroll offset is subtracted and
        // rows in scrollback report row 0.
        int zeile = Math.Max(0, bildzeile - Versatz());
        // Das X10-Verfahren kennt keine Hilfstasten.
        if (_puffer.MausModus == TerminalMausModus.X10) mod = ModifierKeys.None;
        _letzteMeldung = (spalte, zeile);
        Sende(Mausfolge(knopf, spalte, zeile, gedrueckt, mod, bewegung, _puffer.MausSgr));
    }

    private void Gedrueckt(object sender, PointerEventArgs e)
    {
        // A click focuses the control first, so keys go to it afterwards.
        Focus();
        var (zelle, bildzeile) = ZelleBei(e.PositionIn(this));
        var tasten = e.GeaenderteTaste;
        var mod    = e.Modifikatoren;

        // When the program wants the mouse, the press is reported and the pointer captured, so the
        // release arrives even outside the control.
        if (MausGemeldet(mod))
        {
            int knopf = tasten switch
            {
                ZeigerTasten.Links  => 0,
                ZeigerTasten.Mitte  => 1,
                ZeigerTasten.Rechts => 2,
                _                   => -1
            };
            // Other buttons are ignored while reporting.
            if (knopf == -1) return;
            MeldeMaus(knopf, bildzeile, zelle.Spalte, true, mod, false);
            _mausKnopf = knopf;
            CapturePointer(e.ZeigerId);
            e.Handled = true;
            return;
        }

        if (tasten == ZeigerTasten.Rechts && (mod & ModifierKeys.Control) != 0) return;   // Anwendungsmenü

        if (tasten is ZeigerTasten.Rechts or ZeigerTasten.Mitte)
        {
            // Je nach Bedienung erweitert und kopiert die Taste die Auswahl oder fügt aus der Zwischenablage ein.
            bool weiteresTaste = tasten == ZeigerTasten.Rechts;
            // PuTTY style extends and copies an existing selection with the middle button and
            // xterm style with the right; modern style uses the right button to copy and clear a
            // selection, or to paste without one; every other combination pastes.
            if (Bedienung == TerminalBedienung.PuTTY && !weiteresTaste
                || Bedienung == TerminalBedienung.Xterm && weiteresTaste)
            {
                if (_hatAuswahl) { SetzeAuswahlEnde(zelle); Kopiere(); }
            }
            else if (Bedienung == TerminalBedienung.Modern && weiteresTaste)
            {
                if (_hatAuswahl) { Kopiere(); HebeAuswahlAuf(); }
                else FuegeAusAblageEin();
            }
            else FuegeAusAblageEin();
            e.Handled = true;
            return;
        }

        if (tasten != ZeigerTasten.Links) return;

        // Umschalt erweitert die vorhandene Auswahl.
        if ((mod & ModifierKeys.Shift) != 0 && _hatAuswahl)
        {
            SetzeAuswahlEnde(zelle);
        }
        else
        {
            // Klickzähler: gleiche Zelle kurz nacheinander.
            bool doppelt = e.Zeit - _letzterKlick < (long)Doppelklickzeit.TotalMilliseconds
                           && _letzteZelle == zelle;
            // The count cycles 1, 2, 3, 1. Example: three quick clicks on one cell start a
            // character selection, then select the word, then the line; a fourth starts over.
            _klicks = doppelt ? (_klicks % 3) + 1 : 1;
            _letzterKlick = e.Zeit;
            _letzteZelle  = zelle;
            var art = _klicks switch
            {
                2 => TerminalAuswahlArt.Wort,
                3 => TerminalAuswahlArt.Zeile,
                // Mit Alt wird ein Rechteck gewählt.
                _ => (mod & ModifierKeys.Alt) != 0 ? TerminalAuswahlArt.Rechteck : TerminalAuswahlArt.Zeichen
            };
            BeginneAuswahl(zelle, art);
        }
        // The pointer is captured so dragging outside the control keeps extending the selection.
        _waehlt = true;
        CapturePointer(e.ZeigerId);
        e.Handled = true;
    }

    private void Bewegt(object sender, PointerEventArgs e)
    {
        var lage = e.PositionIn(this);
        // Motion is reported in all-motion mode, or in drag mode while a reported button is held.
        if ((_puffer.MausModus == TerminalMausModus.Alle
            || (_puffer.MausModus == TerminalMausModus.Ziehen && _mausKnopf != KeinKnopf))
            && (MausGemeldet(e.Modifikatoren) || _mausKnopf != KeinKnopf))
        {
            if (!MausGemeldet(e.Modifikatoren) && _mausKnopf == KeinKnopf) return;
            var (zelle, bildzeile) = ZelleBei(lage);
            int zeile = Math.Max(0, bildzeile - Versatz());
            // Only cell changes are reported; button code 3 marks motion without a pressed button.
            if ((zelle.Spalte, zeile) != _letzteMeldung)
                MeldeMaus(_mausKnopf == KeinKnopf ? 3 : _mausKnopf, bildzeile, zelle.Spalte, true, e.Modifikatoren, true);
            return;
        }
        if (!_waehlt) return;
        // Dragging above the control scrolls back one line per move event, and below it forward
        // again while scrolled back.
        if (lage.Y < 0) RueckblickVersatz += 1;
        else if (lage.Y >= Bounds.Height && RueckblickVersatz > 0) RueckblickVersatz -= 1;
        SetzeAuswahlEnde(ZelleBei(lage).Zelle);
    }

    private void Losgelassen(object sender, PointerEventArgs e)
    {
        if (_mausKnopf != KeinKnopf)
        {
            // X10 mode reports presses only, so no release is sent.
            if (_puffer.MausModus != TerminalMausModus.X10)
            {
                var (zelle, bildzeile) = ZelleBei(e.PositionIn(this));
                MeldeMaus(_mausKnopf, bildzeile, zelle.Spalte, false, e.Modifikatoren, false);
            }
            _mausKnopf = KeinKnopf;
            ReleasePointerCapture(e.ZeigerId);
            e.Handled = true;
            return;
        }
        if (!_waehlt) return;
        _waehlt = false;
        ReleasePointerCapture(e.ZeigerId);
        // Except in modern style, releasing after a selection copies it at once.
        if (_hatAuswahl && Bedienung != TerminalBedienung.Modern) Kopiere();
        e.Handled = true;
    }

    private void Rad(object sender, PointerWheelEventArgs e)
    {
        // Wheel deltas are rounded to whole steps; a delta that rounds to zero does nothing and
        // stays unhandled.
        int schritt = (int)Math.Round(e.RadY);
        if (schritt == 0) return;
        e.Handled = true;
        // Reported steps use button codes 64 up and 65 down, at most 10 per event. Without
        // reporting or alternate scrolling, the view scrolls three lines per step, positive steps
        // backwards, and the setter clamps the result.
        if (MausGemeldet(e.Modifikatoren))
        {
            var (zelle, bildzeile) = ZelleBei(e.PositionIn(this));
            // Ein Schritt je Anschlag, gedeckelt, damit der Puffer mit voll aufgedrehtem Rad nicht vollläuft.
            for (int i = 0; i < Math.Min(Math.Abs(schritt), 10); i++)
                MeldeMaus(schritt > 0 ? 64 : 65, bildzeile, zelle.Spalte, true, e.Modifikatoren, false);
        }
        else if (_puffer.AlternativerBildschirm && _puffer.AlternativesRollen)
        {
            // Auf dem alternativen Bildschirm wird das Rad in Pfeiltasten übersetzt.
            string folge = _puffer.AnwendungsCursor
                ? (schritt > 0 ? "\x1bOA" : "\x1bOB")
                : (schritt > 0 ? "\x1b[A" : "\x1b[B");
            // Three arrow sequences per step, capped at 30, in the cursor key mode the program
            // selected.
            Sende(string.Concat(Enumerable.Repeat(folge, Math.Min(Math.Abs(schritt) * 3, 30))));
        }
        else RueckblickVersatz += schritt * 3;
    }

    private void Taste(object sender, KeyEventArgs e)
    {
        var mod = e.Modifikatoren;
        // True only for Ctrl alone, not combined with other modifiers.
        bool strg = mod == ModifierKeys.Control;

        bool modern = Bedienung == TerminalBedienung.Modern;
        // Copy shortcuts are Ctrl+Insert, Ctrl+Shift+C and, in modern style, Ctrl+C with a
        // selection; without one Ctrl+C reaches the program as its control character. Modern style
        // also clears the selection after copying.
        if (e.Key == Key.Insert && strg || mod == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.C
            || modern && strg && e.Key == Key.C && _hatAuswahl)
        { Kopiere(); if (modern) HebeAuswahlAuf(); e.Handled = true; return; }


        // Einfügen aus der Zwischenablage.
        if (e.Key == Key.Insert && mod == ModifierKeys.Shift
            || mod == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.V || modern && strg && e.Key == Key.V)
        { FuegeAusAblageEin(); e.Handled = true; return; }


        // Rollen im Rücklauf: auf der Zweitseite gibt es keinen.
        if (mod == ModifierKeys.Shift && e.Key is Key.PageUp or Key.PageDown)
        {
            // A page is one row less than the screen, at least one line, so one row stays visible
            // across pages.
            int seite = Math.Max(1, _puffer.Zeilen - 1);
            RueckblickVersatz += e.Key == Key.PageUp ? seite : -seite;
            e.Handled = true;
            return;
        }

        // Keys that produce a sequence are sent and clear the selection; others stay unhandled so
        // a text event can follow.
        if (SendeTaste(e))
        {
            HebeAuswahlAuf();
            e.Handled = true;
        }
    }

    private void Text(object sender, TextInputEventArgs e)
    {
        e.Handled = true;
        // Schon über die Taste mit Alt gesendet, oder ein Steuerzeichen: nicht weitergeben.
        bool alt = _altText && (e.Modifikatoren & ModifierKeys.Alt) != 0;
        // The flag suppresses only the single text event right after an Alt key that SendeTaste
        // already sent.
        _altText = false;
        // Control characters are skipped because the key handler produces those sequences.
        if (alt || System.Text.Rune.IsControl(e.Zeichen)) return;
        HebeAuswahlAuf();
        string text = e.Zeichen.ToString();

        // Alt without Ctrl prefixes ESC; with both held the text is sent as it is.
        Sende((e.Modifikatoren & ModifierKeys.Alt) != 0 && (e.Modifikatoren & ModifierKeys.Control) == 0 ? "\x1b" + text : text, true);
    }

    /// <summary>Ob die Rücktaste Strg+H statt DEL sendet.</summary>
    public bool RuecktasteAlsSteuerH { get; set; }

    /// <summary>Setzt Taste und Hilfstaste in die zu sendende Folge.</summary>
    public static string Tastenfolge(Key taste, ModifierKeys mod, bool anwendungsCursor = false,
        bool anwendungsZiffernblock = false, bool ruecktasteAlsSteuerH = false)
    {
        bool shift = (mod & ModifierKeys.Shift) != 0;
        bool alt   = (mod & ModifierKeys.Alt) != 0;
        bool strg  = (mod & ModifierKeys.Control) != 0;
        // Die Hilfstasten als Parameter der Folge; 1 heißt ohne.
        int steuer = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (strg ? 4 : 0);

        // Unmodified cursor keys follow the application cursor mode: ESC O A instead of ESC [ A
        // for Up.
        string Cursor(char i) => steuer <= 1
            ? (anwendungsCursor ? $"\x1bO{i}" : $"\x1b[{i}")
            : $"\x1b[1;{steuer}{i}";
        // Tilde keys carry the modifier as second parameter. Example: Ctrl+Delete gives ESC [ 3 ;
        // 5 ~.
        string Tilde(int t) => steuer <= 1 ? $"\x1b[{t}~" : $"\x1b[{t};{steuer}~";

        string praefix = alt ? "\x1b" : "";      // Alt stellt ein ESC voran

        switch (taste)
        {
            case Key.Up:        return Cursor('A');
            case Key.Down:      return Cursor('B');
            case Key.Right:     return Cursor('C');
            case Key.Left:      return Cursor('D');
            case Key.Home:      return Cursor('H');
            case Key.End:       return Cursor('F');
            case Key.Insert:    return Tilde(2);
            case Key.Delete:    return Tilde(3);
            case Key.PageUp:    return Tilde(5);
            case Key.PageDown:  return Tilde(6);
            case Key.F1: case Key.F2: case Key.F3: case Key.F4:
                // F1 bis F4 als SS3 P bis S.
                return steuer <= 1 ? $"\x1bO{(char)('P' + (taste - Key.F1))}" : $"\x1b[1;{steuer}{(char)('P' + (taste - Key.F1))}";
            case Key.F5: case Key.F6: case Key.F7: case Key.F8:
            case Key.F9: case Key.F10: case Key.F11: case Key.F12:
                // F5 to F12 use the numbers 15, 17 to 21, 23 and 24.
                return Tilde(taste == Key.F5 ? 15 : taste == Key.F6 ? 17 : taste == Key.F7 ? 18 : taste == Key.F8 ? 19 : taste == Key.F9 ? 20 : taste == Key.F10 ? 21 : taste == Key.F11 ? 23 : 24);
            case Key.NumPad0: case Key.NumPad1: case Key.NumPad2: case Key.NumPad3: case Key.NumPad4:
            case Key.NumPad5: case Key.NumPad6: case Key.NumPad7: case Key.NumPad8: case Key.NumPad9:
                // The application keypad applies only without modifiers; otherwise digits arrive
                // through text input. Example: NumPad5 gives ESC O u.
                if (anwendungsZiffernblock && steuer == 1)
                    return $"\x1bO{(char)('p' + (taste - Key.NumPad0))}";
                break;
            case Key.Multiply: case Key.Add: case Key.Separator: case Key.Subtract: case Key.Decimal: case Key.Divide:
                if (anwendungsZiffernblock && steuer == 1)
                {
                    char o = taste == Key.Multiply ? 'j' : taste == Key.Add ? 'k' : taste == Key.Separator ? 'l'
                           : taste == Key.Subtract ? 'm' : taste == Key.Decimal ? 'n' : 'o';
                    return $"\x1bO{o}";
                }
                break;
            case Key.Enter:     return praefix + "\r";
            // Ctrl+Tab sends nothing and Shift+Tab sends the back-tab sequence.
            case Key.Tab:       return strg ? "" : shift ? "\x1b[Z" : praefix + "\t";
            // The setting and Ctrl cancel each other: by default Backspace sends DEL and
            // Ctrl+Backspace 0x08, and RuecktasteAlsSteuerH swaps the two.
            case Key.Back:      return praefix + ((ruecktasteAlsSteuerH ^ strg) ? "\x08" : "\x7f");
            case Key.Escape:    return praefix + "\x1b";
            // Ctrl+Space sends NUL.
            case Key.Space when strg: return praefix + "\x0";
            default:
                break;
        }
        if (!strg) return "";    // Ohne Strg kommt gewöhnlicher Text über die Texteingabe.

        // Strg mit Buchstabe oder Satzzeichen ergibt ein Steuerzeichen.
        char? buchst = taste >= Key.A && taste <= Key.Z ? (char)(1 + (taste - Key.A))
                     : taste == Key.D2 ? '\0'
                     : taste == Key.OemOpenBrackets ? (char)27
                     : taste == Key.OemPipe || taste == Key.OemBackslash ? (char)28
                     : taste == Key.OemCloseBrackets ? (char)29
                     : taste == Key.D6 ? (char)30
                     : taste == Key.OemMinus || taste == Key.OemQuestion ? (char)31
                     : null;
        // Example: Ctrl+C gives 3 and Ctrl+[ gives ESC; with Alt an ESC precedes the control
        // character. Keys without a mapping send nothing.
        return buchst is char z ? praefix + z : "";
    }

    private bool SendeTaste(KeyEventArgs e)
    {
        // Cleared first; set below only when this key is sent as ESC plus a character.
        _altText = false;
        string folge = Tastenfolge(e.Key, e.Modifikatoren, _puffer.AnwendungsCursor,
            _puffer.AnwendungsZiffernblock, RuecktasteAlsSteuerH);
        // Alt or Alt+Shift with a letter, or Alt with a digit, becomes ESC and the character,
        // uppercase when Shift is held.
        if (folge.Length == 0 && (e.Modifikatoren == ModifierKeys.Alt
                                  || e.Modifikatoren == (ModifierKeys.Alt | ModifierKeys.Shift)))
        {
            // Alt mit Buchstabe oder Ziffer: ESC und das Zeichen.
            bool shift = (e.Modifikatoren & ModifierKeys.Shift) != 0;
            char? zeichen = e.Key switch
            {
                >= Key.A and <= Key.Z                                   => (char?)((shift ? 'A' : 'a') + (e.Key - Key.A)),
                >= Key.D0 and <= Key.D9 when !shift                     => (char?)('0' + (e.Key - Key.D0)),
                _                                                       => null
            };
            if (zeichen is char z)
            {
                folge = "\x1b" + z;
                // Marks the text event for this key to be dropped, since its character is already
                // sent.
                _altText = true;
            }
        }
        // No sequence returns false, leaving the key to text input.
        if (folge.Length == 0) return false;
        Sende(folge, true);
        return true;
    }

    // Schrift der Zellen ---------------------------------------------
    private (Color Vorne, Color Hinten) Grundfarben()
    {
        var schema = Farbschema;
        // Umgekehrt swaps only this default pair; explicit cell colours stay as they are.
        return Umgekehrt ? (schema.Hintergrund, schema.Vordergrund) : (schema.Vordergrund, schema.Hintergrund);
    }

    private void Metriken()
    {
        var bibliothek = TextElement.WirksameBibliothek(this);
        var familie = GetValue(TextElement.FontFamilyProperty);
        var gefunden = (Wellavik.UI.Text.Schrift)null;
        // Without a family set, the first name in the fixed-width list that the library finds at
        // weight 400, not italic, is used; otherwise the set family is resolved.
        if (string.IsNullOrEmpty(familie))
            foreach (var name in CodeEditor.Festbreitenschriften)
                if ((gefunden = bibliothek.Finde(name, 400, 5, false)) != null) break;
        var schrift = gefunden ?? TextElement.LoeseSchrift(this, familie, 400, FontStyle.Normal);
        double groesse = TextElement.WirksameGroesse(this);
        // Nothing is recomputed while face, library and size are unchanged, so calling this on
        // every measure and arrange costs little.
        if (schrift == null || (ReferenceEquals(schrift, _schrift) && ReferenceEquals(bibliothek, _bibliothek) && groesse == _groesse)) return;
        _schrift = schrift; _bibliothek = bibliothek; _groesse = groesse;
        // Bold italic falls back to the bold face, then the italic one, when the family lacks it.
        _fett = Gewichtschrift(700, false); _kursiv = Gewichtschrift(400, true);
        _fettKursiv = Gewichtschrift(700, true) ?? _fett ?? _kursiv;
        // Cached glyphs belong to the previous faces and are dropped.
        _glyphen.Clear();
        double faktor = groesse / _schrift.UnitsPerEm;
        // The cell width is the advance of M scaled from font units. Example: an advance of 1229
        // units at 2048 units per em and size 14 gives about 8.4; both measures are at least 1.
        ZellBreite  = Math.Max(1, _schrift.Vorschub(_schrift.GlyphFuer('M')) * faktor);
        // The height is rounded up to a whole unit; the baseline sits half the line gap plus the
        // ascent below the cell top.
        ZellHoehe   = Math.Max(1, Math.Ceiling(_schrift.ZeilenHoehe * groesse));
        _grundlinie = Math.Round((_schrift.LineGap / 2d + _schrift.Ascent) * groesse);
        // A new signature repaints every line with the new metrics.
        _signatur++;
    }

    /// <summary>Glyphe und Schrift eines Zeichens im passenden Schnitt, mit Ersatzschrift für fehlende Zeichen.</summary>
    /// <remarks>
    /// <para>Der Speicher der Glyphen wird geleert, wenn er 8192 Einträge erreicht.</para>
    /// </remarks>
    /// <param name="zeichen">Die Kodierung des Zeichens.</param>
    /// <param name="stil">Die Art wie die Zeichen geschrieben steht.</param>
    private (Schrift Schrift, int Glyphe) Glyphe(int zeichen, int stil)
    {
        // Cache hits skip face selection and the fallback lookup.
        if (_glyphen.TryGetValue((zeichen, stil), out var z)) return z;
        // Fett und kursiv aus den Schnitten derselben Familie; fehlt ein Schnitt, gilt die Grundschrift.
        var gewaehlt = stil switch
        {
            1 => FettAlsSchrift ? _fett : null,
            2 => _kursiv,
            3 => FettAlsSchrift ? _fettKursiv : _kursiv,
            _ => null
        };
        var grund = gewaehlt ?? _schrift;
        // Characters the face lacks are looked up through the library's fallback, unless no
        // library is set.
        var schrift = grund.KannZeichnen(zeichen) || _bibliothek == null ? grund : _bibliothek.FuerZeichen(zeichen, grund);
        // At the limit the whole cache is cleared instead of evicting single entries.
        if (_glyphen.Count >= MaxGlyphenspeicher) _glyphen.Clear();
        return _glyphen[(zeichen, stil)] = (schrift, schrift.GlyphFuer(zeichen));
    }

    /// <summary>Die Schrift zu dieser Schrift in einem anderen Gewicht oder in der schrägen Folge; nur echte Treffer.</summary>
    private Schrift Gewichtschrift(int gewicht, bool kursiv)
    {
        // Only a distinct face that really matches is accepted: a bold request must find weight
        // 600 or more and the italic flag must match; anything else returns null so callers fall
        // back.
        var s = _bibliothek.Finde(_schrift.Familie, gewicht, _schrift.Breite, kursiv);
        return s == null || ReferenceEquals(s, _schrift) || (gewicht >= 600 && s.Gewicht < 600) || s.Kursiv != kursiv ? null : s;
    }
}

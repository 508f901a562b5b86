using System.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Stand eines Terminals: Bildschirm, Rückblick, Cursor und Schreibcursor.
/// Threadsicher; über <see cref="Geaendert"/> meldet er, wann neu gemalt werden
/// muss.
/// </summary>
public sealed class TerminalPuffer
{
    public const int MaxSpalten = 2000;
    public const int MaxZeilen = 1000;

    /// <summary>Obergrenze des Rückblicks, damit er nicht ohne Maß wächst.</summary>
    public const int MaxRueckblickGrenze = 1_000_000;

    private readonly List<TerminalZeile> _rueckblick = [];
    /// <summary>Erste noch gültige Zeile; der Rest ist gekürzt.</summary>
    private int _rueckblickAnfang;
    private TerminalZeile[] _haupt;
    private TerminalZeile[] _alternativ;
    private TerminalZeile[] _aktiv;
    private int _maxRueckblick;

    private bool _umbruchFaellig;
    private int _tiefe;
    private bool _offen;

    /// <summary>
    /// Hält die Sperre, solange geschrieben wird, gibt sie beim Freigeben zurück
    /// und meldet die Änderung danach.
    /// </summary>
    public readonly struct Aenderung : IDisposable
    {
        private readonly TerminalPuffer? _puffer;

        internal Aenderung(TerminalPuffer puffer)
        {
            _puffer = puffer;
            puffer.Beginne();
        }

        public void Dispose() => _puffer?.Ende();
    }

    private TerminalCursorForm _cursorForm;
    /// <summary>
    /// Dieselbe Sperre, über die der Puffer ohnehin atomar ist. Anders als ein
    /// privates <c>lock(this)</c> ist sie geteilt: eine darüberliegende Schicht
    /// (die Anzeigesperre des Fensters) nimmt sie vor ihrer eigenen, und der
    /// Consolenthread mit seinem <see cref="Aendern"/> nimmt sie nahtlos dazu,
    /// weil er als derselbe Thread nie blockiert. Ändert die Ansicht dagegen
    /// nebenher den Cursor, entsteht die umgekehrte Reihenfolge und damit eine
    /// Verklemmung.
    /// </summary>
    public object Sperre { get; } = new();
    private bool _cursorSichtbar = true;
    private bool _cursorBlinkt = true;

    public TerminalPuffer(int spalten = 80, int zeilen = 24, int maxRueckblick = 10_000)
    {
        Spalten = Math.Clamp(spalten, 1, MaxSpalten);
        Zeilen = Math.Clamp(zeilen, 1, MaxZeilen);
        _maxRueckblick = Math.Clamp(maxRueckblick, 0, MaxRueckblickGrenze);
        _haupt = NeueZeilen(Zeilen);
        _alternativ = NeueZeilen(Zeilen);
        _aktiv = _haupt;
        Unten = Zeilen - 1;
    }

    /// <summary>
    /// Meldet jede veröffentlichte Änderung. Wird aus dem Consolenthread
    /// aufgerufen; Empfänger stoßen dort nur einen Malanstoß an und zeichnen
    /// nicht selbst.
    /// </summary>
    public event Action? Geaendert;

    public int Spalten { get; private set; }
    public int Zeilen { get; private set; }

    public int MaxRueckblick
    {
        get => _maxRueckblick;
        set
        {
            using var _ = Aendern();
            _maxRueckblick = Math.Clamp(value, 0, MaxRueckblickGrenze);
            Kuerze();
        }
    }

    /// <summary>Anzahl der gehaltenen Rückblickzeilen.</summary>
    public int RueckblickAnzahl => _rueckblick.Count - _rueckblickAnfang;

    /// <summary>Anzahl aller gehaltenen Zeilen, Rückblick und Bildschirm zusammen.</summary>
    public int GesamtZeilen => RueckblickAnzahl + Zeilen;

    /// <summary>Wie viele Rückblickzeilen bereits gekürzt wurden.</summary>
    public long Verworfen { get; private set; }

    public bool AlternativerBildschirm => _aktiv == _alternativ;

    public int CursorX { get; private set; }
    public int CursorY { get; private set; }
    public bool CursorSichtbar
    {
        get => _cursorSichtbar;
        set => Setze(ref _cursorSichtbar, value);
    }

    public TerminalCursorForm CursorForm
    {
        get => _cursorForm;
        set => Setze(ref _cursorForm, value);
    }

    public bool CursorBlinkt
    {
        get => _cursorBlinkt;
        set => Setze(ref _cursorBlinkt, value);
    }

    /// <summary>Oberste Zeile des Bereichs, in dem gerollt wird.</summary>
    public int Oben { get; private set; }

    /// <summary>Unterste Zeile des Bereichs, in dem gerollt wird.</summary>
    public int Unten { get; private set; }
    public bool MehrdeutigBreit { get; set; }

    // ------------------------------------------------------------------
    // Schreibcursor
    // ------------------------------------------------------------------

    public TerminalMerkmal Merkmale { get; set; }
    public TerminalFarbe Vordergrund { get; set; }
    public TerminalFarbe Hintergrund { get; set; }
    public int Verweis { get; set; }

    // ------------------------------------------------------------------
    // Modi
    // ------------------------------------------------------------------

    public TerminalMausModus MausModus { get; set; }
    public bool MausSgr { get; set; }
    public bool AnwendungsCursor { get; set; }
    public bool AnwendungsZiffernblock { get; set; }
    public bool KlammerEinfuegen { get; set; }
    public bool FokusMelden { get; set; }
    /// <summary>
    /// Ob ein neues Zeichen am rechten Rand umbricht. Ausgeschaltet (DECAWM)
    /// bleibt der Cursor in der eigenen Zeile und überschreibt ihr Ende statt
    /// nach unten zu laufen.
    /// </summary>
    public bool Umbruch { get; set; } = true;

    public bool AlternativesRollen { get; set; } = true;

    /// <summary>Zähler, der mit jeder Änderung wächst.</summary>
    public long Stand { get; private set; }

    /// <summary>Eine Zeile des aktiven Bildschirms; der Index wird begrenzt.</summary>
    public TerminalZeile Bildschirmzeile(int y) => _aktiv[Math.Clamp(y, 0, Zeilen - 1)];

    public TerminalZeile Rueckblickzeile(int index)
    {
        if ((uint)index >= (uint)RueckblickAnzahl)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        return _rueckblick[_rueckblickAnfang + index];
    }

    /// <summary>Eine Zeile über Rückblick und Bildschirm hinweg gezählt.</summary>
    public TerminalZeile ZeileGesamt(int index) =>
        index >= RueckblickAnzahl ? Bildschirmzeile(index - RueckblickAnzahl) : Rueckblickzeile(index);

    public Aenderung Aendern() => new(this);

    /// <summary>Nimmt die Sperre; geschachtelte Aufrufe zählen die Tiefe mit.</summary>
    private void Beginne()
    {
        Monitor.Enter(Sperre);
        _tiefe++;
    }

    private void Ende()
    {
        _tiefe--;
        var melden = _tiefe == 0 && _offen;
        if (melden)
        {
            _offen = false;
        }
        Monitor.Exit(Sperre);
        if (melden)
        {
            Geaendert?.Invoke();
        }
    }

    /// <summary>
    /// Meldet eine Änderung, die der Aufrufer auf einer von diesem Objekt bereits
    /// gehaltenen Zeile vornimmt (<see cref="Bildschirmzeile"/> und <see cref="Rueckblickzeile"/>
    /// geben die lebenden Zeilen her). Solche Zeilen gehören gesperrt zum Verbund,
    /// und Wahlkopie wie Malen greifen über <see cref="Aendern"/> auf ihn zu.
    /// Ein Fehler wäre, die Sperre nach der Änderung zu nehmen: eine Bedienung
    /// dazwischen hielte den Zuwachs auf einer veröffentlichten Zeile fest, und
    /// eine Markierung darüber griffe mitten im Satz zu.
    /// </summary>
    public void Markiere(TerminalZeile zeile)
    {
        ArgumentNullException.ThrowIfNull(zeile);
        using (Aendern())
        {
            zeile.Stand = ++Stand;
            _offen = true;
        }
    }

    private void Neu(TerminalZeile zeile)
    {
        zeile.Stand = ++Stand;
        _offen = true;
    }

    /// <summary>Setzt eine Einstellung unter der Sperre, meldet die Änderung aber nur bei einer.</summary>
    private void Setze<T>(ref T feld, T wert)
    {
        using var _ = Aendern();
        if (EqualityComparer<T>.Default.Equals(feld, wert))
        {
            return;
        }
        feld = wert;
        Stand++;
        _offen = true;
    }

    private TerminalZeile[] NeueZeilen(int anzahl)
    {
        var zeilen = new TerminalZeile[anzahl];
        for (var i = 0; i < anzahl; i++)
        {
            zeilen[i] = LeereZeile();
        }
        return zeilen;
    }

    /// <summary>
    /// Leert eine Zeile mit dem Hintergrund des Schreibcursors, wie das Löschen es tut.
    /// </summary>
    private TerminalZeile LeereZeile()
    {
        var zeile = new TerminalZeile(Spalten);
        if (!Hintergrund.IstVorgabe)
        {
            zeile.Loesche(0, Spalten, Hintergrund, false);
        }
        Neu(zeile);
        return zeile;
    }

    // ------------------------------------------------------------------
    // Cursor
    // ------------------------------------------------------------------

    public void SetzeCursor(int x, int y)
    {
        using var _ = Aendern();
        CursorX = Math.Clamp(x, 0, Spalten - 1);
        CursorY = Math.Clamp(y, 0, Zeilen - 1);
        _umbruchFaellig = false;
        Stand++;
        _offen = true;
    }

    /// <summary>Setzt den Rollbereich. Auf einen gültigen Bereich, sonst auf den ganzen Schirm.</summary>
    public void SetzeRollbereich(int oben, int unten)
    {
        using var _ = Aendern();
        if (oben < 0 || unten >= Zeilen || oben >= unten)
        {
            unten = Zeilen - 1;
            oben = 0;
        }
        Oben = oben;
        Unten = unten;
        SetzeCursor(0, 0);
    }

    // ------------------------------------------------------------------
    // Schreiben
    // ------------------------------------------------------------------

    public void Schreibe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var _ = Aendern();
        foreach (var zeichen in text.EnumerateRunes())
        {
            switch (zeichen.Value)
            {
                case '\r':
                    Wagenruecklauf();
                    break;
                case '\n':
                    Wagenruecklauf();
                    Zeilenvorschub();
                    break;
                case '\t':
                    Tabulator();
                    break;
                case '\b':
                    Rueckschritt();
                    break;
                default:
                    SchreibeZeichen(zeichen.Value);
                    break;
            }
        }
    }

    public void SchreibeZeichen(int zeichen)
    {
        using var _ = Aendern();
        var breite = Terminalbreite.Von(zeichen, MehrdeutigBreit);
        if (breite == 0)
        {
            if (zeichen >= ' ' && Rune.IsValid(zeichen))
            {
                Kombiniere(zeichen);
            }
            return;
        }
        var zeile = _aktiv[CursorY];

        // Breites Zeichen, das am rechten Rand nicht mehr passt, beginnt in der
        // nächsten Zeile, statt eine zu brechen. Bei abgeschaltetem Umbruch bleibt
        // es am Rand.
        if (_umbruchFaellig || (breite == 2 && CursorX == Spalten - 1 && Spalten > 1))
        {
            if (Umbruch)
            {
                zeile.Umgebrochen = true;
                Neu(zeile);
                CursorX = 0;
                Zeilenvorschub();
                zeile = _aktiv[CursorY];
            }
            else if (breite == 2)
            {
                CursorX = Math.Max(0, Spalten - 2);
            }
        }
        _umbruchFaellig = false;
        if (breite == 2 && Spalten < 2)
        {
            breite = 1;
        }

        // Wird eine Hälfte eines breiten Zeichens überschrieben, wird die andere
        // Hälfte geleert.
            var x = CursorX;
            if (zeile.Zellen[x].IstFortsetzung && x > 0)
            {
                zeile.Zellen[x - 1] = TerminalZelle.Leer(zeile.Zellen[x - 1].Hintergrund);
            }
            var ende = x + breite;
            if (ende < Spalten && zeile.Zellen[ende].IstFortsetzung)
            {
                zeile.Zellen[ende] = TerminalZelle.Leer(zeile.Zellen[ende].Hintergrund);
            }
            zeile.Zellen[x] = new TerminalZelle(zeichen, Merkmale, Vordergrund, Hintergrund, Verweis);
        // Kombinierzeichen des überschriebenen Zeichens fallen mit ihm weg.
        zeile.Kombiniert?.Remove(x);
        if (breite == 2)
        {
            zeile.Zellen[x + 1] = new TerminalZelle(-1, Merkmale, Vordergrund, Hintergrund, Verweis);
            zeile.Kombiniert?.Remove(x + 1);
        }
        Neu(zeile);

        var naechste = x + breite;
        if (naechste >= Spalten)
        {
            CursorX = Spalten - 1;
            _umbruchFaellig = true;
        }
        else
        {
            CursorX = naechste;
        }
    }

    /// <summary>
    /// Legt ein Kombinierzeichen auf das zuletzt geschriebene Zeichen. Die
    /// Terminalzelle birgt nur ein Zeichen, darum werden Kombinierzeichen je Stelle
    /// getrennt gehalten und zusammen gemalt.
    /// </summary>
    private void Kombiniere(int zeichen)
    {
        var zeile = _aktiv[CursorY];
        var index = _umbruchFaellig ? CursorX : CursorX - 1;
        if (index >= 0 && zeile.Zellen[index].IstFortsetzung)
        {
            index--;
        }
        if (index < 0 || zeile.Zellen[index].Zeichen == 0)
        {
            return;
        }

        zeile.Kombiniert ??= [];
        var vorbelegt = zeile.Kombiniert.GetValueOrDefault(index, "");
        if (vorbelegt.Length < 32)
        {
            zeile.Kombiniert[index] = vorbelegt + char.ConvertFromUtf32(zeichen);
        }
        Neu(zeile);
    }

    public void Zeilenvorschub()
    {
        using var _ = Aendern();
        _umbruchFaellig = false;
        if (CursorY == Unten)
        {
            RolleHoch();
        }
        else if (CursorY < Zeilen - 1)
        {
            CursorY++;
        }
        Stand++;
        _offen = true;
    }

    public void ZeileHoch()
    {
        using var _ = Aendern();
        _umbruchFaellig = false;
        if (CursorY == Oben)
        {
            RolleRunter();
        }
        else if (CursorY > 0)
        {
            CursorY--;
        }
        Stand++;
        _offen = true;
    }

    public void Wagenruecklauf() => SetzeCursor(0, CursorY);

    public void Rueckschritt() => SetzeCursor(CursorX - 1, CursorY);

    public void Tabulator() => SetzeCursor((CursorX / 8 + 1) * 8, CursorY);

    // ------------------------------------------------------------------
    // Rollen und Einfügen
    // ------------------------------------------------------------------

    /// <summary>Rollt den Rollbereich um eine Zeile nach oben; die unterste wird leer.</summary>
    public void RolleHoch(int anzahl = 1)
    {
        using var _ = Aendern();
        anzahl = Math.Clamp(anzahl, 0, Unten - Oben + 1);
        for (var i = 0; i < anzahl; i++)
        {
            var verschwindet = _aktiv[Oben];
            if (Oben == 0 && !AlternativerBildschirm)
            {
                InRueckblick(verschwindet);
            }
            Array.Copy(_aktiv, Oben + 1, _aktiv, Oben, Unten - Oben);
            _aktiv[Unten] = LeereZeile();
        }
        if (anzahl > 0)
        {
            Stand++;
            _offen = true;
        }
    }

    /// <summary>Rollt den Rollbereich um eine Zeile nach unten; die oberste wird leer.</summary>
    public void RolleRunter(int anzahl = 1)
    {
        using var _ = Aendern();
        anzahl = Math.Clamp(anzahl, 0, Unten - Oben + 1);
        for (var i = 0; i < anzahl; i++)
        {
            Array.Copy(_aktiv, Oben, _aktiv, Oben + 1, Unten - Oben);
            _aktiv[Oben] = LeereZeile();
        }
        if (anzahl > 0)
        {
            Stand++;
            _offen = true;
        }
    }

    /// <summary>Fügt Leerzeilen ab der Cursorzeile ein; was unten hinausläuft, fällt weg.</summary>
    public void FuegeZeilenEin(int anzahl = 1)
    {
        using var _ = Aendern();
        if (CursorY < Oben || CursorY > Unten)
        {
            return;
        }
        var alt = Oben;
        Oben = CursorY;
        RolleRunter(anzahl);
        Oben = alt;
        Wagenruecklauf();
    }

    /// <summary>Löscht Zeilen ab der Cursorzeile; von unten wachsen Leerzeilen nach.</summary>
    public void LoescheZeilen(int anzahl = 1)
    {
        using var _ = Aendern();
        if (CursorY < Oben || CursorY > Unten)
        {
            return;
        }
        anzahl = Math.Clamp(anzahl, 0, Unten - CursorY + 1);
        for (var i = 0; i < anzahl; i++)
        {
            Array.Copy(_aktiv, CursorY + 1, _aktiv, CursorY, Unten - CursorY);
            _aktiv[Unten] = LeereZeile();
        }
        Wagenruecklauf();
    }

    /// <summary>Fügt Zellen an den Cursor ein. Die an der Zeilenkante fallen weg.</summary>
    public void FuegeZellenEin(int anzahl = 1) => Verschiebe(Math.Clamp(anzahl, 0, Spalten - CursorX));

    /// <summary>Löscht Zellen am Cursor. Die Zeile rückt zusammen, hinten auf.</summary>
    public void LoescheZellen(int anzahl = 1) => Verschiebe(-Math.Clamp(anzahl, 0, Spalten - CursorX));

    private void Verschiebe(int um)
    {
        using var _ = Aendern();
        _umbruchFaellig = false;
        if (um == 0)
        {
            return;
        }
        var zeile = _aktiv[CursorY];
        var zellen = zeile.Zellen;
        var x = CursorX;
        var rest = Spalten - x - Math.Abs(um);
        if (um > 0)
        {
            Array.Copy(zellen, x, zellen, x + um, rest);
        }
        else
        {
            Array.Copy(zellen, x - um, zellen, x, rest);
        }
        var von = um > 0 ? x : Spalten + um;
        var bis = um > 0 ? x + um : Spalten;
        for (var i = von; i < bis; i++)
        {
            zellen[i] = TerminalZelle.Leer(Hintergrund);
        }

        // Breite Zeichen, deren Hälften das Verschieben getrennt hat, werden geleert,
        // ebenso ein breites Zeichen, das am rechten Rand abgeschnitten wurde.
        if (zellen[x].IstFortsetzung)
        {
            zellen[x] = TerminalZelle.Leer(Hintergrund);
        }
        if (x > 0 && zellen[x - 1].Zeichen != 0 && Terminalbreite.Von(zellen[x - 1].Zeichen, MehrdeutigBreit) == 2 && !zellen[x].IstFortsetzung)
        {
            zellen[x - 1] = TerminalZelle.Leer(zellen[x - 1].Hintergrund);
        }
        if (Spalten > 0 && zellen[Spalten - 1].Zeichen > 0 && Terminalbreite.Von(zellen[Spalten - 1].Zeichen, MehrdeutigBreit) == 2)
        {
            zellen[Spalten - 1] = TerminalZelle.Leer(zellen[Spalten - 1].Hintergrund);
        }

        // Kombinierzeichen wandern mit ihrem Zeichen mit; die am Rand verlassen die
        // Zeile. Ohne ihre Neuordnung hingen sie an ihren alten Stellen und bewegten
        // sich nicht mit dem Rest.
        var kombiniert = zeile.Kombiniert;
        if (kombiniert is { Count: > 0 })
        {
            var neu = new Dictionary<int, string>();
            foreach (var (stelle, zeichen) in kombiniert)
            {
                var nach = stelle < x ? stelle : stelle + um;
                // Gelöschte Zellen nehmen ihre Kombinierzeichen mit.
                if (stelle >= x && um < 0 && stelle < x - um)
                {
                    continue;
                }
                if ((uint)nach < (uint)Spalten && zellen[nach].Zeichen > 0)
                {
                    neu[nach] = zeichen;
                }
            }
            zeile.Kombiniert = neu.Count > 0 ? neu : null;
        }

        Neu(zeile);
    }

    /// <summary>Löscht in einer Zeile die Zellen von bis, auf Wunsch ohne geschützte Zellen.</summary>
    public void LoescheInZeile(int y, int von = 0, int bis = int.MaxValue, bool geschuetzteBehalten = false)
    {
        using var _ = Aendern();
        if ((uint)y >= (uint)Zeilen)
        {
            return;
        }
        var zeile = _aktiv[y];
        zeile.Loesche(von, bis, Hintergrund, geschuetzteBehalten);

        // Bis ans Ende gelöscht, wächst hier nichts mehr nach: was dort stand, war
        // eine umbrochene Zeile ohne Fortsetzung. Ein Programm löscht am Ende einer
        // Eingabezeile mit dieser Sequenz; blieb der Umbruch stehen, klebte sie beim
        // Malen an die folgende Zeile und bei der Wahlkopie ohne Umbruch an die vorige.
        if (bis >= Spalten)
        {
            zeile.Umgebrochen = false;
        }
        Neu(zeile);
    }

    /// <summary>Löscht den Zeilenbereich ganz; geschützte Zellen bleiben auf Wunsch.</summary>
    public void LoescheZeilenBereich(int von = 0, int bis = int.MaxValue, bool geschuetzteBehalten = false)
    {
        using var _ = Aendern();
        von = Math.Clamp(von, 0, Zeilen);
        bis = Math.Clamp(bis, von, Zeilen);
        for (var y = von; y < bis; y++)
        {
            LoescheInZeile(y, 0, Spalten, geschuetzteBehalten);
        }
    }

    public void LoescheRueckblick()
    {
        using var _ = Aendern();
        Verworfen += RueckblickAnzahl;
        _rueckblick.Clear();
        _rueckblickAnfang = 0;
        Stand++;
        _offen = true;
    }

    // ------------------------------------------------------------------
    // Bildschirme
    // ------------------------------------------------------------------

    /// <summary>
    /// Wechselt auf den alternativen Bildschirm oder zurück.
    /// </summary>
    public void WechsleBildschirm(bool alternativ, bool loeschen = true)
    {
        using var _ = Aendern();
        if (alternativ == AlternativerBildschirm)
        {
            return;
        }
        if (alternativ && loeschen)
        {
            for (var y = 0; y < Zeilen; y++)
            {
                _alternativ[y] = LeereZeile();
            }
        }
        _aktiv = alternativ ? _alternativ : _haupt;
        foreach (var zeile in _aktiv)
        {
            Neu(zeile);
        }
    }

    // ------------------------------------------------------------------
    // Größe
    // ------------------------------------------------------------------

    /// <summary>Verändert die Größe; der Inhalt bleibt, so gut es geht.</summary>
    public void SetzeGroesse(int spalten, int zeilen)
    {
        spalten = Math.Clamp(spalten, 1, MaxSpalten);
        zeilen = Math.Clamp(zeilen, 1, MaxZeilen);
        using var _ = Aendern();
        if (spalten == Spalten && zeilen == Zeilen)
        {
            return;
        }

        foreach (var zeile in _haupt.Concat(_alternativ))
        {
            zeile.SetzeBreite(spalten);
        }
        Spalten = spalten;

        var aktiv = AlternativerBildschirm;

        // Wird der Schirm niedriger, wandern die Zeilen über dem Cursor in den
        // Rückblick; wird er höher, kommen Rückblickzeilen wieder ins Bild. Der
        // alternative Schirm kennt keinen Rückblick.
        var frischOben = aktiv ? 0 : Math.Max(0, CursorY - (zeilen - 1));
        var rueckOben = aktiv ? 0 : Math.Min(RueckblickAnzahl, Math.Max(0, zeilen - Zeilen));

        var neuHaupt = new TerminalZeile[zeilen];
        var neuAlternativ = new TerminalZeile[zeilen];
        for (var y = 0; y < frischOben; y++)
        {
            InRueckblick(_haupt[y]);
        }
        for (var y = 0; y < zeilen; y++)
        {
            var altY = y - rueckOben + frischOben;
            if (y < rueckOben)
            {
                neuHaupt[y] = _rueckblick[_rueckblick.Count - rueckOben + y];
                neuHaupt[y].SetzeBreite(spalten);
            }
            else
            {
                neuHaupt[y] = altY < Zeilen ? _haupt[altY] : LeereZeile();
            }
            neuAlternativ[y] = y < Zeilen ? _alternativ[y] : LeereZeile();
        }
        if (rueckOben > 0)
        {
            _rueckblick.RemoveRange(_rueckblick.Count - rueckOben, rueckOben);
        }
        _haupt = neuHaupt;
        _alternativ = neuAlternativ;
        _aktiv = aktiv ? _alternativ : _haupt;

        CursorY = Math.Clamp(CursorY - frischOben + rueckOben, 0, zeilen - 1);
        CursorX = Math.Clamp(CursorX, 0, spalten - 1);
        _umbruchFaellig = false;
        Zeilen = zeilen;
        Oben = 0;
        Unten = zeilen - 1;

        foreach (var zeile in _haupt.Concat(_alternativ))
        {
            Neu(zeile);
        }
    }

    // ------------------------------------------------------------------
    // Rückblick
    // ------------------------------------------------------------------

    private void InRueckblick(TerminalZeile zeile)
    {
        _rueckblick.Add(zeile);
        Kuerze();
    }

    /// <summary>Kürzt den Rückblick auf sein Maß und räumt gekürzte Zeilen gesammelt ab.</summary>
    private void Kuerze()
    {
        var zuviel = RueckblickAnzahl - _maxRueckblick;
        if (zuviel <= 0)
        {
            return;
        }
        _rueckblickAnfang += zuviel;
        Verworfen += zuviel;
        Stand++;
        _offen = true;

        // Erst eine gute Halbe gekürzt, sonst liefe der Auszug bei jeder neuen
        // Zeile einzeln hinaus und fiele bei großem Rückblick ins Gewicht.
        if (_rueckblickAnfang > 4096 && _rueckblickAnfang > _rueckblick.Count / 2)
        {
            _rueckblick.RemoveRange(0, _rueckblickAnfang);
            _rueckblickAnfang = 0;
        }
    }
    /// <summary>Der Bildschirm als Text, ohne Rückblick und ohne Stil.</summary>
    public string BildschirmText()
    {
        // Unter der Sperre gelesen, damit kein halb geschriebener Stand erscheint.
        using var _ = Aendern();
        return string.Join('\n', _aktiv.Select(z => z.Text(0, int.MaxValue, true)));
    }
}

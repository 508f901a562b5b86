using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Eine Zeile des virtualisierenden Panels. Die Zeile bekommt ihren Index und ihren
/// Datensatz und gibt sie ab, sobald sie nicht mehr gezeigt wird (<see cref="Parke"/>): dann
/// ist sie frei und wird für die nächste sichtbare Zeile wiederverwendet.
/// </summary>
public abstract class VirtuelleZeile<T> : FrameworkElement
{
    /// <summary>
    /// Der Zustand des Datensatzes. Die Zeile soll ihn wiedergeben, damit das Nachholen und
    /// das endgültige Ergebnis auch in einer wiederverwendeten Zeile zu sehen sind.
    /// </summary>
    public ZeilenZustand Zustand { get; private set; }

    /// <summary>
    /// Der Datensatz der gezeigten Zeile. Nur wenn <see cref="Zustand"/>
    /// <see cref="ZeilenZustand.Bereit"/> ist, ist er gültig.
    /// </summary>
    public T? Wert { get; private set; }

    /// <summary>
    /// Der Index der Zeile in der Datenquelle oder -1, solange die Zeile frei ist.
    /// </summary>
    public int Index { get; private set; } = -1;

    /// <summary>
    /// Equality uses the default comparer. A value type without value equality, or a new instance
    /// of a reference type, still counts as changed and is repainted.
    /// </summary>
    internal void Zeige(int index, ZeilenZustand zustand, T? wert)
    {
        // Eine unveränderte Zeile wird nicht neu gemalt.
        if (index == Index && zustand == Zustand && EqualityComparer<T?>.Default.Equals(wert, Wert)) return;
        (Index, Zustand, Wert) = (index, zustand, wert);
        Geaendert();
    }

    /// <summary>
    /// The row is reset before Geparkt runs, so an override already sees Index -1. An exception is
    /// swallowed only if Anwendung.Melde returns true; otherwise it reaches the caller.
    /// </summary>
    internal void Parke()
    {
        (Index, Zustand, Wert) = (-1, ZeilenZustand.Fehlt, default);

        // Wer nur in die Oberfläche malt, braucht Geparkt() nicht zu überschreiben.
        try { Geparkt(); }
        catch (Exception e) when (Anwendung.Melde(e)) { }
    }

    /// <summary>
    /// Wird aufgerufen, wenn die Zeile frei geworden ist und für eine andere Zeile
    /// wiederverwendet wird. Eine Zeile, die diesen Hinweis nicht braucht,
    /// überschreibt ihn nicht.
    /// </summary>
    protected virtual void Geparkt() { }

    /// <summary>
    /// Wird aufgerufen, wenn <see cref="Zustand"/> oder <see cref="Wert"/> neu gesetzt wurden.
    /// Der Standard malt die Zeile neu; eine Zeile, die ihren Inhalt auf
    /// eigenen Elementen hält, überschreibt ihn.
    /// </summary>
    protected virtual void Geaendert() => InvalidateVisual();
}

/// <summary>
/// Zeigt nur die sichtbaren Zeilen einer großen Liste. Frei gewordene Zeilen werden
/// geparkt und für neu sichtbare Zeilen wiederverwendet; um die sichtbaren Zeilen herum
/// werden die Daten seitenweise angefordert.
/// </summary>
/// <remarks>
/// <para>
/// Das Panel ist ein <see cref="IScrollInhalt"/>: der <see cref="ScrollViewer"/> fragt
/// es nach der Ausdehnung und der Position. Die Zeilenhöhe steht fest; die erste gezeigte
/// Zeile rechnet das Panel aus der Position.
/// </para>
/// <para>
/// Mit <see cref="ZeilenhoeheGeschaetzt"/> ist die Zeilenhöhe nur eine Schätzung: das Panel
/// misst die gezeigten Zeilen und korrigiert die Ausdehnung, sobald die letzte Zeile
/// gemessen wurde. Am Ende der Liste wird dann vom Ende her gestapelt.
/// </para>
/// </remarks>
public sealed class VirtualizingStackPanel<T> : FrameworkElement, IScrollInhalt
{
    /// <summary>
    /// Die höchste Zahl von Zeilen, die ein Lauf von <see cref="MeasureOverride"/> stapelt.
    /// </summary>
    public const int MaxSichtbareZeilen = 1000;

    private readonly Seitenspeicher<T> _speicher;
    private readonly Func<VirtuelleZeile<T>> _fabrik;
    /// <summary>
    /// A stack, so the most recently parked row is reused first.
    /// </summary>
    private readonly Stack<VirtuelleZeile<T>> _frei = new();

    /// <summary>
    /// Die gezeigten Zeilen von oben nach unten.
    /// </summary>
    private List<VirtuelleZeile<T>> _aktiv = [];

    /// <summary>Die Zeilen des laufenden Stapelns; danach wird die Liste mit <see cref="_aktiv"/> getauscht.</summary>
    private List<VirtuelleZeile<T>> _neu = [];

    /// <summary>
    /// _viewport is set only in MeasureOverride. The Offset setter clamps against the viewport of
    /// the last pass.
    /// </summary>
    private double _offset, _viewport;

    private double _zeilenhoehe = 20;

    // Die Korrektur der Ausdehnung gilt nur für die Anzahl und Zeilenhöhe, bei der sie gemessen wurde.
    private double _erste;
    /// <summary>
    /// This is the largest measured bottom of the last row in content coordinates. It only grows
    /// while the count and row height stay the same.
    /// </summary>
    private double _extentKorr;
    /// <summary>
    /// Starting at -1 makes the first pass always reset the correction.
    /// </summary>
    private int _korrAnzahl = -1;
    private double _korrHoehe;
    private bool _geschaetzt;

    private int _puffer = 20;

    /// <summary>
    /// Die Fabrik liefert eine leere Zeile; das Panel fügt sie als Kind hinzu und misst und
    /// ordnet sie danach.
    /// </summary>
    public VirtualizingStackPanel(IVirtualDataSource<T> quelle, Func<VirtuelleZeile<T>> fabrik, int seitenGroesse = 100, int maxSeiten = 64)
    {
        ArgumentNullException.ThrowIfNull(fabrik);
        _speicher = new Seitenspeicher<T>(quelle, seitenGroesse, maxSeiten);
        _fabrik = fabrik;
        // Any change in the page store triggers a new measure pass.
        _speicher.Geaendert += InvalidateMeasure;
    }

    /// <summary>Die feste Höhe einer Zeile.</summary>
    public double Zeilenhoehe
    {
        get => _zeilenhoehe;
        set
        {
            if (!double.IsFinite(value) || value <= 0) throw new ArgumentException($"Die Zeilenhöhe {value} muss endlich und > 0 sein.", nameof(value));
            Setze(ref _zeilenhoehe, value);
        }
    }

    /// <summary>
    /// Ist die Zeilenhöhe nur geschätzt, misst das Panel die gezeigten Zeilen mit ihrer eigenen
    /// Höhe und korrigiert die Ausdehnung. Sonst gilt <see cref="Zeilenhoehe"/> für jede Zeile.
    /// </summary>
    public bool ZeilenhoeheGeschaetzt
    {
        get => _geschaetzt;
        set
        {
            // The correction is cleared before Setze, because a correction measured in one mode
            // does not apply to the other.
            if (value != _geschaetzt) _extentKorr = 0; // die Korrektur gilt nur für die alte Art
            Setze(ref _geschaetzt, value);
        }
    }

    /// <summary>
    /// So viele Zeilen werden über und unter den sichtbaren zusätzlich angefordert.
    /// </summary>
    public int Puffer
    {
        get => _puffer;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 0);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 10_000);
            Setze(ref _puffer, value);
        }
    }

    /// <summary>Die Anzahl der Zeilen in der Datenquelle.</summary>
    public int Anzahl => _speicher.Anzahl;

    /// <summary>Die gerade gezeigten Zeilen von oben nach unten.</summary>
    public IReadOnlyList<VirtuelleZeile<T>> SichtbareZeilen => _aktiv;

    /// <summary>So viele Zeilen hat die Fabrik erzeugt. Beim Bildlauf soll die Zahl nicht mehr wachsen.</summary>
    internal int ErzeugteZeilen { get; private set; }

    /// <summary>So viele geparkte Zeilen warten auf Wiederverwendung.</summary>
    internal int FreieZeilen => _frei.Count;

    /// <summary>Die gesamte Ausdehnung des Inhalts.</summary>
    public Size ExtentSize { get; private set; }

    /// <summary>Die Bildlaufposition.</summary>
    public Point Offset
    {
        get => new(0, _offset);
        set
        {
            PruefeZugriff();
            // NaN keeps the position. For example, 1000 rows at 20 with a viewport of 400 allow at
            // most 19600.
            var neu = double.IsNaN(value.Y) ? _offset : Math.Clamp(value.Y, 0, Math.Max(Gesamthoehe() - _viewport, 0));
            if (neu == _offset) return;

            // Die gezeigten Zeilen berechnet der nächste Lauf.
            _offset = neu;
            InvalidateMeasure();
        }
    }

    /// <summary>Rollt die Zeile <paramref name="index"/> nach oben.</summary>
    public void SpringeZu(int index) => Offset = new Point(0, Math.Clamp(index, 0, Math.Max(Anzahl - 1, 0)) * _zeilenhoehe);

    /// <summary>Fordert die Zeile <paramref name="index"/> erneut an.</summary>
    public void Wiederhole(int index) => _speicher.Wiederhole(index);

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var zeilenhoehe = _zeilenhoehe;
        // For example, row height 20 gives a viewport of 20000 when the height is unbounded.
        _viewport = double.IsFinite(verfuegbar.Height)
            ? verfuegbar.Height
            // Ohne Begrenzung höchstens so viele Zeilen, wie ein Lauf stapelt.
            : zeilenhoehe * MaxSichtbareZeilen;
        var anzahl = Anzahl;

        if (anzahl != _korrAnzahl || zeilenhoehe != _korrHoehe)
        {
            // Eine andere Anzahl oder Zeilenhöhe verwirft die Korrektur.
            (_extentKorr, _korrAnzahl, _korrHoehe) = (0, anzahl, zeilenhoehe);
        }

        // The position is clamped again because the count or viewport may have shrunk since Offset
        // was set.
        _offset = Math.Clamp(_offset, 0, Math.Max(Gesamthoehe() - _viewport, 0));
        // For example, offset 450 at height 20 gives row 22. Min with anzahl keeps the row within
        // the count.
        var offsetZeile = (int)Math.Min(_offset / zeilenhoehe, anzahl);
        // The +1 covers a row cut at the top and one at the bottom. For example, 410/20 gives 21 +
        // 1 = 22.
        var sichtbar = (int)Math.Min(Math.Ceiling(_viewport / zeilenhoehe) + 1, MaxSichtbareZeilen);
        var anfordern = (int)Math.Max(offsetZeile - (long)_puffer, 0);
        // Long arithmetic keeps the sum from overflowing int. For example, row 22, 22 visible and
        // buffer 20 request rows 2 to 64, capped at the count.
        var bis = (int)Math.Min((long)offsetZeile + sichtbar + _puffer, anzahl);
        _speicher.Fordere(anfordern, bis);

        // Mit geschätzter Zeilenhöhe wird am Ende der Liste vom Ende her gestapelt,
        // damit die letzte Zeile unten anliegt.
        var nachEnde = _geschaetzt && anzahl > 0 && _offset > 0
                       && _offset >= Gesamthoehe() - _viewport - 0.5;
        var breite = 0.0;
        // With an estimated height, rows get unbounded height so they report their own height.
        // Otherwise every row gets exactly the fixed height.
        var zeilenPlatz = new Size(verfuegbar.Width, _geschaetzt ? double.PositiveInfinity : zeilenhoehe);
        if (nachEnde)
        {
            StapeleVomEnde(anzahl, zeilenPlatz, ref breite);
        }
        else
        {
            // This is negative when the top row is partly scrolled away. For example, 22·20 − 450
            // = −10.
            _erste = offsetZeile * zeilenhoehe - _offset;
            var unten = _erste; // Unterkante der gestapelten Zeilen
            StapeleVonOben(offsetZeile, anzahl, zeilenPlatz, ref breite, ref unten);

            // Ist die letzte Zeile gemessen, kennt das Panel die wahre Ausdehnung; bleibt unter ihr
            // Platz frei, wird vom Ende her neu gestapelt.
            if (_geschaetzt && _aktiv.Count > 0 && _aktiv[^1].Index == anzahl - 1)
            {
                // offset + unten is the content bottom of the last row. Max keeps the extent from
                // shrinking on a later, shorter pass.
                _extentKorr = Math.Max(_extentKorr, _offset + unten);
                // If row 0 is already shown, there is nothing above to pull down into the free
                // space.
                if (unten < _viewport && _aktiv[0].Index > 0) StapeleVomEnde(anzahl, zeilenPlatz, ref breite);
            }
        }

        // Mit geschätzter Zeilenhöhe können die gezeigten Zeilen außerhalb des angeforderten
        // Bereichs liegen; dann wird um sie herum nachgefordert.
        if (_geschaetzt && _aktiv.Count > 0)
        {
            // Stacking from the end can show rows that are not near offsetZeile, so the range is
            // rebuilt from the rows actually shown.
            var von = (int)Math.Max(_aktiv[0].Index - (long)_puffer, 0);
            var bisStand = (int)Math.Min(_aktiv[^1].Index + 1L + _puffer, anzahl);
            if (von < anfordern || bisStand > bis)
            {
                _speicher.Fordere(von, bisStand);
                // Each shown row's Zustand is read again, so the rows show the state this second
                // request left.
                foreach (var zeile in _aktiv) zeile.Zeige(zeile.Index, _speicher.Zustand(zeile.Index, out var wert), wert);
            }
        }

        // Parked rows are kept up to the shown rows + 2·Puffer + 4. For example, 22 shown with
        // buffer 20 keeps 66 in total. Peek comes before Pop, so a row whose removal throws stays
        // in _frei.
        var ziel = _aktiv.Count + 2 * _puffer + 4;
        while (_frei.Count > 0 && _aktiv.Count + _frei.Count > ziel)
        {
            RemoveVisualChild(_frei.Peek());
            _frei.Pop();
        }
        // An empty list measures 0 high.
        return new Size(breite, Math.Min(_viewport, Gesamthoehe()));
    }

    /// <summary>
    /// Stapelt die Zeilen ab <paramref name="erste"/> nach unten, bis der Viewport voll ist.
    /// Erweitert <paramref name="breite"/> und <paramref name="unten"/>.
    /// </summary>
    private void StapeleVonOben(int erste, int anzahl, Size zeilenPlatz, ref double breite, ref double unten)
    {
        // This is a merge over _aktiv, which is sorted by ascending Index. Shown rows with a lower
        // index are parked, and a row with the same index keeps its element, so Zeige can skip the
        // repaint. The finally block parks the rest and swaps the lists even on an exception, so
        // every element ends up in _aktiv or _frei.
        _neu.Clear();
        var vorweg = 0;
        try
        {
            // The loop stops at the end of the data, at MaxSichtbareZeilen, or when the viewport
            // is full.
            for (var index = erste; index < anzahl && _neu.Count < MaxSichtbareZeilen && unten < _viewport; index++)
            {
                while (vorweg < _aktiv.Count && _aktiv[vorweg].Index < index) Gib(_aktiv[vorweg++]);
                var zeile = vorweg < _aktiv.Count && _aktiv[vorweg].Index == index ? _aktiv[vorweg++] : Hole();
                _neu.Add(zeile);
                zeile.Zeige(index, _speicher.Zustand(index, out var wert), wert);
                zeile.Measure(zeilenPlatz);
                breite = Math.Max(breite, zeile.DesiredSize.Width);
                unten += _geschaetzt ? zeile.DesiredSize.Height : _zeilenhoehe;
            }
        }
        finally
        {
            while (vorweg < _aktiv.Count) Gib(_aktiv[vorweg++]);
            (_aktiv, _neu) = (_neu, _aktiv);
            _neu.Clear();
        }
    }

    /// <summary>
    /// Stapelt die Zeilen von der letzten an nach oben, bis der Viewport voll ist.
    /// Setzt <see cref="_erste"/> und erweitert <paramref name="breite"/>.
    /// </summary>
    private void StapeleVomEnde(int anzahl, Size zeilenPlatz, ref double breite)
    {
        // Rows are collected bottom-up and reversed afterwards, and also on an exception at 443,
        // so _aktiv stays top-down. _erste = viewport − measured height. For example, 400 − 420 =
        // −20 lifts the top row by 20.
        _neu.Clear();
        var vorweg = _aktiv.Count - 1;
        var fertig = false;
        var gemessen = 0.0;
        try
        {
            for (var index = anzahl - 1; index >= 0 && _neu.Count < MaxSichtbareZeilen && gemessen < _viewport; index--)
            {
                while (vorweg >= 0 && _aktiv[vorweg].Index > index) Gib(_aktiv[vorweg--]);
                var zeile = vorweg >= 0 && _aktiv[vorweg].Index == index ? _aktiv[vorweg--] : Hole();
                _neu.Add(zeile);
                zeile.Zeige(index, _speicher.Zustand(index, out var wert), wert);
                zeile.Measure(zeilenPlatz);
                breite = Math.Max(breite, zeile.DesiredSize.Width);
                gemessen += zeile.DesiredSize.Height;
            }
            _neu.Reverse(); // oben stehende Zeile ist an der ersten Stelle der Liste (Aktiv[0])
            fertig = true;
        }
        finally
        {
            while (vorweg >= 0) Gib(_aktiv[vorweg--]);
            if (!fertig) _neu.Reverse();
            (_aktiv, _neu) = (_neu, _aktiv);
            _neu.Clear();
        }

        // Füllen alle Zeilen den Viewport nicht, beginnt die erste oben.
        _erste = _aktiv.Count > 0 && _aktiv[0].Index == 0 && gemessen < _viewport ? 0 : _viewport - gemessen;
    }

    /// <summary>Die Gesamthöhe des Inhalts, mit geschätzter Zeilenhöhe samt Korrektur.</summary>
    private double Gesamthoehe()
    {
        var anzahl = Anzahl;
        // The correction counts only in estimated mode and only for the count and height it was
        // measured with.
        if (!_geschaetzt || anzahl != _korrAnzahl || _zeilenhoehe != _korrHoehe) return anzahl * _zeilenhoehe;
        return Math.Max(anzahl * _zeilenhoehe, _extentKorr);
    }

    /// <summary>Ordnet die gezeigten Zeilen ab <see cref="_erste"/> untereinander an.</summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        // This must use the same heights as the measure pass, or the rows drift from the positions
        // _erste was computed for.
        var y = _erste;
        for (var zaehler = 0; zaehler < _aktiv.Count; zaehler++)
        {
            var zeile = _aktiv[zaehler];
            var hoehe = _geschaetzt ? zeile.DesiredSize.Height : _zeilenhoehe;
            zeile.Arrange(new Rect(0, y, endgroesse.Width, hoehe));
            y += hoehe;
        }

        // ExtentSize is updated only here, so the extent changes after the arrange pass.
        ExtentSize = new Size(endgroesse.Width, Gesamthoehe());
        return endgroesse;
    }

    private VirtuelleZeile<T> Hole()
    {
        if (_frei.Count > 0)
        {
            // Visibility is restored before Pop, so if setting it throws, the row stays in _frei.
            var wiederverwendet = _frei.Peek();
            wiederverwendet.Visibility = Visibility.Visible;
            _frei.Pop();
            return wiederverwendet;
        }

        var zeile = Erzeuge();
        // Parked rows stay children, so only newly created rows are added.
        AddVisualChild(zeile);
        return zeile;
    }

    private VirtuelleZeile<T> Erzeuge()
    {
        // The counter rises before the factory call, so failed and null-returning calls are
        // counted too.
        ErzeugteZeilen++;
        return _fabrik() ?? throw new InvalidOperationException("Die Fabrik hat kein Zeilenelement geliefert.");
    }

    private void Gib(VirtuelleZeile<T> zeile)
    {
        // Die geparkte Zeile bleibt Kind, wird aber ausgeblendet.
        zeile.Visibility = Visibility.Collapsed;
        // The row is pushed before Parke, so it stays in _frei even if Parke throws.
        _frei.Push(zeile);
        zeile.Parke();
    }

    private void Setze<TWert>(ref TWert feld, TWert wert)
    {
        // The access check runs before the comparison, so even a no-op set from the wrong context
        // fails.
        PruefeZugriff();
        if (EqualityComparer<TWert>.Default.Equals(feld, wert)) return;
        feld = wert;
        InvalidateMeasure();
    }
}

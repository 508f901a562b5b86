/*
 * Realizes and lays out only the data grid's rows that lie in or near the visible area, and
 * handles vertical and horizontal scrolling plus pointer input for clicks, drag selection, row
 * drags and double-clicks. Rows leaving the range are collapsed and pushed onto a stack, and new
 * rows are popped from it. Measuring asks the row source for a range, realizes rows for it,
 * measures them and writes their heights into a row-height map; with free heights, up to three
 * passes re-anchor the scroll offset so the top row keeps its place. Arrange positions rows from
 * the map's tops minus the offset, and OnRender paints backgrounds, selection, grid lines and the
 * current-cell frame. Aendere and SpaltenNeuAufbauen widen a forced index range that the next
 * realization applies to each row in it.
 */
using System;
using System.Collections.Generic;
using Wellavik.UI.Controls;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Die sichtbaren Zeilen des <see cref="DataGrid"/> mit eigenem Bildlauf. Unsichtbare Zeilen werden geparkt und aus einer freien Liste wiederverwendet.</summary>
internal sealed class DataGridZeilenbereich : FrameworkElement, Layout.IScrollInhalt
{
    /// <summary>Höchstzahl der auf einmal realisierten sichtbaren Zeilen.</summary>
    public const int MaxSichtbareZeilen = 1000;
    /// <summary>
    /// Owning grid. It supplies columns, selection, row source and widths, and receives clicks,
    /// drags and edit requests from this panel.
    /// </summary>
    private readonly DataGrid _grid;
    /// <summary>
    /// Scroll offset in content coordinates. The Offset setter, MissLauf and OrdneAn clamp it into
    /// the scrollable range.
    /// </summary>
    private double _offX, _offY;
    /// <summary>
    /// Viewport width from the last measure or arrange. It can be infinite during measure, in which
    /// case DetailsBreite and the column window fall back to the total column width.
    /// </summary>
    private double _vpB;
    /// <summary>
    /// Viewport height. An infinite measure height is replaced by room for MaxSichtbareZeilen rows.
    /// </summary>
    private double _vpH;
    /// <summary>
    /// Total column width, copied from the grid after each measure pass. It is used for row arrange
    /// width and horizontal clamping.
    /// </summary>
    private double _gesamtB;
    /// <summary>Zeilenkopfbereich links — wird erst bei Bedarf angelegt.</summary>
    private DataGridZeilenkoepfe _koepfe;
    /// <summary>Breite der Zeilenköpfe links — 0, wo sie ausgeschaltet sind.</summary>
    private double _links;
    /// <summary>
    /// Upper bound on the content height used in extents, clamps and hit tests, so a huge row count
    /// cannot push offsets past this value.
    /// </summary>
    private const double MaxHoehe = 1e15d;
    /// <summary>
    /// Realize rounds per measure pass. A round repeats while the source reports changes during it.
    /// </summary>
    private const int MaxRunden = 4;
    /// <summary>
    /// Measure passes for re-anchoring the offset after free row heights change.
    /// </summary>
    private const int MaxLaeufe = 3;

    /// <summary>
    /// Fallback brushes, used when the theme resources for selection or focus frame are not found.
    /// </summary>
    private static readonly SolidColorBrush AuswahlPinsel = new(Color.FromRgb(0xCC, 0xE4, 0xF7));
    private static readonly SolidColorBrush AktuellPinsel = new(Color.FromRgb(0x00, 0x78, 0xD7));

    /// <summary>
    /// Parked rows, still visual children but collapsed. _aktiv holds realized rows in ascending
    /// index order, and _neu is a scratch list swapped with it on each realization.
    /// </summary>
    private readonly Stack<DataGridRow> _frei = new();
    private List<DataGridRow> _aktiv = new();
    private List<DataGridRow> _neu = new();
    /// <summary>
    /// Records the press position and reports when a move has crossed the drag threshold.
    /// </summary>
    private readonly Ziehbeginn _ziehbeginn = new();
    /// <summary>
    /// True while a cell-mode drag selection holds pointer capture.
    /// </summary>
    private bool _zieht;
    /// <summary>
    /// Pending row drag: the row and column of the press, kept until the first move past the
    /// threshold or until release.
    /// </summary>
    private ZeilenZug? _zeilenZug;
    /// <summary>
    /// Link pressed on. It is activated on release only if the release still hits its text.
    /// </summary>
    private DataGridVerweis? _verweis;

    /// <summary>
    /// Class handlers are registered once for the type, so every instance receives its press and
    /// release events.
    /// </summary>
    static DataGridZeilenbereich()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(DataGridZeilenbereich), UIElement.PointerPressedEvent,
            static (d, e) => ((DataGridZeilenbereich)d).ZeigerGedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(DataGridZeilenbereich), UIElement.PointerReleasedEvent,
            static (d, e) => ((DataGridZeilenbereich)d).ZeigerLos(e), false);
    }

    public DataGridZeilenbereich(DataGrid grid)
    {
        _grid = grid;
    }

    /// <summary>
    /// Horizontal offset, which includes scrolling under the row headers.
    /// </summary>
    public double VersatzX => _offX;

    /// <summary>Breite für die Detailansicht — die Sichtbreite ohne Zeilenköpfe, bei unbegrenzter Breite die des Inhalts.</summary>
    public double DetailsBreite => double.IsFinite(_vpB) ? Math.Max(0d, _vpB - _links) : _gesamtB;

    /// <summary>
    /// Showing or hiding details changes row heights, so the rows are measured again.
    /// </summary>
    public void DetailsGeaendert() => InvalidateMeasure();

    /// <summary>Sichtbare Höhe aus der letzten Messung oder Anordnung.</summary>
    public double SichtHoehe => _vpH;

    public Point Offset
    {
        get => new(_offX, _offY);
        set
        {
            PruefeZugriff();
            // A NaN component keeps the current value. Example: content 1000 wide, headers 40,
            // viewport 300 gives X clamped to 0..740.
            var x = double.IsNaN(value.X) ? _offX : Math.Clamp(value.X, 0d, Math.Max(_gesamtB + _links - _vpB, 0d));
            // Example: content height 1000, viewport 300 gives Y clamped to 0..700.
            var y = double.IsNaN(value.Y) ? _offY : Math.Clamp(value.Y, 0d, Math.Max(Gesamthoehe() - _vpH, 0d));
            // Any explicit scroll cancels a pending keep-in-view request from RolleInsBild.
            _insBild = -1;
            if (x == _offX && y == _offY) return;
            // Checks against the new Y before it is stored, because the edited row may fall out of
            // the realized range.
            if (_grid.IsEditing && y != _offY) PruefeBearbeitenBereich(y);
            _offX = x;
            _offY = y;
            // Column headers are shifted by x minus the header width so they line up with cells,
            // which are arranged at _links minus _offX.
            _grid.SetzeKopfVersatz(x - _links, _links);
            InvalidateMeasure();
            InvalidateVisual();
            _koepfe?.InvalidateVisual();
        }
    }

    /// <summary>
    /// Set in OrdneAn to the column width plus header width and the capped content height.
    /// </summary>
    public Size ExtentSize { get; private set; }

    /// <summary>
    /// Realized rows in ascending index order. A held edited row is placed at the front or end, so
    /// the order is kept.
    /// </summary>
    public IReadOnlyList<DataGridRow> Zeilen => _aktiv;

    /// <summary>Die gerade sichtbare Zelle für zeile/spalte — ohne sichtbare Zelle <see langword="null"/>.</summary>
    public DataGridCell? ZelleBei(int zeile, DataGridColumn spalte)
    {
        // Row indices in _aktiv are unique, so the first matching row decides. A match without
        // that column returns null.
        for (var i = 0; i < _aktiv.Count; i++)
        {
            if (_aktiv[i].Index != zeile) continue;
            var zellen = _aktiv[i].Cells;
            for (var k = 0; k < zellen.Count; k++)
                if (ReferenceEquals(zellen[k].Column, spalte))
                    return zellen[k];
            return null;
        }
        return null;
    }

    /// <summary>Zeigt die gebildete Zeile mit diesem Index neu an.</summary>
    public void ZeigeZeileNeu(int zeile)
    {
        // Only realized rows are refreshed; any other index does nothing.
        for (var i = 0; i < _aktiv.Count; i++)
            if (_aktiv[i].Index == zeile) { _aktiv[i].ZeigeNeu(); return; }
    }

    public void Aendere(ZeilenAenderung aenderung)
    {
        // Tells a running MissLauf to repeat its realize round, because the source changed
        // meanwhile.
        _neuGemeldet = true;
        if (aenderung.Art == ZeilenAenderungsArt.Neu) _grid.AutoZuruecksetzen();
        // Structural changes shift indices, so the measured heights in the map no longer belong to
        // their rows.
        if (aenderung.Art is ZeilenAenderungsArt.Eingefuegt or ZeilenAenderungsArt.Entfernt or ZeilenAenderungsArt.Ersetzt or ZeilenAenderungsArt.Neu)
            _karte.Leere();
        if (aenderung.Art == ZeilenAenderungsArt.Geladen)
        {
            // Computed in long so that index plus count cannot overflow. Example: index 10, count
            // 5 forces rows 10 to 14.
            var bis = (long)aenderung.Index + aenderung.Anzahl;
            Erzwinge(aenderung.Index, (int)Math.Min(bis, int.MaxValue));
        }
        else
        {
            // Every other change forces every realized row to be shown again.
            Erzwinge(0, int.MaxValue);
        }
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Markiert die gerade gebildeten Zeilen neu nach <see cref="Bereichsauswahl.IstAusgewaehlt(int)"/>. Misst nichts neu.</summary>
    public void AktualisiereAuswahl()
    {
        for (var i = 0; i < _aktiv.Count; i++)
            ZeigeAuswahl(_aktiv[i]);
        InvalidateVisual();
        _koepfe?.InvalidateVisual();
    }

    private void ZeigeAuswahl(DataGridRow zeile)
    {
        var auswahl = _grid.Auswahl;
        // The current column is passed only for the current row, so only that row draws a current
        // cell.
        var spalte = zeile.Index == auswahl.Aktuell ? _grid.AktuelleSpalte : null;
        if (_grid.Zellmodus) zeile.SetzeZellauswahl(_grid, spalte);
        else zeile.SetzeAuswahl(auswahl.IstAusgewaehlt(zeile.Index), spalte);
        // Selection can change whether details are shown, so details are checked after marking.
        zeile.PruefeDetails();
    }

    /// <summary>
    /// Cached delegate, so the same instance can be removed again.
    /// </summary>
    private RoutedEventHandler<PointerEventArgs> _bewegt;

    /// <summary>Zeigerbewegung nur lauschen, wo gezogen wird.</summary>
    private void HoereAufBewegungen(bool an)
    {
        _bewegt ??= (_, e) => ZeigerBewegt(e);
        // Removing before adding means repeated calls never register the handler twice.
        RemoveHandler(UIElement.PointerMovedEvent, _bewegt);
        if (an) AddHandler(UIElement.PointerMovedEvent, _bewegt, false);
    }

    private void ZeigerBewegt(PointerEventArgs e)
    {
        // A pending row drag takes precedence. Once the threshold is crossed, the grid starts the
        // row drag and move listening stops.
        if (_zeilenZug.HasValue && _ziehbeginn.Ueberschritten(e.PositionIn(this)))
        {
            _zeilenZug = null;
            HoereAufBewegungen(false);
            _grid.BeginneZeilenZiehen();
            e.Handled = true;
            return;
        }
        // Cell drag selection runs only while capture is held and rows have a positive height.
        if (!_zieht || _hoehe <= 0d) return;
        var p = e.PositionIn(this);
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return;
        // A pointer above the content maps to row 0.
        var zeile = Math.Max(_karte.IndexBei(p.Y + _offY), 0);
        var spalte = SpalteBei(InhaltX(p.X));
        // A position outside every column leaves the drag selection unchanged.
        if (spalte >= 0)
            _grid.ZieheZelle(zeile, spalte);
        e.Handled = true;
    }

    private void ZeigerLos(PointerEventArgs e)
    {
        // The link is cleared before the release is handled, so a later release never reuses it.
        var verweis = _verweis;
        _verweis = null;
        ZeigerLosZelle(e);
        if (verweis != null && e.GeaenderteTaste == ZeigerTasten.Links && verweis.TrifftText(e.PositionIn(verweis)))
            verweis.Loese();
    }

    private void ZeigerLosZelle(PointerEventArgs e)
    {
        // A row drag that never crossed the threshold becomes a plain click on the pressed cell at
        // release, without modifiers and with cell editing allowed.
        if (_zeilenZug is { } zug)
        {
            _zeilenZug = null;
            _ziehbeginn.Los();
            HoereAufBewegungen(false);
            ReleasePointerCapture(e.ZeigerId);
            _grid.KlickeZelle(zug.Zeile, zug.Spalte, false, ModifierKeys.None, true);
            return;
        }
        // Ends a cell drag selection and gives the pointer capture back.
        if (!_zieht) return;
        _zieht = false;
        HoereAufBewegungen(false);
        ReleasePointerCapture(e.ZeigerId);
    }

    /// <summary>Die sichtbare Spalte unter der Inhalts-X — <c>-1</c>, wo keine liegt.</summary>
    private int SpalteBei(double x)
    {
        // Columns are scanned in collection order. Zero-width columns are skipped, and the first
        // column containing x wins.
        for (var i = 0; i < _grid.Columns.Count; i++)
        {
            var lage = _grid.SpaltenLage(i);
            var breite = _grid.SpaltenBreite(i);
            if (breite > 0d && x >= lage && x < lage + breite) return i;
        }
        return -1;
    }

    /// <summary>
    /// Set by Aendere while a measure round runs; MissLauf clears it at the start of each round.
    /// </summary>
    private bool _neuGemeldet;

    // Letzter linker Klick — zum Erkennen eines Doppelklicks.
    private bool _hatKlick;
    /// <summary>
    /// Row and column of the last left press. Its time and position are compared with the next
    /// press.
    /// </summary>
    private int _klickZeile, _klickSpalte;
    private long _klickZeit;
    private Point _klickLage;

    private void ZeigerGedrueckt(PointerEventArgs e)
    {
        // Only left and right presses not handled elsewhere are processed, and none while rows
        // have no positive height.
        if (e.Handled || e.GeaenderteTaste is not (ZeigerTasten.Links or ZeigerTasten.Rechts)) return;
        if (_hoehe <= 0d) return;
        // The link is looked up before any early return, so a release can still activate it.
        _verweis = VerweisUnter(e);
        var p = e.PositionIn(this);
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return;
        var y = p.Y + _offY;
        if (y < 0d) return;
        var karte = Karte();
        // Presses below the last row do nothing.
        if (y >= Math.Min(karte.Gesamt, MaxHoehe)) return;
        var index = karte.IndexBei(y);
        // Druck in die Detailansicht einer Zeile wählt nur die Zeile.
        foreach (var zeile in _aktiv)
        {
            // The press lies in the details when its offset below the row top, minus the header
            // height, reaches the cell height.
            if (zeile.Index == index && zeile.ZeigtDetails && y - karte.Oben(index) - zeile.KopfHoehe >= zeile.ZellenHoehe)
            {
                if (!_grid.Zellmodus) _grid.KlickeZelle(index, -1, e.GeaenderteTaste == ZeigerTasten.Rechts,
                    e.ZeigerArt == ZeigerArt.Touch ? ModifierKeys.None : e.Modifikatoren, zelleBearbeiten: false);
                e.Handled = true;
                return;
            }
        }
        // Converts the press to content X, so frozen columns are hit without horizontal scroll.
        var x = InhaltX(p.X);
        var spalte = -1;
        for (var i = 0; i < _grid.Columns.Count; i++)
        {
            var lage = _grid.SpaltenLage(i);
            var breite = _grid.SpaltenBreite(i);
            if (breite > 0d && x >= lage && x < lage + breite) { spalte = i; break; }
        }
        var touch = e.ZeigerArt == ZeigerArt.Touch;
        // Only cell mode with a non-touch left press starts drag selection, and only when capture
        // succeeds.
        if (_grid.Zellmodus && !touch && e.GeaenderteTaste == ZeigerTasten.Links && CapturePointer(e.ZeigerId))
        {
            _zieht = true;
            HoereAufBewegungen(true);
        }
        // Zweiter Druck auf dieselbe Zelle binnen 500 ms und 4 Pixeln gilt als Doppelklick.
        var zweiter = e.GeaenderteTaste == ZeigerTasten.Links && _hatKlick
                      && _klickZeile == index && _klickSpalte == spalte
                      && e.Zeit - _klickZeit is >= 0 and <= 500
                      && Math.Abs(p.X - _klickLage.X) <= 4d && Math.Abs(p.Y - _klickLage.Y) <= 4d;
        if (e.GeaenderteTaste == ZeigerTasten.Links)
        {
            _hatKlick = !zweiter;
            (_klickZeile, _klickSpalte, _klickZeit, _klickLage) = (index, spalte, e.Zeit, p);
        }
        // Ein möglicher Zeilenzug: Die Entscheidung fällt bei der ersten Bewegung oder beim Loslassen.
        if (e.GeaenderteTaste == ZeigerTasten.Links && !touch && !zweiter && e.Modifikatoren == ModifierKeys.None && _grid.ZiehtVielleicht(index) && CapturePointer(e.ZeigerId))
        {
            _zeilenZug = new ZeilenZug(index, spalte);
            _ziehbeginn.Druck(p);
            HoereAufBewegungen(true);
            e.Handled = true;
            return;
        }
        // Touch presses ignore modifiers.
        _grid.KlickeZelle(index, spalte, e.GeaenderteTaste == ZeigerTasten.Rechts, touch ? ModifierKeys.None : e.Modifikatoren, zelleBearbeiten: true);
        // Editing on double-click starts after the click has made the cell current.
        if (zweiter) _grid.BeginneDurchDoppelklick();
        // Touch presses and right presses stay unhandled.
        if (!touch && e.GeaenderteTaste == ZeigerTasten.Links) e.Handled = true;
    }

    /// <summary>Der Verweis unter dem Druck — <see langword="null"/>, wo keiner liegt oder der Druck nicht seinen Text trifft.</summary>
    private DataGridVerweis? VerweisUnter(PointerEventArgs e)
    {
        // Walks from the event source up to this panel. The first link found decides: it is
        // returned only if the press hits its text, otherwise the result is null even when an
        // outer link exists.
        for (Visual? v = e.Source as Visual; v is not null && !ReferenceEquals(v, this); v = v.VisualParent)
        {
            if (v is not DataGridVerweis vw) continue;
            return vw.TrifftText(e.PositionIn(vw)) ? vw : null;
        }
        return null;
    }

    /// <summary>Leert die Zellen aller Zeilen, damit sie nach den aktuellen Spalten neu gebildet werden.</summary>
    public void SpaltenNeuAufbauen()
    {
        // Editing is ended first, because the cells are removed. Parked rows are cleared too, so
        // recycled rows never bring back cells of old columns.
        _grid.BearbeitenErzwungenBeenden();
        foreach (var zeile in _aktiv)
            zeile.LeereZellen();
        foreach (var zeile in _frei)
            zeile.LeereZellen();
        Erzwinge(0, int.MaxValue);
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Rollt so, dass die Zeile und — sofern nicht eingefroren — die Spalte ganz sichtbar sind.</summary>
    public void RolleInsBild(int zeile, int spalte)
    {
        // No rows means nothing to scroll to; an out-of-range index is clamped to the first or
        // last row.
        var anzahl = _grid.ZeilenAnzahl;
        if (anzahl <= 0) return;
        zeile = Math.Clamp(zeile, 0, anzahl - 1);
        var karte = Karte();
        var oben = karte.Oben(zeile);
        var unten = oben + karte.Hoehe(zeile);
        var y = _offY;
        var x = _offX;
        // Example: row top 500, height 30, viewport 300, offset 100. The bottom 530 lies past 400,
        // so y becomes 230. The top check runs second, so a row taller than the viewport shows its
        // top.
        if (unten > y + _vpH) y = unten - _vpH;
        if (oben < y) y = oben;
        // Frozen columns never scroll, so they need no horizontal adjustment.
        if (spalte >= 0 && spalte < _grid.Columns.Count && !_grid.IstEingefroren(spalte))
        {
            var links = _grid.SpaltenLage(spalte);
            var rechts = links + _grid.SpaltenBreite(spalte);
            var frost = _grid.FrostBreite;
            // The visible column width is the viewport minus the row headers. The left edge must
            // clear the frozen area, which covers scrolled columns.
            if (rechts > x + _vpB - _links) x = rechts - (_vpB - _links);
            if (links < x + frost) x = links - frost;
        }
        Offset = new Point(x, y);
        // Freie Zeilenhöhen: Die nächste Messung hält die Zeile im Bild, auch wenn sich Höhen ändern.
        if (double.IsNaN(_grid.RowHeight))
        {
            _insBild = zeile;
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Row height from the last measure. A value of zero or below disables pointer handling.
    /// </summary>
    private double _hoehe = 28d;
    /// <summary>
    /// Map of row tops and heights. Karte() syncs it with the grid's row count and base height
    /// before use.
    /// </summary>
    private readonly Zeilenhoehen _karte = new();
    /// <summary>Zeile, die die nächste Messung im Bild halten soll — <c>-1</c> ohne Wunsch.</summary>
    private int _insBild = -1;
    /// <summary>Zeilenbereich, den die nächste Realisierung neu zeigen muss.</summary>
    private int _zwangVon = int.MaxValue, _zwangBis = int.MinValue;

    /// <summary>Höhe des gesamten Inhalts, höchstens <see cref="MaxHoehe"/>.</summary>
    private double Gesamthoehe() => Math.Min(Karte().Gesamt, MaxHoehe);

    /// <summary>Wie viele Zeilen ganz im sichtbaren Bereich stehen — <c>-1</c>, wo alle Zeilen gleich hoch sind oder keine Zeilen da sind.</summary>
    public int GanzSichtbareZeilen()
    {
        // Counts from the first row at the offset, allowing half a pixel at both edges, and stops
        // after MaxSichtbareZeilen rows.
        if (!_karte.Ungleich || _karte.Anzahl == 0) return -1;
        var anzahl = 0;
        for (var i = _karte.IndexBei(_offY); i < _karte.Anzahl && anzahl < MaxSichtbareZeilen; i++)
        {
            var oben = _karte.Oben(i);
            if (oben >= _offY + _vpH) break;
            if (oben >= _offY - 0.5d && oben + _karte.Hoehe(i) <= _offY + _vpH + 0.5d) anzahl++;
        }
        return anzahl;
    }

    /// <summary>Zellenhöhe einer Zeile: mit sichtbaren Details nur die Höhe der Zellen, sonst die volle Zeile.</summary>
    private static double ZellenHoehe(DataGridRow zeile, double ganz)
        => zeile.ZeigtDetails && zeile.ZellenHoehe > 0 ? Math.Min(zeile.ZellenHoehe, ganz) : ganz;

    /// <summary>Bild-X der Spalte am Index — eingefrorene Spalten folgen dem waagrechten Bildlauf nicht.</summary>
    private double BildX(int index) => _links + _grid.SpaltenLage(index) - (_grid.IstEingefroren(index) ? 0d : _offX);

    /// <summary>Linke Kante, ab der die Spalte gezeichnet wird: Nicht eingefrorene Spalten beginnen rechts der eingefrorenen.</summary>
    private double Kante(int index) => _links + (_grid.IstEingefroren(index) ? 0d : _grid.FrostBreite);

    /// <summary>Inhalts-X zu einer Bild-X — im eingefrorenen Bereich ohne Bildlauf.</summary>
    private double InhaltX(double bildX)
    {
        var lokal = bildX - _links;
        return lokal < _grid.FrostBreite ? lokal : lokal + _offX;
    }

    /// <summary>Ob die Spalte am Index gerade in den Zeilen angelegt ist.</summary>
    internal bool SpalteAngelegt(int index) => (uint)index < (uint)_spaltenFenster.Length && _spaltenFenster[index];

    /// <summary>
    /// Extra pixels on each side of the view within which scrolled columns are still created.
    /// </summary>
    public const double SpaltenPuffer = 200d;
    private bool[] _spaltenFenster = Array.Empty<bool>();

    /// <summary>Berechnet, welche Spalten in den Zeilen angelegt werden — mit Puffer links und rechts. Eingefrorene, die bearbeitete und automatisch breite Spalten sind immer angelegt; die übrigen nur, wo sie in der Sicht liegen.</summary>
    private bool BerechneSpaltenFenster()
    {
        var spalten = _grid.Columns;
        var geaendert = false;
        if (_spaltenFenster.Length != spalten.Count)
        {
            _spaltenFenster = new bool[spalten.Count];
            geaendert = true;
        }
        var gemessen = _grid.GesamtBreite > 0d;
        var sichtB = double.IsFinite(_vpB) ? Math.Max(0d, _vpB - _links) : _grid.GesamtBreite;
        var links = _offX + _grid.FrostBreite - SpaltenPuffer;
        var rechts = _offX + sichtB + SpaltenPuffer;
        var nochBearbeitet = _grid.BearbeiteteSpalte;
        for (var i = 0; i < spalten.Count; i++)
        {
            var spalte = spalten[i];
            var lage = _grid.SpaltenLage(i);
            var zurBildSicht = spalte.Visibility == Visibility.Visible
                && (_grid.IstEingefroren(i) || ReferenceEquals(spalte, nochBearbeitet)
                    || (spalte.Width.GridUnitType == GridUnitType.Auto && !_grid.AutoFest(i))
                    || (gemessen && lage + _grid.SpaltenBreite(i) >= links && lage <= rechts));
            if (zurBildSicht != _spaltenFenster[i])
            {
                _spaltenFenster[i] = zurBildSicht;
                geaendert = true;
            }
        }
        return geaendert;
    }

    private DataGridZeilenkoepfe? Zeilenkoepfe()
    {
        // Hidden headers are collapsed, not removed, and are reused when shown again.
        if (((_grid.HeadersVisibility & DataGridHeadersVisibility.Row) == 0))
        {
            if (_koepfe != null) _koepfe.Visibility = Visibility.Collapsed;
            return null;
        }
        if (_koepfe == null)
        {
            // Created lazily. It is added last, and Hole inserts rows before it.
            _koepfe = new DataGridZeilenkoepfe(_grid, this);
            AddVisualChild(_koepfe);
        }
        _koepfe.Visibility = Visibility.Visible;
        return _koepfe;
    }

    /// <summary>Der Zeilenindex unter einer Y des Bereichs — außerhalb des Inhalts <c>-1</c>.</summary>
    internal int ZeileBei(double y)
    {
        var py = y + _offY;
        return double.IsFinite(py) && py >= 0d && _karte.Anzahl > 0 && py < Math.Min(_karte.Gesamt, MaxHoehe) ? _karte.IndexBei(py) : -1;
    }

    /// <summary>Versatz zur Sicht und Höhe einer Zeile.</summary>
    internal (double Versatz, double Hoehe) ZeileLage(int zeile) => (_karte.Oben(zeile) - _offY, _karte.Hoehe(zeile));

    /// <summary>
    /// Syncs base height and row count before each use. Code that reads _karte directly relies on
    /// an earlier sync in the same layout pass.
    /// </summary>
    private Zeilenhoehen Karte()
    {
        _karte.Grundhoehe = _grid.ZeilenHoehe;
        _karte.Anzahl = _grid.ZeilenAnzahl;
        return _karte;
    }

    /// <summary>Zeilenbereich, der zu einem Versatz realisiert wird — die sichtbaren Zeilen und je zwei davor und danach.</summary>
    private void RealisierBereich(double offY, out int erste, out int von, out int bis)
    {
        // Example: rows 30 high, offset 45, viewport 100. The first row is 1, the last is 4 (top
        // 120), so the range is 0 to 6 inclusive. A last row whose top lies exactly at the bottom
        // edge is dropped.
        var zeilen = _karte.Anzahl;
        erste = zeilen == 0 ? 0 : _karte.IndexBei(offY);
        var letzte = zeilen == 0 ? -1L : _karte.IndexBei(offY + _vpH);
        if (letzte > erste && _karte.Oben((int)letzte) >= offY + _vpH) letzte--;
        letzte = Math.Min(letzte, erste + MaxSichtbareZeilen - 1);
        von = Math.Max(erste - 2, 0);
        bis = (int)Math.Min(letzte + 1 + 2, zeilen);
    }

    /// <summary>Beendet die Bearbeitung, wo die bearbeitete Zeile beim neuen Versatz nicht mehr realisiert wäre.</summary>
    private void PruefeBearbeitenBereich(double neuY)
    {
        var karte = Karte();
        RealisierBereich(Math.Clamp(neuY, 0d, Math.Max(Math.Min(karte.Gesamt, MaxHoehe) - _vpH, 0d)),
            out var erste, out var von, out var bis);
        var ort = _grid.BearbeiteteZeile;
        if (ort < von || ort >= bis)
            _grid.BearbeitenBeimWegrollen();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _grid.VerarbeiteEingang();
        var h = _hoehe = _grid.ZeilenHoehe;
        _vpB = verfuegbar.Width;
        // An unbounded height gets room for MaxSichtbareZeilen rows.
        _vpH = double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : h * MaxSichtbareZeilen;
        _links = Zeilenkoepfe()?.Breite() ?? 0d;
        var quelle = _grid.Quelle;
        // Heights are free with a NaN RowHeight, with possible details, or with groups. Fixed
        // heights discard an uneven map from an earlier free layout.
        var frei = double.IsNaN(_grid.RowHeight) || _grid.KannDetails || _grid.Gruppen != null;
        if (!frei && _karte.Ungleich) _karte.Leere();
        for (var lauf = 0; lauf < MaxLaeufe; lauf++)
        {
            MissLauf(quelle, h, frei, out var von, out var bis, out var anker, out var innen, out var amEnde);
            // Feste Zeilenhöhen ändern die Karte nicht: ein Lauf genügt.
            if (!frei) break;
            // Die Ankerzeile bleibt nach der Messung an ihrer Stelle, das Ende am Ende.
            var maxY = Math.Max(Math.Min(_karte.Gesamt, MaxHoehe) - _vpH, 0d);
            // Example: anchor row 10 at top 300 with 12 pixels scrolled into it. After measuring,
            // rows above it grow so it starts at 340, and the offset becomes 352.
            _offY = amEnde ? maxY : Math.Clamp(_karte.Oben(anker) + innen, 0d, maxY);
            if (_insBild >= 0 && _insBild < _karte.Anzahl)
            {
                var oben = _karte.Oben(_insBild);
                var unten = oben + _karte.Hoehe(_insBild);
                if (unten > _offY + _vpH) _offY = unten - _vpH;
                if (oben < _offY) _offY = oben;
                _offY = Math.Clamp(_offY, 0d, maxY);
            }
            RealisierBereich(_offY, out _, out var neuVon, out var neuBis);
            // Stops once the new offset realizes the same range. Otherwise another pass realizes
            // and measures the rows for it.
            if (neuVon == von && neuBis == bis) break;
        }
        // The keep-in-view request is consumed by this measure, whether it applied or not.
        _insBild = -1;
        DataGridZeilenkoepfe? koepfe = _koepfe;
        if (koepfe is { Visibility: Visibility.Visible })
        {
            koepfe.Measure(new Size(_links, _vpH));
            koepfe.ZeigeNummern(new Size(_links, _vpH));
        }
        InvalidateVisual();
        // Desired height is the viewport or, if smaller, the capped content height. An infinite
        // width reports the content plus headers.
        return new Size(double.IsFinite(_vpB) ? _vpB : _gesamtB + _links, Math.Min(_vpH, Math.Min(_karte.Gesamt, MaxHoehe)));
    }

    /// <summary>Ein Messlauf: realisiert die Zeilen zum aktuellen Versatz, bis die Quelle nichts Neues mehr meldet, verteilt die Spaltenbreiten und misst die Zeilen. Gibt den realisierten Bereich, die Ankerzeile mit Versatz in ihr und ob der Bereich am Ende stand zurück.</summary>
    private void MissLauf(Zeilenquelle quelle, double h, bool frei, out int von, out int bis, out int anker, out double innen, out bool amEnde)
    {
        von = bis = anker = 0;
        innen = 0d;
        amEnde = false;
        // The window result before realizing is kept, so a change from either computation triggers
        // column realization.
        var spaltenFenster = BerechneSpaltenFenster();
        for (var lauf = 0; lauf < MaxRunden; lauf++)
        {
            _neuGemeldet = false;
            var karte = Karte();
            var gesamt = Math.Min(karte.Gesamt, MaxHoehe);
            _offY = Math.Clamp(_offY, 0d, Math.Max(gesamt - _vpH, 0d));
            // Within half a pixel of the end counts as at end. Offset 0 never does, so short lists
            // keep their top.
            amEnde = _offY > 0d && _offY >= gesamt - _vpH - 0.5d;
            // Anchor row and the distance scrolled into it, which MeasureOverride uses to restore
            // the position.
            anker = karte.Anzahl == 0 ? 0 : karte.IndexBei(_offY);
            innen = _offY - karte.Oben(anker);
            RealisierBereich(_offY, out _, out von, out bis);
            if (_grid.IsEditing && (_grid.BearbeiteteZeile < von || _grid.BearbeiteteZeile >= bis))
                _grid.BearbeitenBeimWegrollen();
            // Exceptions from the source are passed to Anwendung.Melde and swallowed when it
            // returns true.
            try { quelle?.Fordere(von, bis); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
            // The forced range is taken and reset before realizing, so changes reported during the
            // round land in the next one.
            var zwangVon = _zwangVon;
            var zwangBis = _zwangBis;
            _zwangVon = int.MaxValue;
            _zwangBis = int.MinValue;
            Realisiere(quelle, von, bis, zwangVon, zwangBis);
            if (!_neuGemeldet) break;
        }
        // Widths are distributed after realizing, over the viewport minus the row headers.
        _grid.VerteileBreiten(_vpB - _links, _aktiv);
        if (BerechneSpaltenFenster() | spaltenFenster)
        {
            foreach (var zeile in _aktiv)
                if (zeile.RealisiereSpalten(zeigen: true)) ZeigeAuswahl(zeile);
        }
        _gesamtB = _grid.GesamtBreite;
        var breite = _grid.BreitenStand;
        // Free heights measure with infinite height, so each row reports its natural height, which
        // is stored in the map.
        var kind = new Size(_gesamtB, frei ? double.PositiveInfinity : h);
        for (var i = 0; i < _aktiv.Count; i++)
        {
            var zeile = _aktiv[i];
            // Rows are invalidated only when the grid's width stamp differs from the one they were
            // measured with.
            if (zeile.BreitenStand != breite) { zeile.BreitenStand = breite; zeile.InvalidateMeasure(); }
            zeile.Measure(kind);
            if (frei) _karte.Setze(zeile.Index, zeile.DesiredSize.Height);
        }
    }

    /// <summary>Bildet die Zeilen von <paramref name="von"/> bis <paramref name="bis"/>: vorhandene Zeilen werden weiterverwendet, die übrigen geparkt — außer der bearbeiteten Zeile, die gebildet bleibt.</summary>
    private void Realisiere(Zeilenquelle? quelle, int von, int bis, int zwangVon, int zwangBis)
    {
        _neu.Clear();
        // Only the edited row is held outside the range, and only while editing.
        var halte = _grid.IsEditing ? _grid.BearbeiteteZeile : -1;
        DataGridRow gehalten = null;
        void Weg(DataGridRow zeile)
        {
            if (zeile.Index == halte && halte >= 0)
            {
                gehalten = zeile;
                return;
            }
            Parke(zeile);
        }
        var a = 0;
        // Both lists are ascending, so rows before von are trimmed from the front and rows at or
        // after bis from the back, and the rest are merged by index.
        var b = _aktiv.Count;
        while (a < b && _aktiv[a].Index < von) Weg(_aktiv[a++]);
        while (b > a && _aktiv[b - 1].Index >= bis) Weg(_aktiv[--b]);
        try
        {
            // Caps the rows created per call at MaxSichtbareZeilen plus 4.
            for (var i = von; i < bis && _neu.Count < MaxSichtbareZeilen + 4; i++)
            {
                while (a < b && _aktiv[a].Index < i) Weg(_aktiv[a++]);
                // Reuses the realized row with this index or takes a parked or new one.
                var zeile = a < b && _aktiv[a].Index == i ? _aktiv[a++] : Hole();
                _neu.Add(zeile);
                object? element = null;
                var zustand = quelle is null ? ZeilenZustand.Fehlt : quelle.Zustand(i, out element);
                // Rows in the forced range are shown again even when their index is unchanged.
                zeile.Zeige(i, zustand, element, zwangVon <= i && i < zwangBis);
                ZeigeAuswahl(zeile);
            }
        }
        finally
        {
            while (a < b) Weg(_aktiv[a++]);
            // In finally, so even a failing row leaves consistent lists. The held row is placed
            // before or after the range, which keeps the order ascending.
            if (gehalten != null) _neu.Insert(halte < von ? 0 : _neu.Count, gehalten);
            (_aktiv, _neu) = (_neu, _aktiv);
            _neu.Clear();
        }
        // Nur wenige geparkte Zeilen bleiben im Visual-Baum.
        var obergrenze = _aktiv.Count + 4 + 4;
        while (_frei.Count > 0 && _aktiv.Count + _frei.Count > obergrenze)
        {
            RemoveVisualChild(_frei.Peek());
            _frei.Pop();
        }
    }

    private DataGridRow Hole()
    {
        // Parked rows are reused before new ones are created.
        if (_frei.Count > 0)
        {
            var zeile = _frei.Pop();
            zeile.Visibility = Visibility.Visible;
            return zeile;
        }
        var neu = new DataGridRow(_grid) { Zeilenbereich = this };
        // Die Zeilenköpfe bleiben das letzte Kind und liegen so über den Zeilen.
        if (_koepfe == null) AddVisualChild(neu);
        else InsertVisualChild(VisualChildrenCount - 1, neu);
        return neu;
    }

    private void Parke(DataGridRow zeile)
    {
        // Collapsed before it is pushed, then the row releases its own state.
        zeile.Visibility = Visibility.Collapsed;
        _frei.Push(zeile);
        zeile.Parke();
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Viewport taken from the final size, so later scroll clamps use it.
        _vpB = endgroesse.Width;
        _vpH = endgroesse.Height;
        try
        {
            return OrdneAn(endgroesse);
        }
        finally
        {
            // In finally, so the grid is notified even if arranging throws.
            _grid.NachZeilenAnordnen();
        }
    }

    private Size OrdneAn(Size endgroesse)
    {
        // The width may have shrunk since the last scroll, so the offset is clamped again before
        // the headers are aligned.
        _offX = Math.Clamp(_offX, 0d, Math.Max(_gesamtB + _links - _vpB, 0d));
        _grid.SetzeKopfVersatz(_offX - _links, _links);
        for (var i = 0; i < _aktiv.Count; i++)
        {
            var zeile = _aktiv[i];
            // Example: headers 40, offset 100, row top 600, vertical offset 550 puts the row at x
            // -60, y 50, as wide as all columns.
            zeile.Arrange(new Rect(_links - _offX, _karte.Oben(zeile.Index) - _offY, _gesamtB, _karte.Hoehe(zeile.Index)));
        }
        var koepfe = _koepfe;
        if (koepfe is { Visibility: Visibility.Visible })
            koepfe.Arrange(new Rect(0, 0, _links, endgroesse.Height));
        // The extent includes the header width, matching the horizontal clamp in Offset.
        var gesamtH = Gesamthoehe();
        ExtentSize = new Size(_gesamtB + _links, gesamtH);
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        var linien = _grid.GridLinesVisibility;
        var zeilenHintergrund = _grid.RowBackground;
        var abwechselnd = _grid.AlternatingRowBackground
                          ?? FindResource<Brush>(ThemeFarben.GitterZeileAbwechselnd);
        // Settings All and Horizontal draw row lines; All and Vertical draw column lines.
        var horizontal = linien == DataGridGridLinesVisibility.Horizontal || linien == DataGridGridLinesVisibility.All;
        var vertikal = linien is DataGridGridLinesVisibility.Vertical or DataGridGridLinesVisibility.All;
        var linie = horizontal ? _grid.LinienPinsel(true) : null;
        var auswahl = _grid.Auswahl;
        var gewaehlt = FindResource<Brush>(ThemeFarben.ZeileGewaehlt) ?? AuswahlPinsel;
        var gewaehltUeber = FindResource<Brush>(ThemeFarben.ZeileGewaehltUeber) ?? gewaehlt;
        var ueber = FindResource<Brush>(ThemeFarben.ZeileUeber);
        for (var i = 0; i < _aktiv.Count; i++)
        {
            var zeile = _aktiv[i];
            var y = _karte.Oben(zeile.Index) - _offY;
            var h = _karte.Hoehe(zeile.Index);
            // Rows fully outside the bounds are skipped.
            if (y + h <= 0d || y >= hoehe) continue;
            // Odd indices use the alternating brush when one is available, otherwise the row
            // background.
            var hintergrund = (zeile.Index & 1) == 1 && abwechselnd != null ? abwechselnd : zeilenHintergrund;
            if (hintergrund != null)
                dc.DrawRectangle(hintergrund, null, new Rect(0, y, breite, h));
            var hover = zeile.IsPointerOver;
            // Im Zellmodus werden nur die gewählten Zellen markiert, sonst die ganze Zeile.
            if (_grid.Zellmodus)
                ZeichneZellen(dc, zeile.Index, y, ZellenHoehe(zeile, h), hover ? gewaehltUeber : gewaehlt);
            else if (auswahl.IstAusgewaehlt(zeile.Index))
                dc.DrawRectangle(hover ? gewaehltUeber : gewaehlt, null, new Rect(0, y, breite, h));
            else if (hover && ueber != null)
                dc.DrawRectangle(ueber, null, new Rect(0, y, breite, h));
            // The line covers the row's last pixel row.
            if (linie != null)
                dc.DrawRectangle(linie, null, new Rect(0, y + h - 1d, breite, 1d));
        }
        if (vertikal)
        {
            var linienPinsel = _grid.LinienPinsel(false);
            for (var i = 0; i < _grid.Columns.Count; i++)
            {
                if (_grid.SpaltenBreite(i) <= 0d) continue;
                // The line sits on the column's last pixel. It is skipped where it is hidden under
                // frozen columns or beyond the width.
                var kante = BildX(i) + _grid.SpaltenBreite(i) - 1d;
                if (kante < Kante(i) || kante >= breite) continue;
                dc.DrawRectangle(linienPinsel, null, new Rect(kante, 0, 1d, hoehe));
            }
        }
        // The frame is drawn last, over backgrounds and lines.
        ZeichneAktuelleZelle(dc, gewaehlt);
    }

    /// <summary>Zeichnet die gewählten Zellen einer Zeile — jede nur rechts ihrer Kante.</summary>
    private void ZeichneZellen(DrawingContext dc, int zeile, double y, double h, Brush pinsel)
    {
        var bereiche = _grid.SelectedCells;
        for (var i = 0; i < bereiche.Count; i++)
        {
            var bereich = bereiche[i];
            // Ranges have exclusive ends and store display positions, which are mapped to column
            // indices. Zero-width or unmapped positions are skipped.
            if (zeile < bereich.VonZeile || zeile >= bereich.BisZeile) continue;
            for (var stelle = bereich.VonStelle; stelle < bereich.BisStelle; stelle++)
            {
                var spalte = _grid.SpalteAnStelle(stelle);
                if (spalte < 0 || _grid.SpaltenBreite(spalte) <= 0d) continue;
                var lage = BildX(spalte);
                var rechts = lage + _grid.SpaltenBreite(spalte);
                // Clipped at the column's drawing edge, so scrolled cells do not paint over frozen
                // columns.
                lage = Math.Max(lage, Kante(spalte));
                if (rechts <= lage) continue;
                dc.DrawRectangle(pinsel, null, new Rect(lage, y, rechts - lage, h));
            }
        }
    }

    /// <summary>Zeichnet den Rahmen der aktuellen Zelle, wenn das Gitter den Fokus hat. Auf einer gewählten Zelle in Akzentfarbe nimmt der Rahmen die Textfarbe gewählter Zeilen.</summary>
    private void ZeichneAktuelleZelle(DrawingContext dc, Brush? gewaehlt)
    {
        var zeile = _grid.Auswahl.Aktuell;
        var spalte = _grid.AktuelleSpalte;
        if (zeile < 0 || spalte == null || !_grid.IsFocused) return;
        var spalteIndex = _grid.Columns.IndexOf(spalte);
        // Columns 2 pixels wide or less get no frame, and neither do rows beyond the map.
        if (spalteIndex < 0 || _grid.SpaltenBreite(spalteIndex) <= 2d) return;
        if (zeile >= _karte.Anzahl) return;
        var x = BildX(spalteIndex);
        var breite = _grid.SpaltenBreite(spalteIndex);
        var y = _karte.Oben(zeile) - _offY;
        var h = _karte.Hoehe(zeile);
        foreach (var aktiveZeile in _aktiv)
        {
            if (aktiveZeile.Index != zeile) continue;
            var kopf = aktiveZeile.KopfHoehe;
            y += kopf;
            // The frame skips the row header and, with details shown, the detail area.
            h = ZellenHoehe(aktiveZeile, h - kopf);
        }
        // A frame partly under the frozen area is not drawn at all.
        if (x < Kante(spalteIndex)) return;
        if (y + h <= 0d || y >= Bounds.Height) return;
        var kante = FindResource<Brush>(ThemeFarben.FokusAussen) ?? AktuellPinsel;
        // On a selected cell, the frame switches to the selected-row text color when the selection
        // brush matches the accent color.
        if (_grid.IstZelleGewaehlt(zeile, spalte) && gewaehlt is SolidColorBrush sa
            && FindResource<Brush>(ThemeFarben.Akzent) is SolidColorBrush aa
            && sa.Color == aa.Color)
            kante = FindResource<Brush>(ThemeFarben.ZeileGewaehltText) ?? kante;
        var dicke = FindResource<double>(ThemeMasse.FokusDicke, 1d);
        // Thickness is kept between 1 and 2. Example: a cell 3 wide with thickness 2 falls back to
        // 1, since 3 is not more than 4.
        dicke = double.IsFinite(dicke) ? Math.Clamp(dicke, 1d, 2d) : 1d;
        if (breite <= 2 * dicke || h <= 2 * dicke) dicke = 1d;
        // Top, bottom, then the left and right sides between them, so the corners are not drawn
        // twice.
        dc.DrawRectangle(kante, null, new Rect(x, y, breite, dicke));
        dc.DrawRectangle(kante, null, new Rect(x, y + h - dicke, breite, dicke));
        dc.DrawRectangle(kante, null, new Rect(x, y + dicke, dicke, h - 2 * dicke));
        dc.DrawRectangle(kante, null, new Rect(x + breite - dicke, y + dicke, dicke, h - 2 * dicke));
    }

    private void Erzwinge(int von, int bis)
    {
        // Unions ranges with their gap. Example: 10 to 15 then 3 to 5 gives 3 to 15.
        _zwangVon = Math.Min(_zwangVon, von);
        _zwangBis = Math.Max(_zwangBis, bis);
    }

    /// <summary>
    /// Row and column of a press that may become a row drag.
    /// </summary>
    private readonly record struct ZeilenZug(int Zeile, int Spalte);
}

/*
 * Draws the column header strip of a DataGrid, with an optional row of filter text boxes below it
 * and a corner block over the row-header area. Verbinde makes the grid's header widgets and filter
 * boxes visual children. Measure takes the tallest header, or a fixed height, plus the tallest
 * filter box. Arrange keeps frozen columns in place, moves scrolling ones with the offset and
 * clips them at the frozen edge. Class-level preview pointer handlers drive one gesture at a time
 * (resize, press, or drag to reorder) through shared fields that Beende resets.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine kopflose <see cref="TabellenDarstellung"/> blendet die Kopfzeile des <see cref="DataGrid"/> aus.
/// <see cref="DataGrid"/> bringt seine Spaltenbreite allerdings nicht ohne Kopfwidget mit. Also liegt die
/// Kopfzeile in der Darstellung selbst – sie ist dann natuerlicher Bestandteil der ungeschnittenen Hoehe,
/// und <see cref="TabellenDarstellung.RumpfBeschneidung"/> sorgt dafuer, dass der Kopf nicht wegrutscht.
/// Sie tastet selbst nach Treffern.
/// </summary>
internal sealed class DataGridKopfzeile : FrameworkElement
{
    /// <summary>
    /// Fallback colour of the drag mark, used when the theme has no accent brush.
    /// </summary>
    private static readonly SolidColorBrush MarkenPinsel = new(Color.FromRgb(0, 120, 215));

    /// <summary>
    /// Height of the header band from the last measure; arrange, hit testing and the mark read it,
    /// and the filter row starts at this y.
    /// </summary>
    private double _kopfHoehe;
    /// <summary>
    /// Insertion mark shown during a header drag; it is kept out of hit testing.
    /// </summary>
    private readonly Border _marke = new() { Background = MarkenPinsel, Width = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    // Eine Filterzeile gibt es nur mit `ShowFilterRow`.
    private readonly Dictionary<DataGridColumn, TextBox> _felder = [];
    /// <summary>
    /// True while ZeigeFilter writes a box's text, so the TextChanged handler does not write the
    /// same text back into the column.
    /// </summary>
    private bool _setztFilter;
    // Die Ecke ueber dem Zeilenkopfbereich; sie scrollt nicht mit und ist ohne Zeilenkoepfe verborgen.
    private readonly Border _ecke = new() { Visibility = Visibility.Collapsed };

    /// <summary>
    /// Null until Verbinde; every entry point checks it first.
    /// </summary>
    private DataGrid _grid;
    /// <summary>
    /// Horizontal scroll offset; it is subtracted from the position of scrolling columns only.
    /// </summary>
    private double _versatz;
    /// <summary>
    /// Width of the row-header area at the left; frozen columns start after it and the corner
    /// covers it.
    /// </summary>
    private double _links;
    /// <summary>
    /// Id of the captured pointer, or null when no gesture runs; a second press while it is set is
    /// ignored.
    /// </summary>
    private uint? _zeiger;
    private Modus _modus;
    /// <summary>
    /// Column being resized or pressed, -1 when none.
    /// </summary>
    private int _spalte = -1;
    /// <summary>
    /// Target display position during a drag, counted as the number of other columns whose midpoint
    /// lies left of the pointer.
    /// </summary>
    private int _ziel;
    /// <summary>
    /// The resize width is _startBreite + (current x − _startX).
    /// </summary>
    private double _startX;
    private double _startBreite;
    /// <summary>
    /// The mark's x in unscrolled column coordinates; arrange subtracts the offset.
    /// </summary>
    private double _markeX;
    /// <summary>
    /// Keys held at press time; Shift is forwarded to the header click on release.
    /// </summary>
    private ModifierKeys _tasten;
    private DataGridColumnHeader _gedrueckt;
    /// <summary>
    /// Column, time and place of the last edge press, kept for double-click detection.
    /// </summary>
    private int _kanteSpalte = -1;
    private long _kanteZeit;
    private Point _kanteLage;

    static DataGridKopfzeile()
    {
        // Each handler casts the sender and forwards to the instance method.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DataGridKopfzeile), PreviewPointerPressedEvent, (s, e) => ((DataGridKopfzeile)s).VorDruecken(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DataGridKopfzeile), PreviewPointerMovedEvent, (s, e) => ((DataGridKopfzeile)s).VorBewegen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DataGridKopfzeile), PreviewPointerReleasedEvent, (s, e) => ((DataGridKopfzeile)s).VorLoslassen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DataGridKopfzeile), PointerCaptureLostEvent, (s, e) => ((DataGridKopfzeile)s).FangVerloren(e), false);
    }

    /// <summary>
    /// Headers that are scrolled partly out of view must not draw outside the strip.
    /// </summary>
    public DataGridKopfzeile() => ClipToBounds = true;

    // Die Spaltenkoepfe sind Kinder und zeichnen sich selbst; diese Zeichnung ergaenzt ihnen nur
    // Hintergrund und Trennlinie.
    protected override void OnRender(DrawingContext dc)
    {
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        // Nothing is drawn for an empty or collapsed size.
        if (breite <= 0 || hoehe <= 0)
        {
            return;
        }
        if (FindResource<Brush>(ThemeFarben.GitterKopf) is { } grund)
        {
            dc.DrawRectangle(grund, null, new Rect(0, 0, breite, hoehe));
        }

        // Die Trennlinie ist ein Haarstrich am unteren Rand.
        if (hoehe > 1 && FindResource<Brush>(ThemeFarben.GitterLinie) is { } linie)
        {
            // Drawn only when the strip is taller than one pixel, so the line never covers the
            // whole strip.
            dc.DrawRectangle(linie, null, new Rect(0, hoehe - 1, breite, 1));
        }
    }

    public void Verbinde(DataGrid grid)
    {
        // The grid is set before Beende so that a running gesture ends against the new grid.
        _grid = grid;
        Beende();
        while (VisualChildrenCount > 0)
        {
            // Children are removed from the last index down.
            RemoveVisualChild(GetVisualChild(VisualChildrenCount - 1));
        }
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            if (grid.Columns[i].Kopf is { } kopf)
            {
                // Any value other than Visible becomes Collapsed.
                kopf.Visibility = grid.Columns[i].Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                AddVisualChild(kopf);
            }
        }
        // Filterfelder gibt es nur mit `ShowFilterRow`; bestehende Felder werden wiederverwendet.
        var bestehend = new Dictionary<DataGridColumn, TextBox>(_felder);
        _felder.Clear();
        if (grid.ShowFilterRow)
        {
            foreach (var spalte in grid.Columns)
            {
                var feld = bestehend.GetValueOrDefault(spalte) ?? NeuesFeld(spalte);
                feld.Automation.Name = $"Filter {spalte.Header}";
                feld.Visibility = spalte.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                _felder[spalte] = feld;
                // This runs after the box is stored in _felder, because ZeigeFilter looks the box
                // up there.
                ZeigeFilter(spalte);
                AddVisualChild(feld);
            }
        }
        // The corner and the mark are added after all headers and boxes.
        AddVisualChild(_ecke);
        AddVisualChild(_marke);
        InvalidateMeasure();
    }

    // Der Eingabewechsel schreibt den Filter in die Spalte.
    private TextBox NeuesFeld(DataGridColumn spalte)
    {
        var feld = new TextBox { MinHeight = 0, Padding = new Thickness(2, 0, 2, 0) };
        // The handler captures this column and box, so each box writes only into its own column.
        feld.TextChanged += delegate
        {
            if (!_setztFilter)
            {
                spalte.FilterText = feld.Text;
            }
        };
        return feld;
    }

    // Der Filter darf sich von ausserhalb aendern; das Feld schreibt ihn nicht zurueck, solange es ihn
    // selber setzt.
    public void ZeigeFilter(DataGridColumn spalte)
    {
        if (!_felder.TryGetValue(spalte, out var feld))
        {
            return;
        }
        // A null filter appears as an empty box.
        var text = spalte.FilterText ?? "";
        _setztFilter = true;
        // The finally block clears the flag even if setting the text throws.
        try
        {
            feld.Text = text;
        }
        finally
        {
            _setztFilter = false;
        }
    }

    public IReadOnlyDictionary<DataGridColumn, TextBox> Filterfelder => _felder;

    /// <summary>
    /// Die Stelle einer Spalte im Kopf. Eine eingefrorene bleibt stehen, eine scrollende wandert mit.
    /// </summary>
    private double KopfX(int i) => _grid.IstEingefroren(i) ? _links + _grid.SpaltenLage(i) : _grid.SpaltenLage(i) - _versatz;

    // Links sitzen eingefrorene Spalten, die der Waagerechtversatz nicht erreicht.
    public void SetzeVersatz(double versatz, double links)
    {
        // Unchanged values skip the re-arrange.
        if (versatz == _versatz && links == _links)
        {
            return;
        }
        _versatz = versatz;
        _links = links;
        InvalidateArrange();
    }

    public double NatuerlicheBreite(int index)
    {
        // The uint cast also rejects negative indexes. Out-of-range indexes, columns without a
        // header, and headers not parented here give 0.
        if (_grid is null || (uint)index >= (uint)_grid.Columns.Count || _grid.Columns[index].Kopf is not { } kopf)
        {
            return 0;
        }
        if (kopf.VisualParent != this)
        {
            return 0;
        }
        // Measured with unlimited space, so the result is the width the header would like.
        kopf.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return kopf.DesiredSize.Width;
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        if (_grid is null)
        {
            return default;
        }
        // Die Kopfhoehe ist die laengste Ueberschrift.
        var hoehe = 0.0;
        for (var i = 0; i < _grid.Columns.Count; i++)
        {
            // Only headers parented by this strip count; others would not be arranged here.
            if (_grid.Columns[i].Kopf is { } kopf && kopf.VisualParent == this)
            {
                kopf.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                hoehe = Math.Max(hoehe, kopf.DesiredSize.Height);
            }
        }
        // Eine feste `ColumnHeaderHeight` ersetzt die gemessene Hoehe.
        if (!double.IsNaN(_grid.ColumnHeaderHeight))
        {
            hoehe = _grid.ColumnHeaderHeight;
        }
        _kopfHoehe = hoehe;
        _marke.Measure(new Size(2, hoehe));
        var filterHoehe = 0.0;
        // Example: headers 22 and 26 tall and boxes 20 tall give a desired height of 46. Without
        // boxes the filter height stays 0.
        foreach (var feld in _felder.Values)
        {
            feld.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            filterHoehe = Math.Max(filterHoehe, feld.DesiredSize.Height);
        }
        // Bei unendlicher Breite gilt die Gesamtbreite der Spalten.
        return new Size(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : _grid.GesamtBreite, hoehe + filterHoehe);
    }

    // Jede Kopfdarstellung wird an ihre Stelle gelegt und auf ihre Sichtbarkeit geschnitten.
    protected override Size ArrangeOverride(Size endgroesse)
    {
        if (_grid is null)
        {
            return endgroesse;
        }
        var frostEnde = _grid.FrostBreite;
        for (var i = 0; i < _grid.Columns.Count; i++)
        {
            if (_grid.Columns[i].Kopf is not { } kopf || kopf.VisualParent != this)
            {
                continue;
            }
            // Example: with _links 30, a frozen column at position 0 sits at 30. With offset 50, a
            // scrolling column at position 200 sits at 150.
            var x = KopfX(i);
            var breite = _grid.SpaltenBreite(i);
            // Wie bei der Zelle nur rechts des eingefrorenen Randes.
            var links = !_grid.IstEingefroren(i) && frostEnde > 0 ? _links + frostEnde - x : 0;
            // links is how far the column starts under the frozen area's right edge. Example:
            // _links 30, frozen width 100, x 110 gives 20. It is negative when the column starts
            // further right.
            kopf.Arrange(new Rect(x, 0, breite, _kopfHoehe));
            DataGrid.Beschneide(kopf, links, breite, _kopfHoehe);
            // Das Filterfeld liegt unter dem Kopf seiner Spalte und wird ebenso beschnitten.
            if (_felder.TryGetValue(_grid.Columns[i], out var feld))
            {
                // The box gets whatever height is left below the header band, never less than 0.
                var feldHoehe = Math.Max(0, endgroesse.Height - _kopfHoehe);
                feld.Arrange(new Rect(x, _kopfHoehe, breite, feldHoehe));
                DataGrid.Beschneide(feld, links, breite, feldHoehe);
            }
        }
        if (_modus == Modus.Ziehen)
        {
            // Shifted by −1 so the 2-pixel mark is centred on the column boundary.
            _marke.Arrange(new Rect(_markeX - _versatz - 1, 0, 2, _kopfHoehe));
        }
        // The corner shows only when there is a row-header area.
        _ecke.Visibility = _links > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_links > 0)
        {
            // Brush fallbacks: theme colour, then grid background, then the row-header default.
            _ecke.Background = FindResource<Brush>(ThemeFarben.GitterKopf) ?? _grid.Background ?? DataGridZeilenkoepfe.Grund;
            _ecke.BorderBrush = FindResource<Brush>(ThemeFarben.GitterLinie) ?? DataGridZeilenkoepfe.Linie;
            _ecke.BorderThickness = new Thickness(0, 0, 1, 1);
            _ecke.Measure(new Size(_links, endgroesse.Height));
            _ecke.Arrange(new Rect(0, 0, _links, endgroesse.Height));
        }
        return endgroesse;
    }

    // Die Spalte, deren rechte Kante innerhalb des Griffs liegt, sonst -1. Bei mehreren gewinnt die
    // naechste, bei gleichem Abstand die spaetere.
    private int KanteBei(Point p)
    {
        var grid = _grid;
        // A hit needs resizing enabled, a finite x right of the row-header area, and y inside the
        // header band.
        if (grid is null || !grid.CanUserResizeColumns || !double.IsFinite(p.X) || p.X < _links || p.Y < 0 || p.Y >= _kopfHoehe)
        {
            return -1;
        }
        var ziel = -1;
        // The grip reaches 4 pixels on each side of an edge. Because the test is <=, a later edge
        // at equal distance replaces an earlier one. Example: edges at 100 and 103 and pointer at
        // 102 give distances 2 and 1, so the second edge wins.
        var ziels = 4.0;
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            var breite = grid.SpaltenBreite(i);
            // Hidden (zero-width) and non-resizable columns have no grip.
            if (breite <= 0 || !grid.Columns[i].CanUserResize)
            {
                continue;
            }
            var kante = KopfX(i) + breite;
            // Die Kante einer scrollenden Spalte unter dem eingefrorenen Rand ist verdeckt.
            if (!grid.IstEingefroren(i) && kante < _links + grid.FrostBreite)
            {
                continue;
            }
            var abstand = Math.Abs(p.X - kante);
            if (abstand <= ziels)
            {
                (ziels, ziel) = (abstand, i);
            }
        }
        return ziel;
    }

    private int KopfBei(double x)
    {
        var grid = _grid;
        if (grid is null || !double.IsFinite(x) || x < 0 || x > Bounds.Width)
        {
            return -1;
        }
        // Converts to column coordinates: inside the frozen area _links is subtracted, otherwise
        // the offset is added. Example: _links 30, frozen width 100, offset 50: x 80 becomes 50, x
        // 200 becomes 250.
        x = x - _links < grid.FrostBreite ? x - _links : x + _versatz;
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            var links = grid.SpaltenLage(i);
            var breite = grid.SpaltenBreite(i);
            // Returns the first column whose half-open range [position, position+width) contains
            // x.
            if (breite > 0 && x >= links && x < links + breite)
            {
                return i;
            }
        }
        return -1;
    }

    // Die Zeigereingaben laufen ueber die Kopfzeile.
    private void VorDruecken(PointerEventArgs e)
    {
        var grid = _grid;
        if (grid is null || _zeiger is not null || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }
        var p = e.PositionIn(this);
        // Presses in the filter row are left to the text boxes.
        if (p.Y >= _kopfHoehe)
        {
            return;
        }
        // Der nicht scrollende Bereich ueber den Zeilenkoepfen gehoert der Ecke.
        if (p.X < _links)
        {
            grid.KlickeEcke();
            e.Handled = true;
            return;
        }
        // An edge takes priority; a header is looked up only when no edge is in reach.
        var kante = KanteBei(p);
        var spalte = kante >= 0 ? -1 : KopfBei(p.X);
        if (kante < 0 && spalte < 0)
        {
            return;
        }
        e.Handled = true;
        if (kante >= 0)
        {
            // Doppelklick auf eine Kante: Spalte gleich, zweiter innerhalb 500 ms, Lage innerhalb
            // 4 Pixeln. Dann wird die Spalte neu gemessen.
            var hx = Math.Abs(p.X - _kanteLage.X);
            // Example: an edge press at time 1000 and x 100, then a second on the same edge at
            // 1300 and x 102, re-measures the column. Clearing _kanteSpalte makes a third press
            // start fresh. A negative time difference never counts.
            var hy = Math.Abs(p.Y - _kanteLage.Y);
            var zweiter = e.Zeit - _kanteZeit;
            if (_kanteSpalte == kante && zweiter is >= 0 and <= 500 && hx <= 4 && hy <= 4)
            {
                _kanteSpalte = -1;
                grid.MesseSpalteNeu(kante);
                return;
            }
            (_kanteSpalte, _kanteZeit, _kanteLage) = (kante, e.Zeit, p);
        }
        else
        {
            // A header press breaks an edge double click.
            _kanteSpalte = -1;
        }
        // If capture fails, no gesture starts, although the press stays handled.
        if (!CapturePointer(e.ZeigerId))
        {
            return;
        }
        _zeiger = e.ZeigerId;
        var (modus, spalte2, startX, tasten) = (kante >= 0 ? Modus.Breite : Modus.Kopf, kante >= 0 ? kante : spalte, p.X, e.Modifikatoren);
        _modus = modus;
        _spalte = spalte2;
        _startX = startX;
        _tasten = tasten;
        // The start width matters only for resizing.
        _startBreite = kante >= 0 ? grid.SpaltenBreite(kante) : 0;
        if (kante >= 0)
        {
            Cursor = Cursors.SizeWE;
            return;
        }
        if (grid.Columns[spalte].Kopf is { } kopf)
        {
            _gedrueckt = kopf;
            // The header stays shown as pressed until Beende.
            kopf.Gedrueckt(true);
        }
    }

    private void VorBewegen(PointerEventArgs e)
    {
        var grid = _grid;
        if (grid is null)
        {
            return;
        }
        var p = e.PositionIn(this);
        if (_zeiger is null)
        {
            // Without a gesture, moving only updates the resize cursor over edges.
            Cursor = KanteBei(p) >= 0 ? Cursors.SizeWE : null;
            return;
        }
        // Moves of other pointers are ignored during a gesture.
        if (_zeiger != e.ZeigerId || !double.IsFinite(p.X))
        {
            return;
        }
        e.Handled = true;
        if (_modus == Modus.Breite)
        {
            // Example: start width 80, pressed at 300, now at 320, so the requested width is 100.
            grid.ZieheBreite(_spalte, _startBreite + (p.X - _startX));
            return;
        }
        // A drag starts only after more than 6 pixels of horizontal travel, and only if the grid
        // and the column allow reordering. Otherwise the mode stays Kopf and the release may still
        // click.
        if (_modus == Modus.Kopf && Math.Abs(p.X - _startX) > 6 && grid.CanUserReorderColumns && grid.Columns[_spalte].CanUserReorder)
        {
            _modus = Modus.Ziehen;
            _marke.Background = FindResource<Brush>(ThemeFarben.Akzent) ?? MarkenPinsel;
            _marke.Visibility = Visibility.Visible;
        }
        if (_modus != Modus.Ziehen)
        {
            return;
        }
        // Walks the columns in display order, skipping the dragged one. Example: other columns at
        // 0–100 and 100–200 and ds 160 pass both midpoints (50 and 150), so ziel is 2 and the mark
        // goes to 200.
        var ds = p.X + _versatz;
        var ziel = 0;
        var markeX = 0.0;
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            var sp = grid.SpalteAnStelle(i);
            if (sp < 0 || sp == _spalte)
            {
                continue;
            }
            var links = grid.SpaltenLage(sp);
            var breite = grid.SpaltenBreite(sp);
            if (ds <= links + breite / 2)
            {
                continue;
            }
            ziel++;
            markeX = links + breite;
        }
        // Re-arranges only when the target or the mark position changed.
        if (ziel == _ziel && markeX == _markeX)
        {
            return;
        }
        _ziel = ziel;
        _markeX = markeX;
        InvalidateArrange();
    }

    private void VorLoslassen(PointerEventArgs e)
    {
        var grid = _grid;
        // Only the left-button release of the captured pointer ends a gesture.
        if (grid is null || _zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }
        e.Handled = true;
        var p = e.PositionIn(this);
        // Beende setzt die Modus-Felder zurueck; darum werden sie vorher gesichert.
        (var modus, var spalte, var ziel, var tasten) = (_modus, _spalte, _ziel, _tasten);
        Beende();
        ReleasePointerCapture(e.ZeigerId);
        // The uint check also rejects -1.
        if ((uint)spalte >= (uint)grid.Columns.Count)
        {
            return;
        }
        if (modus == Modus.Ziehen)
        {
            // The column moves to the position counted during the last move.
            grid.VerschiebeSpalte(grid.Columns[spalte], ziel);
            return;
        }
        // A click fires only if the release is still over the pressed header. Shift from press
        // time sets Umschalt, and the finally block resets it.
        if (modus == Modus.Kopf && KopfBei(p.X) == spalte && grid.Columns[spalte].Kopf is { } kopf)
        {
            kopf.Umschalt = (tasten & ModifierKeys.Shift) != 0;
            try
            {
                kopf.KlickeDurchAutomation();
            }
            finally
            {
                kopf.Umschalt = false;
            }
        }
    }

    private void FangVerloren(PointerEventArgs e)
    {
        // A lost capture ends the gesture without moving or clicking.
        if (_zeiger == e.ZeigerId)
        {
            Beende();
        }
    }

    private void Beende()
    {
        // Read before the mode is reset, to know whether the mark must be hidden.
        var ziehend = _modus == Modus.Ziehen;
        _gedrueckt?.Gedrueckt(false);
        _gedrueckt = null;
        (_zeiger, _modus, _spalte, _ziel) = (null, Modus.Keiner, -1, 0);
        Cursor = null;
        // A re-arrange is needed only when a drag ran or the mark is still visible.
        if (!ziehend && _marke.Visibility == Visibility.Collapsed)
        {
            return;
        }
        _marke.Visibility = Visibility.Collapsed;
        InvalidateArrange();
    }

    private enum Modus : byte { Keiner, Breite, Kopf, Ziehen }
}

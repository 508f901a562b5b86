/*
 * Shows one item of a grid as a row of cells, with optional group headers above the cells and an
 * optional details area below them. Zeige stores index, load state and item, sizes the per-column
 * cell array, creates or removes cells according to which columns the row area wants realized,
 * subscribes to the item's PropertyChanged through a weak listener, and pushes values into the
 * cells. Change notifications that arrive off the grid's thread are posted back to it and merged
 * through a pending flag. Parke detaches a row for reuse. Measure and arrange stack headers, cells
 * and details vertically, and frozen columns stay fixed while the others scroll beneath them.
 */
using System.ComponentModel;

using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Stellt eine Zeile eines <see cref="DataGrid"/> bereit.
/// </summary>
public sealed class DataGridRow : Control
{
    /// <summary>
    /// A change of selection asks the owning row area to repaint; nothing happens while the row is
    /// not attached to one.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IsSelectedPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridRow, bool>(nameof(IsSelected),
            new PropertyMetadata<bool>(false)
            {
                Geaendert = static (o, _, _) =>
                {
                    ((DataGridRow)o).Zeilenbereich?.InvalidateVisual();
                },
            });

    /// <summary>Identifiziert die <see cref="IsSelected"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<bool> IsSelectedProperty = IsSelectedPropertyKey.Property;

    /// <summary>
    /// Zeige sets this to index &amp; 1, so even rows get 0 and odd rows get 1 (index 5 gives 1).
    /// </summary>
    private static readonly WellavikPropertyKey<int> AlternationIndexPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridRow, int>(nameof(AlternationIndex), new PropertyMetadata<int>(0));

    /// <summary>Identifiziert die <see cref="AlternationIndex"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<int> AlternationIndexProperty = AlternationIndexPropertyKey.Property;

    static DataGridRow()
    {
        // Rows themselves take no keyboard focus and are skipped by tab navigation.
        FocusableProperty.OverrideMetadata(typeof(DataGridRow), false);
        IsTabStopProperty.OverrideMetadata(typeof(DataGridRow), false);
    }

    /// <summary>Der Index der Zeile; <c>-1</c>, wenn der Zeile kein Element zugewiesen ist.</summary>
    public int Index { get; private set; } = -1;

    /// <summary>
    /// Starts at -1, and LeereZellen sets it back to -1; this class never reads it.
    /// </summary>
    internal int BreitenStand { get; set; } = -1;

    /// <summary>
    /// Slot i belongs to the grid column at position i and is null where that column has no
    /// realized cell; ErgaenzeZellen keeps the length equal to the column count.
    /// </summary>
    private DataGridCell?[] _zellen = [];
    /// <summary>
    /// The non-null entries of _zellen in column order, rebuilt whenever RealisiereSpalten changes
    /// the set of cells; exposed as Cells.
    /// </summary>
    private readonly List<DataGridCell> _angelegt = [];

    private readonly DataGrid _grid;

    /// <summary>
    /// Created once from a weakly referencing listener, so the item's event does not keep the row
    /// alive, and so the same delegate instance can be removed again.
    /// </summary>
    private readonly PropertyChangedEventHandler _aenderung;
    /// <summary>
    /// Cached so that posting a refresh to the grid allocates no new delegate each time.
    /// </summary>
    private readonly Action _neuZeigen;
    /// <summary>
    /// The item whose PropertyChanged is currently subscribed; notifications from any other sender
    /// are ignored.
    /// </summary>
    private INotifyPropertyChanged? _abo;
    /// <summary>
    /// Volatile because notifications may arrive on other threads; it is set before a refresh is
    /// posted and cleared in ZeigeNeu, so a burst of notifications leads to one posted refresh.
    /// </summary>
    private volatile bool _neuAusstehend;

    /// <summary>
    /// Created on first need and reused afterwards; hiding it means collapsing it and clearing its
    /// content.
    /// </summary>
    private ContentPresenter? _details;
    private bool _detailsSichtbar;

    /// <summary>
    /// A pool of group headers that grows only when needed; _kopfAnzahl counts how many are in use
    /// in the current measure pass.
    /// </summary>
    private List<DataGridGroupHeader>? _gruppenKoepfe;
    private int _kopfAnzahl;
    /// <summary>
    /// False when the group layout says this row's cells belong to no visible elements; then only
    /// the headers count toward the height.
    /// </summary>
    private bool _zellenSichtbar = true;

    internal DataGridRow(DataGrid grid)
    {
        _grid = grid;
        _aenderung = new Hoerer(this).Handler;
        _neuZeigen = ZeigeNeuVomDispatcher;

        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Tabellenzeile;

        // Hovering changes how the row is drawn, so the row area repaints.
        Abonniere(IsPointerOverProperty, () => Zeilenbereich?.InvalidateVisual());
    }

    internal DataGrid Grid => _grid;

    /// <summary>Erzeugt ein automatisches Bedienhilfe-Objekt für dieses Element.</summary>
    /// <returns>Ein neues <see cref="Wellavik.UI.Automation.Peers.DataGridRowAutomationPeer"/>.</returns>
    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => _grid is TreeDataGrid
            ? new Wellavik.UI.Automation.Peers.TreeDataGridRowAutomationPeer(this)
            : new Wellavik.UI.Automation.Peers.DataGridRowAutomationPeer(this);

    /// <summary>Das Element dieser Zeile; <see langword="null"/>, wenn die Zeile keines zeigt.</summary>
    public object? Item { get; private set; }

    /// <summary>Der Ladezustand des angezeigten <see cref="Item"/>.</summary>
    public Layout.ZeilenZustand Zustand { get; private set; }

    /// <summary>Ruft einen Wert ab, der angibt, ob die Zeile ausgewählt ist.</summary>
    /// <value><c>true</c>, wenn die Zeile ausgewählt ist, andernfalls <c>false</c>.</value>
    public bool IsSelected => GetValue(IsSelectedProperty);

    /// <summary>Ruft den Zeilenindex ab, mit dem die Zeilen abwechselnd gestaltet werden.</summary>
    /// <value>0 oder 1, wechselt bei jeder Zeile.</value>
    public int AlternationIndex => GetValue(AlternationIndexProperty);

    /// <summary>
    /// Die angelegten Zellen der Zeile in Spaltenreihenfolge.
    /// </summary>
    public IReadOnlyList<DataGridCell> Cells => _angelegt;

    internal DataGridZeilenbereich? Zeilenbereich { get; set; }

    internal double ZellenHoehe { get; private set; }
    internal double KopfHoehe { get; private set; }
    internal bool ZeigtDetails => _detailsSichtbar;

    internal void PruefeDetails()
    {
        // Details appear only for a loaded item whose index the grid wants to show both with
        // details and with cells.
        bool sichtbar = Zustand == Layout.ZeilenZustand.Geladen &&
            _grid.ZeigtDetails(Index) &&
            _grid.ZeigtZellen(Index);
        DataTemplate? vorlage = _grid.RowDetailsTemplate;

        if (sichtbar == _detailsSichtbar)
        {
            // When both states are hidden there is nothing to do; when both are visible, _details
            // already exists and only a new item or template forces an update.
            if (!sichtbar || (_details!.Content == Item && _details.ContentTemplate == vorlage))
            {
                return; // gleicher Zustand, gleicher Inhalt und gleiche Vorlage: nichts zu tun
            }
        }

        _detailsSichtbar = sichtbar;
        if (sichtbar)
        {
            if (_details == null)
            {
                _details = new ContentPresenter();
                AddVisualChild(_details);
            }
            _details.ContentTemplate = vorlage;
            _details.Content = Item;
            _details.Visibility = Visibility.Visible;
        }
        else if (_details != null)
        {
            _details.Content = null;
            _details.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Setzt die Zeile auf den angegebenen Index innerhalb der Quelle, den angegebenen Zustand
    /// und das angegebene Element.
    /// </summary>
    /// <param name="index">Der Index innerhalb der Quelle; bei <see cref="Layout.ZeilenZustand.Fehlt"/> ohne Bedeutung.</param>
    /// <param name="zustand">Der Ladezustand des Elements.</param>
    /// <param name="item">Das Element für die Zeile.</param>
    /// <param name="erzwingen">Ob auch bei gleicher Einstellung neu angezeigt wird.</param>
    internal void Zeige(int index, Layout.ZeilenZustand zustand, object? item, bool erzwingen)
    {
        // The column count is part of the check, so adding or removing a column rebuilds the row
        // even for the same item.
        if (!erzwingen && index == Index && zustand == Zustand
            && item == Item && _zellen.Length == _grid.Columns.Count)
        {
            return; // gleicher Inhalt und gleiche Spaltenzahl - nichts zu tun
        }

        Index = index;
        Zustand = zustand;
        Item = item;
        SetValue(AlternationIndexPropertyKey, index & 1);

        // Cells must exist before the subscription is renewed and values are pushed into them.
        ErgaenzeZellen();
        AboAktualisieren();
        ZeigeZellen();
    }

    private void ZeigeZellen()
    {
        DataGridColumnCollection spalten = _grid.Columns;
        object? item = Item;
        Layout.ZeilenZustand zustand = Zustand;
        // Both bounds are checked because the array and the column collection can differ in length
        // between a column change and the next Zeige.
        for (int i = 0; i < _zellen.Length && i < spalten.Count; i++)
        {
            DataGridCell? zelle = _zellen[i];
            if (zelle != null)
            {
                ZeigeWert(spalten[i], zelle, item, zustand);
            }
        }
    }

    private void ZeigeWert(DataGridColumn spalte, DataGridCell zelle, object? item, Layout.ZeilenZustand zustand)
    {
        // Only loaded items get a path subscription; for any other state null is passed, which
        // detaches the cell.
        zelle.HaengePfad(this, zustand == Layout.ZeilenZustand.Geladen ? item : null);
        try
        {
            // The filter catches only when Anwendung.Melde returns true; otherwise the exception
            // propagates to the caller.
            spalte.ZeigeWert(zelle.Inhalt, item, zustand);
        }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            // der Wert bleibt, wie er ist
        }
    }

    internal void ZeigeNeu()
    {
        // The flag is cleared before refreshing, so a notification arriving during the refresh can
        // post another one.
        _neuAusstehend = false;
        // A parked row (index -1) has nothing to show.
        if (Index >= 0)
        {
            ZeigeZellen();
        }
    }

    internal void ItemGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        // Late events from an item that is no longer subscribed are dropped.
        if (!ReferenceEquals(sender, _abo))
        {
            return;
        }
        // On the grid's thread the row refreshes at once; elsewhere at most one refresh waits in
        // the grid's queue.
        if (_grid.HatZugriff)
        {
            ZeigeNeu();
            return;
        }
        if (_neuAusstehend)
        {
            return;
        }
        _neuAusstehend = true;
        _grid.PostAufGrid(_neuZeigen);
    }

    private void ZeigeNeuVomDispatcher() => ZeigeNeu();

    internal void PfadGeaendert(DataGridCell zelle)
    {
        // Off the grid's thread the whole row is refreshed later through the same merged posting
        // as item changes.
        if (!_grid.HatZugriff)
        {
            if (_neuAusstehend)
            {
                return;
            }
            _neuAusstehend = true;
            _grid.PostAufGrid(_neuZeigen);
            return;
        }
        // Only the reporting cell is refreshed, and only if it is still a child of this row, since
        // RealisiereSpalten may have removed it meanwhile.
        if (Index >= 0 && ReferenceEquals(zelle.VisualParent, this))
        {
            ZeigeWert(zelle.Column, zelle, Item, Zustand);
        }
    }

    private void AboAktualisieren()
    {
        // Only loaded items that implement INotifyPropertyChanged are observed.
        INotifyPropertyChanged? neu = Zustand == Layout.ZeilenZustand.Geladen
            ? Item as INotifyPropertyChanged
            : null;
        if (ReferenceEquals(neu, _abo))
        {
            return;
        }
        LoeseAbo();
        if (neu == null)
        {
            return;
        }
        try
        {
            neu.PropertyChanged += _aenderung;
            // _abo is set only after the handler was added, so a failed subscription leaves no
            // item recorded.
            _abo = neu;
        }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            // ohne Abo wird die Zeile bei Änderungen des Elements nicht aktualisiert
        }
    }

    private void LoeseAbo()
    {
        // _abo is cleared before removal, so events from the old item are ignored even if removing
        // the handler throws.
        INotifyPropertyChanged? alt = _abo;
        _abo = null;
        if (alt == null)
        {
            return;
        }
        try { alt.PropertyChanged -= _aenderung; }
        catch (Exception ex) when (Anwendung.Melde(ex)) { }
    }

    /// <summary>
    /// Row selection: every cell shares the row's selection, and only the cell of the current
    /// column is marked current.
    /// </summary>
    internal void SetzeAuswahl(bool gewaehlt, DataGridColumn? aktuelleSpalte)
    {
        SetValue(IsSelectedPropertyKey, gewaehlt);
        for (int i = 0; i < _angelegt.Count; i++)
        {
            _angelegt[i].SetzeZustand(gewaehlt, aktuelleSpalte != null
                && ReferenceEquals(_angelegt[i].Column, aktuelleSpalte));
        }
    }

    /// <summary>
    /// Cell selection: the row itself is never selected; each cell asks the grid by row index and
    /// the column's position.
    /// </summary>
    internal void SetzeZellauswahl(DataGrid grid, DataGridColumn? aktuelleSpalte)
    {
        SetValue(IsSelectedPropertyKey, false);
        for (int i = 0; i < _angelegt.Count; i++)
        {
            DataGridColumn spalte = _angelegt[i].Column;
            _angelegt[i].SetzeZustand(
                spalte != null && grid.IstZelleGewaehlt(Index, grid.StelleVon(spalte)),
                aktuelleSpalte != null && ReferenceEquals(spalte, aktuelleSpalte));
        }
    }

    /// <summary>
    /// Detaches the item and every cell path but keeps the cells, so the row can be reused;
    /// afterwards Index is -1 and state is Fehlt.
    /// </summary>
    internal void Parke()
    {
        LoeseAbo();
        for (int i = 0; i < _angelegt.Count; i++)
        {
            _angelegt[i].LoesePfad();
        }
        Index = -1;
        Zustand = Layout.ZeilenZustand.Fehlt;
        Item = null;
        if (_details != null)
        {
            _details.Content = null;
            _details.Visibility = Visibility.Collapsed;
        }
        _detailsSichtbar = false;
    }

    private void ErgaenzeZellen()
    {
        int anzahl = _grid.Columns.Count;
        if (_zellen.Length != anzahl)
        {
            // Array.Resize keeps existing cells at their positions up to the smaller length; new
            // slots start as null.
            Array.Resize(ref _zellen, anzahl);
        }

        // Values are not pushed here because Zeige calls ZeigeZellen right after.
        RealisiereSpalten(zeigen: false);
    }

    /// <summary>
    /// Legt die Zellen der anzulegenden Spalten an und entfernt die übrigen;
    /// <see langword="true"/>, wenn sich der Bestand der Zellen geändert hat.
    /// </summary>
    internal bool RealisiereSpalten(bool zeigen = true)
    {
        DataGridColumnCollection spalten = _grid.Columns;
        bool geaendert = false;
        for (int i = 0; i < _zellen.Length && i < spalten.Count; i++)
        {
            // Without a row area every column gets a cell.
            bool soll = Zeilenbereich?.SpalteAngelegt(i) ?? true;
            DataGridCell? zelle = _zellen[i];
            if (soll && zelle == null)
            {
                DataGridColumn spalte = spalten[i];
                try
                {
                    // A null element is turned into an exception so it takes the same fallback
                    // path as a throwing column.
                    zelle = new DataGridCell(spalte,
                        spalte.ErzeugeElement()
                        ?? throw new InvalidOperationException("Die Spalte hat kein Zellenelement geliefert."));
                }
                catch (Exception ex) when (Anwendung.Melde(ex))
                {
                    // The placeholder keeps the slot filled, so the column is not retried on every
                    // call.
                    zelle = new DataGridCell(spalte, new FehlerElement());
                }
                _zellen[i] = zelle;
                AddVisualChild(zelle);
                // Values are pushed only when asked to and when the row holds an item index.
                if (zeigen && Index >= 0)
                {
                    ZeigeWert(spalte, zelle, Item, Zustand);
                }
                geaendert = true;
            }
            else if (!soll && zelle != null)
            {
                zelle.LoesePfad();
                RemoveVisualChild(zelle);
                _zellen[i] = null;
                geaendert = true;
            }
        }
        // The read-only cell list is rebuilt only after a real change.
        if (geaendert)
        {
            _angelegt.Clear();
            foreach (DataGridCell? zelle in _zellen)
            {
                if (zelle != null)
                {
                    _angelegt.Add(zelle);
                }
            }
        }
        return geaendert;
    }

    internal void LeereZellen()
    {
        // Removes every cell and resets Index, so the next Zeige cannot take its early return
        // unless the grid has no columns.
        for (int i = 0; i < _zellen.Length; i++)
        {
            DataGridCell? zelle = _zellen[i];
            if (zelle != null)
            {
                zelle.LoesePfad();
                RemoveVisualChild(zelle);
            }
        }
        _zellen = [];
        _angelegt.Clear();
        BreitenStand = -1;
        Index = -1;
        InvalidateMeasure();
    }

    /// <summary>
    /// The unsigned cast rejects negative and too-large positions in one comparison (-1 becomes
    /// 4294967295); a missing or hidden cell gives 0.
    /// </summary>
    internal double NatuerlicheBreite(int spalte)
        => (uint)spalte < (uint)_zellen.Length && _zellen[spalte] is { Visibility: Visibility.Visible } zelle
            ? zelle.NatuerlicheBreite()
            : 0;

    /// <summary>
    /// Fragt jede Zelle nach ihrem Wunsch und gibt den der Zeile zurück.
    /// </summary>
    /// <param name="verfuegbar">Der verfügbare Raum.</param>
    /// <returns>Der Wunsch der Zeile.</returns>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        // Headers are measured first because that pass sets _zellenSichtbar, which decides whether
        // the cell height counts.
        double kopfHoehe = MissGruppenkoepfe();
        Size zellen = MissZellen(verfuegbar);
        // bei ausgeblendeten Zellen zählen nur die Gruppenköpfe zur Höhe der Zeile
        return new Size(zellen.Width, kopfHoehe + (_zellenSichtbar ? zellen.Height : 0));
    }

    /// <summary>
    /// Stellt die Überschriften der über dieser Zeile beginnenden Gruppen bereit und gibt ihre gesamte Höhe zurück.
    /// </summary>
    /// <returns>Die Höhe der Überschriften in DIP.</returns>
    private double MissGruppenkoepfe()
    {
        _kopfAnzahl = 0;
        bool zellenSichtbar = true;
        // Lage yields the range of group levels starting at this row and whether elements follow;
        // each level in that inclusive range gets a header when Suche finds a group there.
        if (Index >= 0 && _grid.Gruppen is { } gruppen && gruppen.Lage(Index, _grid.Zugeklappt) is var (von, bis, mitElementen))
        {
            zellenSichtbar = mitElementen;
            for (int ebene = von; ebene <= bis; ebene++)
            {
                if (gruppen.Suche(ebene, Index) is not { } gruppe)
                {
                    continue;
                }
                _gruppenKoepfe ??= [];
                // A new header is created only when every pooled one is already in use.
                if (_kopfAnzahl == _gruppenKoepfe.Count)
                {
                    var neu = new DataGridGroupHeader(_grid);
                    _gruppenKoepfe.Add(neu);
                    AddVisualChild(neu);
                }
                var kopf = _gruppenKoepfe[_kopfAnzahl++];
                // The header gets its level, the group's first index, text, element count and
                // whether its key is in the collapsed set.
                kopf.Zeige(ebene, gruppe.Von, gruppe.Text, gruppe.Anzahl, _grid.Zugeklappt.Contains(gruppe.Schluessel));
                if (kopf.Visibility != Visibility.Visible)
                {
                    kopf.Visibility = Visibility.Visible;
                }
            }
        }
        // übrige Überschriften ausblenden und aus der Anordnung nehmen
        for (int i = _kopfAnzahl; i < (_gruppenKoepfe?.Count ?? 0); i++)
        {
            if (_gruppenKoepfe![i].Visibility != Visibility.Collapsed)
            {
                _gruppenKoepfe[i].Visibility = Visibility.Collapsed;
            }
        }
        _zellenSichtbar = zellenSichtbar;
        double hoehe = 0;
        // Headers span the row area's details width, or else the position after the last column.
        double breite = Zeilenbereich?.DetailsBreite ?? _grid.SpaltenLage(_zellen.Length);
        for (int i = 0; i < _kopfAnzahl; i++)
        {
            _gruppenKoepfe![i].Measure(new Size(breite, _grid.ZeilenHoehe));
            hoehe += _gruppenKoepfe[i].DesiredSize.Height;
        }
        return KopfHoehe = hoehe;
    }

    private Size MissZellen(Size verfuegbar)
    {
        // With unbounded height the grid's row height applies; content sizing is used only when
        // RowHeight is also NaN.
        bool hoeheFrei = !double.IsFinite(verfuegbar.Height);
        double hoehe = hoeheFrei ? _grid.ZeilenHoehe : verfuegbar.Height;
        bool inhaltsbezogen = hoeheFrei && double.IsNaN(_grid.RowHeight);

        if (inhaltsbezogen)
        {
            // First pass measures height-determining cells unbounded; the largest finite height
            // wins but never drops below ZeilenHoehe, e.g. 24 with cells at 18 and 40 gives 40.
            for (int i = 0; i < _zellen.Length; i++)
            {
                DataGridCell? zelle = _zellen[i];
                if (zelle is { Column.BestimmtZeilenhoehe: true })
                {
                    zelle.Measure(new Size(_grid.SpaltenBreite(i), double.PositiveInfinity));
                    if (double.IsFinite(zelle.DesiredSize.Height))
                    {
                        hoehe = Math.Max(hoehe, zelle.DesiredSize.Height);
                    }
                }
            }
        }

        // Second pass measures the remaining cells with the final height so all cells share it.
        for (int i = 0; i < _zellen.Length; i++)
        {
            DataGridCell? zelle = _zellen[i];
            if (zelle != null && !(inhaltsbezogen && zelle.Column.BestimmtZeilenhoehe))
            {
                zelle.Measure(new Size(_grid.SpaltenBreite(i), hoehe));
            }
        }

        if (_detailsSichtbar && _details != null)
        {
            // Details get unbounded height; their height adds to the row only when the row's
            // height is itself unbounded.
            _details.Measure(new Size(Zeilenbereich?.DetailsBreite ?? _grid.SpaltenLage(_zellen.Length), double.PositiveInfinity));
            if (hoeheFrei && double.IsFinite(_details.DesiredSize.Height))
            {
                hoehe += _details.DesiredSize.Height;
            }
        }

        // The width is the position just past the last column.
        return new Size(_grid.SpaltenLage(_zellen.Length), hoehe);
    }

    /// <summary>
    /// Platziert die Zellen nebeneinander und gibt die eingefrorenen versetzt wieder.
    /// </summary>
    /// <param name="endgroesse">Der zugewiesene Raum.</param>
    /// <returns>Der tatsächlich genutzte Raum.</returns>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Frozen cells are shifted by the row area's horizontal offset while the other cells keep
        // their column position.
        double versatz = Zeilenbereich?.VersatzX ?? 0;
        double frostBreite = _grid.FrostBreite;
        double breite = Zeilenbereich?.DetailsBreite ?? endgroesse.Width;

        // Überschriften der Gruppen liegen oberhalb der eigentlichen Zellenzeile und werden zu 
        // deren Höhe gerechnet.
        double oben = 0d;
        for (int i = 0; i < _kopfAnzahl; i++)
        {
            // Header heights are cut to the space left, so they never overflow the final size.
            double hoehe = Math.Min(_gruppenKoepfe![i].DesiredSize.Height, Math.Max(0, endgroesse.Height - oben));
            _gruppenKoepfe[i].Arrange(new Rect(versatz, oben, breite, hoehe));
            oben += hoehe;
        }
        double rest = Math.Max(0, endgroesse.Height - oben);
        double details = _detailsSichtbar && _details != null && double.IsFinite(_details.DesiredSize.Height)
            ? Math.Min(_details.DesiredSize.Height, rest)
            : 0;
        // Details get up to their desired height from what the headers leave, and the cells take
        // the remainder: final 60, headers 20, details 15 gives cells 25.
        double zellenHoehe = ZellenHoehe = rest - details;
        for (int i = 0; i < _zellen.Length; i++)
        {
            DataGridCell? zelle = _zellen[i];
            if (zelle == null)
            {
                continue;
            }
            double lage = _grid.SpaltenLage(i);
            double spaltenBreite = _grid.SpaltenBreite(i);
            bool eingefroren = _grid.IstEingefroren(i);
            // The left clip for scrolled cells is offset plus frozen width minus position, e.g.
            // 100 + 80 − 150 = 30; the negated comparison also yields 0 when the frozen width is
            // NaN.
            zelle.Arrange(new Rect(eingefroren ? lage + versatz : lage, oben, spaltenBreite, zellenHoehe));
            // unter dem Frost liegende Zellen werden abgeschnitten, damit ihre Inhalte nicht unter
            // den eingefrorenen Spalten sichtbar werden
            DataGrid.Beschneide(zelle,
                eingefroren || !(frostBreite > 0) ? 0 : versatz + frostBreite - lage,
                spaltenBreite, zellenHoehe);
        }
        if (details > 0)
        {
            // Details sit directly below the cells and span the same width as the headers.
            _details!.Arrange(new Rect(versatz, oben + zellenHoehe, breite, details));
        }
        return endgroesse;
    }

    /// <summary>
    /// Holds the row only weakly, so a subscribed item cannot keep an abandoned row alive.
    /// </summary>
    private sealed class Hoerer
    {
        private readonly WeakReference<DataGridRow> _zeile;

        public Hoerer(DataGridRow zeile)
        {
            _zeile = new WeakReference<DataGridRow>(zeile);
            Handler = Gemeldet;
        }

        public PropertyChangedEventHandler Handler { get; }

        private void Gemeldet(object? sender, PropertyChangedEventArgs e)
        {
            // Once the row is collected, the listener removes itself from the sender on its next
            // event.
            if (_zeile.TryGetTarget(out var zeile))
            {
                zeile.ItemGeaendert(sender, e);
                return;
            }
            // die Zeile ist aufgegeben - das Abo am Element wird gelöst
            if (sender is INotifyPropertyChanged n)
            {
                n.PropertyChanged -= Handler;
            }
        }
    }

    // Platzhalter für eine Zelle, deren Spalte kein Element liefern konnte
    private sealed class FehlerElement : FrameworkElement
    {
        /// <summary>
        /// The placeholder never receives pointer hits.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => false;
    }
}

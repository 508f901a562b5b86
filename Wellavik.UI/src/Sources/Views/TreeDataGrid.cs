#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Tabelle, die hierarchische Daten ausklappbar zeigt.
/// </summary>
/// <remarks>
/// Ob und welche Kinder ein Knoten hat, meldet die verwendete <see cref="Daten.Baumdaten"/>; sie kann auch die
/// Klappzustände halten.
/// <para/>
/// Gezeigt wird immer eine <i>Folge</i>: Die geöffneten Unteräste liegen in ihr, in depth-first-Reihenfolge; ein
/// Öffnen fügt die Kinder ein, ein Schließen entfernt deren Unterbäume. Die Folge ist meldend; ihre Kinder
/// erscheinen hinter einer geöffneten Zeile, nach innen gerückt.
/// <para/>
/// Die Reihenfolge ist eine der Anzeige. Ein Sortieren über eine Spalte ordnet die Geschwisterlisten um, ohne die
/// Datenquelle zu berühren.
/// </remarks>
public class TreeDataGrid : DataGrid
{
    /// <summary>Die größte Tiefe, bis zu der Kinder eingeordnet werden.</summary>
    public const int MaxTiefe = 256;

    /// <summary>Die Knoten auf oberster Ebene.</summary>
    public static readonly WellavikProperty<IEnumerable> RootsProperty =
        WellavikProperty.Register<TreeDataGrid, IEnumerable>(
            nameof(Roots),
            new PropertyMetadata<IEnumerable>(null)
            {
                Geaendert = static (a, alt, neu) => ((TreeDataGrid)a).Neu(),
            });

    /// <summary>Die Quelle der Bauminformationen.</summary>
    public static readonly WellavikProperty<Baumdaten> BaumProperty =
        WellavikProperty.Register<TreeDataGrid, Baumdaten>(
            nameof(Baum),
            new PropertyMetadata<Baumdaten>(null)
            {
                Geaendert = static (a, alt, neu) => ((TreeDataGrid)a).Neu(),
            });

    /// <summary>Der waagrechte Einzug je Ebene des Baums.</summary>
    public static readonly WellavikProperty<double> IndentProperty =
        WellavikProperty.Register<TreeDataGrid, double>(
            nameof(Indent),
            new PropertyMetadata<double>(16)
            {
                Validierung = static (value) => double.IsFinite(value) && value >= 0,
                Geaendert = static (a, alt, neu) => ((TreeDataGrid)a)._folge.MeldeAlles(),
            });

    private sealed class Abo : IDisposable
    {
        private Action _loese;

        /// <summary>Nimmt eine Anmeldung mit, die beim Freigeben wieder zurückgezogen wird.</summary>
        public Abo(Action loese) => _loese = loese;

        public void Dispose()
        {
            _loese?.Invoke();

            _loese = null;
        }
    }

    /// <summary>Die eingeordneten Zeilen als meldende, von außen schreibgeschützte Liste.</summary>
    private sealed class Baumfolge : IList, IReadOnlyList<object>, INotifyCollectionChanged
    {
        private readonly List<object> _zeilen = [];

        public Baumfolge() { }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #region Liste

        public int Count => _zeilen.Count;

        public object this[int index]
        {
            get => _zeilen[index];
            set => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");
        }

        object IReadOnlyList<object>.this[int index] => _zeilen[index];

        #endregion

        #region Liste, schreibgeschützt

        public bool IsReadOnly => true;

        public bool IsFixedSize => false;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        #endregion

        /// <summary>Setzt die eingeordneten Zeilen auf einen Stand.</summary>
        public void Setze(List<object> zeilen)
        {
            _zeilen.Clear();

            _zeilen.AddRange(zeilen);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>Meldet, dass der ganze Stand der gezeigten Zeilen wechselte.</summary>
        public void MeldeAlles() => CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        /// <summary>Fügt ein an einer Stelle ein und meldet es.</summary>
        public void FuegeEin(int index, List<object> zeilen)
        {
            if (zeilen.Count == 0)
                return;

            _zeilen.InsertRange(index, zeilen);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, zeilen, index));
        }

        /// <summary>Entfernt aus einer Stelle heraus und meldet es.</summary>
        public void Entferne(int index, int anzahl)
        {
            if (anzahl <= 0)
                return;

            var alt = _zeilen.GetRange(index, anzahl);

            _zeilen.RemoveRange(index, anzahl);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, alt, index));
        }

        /// <summary>Meldet die Zeile an einer Stelle als ersetzt.</summary>
        public void Ersetze(int index)
        {
            var z = _zeilen[index];

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, z, z, index));
        }

        /// <inheritdoc />
        public int IndexOf(object value) => value != null
            ? _zeilen.FindIndex(z => ReferenceEquals(z, value))
            : -1;

        /// <inheritdoc />
        public bool Contains(object value) => IndexOf(value) >= 0;

        /// <inheritdoc />
        public IEnumerator<object> GetEnumerator() => _zeilen.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <inheritdoc />
        public void CopyTo(Array array, int index) => ((ICollection)_zeilen).CopyTo(array, index);

        #region Liste, schreibgeschützt

        /// <inheritdoc />
        public int Add(object value) => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");

        /// <inheritdoc />
        public void Clear() => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");

        /// <inheritdoc />
        public void Insert(int index, object value) => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");

        /// <inheritdoc />
        public void Remove(object value) => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");

        /// <inheritdoc />
        public void RemoveAt(int index) => throw new NotSupportedException("Die Zeilen eines Baums ändern sich über den Baum.");

        #endregion
    }

    /// <summary>Der Schlüssel, unter dem die Anmeldung an den Wurzeln und deren Meldung hängen.</summary>
    private static readonly object WurzelSchluessel = new();

    static TreeDataGrid()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(
            typeof(TreeDataGrid),
            UIElement.PreviewKeyDownEvent,
            new RoutedEventHandler<KeyEventArgs>(static (s, e) => ((TreeDataGrid)s).VorTaste(e)),
            false);
    }

    /// <summary>Die gezeigten Zeilen, meldend und von dieser Sicht verändert.</summary>
    private readonly Baumfolge _folge = new();

    /// <summary>Die Einordnung der gerade eingeordneten Zeilen.</summary>
    private readonly Dictionary<object, (int Tiefe, object Eltern)> _info = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Knoten, deren Kinder gerade gezeigt werden, gegenüber den bloß geöffneten.</summary>
    private readonly HashSet<object> _gezeigtOffen = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Klappzustände, die die Bauminformationen nicht selbst halten.</summary>
    private readonly HashSet<object> _offen = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Abos an den Kindern, je eingeordnetem Knoten, und an den Wurzeln.</summary>
    private readonly Dictionary<object, IDisposable> _kinderAbos = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Abos an den Klappzuständen, je eingeordnetem Knoten.</summary>
    private readonly Dictionary<object, IDisposable> _zustandsAbos = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Knoten, deren Ausnahme schon gemeldet ist.</summary>
    private readonly HashSet<object> _gemeldet = new(ReferenceEqualityComparer.Instance);

    /// <summary>Die Spalten der Sortierung, in der Reihenfolge ihrer Stufen.</summary>
    private readonly List<DataGridColumn> _stufen = [];

    /// <summary>Der Lauf des Vergleichs beim Sortieren.</summary>
    private readonly Sortierlauf _lauf = new();

    public TreeDataGrid()
    {
        ItemsSource = _folge;
    }

    /// <summary>Die Knoten auf oberster Ebene.</summary>
    public IEnumerable Roots
    {
        get => GetValue(RootsProperty);
        set => SetValue(RootsProperty, value);
    }

    /// <summary>Die Quelle der Bauminformationen.</summary>
    public Baumdaten Baum
    {
        get => GetValue(BaumProperty);
        set => SetValue(BaumProperty, value);
    }

    /// <summary>Der waagrechte Einzug je Ebene des Baums.</summary>
    public double Indent
    {
        get => GetValue(IndentProperty);
        set => SetValue(IndentProperty, value);
    }

    /// <summary>
    /// Fragt die Ebene eines gezeigten Knotens ab; die der Wurzeln ist <c>0</c>.
    /// </summary>
    /// <remarks>
    /// Gibt <c>-1</c>, wenn der Knoten nicht gezeigt wird.
    /// </remarks>
    public int GetLevel(object knoten) => knoten is not null && _info.TryGetValue(knoten, out var info)
        ? info.Tiefe
        : -1;

    /// <summary>
    /// Fragt ab, ob der Knoten geöffnet ist; den gezeigten oder nicht.
    /// </summary>
    public bool IsExpanded(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);

        return IstOffen(knoten);
    }

    /// <summary>
    /// Öffnet den Knoten; wird er gezeigt, erscheinen seine Kinder sogleich.
    /// </summary>
    public void Expand(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);

        PruefeZugriff();

        SetzeOffen(knoten, true);

        ZeigeOffen(knoten);
    }

    /// <summary>
    /// Klappt den Knoten zu, seine Unterbäume verschwinden aus dem Grid.
    /// </summary>
    public void Collapse(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);

        PruefeZugriff();

        SetzeOffen(knoten, false);

        ZeigeZu(knoten);
    }

    /// <summary>
    /// Schaltet den Klappzustand eines Knotens um.
    /// </summary>
    public void Toggle(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);

        if (IstOffen(knoten))
            Collapse(knoten);
        else
            Expand(knoten);
    }

    /// <summary>
    /// Klappt den Knoten und seinen ganzen Unterbaum auf, bis zur größten Tiefe.
    /// </summary>
    public void ExpandSubtree(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);

        PruefeZugriff();

        ZeigeZu(knoten);

        SetzeAlle(knoten, true, 0, new HashSet<object>(ReferenceEqualityComparer.Instance));

        ZeigeOffen(knoten);
    }

    /// <summary>Klappt alle Knoten auf.</summary>
    public void ExpandAll() => SetzeAlleWurzeln(true);

    /// <summary>Klappt alle Knoten zu.</summary>
    public void CollapseAll() => SetzeAlleWurzeln(false);

    /// <summary>Schreibt aus Sicht jeder Wurzel die Klappzustände und baut das gezeigte Bild neu auf.</summary>
    private void SetzeAlleWurzeln(bool offen)
    {
        PruefeZugriff();

        foreach (var w in Wurzeln())
            SetzeAlle(w, offen, 0, new HashSet<object>(ReferenceEqualityComparer.Instance));

        Neu();
    }

    /// <summary>Setzt die Klappzustände eines Knotens und seines Unterbaums.</summary>
    private void SetzeAlle(object knoten, bool offen, int tiefe, HashSet<object> pfad)
    {
        if (tiefe >= MaxTiefe || !pfad.Add(knoten))
            return;

        if (HatKinder(knoten))
        {
            SetzeOffen(knoten, offen);

            foreach (var k in Kinder(knoten))
                SetzeAlle(k, offen, tiefe + 1, pfad);
        }

        pfad.Remove(knoten);
    }

    /// <summary>Fragt den Klappzustand ab, den Baum oder, ersatzweise, den hier gehaltenen.</summary>
    private bool IstOffen(object knoten)
    {
        var baum = Baum;

        if (baum is not null)
        {
            try
            {
                if (baum.LiesAufgeklappt(knoten, out var offen))
                    return offen;
            }
            catch (Exception ausnahme)
            {
                Melde(knoten, ausnahme);
            }
        }

        return _offen.Contains(knoten);
    }

    /// <summary>Schreibt einen Klappzustand in den Baum oder in den hier gehaltenen.</summary>
    private void SetzeOffen(object knoten, bool offen)
    {
        try
        {
            var baum = Baum;

            if (baum is not null && baum.SchreibeAufgeklappt(knoten, offen))
                return;
        }
        catch (Exception ausnahme)
        {
            Melde(knoten, ausnahme);
        }

        if (offen)
            _offen.Add(knoten);
        else
            _offen.Remove(knoten);
    }

    /// <summary>Meldet die Ausnahme der Anwendung, einmal je Knoten.</summary>
    private bool Melde(object knoten, Exception ausnahme)
    {
        if (_gemeldet.Add(knoten))
            Anwendung.MeldeAusnahme(ausnahme);

        return true;
    }

    /// <summary>Fragt nach den Bauminformationen ab, ob ein Knoten Kinder hat.</summary>
    private bool HatKinder(object knoten)
    {
        var baum = Baum;

        if (baum is null)
            return false;

        try
        {
            return baum.AnzahlKinder(knoten) > 0;
        }
        catch (Exception ausnahme)
        {
            Melde(knoten, ausnahme);

            return false;
        }
    }

    /// <summary>Fragt die Kinder eines Knotens nach den Bauminformationen ab, in der Reihenfolge der Sortierung.</summary>
    private List<object> Kinder(object knoten)
    {
        var ergebnis = new List<object>();

        var baum = Baum;

        if (baum is null)
            return ergebnis;

        try
        {
            var anzahl = baum.AnzahlKinder(knoten);

            for (var i = 0; i < anzahl; i++)
            {
                var kind = baum.Kind(knoten, i);

                if (kind is not null)
                    ergebnis.Add(kind);
            }
        }
        catch (Exception ausnahme)
        {
            Melde(knoten, ausnahme);

            ergebnis.Clear();
        }

        Sortiere(ergebnis);

        return ergebnis;
    }

    /// <summary>Fragt die Wurzeln der Datenquelle ab.</summary>
    private List<object> Wurzeln()
    {
        var ergebnis = new List<object>();

        var wurzeln = Roots;

        if (wurzeln is null)
            return ergebnis;

        try
        {
            foreach (var w in wurzeln)
            {
                if (w is not null)
                    ergebnis.Add(w);
            }
        }
        catch (Exception ausnahme)
        {
            Melde(WurzelSchluessel, ausnahme);
        }

        Sortiere(ergebnis);

        return ergebnis;
    }

    /// <summary>Baut das gezeigte Bild neu auf und setzt es in die Folge.</summary>
    private void Neu()
    {
        foreach (var abo in _kinderAbos.Values)
            abo.Dispose();

        foreach (var abo in _zustandsAbos.Values)
            abo.Dispose();

        _kinderAbos.Clear();
        _zustandsAbos.Clear();
        _info.Clear();
        _gezeigtOffen.Clear();

        if (Roots is INotifyCollectionChanged meldend)
        {
            meldend.CollectionChanged += WurzelnGeaendert;

            _kinderAbos[WurzelSchluessel] = new Abo(() => meldend.CollectionChanged -= WurzelnGeaendert);
        }

        var ergebnis = new List<object>();

        var pfad = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var w in Wurzeln())
            Sammle(w, 0, null, ergebnis, pfad);

        _folge.Setze(ergebnis);
    }

    /// <summary>Ordnet einen Knoten und seine geöffneten Unteräste in das gezeigte Bild ein.</summary>
    private void Sammle(object knoten, int tiefe, object eltern, List<object> ziel, HashSet<object> pfad)
    {
        if (!pfad.Add(knoten))
            return;

        ziel.Add(knoten);

        _info[knoten] = (tiefe, eltern);

        Abonniere(knoten);

        if (tiefe < MaxTiefe && IstOffen(knoten) && HatKinder(knoten))
        {
            _gezeigtOffen.Add(knoten);

            foreach (var k in Kinder(knoten))
                Sammle(k, tiefe + 1, knoten, ziel, pfad);
        }

        pfad.Remove(knoten);
    }

    /// <summary>Meldet sich an den Kindern und am Klappzustand eines Knotens an, je einmal.</summary>
    private void Abonniere(object knoten)
    {
        var baum = Baum;

        if (baum is null)
            return;

        try
        {
            if (!_kinderAbos.ContainsKey(knoten))
            {
                var kinder = baum.KinderListe(knoten);

                if (kinder is INotifyCollectionChanged k)
                {
                    NotifyCollectionChangedEventHandler h = (_, _) => KinderGeaendert(knoten);

                    k.CollectionChanged += h;

                    _kinderAbos[knoten] = new Abo(() => k.CollectionChanged -= h);
                }
            }

            if (!_zustandsAbos.ContainsKey(knoten))
            {
                var abo = baum.AbonniereAufgeklappt(knoten, () => ZustandGeaendert(knoten));

                if (abo is not null)
                    _zustandsAbos[knoten] = abo;
            }
        }
        catch (Exception ausnahme)
        {
            Melde(knoten, ausnahme);
        }
    }

    /// <summary>Löst die Einordnung und die Anmeldungen eines Knotens.</summary>
    private void Loese(object knoten)
    {
        _info.Remove(knoten);
        _gezeigtOffen.Remove(knoten);

        if (_kinderAbos.Remove(knoten, out var kind))
            kind.Dispose();

        if (_zustandsAbos.Remove(knoten, out var zustand))
            zustand.Dispose();
    }

    /// <summary>Fügt die Kinder eines gezeigten, geöffneten Knotens ein.</summary>
    private void ZeigeOffen(object knoten)
    {
        if (!_info.TryGetValue(knoten, out var info) || _gezeigtOffen.Contains(knoten))
        {
            return;
        }

        var index = _folge.IndexOf(knoten);

        if (index < 0)
            return;

        if (IstOffen(knoten) && HatKinder(knoten) && info.Tiefe < MaxTiefe)
        {
            _gezeigtOffen.Add(knoten);

            var ergebnis = new List<object>();

            var pfad = Vorfahren(knoten);

            foreach (var k in Kinder(knoten))
                Sammle(k, info.Tiefe + 1, knoten, ergebnis, pfad);

            _folge.FuegeEin(index + 1, ergebnis);
        }

        _folge.Ersetze(index);
    }

    /// <summary>Entfernt den gezeigten Unterbaum eines Knotens.</summary>
    private void ZeigeZu(object knoten)
    {
        if (!_info.TryGetValue(knoten, out var info))
        {
            return;
        }

        var index = _folge.IndexOf(knoten);

        if (index < 0)
            return;

        if (_gezeigtOffen.Remove(knoten))
        {
            var ende = index + 1;

            while (ende < _folge.Count && _info.TryGetValue(_folge[ende], out var innen) && innen.Tiefe > info.Tiefe)
                ende++;

            for (var i = index + 1; i < ende; i++)
                Loese(_folge[i]);

            _folge.Entferne(index + 1, ende - index - 1);
        }

        _folge.Ersetze(index);
    }

    /// <summary>Fragt den Knoten und seine Vorfahren ab, zum Abweisen einer Rückkehr in den gerade geöffneten Ast.</summary>
    private HashSet<object> Vorfahren(object knoten)
    {
        var ergebnis = new HashSet<object>(ReferenceEqualityComparer.Instance);

        object aktuell = knoten;

        while (aktuell is not null && ergebnis.Add(aktuell) && _info.TryGetValue(aktuell, out var info))
            aktuell = info.Eltern;

        return ergebnis;
    }

    /// <summary>Stellt einen Knoten aus den Kindern heraus neu zusammen.</summary>
    private void KinderGeaendert(object knoten)
    {
        if (!_info.ContainsKey(knoten))
            return;

        if (_gezeigtOffen.Contains(knoten))
            ZeigeZu(knoten);

        ZeigeOffen(knoten);
    }

    /// <summary>Stellt einen Knoten nach einer Änderung seines Aufklappzustands neu zusammen.</summary>
    private void ZustandGeaendert(object knoten)
    {
        if (!_info.ContainsKey(knoten))
            return;

        if (IstOffen(knoten))
            ZeigeOffen(knoten);
        else
            ZeigeZu(knoten);
    }

    /// <summary>Baut beim Ändern der Wurzeln neu auf.</summary>
    private void WurzelnGeaendert(object sender, NotifyCollectionChangedEventArgs e) => Neu();

    /// <summary>Fragt ab, ob ein Knoten Kinder hat – für den Aufklappknopf.</summary>
    internal bool HatKinderVon(object knoten) => HatKinder(knoten);

    /// <summary>Fragt ab, ob der Knoten gerade seine Kinder zeigt, nicht bloß geöffnet ist.</summary>
    internal bool ZeigtOffen(object knoten) => _gezeigtOffen.Contains(knoten);

    /// <summary>Zeigt einen Knoten in einer Baumzelle.</summary>
    internal void ZeigeKnoten(DataGridExpanderCell zelle, object knoten, bool zeichen = true)
    {
        var tiefe = _info.TryGetValue(knoten, out var info)
            ? info.Tiefe
            : 0;

        zelle.Zeige(knoten, tiefe, HatKinder(knoten), _gezeigtOffen.Contains(knoten), Indent, zeichen);
    }

    /// <inheritdoc />
    private protected override bool SortiereSelbst(DataGridColumn spalte, bool umschalt)
    {
        var neu = spalte.SortDirection != ListSortDirection.Ascending
            ? ListSortDirection.Ascending
            : ListSortDirection.Descending;

        if (!umschalt)
        {
            foreach (var eine in _stufen)
            {
                if (!ReferenceEquals(eine, spalte))
                    eine.SortDirection = null;
            }

            _stufen.Clear();
        }

        if (!_stufen.Contains(spalte))
            _stufen.Add(spalte);

        spalte.SortDirection = neu;

        Neu();

        return true;
    }

    /// <summary>Ordnet eine Geschwisterliste stabil nach den Sortierspalten, in der Reihenfolge ihrer Stufen.</summary>
    private void Sortiere(List<object> liste)
    {
        for (var i = _stufen.Count - 1; i >= 0; i--)
        {
            if (_stufen[i].Besitzer != this)
                _stufen.RemoveAt(i);
        }

        if (_stufen.Count == 0 || liste.Count < 2)
            return;

        _lauf.Beginne();

        var gekoppelt = liste.Select((k, i) => (Knoten: k, Rang: i)).ToList();

        gekoppelt.Sort((a, b) =>
        {
            if (!_lauf.Gescheitert)
            {
                foreach (var spalte in _stufen)
                {
                    var v = spalte.Vergleiche(_lauf, a.Knoten, b.Knoten);

                    if (v != 0)
                        return spalte.SortDirection == ListSortDirection.Descending ? -Math.Sign(v) : Math.Sign(v);
                }
            }

            return a.Rang.CompareTo(b.Rang);
        });

        for (var i = 0; i < liste.Count; i++)
            liste[i] = gekoppelt[i].Knoten;
    }

    /// <summary>Klappt Knoten über die Tastatur auf und zu und wandert zwischen Eltern und Kindern.</summary>
    private void VorTaste(KeyEventArgs e)
    {
        var taste = Schreibrichtung.Waagrecht(this, e.Key);

        if (e.Handled || IsEditing || e.Modifikatoren != ModifierKeys.None)
            return;

        var zeile = CurrentCell.Zeile < 0 ? SelectedIndex : CurrentCell.Zeile;

        if (zeile < 0 || zeile >= _folge.Count || _folge[zeile] is not { } knoten)
            return;

        var folgt = SelectionUnit == DataGridSelectionUnit.FullRow || CurrentCell.Spalte is DataGridExpanderColumn or null;

        switch (taste)
        {
            case Key.Add:
                Expand(knoten);
                break;

            case Key.Subtract:
                Collapse(knoten);
                break;

            case Key.Multiply:
                ExpandSubtree(knoten);
                break;

            case Key.Right when folgt:
                if (!HatKinder(knoten))
                    return;

                if (!_gezeigtOffen.Contains(knoten))
                    Expand(knoten);
                else
                    Waehle(zeile + 1);

                break;

            case Key.Left when folgt:
                if (_gezeigtOffen.Contains(knoten))
                    Collapse(knoten);
                else if (_info.TryGetValue(knoten, out var info) && info.Eltern is { } eltern)
                    Waehle(_folge.IndexOf(eltern));
                else
                    return;

                break;

            default:
                return;
        }

        e.Handled = true;
    }

    /// <summary>Wählt eine Zeile und holt sie ins Sichtfeld.</summary>
    private void Waehle(int zeile)
    {
        if (zeile < 0 || zeile >= _folge.Count)
            return;

        SelectedIndex = zeile;

        ScrollIntoView(zeile);
    }
}

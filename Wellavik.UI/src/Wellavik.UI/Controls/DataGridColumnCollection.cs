/*
 * Keeps the ordered columns of one DataGrid in a private list and ties each column to that grid
 * while it is listed. Each change runs the owner's access check first, then validates, changes the
 * list, binds or detaches the column, and reports the change last. Gemeldet informs the owning
 * grid before any CollectionChanged subscriber, so the grid's state is already updated when
 * handlers run. A column can belong to only one grid at a time, and inserts stop at 1000 columns.
 */
using System.Collections.Specialized;

namespace Wellavik.UI.Controls;

/// <summary>Liste der Spalten eines <see cref="DataGrid"/>.
/// <para>Darf wie jede Auflistung im Objektinitialisierer gefüllt werden
/// (<c>new DataGrid { Columns = { new DataGridTextColumn { … }, … } }</c>).</para></summary>
public sealed class DataGridColumnCollection :
    System.Collections.Generic.IList<DataGridColumn>, System.Collections.Generic.IReadOnlyList<DataGridColumn>,
    System.Collections.Specialized.INotifyCollectionChanged
{
    /// <summary>
    /// The grid that added columns are bound to, and the first receiver of every structural change.
    /// </summary>
    private readonly DataGrid _besitzer;
    private readonly System.Collections.Generic.List<DataGridColumn> _liste = new();

    internal DataGridColumnCollection(DataGrid besitzer) => _besitzer = besitzer;

    /// <summary>Meldet hinzukommende und wegfallende Spalten.</summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <inheritdoc />
    public int Count => _liste.Count;

    /// <inheritdoc />
    public bool IsReadOnly => false;

    /// <inheritdoc />
    public DataGridColumn this[int index]
    {
        get => _liste[index];
        set
        {
            _besitzer.PruefeZugriff();
            // Passing the current occupant as the replaced column lets a column be assigned to its
            // own slot and skips the 1000 limit, because the count does not change.
            Pruefe(value, _liste[index]);
            var wegfall = _liste[index];
            // The old column is detached before the new one is bound, so assigning the same column
            // again ends with it bound and given a fresh header.
            Loese(wegfall);
            _liste[index] = value;
            Binde(value);
            Gemeldet(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, wegfall, index));
        }
    }

    /// <inheritdoc />
    public void Add(DataGridColumn item) => Insert(_liste.Count, item);

    /// <inheritdoc />
    public void Insert(int index, DataGridColumn item)
    {
        _besitzer.PruefeZugriff();
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // The index may equal Count, which appends; Add relies on this.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _liste.Count);
        Pruefe(item, null);
        _liste.Insert(index, item);
        Binde(item);
        Gemeldet(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
    }

    /// <inheritdoc />
    public bool Remove(DataGridColumn item)
    {
        // A column that is not in the list yields false without running the owner's access check.
        int i = _liste.IndexOf(item);
        if (i < 0) return false;
        RemoveAt(i);
        return true;
    }

    /// <inheritdoc />
    public void RemoveAt(int index)
    {
        _besitzer.PruefeZugriff();
        var wegfall = _liste[index];
        // The column leaves the list before it is detached, and the event carries its former
        // index.
        _liste.RemoveAt(index);
        Loese(wegfall);
        Gemeldet(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, wegfall, index));
    }

    /// <inheritdoc />
    public void Clear()
    {
        _besitzer.PruefeZugriff();
        // Clearing an empty collection raises no Reset event.
        if (_liste.Count == 0) return;
        // Every column is detached before the list is emptied, and one Reset event replaces a
        // Remove event per column.
        foreach (var s in _liste) Loese(s);
        _liste.Clear();
        Gemeldet(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <inheritdoc />
    public int IndexOf(DataGridColumn item) => _liste.IndexOf(item);

    /// <inheritdoc />
    public bool Contains(DataGridColumn item) => _liste.Contains(item);

    /// <inheritdoc />
    public void CopyTo(DataGridColumn[] array, int arrayIndex) => _liste.CopyTo(array, arrayIndex);

    /// <summary>Zählt die Spalten auf.</summary>
    public System.Collections.Generic.List<DataGridColumn>.Enumerator GetEnumerator() => _liste.GetEnumerator();

    /// <summary>
    /// The public GetEnumerator returns the list's struct enumerator, so foreach over the
    /// collection itself does not allocate; these interface versions box it.
    /// </summary>
    System.Collections.Generic.IEnumerator<DataGridColumn> System.Collections.Generic.IEnumerable<DataGridColumn>.GetEnumerator()
        => GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Rejects null, and rejects a column that already has an owner unless it is the one being
    /// replaced. The limit applies only to inserts: with 1000 columns, Insert throws while
    /// replacing index 5 still works.
    /// </summary>
    private void Pruefe(DataGridColumn spalte, DataGridColumn? ersetzt)
    {
        ArgumentNullException.ThrowIfNull(spalte);
        if (spalte.Besitzer is not null && !ReferenceEquals(spalte, ersetzt))
            throw new System.InvalidOperationException(
                "Die Spalte gehört schon zu einem DataGrid und kann nicht zusätzlich in diesem stehen.");
        if (ersetzt is null && _liste.Count >= 1000)
            throw new System.InvalidOperationException("Ein DataGrid nimmt höchstens 1000 Spalten auf.");
    }

    /// <summary>
    /// Sets the owner first, then creates a new header for the column every time it is bound.
    /// </summary>
    private void Binde(DataGridColumn spalte)
    {
        spalte.Besitzer = _besitzer;
        spalte.Kopf = new DataGridColumnHeader(spalte);
    }

    /// <summary>
    /// Clears owner, header, width and sort direction, so a removed column carries no state from
    /// this grid into another one.
    /// </summary>
    private static void Loese(DataGridColumn spalte)
    {
        spalte.Besitzer = null;
        spalte.Kopf = null;
        spalte.ActualWidth = 0d;
        spalte.SetValue(DataGridColumn.SortDirectionProperty, null);
    }

    /// <summary>
    /// The owning grid is updated before subscribers see the event.
    /// </summary>
    private void Gemeldet(NotifyCollectionChangedEventArgs e)
    {
        _besitzer.SpaltenStrukturGeaendert(e);
        CollectionChanged?.Invoke(this, e);
    }
}

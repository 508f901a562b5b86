/*
 * Holds a flat list that is only ever replaced as a whole. Setze copies the given list and raises
 * a Reset change, so listeners must re-read everything. Every mutating IList member throws
 * NotSupportedException, and all reads go straight to the copy.
 */
using System.Collections;
using System.Collections.Specialized;

namespace Wellavik.UI.Controls;

/// <summary>
/// Reicht die Daten der <see cref="CollectionView"/> als flache, schreibgeschützte <see cref="IList"/> weiter.
/// </summary>
/// <remarks><para>
/// <see cref="Setze"/> ersetzt den ganzen Inhalt und meldet das mit <see cref="NotifyCollectionChangedAction.Reset"/>.
/// </para></remarks>
internal sealed class Flachliste : IList, INotifyCollectionChanged
{
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// ToList takes a copy, so later changes to the caller's list never show up here without a new
    /// Reset.
    /// </summary>
    public void Setze(List<object> liste) { _liste = liste.ToList(); CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); }
    public object? this[int index] { get => _liste[index]; set => throw new NotSupportedException(); }
    public int Count => _liste.Count;
    public bool IsFixedSize => false;
    public bool IsReadOnly => true;
    public bool IsSynchronized => false;
    public object SyncRoot => this;
    public int Add(object? value) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    /// <summary>
    /// The null-forgiving operator only silences the warning, because List.Contains and IndexOf
    /// both accept null.
    /// </summary>
    public bool Contains(object? value) => _liste.Contains(value!);
    public void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);
    public IEnumerator GetEnumerator() => _liste.GetEnumerator();
    public int IndexOf(object? value) => _liste.IndexOf(value!);
    public void Insert(int index, object? value) => throw new NotSupportedException();
    public void Remove(object? value) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();

    /// <summary>
    /// The list starts empty, so Count is 0 and reads work before the first Setze.
    /// </summary>
    private List<object> _liste = new();
}

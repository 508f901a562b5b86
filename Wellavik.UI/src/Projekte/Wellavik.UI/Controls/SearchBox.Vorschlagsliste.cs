using System.Collections.Specialized;

namespace Wellavik.UI.Controls;

/// <summary>Die eigene Trefferliste des Suchfelds – mit der Hand geführt und nach außen nur lesbar.</summary>
internal sealed class Vorschlagsliste : System.Collections.IList, System.Collections.Generic.IReadOnlyList<object?>, System.Collections.Specialized.INotifyCollectionChanged
{
    /// <summary>Die Meldung bei jedem Versuch, die Liste von außen zu ändern.</summary>
    private const string NurLesbar = "Die Trefferliste ist nur lesbar.";

    /// <summary>Die Meldung «die Liste hat sich verändert».</summary>
    private static readonly NotifyCollectionChangedEventArgs Neu
        = new(NotifyCollectionChangedAction.Reset);

    /// <summary>Die Elemente; nur die ersten <see cref="Count"/> gelten.</summary>
    private object?[] _elemente = new object?[16];

    /// <inheritdoc />
    public event System.Collections.Specialized.NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>Die Zahl der Vorschläge.</summary>
    public int Count { get; private set; }

    /// <summary>Der Vorschlag an der Stelle <paramref name="index"/>.</summary>
    /// <exception cref="System.NotSupportedException">Beim Setzen: die Trefferliste ist nur lesbar.</exception>
    public object? this[int index]
    {
        get
        {
            // The unsigned cast rejects negative indices and indices at or past Count in one
            // comparison. Slots past Count hold spare capacity, not suggestions.
            if ((uint)index >= (uint)Count)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }
            return _elemente[index];
        }
        // Writes through the indexer are refused. Only Fuege and Leere change the contents.
        set => throw new System.NotSupportedException(NurLesbar);
    }

    /// <inheritdoc />
    public bool IsReadOnly => true;

    /// <inheritdoc />
    public bool IsFixedSize => false;

    /// <inheritdoc />
    public bool IsSynchronized => false;

    /// <inheritdoc />
    public object SyncRoot => this;

    /// <summary>Leert die Trefferliste, ohne es zu melden.</summary>
    public void Leere()
    {
        // Clearing the used slots drops references to old suggestions while keeping the capacity.
        System.Array.Clear(_elemente, 0, Count);
        Count = 0;
    }

    /// <summary>Hängt einen Vorschlag an, ohne es zu melden.</summary>
    public void Fuege(object? element)
    {
        if (Count == _elemente.Length)
        {
            // Doubling keeps appends cheap on average: capacity grows 16, 32, 64 and so on.
            System.Array.Resize(ref _elemente, _elemente.Length * 2);
        }
        _elemente[Count++] = element;
    }

    /// <summary>Sagt dem Bindungsteil, dass die Trefferliste sich verändert hat.</summary>
    public void Melde() => CollectionChanged?.Invoke(this, Neu);

    /// <inheritdoc />
    public bool Contains(object? value) => IndexOf(value) >= 0;

    /// <inheritdoc />
    public int IndexOf(object? value) => System.Array.IndexOf(_elemente, value, 0, Count);

    /// <inheritdoc />
    public void CopyTo(System.Array array, int index) => System.Array.Copy(_elemente, 0, array, index, Count);

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerator<object?> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
        {
            yield return _elemente[i];
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The IList mutators are explicit, so they are hidden on the class type and throw when used
    /// through the interface.
    /// </summary>
    int System.Collections.IList.Add(object? value) => throw new System.NotSupportedException(NurLesbar);

    void System.Collections.IList.Clear() => throw new System.NotSupportedException(NurLesbar);

    void System.Collections.IList.Insert(int index, object? value) => throw new System.NotSupportedException(NurLesbar);

    void System.Collections.IList.Remove(object? value) => throw new System.NotSupportedException(NurLesbar);

    void System.Collections.IList.RemoveAt(int index) => throw new System.NotSupportedException(NurLesbar);
}

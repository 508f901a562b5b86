/*
 * Gives controls one item list that works in two modes: without a source it is a writable local
 * list changed only on the owner's thread, and with a source it is read-only and reads an IList
 * source directly or a capped copy of any other sequence. Every change goes through Melde, which
 * bumps a version checked by the enumerator, calls the owner's callback and raises
 * CollectionChanged. A weakly referenced forwarder relays source notifications, which update the
 * copy incrementally where possible or are re-read on the owner's thread when they arrive from
 * another thread.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Threading;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die gemeinsame Elementmodellschicht der Steuerungen: ohne <see cref="ItemsControl.ItemsSource"/> eine veränderliche
/// Sammlung auf dem Besitzerthread; mit <see cref="ItemsControl.ItemsSource"/> ein schreibgeschützter Spiegel der verbundenen Folge.
/// </summary>
public sealed class ItemCollection : IList, IReadOnlyList<object>, INotifyCollectionChanged
{
    /// <summary>
    /// Upper bound on how many elements are copied from a source that is not an IList; IList
    /// sources are read without this cap.
    /// </summary>
    public const int MaxKopie = 10_000_000;
    private readonly WellavikObject _besitzer;
    private readonly Action<NotifyCollectionChangedEventArgs> _geaendert;
    private System.Collections.IEnumerable? _quelle;
    private System.Collections.IList? _liste;
    private List<object>? _kopie;   // Spiegel von Quellen, die keine IList sind
    private Weiterleitung? _abo;
    /// <summary>
    /// Captured when the source is set and refreshed on owner-thread notifications; used to post a
    /// rebuild when a notification comes from another thread.
    /// </summary>
    private SynchronizationContext? _kontext;
    private int _version;

    private readonly List<object> _lokal = [];

    internal ItemCollection(ItemsControl besitzer) : this((WellavikObject)besitzer, besitzer.ElementeGeaendert) { }

    internal ItemCollection(WellavikObject besitzer, Action<NotifyCollectionChangedEventArgs> geaendert)
    {
        _besitzer = besitzer;
        _geaendert = geaendert;
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public bool IsReadOnly => _quelle is not null;
    bool IList.IsFixedSize => IsReadOnly;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;

    public int Count
    {
        get
        {
            if (_liste is null) return (_kopie ?? _lokal).Count;
            // A negative count from the source is clamped to 0; an exception is swallowed only
            // when MeldeAusnahme returns true, otherwise it propagates.
            try { return Math.Max(_liste.Count, 0); }
            catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return 0; }
        }
    }

    public object? this[int index]
    {
        get
        {
            // The index is checked against Count first, which for an IList source asks the source
            // itself.
            int anzahl = Count;
            if ((uint)index >= (uint)anzahl) throw new ArgumentOutOfRangeException(nameof(index), index, "Index ausserhalb der Elemente.");
            if (_liste is null) return (_kopie ?? _lokal)[index];
            try { return _liste[index]; }
            catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return null; }
        }
        set
        {
            // Setting requires the owner's thread and no source; the Replace event carries the new
            // value, the old one and the index.
            PruefeLokal();
            object? alt = _lokal[index];
            _lokal[index] = value!;
            Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, alt, index));
        }
    }

    public int Add(object? element)
    {
        PruefeLokal();
        _lokal.Add(element!);
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, element, _lokal.Count - 1));
        return _lokal.Count - 1;
    }

    public void Insert(int index, object? element)
    {
        PruefeLokal();
        _lokal.Insert(index, element!);
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, element, index));
    }

    public void Remove(object? element)
    {
        PruefeLokal();
        int index = _lokal.IndexOf(element!);
        if (index >= 0) RemoveAt(index);
    }

    public void RemoveAt(int index)
    {
        PruefeLokal();
        object? element = _lokal[index];
        _lokal.RemoveAt(index);
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, element, index));
    }

    public void Clear()
    {
        PruefeLokal();
        if (_lokal.Count == 0) return;
        _lokal.Clear();
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public int IndexOf(object? element)
    {
        if (_liste is null) return (_kopie ?? _lokal).IndexOf(element!);
        try { return _liste.IndexOf(element); }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return -1; }
    }

    public bool Contains(object? element) => IndexOf(element) >= 0;

    public void CopyTo(Array ziel, int index)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        for (int i = 0; i < Count; i++) ziel.SetValue(this[i], index + i);
    }

    public IEnumerator<object> GetEnumerator()
    {
        // Snapshot of the version: any change reported through Melde between two steps makes the
        // next step throw.
        int version = _version;
        for (int i = 0; i < Count; i++)
        {
            if (version != _version) throw new InvalidOperationException("Die Elemente wurden während der Aufzählung geändert.");
            yield return this[i]!;
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    int IList.Add(object? value) => Add(value);

    // Quelle setzen: mit einer Quelle sind die Elemente nicht veränderlich; IList-Quellen werden direkt gelesen
    internal void SetzeQuelle(System.Collections.IEnumerable? quelle)
    {
        // A source may only replace an empty local list; since the local list cannot change while
        // a source is set, it is still empty when the source is cleared again.
        if (quelle is not null && _quelle is null && _lokal.Count > 0)
            throw new InvalidOperationException("Items ist nicht leer: vor dem Setzen von ItemsSource zuerst Items leeren.");
        // The old subscription is dropped before the fields change, so later notifications from
        // the old source are no longer relayed.
        _abo?.Loese();
        _abo = null;
        _quelle = quelle;
        _liste = quelle as System.Collections.IList;
        _kopie = null;
        _kontext = SynchronizationContext.Current;
        // The copy is made before subscribing, and one Reset is raised last, so listeners see the
        // complete new contents.
        if (quelle is not null && _liste is null) Kopiere();   // keine IList: Spiegel anlegen
        if (quelle is INotifyCollectionChanged geaendert) _abo = new Weiterleitung(this, geaendert);
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    private void Kopiere()
    {
        var kopie = new List<object>();
        bool zuviel = false;
        // Enumeration stops at MaxKopie elements; if the source throws and MeldeAusnahme accepts
        // it, the elements read so far are kept.
        try { foreach (object? element in _quelle!) { if (kopie.Count >= MaxKopie) { zuviel = true; break; } kopie.Add(element!); } }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { }   // Fehler beim Aufzählen: die bis dahin gelesenen Elemente bleiben
        // The copy is stored before the overflow is reported, so even when the exception is thrown
        // the mirror holds the first MaxKopie elements.
        _kopie = kopie;
        if (zuviel)
        {
            var ausnahme = new InvalidOperationException($"Die Quelle hat mehr als {MaxKopie} Elemente; der Rest wird nicht gezeigt (eine IList wird ohne Deckel gelesen).");
            if (!Anwendung.MeldeAusnahme(ausnahme)) throw ausnahme;
        }
    }

    private void QuelleGeaendert(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Notifications from any object other than the current source, such as one sent by a
        // replaced source, are ignored.
        if (!ReferenceEquals(sender, _quelle)) return;
        if (_besitzer.HatZugriff)
        {
            // On the owner's thread the stored context is refreshed, so later off-thread
            // notifications are posted to the current one.
            if (SynchronizationContext.Current is { } kontext) _kontext = kontext;
        }
        else
        {
            Anwendung.MeldeAusnahme(new InvalidOperationException(
                $"ItemsSource hat auf Thread {Environment.CurrentManagedThreadId} gemeldet; die Elemente werden auf dem Thread des Controls neu gelesen."));
            // Off the owner's thread nothing is changed directly: a full rebuild is posted to the
            // stored context, and nothing is posted when no context was captured.
            try { _kontext?.Post(z => ((ItemCollection)z!).Neuaufbau(), this); } catch (Exception ae) { Anwendung.MeldeAusnahme(ae); }
            return;
        }
        // For a copied source the change is applied to the copy when it fits; otherwise the copy
        // is rebuilt and the event becomes a Reset. Events from IList sources are forwarded
        // unchanged.
        if (_kopie is not null && !Uebernimm(e)) { Kopiere(); e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset); }
        Melde(e);
    }

    private void Neuaufbau()
    {
        // The posted rebuild may run after the source was cleared.
        if (_quelle is null) return;   // Quelle gelöst, bevor die Meldung zugestellt wurde
        if (_kopie is not null) Kopiere();
        Melde(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    // Änderung in den Spiegel übernehmen; false, wenn sie nicht passt und neu kopiert werden muss
    private bool Uebernimm(NotifyCollectionChangedEventArgs e)
    {
        if (!Passt(e)) return false;
        List<object>? liste = _kopie!;
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // Example: with 3 copied elements, an Add at index 3 with 2 items fills indices 3
                // and 4; an Add at index 4, or one that would pass MaxKopie, forces a recopy.
                if (e.NewStartingIndex > liste.Count || liste.Count + e.NewItems!.Count > MaxKopie) return false;
                for (int i = 0; i < e.NewItems.Count; i++) liste.Insert(e.NewStartingIndex + i, e.NewItems[i]!);
                return true;
            case NotifyCollectionChangedAction.Remove:
                // Example: removing 2 items from index 1 of 3 reaches exactly the end (1 + 2 = 3)
                // and is applied; any range past the end forces a recopy.
                if (e.OldStartingIndex + e.OldItems!.Count > liste.Count) return false;
                liste.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                return true;
            case NotifyCollectionChangedAction.Replace:
                if (e.NewStartingIndex + e.NewItems!.Count > liste.Count) return false;
                for (int i = 0; i < e.NewItems.Count; i++) liste[e.NewStartingIndex + i] = e.NewItems[i]!;
                return true;
            case NotifyCollectionChangedAction.Move:
                if (e.OldStartingIndex >= liste.Count || e.NewStartingIndex >= liste.Count) return false;
                {
                    object? element = liste[e.OldStartingIndex];
                    liste.RemoveAt(e.OldStartingIndex);
                    liste.Insert(e.NewStartingIndex, element);
                }
                return true;
            default:
                return false;
        }
    }

    // Prüft, ob eine Änderungsmeldung die Angaben zum Übernehmen in den Spiegel enthält
    internal static bool Passt(NotifyCollectionChangedEventArgs e) => e.Action switch
    {
        NotifyCollectionChangedAction.Add => e.NewStartingIndex >= 0 && e.NewItems is { Count: > 0 },
        NotifyCollectionChangedAction.Remove => e.OldStartingIndex >= 0 && e.OldItems is { Count: > 0 },
        NotifyCollectionChangedAction.Replace => e.NewStartingIndex >= 0 && e.NewItems is { Count: > 0 } && e.OldItems?.Count == e.NewItems.Count,
        NotifyCollectionChangedAction.Move => e.OldStartingIndex >= 0 && e.NewStartingIndex >= 0 && e.NewItems is { Count: 1 },
        _ => false,
    };

    private void Melde(NotifyCollectionChangedEventArgs e)
    {
        // The version is bumped before anyone is notified, so an enumerator resumed from a handler
        // already sees the change; the owner's callback runs before public subscribers.
        _version++;
        _geaendert(e);
        CollectionChanged?.Invoke(this, e);
    }

    private void PruefeLokal()
    {
        _besitzer.PruefeZugriff();
        if (_quelle is not null) throw new InvalidOperationException("ItemsSource ist gesetzt: die Elemente sind nur lesbar.");
    }

    // Abo mit schwacher Rückreferenz: totes Control → Abmelden statt Klammerung
    private sealed class Weiterleitung
    {
        /// <summary>
        /// Only a weak reference to the collection: the source's event keeps this forwarder alive,
        /// but not the collection.
        /// </summary>
        private readonly WeakReference<ItemCollection> _ziel;
        private INotifyCollectionChanged? _quelle;
        public Weiterleitung(ItemCollection ziel, INotifyCollectionChanged quelle)
        {
            _ziel = new WeakReference<ItemCollection>(ziel);
            _quelle = quelle;
            quelle.CollectionChanged += Rufe;
        }
        public void Loese()
        {
            if (_quelle is not null) _quelle.CollectionChanged -= Rufe;
            _quelle = null;
        }
        private void Rufe(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Once the collection has been garbage collected, the next notification unsubscribes
            // the forwarder.
            if (_ziel.TryGetTarget(out ItemCollection? ziel)) ziel.QuelleGeaendert(sender, e);
            else Loese();
        }
    }
}

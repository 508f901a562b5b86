using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Wellavik.UI;

/// <summary>
/// Ein Schlüssel, der in einem <see cref="ResourceDictionary"/> einen Wert identifiziert.
/// </summary>
public sealed class RessourcenSchluessel<T>
{
    /// <summary>Erstellt einen Schlüssel mit dem angegebenen Namen.</summary>
    public RessourcenSchluessel(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Ein Schlüssel braucht einen Namen.", nameof(name));
        Name = name;
    }

    /// <summary>Der Name des Schlüssels.</summary>
    public string Name { get; }

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>
/// Ein Wörterbuch, das Werte unter <see cref="RessourcenSchluessel{T}"/> hält und
/// aus weiteren Wörterbüchern zusammensetzt.
/// </summary>
/// <remarks>
/// Geändert wird nur auf dem Thread, dem das Wörterbuch gehört; ein mit <see cref="Einfrieren"/>
/// eingefrorenes Wörterbuch lässt sich nicht mehr ändern. Jede Änderung wird auch an die
/// Wörterbücher gemeldet, die dieses einbinden.
/// </remarks>
public class ResourceDictionary
{
    /// <summary>Wird gerufen, wenn sich der Stand des Wörterbuches ändert.</summary>
    private readonly Action? _geaendert;

    /// <summary>
    /// Keys are RessourcenSchluessel instances, which do not override equality, so two keys with
    /// the same name are separate entries.
    /// </summary>
    private readonly Dictionary<object, object?> _werte = new();
    private EingebundeneListe? _eingebunden;
    private List<WeakReference<ResourceDictionary>>? _einbindende;
    private static readonly object EinbindendeSperre = new();
    /// <summary>
    /// Shared list for frozen dictionaries without merges. Its owner is frozen, so every insert or
    /// removal fails in PruefeSchreiben.
    /// </summary>
    private static readonly EingebundeneListe LeereEingefrorene = new(new ResourceDictionary { _eingefroren = true });
    private static long _laufZaehler;
    /// <summary>
    /// Stamp of the last run that reached this dictionary. Comparing it with a fresh run number
    /// replaces a visited set.
    /// </summary>
    private long _besuch;
    private bool _eingefroren;
    private int _besitzer;
    /// <summary>
    /// BeginInit nesting depth. While above zero, changes are only marked in _ausstehend.
    /// </summary>
    private int _init;
    private bool _ausstehend;

    /// <summary>Richtet ein frei stehendes Wörterbuch ein.</summary>
    public ResourceDictionary() { }

    /// <summary>Richtet ein Wörterbuch für den Thread <paramref name="besitzer"/> ein; <paramref name="geaendert"/> läuft bei jeder Änderung.</summary>
    internal ResourceDictionary(int besitzer, Action geaendert)
    {
        _besitzer = besitzer;
        _geaendert = geaendert;
    }

    /// <summary>Die Zahl der unmittelbaren Teile dieses Wörterbuches.</summary>
    public int Count => _werte.Count;

    /// <summary>Ob das Wörterbuch eingefroren ist und sich nicht mehr ändern lässt.</summary>
    public bool IstEingefroren => _eingefroren;

    /// <summary>Friert das Wörterbuch samt allen eingebundenen ein.</summary>
    public void Einfrieren() => FriereEin();

    /// <summary>Friert dieses und jedes darin eingebundene Wörterbuch ein.</summary>
    /// <returns>Die Zahl der besuchten Wörterbücher.</returns>
    internal int FriereEin()
    {
        // Freezing an already frozen dictionary skips the thread check. The walk then changes
        // nothing but the visit stamps.
        if (!_eingefroren) PruefeBesitzer();
        long lauf = NeuerLauf();
        int gezaehlt = 0;
        // Uses an explicit stack instead of recursion. The stamp makes a dictionary merged in
        // several places count once: if A merges B and C and both merge D, the result is 4.
        Stack<ResourceDictionary> offen = new();
        offen.Push(this);
        while (offen.Count > 0)
        {
            ResourceDictionary dict = offen.Pop();
            if (dict._besuch == lauf) continue;
            dict._besuch = lauf;
            dict._eingefroren = true;
            gezaehlt++;
            EingebundeneListe? liste = dict._eingebunden;
            if (liste is not null)
                foreach (ResourceDictionary kind in liste) offen.Push(kind);
        }
        return gezaehlt;
    }

    /// <summary>Die Liste der in diesem Wörterbuch eingebundenen Wörterbücher.</summary>
    /// <remarks>
    /// An einem eingefrorenen Wörterbuch ohne Einbindungen ergibt der Zugriff eine leere Liste, die sich nicht ändern lässt.
    /// </remarks>
    public IList<ResourceDictionary> MergedDictionaries =>
        _eingebunden ?? (_eingefroren
            ? LeereEingefrorene
            : _eingebunden = new EingebundeneListe(this));

    /// <summary>Nimmt eine neue, prozessweit eindeutige Laufnummer.</summary>
    private static long NeuerLauf() => Interlocked.Increment(ref _laufZaehler);

    /// <summary>Meldet die Änderung oder merkt sie während einer Sammlung vor.</summary>
    /// <returns>Die Zahl der auf ein Mal gemeldeten Wörterbücher.</returns>
    internal int MeldeNeu()
    {
        // Inside BeginInit/EndInit the change is only noted and reported by the outermost EndInit,
        // so 0 dictionaries are reported now.
        if (_init > 0)
        {
            _ausstehend = true;
            return 0;
        }
        return MeldeJetzt(NeuerLauf());
    }
    /// <summary>Prüft, ob dieser Thread schreiben darf; ein eingefrorenes Wörterbuch verwirft.</summary>
    private void PruefeSchreiben() => PruefeSchreiben(pruefeEingefroren: true);
    /// <summary>Prüft nur den Besitzthread, nicht das Einfrieren.</summary>
    internal void PruefeBesitzer() => PruefeSchreiben(pruefeEingefroren: false);

    private void PruefeSchreiben(bool pruefeEingefroren)
    {
        if (pruefeEingefroren && _eingefroren)
            throw new InvalidOperationException("Das Wörterbuch ist eingefroren und kann nicht geändert werden.");
        int jetzt = Environment.CurrentManagedThreadId;
        if (_besitzer == 0) _besitzer = jetzt;        // das freie Wörterbuch bindet sich an den ersten Verwender
        else if (_besitzer != jetzt)
            throw new InvalidOperationException(
                "Ein Wörterbuch darf nur von dem Thread geändert werden, dem es gehört.");
    }

    /// <summary>Setzt den Wert zum <paramref name="schluessel"/>; gleicher Wert löst keine Änderung aus.</summary>
    public void Setze<T>(RessourcenSchluessel<T> schluessel, T wert)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        PruefeSchreiben();
        // Value types compare by Equals and reference types by identity. Setting an equal but
        // distinct string instance therefore still counts as a change and notifies.
        if (_werte.TryGetValue(schluessel, out var alt)
            && (typeof(T).IsValueType ? Equals(alt, wert) : ReferenceEquals(alt, wert))) return;
        _werte[schluessel] = wert;
        MeldeNeu();
    }

    /// <summary>Beginnt eine Sammlung von Änderungen; gemeldet wird erst beim äußersten <see cref="EndInit"/>.</summary>
    public void BeginInit()
    {
        PruefeSchreiben();
        _init++;
    }

    /// <summary>Beendet die Sammlung; beim äußersten Aufruf werden ausstehende Änderungen in einer Meldung zusammengefasst.</summary>
    public void EndInit()
    {
        PruefeSchreiben();
        if (_init == 0) throw new InvalidOperationException("EndInit ohne vorheriges BeginInit.");
        // Only the outermost EndInit reports, and only if something changed in between. BeginInit
        // twice, one Setze, then EndInit twice notifies once.
        if (--_init > 0 || !_ausstehend) return;
        _ausstehend = false;
        MeldeJetzt(NeuerLauf());
    }

    /// <summary>Sammelt die noch lebenden einbindenden Wörterbücher und räumt eingesammelte Einträge aus.</summary>
    private ResourceDictionary[] HoleEinbindende()
    {
        lock (EinbindendeSperre)
        {
            List<WeakReference<ResourceDictionary>>? dicts = _einbindende;
            if (dicts is null || dicts.Count == 0) return Array.Empty<ResourceDictionary>();
            List<ResourceDictionary> lebend = new(dicts.Count);
            for (int i = 0; i < dicts.Count; i++)
            {
                // Collected entries are removed in place. Decrementing i keeps the index on the
                // element that moved into the slot.
                if (dicts[i].TryGetTarget(out ResourceDictionary? ziel)) lebend.Add(ziel);
                else dicts.RemoveAt(i--);
            }
            // Returns a copy, so the change callbacks run outside the lock.
            return lebend.ToArray();
        }
    }

    /// <summary>
    /// Meldet die Änderung an dieses Wörterbuch und, in der Breite, an alle, die es einbinden.
    /// </summary>
    /// <returns>Die Zahl der gemeldeten Wörterbücher.</returns>
    private int MeldeJetzt(long lauf)
    {
        ExceptionDispatchInfo? meldung = null;
        int gemeldet = 0;
        Queue<(ResourceDictionary Ziel, int Tiefe)>? rest = null;
        ResourceDictionary jetzt = this;
        int tiefe = 0;
        // Der Besuchsvermerk wird mit Enthaelt und FriereEin geteilt; jeder Lauf hat eine eigene Nummer.
        _besuch = lauf;
        while (true)
        {
            // Breadth-first: this dictionary first, then its direct includers, then theirs, each
            // at most once per run.
            gemeldet++;
            try
            {
                // Eine Ausnahme wird festgehalten und nach dem Durchlauf erneut geworfen.
                jetzt._geaendert?.Invoke();
            }
            catch (Exception e)
            {
                // Only the first exception is kept, and every remaining dictionary is still
                // notified.
                meldung ??= ExceptionDispatchInfo.Capture(e);
            }
            // Includers at depth MaxEinbindungsTiefe are notified but not followed, so at most 17
            // levels are reached.
            if (tiefe < MaxEinbindungsTiefe)
            {
                foreach (ResourceDictionary dict in jetzt.HoleEinbindende())
                {
                    if (dict._besuch == lauf) continue;
                    // An includer inside its own BeginInit is marked pending instead of notified,
                    // and is not followed. Its EndInit reports to its own includers later.
                    if (dict._init > 0) { dict._ausstehend = true; continue; }
                    // The stamp is set when queued, not when handled, so a dictionary reachable
                    // over two paths is queued once.
                    dict._besuch = lauf;
                    (rest ??= new Queue<(ResourceDictionary, int)>()).Enqueue((dict, tiefe + 1));
                }
            }
            if (rest is null || rest.Count == 0) break;
            (jetzt, tiefe) = rest.Dequeue();
        }
        meldung?.Throw();
        return gemeldet;
    }
    /// <summary>Sucht den Wert zum Schlüssel; eigene Teile vor eingebundenen, spätere Einbindungen vor früheren.</summary>
    public bool TryGet<T>(RessourcenSchluessel<T> schluessel, out T? wert)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        // The dictionary itself counts as the first one searched.
        int durchsucht = 1;
        // The value was stored by Setze<T> under this same key object, so the cast matches T.
        if (Suche(schluessel, 0, ref durchsucht, out object? roh)) { wert = (T)roh!; return true; }
        wert = default;
        return false;
    }

    /// <summary>Sucht in den eigenen Teilen, dann in den Einbindungen vom letzten zum ersten; ein Treffer verdeckt gleiche Schlüssel weiter vorn.</summary>
    private bool Suche(object schluessel, int tiefe, ref int durchsucht, out object? roh)
    {
        if (_werte.TryGetValue(schluessel, out roh)) return true;
        EingebundeneListe? liste = _eingebunden;
        // At depth MaxEinbindungsTiefe only own entries count, and deeper merges are not
        // consulted.
        if (liste is { Count: > 0 } && tiefe < MaxEinbindungsTiefe)
        {
            for (int i = liste.Count - 1; i >= 0; i--)      // letzte Einbindung vor der ersten
            {
                // Past MaxDurchsucht visits every level unwinds with "not found", even if a later
                // dictionary holds the key.
                if (++durchsucht > MaxDurchsucht) { roh = null; return false; }
                if (liste[i].Suche(schluessel, tiefe + 1, ref durchsucht, out roh)) return true;
            }
        }
        roh = null;
        return false;
    }

    /// <summary>
    /// Ob <paramref name="ziel"/> dieses Wörterbuch selbst ist oder darin eingebunden ist. Jeder Knoten wird je Lauf
    /// höchstens einmal besucht; ein Baum, der tiefer als <see cref="MaxEinbindungsTiefe"/> reicht oder mehr als
    /// <see cref="MaxDurchsucht"/> Besuche braucht, zählt ebenfalls als Treffer.
    /// </summary>
    private bool Enthaelt(ResourceDictionary ziel, long lauf, int tiefe, ref int durchsucht)
    {
        if (ReferenceEquals(this, ziel)) return true;
        EingebundeneListe? liste = _eingebunden;
        // A dictionary without merges is neither stamped nor descended into; only the identity
        // check above applies.
        if (liste is not { Count: > 0 }) return false;
        if (_besuch == lauf) return false;
        _besuch = lauf;
        // Reaching the depth limit counts as containing, so an insert that would nest too deeply
        // is rejected like a cycle.
        if (tiefe >= MaxEinbindungsTiefe) return true;
        foreach (ResourceDictionary dict in liste)
        {
            if (++durchsucht > MaxDurchsucht || dict.Enthaelt(ziel, lauf, tiefe + 1, ref durchsucht))
                return true;
        }
        return false;
    }
    /// <summary>Nimmt einen Teil heraus und meldet die Änderung im Falle eines Fundes.</summary>
    public bool Entferne<T>(RessourcenSchluessel<T> schluessel)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        PruefeSchreiben();
        if (!_werte.Remove(schluessel)) return false;
        MeldeNeu();
        return true;
    }

    /// <summary>Wird beim Aufnehmen in eine <see cref="EingebundeneListe"/> gerufen; der umgekehrte Aufruf ist <see cref="TrageAus"/>.</summary>
    private void TrageEin(ResourceDictionary einbindend)
    {
        // A frozen dictionary cannot change, so its includers need no tracking. This return also
        // skips its owner check, which lets it be merged into dictionaries of other threads.
        if (_eingefroren) return;   // ein Eingefrorenes trägt keine Einbindenden ein
        PruefeBesitzer();
        lock (EinbindendeSperre)
            (_einbindende ??= new List<WeakReference<ResourceDictionary>>()).Add(
                new WeakReference<ResourceDictionary>(einbindend));
    }

    /// <summary>Nimmt einen Eintrag des Einbindenden aus <see cref="TrageEin"/> heraus und räumt dabei eingesammelte Einträge weg.</summary>
    private void TrageAus(ResourceDictionary einbindend)
    {
        lock (EinbindendeSperre)
            if (_einbindende is not null)
                for (int i = _einbindende.Count - 1; i >= 0; i--)
                {
                    bool hat = _einbindende[i].TryGetTarget(out ResourceDictionary? wer);
                    // Dead references are dropped on the way. The loop stops after the first live
                    // match, so if the same includer merged this dictionary twice, one removal
                    // undoes one TrageEin.
                    if (!hat || ReferenceEquals(wer, einbindend))
                    {
                        _einbindende.RemoveAt(i);
                        if (hat) break;
                    }
                }
    }

    /// <summary>Die Liste der eingebundenen Wörterbücher; Einfügen prüft auf Kreise und Tiefe und trägt den Besitzer als Einbindenden ein, Entfernen trägt ihn wieder aus.</summary>
    private sealed class EingebundeneListe : Collection<ResourceDictionary>
    {
        private readonly ResourceDictionary _besitzer;
        public EingebundeneListe(ResourceDictionary besitzer) => _besitzer = besitzer;

        protected override void InsertItem(int index, ResourceDictionary item)
        {
            Pruefe(item);
            // SetItem needs no such limit because the count stays the same there.
            if (Count >= ResourceDictionary.MaxEingebunden)
                throw new InvalidOperationException(
                    $"Ein Wörterbuch bindet höchstens {ResourceDictionary.MaxEingebunden} weitere ein.");
            // TrageEin runs before the insert, so if its owner check throws, the list is
            // unchanged.
            item.TrageEin(_besitzer);
            base.InsertItem(index, item);
            _besitzer.MeldeNeu();
        }

        protected override void SetItem(int index, ResourceDictionary item)
        {
            Pruefe(item);
            ResourceDictionary alt = this[index];
            // The new item is registered before the old one is unregistered. Replacing an entry
            // with itself keeps one registration, and a failing TrageEin leaves everything as it
            // was.
            item.TrageEin(_besitzer);
            alt.TrageAus(_besitzer);
            base.SetItem(index, item);
            _besitzer.MeldeNeu();
        }

        protected override void RemoveItem(int index)
        {
            _besitzer.PruefeSchreiben();
            this[index].TrageAus(_besitzer);
            base.RemoveItem(index);
            _besitzer.MeldeNeu();
        }

        protected override void ClearItems()
        {
            _besitzer.PruefeSchreiben();
            if (Count == 0) return;
            foreach (ResourceDictionary dict in this) dict.TrageAus(_besitzer);
            base.ClearItems();
            _besitzer.MeldeNeu();
        }

        private void Pruefe(ResourceDictionary item)
        {
            ArgumentNullException.ThrowIfNull(item);
            _besitzer.PruefeSchreiben();                 // die Kreisprüfung unten liest Stände, die nur der Besitzthread ändert
            int durchsucht = 0;
            // Needs a fresh run number because Enthaelt stamps visited dictionaries. A cycle means
            // the item already reaches the owner, e.g. merging A into B while B is merged in A.
            if (item.Enthaelt(_besitzer, NeuerLauf(), 0, ref durchsucht))
                throw new InvalidOperationException(
                    "Das Wörterbuch enthält das einbindende schon (Kreis) oder ist zu tief verschachtelt.");
        }
    }
    /// <summary>Die größtmögliche Zahl der Einbindungen ineinander bis zur Unterbrechung des Abrufs.</summary>
    public const int MaxEinbindungsTiefe = 16;

    /// <summary>Die größtmögliche Zahl unmittelbarer Einbindungen in ein Wörterbuch — eine Grenze gegen den Speicher.</summary>
    public const int MaxEingebunden = 64;

    /// <summary>Die größtmögliche Zahl eingesehener Wörterbücher bis zur Unterbrechung des Abrufs.</summary>
    /// <remarks>
    /// Ein Wörterbuch darf an mehreren Stellen eingebunden sein, und die Suche folgt jeder Stelle; die Grenze hält
    /// den Aufwand auch dann beschränkt.
    /// </remarks>
    public const int MaxDurchsucht = 256;
}

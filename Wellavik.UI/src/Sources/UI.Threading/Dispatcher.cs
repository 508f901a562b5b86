using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Reaktiv = Wellavik.UI.Reaktiv;

namespace Wellavik.UI.Threading;

/// <summary>Abarbeitungsschleife, die auf einen Aufwecker wartet statt Bildern nachzujagen.</summary>
/// <remarks>
/// Ein Dispatcher gehört dem Thread, auf dem er entsteht, und nur diesem: beantragen darf ihn
/// jeder Thread, abarbeiten und auflösen dagegen niemand sonst.
///
/// <para>Trifft Arbeit ein, während der Dispatcher leer war oder von einem fremden Thread aus,
/// wird das <see cref="Signal"/> gesetzt und der Aufwecker gerufen (<see cref="SetzeAufwecker(Action)"/>).
/// Wer die Sperre gerade hält, ruft nichts auf, sondern merkt es; gerufen wird nach der Freigabe.</para>
/// </remarks>
public sealed class Dispatcher : IDisposable
{
    /// <summary>Obergrenze der eingereihten Arbeiten über alle Vorränge, in diesem Aufbau beliebig festegelegt.</summary>
    public const int MaxEingereiht = 1_048_576;

    /// <summary>Anzahl der Vorränge.</summary>
    private const int Stufen = 5;

    /// <summary>Der späteste Zeitpunkt, den <see cref="Plus"/> liefert.</summary>
    private const long Ewigtag = long.MaxValue - 1;

    /// <summary>Der Dispatcher, der auf diesem Faden entstanden und noch nicht aufgelöst ist.</summary>
    [ThreadStatic]
    private static Dispatcher? _aktuell;

    /// <summary>Der Vermittlungsweg, der davor lag.</summary>
    /// <remarks>Beim Auflösen wird er nur zurückgesetzt, wenn noch der Vermittlungsweg dieses Dispatchers eingerichtet ist.</remarks>
    private readonly SynchronizationContext? _vorher;

    private int _anzahl;
    private bool _beendet;
    private bool _vollGemeldet;

    /// <summary>Die Sperre, die den Stand zusammenhält.</summary>
    private readonly Lock _sperre = new();

    /// <summary>Eine eingereihte Arbeit: entweder eine Arbeit mit Zustand oder ein Rückruf des Vermittlungswegs.</summary>
    private readonly record struct Eintrag(Action<object?>? Arbeit, SendOrPostCallback? Rueckruf, object? Zustand)
    {
        /// <summary>Die Arbeit, die der Dispatcher genau einmal ausführt.</summary>
        public Action<object?>? Arbeit { get; init; } = Arbeit;

        /// <summary>Der Rückruf, der gerufen wird, wenn keine Arbeit gesetzt ist.</summary>
        public SendOrPostCallback? Rueckruf { get; init; } = Rueckruf;

        /// <summary>Der Zustand, der an Arbeit oder Rückruf geht.</summary>
        public object? Zustand { get; init; } = Zustand;

        /// <summary>Ruft die Arbeit, sonst den Rückruf.</summary>
        public void Rufe()
        {
            if (Arbeit is { } a) a(Zustand);
            else Rueckruf!(Zustand);
        }
    }

    /// <summary>Je Vorrang ein Ring der eingereihten Arbeiten.</summary>
    /// <remarks>Die Arbeitsgrenze bleibt über alle Vorränge hinweg dieselbe, der Vorrang ergibt sich nur in der Wahl.</remarks>
    private readonly Ring[] _ringe = new Ring[Stufen];

    /// <summary>Das Signal, das gesetzt wird, sobald Arbeit eintrifft oder der Dispatcher endet.</summary>
    private readonly AutoResetEvent _signal = new(false);

    /// <summary>Der Haken, der gerufen wird, wenn eingereihte Arbeit den Dispatcher wecken soll; höchstens einmal setzbar.</summary>
    private Action? _aufwecker;

    /// <summary>Ein Aufruf des Aufweckers, der eintreffen will, während die Sperre gehalten wird.</summary>
    /// <remarks>0 oder 1; gestellt wird unter der Sperre, gerufen danach.</remarks>
    private int _hakenAusstehend;

    /// <summary>Die Arbeitsgrenze des Dispatchers.</summary>
    private readonly int _deckel;

    /// <summary>Die Grenze der gleichzeitig laufenden Zeitgeber: der nächste Start wird außerhalb von ihr abgewiesen.</summary>
    public const int MaxZeitgeber = 100_000;

    /// <summary>Die Grenze der gleichzeitig laufenden Zeitgeber, lebendig an einem Dispatcher.</summary>
    private readonly int _zeitgeberDeckel;

    private int _heapAnzahl;
    private int _aktiveZeitgeber;
    private long _folge;
    private long _letzteZeit;
    private bool _pruefungEingereiht;

    /// <summary>Wird gerufen, nachdem ein Dispatcher aufgelöst worden ist.</summary>
    internal static event Action<Dispatcher>? DispatcherBeendet;

    /// <summary>Die Uhr, an der die Wecktage gemessen werden.</summary>
    private Uhr _uhr = Systemuhr.Instanz;

    /// <summary>Die Zeitgeber mit Blick auf ihren Wecktag, vorn der nächste.</summary>
    private DispatcherTimer?[] _heap = new DispatcherTimer?[16];

    /// <summary>Der Tag, den die Uhr zuletzt geweckt bekam, oder der Ewigtag, solange der Heap leer war.</summary>
    /// <remarks>Nur für das Aufwecken: zwei Abfuhren mit demselben Kopf müssen nicht zweimal zur Uhr.</remarks>
    private long _geweckt = long.MaxValue;

    private Dispatcher(int deckel, int zeitgeberDeckel)
    {
        for (int i = 0; i < Stufen; i++) _ringe[i] = new Ring();
        _deckel = deckel;
        _zeitgeberDeckel = zeitgeberDeckel;
        Thread = Environment.CurrentManagedThreadId;
        _vorher = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new DispatcherKontext(this));
    }

    /// <summary>Der Dispatcher, der auf diesem Faden entstanden und nicht aufgelöst ist.</summary>
    /// <remarks>Gesetzt wird er in <see cref="Erzeuge"/> am eigenen Faden, entnommen in <see cref="Dispose()"/>,
    /// ebenda: also holt jeder Faden seinen eigenen.</remarks>
    public static Dispatcher? Aktuell => _aktuell;

    /// <summary>Die Kennung des Threads, dem der Dispatcher gehört.</summary>
    public int Thread { get; }

    /// <summary>Ob der aufrufende Thread der Eigentümer ist.</summary>
    public bool HatZugriff => Environment.CurrentManagedThreadId == Thread;

    private bool Beendet
    {
        get
        {
            using (_sperre.EnterScope()) return _beendet;
        }
    }

    /// <summary>Die Zahl der eingereihten Arbeiten.</summary>
    public int Anzahl
    {
        get
        {
            using (_sperre.EnterScope()) return _anzahl;
        }
    }

    /// <summary>Das Signal, auf das ein Wartender für neue Arbeit warten kann.</summary>
    public WaitHandle Signal => _signal;

    internal Action? Aufwecker => Volatile.Read(ref _aufwecker);

    internal bool SperreGehalten => _sperre.IsHeldByCurrentThread;

    /// <summary>Setzt den Aufwecker; gelingt nur beim ersten Mal.</summary>
    internal bool SetzeAufwecker(Action haken)
    {
        ArgumentNullException.ThrowIfNull(haken);
        return Interlocked.CompareExchange(ref _aufwecker, haken, null) == null;
    }

    private void RufeAufwecker()
    {
        if (_sperre.IsHeldByCurrentThread)
        {
            Volatile.Write(ref _hakenAusstehend, 1);
            return;
        }
        try { Volatile.Read(ref _aufwecker)?.Invoke(); }
        catch (Exception e) { Anwendung.Melde(e); }
    }

    private void LeereHaken()
    {
        if (Volatile.Read(ref _hakenAusstehend) == 0 || _sperre.IsHeldByCurrentThread) return;
        if (Interlocked.Exchange(ref _hakenAusstehend, 0) == 1) RufeAufwecker();
    }

    /// <summary>Erzeugt den Dispatcher dieses Threads.</summary>
    public static Dispatcher Erzeuge()
    {
        if (_aktuell != null) throw new InvalidOperationException("Dieser Thread hat schon einen Dispatcher.");
        return _aktuell = new Dispatcher(MaxEingereiht, MaxZeitgeber);
    }

    internal static Dispatcher ErzeugeMitDeckel(int deckel, int zeitgeberDeckel = MaxZeitgeber)
    {
        if (_aktuell != null) throw new InvalidOperationException("Dieser Thread hat schon einen Dispatcher.");
        return _aktuell = new Dispatcher(deckel, zeitgeberDeckel);
    }

    /// <summary>Reiht eine Arbeit unter dem angegebenen Vorrang ein.</summary>
    public void Post(DispatcherPrioritaet prioritaet, Action arbeit)
    {
        ArgumentNullException.ThrowIfNull(arbeit);
        Post(prioritaet, static zustand => ((Action)zustand!)(), arbeit);
    }

    /// <summary>Reiht eine Arbeit mit Zustand unter dem angegebenen Vorrang ein.</summary>
    public void Post(DispatcherPrioritaet prioritaet, Action<object?> arbeit, object? zustand)
    {
        ArgumentNullException.ThrowIfNull(arbeit);
        switch (Stelle(prioritaet, new Eintrag(arbeit, null, zustand)))
        {
            case Ergebnis.Beendet:
                throw new ObjectDisposedException("Dispatcher", "Der Dispatcher ist beendet.");
            case Ergebnis.Voll:
                throw new InvalidOperationException($"Mehr als {_deckel} Arbeiten eingereiht.");
        }
    }

    private bool PostKontext(SendOrPostCallback rueckruf, object? zustand)
    {
        var ergebnis = Stelle(DispatcherPrioritaet.Normal, new Eintrag(null, rueckruf, zustand));
        if (ergebnis != Ergebnis.Voll) return ergebnis == Ergebnis.Ok;

        bool melden;
        using (_sperre.EnterScope())
        {
            melden = !_vollGemeldet;
            _vollGemeldet = true;
        }
        if (melden)
            Anwendung.Melde(new InvalidOperationException($"Mehr als {_deckel} Arbeiten eingereiht; weitere Lieferungen werden verworfen."));
        return false;
    }

    internal static bool TryPost(SynchronizationContext kontext, SendOrPostCallback rueckruf, object? zustand)
    {
        if (kontext is DispatcherKontext dispatcherKontext)
            return dispatcherKontext.Dispatcher.PostKontext(rueckruf, zustand);
        kontext.Post(rueckruf, zustand);
        return true;
    }

    private Ergebnis Stelle(DispatcherPrioritaet prioritaet, Eintrag eintrag, bool rufeHaken = true)
    {
        if ((byte)prioritaet >= Stufen)
            throw new ArgumentOutOfRangeException(nameof(prioritaet), prioritaet, "Unbekannter Vorrang.");

        bool aufwecken;
        using (_sperre.EnterScope())
        {
            if (_beendet) return Ergebnis.Beendet;
            if (_anzahl >= _deckel) return Ergebnis.Voll;
            _ringe[(int)prioritaet].Stelle(eintrag);
            aufwecken = _anzahl++ == 0 || !HatZugriff;
            if (aufwecken) _signal.Set();
        }
        if (aufwecken && rufeHaken) RufeAufwecker();
        return Ergebnis.Ok;
    }

    /// <summary>Führt die Arbeit auf dem Thread des Dispatchers aus und wartet auf ihr Ende.</summary>
    public void Invoke(Action arbeit, DispatcherPrioritaet prioritaet = DispatcherPrioritaet.Normal)
    {
        ArgumentNullException.ThrowIfNull(arbeit);
        if (HatZugriff)
        {
            arbeit();
            return;
        }
        using var auftrag = new Auftrag(arbeit);
        Post(prioritaet, static zustand => ((Auftrag)zustand!).Fuehre(), auftrag);
        auftrag.Fertig.Wait();
        auftrag.Fehler?.Throw();
    }

    /// <summary>Arbeitet die zu Beginn eingereihten Arbeiten ab Vorrang <paramref name="mindestens"/> ab.</summary>
    /// <returns>Die Zahl der ausgeführten Arbeiten.</returns>
    public int Abarbeiten(DispatcherPrioritaet mindestens = DispatcherPrioritaet.Hintergrund)
    {
        PruefeZugriff();
        PruefeZeitgeber();
        int vorhanden = Anzahl;
        int erledigt = 0;
        while (erledigt < vorhanden && Nimm(mindestens, out var eintrag))
        {
            erledigt++;
            Reaktiv.SignalArgs.Betrete();
            try
            {
                eintrag.Rufe();
            }
            catch (Exception e) when (Reaktiv.SignalArgs.MeldeEinmal(e))
            {
            }
            finally
            {
                Reaktiv.SignalArgs.Verlasse();
            }
        }
        return erledigt;
    }

    /// <summary>Blockiert, bis Arbeit eingereiht oder der Dispatcher beendet ist.</summary>
    public void WarteAufArbeit()
    {
        PruefeZugriff();
        while (!Beendet && Anzahl == 0) _signal.WaitOne();
    }

    /// <summary>Beendet den Dispatcher; liegende Aufrufe von <see cref="Invoke"/> werden abgebrochen.</summary>
    public void Dispose()
    {
        PruefeZugriff();
        Eintrag[] rest;
        using (_sperre.EnterScope())
        {
            if (_beendet) return;
            _beendet = true;
            rest = new Eintrag[_anzahl];
            int n = 0;
            foreach (var ring in _ringe)
                while (ring.Nimm(out var eintrag)) rest[n++] = eintrag;
            _anzahl = 0;
            BeendeZeitgeber(rest);
            _signal.Set();
        }

        foreach (var eintrag in rest)
            if (eintrag.Zustand is Auftrag auftrag) auftrag.Breche();

        if (SynchronizationContext.Current is DispatcherKontext kontext && ReferenceEquals(kontext.Dispatcher, this))
            SynchronizationContext.SetSynchronizationContext(_vorher);
        if (ReferenceEquals(_aktuell, this)) _aktuell = null;
        DispatcherBeendet?.Invoke(this);
    }

    private bool Nimm(DispatcherPrioritaet mindestens, out Eintrag eintrag)
    {
        using (_sperre.EnterScope())
        {
            for (int i = Stufen - 1; i >= (int)mindestens; i--)
            {
                if (_ringe[i].Nimm(out eintrag))
                {
                    _anzahl--;
                    _vollGemeldet = false;
                    return true;
                }
            }
        }
        eintrag = default;
        return false;
    }

    private void PruefeZugriff()
    {
        if (!HatZugriff)
            throw new InvalidOperationException($"Der Dispatcher gehört Thread {Thread}; Thread {Environment.CurrentManagedThreadId} darf ihn nicht abarbeiten.");
    }

    internal object? WeckerZustand { get; set; }

    /// <summary>Die Uhr, mit der der Dispatcher seine Fristen misst.</summary>
    /// <remarks>Setzen darf nur der eigene Thread; geplante Zeitgeber behalten beim Tausch ihre Restzeit.</remarks>
    public Uhr Uhr
    {
        get => Volatile.Read(ref _uhr);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            PruefeZugriff();
            try { SetzeUhr(value); }
            finally { LeereHaken(); }
        }
    }

    private void SetzeUhr(Uhr value)
    {
        using var sperre = _sperre.EnterScope();
        var alt = _uhr;
        if (ReferenceEquals(alt, value) || _beendet) return;
        var alterStand = LiesJetzt();

        try { alt.Loese(this); }
        catch (Exception e) { MeldeUhrFehler(e); }
        _uhr = value;
        var neuerStand = LiesJetzt();

        for (int i = 0; i < _heapAnzahl; i++)
        {
            var z = _heap[i]!;
            var rest = z.Faelligkeit - alterStand;
            z.Faelligkeit = Plus(neuerStand, rest < 0 ? 0 : rest);
        }
        for (int i = _heapAnzahl / 2 - 1; i >= 0; i--) HeapAb(i);
        _geweckt = long.MaxValue;
        ArmeNeu();
    }

    /// <summary>Von der Uhr gerufen: reiht eine Prüfung der Zeitgeber unter Vorrang <see cref="DispatcherPrioritaet.Eingabe"/> ein.</summary>
    /// <remarks>Liegt schon eine eingereihte Prüfung, bleibt es bei ihr.</remarks>
    internal void WeckePruefung()
    {
        bool ausgeweckt;
        using (var sperre = _sperre.EnterScope())
        {
            _geweckt = long.MaxValue;
            if (_beendet || _pruefungEingereiht) return;
            _pruefungEingereiht = true;
            ausgeweckt = Stelle(DispatcherPrioritaet.Eingabe, new Eintrag(PruefungLief, null, this), rufeHaken: false) == Ergebnis.Ok;
            if (!ausgeweckt) _pruefungEingereiht = false;
        }
        if (ausgeweckt) RufeAufwecker();
    }

    private static readonly Action<object?> PruefungLief = zustand => ((Dispatcher)zustand!).PruefungErledigt();

    /// <summary>Der Lauf der eingereihten Prüfung.</summary>
    private void PruefungErledigt()
    {
        using (_sperre.EnterScope()) _pruefungEingereiht = false;
        PruefeZeitgeber(signalisieren: true);
    }

    /// <summary>Prüft die Wecktage: jeder abgelaufene Zeitgeber wird unter seinem Vorrang eingereiht, bis der Deckel voll ist.</summary>
    /// <remarks>Ist <paramref name="signalisieren"/> gesetzt und wurde etwas eingereiht, werden Signal und Aufwecker gerufen;
    /// der Aufwecker erst nach dem Freigeben der Sperre.</remarks>
    private void PruefeZeitgeber(bool signalisieren = false)
    {
        try { PruefeInnen(signalisieren); }
        finally { LeereHaken(); }
    }

    private void PruefeInnen(bool signalisieren)
    {
        bool gestellt = false;
        using (var sperre = _sperre.EnterScope())
        {
            if (_beendet || _heapAnzahl == 0) return;
            var jetzt = LiesJetzt();
            while (_heapAnzahl > 0 && _anzahl < _deckel)
            {
                var kopf = _heap[0]!;
                if (kopf.Faelligkeit > jetzt) break;
                HeapEntferne(kopf);
                kopf.Phase = DispatcherTimerPhase.Eingereiht;
                _ringe[(int)kopf.Prioritaet].Stelle(new Eintrag(
                    DispatcherTimer.FeuereAktion, null, kopf));
                _anzahl++;
                gestellt = true;
            }
            if (gestellt && signalisieren) _signal.Set();
            ArmeNeu();
        }
        if (gestellt && signalisieren) RufeAufwecker();
    }

    /// <summary>Plant den Zeitgeber neu, wenn sein Tick beginnt.</summary>
    /// <returns><see langword="false"/>, wenn er inzwischen gestoppt wurde oder der Dispatcher beendet ist.</returns>
    internal bool BeginneTick(DispatcherTimer t)
    {
        try { return BeginneTickInnen(t); }
        finally { LeereHaken(); }
    }

    private bool BeginneTickInnen(DispatcherTimer t)
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet || t.Phase != DispatcherTimerPhase.Eingereiht) return false;
        Plane(t);
        return true;
    }

    /// <summary>Startet den Zeitgeber; wirft, wenn schon <see cref="_zeitgeberDeckel"/> Zeitgeber laufen.</summary>
    internal void StarteZeitgeber(DispatcherTimer t)
    {
        try { StarteInnen(t); }
        finally { LeereHaken(); }
    }

    private void StarteInnen(DispatcherTimer t)
    {
        using var sperre = _sperre.EnterScope();
        if (t.Aktiv || _beendet) return;
        if (_aktiveZeitgeber >= _zeitgeberDeckel)
            throw new InvalidOperationException($"Mehr als {_zeitgeberDeckel} Timer laufen gleichzeitig; ein weiterer startet nicht.");
        t.Aktiv = true;
        _aktiveZeitgeber++;
        Plane(t);
    }

    /// <summary>Stoppt den Zeitgeber und nimmt ihn aus dem Heap.</summary>
    internal void StoppeZeitgeber(DispatcherTimer t)
    {
        try { StoppeInnen(t); }
        finally { LeereHaken(); }
    }

    private void StoppeInnen(DispatcherTimer t)
    {
        using var sperre = _sperre.EnterScope();
        if (!t.Aktiv) return;
        t.Aktiv = false;
        _aktiveZeitgeber--;
        if (t.Phase == DispatcherTimerPhase.Geplant)
        {
            HeapEntferne(t);
            ArmeNeu();
        }
        t.Phase = DispatcherTimerPhase.Ruhend;
    }

    /// <summary>Nimmt den neuen Zeitabstand an; ein laufender Zeitgeber wird ab jetzt neu geplant.</summary>
    internal void SetzeIntervall(DispatcherTimer t, TimeSpan wert, long ms)
    {
        try { SetzeIntervallInnen(t, wert, ms); }
        finally { LeereHaken(); }
    }

    private void SetzeIntervallInnen(DispatcherTimer t, TimeSpan wert, long ms)
    {
        using var sperre = _sperre.EnterScope();
        t.IntervalWert = wert;
        t.IntervallMs = ms;
        if (!t.Aktiv || _beendet) return;
        if (t.Phase == DispatcherTimerPhase.Geplant) HeapEntferne(t);
        Plane(t);
    }

    internal TimeSpan LiesIntervall(DispatcherTimer t)
    {
        using var sperre = _sperre.EnterScope();
        return t.IntervalWert;
    }

    internal bool LiesAktiv(DispatcherTimer t)
    {
        using var sperre = _sperre.EnterScope();
        return t.Aktiv;
    }

    /// <summary>Stellt den Zeitgeber mit dem nächsten Wecktag in den Heap und weckt die Uhr, sobald dieser zum Führer wird.</summary>
    /// <remarks>Unter der Sperre; aufgerufen nur aus ihr heraus (<see cref="StarteInnen"/>, <see cref="BeginneTickInnen"/>, <see cref="SetzeIntervallInnen"/>).</remarks>
    private void Plane(DispatcherTimer t)
    {
        t.Faelligkeit = Plus(LiesJetzt(), t.IntervallMs);
        t.Folge = ++_folge;
        t.Phase = DispatcherTimerPhase.Geplant;
        if (_heapAnzahl == _heap.Length) Array.Resize(ref _heap, _heap.Length * 2);
        _heap[_heapAnzahl] = t;
        t.HeapStelle = _heapAnzahl++;
        HeapAuf(t.HeapStelle);
        ArmeNeu();
    }

    /// <summary>Meldet der Uhr den nächsten Wecktag, sobald er sich geändert hat.</summary>
    /// <remarks>Den leeren Heap weckt sie mit dem größten Wert, also nie.</remarks>
    private void ArmeNeu()
    {
        var faellig = _heapAnzahl > 0 ? _heap[0]!.Faelligkeit : long.MaxValue;
        if (faellig == _geweckt) return;
        _geweckt = faellig;
        try { _uhr.WeckeUm(faellig, this); }
        // Ein Ausfall der Uhr bricht nichts ab, er wird gemeldet.
        catch (Exception e) { MeldeUhrFehler(e); }
    }

    /// <summary>Die Zeit der Uhr; fällt die Uhr aus, die zuletzt gelesene.</summary>
    private long LiesJetzt()
    {
        try { return _letzteZeit = _uhr.Jetzt; }
        catch (Exception e) { MeldeUhrFehler(e); return _letzteZeit; }
    }

    /// <summary>Meldet einen Ausfall der Uhr, indem der Fehler als Arbeit unter Vorrang <see cref="DispatcherPrioritaet.Eingabe"/> eingereiht wird.</summary>
    private void MeldeUhrFehler(Exception e)
    {
        if (_beendet) return;
        Stelle(DispatcherPrioritaet.Eingabe, new Eintrag(UhrFehler,
            null, ExceptionDispatchInfo.Capture(e)), rufeHaken: false);
    }

    private static readonly Action<object?> UhrFehler = zustand => ((ExceptionDispatchInfo)zustand!).Throw();

    /// <summary>Eine Zeit, die mit einem Zuschlag nicht überlaufen kann.</summary>
    private static long Plus(long zeit, long ms) => zeit <= Ewigtag - ms ? zeit + ms : Ewigtag;

    /// <summary>Setzt alle Zeitgeber still, auch die schon eingereihten, und löst die Uhr.</summary>
    private void BeendeZeitgeber(Eintrag[] rest)
    {
        void Beende(DispatcherTimer t) { t.Aktiv = false; t.Phase = DispatcherTimerPhase.Ruhend; t.HeapStelle = -1; }
        for (int i = 0; i < _heapAnzahl; i++) { Beende(_heap[i]!); _heap[i] = null; }
        _heapAnzahl = 0;
        foreach (var e in rest) if (e.Zustand is DispatcherTimer t) Beende(t);
        _aktiveZeitgeber = 0;
        _geweckt = long.MaxValue;
        try { _uhr.Loese(this); }
        catch (Exception e) { Anwendung.Melde(e); }
    }

    private static bool Frueher(DispatcherTimer a, DispatcherTimer b)
    => a.Faelligkeit < b.Faelligkeit || (a.Faelligkeit == b.Faelligkeit && a.Folge < b.Folge);

    /// <summary>Entfernt eine Stelle aus dem Heap und hält ihn gebaut.</summary>
    private void HeapEntferne(DispatcherTimer t)
    {
        var stelle = t.HeapStelle;
        t.HeapStelle = -1;
        var letzte = --_heapAnzahl;
        var zeitgeber = _heap[letzte]!;
        _heap[letzte] = null;
        if (stelle == letzte) return;
        _heap[stelle] = zeitgeber;
        zeitgeber.HeapStelle = stelle;
        HeapAuf(stelle);
        HeapAb(zeitgeber.HeapStelle);
    }

    /// <summary>Lässt den Zeitgeber an Stelle <paramref name="i"/> nach vorn steigen.</summary>
    private void HeapAuf(int i)
    {
        var zeitgeber = _heap[i]!;
        for (; i > 0; i = (i - 1) / 2)
        {
            var vater = _heap[(i - 1) / 2]!;
            if (!Frueher(zeitgeber, vater)) break;
            _heap[i] = vater;
            vater.HeapStelle = i;
        }
        _heap[i] = zeitgeber;
        zeitgeber.HeapStelle = i;
    }

    /// <summary>Lässt den Zeitgeber an Stelle <paramref name="i"/> nach hinten sinken.</summary>
    private void HeapAb(int i)
    {
        var zeitgeber = _heap[i]!;
        while (true)
        {
            int kind = 2 * i + 1;
            if (kind >= _heapAnzahl) break;
            if (kind + 1 < _heapAnzahl && Frueher(_heap[kind + 1]!, _heap[kind]!)) kind++;
            var kleinster = _heap[kind]!;
            if (!Frueher(kleinster, zeitgeber)) break;
            _heap[i] = kleinster;
            kleinster.HeapStelle = i;
            i = kind;
        }
        _heap[i] = zeitgeber;
        zeitgeber.HeapStelle = i;
    }

    /// <summary>Eine wachsende Ringwarteschlange der Einträge eines Vorrangs.</summary>
    private sealed class Ring
    {
        private Eintrag[] _feld = new Eintrag[16];
        private int _kopf;
        private int _anzahl;

        public void Stelle(Eintrag eintrag)
        {
            if (_anzahl == _feld.Length)
            {
                var neu = new Eintrag[_feld.Length * 2];
                for (int i = 0; i < _anzahl; i++) neu[i] = _feld[(_kopf + i) % _feld.Length];
                _feld = neu;
                _kopf = 0;
            }
            _feld[(_kopf + _anzahl) % _feld.Length] = eintrag;
            _anzahl++;
        }

        public bool Nimm(out Eintrag eintrag)
        {
            if (_anzahl == 0)
            {
                eintrag = default;
                return false;
            }
            eintrag = _feld[_kopf];
            _feld[_kopf] = default;
            _kopf = (_kopf + 1) % _feld.Length;
            _anzahl--;
            return true;
        }
    }

    /// <summary>Eine Arbeit aus <see cref="Invoke"/>, auf deren Ende der Aufrufer wartet.</summary>
    private sealed class Auftrag : IDisposable
    {
        private readonly Action _arbeit;

        public Auftrag(Action arbeit)
        {
            _arbeit = arbeit;
            Fertig = new ManualResetEventSlim(false);
        }

        public ManualResetEventSlim Fertig { get; }

        public ExceptionDispatchInfo? Fehler { get; private set; }

        public void Fuehre()
        {
            try
            {
                _arbeit();
            }
            catch (Exception e)
            {
                Fehler = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                Fertig.Set();
            }
        }

        public void Breche()
        {
            Fehler = ExceptionDispatchInfo.Capture(new ObjectDisposedException("Dispatcher", "Der Dispatcher wurde beendet, bevor die Arbeit lief."));
            Fertig.Set();
        }

        public void Dispose() => Fertig.Dispose();
    }

    /// <summary>Der Vermittlungsweg, der Rückrufe an den Dispatcher weitergibt.</summary>
    private sealed class DispatcherKontext : SynchronizationContext
    {
        public DispatcherKontext(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public Dispatcher Dispatcher { get; }

        public override void Post(SendOrPostCallback d, object? state)
        {
            ArgumentNullException.ThrowIfNull(d);
            Dispatcher.PostKontext(d, state);
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            ArgumentNullException.ThrowIfNull(d);
            Dispatcher.Invoke(() => d(state), DispatcherPrioritaet.Normal);
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private enum Ergebnis
    {
        Ok,
        Beendet,
        Voll,
    }
}

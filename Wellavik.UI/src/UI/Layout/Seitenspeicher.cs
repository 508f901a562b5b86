using System.Runtime.ExceptionServices;

namespace Wellavik.UI.Layout;

/// <summary>
/// Hält von einer <see cref="IVirtualDataSource{T}"/> nur den Ausschnitt im Speicher,
/// den die Ansicht zuletzt angefordert hat, und verdrängt bei Überschreitung von
/// <see cref="MaxSeiten"/> die am längsten nicht benutzten Seiten.
/// </summary>
/// <typeparam name="T">Art der Datenzeile.</typeparam>
/// <remarks>
/// Der Speicher gehört dem Thread, der ihn erzeugt hat. Ergebnisse, die auf einem anderen
/// Thread eintreffen, werden über den beim Erzeugen aktuellen
/// <see cref="SynchronizationContext"/> oder beim nächsten Zugriff übernommen.
/// </remarks>
public sealed class Seitenspeicher<T>
{
    private const int MaxFordereTiefe = 4;
    private readonly Dictionary<int, Eintrag> _seiten = [];
    private readonly List<Lieferung> _eingang = [];
    private readonly List<int> _puffer = [];
    private readonly List<(long Benutzt, int Nummer)> _kandidaten = [];
    private readonly IVirtualDataSource<T> _quelle;
    private readonly int _besitzer = Environment.CurrentManagedThreadId;
    private readonly SynchronizationContext? _kontext
        = SynchronizationContext.Current;
    // Spiegel von _eingang.Count, damit der Besitzer ohne Sperre prüfen kann, ob
    // Ergebnisse eingegangen sind.
    private int _eingangAnzahl;
    private DatenAnzahl _letzteAnzahl = DatenAnzahl.Bekannt(0);
    private List<ExceptionDispatchInfo>? _aufgeschoben;
    /// <summary>
    /// -1 means the end is not known yet.
    /// </summary>
    private int _ende = -1;
    private int _geladenBis;
    private int _ersteGefordert;
    /// <summary>
    /// Together with _ersteGefordert = 0, this means no page is requested yet.
    /// </summary>
    private int _letzteGefordert = -1;
    private int _fordereTiefe;
    /// <summary>
    /// Logical clock for Benutzt. It rises by one per Fordere or reload.
    /// </summary>
    private long _uhr;

    /// <summary>
    /// Meldet, dass neue Zeilen im Speicher liegen. Wird bei jeder geänderten Seite
    /// ausgelöst.
    /// </summary>
    public event Action? Geaendert;

    /// <summary>
    /// Meldet, dass die Seite mit der angegebenen Nummer geändert wurde. Wird mit
    /// <see cref="Geaendert"/> zugleich ausgelöst.
    /// </summary>
    public event Action<int>? SeiteGeaendert;

    /// <summary>
    /// Errichtet den Speicher zu einer Quelle.
    /// </summary>
    /// <param name="quelle">Die Quelle; auf dem Thread des Speichers zu fragen.</param>
    /// <param name="seitenGroesse">Zeilen je Seite.</param>
    /// <param name="maxSeiten">Am Stück im Speicher gehaltene Seiten (mindestens 1).</param>
    public Seitenspeicher(IVirtualDataSource<T> quelle, int seitenGroesse = 100,
                          int maxSeiten = 64)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentOutOfRangeException.ThrowIfLessThan(seitenGroesse, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(seitenGroesse, 10_000);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSeiten, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxSeiten, 100_000);
        _quelle = quelle;
        SeitenGroesse = seitenGroesse;
        MaxSeiten = maxSeiten;
    }

    /// <summary>Zeilen je Seite (Einheit von Anfrage und Verdrängung).</summary>
    public int SeitenGroesse { get; }

    /// <summary>
    /// Höchstens gehaltene Seitenzahl am Stück im Speicher. Angeforderte Seiten werden
    /// nie verdrängt; gestartete Abfragen zählen vom ersten Abruf an mit.
    /// </summary>
    public int MaxSeiten { get; }

    /// <summary>Seiten, die der Speicher gerade hält.</summary>
    public int GehalteneSeiten
    {
        get
        {
            Betrete();
            return _seiten.Count;
        }
    }

    /// <summary>
    /// Wirksame Anzahl der Zeilen. Ist das Ende noch nicht bekannt und kennt die Quelle
    /// ihre Anzahl nicht, reicht sie um <see cref="SeitenGroesse"/> über die geladenen
    /// Zeilen hinaus.
    /// </summary>
    public int Anzahl
    {
        get
        {
            Betrete();
            return WirksameAnzahl();
        }
    }

    /// <summary>
    /// Übernimmt eingegangene Ergebnisse und löst aufgeschobene Fehler aus.
    /// </summary>
    public void Verarbeite() => Betrete();

    /// <summary>
    /// Liefert den Ladezustand einer Zeile.
    /// </summary>
    /// <param name="index">Zeilenindex.</param>
    /// <param name="wert">
    /// Gelieferter Wert bei <see cref="ZeilenZustand.Geladen"/>, sonst
    /// <see langword="default"/>.
    /// </param>
    public ZeilenZustand Zustand(int index, out T? wert)
    {
        Betrete();
        wert = default;
        if (index < 0 || index >= WirksameAnzahl()
            || !_seiten.TryGetValue(index / SeitenGroesse, out var eintrag))
        {
            return ZeilenZustand.Fehlt;
        }

        if (eintrag.Zustand != ZeilenZustand.Geladen)
        {
            return eintrag.Zustand;
        }

        var lage = index - eintrag.Nummer * SeitenGroesse;
        if (lage >= eintrag.Anzahl)
        {
            return ZeilenZustand.Fehlt;
        }

        wert = eintrag.Zeilen![lage];
        return ZeilenZustand.Geladen;
    }

    /// <summary>Fehler der Seite, in der der Index liegt.</summary>
    public Exception? Fehler(int index)
    {
        Betrete();
        return index >= 0 && _seiten.TryGetValue(index / SeitenGroesse, out var eintrag)
            ? eintrag.Fehler
            : null;
    }

    /// <summary>
    /// Stellt die Seiten der Zeilen von <paramref name="von"/> bis ausschließlich
    /// <paramref name="bis"/> bereit: fehlende werden geladen, vorhandene als benutzt
    /// markiert, laufende Abfragen außerhalb des Bereichs abgebrochen. Mehr Seiten als
    /// <see cref="MaxSeiten"/> werden nicht angefordert.
    /// </summary>
    public void Fordere(int von, int bis)
    {
        Betrete();
        // Fordere can be re-entered. A source that completes synchronously delivers inside Lade,
        // and subscribers of Geaendert may then call Fordere again. Calls nested deeper than
        // MaxFordereTiefe are silently ignored.
        if (_fordereTiefe >= MaxFordereTiefe)
        {
            return;
        }

        _fordereTiefe++;
        try
        {
            var anzahl = WirksameAnzahl();
            von = Math.Clamp(von, 0, anzahl);
            bis = Math.Clamp(bis, von, anzahl);
            var nummerVon = von / SeitenGroesse;
            // The end page is capped at MaxSeiten pages from the first one, and the math is done
            // in long so that nummerVon + MaxSeiten cannot overflow. With SeitenGroesse 100,
            // MaxSeiten 3, von 250 and bis 1000, pages 2..4 are requested. An empty range gives
            // nummerBis = nummerVon - 1, so no page counts as requested.
            var nummerBis = bis > von
                ? (int)Math.Min((bis - 1L) / SeitenGroesse,
                                (long)nummerVon + MaxSeiten - 1L)
                : nummerVon - 1;
            _ersteGefordert = nummerVon;
            _letzteGefordert = nummerBis;
            var jetzt = ++_uhr;
            // Only the outermost call uses the shared buffer, so a nested call cannot clear it
            // while it is still in use.
            var zuEnde = _fordereTiefe == 1 ? _puffer : new List<int>();
            zuEnde.Clear();
            // Pages are collected first and removed afterwards, because the dictionary must not
            // change while it is being enumerated.
            foreach (var (nummer, eintrag) in _seiten)
            {
                if (eintrag.Zustand == ZeilenZustand.Laedt && !Gefordert(nummer))
                {
                    zuEnde.Add(nummer);
                }
            }
            foreach (var nummer in zuEnde)
            {
                if (_seiten.Remove(nummer, out var eintrag))
                {
                    Breche(eintrag);
                }
            }

            for (var nummer = nummerVon; nummer <= nummerBis; nummer++)
            {
                // This is rechecked on every pass because a nested Fordere, triggered through
                // Lade, may already have moved the requested range.
                if (!Gefordert(nummer))
                {
                    continue;
                }

                // Existing entries, including failed ones, are only marked as used. Failed pages
                // are reloaded only through Wiederhole.
                if (_seiten.TryGetValue(nummer, out var eintrag))
                {
                    eintrag.Benutzt = jetzt;
                }
                else
                {
                    Lade(nummer, jetzt);
                }
            }

            Verdraenge();
        }
        finally
        {
            _fordereTiefe--;
        }
    }

    /// <summary>
    /// Verwirft die fehlerhafte Seite zum Index und lädt sie neu, sofern sie im
    /// angeforderten Bereich liegt.
    /// </summary>
    public void Wiederhole(int index)
    {
        Betrete();
        if (index < 0)
        {
            return;
        }

        var nummer = index / SeitenGroesse;
        if (!_seiten.TryGetValue(nummer, out var eintrag)
            || eintrag.Zustand != ZeilenZustand.Fehler)
        {
            return;
        }

        // The entry is removed first, so a late result for the old entry fails IstAktuell.
        _seiten.Remove(nummer);
        if (Gefordert(nummer))
        {
            Lade(nummer, ++_uhr);
        }
    }

    private bool Gefordert(int nummer) => nummer >= _ersteGefordert && nummer <= _letzteGefordert;

    private int WirksameAnzahl()
        => _ende >= 0 ? _ende : Wirksam(LeseQuelle());

    private int Wirksam(DatenAnzahl anzahl)
    {
        // Negative counts from the source are treated as 0.
        var anzahlWert = Math.Max(anzahl.Wert, 0);
        return anzahl.Art switch
        {
            AnzahlArt.Bekannt => anzahlWert,
            AnzahlArt.Geschaetzt => Math.Max(anzahlWert, _geladenBis),
            _ => (int)Math.Min(_geladenBis + (long)SeitenGroesse, int.MaxValue),
        };
    }

    private DatenAnzahl LeseQuelle()
    {
        try
        {
            _letzteAnzahl = _quelle.Anzahl;
            return _letzteAnzahl;
        }
        catch (Exception fehler)
        {
            try
            {
                Anwendung.Melde(fehler);
            }
            catch (Exception)
            {
            }

            // If Anzahl throws, the last count that was read is returned. At first this is
            // Bekannt(0). Errors from Melde itself are swallowed.
            return _letzteAnzahl; // letzte bekannte Anzahl
        }
    }

    private void Lade(int nummer, long jetzt)
    {
        var eintrag = new Eintrag(nummer) { Benutzt = jetzt };
        _seiten[nummer] = eintrag;
        // The task is discarded because LadeAsync catches all of its own errors.
        _ = LadeAsync(eintrag);
    }

    private async Task LadeAsync(Eintrag eintrag)
    {
        IReadOnlyList<T>? zeilen = null;
        var istEnde = false;
        Exception? fehler = null;
        try
        {
            var start = eintrag.Nummer * SeitenGroesse;
            // This reads the source directly, so a throwing Anzahl here becomes this page's error
            // instead of falling back to the last known count.
            var wirksam = _ende >= 0 ? _ende : Wirksam(_quelle.Anzahl);
            // Mindestens eine Zeile anfragen, damit die Quelle das Ende melden kann.
            eintrag.Angefragt = (int)Math.Min(SeitenGroesse, Math.Max(wirksam - start, 1L));
            var seite = await _quelle.LadeAsync(start, eintrag.Angefragt,
                                                eintrag.Abbruch.Token);
            zeilen = seite.Zeilen;
            istEnde = seite.IstEnde;
        }
        catch (Exception rest)
        {
            fehler = rest;
        }

        try
        {
            Liefere(new Lieferung(eintrag, zeilen, istEnde, fehler));
        }
        catch (Exception fehlerBeiLieferung)
        {
            Verschiebe(fehlerBeiLieferung);
        }
    }

    /// <summary>
    /// Übernimmt das Ergebnis sofort, wenn es auf dem Besitzer-Thread eintrifft; sonst
    /// wird es eingereiht und die Übernahme an den Kontext des Besitzers gesendet.
    /// </summary>
    private void Liefere(Lieferung lieferung)
    {
        if (Environment.CurrentManagedThreadId == _besitzer)
        {
            Uebernimm(lieferung);
            return;
        }

        lock (_eingang)
        {
            _eingang.Add(lieferung);
            // This is written under the lock, so Betrete can test it without locking.
            Volatile.Write(ref _eingangAnzahl, _eingang.Count);
        }

        if (_kontext is null)
        {
            return;
        }

        try
        {
            _kontext.Post(static zustand => ((Seitenspeicher<T>)zustand!)
                .ArbeiteEingangAbAufBesitzer(), this);
        }
        catch (Exception)
        {
            // Die Übernahme erfolgt dann beim nächsten Zugriff.
        }
    }

    private void ArbeiteEingangAbAufBesitzer()
    {
        // The context may run the callback on another thread. In that case the results stay queued
        // until the next access.
        if (Environment.CurrentManagedThreadId == _besitzer)
        {
            ArbeiteEingangAb();
        }
    }

    /// <summary>
    /// Übernimmt die eingereihten Ergebnisse in den Speicher.
    /// </summary>
    private void ArbeiteEingangAb()
    {
        Lieferung[] lieferungen;
        lock (_eingang)
        {
            if (_eingang.Count == 0)
            {
                return;
            }

            // The queue is copied and cleared under the lock and processed outside it. Subscribers
            // called from Uebernimm can then deliver new results without blocking on _eingang.
            lieferungen = [.. _eingang];
            _eingang.Clear();
            Volatile.Write(ref _eingangAnzahl, 0);
        }

        foreach (var lieferung in lieferungen)
        {
            Uebernimm(lieferung);
        }
    }

    private void Uebernimm(Lieferung lieferung)
    {
        var eintrag = lieferung.Eintrag;
        // The entry is marked finished before disposal, so Breche never calls Cancel on a disposed
        // source.
        eintrag.Abgeschlossen = true;
        eintrag.Abbruch.Dispose();

        // Results for entries that were cancelled, evicted or replaced by Wiederhole are dropped.
        // Their source was still marked finished and disposed above.
        if (!IstAktuell(eintrag))
        {
            return;
        }

        var fehler = lieferung.Fehler;
        if (fehler is null)
        {
            if (lieferung.Zeilen is null)
            {
                fehler = new InvalidOperationException(
                    "Die Datenquelle hat keine Zeilen geliefert.");
            }
            else
            {
                // Wer mehr liefert, als angefragt, wird auf die angefragte Anzahl beschnitten.
                try
                {
                    // The count is clamped to 0..Angefragt. Rows are copied through the indexer
                    // inside the try, so a throwing list becomes the page's error.
                    var anzahl = Math.Max(Math.Min(lieferung.Zeilen.Count, eintrag.Angefragt), 0);
                    var zeilen = new T[anzahl];
                    for (var i = 0; i < anzahl; i++)
                    {
                        zeilen[i] = lieferung.Zeilen[i];
                    }

                    eintrag.Zeilen = zeilen;
                    eintrag.Anzahl = anzahl;
                }
                catch (Exception rest)
                {
                    fehler = rest;
                }
            }
        }

        if (fehler is not null)
        {
            eintrag.Zustand = ZeilenZustand.Fehler;
            eintrag.Fehler = fehler;
        }
        else
        {
            eintrag.Zustand = ZeilenZustand.Geladen;
            var erste = eintrag.Nummer * SeitenGroesse;
            _geladenBis = Math.Max(_geladenBis, erste + eintrag.Anzahl);
            if (lieferung.IstEnde)
            {
                // This is the number of rows up to the end of this page. Page 3 with 100 rows per
                // page and 40 delivered rows gives 340. Once set, WirksameAnzahl no longer asks
                // the source.
                _ende = erste + eintrag.Anzahl;
            }
        }

        MeldeGeaendert(eintrag.Nummer);
    }

    private void MeldeGeaendert(int nummer)
    {
        // Jeder Abonnent wird einzeln aufgerufen, damit ein Fehler die übrigen nicht
        // übergeht; nicht gemeldete Fehler werden aufgeschoben.
        foreach (var abonnent in SeiteGeaendert?.GetInvocationList() ?? [])
        {
            try
            {
                ((Action<int>)abonnent)(nummer);
            }
            catch (Exception fehler) when (Anwendung.Melde(fehler))
            {
            }
            catch (Exception fehler)
            {
                Verschiebe(fehler);
            }
        }

        foreach (var abonnent in Geaendert?.GetInvocationList() ?? [])
        {
            try
            {
                ((Action)abonnent)();
            }
            catch (Exception fehler) when (Anwendung.Melde(fehler))
            {
            }
            catch (Exception fehler)
            {
                Verschiebe(fehler);
            }
        }
    }

    /// <summary>
    /// Löst <paramref name="fehler"/> über den Kontext des Besitzers erneut aus oder merkt
    /// ihn für den nächsten Zugriff vor.
    /// </summary>
    private void Verschiebe(Exception fehler)
    {
        var info = ExceptionDispatchInfo.Capture(fehler);
        if (_kontext is not null)
        {
            try
            {
                _kontext.Post(static zustand => ((ExceptionDispatchInfo)zustand!).Throw(),
                              info);
                return;
            }
            catch (Exception)
            {
                // Fällt auf das Vormerken zurück.
            }
        }

        // The lock is needed because Verschiebe also runs off the owner thread, from LadeAsync.
        lock (_eingang)
        {
            (_aufgeschoben ??= []).Add(info);
        }
    }

    /// <summary>
    /// Prüft den Besitzer-Thread, übernimmt eingegangene Ergebnisse und löst
    /// vorgemerkte Fehler aus.
    /// </summary>
    private void Betrete()
    {
        if (Environment.CurrentManagedThreadId != _besitzer)
        {
            throw new InvalidOperationException(
                "Der Seitenspeicher gehört dem Thread, der ihn erzeugt hat; Zugriff von einem " +
                "anderen Thread ist nicht erlaubt.");
        }

        if (Volatile.Read(ref _eingangAnzahl) != 0)
        {
            ArbeiteEingangAb();
        }

        // This null check is only a fast path. The list is taken again under the lock, because
        // Verschiebe may add to it from other threads.
        if (_aufgeschoben is not null)
        {
            List<ExceptionDispatchInfo>? gemeldet;
            lock (_eingang)
            {
                gemeldet = _aufgeschoben;
                _aufgeschoben = null;
            }

            if (gemeldet is not null && gemeldet.Count > 0)
            {
                if (gemeldet.Count == 1)
                {
                    // Throw does not return, so a single error is rethrown unwrapped with its
                    // original stack.
                    gemeldet[0].Throw();
                }

                var ausnahmen = new Exception[gemeldet.Count];
                for (var i = 0; i < ausnahmen.Length; i++)
                {
                    ausnahmen[i] = gemeldet[i].SourceException;
                }

                throw new AggregateException(
                    "Mehrere Abonnenten von Geaendert haben unbehandelte Fehler ausgelöst.",
                    ausnahmen);
            }
        }
    }

    // Bricht eine noch laufende Abfrage ab; abgeschlossene werden nicht berührt.
    private void Breche(Eintrag eintrag)
    {
        if (eintrag.Abgeschlossen)
        {
            return;
        }

        try
        {
            eintrag.Abbruch.Cancel();
        }
        catch (Exception fehler) when (Anwendung.Melde(fehler))
        {
        }
        catch (Exception fehler)
        {
            Verschiebe(fehler);
        }
    }

    // Ein Ergebnis zählt nur, wenn sein Eintrag noch der aktuelle seiner Seite ist.
    private bool IstAktuell(Eintrag eintrag)
        => _seiten.TryGetValue(eintrag.Nummer, out var aktuell) && ReferenceEquals(aktuell, eintrag);

    // Verdrängt die am längsten nicht benutzten Seiten außerhalb des angeforderten
    // Bereichs, deren Abfrage nicht mehr läuft, bis höchstens MaxSeiten bleiben.
    private void Verdraenge()
    {
        var ueberschuss = _seiten.Count - MaxSeiten;
        if (ueberschuss <= 0)
        {
            return;
        }

        _kandidaten.Clear();
        foreach (var (nummer, eintrag) in _seiten)
        {
            // Requested and loading pages are never evicted, so the count can stay above
            // MaxSeiten.
            if (!Gefordert(nummer) && eintrag.Zustand != ZeilenZustand.Laedt)
            {
                _kandidaten.Add((eintrag.Benutzt, nummer));
            }
        }

        // Tuples sort by Benutzt first, so the least recently used page comes first. On a tie, the
        // lower page number goes first.
        _kandidaten.Sort();
        for (var i = 0; i < _kandidaten.Count && i < ueberschuss; i++)
        {
            _seiten.Remove(_kandidaten[i].Nummer);
        }
    }

    private readonly record struct Lieferung(Eintrag Eintrag, IReadOnlyList<T>? Zeilen,
                                             bool IstEnde, Exception? Fehler);

    private sealed class Eintrag(int nummer)
    {
        public int Nummer { get; } = nummer;
        public ZeilenZustand Zustand { get; set; } = ZeilenZustand.Laedt;
        public T[]? Zeilen { get; set; }
        public int Anzahl { get; set; }
        public int Angefragt { get; set; }
        public Exception? Fehler { get; set; }
        public long Benutzt { get; set; }
        public bool Abgeschlossen { get; set; }
        public CancellationTokenSource Abbruch { get; } = new();
    }
}

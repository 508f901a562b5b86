using System.Collections.ObjectModel;

namespace Wellavik.UI.Controls;

/// <summary>
/// Gewählte Tage einer Kalendersteuerung.
/// </summary>
/// <remarks>
/// Veränderungen werden als entfernte und hinzugekommene Tage an die Besitzer weitergemeldet,
/// nicht als fertige Liste. Ein Handler darf hier erneut ändern; jenseits der höchsten
/// Verschachtelungstiefe warten die Meldungen und folgen in Wellen, bis Stille ist. Ein Handler,
/// der sich endlos selbst auslöst, führt zu einer Überlaufmeldung statt zum Absturz.
/// </remarks>
public sealed class SelectedDatesCollection : Collection<DateTime>
{
    /// <summary>Höchstzahl gewählter Tage.</summary>
    public const int MaxTage = 100_000;

    /// <summary>Höchste Verschachtelungstiefe und höchste Zahl verzögerter Wellen einer Meldung.</summary>
    private const int MaxTiefe = 16;

    private readonly BesitzerListe _besitzer = new();
    /// <summary>
    /// Holds the date ticks of every item for constant-time lookup. Every path that changes Items
    /// must change this set too. Since only ticks count, the same day with a different Kind counts
    /// as one.
    /// </summary>
    private readonly HashSet<long> _tage = [];

    // Meldungen jenseits der höchsten Verschachtelungstiefe warten hier; die äußerste
    // Meldung arbeitet sie in Wellen ab.
    private readonly List<DateTime> _wartendWeg = [];
    private readonly List<DateTime> _wartendHin = [];
    /// <summary>
    /// Number of Verteile calls in progress; 0 means the outermost report.
    /// </summary>
    private int _tiefe;

    internal SelectedDatesCollection()
    {
    }

    /// <summary>Auswahlart.</summary>
    internal CalendarSelectionMode Auswahlart { get; set; }

    /// <summary>Gesperrte Tage; darauf darf nichts gewählt werden.</summary>
    internal CalendarBlackoutDatesCollection? Sperren { get; set; }

    internal void Anmelden(IKalenderBesitzer besitzer) => _besitzer.Anmelden(besitzer);

    internal void Abmelden(IKalenderBesitzer besitzer) => _besitzer.Abmelden(besitzer);

    /// <summary>Gibt an, ob der Tag gewählt ist.</summary>
    public bool EnthaeltTag(DateTime date) => _tage.Contains(date.Date.Ticks);

    /// <summary>Hebt die Wahl des Tages auf; gibt an, ob er gewählt war.</summary>
    public bool EntferneTag(DateTime date)
    {
        var ticks = date.Date.Ticks;
        if (!_tage.Contains(ticks))
        {
            return false;
        }

        var index = IndexVon(ticks);
        if (index < 0)
        {
            return false;
        }

        // Goes through RemoveItem, which updates _tage and reports the removal.
        RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Wählt den Bereich von <paramref name="start"/> bis <paramref name="end"/>; bei
    /// <see cref="CalendarSelectionMode.SingleRange"/> ersetzt er die bisherige Wahl.
    /// </summary>
    /// <exception cref="InvalidOperationException">Die Auswahlart erlaubt diese Wahl nicht.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Der Bereich ist zu groß oder gesperrt.</exception>
    public void AddRange(DateTime start, DateTime end)
    {
        if (Auswahlart == CalendarSelectionMode.None)
        {
            throw new InvalidOperationException("Der Kalender erlaubt keine Auswahl (SelectionMode = None).");
        }

        var erster = start.Date;
        var letzter = end.Date;
        // Counts in either direction: the 10th back to the 1st gives 10 days. This check runs
        // first, which keeps the int cast when sizing the added list in range.
        var anzahl = (Math.Abs(letzter.Ticks - erster.Ticks) / TimeSpan.TicksPerDay) + 1;
        if (anzahl > MaxTage)
        {
            throw new ArgumentOutOfRangeException(nameof(end), $"Es sind höchstens {MaxTage} gewählte Tage möglich.");
        }

        // Der Bereich wird ungerichtet gedacht: ein umgekehrt genannter gesperrter Bereich
        // trifft denselben Tag.
        if (Sperren is not null && Sperren.ContainsAny(erster <= letzter ? new CalendarDateRange(erster, letzter) : new CalendarDateRange(letzter, erster)))
        {
            throw new ArgumentOutOfRangeException(nameof(start), "Der Bereich enthält einen gesperrten Tag.");
        }

        var ersetze = Auswahlart == CalendarSelectionMode.SingleRange;
        // If the one day is already the selection, the call passes, adds nothing and reports
        // nothing.
        if (Auswahlart == CalendarSelectionMode.SingleDate && (anzahl > 1 || (Count > 0 && !_tage.Contains(erster.Ticks))))
        {
            throw new InvalidOperationException("Der Kalender erlaubt nur einen gewählten Tag (SelectionMode = SingleDate).");
        }

        var richtung = erster <= letzter ? 1 : -1;
        if (!ersetze)
        {
            // Counted before anything changes, so an over-limit range fails with the selection
            // untouched. SingleRange skips this because it clears first and the range length is
            // already checked.
            long neue = 0;
            for (long i = 0; i < anzahl; i++)
            {
                if (!_tage.Contains(erster.Ticks + (i * richtung * TimeSpan.TicksPerDay)))
                {
                    neue++;
                }
            }

            if (Count + neue > MaxTage)
            {
                throw new ArgumentOutOfRangeException(nameof(end), $"Es sind höchstens {MaxTage} gewählte Tage möglich.");
            }
        }

        var entfernt = new List<DateTime>();
        if (ersetze && Count > 0)
        {
            // Items is changed directly so that ClearItems does not report on its own. Removals
            // and additions go out in a single report.
            entfernt.AddRange(Items);
            Items.Clear();
            _tage.Clear();
        }

        var hinzu = new List<DateTime>((int)anzahl);
        for (long i = 0; i < anzahl; i++)
        {
            // New days carry the Kind of start.
            var tag = new DateTime(erster.Ticks + (i * richtung * TimeSpan.TicksPerDay), erster.Kind);
            if (_tage.Add(tag.Ticks))
            {
                Items.Add(tag);
                hinzu.Add(tag);
            }
        }

        Melde(entfernt, hinzu);
    }

    /// <summary>
    /// Setzt die Wahl auf den einen Tag und ersetzt die bisherige Wahl; ist genau dieser Tag
    /// schon allein gewählt, bleibt alles unverändert.
    /// </summary>
    internal void Ersetze(DateTime tag)
    {
        if (Auswahlart == CalendarSelectionMode.None)
        {
            throw new InvalidOperationException("Der Kalender erlaubt keine Auswahl (SelectionMode = None).");
        }

        var tageszahl = tag.Date;
        if (!Kalenderregeln.IstWaehlbar(tageszahl, Sperren))
        {
            throw new ArgumentOutOfRangeException(nameof(tag), "Der Tag ist gesperrt.");
        }

        // An unchanged selection is not reported.
        if (Count == 1 && _tage.Contains(tageszahl.Ticks))
        {
            return;
        }

        // Copied before clearing so the report can list the old days.
        var entfernt = new List<DateTime>(Items);
        Items.Clear();
        _tage.Clear();
        Items.Add(tageszahl);
        _tage.Add(tageszahl.Ticks);
        Melde(entfernt, [tageszahl]);
    }

    /// <summary>
    /// Fügt den Bereich hinzu oder ersetzt die Wahl, höchstens <paramref name="hoechstens"/>
    /// Tage weit. <paramref name="zusatzSperre"/> lässt einen Tag scheitern, auch wenn er nicht
    /// gesperrt ist. Bei der Einzeltagart ersetzt der erste wählbare Tag der Reihe die Wahl; bei
    /// einem geschlossenen Bereich endet die Reihe am ersten unwählbaren Tag, sonst wird er
    /// übersprungen. Kommt beim Ersetzen kein Tag hinzu, bleibt die alte Wahl erhalten.
    /// </summary>
    /// <returns>Letzter gewählter Tag; <c>null</c>, wenn die Wahl unverändert blieb.</returns>
    internal DateTime? AddRangeGekappt(DateTime start, DateTime end, bool ersetzen = false, int hoechstens = MaxTage, Func<DateTime, bool>? zusatzSperre = null)
    {
        if (Auswahlart == CalendarSelectionMode.None)
        {
            return null;
        }

        var erster = start.Date;
        var letzter = end.Date;
        // Values below 1 become 1 and values above MaxTage become MaxTage.
        var hoechst = Math.Clamp(hoechstens, 1, MaxTage);
        var anzahl = (Math.Abs(letzter.Ticks - erster.Ticks) / TimeSpan.TicksPerDay) + 1;
        if (anzahl > hoechst)
        {
            anzahl = hoechst;
        }

        var richtung = erster <= letzter ? 1 : -1;
        var entfernt = new List<DateTime>();
        var hinzu = new List<DateTime>();
        DateTime? zuletzt = null;
        if (Auswahlart == CalendarSelectionMode.SingleDate)
        {
            // Einzeltagart: der erste wählbare Tag der Reihe ersetzt die Wahl
            // und ist der letzte gewählte Tag; gibt es keinen, bleibt alles beim Alten.
            for (long i = 0; i < anzahl; i++)
            {
                var kandidat = new DateTime(erster.Ticks + (i * richtung * TimeSpan.TicksPerDay), erster.Kind);
                if (Kalenderregeln.IstWaehlbar(kandidat, Sperren) && (zusatzSperre is null || !zusatzSperre(kandidat)))
                {
                    // Ersetze does its own checks and reporting.
                    Ersetze(kandidat);
                    return kandidat;
                }
            }

            return null;
        }

        if (ersetzen && Count > 0)
        {
            entfernt.AddRange(Items);
            Items.Clear();
            _tage.Clear();
        }

        // When adding to an existing selection, Count also stops the loop, so the total never
        // exceeds hoechst.
        for (long i = 0; i < anzahl && Count < hoechst; i++)
        {
            var tag = new DateTime(erster.Ticks + (i * richtung * TimeSpan.TicksPerDay), erster.Kind);
            if (!Kalenderregeln.IstWaehlbar(tag, Sperren) || (zusatzSperre is not null && zusatzSperre(tag)))
            {
                // Ein geschlossener Bereich endet am ersten unwählbaren Tag,
                // die freie Auswahl überspringt ihn.
                if (Auswahlart == CalendarSelectionMode.SingleRange)
                {
                    break;
                }

                continue;
            }

            if (_tage.Add(tag.Ticks))
            {
                Items.Add(tag);
                hinzu.Add(tag);
            }

            // Also set for days that were already selected.
            zuletzt = tag;
        }

        // Kam beim Ersetzen kein Tag hinzu, bleibt die alte Wahl erhalten.
        if (entfernt.Count > 0 && hinzu.Count == 0)
        {
            // Nothing was reported when the list was cleared, so the old days return silently, in
            // their old order.
            foreach (var tag in entfernt)
            {
                Items.Add(tag);
                _tage.Add(tag.Ticks);
            }

            return null;
        }

        // Ersetzt die neue Wahl die alte durch dieselben Tage, wird nichts gemeldet.
        if (entfernt.Count > 0 && entfernt.Count == hinzu.Count && GleicheTage(entfernt, hinzu))
        {
            // GleicheTage only tests containment. With equal counts and no duplicates in either
            // list, that means the same days.
            return zuletzt;
        }

        Melde(entfernt, hinzu);
        return zuletzt;
    }

    /// <summary>
    /// Gibt an, ob jeder Tag von <paramref name="b"/> auch in <paramref name="a"/> enthalten ist.
    /// </summary>
    private static bool GleicheTage(List<DateTime> a, List<DateTime> b)
    {
        var menge = new HashSet<long>(a.Count);
        foreach (var tag in a)
        {
            menge.Add(tag.Ticks);
        }

        foreach (var tag in b)
        {
            if (!menge.Contains(tag.Ticks))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Kleinster gewählter Tag; <c>null</c>, wenn nichts gewählt ist.
    /// </summary>
    internal DateTime? Kleinster()
    {
        if (Count == 0)
        {
            return null;
        }

        var kleinster = Items[0];
        for (var i = 1; i < Items.Count; i++)
        {
            var tag = Items[i];
            if (tag < kleinster)
            {
                kleinster = tag;
            }
        }

        return kleinster;
    }

    /// <summary>
    /// Größter gewählter Tag; <c>null</c>, wenn nichts gewählt ist.
    /// </summary>
    internal DateTime? Groesster()
    {
        if (Count == 0)
        {
            return null;
        }

        var groesster = Items[0];
        for (var i = 1; i < Items.Count; i++)
        {
            var tag = Items[i];
            if (tag > groesster)
            {
                groesster = tag;
            }
        }

        return groesster;
    }

    /// <summary>
    /// Gibt an, ob ein gewählter Tag zwischen den beiden Zeitstempeln liegt, beide eingeschlossen.
    /// </summary>
    internal bool EnthaeltTagIn(long von, long bis)
    {
        // Linear scan over all selected days.
        foreach (var tag in Items)
        {
            var ticks = tag.Ticks;
            if (ticks >= von && ticks <= bis)
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    protected override void InsertItem(int index, DateTime item)
    {
        var tag = item.Date;
        // A day already selected is ignored without error or report.
        if (_tage.Contains(tag.Ticks))
        {
            return;
        }

        if (Auswahlart == CalendarSelectionMode.None)
        {
            throw new InvalidOperationException("Der Kalender erlaubt keine Auswahl (SelectionMode = None).");
        }

        if (Auswahlart == CalendarSelectionMode.SingleDate && Count > 0)
        {
            throw new InvalidOperationException("Der Kalender erlaubt nur einen gewählten Tag (SelectionMode = SingleDate).");
        }

        if (!Kalenderregeln.IstWaehlbar(tag, Sperren))
        {
            throw new ArgumentOutOfRangeException(nameof(item), "Der Tag ist gesperrt.");
        }

        var entfernt = new List<DateTime>();
        // In SingleRange mode one insert replaces the whole selection. The index is reset because
        // the old one may lie beyond the cleared list.
        if (Auswahlart == CalendarSelectionMode.SingleRange && Count > 0)
        {
            entfernt.AddRange(Items);
            Items.Clear();
            _tage.Clear();
            index = 0;
        }
        else if (Count >= MaxTage)
        {
            // The limit is only checked when nothing was cleared.
            throw new ArgumentOutOfRangeException(nameof(item), $"Es sind höchstens {MaxTage} gewählte Tage möglich.");
        }

        base.InsertItem(index, tag);
        _tage.Add(tag.Ticks);
        Melde(entfernt, [tag]);
    }

    /// <inheritdoc />
    protected override void SetItem(int index, DateTime item)
    {
        // Geprüft, bevor die Sammlung verändert wird: eine abgelehnte
        // Änderung lässt die Wahl unberührt.
        var tag = item.Date;
        // Setting an already selected day, at this index or elsewhere, is ignored, so no
        // duplicates arise.
        if (_tage.Contains(tag.Ticks))
        {
            return;
        }

        if (!Kalenderregeln.IstWaehlbar(tag, Sperren))
        {
            throw new ArgumentOutOfRangeException(nameof(item), "Der Tag ist gesperrt.");
        }

        var ersetzter = Items[index];
        base.SetItem(index, tag);
        // The old day always differs from the new one here, so removing it cannot drop the new
        // entry.
        _tage.Remove(ersetzter.Ticks);
        _tage.Add(tag.Ticks);
        Melde([ersetzter], [tag]);
    }

    /// <inheritdoc />
    protected override void RemoveItem(int index)
    {
        var tag = Items[index];
        base.RemoveItem(index);
        _tage.Remove(tag.Ticks);
        Melde([tag], []);
    }

    /// <inheritdoc />
    protected override void ClearItems()
    {
        // Clearing an empty selection reports nothing.
        if (Count == 0)
        {
            return;
        }

        var entfernt = new List<DateTime>(Items);
        base.ClearItems();
        _tage.Clear();
        Melde(entfernt, []);
    }

    /// <summary>
    /// Index des gewählten Tages mit diesem Zeitstempel; <c>-1</c>, wenn er nicht gewählt ist.
    /// </summary>
    private int IndexVon(long ticks)
    {
        var items = Items;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Ticks == ticks)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Meldet Entfernungen und Hinzufügungen an die Besitzer. Jenseits der höchsten
    /// Verschachtelungstiefe wartet eine Meldung, bis die äußerste Meldung sie in einer
    /// weiteren Welle verteilt. Bleibt nach der Höchstzahl von Wellen noch etwas übrig,
    /// wird es verworfen und ein Überlauf gemeldet.
    /// </summary>
    private void Melde(List<DateTime> entfernt, List<DateTime> hinzu)
    {
        if (entfernt.Count == 0 && hinzu.Count == 0)
        {
            return;
        }

        // Ein Handler darf nicht bis zum Überlaufen der Aufrufliste kommen.
        if (_tiefe >= MaxTiefe)
        {
            // Queued changes pile up across reports and go out together in a later wave.
            _wartendWeg.AddRange(entfernt);
            _wartendHin.AddRange(hinzu);
            return;
        }

        Verteile(entfernt, hinzu);
        // Only the outermost report drains the queue; nested ones return here.
        if (_tiefe != 0)
        {
            return;
        }

        // Handlers may queue more during a wave, so at most MaxTiefe (16) waves run.
        for (var welle = 0; welle < MaxTiefe && (_wartendWeg.Count > 0 || _wartendHin.Count > 0); welle++)
        {
            // Copied and cleared before distributing, because handlers may append to the queue
            // during the wave.
            var weg = new List<DateTime>(_wartendWeg);
            var hier = new List<DateTime>(_wartendHin);
            _wartendWeg.Clear();
            _wartendHin.Clear();
            Verteile(weg, hier);
        }

        if (_wartendWeg.Count > 0 || _wartendHin.Count > 0)
        {
            _wartendWeg.Clear();
            _wartendHin.Clear();
            Kalenderregeln.MeldeUeberlauf("Die Handler der gewählten Tage lösen sich immer wieder selbst aus; weitere Meldungen entfallen.");
        }
    }

    private void Verteile(List<DateTime> entfernt, List<DateTime> hinzu)
    {
        _tiefe++;
        try
        {
            // Nur lebende Besitzer werden benachrichtigt. Scheitert ein Handler, wird die
            // Ausnahme gemeldet und der nächste Besitzer kommt dennoch an die Reihe.
            var besitzer = _besitzer.Lebende();
            for (var i = 0; i < besitzer.Length; i++)
            {
                try
                {
                    // An exception is swallowed only when MeldeAusnahme returns true. Otherwise it
                    // propagates, and later owners are not notified.
                    besitzer[i].GewaehltGeaendert(entfernt, hinzu);
                }
                catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
                {
                }
            }
        }
        finally
        {
            // Restores the depth even when an exception propagates, so later reports are not
            // wrongly queued.
            _tiefe--;
        }
    }
}

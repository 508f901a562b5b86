using System.Collections.ObjectModel;
using Wellavik.UI;

namespace Wellavik.UI.Controls;

/// <summary>Die gesperrten Zeiträume eines Kalenders; jede Änderung wird den
/// angemeldeten Besitzern gemeldet.</summary>
public sealed class CalendarBlackoutDatesCollection : Collection<CalendarDateRange>
{
    /// <summary>Deckel der gesperrten Bereiche.</summary>
    public const int MaxBereiche = 10_000;

    /// <summary>Bis zu dieser Zahl wird linear gesucht, darüber auf der
    /// stets aktuellen Hilfsspalte.</summary>
    private const int SchwelleSortiert = 16;

    /// <summary>Die Besitzer dieser Sammlung (schwach; sie wird mehrfach
    /// geteilt).</summary>
    private readonly BesitzerListe _besitzer = new();

    /// <summary>Die Hilfsspalte der Anfänge der gesperrten Bereiche, nach
    /// diesen sortiert.</summary>
    private long[] _anfaenge = Array.Empty<long>();

    /// <summary>Das jeweils größte Ende über alle Bereiche bis zu diesem
    /// Anfang einschließlich.</summary>
    private long[] _groessteEnden = Array.Empty<long>();

    /// <summary>Ob die Hilfsspalte veraltet ist und neu aufgebaut werden muss.</summary>
    private bool _veraltet = true;

    /// <summary>Ob eine Meldung am Ende fällig ist.</summary>
    private bool _nachholen;

    /// <summary>Die Verschachtelungstiefe der Meldung.</summary>
    private int _tiefe;

    /// <summary>Die Tiefe, ab der statt einer weiteren Meldung nachgeholt wird.</summary>
    private const int MaxTiefe = 16;

    internal CalendarBlackoutDatesCollection()
    {
    }

    /// <summary>Die gewählten Tage, gegen deren Sperren bei jeder Änderung
    /// einer gesperrten Zeitspanne geprüft wird.</summary>
    internal SelectedDatesCollection? Gewaehlte {
        get;
        set;
    }

    /// <summary>Meldet einen Besitzer an, dem Änderungen gemeldet werden.</summary>
    internal void Anmelden(IKalenderBesitzer besitzer) => _besitzer.Anmelden(besitzer);

    /// <summary>Meldet einen Besitzer ab.</summary>
    internal void Abmelden(IKalenderBesitzer besitzer) => _besitzer.Abmelden(besitzer);

    /// <summary>Ob ein Tag gesperrt ist.</summary>
    public bool Contains(DateTime date)
        => BeruehrtGesperrte(date.Date.Ticks, date.Date.Ticks);

    /// <summary>Ob ein Bereich genau so gesperrt ist, auf Tage gerundet.</summary>
    public bool Contains(DateTime start, DateTime end)
    {
        long von = start.Date.Ticks, bis = end.Date.Ticks;
        if (von > bis)
        {
            (von, bis) = (bis, von);
        }
        foreach (CalendarDateRange bereich in Items)
        {
            if (bereich.Start.Date.Ticks == von && bereich.End.Date.Ticks == bis)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Ob ein Bereich einen gesperrten Tag überdeckt, auch nur zum
    /// Teil.</summary>
    public bool ContainsAny(CalendarDateRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        return BeruehrtGesperrte(range.Start.Date.Ticks, range.End.Date.Ticks);
    }

    /// <summary>Sperrt alle vergangenen Tage bis gestern.</summary>
    public void AddDatesInPast()
    {
        DateTime heute = Kalenderdienst.Heute;
        if (heute <= DateTime.MinValue)
        {
            // Es gibt keinen Tag vor dem kleinsten Tag.
            return;
        }
        DateTime gestern = heute.AddDays(-1);
        if (!Contains(DateTime.MinValue, gestern))
        {
            Add(new CalendarDateRange(DateTime.MinValue, gestern));
        }
    }

    /// <summary>Das Einfügen eines Bereichs: er wird geprüft und angemeldet.</summary>
    protected override void InsertItem(int index, CalendarDateRange item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (Count >= MaxBereiche)
        {
            throw new InvalidOperationException($"Es sind höchstens {MaxBereiche} gesperrte Bereiche möglich.");
        }
        Pruefe(item.Start, item.End);
        base.InsertItem(index, item);
        item.Aendert += BereichAendert;
        item.Geaendert += BereichGeaendert;
        Gemeldet();
    }

    /// <summary>Das Ersetzen eines Bereichs: der neue wird geprüft, der alte
    /// abgemeldet.</summary>
    protected override void SetItem(int index, CalendarDateRange item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Pruefe(item.Start, item.End);
        CalendarDateRange alt = Items[index];
        base.SetItem(index, item);
        alt.Aendert -= BereichAendert;
        alt.Geaendert -= BereichGeaendert;
        item.Aendert += BereichAendert;
        item.Geaendert += BereichGeaendert;
        Gemeldet();
    }

    /// <summary>Das Entnehmen eines Bereichs: er wird abgemeldet.</summary>
    protected override void RemoveItem(int index)
    {
        CalendarDateRange alt = Items[index];
        base.RemoveItem(index);
        alt.Aendert -= BereichAendert;
        alt.Geaendert -= BereichGeaendert;
        Gemeldet();
    }

    /// <summary>Das Leeren: alle Bereiche werden abgemeldet.</summary>
    protected override void ClearItems()
    {
        foreach (CalendarDateRange bereich in Items)
        {
            bereich.Aendert -= BereichAendert;
            bereich.Geaendert -= BereichGeaendert;
        }
        base.ClearItems();
        Gemeldet();
    }

    /// <summary>Die Prüfung vor der Änderung eines schon eingetragenen
    /// Bereichs.</summary>
    private void BereichAendert(CalendarDateRange bereich, DateTime start, DateTime ende)
        => Pruefe(start, ende);

    /// <summary>Die Meldung nach der Änderung eines eingetragenen Bereichs.</summary>
    private void BereichGeaendert(CalendarDateRange bereich) => Gemeldet();

    /// <summary>Prüft einen zu sperrenden Zeitraum gegen die gewählten Tage:
    /// enthält er einen gewählten Tag, wird eine Ausnahme geworfen.</summary>
    private void Pruefe(DateTime start, DateTime ende)
    {
        DateTime letzter = start > ende ? start : ende;
        SelectedDatesCollection? gewaehlte = Gewaehlte;
        if (gewaehlte is not null
            && gewaehlte.EnthaeltTagIn(start.Date.Ticks, letzter.Date.Ticks))
        {
            throw new ArgumentOutOfRangeException(nameof(start),
                "Der Bereich enthält einen gewählten Tag und kann nicht gesperrt werden.");
        }
    }

    /// <summary>Meldet eine Änderung an die Besitzer der Sammlung; zu tief
    /// verschachtelte Meldungen werden nachgeholt.</summary>
    private void Gemeldet()
    {
        _veraltet = true;
        if (_tiefe >= MaxTiefe)
        {
            _nachholen = true;
            return;
        }
        Verteile();
        if (_tiefe != 0)
        {
            return;
        }
        for (int runde = 0; runde < MaxTiefe && _nachholen; runde++)
        {
            _nachholen = false;
            Verteile();
        }
        if (_nachholen)
        {
            _nachholen = false;
            Kalenderregeln.MeldeUeberlauf("Die Handler der gesperrten Tage lösen sich immer wieder selbst aus; weitere Meldungen entfallen.");
        }
    }

    /// <summary>Die Verbreitung an alle angeschlossenen Besitzer.</summary>
    private void Verteile()
    {
        _tiefe++;
        try
        {
            foreach (IKalenderBesitzer besitzer in _besitzer.Lebende())
            {
                try
                {
                    besitzer.SperrenGeaendert();
                }
                catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
                {
                }
            }
        }
        finally
        {
            _tiefe--;
        }
    }

    /// <summary>Ob der Zeitraum einen gesperrten Bereich berührt: linear bis
    /// zur Schwelle, sonst auf der aktuellen Hilfsspalte.</summary>
    private bool BeruehrtGesperrte(long von, long bis)
    {
        if (von > bis)
        {
            (von, bis) = (bis, von);
        }
        IList<CalendarDateRange> bereiche = Items;
        int anzahl = bereiche.Count;
        if (anzahl <= SchwelleSortiert)
        {
            for (int i = 0; i < anzahl; i++)
            {
                CalendarDateRange bereich = bereiche[i];
                if (bereich.Start.Date.Ticks <= bis && bereich.End.Date.Ticks >= von)
                {
                    return true;
                }
            }
            return false;
        }
        if (_veraltet)
        {
            Baue();
        }
        // Der letzte Bereich, dessen Anfang nicht später als die Prüfung ist.
        int rechts = _anfaenge.Length - 1, links = 0, treffer = -1;
        while (links <= rechts)
        {
            int mitte = (links + rechts) >>> 1;
            if (_anfaenge[mitte] <= bis)
            {
                treffer = mitte;
                links = mitte + 1;
            }
            else
            {
                rechts = mitte - 1;
            }
        }
        return treffer >= 0 && _groessteEnden[treffer] >= von;
    }

    /// <summary>Baut die Hilfsspalte neu auf: die Bereiche nach ihrem Anfang
    /// geordnet, je mit dem größten bisherigen Ende.</summary>
    private void Baue()
    {
        IList<CalendarDateRange> bereiche = Items;
        int anzahl = bereiche.Count;
        (long Anfang, long Ende)[] paare = new (long, long)[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            paare[i] = (bereiche[i].Start.Date.Ticks, bereiche[i].End.Date.Ticks);
        }
        Array.Sort(paare, (a, b) => a.Anfang.CompareTo(b.Anfang));
        long[] anfaenge = new long[anzahl], enden = new long[anzahl];
        long groesstes = long.MinValue;
        for (int i = 0; i < anzahl; i++)
        {
            anfaenge[i] = paare[i].Anfang;
            if (paare[i].Ende > groesstes)
            {
                groesstes = paare[i].Ende;
            }
            enden[i] = groesstes;
        }
        _anfaenge = anfaenge;
        _groessteEnden = enden;
        _veraltet = false;
    }
}

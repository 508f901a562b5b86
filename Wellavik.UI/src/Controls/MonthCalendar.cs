/*
 * MonthCalendar extends Calendar so that it always holds one contiguous selected range of at most
 * MaxSelectionCount days, kept inside MinDate and MaxDate. Those two bounds also set the display
 * range. Every selection setter strips the time, checks the bounds, shortens a range that is too
 * long, writes it through SetSelRange and scrolls with ZeigeDatum. Bold days come from three lists
 * capped at 10,000 entries, and each list feeds a derived lookup: a set of day ticks, per-month
 * bitmasks and one monthly bitmask. IstFett reads these lookups for the base class. The internal
 * overrides pass today, the selection cap, the scroll step and both events back to the base
 * Calendar.
 */
namespace Wellavik.UI.Controls;

/// <summary>
/// Kalender nach dem Vorbild des WinForms-MonthCalendar: wählt stets einen zusammenhängenden Bereich
/// und hebt einzelne, jährliche und monatliche Tage fett hervor.
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(DateChanged))]
public class MonthCalendar : Calendar
{
    public const int MaxMonate = 12;

    public const int MaxHervorgehobene = 10_000;

    /// <summary>
    /// Upper bound for ScrollChange, checked both by the metadata validation and by the setter.
    /// </summary>
    private const int MaxScrollChange = 20_000;

    /// <summary>
    /// Defaults of MinDate and MaxDate, and the fixed limits that BegrenzeMin and BegrenzeMax clamp
    /// to.
    /// </summary>
    private static readonly DateTime KleinstesDatum = new(1753, 1, 1);
    private static readonly DateTime GroesstesDatum = new(9998, 12, 31);

    /// <summary>Gibt an, wie viele Tage ausgewählt werden können.</summary>
    public static readonly WellavikProperty<int> MaxSelectionCountProperty = WellavikProperty.Register<MonthCalendar, int>(
        nameof(MaxSelectionCount), new PropertyMetadata<int>(7)
        {
            Validierung = w => w > 0
        });

    /// <summary>
    /// The setter throws on zero or a negative value before SetValue; the metadata validation also
    /// requires a value above 0.
    /// </summary>
    public int MaxSelectionCount
    {
        get => GetValue(MaxSelectionCountProperty);
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            SetValue(MaxSelectionCountProperty, value);
        }
    }

    /// <summary>Gibt an, um wie viele Monate der Anzeigebereich beim Blättern verschoben wird.</summary>
    public static readonly WellavikProperty<int> ScrollChangeProperty = WellavikProperty.Register<MonthCalendar, int>(
        nameof(ScrollChange), new PropertyMetadata<int>(0)
        {
            Validierung = w => w is >= 0 and <= MaxScrollChange
        });

    /// <summary>Gibt an, ob die heutige Markierung am unteren Rand des <see cref="Calendar"/> angezeigt wird.</summary>
    public static readonly WellavikProperty<bool> ShowTodayProperty = WellavikProperty.Register<MonthCalendar, bool>(
        nameof(ShowToday), new PropertyMetadata<bool>(true)
        {
            Geaendert = (o, _, _) => ((MonthCalendar)o).Aktualisiere()
        });

    /// <summary>Die früheste wählbare Datumseinheit des <see cref="Calendar"/>.</summary>
    public static readonly WellavikProperty<DateTime> MinDateProperty = WellavikProperty.Register<MonthCalendar, DateTime>(
        nameof(MinDate), new PropertyMetadata<DateTime>(KleinstesDatum)
        {
            Begrenzung = (o, w) => ((MonthCalendar)o).BegrenzeMin(w),
            Geaendert = (o, _, _) => ((MonthCalendar)o).ZeitraumGeaendert()
        });

    /// <summary>
    /// Die späteste wählbare Datumseinheit des <see cref="Calendar"/>.
    /// </summary>
    public static readonly WellavikProperty<DateTime> MaxDateProperty = WellavikProperty.Register<MonthCalendar, DateTime>(
        nameof(MaxDate), new PropertyMetadata<DateTime>(GroesstesDatum)
        {
            Begrenzung = (o, w) => ((MonthCalendar)o).BegrenzeMax(w),
            Geaendert = (o, _, _) => ((MonthCalendar)o).ZeitraumGeaendert()
        });

    static MonthCalendar()
    {
        // Makes SingleRange the default selection mode for this type; the SelectionMode override
        // below refuses any other value.
        SelectionModeProperty.OverrideMetadata(typeof(MonthCalendar), CalendarSelectionMode.SingleRange);
    }

    /// <summary>
    /// The lists keep the dates exactly as given, including the time. The annual and monthly lists
    /// also keep duplicates.
    /// </summary>
    private readonly List<DateTime> _fettListe = [];
    private readonly List<DateTime> _jaehrlichListe = [];
    private readonly List<DateTime> _monatlichListe = [];

    private readonly HashSet<long> _fettTage = [];          // nur Datum, ohne Uhrzeit
    /// <summary>
    /// Example: 15 March sets bit 14 of _jaehrlichMasken[2]. The 31st uses bit 30, so an int is
    /// wide enough.
    /// </summary>
    private readonly int[] _jaehrlichMasken = new int[12];  // je Monat eine Maske, Bit d-1 für den d-ten Tag
    private int _monatlichMaske;                            // Bit d-1 für den d-ten Tag jedes Monats

    /// <summary>
    /// Meaningful only while _heuteGesetzt is true; TodayDate otherwise asks Kalenderdienst.
    /// </summary>
    private DateTime _heuteWert;
    private bool _heuteGesetzt;

    public MonthCalendar()
    {
        SelectedDates.Auswahlart = CalendarSelectionMode.SingleRange;
        // The display bounds start at the full allowed range, matching the MinDate and MaxDate
        // defaults, and ZeitraumGeaendert keeps them in step later.
        this.SetValue(DisplayDateStartProperty, KleinstesDatum);
        this.SetValue(DisplayDateEndProperty, GroesstesDatum);
        DateTime heute = Kalenderdienst.Heute;
        // Starts with today as a one-day selection and scrolls to it.
        SelectedDates.AddRangeGekappt(heute, heute, true, 1, null);
        ZeigeDatum(heute, false);
    }

    internal override DateTime HeuteTag => TodayDate;
    /// <summary>
    /// Caps the count the base class uses at 100000, the same cap SetSelRange passes.
    /// </summary>
    internal override int MaxAuswahl => Math.Min(MaxSelectionCount, 100000);
    internal override CalendarSelectionMode? ErzwungeneAuswahlart => CalendarSelectionMode.SingleRange;
    internal override bool AuswahlLaufend => true;
    internal override bool HeuteZeileSichtbar => ShowToday;
    /// <summary>
    /// A ScrollChange of 0 scrolls by the number of months shown, but at least 1. Example: 2 × 2
    /// months gives a step of 4.
    /// </summary>
    internal override int ScrollSchritt => ScrollChange != 0 ? ScrollChange : Math.Max(1, Anzahl);

    internal override bool IstFett(DateTime tag)
    {
        // The set lookup is skipped while it is empty. Otherwise the day's bit is tested in the
        // month's annual mask and in the monthly mask.
        if (_fettTage.Count != 0 && _fettTage.Contains(tag.Date.Ticks)) { return true; }
        int bit = 1 << (tag.Day - 1);
        // A monthly entry for the 31st never matches in a 30-day month, because no date there has
        // Day 31.
        return (_jaehrlichMasken[tag.Month - 1] & bit) != 0 || (_monatlichMaske & bit) != 0;
    }

    internal override void NachAuswahlGeaendert() => Melde(DateChanged);
    internal override void BenutzerWahlAbgeschlossen() => Melde(DateSelected);

    /// <summary>
    /// Ignored when TodayDate lies outside MinDate..MaxDate. Otherwise it selects that single day,
    /// scrolls with the second argument true and raises DateSelected.
    /// </summary>
    internal override void HeuteZeileGeklickt()
    {
        DateTime tag = TodayDate;
        if (tag < MinDate || tag > MaxDate) { return; }
        SetSelRange(tag, tag);
        ZeigeDatum(tag, true);
        BenutzerWahlAbgeschlossen();
    }

    private void Melde(EventHandler<DateRangeEventArgs>? ereignis)
    {
        if (ereignis is null) { return; }
        // One args object is built per call, holding SelectionStart and SelectionEnd at that
        // moment.
        var e = new DateRangeEventArgs(SelectionStart, SelectionEnd);
        foreach (Delegate d in ereignis.GetInvocationList())
        {
            // Each handler runs on its own and its exception goes to MeldeSicher, so a throwing
            // handler does not stop the handlers after it.
            try { ((EventHandler<DateRangeEventArgs>)d)(this, e); }
            catch (Exception ex) { MeldeSicher(ex); }
        }
    }

    // ---------- Auswahl

    /// <summary>Ein MonthCalendar wählt grundsätzlich zusammenhängend – abweichende Werte werden abgelehnt.</summary>
    public override CalendarSelectionMode SelectionMode
    {
        get => base.SelectionMode;
        set
        {
            // Only SingleRange is accepted; any other value throws, so the selection mode never
            // changes.
            if (value != CalendarSelectionMode.SingleRange)
            {
                throw new InvalidOperationException("Ein MonthCalendar wählt immer einen zusammenhängenden Bereich (SelectionMode = SingleRange).");
            }
            base.SelectionMode = value;
        }
    }

    public SelectionRange SelectionRange
    {
        get => new(SelectionStart, SelectionEnd);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Setting goes through SetSelectionRange, so the bounds and length checks apply here
            // too.
            SetSelectionRange(value.Start, value.End);
        }
    }

    public DateTime SelectionStart
    {
        // With nothing selected, both SelectionStart and SelectionEnd report TodayDate.
        get => SelectedDates.Kleinster() ?? TodayDate;
        set
        {
            value = value.Date;
            DateTime alt = SelectionStart, ende = SelectionEnd;
            if (alt == value) { return; }
            PruefeBereich(value, nameof(value));
            if (ende < value) { ende = value; }
            // Example: with MaxSelectionCount 7, a current end of 20 March and start set to 1
            // March, the span is 19 days, which is 7 or more, so the end becomes 7 March.
            if ((ende - value).Days >= MaxSelectionCount) { ende = AddTage(value, MaxSelectionCount - 1); }
            SetSelRange(value, ende);
            ZeigeDatum(value, false);
        }
    }

    public DateTime SelectionEnd
    {
        get => SelectedDates.Groesster() ?? TodayDate;
        set
        {
            value = value.Date;
            DateTime anfang = SelectionStart, alt = SelectionEnd;
            if (alt == value) { return; }
            PruefeBereich(value, nameof(value));
            if (anfang > value) { anfang = value; }
            // Example: with MaxSelectionCount 7, a start of 1 March and end set to 20 March, the
            // start becomes 20 + 1 − 7 = 14 March.
            if ((value - anfang).Days >= MaxSelectionCount) { anfang = AddTage(value, 1 - MaxSelectionCount); }
            SetSelRange(anfang, value);
            ZeigeDatum(anfang, false);
        }
    }

    /// <summary>Legt einen einzelnen Tag fest, auf den der Kalender springt.</summary>
    public void SetDate(DateTime date) => SetSelectionRange(date, date);

    public void SetSelectionRange(DateTime date1, DateTime date2)
    {
        date1 = date1.Date;
        date2 = date2.Date;
        PruefeBereich(date1, nameof(date1));
        PruefeBereich(date2, nameof(date2));
        // A reversed pair is not swapped; it collapses to the single day date1.
        if (date1 > date2) { date2 = date1; }
        if ((date2 - date1).Days >= MaxSelectionCount)
        {
            // If date1 equals the current start, the caller is taken to be moving the end, so the
            // start is trimmed. Example: a start of 1 March, date2 20 March and a maximum of 7
            // give 14–20 March. Otherwise the end is trimmed to date1 + 6.
            if (date1 == SelectionStart) { date1 = AddTage(date2, 1 - MaxSelectionCount); }
            else { date2 = AddTage(date1, MaxSelectionCount - 1); }
        }
        SetSelRange(date1, date2);
        ZeigeDatum(date1, false);
    }

    private void SetSelRange(DateTime unten, DateTime oben)
    {
        // Nothing is written when the same non-empty range is already selected, so no change is
        // reported.
        if (SelectedDates.Count > 0 && SelectionStart == unten && SelectionEnd == oben) { return; }
        SelectedDates.AddRangeGekappt(unten, oben, true, 100000, null);
    }

    private void PruefeBereich(DateTime tag, string name)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tag, MinDate, name);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(tag, MaxDate, name);
    }

    private static DateTime AddTage(DateTime tag, int tage)
        => new(Math.Clamp(tag.Ticks + tage * TimeSpan.TicksPerDay, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), tag.Kind);

    // ---------- Zeitraumgrenzen

    public DateTime MinDate
    {
        get => GetValue(MinDateProperty);
        set
        {
            // DateTime.MinValue skips the 1753 check, and BegrenzeMin then raises it to
            // KleinstesDatum. The value may not exceed MaxDate.
            if (value != DateTime.MinValue) { ArgumentOutOfRangeException.ThrowIfLessThan(value, KleinstesDatum); }
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Date, MaxDate, "value.Date");
            SetValue(MinDateProperty, value);
        }
    }

    public DateTime MaxDate
    {
        get => GetValue(MaxDateProperty);
        set
        {
            // There is no upper check here; BegrenzeMax clamps anything past 9998-12-31.
            ArgumentOutOfRangeException.ThrowIfLessThan(value.Date, MinDate, "value.Date");
            SetValue(MaxDateProperty, value);
        }
    }

    private DateTime BegrenzeMin(DateTime w)
    {
        // Example: 1 January of year 1 becomes 1 January 1753, and the result is then lowered to
        // MaxDate if needed.
        DateTime tag = w.Date < KleinstesDatum ? KleinstesDatum : w.Date > GroesstesDatum ? GroesstesDatum : w.Date;
        return tag > MaxDate ? MaxDate : tag;
    }
    private DateTime BegrenzeMax(DateTime w)
    {
        // Mirror of BegrenzeMin: strips the time, clamps to the fixed range, and never goes below
        // MinDate.
        DateTime tag = w.Date > GroesstesDatum ? GroesstesDatum : w.Date < KleinstesDatum ? KleinstesDatum : w.Date;
        return tag < MinDate ? MinDate : tag;
    }

    private void ZeitraumGeaendert()
    {
        DateTime min = MinDate, max = MaxDate;
        DateTime anfang = SelectionStart, ende = SelectionEnd;
        // Example: a selection of 5–10 March with MinDate moved to 8 March becomes 8–10 March; the
        // range is rewritten only if an end actually moved.
        DateTime kappAnfang = anfang < min ? min : anfang > max ? max : anfang;
        DateTime kappEnde = ende < min ? min : ende > max ? max : ende;
        if (kappAnfang != anfang || kappEnde != ende) { SetSelRange(kappAnfang, kappEnde); }
        // The display bounds follow the new limits, and the view scrolls to the clamped start.
        this.SetValue(DisplayDateStartProperty, min);
        this.SetValue(DisplayDateEndProperty, max);
        ZeigeDatum(kappAnfang, false);
    }
    // ---------- Heute

    public DateTime TodayDate
    {
        // Nothing in this class clears _heuteGesetzt, so once TodayDate is set it no longer
        // follows Kalenderdienst.
        get => _heuteGesetzt ? _heuteWert : Kalenderdienst.Heute;
        set
        {
            if (_heuteGesetzt && _heuteWert == value.Date) { return; }
            // The new day must lie inside MinDate..MaxDate; the time is dropped before it is
            // compared and stored.
            PruefeBereich(value.Date, nameof(value));
            _heuteWert = value.Date;
            _heuteGesetzt = true;
            Aktualisiere();
        }
    }

    public bool TodayDateSet => _heuteGesetzt;

    public bool ShowToday
    {
        get => GetValue(ShowTodayProperty);
        set => SetValue(ShowTodayProperty, value);
    }

    public bool ShowTodayCircle
    {
        get => IsTodayHighlighted;
        set => IsTodayHighlighted = value;
    }

    // ---------- Darstellung

    /// <summary>Welcher erste Wochentag anzuzeigen ist. <c>Default</c> nimmt den gesetzten Wert zurück.</summary>
    public new Day FirstDayOfWeek
    {
        // Day and DayOfWeek are offset by one. DayOfWeek.Sunday (0) gives (0 + 6) % 7 = 6, and Day
        // 0 maps back to (0 + 1) % 7, which is Monday. With no value set, Day.Default is returned.
        get => GetValue(FirstDayOfWeekProperty) is { } tag ? (Day)(((byte)tag + 6) % 7) : Day.Default;
        set
        {
            // Enum.IsDefined rejects values cast from numbers that Day does not define.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Erlaubt sind die Werte von Day.");
            }
            if (value == Day.Default) { ClearValue(FirstDayOfWeekProperty); }
            else { SetValue(FirstDayOfWeekProperty, (DayOfWeek)(((byte)value + 1) % 7)); }
        }
    }

    /// <summary>
    /// Both properties go through SetCalendarDimensions, so the lower-bound checks also apply to
    /// them.
    /// </summary>
    public int MonateSpalten { get => SpaltenAnzahl; set => SetCalendarDimensions(value, MonateZeilen); }
    public int MonateZeilen { get => ZeilenAnzahl; set => SetCalendarDimensions(MonateSpalten, value); }

    public void SetCalendarDimensions(int x, int y)
    {
        if (x < 1) { throw new ArgumentOutOfRangeException(nameof(x), x, "Mindestens ein Monat in der Breite."); }
        if (y < 1) { throw new ArgumentOutOfRangeException(nameof(y), y, "Mindestens ein Monat in der Höhe."); }
        SetzeMonate(x, y);
    }

    public int ScrollChange
    {
        get => GetValue(ScrollChangeProperty);
        set
        {
            // The setter checks the same 0..MaxScrollChange range as the metadata validation.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, MaxScrollChange);
            SetValue(ScrollChangeProperty, value);
        }
    }

    /// <summary>Spanne der aktuell angezeigten Monate.</summary>
    public SelectionRange GetDisplayRange(bool visible)
    {
        // The first month comes from offset 0 of DisplayDate and the last from offset Anzahl − 1,
        // falling back to the first month.
        DateTime anfang = Calendar.ErsterMonat(DisplayDate, 0)!.Value;
        DateTime ende = Calendar.ErsterMonat(DisplayDate, Anzahl - 1) ?? anfang;
        DayOfWeek woche = base.FirstDayOfWeek;
        // The last day of the final month, keeping Kind. Example: a month of February 2024 gives
        // 29 February 2024.
        DateTime letzterTag = new(ende.Year, ende.Month, DateTime.DaysInMonth(ende.Year, ende.Month), 0, 0, 0, ende.Kind);

        if (visible) { return new SelectionRange(anfang, letzterTag); }

        // For visible false, the range widens to grid cells 0 and 41, using the base first day of
        // the week. Each end falls back to the month edge if its cell has no date.
        DateTime gitterAnfang = Monatsraster.Fuer(anfang, woche).Tag(0) ?? anfang;
        DateTime gitterEnde = Monatsraster.Fuer(ende, woche).Tag(41) ?? letzterTag;
        return new SelectionRange(gitterAnfang, gitterEnde);
    }

    // ---------- Hervorhebung

    public DateTime[] BoldedDates
    {
        // Each getter returns a copy, so changing the returned array does not change the calendar.
        get => [.. _fettListe];
        set
        {
            // Replaces the whole list; a null array leaves it empty. The lookup is rebuilt and the
            // display refreshed.
            _fettListe.Clear();
            Fuelle(_fettListe, value, nameof(BoldedDates));
            BaueFettTage();
            UpdateBoldedDates();
        }
    }

    public DateTime[] AnnuallyBoldedDates
    {
        get => [.. _jaehrlichListe];
        set
        {
            _jaehrlichListe.Clear();
            Fuelle(_jaehrlichListe, value, nameof(AnnuallyBoldedDates));
            BaueJaehrlich();
            UpdateBoldedDates();
        }
    }

    public DateTime[] MonthlyBoldedDates
    {
        get => [.. _monatlichListe];
        set
        {
            _monatlichListe.Clear();
            Fuelle(_monatlichListe, value, nameof(MonthlyBoldedDates));
            BaueMonatlich();
            UpdateBoldedDates();
        }
    }

    public void AddBoldedDate(DateTime date)
    {
        // An exact duplicate, time included, is ignored, and so is any date past the cap. The Add
        // and Remove methods do not redraw, so call UpdateBoldedDates afterwards.
        if (_fettListe.Contains(date) || !PlatzFrei(_fettListe, nameof(BoldedDates))) { return; }
        _fettListe.Add(date);
        _fettTage.Add(date.Date.Ticks);
    }

    public void RemoveBoldedDate(DateTime date)
    {
        if (!_fettListe.Remove(date)) { return; }
        // The set is rebuilt rather than having one tick removed, because another entry may fall
        // on the same day at a different time.
        BaueFettTage();
    }

    public void RemoveAllBoldedDates()
    {
        _fettListe.Clear();
        _fettTage.Clear();
    }

    public void AddAnnuallyBoldedDate(DateTime date)
    {
        if (!PlatzFrei(_jaehrlichListe, nameof(AnnuallyBoldedDates))) { return; }
        _jaehrlichListe.Add(date);
        // The year is dropped; only the month and day reach the mask. Duplicates still take up
        // room in the list.
        _jaehrlichMasken[date.Month - 1] |= 1 << (date.Day - 1);
    }

    public void RemoveAnnuallyBoldedDate(DateTime date)
    {
        // Removes only the first entry with the same month and day, in any year; the mask is
        // rebuilt, so the bit stays if another entry shares that day.
        int fundstelle = _jaehrlichListe.FindIndex(d => d.Month == date.Month && d.Day == date.Day);
        if (fundstelle < 0) { return; }
        _jaehrlichListe.RemoveAt(fundstelle);
        BaueJaehrlich();
    }

    public void RemoveAllAnnuallyBoldedDates()
    {
        _jaehrlichListe.Clear();
        Array.Clear(_jaehrlichMasken);
    }

    public void AddMonthlyBoldedDate(DateTime date)
    {
        if (!PlatzFrei(_monatlichListe, nameof(MonthlyBoldedDates))) { return; }
        _monatlichListe.Add(date);
        _monatlichMaske |= 1 << (date.Day - 1);
    }

    public void RemoveMonthlyBoldedDate(DateTime date)
    {
        // Matches on the day of the month alone and removes only the first such entry.
        int fundstelle = _monatlichListe.FindIndex(d => d.Day == date.Day);
        if (fundstelle < 0) { return; }
        _monatlichListe.RemoveAt(fundstelle);
        BaueMonatlich();
    }

    public void RemoveAllMonthlyBoldedDates()
    {
        _monatlichListe.Clear();
        _monatlichMaske = 0;
    }

    public void UpdateBoldedDates() => Aktualisiere();

    private bool PlatzFrei(List<DateTime> liste, string name)
    {
        // At 10,000 entries the overflow is reported and the caller adds nothing.
        if (liste.Count < MaxHervorgehobene) { return true; }
        MeldeUeberlauf(name);
        return false;
    }

    private void Fuelle(List<DateTime> ziel, DateTime[]? quelle, string name)
    {
        if (quelle is null) { return; }
        int umfang = Math.Min(quelle.Length, MaxHervorgehobene);
        // Only the single-date list is de-duplicated on exact values; the annual and monthly lists
        // take each entry.
        bool exakt = ReferenceEquals(ziel, _fettListe);
        for (int i = 0; i < umfang; i++)
        {
            if (!exakt || !ziel.Contains(quelle[i])) { ziel.Add(quelle[i]); }
        }
        // Example: 12,000 entries give the first 10,000 and one overflow report.
        if (quelle.Length > MaxHervorgehobene) { MeldeUeberlauf(name); }
    }

    private static void MeldeUeberlauf(string name)
        => Kalenderregeln.MeldeUeberlauf($"{name} hat schon {MaxHervorgehobene} Einträge; weitere werden ignoriert.");

    private void BaueFettTage()
    {
        _fettTage.Clear();
        // The ticks of each entry's day, so entries on the same day at different times count once.
        for (int i = 0; i < _fettListe.Count; i++) { _fettTage.Add(_fettListe[i].Date.Ticks); }
    }

    private void BaueJaehrlich()
    {
        Array.Clear(_jaehrlichMasken);
        for (int i = 0; i < _jaehrlichListe.Count; i++)
        {
            // Rebuilds every month mask from scratch, the same way AddAnnuallyBoldedDate sets a
            // single bit.
            _jaehrlichMasken[_jaehrlichListe[i].Month - 1] |= 1 << (_jaehrlichListe[i].Day - 1);
        }
    }

    private void BaueMonatlich()
    {
        _monatlichMaske = 0;
        for (int i = 0; i < _monatlichListe.Count; i++) { _monatlichMaske |= 1 << (_monatlichListe[i].Day - 1); }
    }

    /// <summary>
    /// Both events are raised through Melde with the range at the moment of the call.
    /// </summary>
    public event EventHandler<DateRangeEventArgs>? DateChanged, DateSelected;
}

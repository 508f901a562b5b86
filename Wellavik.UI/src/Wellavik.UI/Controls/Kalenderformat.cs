/*
 * Holds a fixed set of month and weekday names, date and time patterns and week-numbering rules,
 * and turns DateTime values into text by walking a pattern run by run into a fixed-size character
 * buffer. Instances come from three sources: the constructor, which checks every list and pattern;
 * the ten built-in templates in Vorlagen, looked up by name; and AusKultur, which copies a
 * CultureInfo and falls back to a template piece by piece wherever the culture cannot be
 * expressed. The static Aktuell picks the effective instance: the one set explicitly, else the
 * template for Standardtexte.Sprache. Changes to it raise AktuellGeaendert, whose instance
 * handlers are held only weakly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Wellavik.UI.Controls;

/// <summary>
/// Regelt, wie ein Datum oder eine Zeit als Text erscheint.
/// </summary>
public sealed class Kalenderformat
{
    /// <summary>Die grösste Länge eines Musters.</summary>
    public const int MaxMusterLaenge = 128;

    /// <summary>Die längsten Namen einer Vorlage.</summary>
    public const int MaxNamenLaenge = 32;

    /// <summary>
    /// Private copies made by Kopiere; the public read-only properties wrap these same arrays, so
    /// callers can read them but not change them. Month arrays start with January at index 0.
    /// Weekday arrays are indexed by the numeric value of DayOfWeek, with Sunday at 0.
    /// </summary>
    private readonly string[] _monate;
    private readonly string[] _monateKurz;
    private readonly string[] _wochentage;
    private readonly string[] _wochentageKurz;
    private readonly string[] _wochentageKnapp;
    private readonly string[] _wochentageBuchstabe;

    /// <summary>
    /// Everything is validated and copied here, and no member changes the instance afterwards,
    /// which is why AusKultur can return a snapshot that is independent of its culture.
    /// </summary>
    public Kalenderformat(
        string name, string sprache,
        IReadOnlyList<string> monate, IReadOnlyList<string> monateKurz,
        IReadOnlyList<string> wochentage, IReadOnlyList<string> wochentageKurz,
        IReadOnlyList<string> wochentageKnapp, IReadOnlyList<string> wochentageBuchstabe,
        DayOfWeek ersterWochentag, Wochenzaehlung wochenzaehlung,
        string kurzesDatum, string langesDatum, string monatJahr, string kurzeZeit,
        string langeZeit, string vormittag, string nachmittag)
    {
        // All checks run before the instance is usable, so a bad argument throws and no half-built
        // instance escapes. Sprache must be exactly two characters, but what kind of characters
        // they are is not checked.
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(sprache);
        if (name.Length > MaxNamenLaenge)
            throw new ArgumentException($"Der Name darf höchstens {MaxNamenLaenge} Zeichen haben.", nameof(name));
        if (sprache.Length != 2)
            throw new ArgumentException("Die Sprache ist ein Kürzel aus zwei Buchstaben.", nameof(sprache));
        // Enum.IsDefined rejects values cast from integers outside the declared members, such as
        // (DayOfWeek)9, which GregorianCalendar.GetWeekOfYear would otherwise receive later in
        // Woche.
        if (!Enum.IsDefined(ersterWochentag))
            throw new ArgumentOutOfRangeException(nameof(ersterWochentag), "Kein gültiger Wochentag.");
        if (!Enum.IsDefined(wochenzaehlung))
            throw new ArgumentOutOfRangeException(nameof(wochenzaehlung), "Keine gültige Wochenzählung.");

        _monate = Kopiere(monate, 12, nameof(monate));
        _monateKurz = Kopiere(monateKurz, 12, nameof(monateKurz));
        _wochentage = Kopiere(wochentage, 7, nameof(wochentage));
        _wochentageKurz = Kopiere(wochentageKurz, 7, nameof(wochentageKurz));
        _wochentageKnapp = Kopiere(wochentageKnapp, 7, nameof(wochentageKnapp));
        _wochentageBuchstabe = Kopiere(wochentageBuchstabe, 7, nameof(wochentageBuchstabe));
        Name = name;
        Sprache = sprache;
        ErsterWochentag = ersterWochentag;
        Wochenzaehlung = wochenzaehlung;
        KurzesDatum = PruefeMuster(kurzesDatum, nameof(kurzesDatum));
        LangesDatum = PruefeMuster(langesDatum, nameof(langesDatum));
        MonatJahr = PruefeMuster(monatJahr, nameof(monatJahr));
        KurzeZeit = PruefeMuster(kurzeZeit, nameof(kurzeZeit));
        LangeZeit = PruefeMuster(langeZeit, nameof(langeZeit));
        // Unlike the names, the day-part texts may be empty; Teil then writes nothing for a t run.
        ArgumentNullException.ThrowIfNull(vormittag);
        ArgumentNullException.ThrowIfNull(nachmittag);
        if (vormittag.Length > MaxNamenLaenge || nachmittag.Length > MaxNamenLaenge)
            throw new ArgumentException($"Vormittag und Nachmittag dürfen höchstens {MaxNamenLaenge} Zeichen haben.");
        Vormittag = vormittag;
        Nachmittag = nachmittag;
        Monate = Array.AsReadOnly(_monate);
        MonateKurz = Array.AsReadOnly(_monateKurz);
        Wochentage = Array.AsReadOnly(_wochentage);
        WochentageKurz = Array.AsReadOnly(_wochentageKurz);
        WochentageKnapp = Array.AsReadOnly(_wochentageKnapp);
        WochentageBuchstabe = Array.AsReadOnly(_wochentageBuchstabe);
        // Derived once from the raw pattern strings, which PruefeMuster has already checked for
        // null. Only the short time pattern is examined, so an h in the long time pattern does not
        // set Zwoelfstunden.
        Zwoelfstunden = EnthaeltStundeZwoelf(kurzeZeit);
        // For example, dd.MM.yyyy gives a period and M/d/yyyy gives a slash.
        Datumstrenner = FindeTrenner(kurzesDatum);
    }

    /// <summary>
    /// Copies exactly anzahl names into a new array, so the instance never shares storage with the
    /// caller's list. Each name must be non-null, non-empty and at most MaxNamenLaenge characters
    /// long. The messages count entries from 1, so a bad third month is reported as Name 3.
    /// </summary>
    private static string[] Kopiere(IReadOnlyList<string> quelle, int anzahl, string parameter)
    {
        ArgumentNullException.ThrowIfNull(quelle, parameter);
        if (quelle.Count != anzahl)
            throw new ArgumentException(
                $"Erwartet werden genau {anzahl} Namen, übergeben wurden {quelle.Count}.", parameter);
        var feld = new string[anzahl];
        for (var i = 0; i < anzahl; i++)
        {
            var name = quelle[i] ?? throw new ArgumentException($"Name {i + 1} fehlt (null).", parameter);
            if (name.Length == 0)
                throw new ArgumentException($"Name {i + 1} ist leer.", parameter);
            if (name.Length > MaxNamenLaenge)
                throw new ArgumentException($"Name {i + 1} ist länger als {MaxNamenLaenge} Zeichen.", parameter);
            feld[i] = name;
        }
        return feld;
    }

    /// <summary>
    /// Returns the pattern unchanged once it is non-null, non-empty and at most MaxMusterLaenge
    /// characters long. Whether its letters are supported is not checked here; AusKultur checks
    /// that through IstUnterstuetzt before passing a pattern in.
    /// </summary>
    private static string PruefeMuster(string muster, string parameter)
    {
        ArgumentNullException.ThrowIfNull(muster, parameter);
        if (muster.Length == 0)
            throw new ArgumentException("Das Muster darf nicht leer sein.", parameter);
        if (muster.Length > MaxMusterLaenge)
            throw new ArgumentException($"Das Muster darf höchstens {MaxMusterLaenge} Zeichen haben.", parameter);
        return muster;
    }

    /// <summary>Der Name der Vorlage, etwa &quot;de-CH&quot;.</summary>
    public string Name { get; }

    /// <summary>Die Sprache der Vorlage als Kürzel aus zwei Buchstaben, etwa &quot;de&quot;.</summary>
    public string Sprache { get; }

    /// <summary>Die kurze Bezeichnung der Woche in der Sprache der Vorlage.</summary>
    public string WocheKurz => Kalendertexte.Fuer(Sprache).KurzeWoche;

    /// <summary>Die zwölf Monatsnamen ausgeschrieben, beim Januar beginnend.</summary>
    public IReadOnlyList<string> Monate { get; }

    /// <summary>Die zwölf abgekürzten Monatsnamen.</summary>
    public IReadOnlyList<string> MonateKurz { get; }

    /// <summary>Die sieben Wochentagsnamen ausgeschrieben, beim Sonntag beginnend.</summary>
    public IReadOnlyList<string> Wochentage { get; }

    /// <summary>Die sieben abgekürzten Wochentagsnamen.</summary>
    public IReadOnlyList<string> WochentageKurz { get; }

    /// <summary>Die sieben knappen Wochentagsnamen, beim Sonntag beginnend.</summary>
    public IReadOnlyList<string> WochentageKnapp { get; }

    /// <summary>Die sieben kurzen Wochentagsnamen, beim Sonntag beginnend.</summary>
    public IReadOnlyList<string> WochentageBuchstabe { get; }

    /// <summary>Der erste Tag der Woche.</summary>
    public DayOfWeek ErsterWochentag { get; }

    /// <summary>Wie die Kalenderwochen gezählt werden.</summary>
    public Wochenzaehlung Wochenzaehlung { get; }

    /// <summary>Das Muster des kurzen Datums.</summary>
    public string KurzesDatum { get; }

    /// <summary>Das Muster des langen Datums.</summary>
    public string LangesDatum { get; }

    /// <summary>Das Muster für Jahr und Monat.</summary>
    public string MonatJahr { get; }

    /// <summary>Das Muster der kurzen Zeit.</summary>
    public string KurzeZeit { get; }

    /// <summary>Das Muster der langen Zeit.</summary>
    public string LangeZeit { get; }

    /// <summary>Ob die kurze Zeit das ausgeschriebene Zwölf-Stunden-System verwendet.</summary>
    public bool Zwoelfstunden { get; }

    /// <summary>Der Name des ersten Tagesteils, aus dem <c>t</c> gekürzt ist.</summary>
    public string Vormittag { get; }

    /// <summary>Der Name des zweiten Tagesteils, aus dem <c>t</c> gekürzt ist.</summary>
    public string Nachmittag { get; }

    /// <summary>
    /// Das erste Trennzeichen im Muster des kurzen Datums, sonst &quot;.&quot;.
    /// </summary>
    public string Datumstrenner { get; }

    /// <summary>Der Name des angegebenen Monats.</summary>
    internal string MonatsName(int monat) => _monate[monat - 1];

    /// <summary>Der abgekürzte Name des angegebenen Monats.</summary>
    internal string MonatKurz(int monat) => _monateKurz[monat - 1];

    /// <summary>Der Name des angegebenen Wochentags.</summary>
    internal string WochentagsName(DayOfWeek tag) => _wochentage[(int)tag];

    /// <summary>Der abgekürzte Name des angegebenen Wochentags.</summary>
    internal string WochentagKurz(DayOfWeek tag) => _wochentageKurz[(int)tag];

    /// <summary>
    /// Reports whether the pattern contains an h outside literal text. A backslash skips the next
    /// character, and a single quote skips everything up to the closing quote. So h:mm tt yields
    /// true, HH:mm false and 'h' HH false; an unclosed quote simply runs to the end.
    /// </summary>
    private static bool EnthaeltStundeZwoelf(string muster)
    {
        for (var i = 0; i < muster.Length; i++)
        {
            var zeichen = muster[i];
            if (zeichen == '\\') i++;
            else if (zeichen == '\'')
            {
                i++;
                while (i < muster.Length && muster[i] != '\'')
                    i++;
            }
            else if (zeichen == 'h')
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first character that is not a letter, digit, backslash or single quote:
    /// dd.MM.yyyy yields a period, yyyy-MM-dd a hyphen and dddd, d MMMM a comma. Quoted and escaped
    /// text is not skipped; only the backslash and quote characters themselves are passed over. A
    /// pattern made only of letters and digits falls back to a period.
    /// </summary>
    private static string FindeTrenner(string muster)
    {
        for (var i = 0; i < muster.Length; i++)
        {
            var zeichen = muster[i];
            if (zeichen == '\\' || zeichen == '\'' || char.IsLetterOrDigit(zeichen))
                continue;
            return zeichen.ToString();
        }
        return ".";
    }

    /// <summary>
    /// Die Kalenderwoche des angegebenen Tags nach der Zählung dieser Vorlage.
    /// </summary>
    public int Woche(DateTime tag) => Woche(tag, ErsterWochentag);

    /// <summary>
    /// Die Kalenderwoche des angegebenen Tags beim angegebenen ersten Tag der Woche; ein ungültiger
    /// erster Tag wird durch <see cref="ErsterWochentag"/> ersetzt.
    /// </summary>
    internal int Woche(DateTime tag, DayOfWeek ersterTag)
    {
        // Any ArgumentOutOfRangeException from the calendar calls becomes week 1 instead of
        // reaching the caller.
        try
        {
            int woche;
            // ISO counting ignores ersterTag entirely, because ISO weeks start on Monday. For
            // example, 1 January 2021, a Friday, is in week 53.
            if (Wochenzaehlung == Wochenzaehlung.Iso)
            {
                woche = ISOWeek.GetWeekOfYear(tag);
            }
            else
            {
                // Maps the remaining counts onto the .NET week rules. ErsterTag, and any other
                // value, falls to FirstDay, under which the week containing 1 January is always
                // week 1.
                var regel = Wochenzaehlung switch
                {
                    Wochenzaehlung.ViertageWoche => CalendarWeekRule.FirstFourDayWeek,
                    Wochenzaehlung.VolleWoche => CalendarWeekRule.FirstFullWeek,
                    _ => CalendarWeekRule.FirstDay
                };
                // An undefined ersterTag, such as a value cast from an integer, is replaced by
                // this instance's own first weekday, so GetWeekOfYear always gets a valid day.
                var ersterTagGesetzt = Enum.IsDefined(ersterTag) ? ersterTag : ErsterWochentag;
                woche = Gregor.GetWeekOfYear(tag, regel, ersterTagGesetzt);
            }
            return woche;
        }
        catch (ArgumentOutOfRangeException)
        {
            return 1;
        }
    }

    /// <summary>Der gregorianische Kalender zur Jahresrechnung.</summary>
    private static readonly GregorianCalendar Gregor = new();

    /// <summary>
    /// Die gesetzte Vorlage; <c>null</c>, wenn keine gesetzt ist.
    /// </summary>
    private static Kalenderformat _gesetzt;

    /// <summary>
    /// Guards _starkeHandler, SchwacheHandler, _ziele and the lists stored in the table. Every read
    /// or change of these in add, remove, LoeseAus and AnzahlSchwacherZiele happens under this
    /// lock, and Raeume relies on it being held.
    /// </summary>
    private static readonly object AboSperre = new();

    /// <summary>
    /// Maps each subscribed target object to its handlers. A ConditionalWeakTable does not keep a
    /// key alive through its value, so a handler list that refers back to its own target still lets
    /// the target be collected, and the entry vanishes with it.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<EventHandler>> SchwacheHandler = new();

    /// <summary>
    /// Weak references to the same targets, in order of first subscription. The table can only be
    /// queried with a key in hand, so this array is what lets LoeseAus find the targets. A change
    /// always replaces the array with a new one rather than altering it in place.
    /// </summary>
    private static WeakReference<object>[] _ziele = Array.Empty<WeakReference<object>>();

    /// <summary>
    /// Combined delegate of the handlers without a target, that is static methods. These are held
    /// strongly, since no object's lifetime could end them.
    /// </summary>
    private static EventHandler _starkeHandler;

    /// <summary>
    /// Subscribes once to language changes, so AktuellGeaendert can follow Standardtexte.Sprache
    /// while no template is set.
    /// </summary>
    static Kalenderformat()
    {
        Standardtexte.SpracheGeaendert += SpracheHatGewechselt;
    }

    /// <summary>
    /// Die wirksame Vorlage: die gesetzte, oder wenn keine gesetzt ist, die
    /// der Anwendungssprache.
    /// </summary>
    public static Kalenderformat Aktuell
    {
        // The fallback is looked up on every read, so Aktuell follows the application language
        // without caching anything. Volatile.Read makes a template written by another thread
        // visible here.
        get => Volatile.Read(ref _gesetzt) ?? StandardFuer(Standardtexte.Sprache);
        [param: AllowNull]
        set
        {
            // Compares the effective values before and after, not the stored field, so the event
            // fires only when readers would see something new. For example, with language de and
            // nothing set, setting DeCH leaves Aktuell the same DeCH instance and raises nothing,
            // while setting FrCH raises the event. Setting null afterwards raises it again,
            // because DeCH differs from FrCH.
            var bisher = Aktuell;
            Volatile.Write(ref _gesetzt, value);
            if (!ReferenceEquals(bisher, Aktuell))
                LoeseAus();
        }
    }

    /// <summary>
    /// Tritt ein, wenn sich <see cref="Aktuell"/> ändert: beim Setzen einer anderen Vorlage und, solange
    /// keine gesetzt ist, beim Wechsel der Anwendungssprache. Ziele von Instanzmethoden werden nur schwach
    /// gehalten.
    /// </summary>
    public static event EventHandler AktuellGeaendert
    {
        // Splits a multicast delegate into its single entries, so each entry is filed under its
        // own target. A null value is ignored rather than rejected.
        add
        {
            if (value == null)
                return;
            foreach (var eintrag in value.GetInvocationList())
            {
                var handler = (EventHandler)eintrag;
                lock (AboSperre)
                {
                    var ziel = eintrag.Target;
                    // A null Target means a static method. It is added to the strong delegate and
                    // stays there until it is removed.
                    if (ziel == null)
                    {
                        _starkeHandler += handler;
                        continue;
                    }
                    // A target seen for the first time gets a new list in the table and a weak
                    // reference appended to _ziele; Raeume runs first so dead references are
                    // dropped before the array grows. For a known target the handler is only
                    // appended, so adding the same handler twice makes it run twice per change.
                    if (!SchwacheHandler.TryGetValue(ziel, out var abo))
                    {
                        abo = [];
                        SchwacheHandler.Add(ziel, abo);
                        Raeume();
                        var feld = new WeakReference<object>[_ziele.Length + 1];
                        Array.Copy(_ziele, feld, _ziele.Length);
                        feld[feld.Length - 1] = new WeakReference<object>(ziel);
                        _ziele = feld;
                    }
                    abo.Add(handler);
                }
            }
        }
        remove
        {
            if (value == null)
                return;
            foreach (var eintrag in value.GetInvocationList())
            {
                var handler = (EventHandler)eintrag;
                lock (AboSperre)
                {
                    var ziel = eintrag.Target;
                    if (ziel == null)
                    {
                        _starkeHandler -= handler;
                        continue;
                    }
                    // Removes one matching entry from the target's list, and does nothing for a
                    // handler that was never added. The target's weak reference stays in _ziele
                    // even when its list becomes empty; Raeume drops it only once the target has
                    // been collected.
                    if (SchwacheHandler.TryGetValue(ziel, out var abo))
                        abo.Remove(handler);
                }
            }
        }
    }

    /// <summary>Der Tritt, der auf einen Wechsel der Anwendungssprache folgt; er greift nur, wo
    /// keine Vorlage gesetzt ist, denn sonst liefert <see cref="Aktuell"/> nichts Neues.</summary>
    private static void SpracheHatGewechselt()
    {
        // No old and new template are compared here. So a switch between two languages that
        // StandardFuer both maps to EnCH still raises the event.
        if (Volatile.Read(ref _gesetzt) == null)
            LoeseAus();
    }

    /// <summary>Löst <see cref="AktuellGeaendert"/> aus, an jedes gehaltene Ziel einzeln.</summary>
    private static void LoeseAus()
    {
        // Die Liste wird unter der Sperre gefüllt und ausserhalb bearbeitet: während ausgelöst wird,
        // darf das Aufrufziel seinerseits an- und abmelden.
        var ziele = new List<EventHandler>();
        lock (AboSperre)
        {
            // Static handlers come first, in subscription order. The instance handlers follow,
            // grouped by target in the order of _ziele.
            var stark = _starkeHandler;
            if (stark != null)
                foreach (var eintrag in stark.GetInvocationList())
                    ziele.Add((EventHandler)eintrag);

            // Pruning first keeps dead targets out. A target that dies between Raeume and
            // TryGetTarget is simply skipped by the check below.
            Raeume();
            foreach (var schwach in _ziele)
            {
                if (schwach.TryGetTarget(out var objekt)
                    && SchwacheHandler.TryGetValue(objekt, out var abo))
                    ziele.AddRange(abo);
            }
        }
        // Each handler runs in its own try, so one that throws does not stop the rest. Its
        // exception goes to Anwendung.MeldeAusnahme, and a failure there is swallowed as well.
        // Handlers receive null as sender and EventArgs.Empty, and run synchronously on the thread
        // that set Aktuell or raised the language change.
        foreach (var handler in ziele)
            try { handler(null, System.EventArgs.Empty); } catch (System.Exception ausnahme) { try { Anwendung.MeldeAusnahme(ausnahme); } catch (System.Exception) { } }
    }

    /// <summary>Entfernt die Ziele, deren Objekte nicht mehr leben.</summary>
    private static void Raeume()
    {
        // Live targets are counted first, so the common case of nothing collected returns without
        // allocating. Must run under AboSperre, as all callers do. For example, three references
        // with one dead give a new array of two.
        var lebend = 0;
        foreach (var ziel in _ziele)
        {
            if (ziel.TryGetTarget(out _))
                lebend++;
        }
        if (lebend == _ziele.Length)
            return;
        var feld = new WeakReference<object>[lebend];
        var index = 0;
        foreach (var ziel in _ziele)
        {
            if (ziel.TryGetTarget(out _))
                feld[index++] = ziel;
        }
        // A target can be collected between the two passes, so fewer may be copied than were
        // counted. The array is then shrunk to the part actually filled.
        if (index < feld.Length)
            Array.Resize(ref feld, index);
        _ziele = feld;
    }

    /// <summary>
    /// Die Anzahl der Ziele, die noch schwach gehalten werden.
    /// </summary>
    internal static int AnzahlSchwacherZiele
    {
        // Prunes first, so collected targets are left out of the count. Targets that are
        // unreachable but not yet collected still count, as do targets whose lists were emptied by
        // remove.
        get { lock (AboSperre) { Raeume(); return _ziele.Length; } }
    }

    /// <summary>
    /// Schreibt die Angabe in das zu gebende Feld ein und liefert die Anzahl der Zeichen,
    /// oder -1, wenn das Feld nicht ausreicht.
    /// </summary>
    public int Formatiere(DateTime wert, ReadOnlySpan<char> muster, Span<char> ziel)
        => Formatiere(wert, muster, ziel, false);

    /// <summary>
    /// Wie <see cref="Formatiere(DateTime,ReadOnlySpan{char},Span{char})"/>, doch je nach
    /// <paramref name="jahrVierstellig"/> mit mindestens vierstelligem Jahr.
    /// </summary>
    internal int Formatiere(DateTime wert, ReadOnlySpan<char> muster, Span<char> ziel, bool jahrVierstellig)
    {
        // A pattern longer than MaxMusterLaenge is cut to that length rather than rejected, so its
        // tail is ignored.
        if (muster.Length > MaxMusterLaenge)
            muster = muster[..MaxMusterLaenge];
        // Pieces are written in order into ziel. Once any piece does not fit, Ueberlauf stays set
        // and the result is -1. Later, smaller pieces may still have been written, so the contents
        // of ziel then carry no meaning.
        var schreiber = new Schreiber(ziel);
        var index = 0;
        // Musterzerleger.Naechster advances index through the pattern and yields one piece at a
        // time. A piece is either literal text, copied from InhaltStart to InhaltEnde, or a field
        // letter with the length of its run.
        while (Musterzerleger.Naechster(muster, ref index, jahrVierstellig, out var teil))
        {
            if (teil.Art == MusterArt.Literal)
            {
                for (var i = teil.InhaltStart; i < teil.InhaltEnde; i++)
                    schreiber.Zeichen(muster[i]);
                continue;
            }
            Teil(ref schreiber, wert, teil.Zeichen, teil.Lauf, jahrVierstellig);
        }
        return schreiber.Ueberlauf ? -1 : schreiber.Laenge;
    }

    /// <summary>
    /// Turns one field run into text, with the run length choosing the form. d and dd give the day
    /// as a number padded to that many digits, ddd gives the short weekday name, and dddd or longer
    /// the full name. M follows the same steps with the month names.
    /// </summary>
    private void Teil(ref Schreiber s, DateTime wert, char c, int lauf, bool jahrVierstellig)
    {
        switch (c)
        {
            case 'd':
                if (lauf >= 4)
                    s.Text(WochentagsName(wert.DayOfWeek));
                else if (lauf == 3)
                    s.Text(WochentagKurz(wert.DayOfWeek));
                else
                    s.Zahl(wert.Day, lauf);
                break;
            case 'M':
                if (lauf >= 4)
                    s.Text(MonatsName(wert.Month));
                else if (lauf == 3)
                    s.Text(MonatKurz(wert.Month));
                else
                    s.Zahl(wert.Month, lauf);
                break;
            // With jahrVierstellig, the year is padded to at least four and at most five digits,
            // so yy for 2024 gives 2024. Otherwise one or two letters give the last two digits
            // padded to the run: yy gives 24 for 2024 and y gives 5 for 2005. Three or more
            // letters give the full year, so yyyyy gives 02024.
            case 'y':
                if (jahrVierstellig)
                    s.Zahl(wert.Year, Math.Clamp(lauf, 4, 5));
                else if (lauf <= 2)
                    s.Zahl(wert.Year % 100, lauf);
                else
                    s.Zahl(wert.Year, lauf);
                break;
            case 'H':
                s.Zahl(wert.Hour, lauf);
                break;
            // Maps the 24-hour clock onto 1 through 12: hour 0 becomes 12, hour 13 becomes 1, and
            // hour 12 stays 12.
            case 'h':
            {
                var stunde = wert.Hour % 12;
                s.Zahl(stunde == 0 ? 12 : stunde, lauf);
                break;
            }
            case 'm':
                s.Zahl(wert.Minute, lauf);
                break;
            case 's':
                s.Zahl(wert.Second, lauf);
                break;
            // Every other character lands here and is treated as the day-part marker. Hours 0 to
            // 11 take Vormittag, hours 12 to 23 take Nachmittag.
            default: // t
                var teil = wert.Hour < 12 ? Vormittag : Nachmittag;
                // A single t writes only the first character, such as A from AM, and nothing for
                // an empty text. tt or longer writes the whole text.
                if (lauf == 1)
                {
                    if (teil.Length > 0)
                        s.Zeichen(teil[0]);
                }
                else
                {
                    s.Text(teil);
                }
                break;
        }
    }

    /// <summary>
    /// Liefert die Angabe nach dem Muster als Text; ein leeres Muster ergibt einen leeren Text.
    /// </summary>
    public string Formatiere(DateTime wert, string muster) => Formatiere(wert, muster, false);

    /// <summary>
    /// Wie <see cref="Formatiere(DateTime,string)"/>, doch je nach <paramref name="jahrVierstellig"/>
    /// mit mindestens vierstelligem Jahr.
    /// </summary>
    internal string Formatiere(DateTime wert, string muster, bool jahrVierstellig)
    {
        // A null or empty pattern yields an empty string before any buffer is set up.
        if (string.IsNullOrEmpty(muster))
            return "";
        // First tries a 1024-character stack buffer, which avoids a heap allocation for ordinary
        // results. Only if that overflows is a 4096-character array allocated and the whole
        // pattern rendered again from the start. If that overflows too, the result is an empty
        // string, not a truncated one.
        Span<char> stapel = stackalloc char[1024];
        var laenge = Formatiere(wert, muster, stapel, jahrVierstellig);
        if (laenge >= 0)
            return new string(stapel[..laenge]);
        Span<char> grösser = new char[4096];
        laenge = Formatiere(wert, muster, grösser, jahrVierstellig);
        return laenge < 0 ? "" : new string(grösser[..laenge]);
    }

    /// <summary>
    /// Die Vorlage zu einem Namen. Ein unbekannter Name erhält die Schweizer Vorlage seiner Sprache,
    /// sonst &quot;en-CH&quot;.
    /// </summary>
    public static Kalenderformat Fuer(string name)
    {
        // Null, empty or over-long names go straight to EnCH. An exact name such as FR-fr matches
        // fr-FR, ignoring case. Otherwise the first two ASCII letters choose the Swiss template:
        // DE-li gives DeCH, it_CH gives ItCH, and es-ES or a name starting with a digit gives
        // EnCH.
        if (string.IsNullOrEmpty(name) || name.Length > MaxNamenLaenge)
            return Vorlagen.EnCH;
        if (Genau(name) is { } bekannt)
            return bekannt;
        if (name.Length >= 2 && char.IsAsciiLetter(name[0]) && char.IsAsciiLetter(name[1]))
        {
            var erste = char.ToLowerInvariant(name[0]);
            var zweite = char.ToLowerInvariant(name[1]);
            if (erste == 'd' && zweite == 'e')
                return Vorlagen.DeCH;
            if (erste == 'f' && zweite == 'r')
                return Vorlagen.FrCH;
            if (erste == 'i' && zweite == 't')
                return Vorlagen.ItCH;
        }
        return Vorlagen.EnCH;
    }

    /// <summary>
    /// All ten template names have five characters, so any other length skips the comparisons.
    /// Names are compared ordinally, ignoring case, in a fixed order, and the first match wins.
    /// </summary>
    private static Kalenderformat? Genau(string name)
    {
        bool Gleich(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
        if (name.Length != 5)
            return null;
        if (Gleich(name, Vorlagen.DeCH.Name)) return Vorlagen.DeCH;
        if (Gleich(name, Vorlagen.DeDE.Name)) return Vorlagen.DeDE;
        if (Gleich(name, Vorlagen.DeAT.Name)) return Vorlagen.DeAT;
        if (Gleich(name, Vorlagen.FrCH.Name)) return Vorlagen.FrCH;
        if (Gleich(name, Vorlagen.FrFR.Name)) return Vorlagen.FrFR;
        if (Gleich(name, Vorlagen.ItCH.Name)) return Vorlagen.ItCH;
        if (Gleich(name, Vorlagen.ItIT.Name)) return Vorlagen.ItIT;
        if (Gleich(name, Vorlagen.EnCH.Name)) return Vorlagen.EnCH;
        if (Gleich(name, Vorlagen.EnGB.Name)) return Vorlagen.EnGB;
        if (Gleich(name, Vorlagen.EnUS.Name)) return Vorlagen.EnUS;
        return null;
    }

    /// <summary>
    /// Maps a language code to its Swiss template. The match is exact and case-sensitive, so only
    /// lowercase de, fr and it are recognised; everything else, including DE, gives EnCH.
    /// </summary>
    private static Kalenderformat StandardFuer(string sprache) => sprache switch
    {
        "de" => Vorlagen.DeCH,
        "fr" => Vorlagen.FrCH,
        "it" => Vorlagen.ItCH,
        _ => Vorlagen.EnCH
    };

    /// <summary>
    /// Die Kalenderformat, die die Kultur beschreibt. Nach dem Aufruf ist es eine selbständige
    /// Kopie: die gefragte Kultur kann sich ändern, die Kalenderformat nicht.
    ///
    /// Kann sie nicht vollständig übernommen werden, so bekommt die Menschensprache Nachhilfe über die
    /// Vorlage derselben Sprache.
    /// </summary>
    public static Kalenderformat AusKultur(CultureInfo kultur)
    {
        ArgumentNullException.ThrowIfNull(kultur);
        var dtf = kultur.DateTimeFormat;
        var kultursprache = kultur.Name ?? "";
        // The language is the first two characters of the culture name, lowercased, when both are
        // ASCII letters. The invariant culture, whose name is empty, gets en. A language without
        // its own template, such as es from es-ES, is still stored as Sprache.
        var sprache = kultursprache.Length >= 2 && char.IsAsciiLetter(kultursprache[0]) && char.IsAsciiLetter(kultursprache[1])
            ? kultursprache[..2].ToLowerInvariant()
            : "en";
        // Only the fallback template is limited to de, fr, it or en. It supplies every piece that
        // the culture cannot provide.
        var standard = StandardFuer(sprache == "de" || sprache == "fr" || sprache == "it" ? sprache : "en");
        // A culture without a usable name, such as the invariant culture, gets x-kultur, so the
        // constructor's name check passes.
        var name = kultur.Name is { Length: > 0 } n && n.Length <= MaxNamenLaenge ? n : "x-kultur";
        // Each helper below sets this when it falls back, so a single report covers every
        // substitution.
        var abgewichen = false;
        // DateTimeFormatInfo.MonthNames has thirteen entries, the last one empty for
        // thirteen-month calendars. Only the first twelve are taken, so that empty entry does not
        // force a fallback.
        var monate = Uebernehme(dtf.MonthNames, 12, standard.Monate, ref abgewichen);
        var monateKurz = Uebernehme(dtf.AbbreviatedMonthNames, 12, standard.MonateKurz, ref abgewichen);
        var wochentage = Uebernehme(dtf.DayNames, 7, standard.Wochentage, ref abgewichen);
        var wochentageKurz = Uebernehme(dtf.AbbreviatedDayNames, 7, standard.WochentageKurz, ref abgewichen);
        var wochentageKnapp = Uebernehme(dtf.ShortestDayNames, 7, standard.WochentageKnapp, ref abgewichen);
        // DateTimeFormatInfo has no one-letter weekday names, so they are derived from the
        // shortest names: Mo gives M and lu gives L.
        var wochentageBuchstabe = new string[7];
        for (var i = 0; i < 7; i++)
            wochentageBuchstabe[i] = ErsterBuchstabe(wochentageKnapp[i]);
        // A pattern is taken only if the pattern language can express it, with the culture's
        // separators written in; otherwise the template's pattern replaces it. For example,
        // HH:mm:ss.fff contains f, which IstUnterstuetzt rejects, so the template's HH:mm:ss is
        // used instead.
        var kurzesDatum = UebernehmeMuster(dtf.ShortDatePattern, standard.KurzesDatum, dtf, ref abgewichen);
        var langesDatum = UebernehmeMuster(dtf.LongDatePattern, standard.LangesDatum, dtf, ref abgewichen);
        var monatJahr = UebernehmeMuster(dtf.YearMonthPattern, standard.MonatJahr, dtf, ref abgewichen);
        var kurzeZeit = UebernehmeMuster(dtf.ShortTimePattern, standard.KurzeZeit, dtf, ref abgewichen);
        var langeZeit = UebernehmeMuster(dtf.LongTimePattern, standard.LangeZeit, dtf, ref abgewichen);
        // Null designators become empty strings. If either one is longer than MaxNamenLaenge, both
        // are replaced together, so the pair always comes from one source.
        var vormittag = dtf.AMDesignator ?? "";
        var nachmittag = dtf.PMDesignator ?? "";
        if (vormittag.Length > MaxNamenLaenge || nachmittag.Length > MaxNamenLaenge)
        {
            vormittag = standard.Vormittag;
            nachmittag = standard.Nachmittag;
            abgewichen = true;
        }
        // An undefined FirstDayOfWeek is replaced by the template's, which is Monday for all four
        // possible fallback templates.
        var ersterWochentag = Enum.IsDefined(dtf.FirstDayOfWeek) ? dtf.FirstDayOfWeek : standard.ErsterWochentag;
        // FirstFourDayWeek starting on Monday maps to Iso, so Woche then uses ISOWeek. With any
        // other first day it becomes ViertageWoche and goes through GregorianCalendar.
        var zaehlung = dtf.CalendarWeekRule switch
        {
            CalendarWeekRule.FirstFullWeek => Wochenzaehlung.VolleWoche,
            CalendarWeekRule.FirstFourDayWeek =>
                ersterWochentag == DayOfWeek.Monday ? Wochenzaehlung.Iso : Wochenzaehlung.ViertageWoche,
            _ => Wochenzaehlung.ErsterTag
        };
        // All substitutions together produce one FormatException, reported through Melde, and a
        // usable instance is still returned.
        if (abgewichen)
            Melde(new FormatException(
                $"Die Kultur „{kultursprache}“ enthält Namen oder Muster ausserhalb der Mustersprache von Kalenderformat; dafür gilt die Vorlage {standard.Name}."));
        // Each value already meets the constructor's checks. The result keeps no reference to the
        // culture or its DateTimeFormatInfo, only strings and newly made arrays.
        return new Kalenderformat(
            name, sprache, monate, monateKurz, wochentage, wochentageKurz, wochentageKnapp,
            wochentageBuchstabe, ersterWochentag, zaehlung, kurzesDatum, langesDatum, monatJahr,
            kurzeZeit, langeZeit, vormittag, nachmittag);
    }

    /// <summary>
    /// Keeps a surrogate pair whole, so a character outside the Basic Multilingual Plane is not
    /// split. Otherwise it returns the first character in invariant uppercase, or ? for an empty
    /// name.
    /// </summary>
    private static string ErsterBuchstabe(string tag)
    {
        if (tag.Length >= 2 && char.IsHighSurrogate(tag[0]))
            return tag[..2];
        return tag.Length >= 1 ? char.ToUpperInvariant(tag[0]).ToString() : "?";
    }

    /// <summary>
    /// Meldet eine Abweichung an die Anwendung; scheitert die Meldung, bleibt es still.
    /// </summary>
    private static void Melde(Exception ausnahme)
    {
        try { Anwendung.Melde(ausnahme); }
        catch (Exception) { }
    }

    /// <summary>
    /// Ob die Mustersprache das angegebene Muster ausdrücken kann: jeder Buchstabe ausserhalb von
    /// wörtlichen Stücken muss ein bekanntes Zeichen sein, höchstens so oft wiederholt, wie seine Art erlaubt.
    /// </summary>
    internal static bool IstUnterstuetzt(string muster)
    {
        // Backslash escapes and quoted text are skipped as in EnthaeltStundeZwoelf, and
        // non-letters such as a period, slash, colon or space always pass. For each letter the
        // whole run is measured: dddd passes, ddddd fails, yyyyy passes, tt passes and ttt fails.
        // Any letter outside the table, such as f, K or z, fails at once.
        for (var i = 0; i < muster.Length; i++)
        {
            var zeichen = muster[i];
            if (zeichen == '\\')
                i++;
            else if (zeichen == '\'')
            {
                i++;
                while (i < muster.Length && muster[i] != '\'')
                    i++;
            }
            else if (char.IsLetter(zeichen))
            {
                var groesste = zeichen switch
                {
                    'd' => 4,
                    'M' => 4,
                    'y' => 5,
                    'H' => 2,
                    'h' => 2,
                    'm' => 2,
                    's' => 2,
                    't' => 2,
                    _ => 0
                };
                if (groesste == 0)
                    return false;
                var laenge = 1;
                while (i + 1 < muster.Length && muster[i + 1] == zeichen)
                {
                    i++;
                    laenge++;
                }
                if (laenge > groesste)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Ersetzt die Trenner <c>/</c> und <c>:</c> des Musters durch die angegebenen, wörtlich geschrieben.
    /// Wird das Muster dadurch zu lang, bleibt es unverändert.
    /// </summary>
    private static string ErsetzeTrenner(string muster, string datum, string zeit)
    {
        // Writes the default separator itself when the culture gives none or the same one.
        // Otherwise each character of the culture's separator is written behind a backslash, so
        // letters in it cannot be read as field letters. For example, dd/MM/yyyy with separator .
        // becomes dd\.MM\.yyyy.
        void Trenner(StringBuilder sb, string ersatz, char vorgabe)
        {
            if (string.IsNullOrEmpty(ersatz) || (ersatz.Length == 1 && ersatz[0] == vorgabe))
            {
                sb.Append(vorgabe);
                return;
            }
            foreach (var zeichen in ersatz)
                sb.Append('\\').Append(zeichen);
        }
        // A pattern with neither / nor : is returned as it is, without building a new string.
        if (muster.IndexOf('/') < 0 && muster.IndexOf(':') < 0)
            return muster;
        var geschrieben = new StringBuilder(muster.Length + 8);
        for (var i = 0; i < muster.Length; i++)
        {
            var zeichen = muster[i];
            // An escaped character, or a quoted section up to and including its closing quote, is
            // copied unchanged, so a / or : inside it stays literal. A backslash at the very end
            // has nothing to escape and is copied as an ordinary character.
            if (zeichen == '\\' && i + 1 < muster.Length)
                geschrieben.Append(zeichen).Append(muster[++i]);
            else if (zeichen == '\'')
            {
                geschrieben.Append(zeichen);
                while (++i < muster.Length)
                {
                    geschrieben.Append(muster[i]);
                    if (muster[i] == '\'')
                        break;
                }
            }
            else if (zeichen == '/')
                Trenner(geschrieben, datum, '/');
            else if (zeichen == ':')
                Trenner(geschrieben, zeit, ':');
            else
                geschrieben.Append(zeichen);
        }
        // Escaping can lengthen the pattern. If the result would exceed MaxMusterLaenge, the
        // unchanged pattern with its plain / and : is returned instead, so the length limit still
        // holds.
        return geschrieben.Length <= MaxMusterLaenge ? geschrieben.ToString() : muster;
    }

    /// <summary>
    /// Takes the culture's list only as a whole. It must have at least anzahl entries, and each of
    /// the first anzahl must be non-empty and at most MaxNamenLaenge characters long. One bad name,
    /// or a missing or short list, replaces the entire list with the template's and sets
    /// abgewichen. Entries beyond anzahl are ignored.
    /// </summary>
    private static string[] Uebernehme(string[] quelle, int anzahl, IReadOnlyList<string> ersatz, ref bool abgewichen)
    {
        if (quelle != null && quelle.Length >= anzahl)
        {
            var werte = new string[anzahl];
            var uebernehmbar = true;
            // The loop stops at the first bad entry and leaves the rest of werte unfilled, but
            // werte is discarded in that case.
            for (var i = 0; i < anzahl && uebernehmbar; i++)
            {
                var wert = quelle[i];
                uebernehmbar = !string.IsNullOrEmpty(wert) && wert.Length <= MaxNamenLaenge;
                werte[i] = wert;
            }
            if (uebernehmbar)
                return werte;
        }
        abgewichen = true;
        var feld = new string[anzahl];
        for (var i = 0; i < anzahl; i++)
            feld[i] = ersatz[i];
        return feld;
    }

    private static string UebernehmeMuster(string muster, string ersatz, DateTimeFormatInfo dtf, ref bool abgewichen)
    {
        // An accepted pattern gets the culture's date and time separators written in. A null,
        // empty, over-long or unsupported one falls through to the template's pattern.
        if (muster != null && muster.Length > 0 && muster.Length <= MaxMusterLaenge && IstUnterstuetzt(muster))
            return ErsetzeTrenner(muster, dtf.DateSeparator, dtf.TimeSeparator);
        abgewichen = true;
        return ersatz;
    }

    /// <summary>
    /// Schreibt in ein festes Feld und merkt sich, ob es übergelaufen ist.
    /// </summary>
    private ref struct Schreiber(Span<char> ziel)
    {
        /// <summary>
        /// The caller's buffer; Laenge counts the characters written to it from the start.
        /// </summary>
        private readonly Span<char> _ziel = ziel;

        public int Laenge { get; private set; }

        /// <summary>
        /// Never cleared once set, so a single failed write marks the whole result as overflowed.
        /// </summary>
        public bool Ueberlauf { get; private set; }

        public void Zeichen(char c)
        {
            // A single character is written only while room remains.
            if (Laenge < _ziel.Length) { _ziel[Laenge++] = c; } else { Ueberlauf = true; }
        }

        public void Text(string text)
        {
            // Text is written all or nothing: a name that does not fit in full writes none of its
            // characters.
            if (text.Length <= _ziel.Length - Laenge)
            {
                text.CopyTo(_ziel.Slice(Laenge));
                Laenge += text.Length;
            }
            else
            {
                Ueberlauf = true;
            }
        }

        /// <summary>
        /// Writes a number padded with leading zeros to at least stellen digits; it expects a
        /// non-negative value, as every DateTime part is. The width is a minimum, so Zahl(7, 2)
        /// writes 07 and Zahl(2024, 2) writes 2024. Digits are counted first, so the number either
        /// fits whole or nothing is written, and it is then filled from the last digit backwards.
        /// </summary>
        public void Zahl(int wert, int stellen)
        {
            var anzahl = 1;
            for (var rest = wert / 10; rest > 0; rest /= 10)
                anzahl++;
            if (anzahl < stellen)
                anzahl = stellen;
            if (anzahl > _ziel.Length - Laenge)
            {
                Ueberlauf = true;
                return;
            }
            for (var i = anzahl - 1; i >= 0; i--)
            {
                _ziel[Laenge + i] = (char)('0' + wert % 10);
                wert /= 10;
            }
            Laenge += anzahl;
        }
    }

    /// <summary>
    /// Holds the built-in templates as shared instances. Fuer, Genau and StandardFuer return these
    /// same objects, which is what lets the Aktuell setter compare by reference.
    /// </summary>
    private static class Vorlagen
    {
        /// <summary>
        /// Every template gets MMMM yyyy as its year-month pattern, and Monday with ISO counting
        /// unless told otherwise. Texts whose language is de get empty day parts; all others get AM
        /// and PM.
        /// </summary>
        private static Kalenderformat Baue(
            string name, Kalendertexte.Sprachtexte t, string kurz, string lang, string zeit, string langeZeit,
            DayOfWeek ersterTag = DayOfWeek.Monday, Wochenzaehlung zaehlung = Wochenzaehlung.Iso)
            => new(
                name, t.Sprache, t.Monate, t.MonateKurz, t.Wochentage, t.WochentageKurz, t.WochentageKnapp, t.WochentageBuchstabe,
                ersterTag, zaehlung, kurz, lang, "MMMM yyyy", zeit, langeZeit,
                t.Sprache == "de" ? "" : "AM", t.Sprache == "de" ? "" : "PM");

        /// <summary>
        /// DeCH and DeDE have the same patterns but are separate instances with different names.
        /// </summary>
        public static readonly Kalenderformat DeCH = Baue(
            "de-CH", Kalendertexte.Deutsch,
            "dd.MM.yyyy", "dddd, d. MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat DeDE = Baue(
            "de-DE", Kalendertexte.Deutsch,
            "dd.MM.yyyy", "dddd, d. MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat DeAT = Baue(
            "de-AT", Kalendertexte.DeutschOesterreich,
            "dd.MM.yyyy", "dddd, d. MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat FrCH = Baue(
            "fr-CH", Kalendertexte.Franzoesisch,
            "dd.MM.yyyy", "dddd d MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat FrFR = Baue(
            "fr-FR", Kalendertexte.Franzoesisch,
            "dd/MM/yyyy", "dddd d MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat ItCH = Baue(
            "it-CH", Kalendertexte.Italienisch,
            "dd.MM.yyyy", "dddd d MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat ItIT = Baue(
            "it-IT", Kalendertexte.Italienisch,
            "dd/MM/yyyy", "dddd d MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat EnCH = Baue(
            "en-CH", Kalendertexte.Englisch,
            "dd.MM.yyyy", "dddd, d MMMM yyyy", "HH:mm", "HH:mm:ss");

        public static readonly Kalenderformat EnGB = Baue(
            "en-GB", Kalendertexte.Englisch,
            "dd/MM/yyyy", "dddd, d MMMM yyyy", "HH:mm", "HH:mm:ss");

        /// <summary>
        /// The only template with a 12-hour short time, so it is the only template where
        /// Zwoelfstunden is true. It is also the only one that starts weeks on Sunday with FirstDay
        /// counting.
        /// </summary>
        public static readonly Kalenderformat EnUS = Baue(
            "en-US", Kalendertexte.Englisch,
            "M/d/yyyy", "dddd, MMMM d, yyyy", "h:mm tt", "h:mm:ss tt",
            DayOfWeek.Sunday, Wochenzaehlung.ErsterTag);
    }
}

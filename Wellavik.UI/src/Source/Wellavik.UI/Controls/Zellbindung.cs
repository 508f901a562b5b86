/*
 * Gives a grid column untyped access to one cell of a row through a typed binding path. The
 * abstract class is the face the grid sees; the generic class casts the row to TZeile, reads with
 * pfad.TryGet, writes with pfad.TrySet, and subscribes with pfad.Abonniere. Formatting and parsing
 * choose their code by comparing typeof(TWert) with known types and then reinterpret the value
 * with Unsafe.As, so they need no boxing. Exceptions from the path are reported through Melde.
 * Callers get false, 0, null or an error text instead of an exception, except for the null checks
 * on the path and the callback.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Wellavik.UI.Bindung;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der nicht typisierte Weg zur Zelle einer Spalte: lesen, formatieren, vergleichen, schreiben und beobachten.
/// </summary>
public abstract class Zellbindung
{
    /// <summary>Längster Text, den <see cref="SchreibeText"/> annimmt.</summary>
    public const int MaxTextLaenge = 64 * 1024;

    /// <summary>
    /// Only derived classes in this assembly can call this, and Schreibbar is fixed for the life of
    /// the binding.
    /// </summary>
    private protected Zellbindung(bool schreibbar) => Schreibbar = schreibbar;

    /// <summary>Baut die Zellbindung über einen Bindungspfad.</summary>
    public static Zellbindung Aus<TZeile, TWert>(IBindingPath<TZeile, TWert> pfad, bool schreibbar = true) where TZeile : class
    {
        // A null path is rejected here, so it cannot fail later at the first cell read.
        ArgumentNullException.ThrowIfNull(pfad);
        return new Zellbindung<TZeile, TWert>(pfad, schreibbar);
    }

    /// <summary>Meldet, ob die Zelle verändert werden kann.</summary>
    public bool Schreibbar { get; }
    /// <summary>Typ der Zeile.</summary>
    public abstract Type Zeilentyp { get; }
    /// <summary>Typ des rohen Wertes.</summary>
    public abstract Type Werttyp { get; }
    /// <summary>Meldet, ob der rohe Wert ein (auch aufgehobener) Wahrheitswert ist.</summary>
    public abstract bool IstWahrheitswert { get; }
    /// <summary>Liest den Zellwert der Zeile; <c>true</c> bei Erfolg.</summary>
    public abstract bool Lies(object zeile, out object? wert);
    /// <summary>Formatiert den rohen Wert der Zeile in <paramref name="ziel"/> und liefert die geschriebene Zeichenzahl
    /// (<c>0</c>, wenn nichts gelesen wurde); was nicht passt, wird abgeschnitten.</summary>
    public abstract int Formatiere(object zeile, Span<char> ziel, string? format, IFormatProvider? kultur);
    /// <summary>Kaestchen-Zustand des rohen Wertes: Keins ohne Wahrheitswert, Leer oder Angekreuzt bei einem Wahrheitswert,
    /// Unbestimmt bei einem aufgehobenen Wahrheitswert.</summary>
    internal abstract KaestchenZustand LiesKaestchen(object zeile);

    /// <summary>
    /// Returns 0 when fehler is set. The exception is handed back to the caller and not reported,
    /// which Vergleiche does instead.
    /// </summary>
    internal abstract int TryVergleiche(object a, object b, out Exception? fehler);
    /// <summary>Vergleicht die Zellwerte zweier Zeilen &#x2013; negativ: vor, Null: gleich,
    /// positiv: nach. Nicht lesbare Zeilen ordnen sich vor den lesbaren (und untereinander gleich).
    /// </summary>
    public int Vergleiche(object a, object b)
    {
        // When comparing failed, the result is 0, so the pair counts as equal, and the exception
        // is reported once.
        var rueckgabe = TryVergleiche(a, b, out var fehler);
        if (fehler != null) { Melde(fehler); }
        return rueckgabe;
    }
    /// <summary>Schreibt die Zelle der Zeile; <c>false</c> mit der Meldung in <paramref name="fehler"/> bei schreibgeschützter Zelle,
    /// fremder Zeilenart oder einem Wert fremden Typs.</summary>
    public abstract bool Schreibe(object zeile, object? wert, out string? fehler);
    /// <summary>Schreibt die Zelle aus ihrem eingegebenen Text; <c>false</c> mit der Meldung in <paramref name="fehler"/>
    /// bei schreibgeschützter Zelle, fremder Zeilenart oder einem Text, den ihr Typ nicht annimmt.</summary>
    public abstract bool SchreibeText(object zeile, ReadOnlySpan<char> text, IFormatProvider? kultur, out string? fehler);
    /// <summary>
    /// The base gives no subscription that can be re-hooked; only the typed binding overrides this,
    /// and only for paths that support it.
    /// </summary>
    internal virtual Wellavik.UI.Bindung.IUmhaengbaresAbo? NeuesZellAbo(Action geaendert) => null;
    /// <summary>Beobachtet die Zelle der Zeile; <paramref name="geaendert"/> meldet, nachdem die Zelle sich geändert hat.</summary>
    public abstract IDisposable? Abonniere(object zeile, Action geaendert);
    /// <summary>
    /// A failure inside the reporting itself is swallowed, so a broken report handler cannot break
    /// reading, formatting or writing a cell.
    /// </summary>
    private protected static void Melde(Exception ausnahme)
    {
        try { Anwendung.Melde(ausnahme); }
        catch (Exception) { }
    }
}

/// <summary>
/// Typisierter Kern der <see cref="Zellbindung"/> über einen Bindungspfad.
/// </summary>
internal sealed partial class Zellbindung<TZeile, TWert> : Zellbindung where TZeile : class
{
    private readonly IBindingPath<TZeile, TWert> pfad;
    /// <summary>
    /// Targets shorter than this are formatted into a 128-char stack buffer first. TryFormat writes
    /// nothing and returns false when space runs short, so formatting straight into a small target
    /// would always fall back to ToString.
    /// </summary>
    private const int HilfsPuffer = 128;
    /// <summary>
    /// Error messages quote at most this many characters of the entered text.
    /// </summary>
    private const int MeldungsZeichen = 40;
    /// <summary>
    /// Result codes of the parse helpers. The parse chain in Parse moves on only while the code is
    /// NichtZustaendig.
    /// </summary>
    private const int NichtZustaendig = 0;
    private const int Gelungen = 1;
    private const int Misslungen = 2;

    public Zellbindung(IBindingPath<TZeile, TWert> pfad, bool schreibbar) : base(schreibbar) => this.pfad = pfad;

    /// <inheritdoc/>
    public override Type Zeilentyp => typeof(TZeile);
    /// <inheritdoc/>
    public override Type Werttyp =>
        typeof(TWert);
    /// <inheritdoc/>
    public override bool IstWahrheitswert =>
        typeof(TWert) == typeof(bool) || typeof(TWert) == typeof(bool?);

    /// <inheritdoc/>
    public override bool Lies(object zeile, out object? wert)
    {
        // The typed value is boxed here; for a nullable TWert without a value, wert is null.
        if (LiesTypisiert(zeile, out var typisiert))
        {
            wert = typisiert;
            return true;
        }
        wert = null;
        return false;
    }

    /// <summary>
    /// A row of the wrong type returns false without touching the path. An exception from TryGet is
    /// reported and treated as an unreadable cell.
    /// </summary>
    private bool LiesTypisiert(object zeile, out TWert wert)
    {
        if (zeile is TZeile nativ)
        {
            try
            {
                if (pfad.TryGet(nativ, out wert)) { return true; }
            }
            catch (Exception ausnahme)
            {
                Melde(ausnahme);
            }
        }
        wert = default!;
        return false;
    }

    /// <inheritdoc/>
    public override int Formatiere(object zeile, Span<char> ziel, string? format, IFormatProvider? kultur)
    {
        // An empty target or an unreadable cell yields 0 characters.
        if (ziel.IsEmpty || !LiesTypisiert(zeile, out var wert)) { return 0; }
        try
        {
            return FormatiereWert(ref wert, ziel, format, kultur);
        }
        catch (Exception ausnahme)
        {
            Melde(ausnahme);
            return 0;
        }
    }

    /// <summary>
    /// Each typeof comparison is constant for a closed generic type, so at most one branch applies.
    /// Unsafe.As is used only after that check has shown TWert is the target type.
    /// </summary>
    private static int FormatiereWert(ref TWert wert, Span<char> ziel, string? format, IFormatProvider? kultur)
    {
        // A null string turns into an empty span, so a null text cell writes 0 characters.
        if (typeof(TWert) == typeof(string)) { return Kopiere(Unsafe.As<TWert, string>(ref wert).AsSpan(), ziel); }
        // Booleans ignore format and culture and always write bool.TrueString or bool.FalseString.
        if (typeof(TWert) == typeof(bool)) { return Wahrheitswert(Unsafe.As<TWert, bool>(ref wert), ziel); }
        if (typeof(TWert) == typeof(bool?))
        {
            ref var vorzeichenlos = ref Unsafe.As<TWert, bool?>(ref wert);
            // A nullable bool without a value writes nothing.
            return vorzeichenlos is not { } b ? 0 : Wahrheitswert(b, ziel);
        }
        // Each Versuche call handles both T and T?, so at most one of them returns true and the
        // order only decides which checks run first.
        if (Versuche<int>(ref wert, ziel, format, kultur, out var laenge)
         || Versuche<long>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<double>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<decimal>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<DateTime>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<char>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<sbyte>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<byte>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<short>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<ushort>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<uint>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<ulong>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<nint>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<nuint>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<Int128>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<UInt128>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<Half>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<float>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<DateTimeOffset>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<DateOnly>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<TimeOnly>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<TimeSpan>(ref wert, ziel, format, kultur, out laenge)
         || Versuche<Guid>(ref wert, ziel, format, kultur, out laenge))
        {
            return laenge;
        }
        // Any other type lands here. A null reference, or a nullable struct without a value,
        // writes nothing.
        if (wert is not { } objekt) { return 0; }
        // ISpanFormattable is preferred because it can format without a string; IFormattable and
        // plain ToString both allocate a string that Kopiere then cuts to fit.
        return objekt is ISpanFormattable spanne ? Text(spanne, ziel, format, kultur)
            : objekt is IFormattable formatierbar ? Kopiere(formatierbar.ToString(format, kultur).AsSpan(), ziel)
            : Kopiere(objekt.ToString().AsSpan(), ziel);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Versuche<T>(ref TWert wert, Span<char> ziel, string? format, IFormatProvider? kultur, out int laenge) where T : struct, ISpanFormattable
    {
        if (typeof(TWert) == typeof(T))
        {
            laenge = Text(Unsafe.As<TWert, T>(ref wert), ziel, format, kultur);
            return true;
        }
        // A nullable T without a value counts as handled and writes 0 characters, so later checks
        // are skipped.
        if (typeof(TWert) == typeof(T?))
        {
            ref var nullbar = ref Unsafe.As<TWert, T?>(ref wert);
            laenge = nullbar is { } inhalt ? Text(inhalt, ziel, format, kultur) : 0;
            return true;
        }
        laenge = 0;
        return false;
    }

    private static int Text<T>(T wert, Span<char> ziel, string? format, IFormatProvider? kultur) where T : ISpanFormattable
    {
        // A target of at least 128 chars gets the value directly. If even that is too short,
        // control falls through to the ToString path below.
        if (ziel.Length >= HilfsPuffer)
        {
            if (wert.TryFormat(ziel, out var laenge, format, kultur)) { return laenge; }
        }
        else
        {
            Span<char> puffer = stackalloc char[HilfsPuffer];
            if (wert.TryFormat(puffer, out var laenge, format, kultur))
            {
                // Example: 1234567 into a 5-char target formats "1234567" in the buffer and copies
                // "12345", returning 5.
                return Kopiere(puffer[..laenge], ziel);
            }
        }
        // Reached when the value does not fit the buffer; the full string is built and then
        // truncated.
        return Kopiere(wert.ToString(format, kultur).AsSpan(), ziel);
    }

    private static int Wahrheitswert(bool wert, Span<char> ziel) =>
        Kopiere((wert ? bool.TrueString : bool.FalseString).AsSpan(), ziel);

    private static int Kopiere(ReadOnlySpan<char> text, Span<char> ziel)
    {
        // Truncates without error: "Montag" into 3 chars gives "Mon" and returns 3.
        var laenge = Math.Min(text.Length, ziel.Length);
        text[..laenge].CopyTo(ziel);
        return laenge;
    }

    /// <inheritdoc/>
    internal override KaestchenZustand LiesKaestchen(object zeile)
    {
        // An unreadable cell shows no checkbox; only bool and bool? columns give any other state.
        if (!LiesTypisiert(zeile, out var wert)) { return KaestchenZustand.Keins; }
        if (typeof(TWert) == typeof(bool))
        {
            return Unsafe.As<TWert, bool>(ref wert) ? KaestchenZustand.Angekreuzt : KaestchenZustand.Leer;
        }
        if (typeof(TWert) == typeof(bool?))
        {
            var b = Unsafe.As<TWert, bool?>(ref wert);
            return b == null ? KaestchenZustand.Unbestimmt : b.Value ? KaestchenZustand.Angekreuzt : KaestchenZustand.Leer;
        }
        return KaestchenZustand.Keins;
    }

    internal override int TryVergleiche(object a, object b, out Exception? fehler)
    {
        // An error while reading a stops the comparison before b is read.
        var aOk = LiesVergleich(a, out var va, out fehler);
        if (fehler != null) { return 0; }
        var bOk = LiesVergleich(b, out var vb, out fehler);
        if (fehler != null) { return 0; }
        // Traced: a unreadable and b readable gives -1, both unreadable gives 0, a readable and b
        // unreadable gives 1, so unreadable rows sort first.
        if (!aOk) { return bOk ? -1 : 0; }
        if (!bOk) { return 1; }
        try
        {
            // Comparer<TWert>.Default orders null before non-null values and throws for types
            // without a comparison; that exception is handed out as fehler.
            return Comparer<TWert>.Default.Compare(va, vb);
        }
        catch (Exception ausnahme)
        {
            fehler = ausnahme;
            return 0;
        }
    }

    /// <summary>
    /// Same read as LiesTypisiert, but the exception is returned rather than reported, so
    /// TryVergleiche can leave the reporting to its caller.
    /// </summary>
    private bool LiesVergleich(object zeile, out TWert wert, out Exception? fehler)
    {
        fehler = null;
        if (zeile is TZeile nativ)
        {
            try
            {
                if (pfad.TryGet(nativ, out wert)) { return true; }
            }
            catch (Exception ausnahme)
            {
                fehler = ausnahme;
            }
        }
        wert = default!;
        return false;
    }

    /// <inheritdoc/>
    public override bool Schreibe(object zeile, object? wert, out string? fehler)
    {
        // Write protection is checked before the row type, so a read-only cell reports that even
        // for a foreign row.
        if (!PruefeSchreiben(zeile, out var nativ, out fehler)) { return false; }
        TWert t;
        // A null value fails this type test. Null is then accepted only when default(TWert) is
        // null, that is, for reference and nullable types; for an int column, null gets the "needs
        // a value" message.
        if (wert is TWert gelesen) { t = gelesen; }
        else if (wert == null && default(TWert) == null) { t = (TWert)wert!; }
        else
        {
            fehler = wert == null
                ? "Die Zelle braucht einen Wert vom Typ " + WertName() + "."
                : "Der Wert vom Typ " + wert.GetType().Name + " passt nicht zu " + WertName() + ".";
            return false;
        }
        return Setze(nativ, t, out fehler);
    }

    /// <inheritdoc/>
    public override bool SchreibeText(object zeile, ReadOnlySpan<char> text, IFormatProvider? kultur, out string? fehler)
    {
        // The length limit, 64 × 1024 = 65536 characters, is checked first, before write
        // protection and the row type.
        if (text.Length > MaxTextLaenge)
        {
            fehler = "Der Text ist länger als " + MaxTextLaenge.ToString(CultureInfo.InvariantCulture) + " Zeichen.";
            return false;
        }
        if (!PruefeSchreiben(zeile, out var nativ, out fehler)) { return false; }
        // Parsing runs only after the row check, so text for a foreign row is never parsed.
        if (!Parse(text, kultur, out var t, out fehler)) { return false; }
        return Setze(nativ, t, out fehler);
    }

    private bool PruefeSchreiben(object zeile, out TZeile nativ, out string? fehler)
    {
        // On every failure path nativ stays null and must not be used.
        nativ = null!;
        if (!Schreibbar)
        {
            fehler = "Die Zelle ist schreibgeschützt.";
            return false;
        }
        if (zeile is not TZeile getroffen)
        {
            fehler = "Die Zeile passt nicht zur Spalte.";
            return false;
        }
        nativ = getroffen;
        fehler = null;
        return true;
    }

    /// <summary>Schreibt den Wert der Zeile über den Pfad; <c>false</c> mit der Meldung in
    /// <paramref name="fehler"/>, wenn der Pfad den Wert nicht annimmt.</summary>
    private bool Setze(TZeile zeile, TWert wert, out string? fehler)
    {
        // A refusal from TrySet and a thrown exception both give false; only the exception is
        // reported, and its message is added to the text.
        try
        {
            if (pfad.TrySet(zeile, wert))
            {
                fehler = null;
                return true;
            }
            fehler = "Der Wert liess sich nicht schreiben.";
        }
        catch (Exception ausnahme)
        {
            Melde(ausnahme);
            fehler = "Der Wert liess sich nicht schreiben: " + ausnahme.Message;
        }
        return false;
    }

    /// <summary>Der Name des Werttyps für Meldungen.</summary>
    private static string WertName() => typeof(TWert).Name;

    /// <summary>Parst den getrimmten Zellinhalt in den Typ der Zelle. Text wird ohne Parsen durchgeschrieben.</summary>
    private static bool Parse(ReadOnlySpan<char> text, IFormatProvider? kultur, out TWert wert, out string? fehler)
    {
        // String cells take the text exactly as entered, untrimmed; an empty input stores "" and
        // not null.
        if (typeof(TWert) == typeof(string))
        {
            string akzeptiert = text.ToString();
            wert = Unsafe.As<string, TWert>(ref akzeptiert);
            fehler = null;
            return true;
        }
        // Other types are trimmed. Blank input becomes null for reference and nullable types,
        // while a non-nullable value type fails: "  " into int? stores null, into int it is an
        // error.
        var abgetrimmt = text.Trim();
        if (abgetrimmt.IsEmpty)
        {
            wert = default!;
            if (default(TWert) is null)
            {
                fehler = null;
                return true;
            }
            fehler = "Die Zelle braucht einen Wert vom Typ " + WertName() + ".";
            return false;
        }

        // The first helper that does not return NichtZustaendig decides the result. Its success or
        // failure ends the chain, even if the text might parse as another type.
        var e = Ganzzahl<int>(abgetrimmt, kultur, out wert);
        if (e == NichtZustaendig) { e = Ganzzahl<long>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Kommazahl<double>(abgetrimmt, NumberStyles.Float | NumberStyles.AllowThousands, kultur, out wert); }
        if (e == NichtZustaendig) { e = Kommazahl<decimal>(abgetrimmt, NumberStyles.Float | NumberStyles.AllowThousands, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<DateTime>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<bool>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<char>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<sbyte>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<byte>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<short>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<ushort>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<uint>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<ulong>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<nint>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<nuint>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<Int128>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Ganzzahl<UInt128>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Kommazahl<Half>(abgetrimmt, NumberStyles.Float | NumberStyles.AllowThousands, kultur, out wert); }
        if (e == NichtZustaendig) { e = Kommazahl<float>(abgetrimmt, NumberStyles.Float | NumberStyles.AllowThousands, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<DateTimeOffset>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<DateOnly>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<TimeOnly>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<TimeSpan>(abgetrimmt, kultur, out wert); }
        if (e == NichtZustaendig) { e = Sonst<Guid>(abgetrimmt, kultur, out wert); }
        // The default branch means no helper handled TWert, such as a custom struct; such columns
        // cannot be edited as text.
        switch (e)
        {
            case Gelungen:
                fehler = null;
                return true;
            case Misslungen:
                fehler = Fehlertext(abgetrimmt);
                return false;
            default:
                fehler = "Werte vom Typ " + WertName() + " lassen sich nicht als Text eingeben.";
                return false;
        }
    }

    /// <summary>
    /// When TWert is not T itself, the parsed value is wrapped in T? before it is reinterpreted:
    /// for an int? column, a parsed 5 becomes new int?(5).
    /// </summary>
    private static int Ergebnis<T>(bool ok, T gelesen, out TWert wert) where T : struct
    {
        if (!ok)
        {
            wert = default!;
            return Misslungen;
        }
        if (typeof(TWert) == typeof(T)) { wert = Unsafe.As<T, TWert>(ref gelesen); }
        else
        {
            T? nullbar = gelesen;
            wert = Unsafe.As<T?, TWert>(ref nullbar);
        }
        return Gelungen;
    }

    /// <summary>Die Meldung zu einem Text, den der Typ der Zelle nicht annimmt.</summary>
    private static string Fehlertext(ReadOnlySpan<char> text)
    {
        // Quotes the trimmed input. A 50-char input shows its first 40 characters followed by "…".
        var anzeige = "„" + (text.Length > MeldungsZeichen ? string.Concat(text[..MeldungsZeichen], "…") : text.ToString()) + "“";
        // Integer types, plain or nullable, add the text from Bereich for their type.
        if (Ist<int>()) { return anzeige + Bereich<int>(); }
        if (Ist<long>()) { return anzeige + Bereich<long>(); }
        if (Ist<sbyte>()) { return anzeige + Bereich<sbyte>(); }
        if (Ist<byte>()) { return anzeige + Bereich<byte>(); }
        if (Ist<short>()) { return anzeige + Bereich<short>(); }
        if (Ist<ushort>()) { return anzeige + Bereich<ushort>(); }
        if (Ist<uint>()) { return anzeige + Bereich<uint>(); }
        if (Ist<ulong>()) { return anzeige + Bereich<ulong>(); }
        if (Ist<nint>()) { return anzeige + Bereich<nint>(); }
        if (Ist<nuint>()) { return anzeige + Bereich<nuint>(); }
        if (Ist<Int128>()) { return anzeige + Bereich<Int128>(); }
        if (Ist<UInt128>()) { return anzeige + Bereich<UInt128>(); }
        if (Ist<double>() || Ist<float>() || Ist<decimal>() || Ist<Half>()) { return anzeige + " ist keine Zahl."; }
        if (Ist<DateTime>() || Ist<DateTimeOffset>() || Ist<DateOnly>()) { return anzeige + " ist kein gültiges Datum."; }
        if (Ist<TimeOnly>()) { return anzeige + " ist keine gültige Uhrzeit."; }
        if (Ist<TimeSpan>()) { return anzeige + " ist keine gültige Zeitspanne."; }
        if (Ist<bool>()) { return anzeige + " ist weder True noch False."; }
        if (Ist<char>()) { return anzeige + " ist nicht genau ein Zeichen."; }
        if (Ist<Guid>()) { return anzeige + " ist keine gültige GUID."; }
        // Types not listed get a generic mismatch message naming the value type.
        return anzeige + " passt nicht zu " + WertName() + ".";
    }

    /// <summary>
    /// Matches both T and T?, so plain and nullable columns get the same message.
    /// </summary>
    private static bool Ist<T>() where T : struct => typeof(TWert) == typeof(T) || typeof(TWert) == typeof(T?);

    /// <summary>
    /// Only a path that implements IUmhaengbarerPfad supplies such a subscription; any other path
    /// gives null.
    /// </summary>
    internal override Wellavik.UI.Bindung.IUmhaengbaresAbo? NeuesZellAbo(Action geaendert) =>
        pfad is Wellavik.UI.Bindung.IUmhaengbarerPfad umhaengbar ? umhaengbar.NeuesRestAbo(geaendert) : null;

    public override IDisposable? Abonniere(object zeile, Action geaendert)
    {
        // A null callback throws even for a foreign row. A foreign row returns null and no
        // subscription, so callers must handle null.
        ArgumentNullException.ThrowIfNull(geaendert);
        if (zeile is not TZeile typisiert) { return null; }
        try
        {
            return pfad.Abonniere(typisiert, geaendert);
        }
        catch (Exception ausnahme)
        {
            // A failing subscription is reported and returns null, the same as for a row that does
            // not fit.
            Melde(ausnahme);
            return null;
        }
    }
}

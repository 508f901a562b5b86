namespace Wellavik.UI.Controls;

/// <summary>Die Auswertung der Datums- und Zeiteingabe des Kalenders.</summary>
public static partial class Datumsleser
{
    /// <summary>Deckel der eingelesenen Zeichen.</summary>
    public const int MaxEingabe = 256;

    /// <summary>Deckel der Zahlen und Wörter einer Eingabe.</summary>
    private const int MaxTeile = 16;

    /// <summary>Größter Wert einer Ziffernfolge.</summary>
    private const int ZahlDeckel = 1_000_000;

    /// <summary>Teilt die Eingabe in Zahlen und Wörter; Leerraum, Punkt, Komma
    /// und in einer Zeit ':', in einem Datum '/' und '-' trennen.</summary>
    private static bool Zerlege(ReadOnlySpan<char> text, bool zeit, Span<Teil> teile,
        out int anzahl, out int fehlerStelle)
    {
        anzahl = 0;
        fehlerStelle = 0;
        int i = 0;
        while (i < text.Length)
        {
            char zeichen = text[i];
            if (zeichen is >= '0' and <= '9')
            {
                // The check happens before a new part is stored. A part past the limit fails at
                // its first character.
                if (anzahl == teile.Length)
                {
                    fehlerStelle = i;
                    return false;
                }
                int start = i, wert = 0;
                while (i < text.Length && text[i] is >= '0' and <= '9')
                {
                    // Each digit is clamped at ZahlDeckel so long digit runs cannot overflow int:
                    // "99999999" gives 1000000. The later range checks then reject it.
                    wert = Math.Min((wert * 10) + (text[i] - '0'), ZahlDeckel);
                    i++;
                }
                teile[anzahl++] = new Teil { Start = start, Laenge = i - start, IstZahl = true, Wert = wert };
                continue;
            }
            if (char.IsLetter(zeichen))
            {
                // In einer Zeit gehört ein Punkt zwischen Buchstaben zum Wort:
                // "a.m" ist ein Feld.
                if (anzahl == teile.Length)
                {
                    fehlerStelle = i;
                    return false;
                }
                int start = i;
                while (i < text.Length)
                {
                    if (char.IsLetter(text[i]))
                    {
                        i++;
                    }
                    else if (zeit && text[i] == '.' && i + 1 < text.Length && char.IsLetter(text[i + 1]))
                    {
                        i++;
                    }
                    else
                    {
                        break;
                    }
                }
                teile[anzahl++] = new Teil { Start = start, Laenge = i - start };
                continue;
            }
            // Whitespace, '.' and ',' always separate. ':' separates only in a time, and '/' and
            // '-' only in a date. Any other character fails at its position.
            if (char.IsWhiteSpace(zeichen) || zeichen == '.' || zeichen == ','
                || (zeit ? zeichen == ':' : zeichen is '/' or '-'))
            {
                i++;
                continue;
            }
            fehlerStelle = i;
            return false;
        }
        return true;
    }

    /// <summary>Ob der Text nur aus Leerraum besteht.</summary>
    private static bool NurLeerraum(ReadOnlySpan<char> text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Die Zahl einer Ziffernfolge (begrenzt).</summary>
    private static int Ziffern(ReadOnlySpan<char> text, int start, int laenge)
    {
        int wert = 0;
        for (int i = start; i < start + laenge; i++)
        {
            // This clamps the same way as Zerlege, so a part of a digit run never overflows
            // either.
            wert = Math.Min((wert * 10) + (text[i] - '0'), ZahlDeckel);
        }
        return wert;
    }

    /// <summary>Ein Feldwert, der genau ein Musterfeld deckt.</summary>
    private static Feld Von(Teil t) => new() { Wert = t.Wert, Stelle = t.Start, Stellen = t.Laenge, Da = true };

    /// <summary>Ein Feldwert auf einem Teilbereich einer Ziffernfolge.</summary>
    private static Feld Von(ReadOnlySpan<char> text, int start, int laenge)
        => new() { Wert = Ziffern(text, start, laenge), Stelle = start, Stellen = laenge, Da = true };

    /// <summary>Liest ein Datum nach dem kurzen Datumsmuster des Formats.</summary>
    public static Leseergebnis LiesDatum(ReadOnlySpan<char> text, Kalenderformat format, DateTime heute,
        out DateTime wert)
    {
        ArgumentNullException.ThrowIfNull(format);
        return LiesDatumNachMuster(text, format, format.KurzesDatum, heute, out wert);
    }

    private static Leseergebnis Fehler(Lesefehler fehler, int stelle) => new(fehler, stelle, false);
    private static Leseergebnis ZeitFehler(int stelle) => new(Lesefehler.ZeitUngueltig, stelle, true);

    /// <summary>Die Jahrhundertauflösung: die Marke ist der heutige Tag
    /// abzüglich 80 Jahren (oder der kleinste Tag, lag er davor); die zwei
    /// Ziffern kommen in das Jahrhundert der Marke, liegt das Ergebnis vor
    /// ihr, ein Jahrhundert später.</summary>
    internal static int ZweistelligesJahr(int zweistellig, int tag, int monat, DateTime heute)
    {
        // Example: today is 2024-03-15, so the mark is 1944-03-15. "24" gives 1924, which lies
        // before the mark, so the result is 2024. "50" gives 1950. "44" in February gives 2044. Up
        // to year 80 the mark is 1 January of year 1, and "00" then gives 100.
        DateTime marke = heute.Year > 80 ? heute.AddYears(-80) : new DateTime(DateTime.MinValue.Date.Year, 1, 1);
        int voll = marke.Year / 100 * 100 + zweistellig;
        if (voll < marke.Year || (voll == marke.Year
            && (monat < marke.Month || (monat == marke.Month && tag < marke.Day))))
        {
            voll += 100;
        }
        return voll;
    }

    /// <summary>Die Reihenfolge der Felder in einem Datumsmuster.</summary>
    private enum Reihenfolge : byte { TagMonatJahr, MonatTagJahr, JahrMonatTag }

    /// <summary>Die Reihenfolge der Felder eines Datumsmusters nach ihrer Stelle.</summary>
    private static Reihenfolge ReihenfolgeVon(string muster)
    {
        // A missing field keeps int.MaxValue and so sorts last. Only the first 128 characters of
        // the pattern are read.
        int tag = int.MaxValue, monat = int.MaxValue, jahr = int.MaxValue;
        ReadOnlySpan<char> span = muster.AsSpan(0, Math.Min(muster.Length, 128));
        int i = 0;
        while (Musterzerleger.Naechster(span, ref i, false, out MusterTeil teil))
        {
            if (teil.Art != MusterArt.Feld)
            {
                continue;
            }
            if (teil.Zeichen is 'd' && tag == int.MaxValue)
            {
                tag = teil.Start;
            }
            else if (teil.Zeichen is 'M' && monat == int.MaxValue)
            {
                monat = teil.Start;
            }
            else if (teil.Zeichen is 'y' && jahr == int.MaxValue)
            {
                jahr = teil.Start;
            }
        }
        // Year-first needs the year strictly before both other fields. Otherwise month against day
        // decides, and a tie, such as both missing, gives day-month-year.
        if (jahr < tag && jahr < monat)
        {
            return Reihenfolge.JahrMonatTag;
        }
        return monat >= tag ? Reihenfolge.TagMonatJahr : Reihenfolge.MonatTagJahr;
    }

    /// <summary>Ob das Wort gleichgültig der Großschreibung der Bezeichnung
    /// gleicht; ein Punkt am Ende der Bezeichnung entfällt.</summary>
    private static bool GleichName(ReadOnlySpan<char> wort, string name)
        => wort.Equals(name.AsSpan().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Der Monat eines Wortes am Kalenderformat; 0, wo er nicht zu
    /// finden ist.</summary>
    private static int MonatVon(ReadOnlySpan<char> wort, Kalenderformat format)
    {
        for (int monat = 1; monat <= 12; monat++)
        {
            if (GleichName(wort, format.MonatsName(monat)) || GleichName(wort, format.MonatKurz(monat)))
            {
                return monat;
            }
        }
        return 0;
    }

    /// <summary>Ob das Wort ein Wochentag am Kalenderformat ist, voll, kurz
    /// oder knapp.</summary>
    private static bool IstWochentag(ReadOnlySpan<char> wort, Kalenderformat format)
    {
        for (int tag = 0; tag < 7; tag++)
        {
            DayOfWeek wochentag = (DayOfWeek)tag;
            if (GleichName(wort, format.WochentagsName(wochentag))
                || GleichName(wort, format.WochentagKurz(wochentag))
                || GleichName(wort, format.WochentageKnapp[tag]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Liest eine Uhrzeit: Stunde, Minute und Sekunde als getrennte
    /// Zahlen oder als eine Ziffernfolge zu 1 bis 4 oder 6 Stellen; ein
    /// einzelnes 'h' wird überlesen, eine Tageskennung darf am Ende stehen.</summary>
    public static Leseergebnis LiesZeit(ReadOnlySpan<char> text, Kalenderformat format, out TimeSpan wert)
    {
        ArgumentNullException.ThrowIfNull(format);
        wert = default;
        // The length check comes first, so overlong input is never split into parts.
        if (text.Length > MaxEingabe)
        {
            return new Leseergebnis(Lesefehler.ZuLang, 0, true);
        }
        if (NurLeerraum(text))
        {
            return new Leseergebnis(Lesefehler.Leer, 0, true);
        }
        // Zerlege fails beyond MaxTeile parts, so zahlen below can never overflow.
        Span<Teil> teile = stackalloc Teil[MaxTeile];
        if (!Zerlege(text, zeit: true, teile, out int anzahl, out int fehlerStelle))
        {
            return ZeitFehler(fehlerStelle);
        }
        Span<int> zahlen = stackalloc int[MaxTeile];
        int zahlenzahl = 0;
        int kennung = 0;
        for (int i = 0; i < anzahl; i++)
        {
            if (teile[i].IstZahl)
            {
                zahlen[zahlenzahl++] = i;
                continue;
            }
            ReadOnlySpan<char> wort = text.Slice(teile[i].Start, teile[i].Laenge);
            // A lone h or H is skipped wherever it stands, as in "14h30".
            if (wort.Length == 1 && (wort[0] is 'h' or 'H'))
            {
                continue;
            }
            // Any other word must be the last part and must follow a number: "pm 5" fails at "pm".
            if (i != anzahl - 1 || zahlenzahl == 0)
            {
                return ZeitFehler(teile[i].Start);
            }
            kennung = KennungVon(wort, format);
            if (kennung == 0)
            {
                return ZeitFehler(teile[i].Start);
            }
        }
        if (zahlenzahl == 0)
        {
            // Input made only of separators, such as "::", has no parts and fails at the end of
            // the text.
            return ZeitFehler(anzahl > 0 ? teile[0].Start : text.Length);
        }
        Feld stunde = default, minute = default, sekunde = default;
        Teil erste = teile[zahlen[0]];
        if (zahlenzahl == 1)
        {
            int stelle = erste.Start;
            // Examples: "930" gives 9:30, "0930" gives 09:30, "093045" gives 09:30:45. Five
            // digits, or more than six, fail.
            switch (erste.Laenge)
            {
                case 1 or 2:
                    stunde = Von(erste);
                    break;
                case 3:
                    stunde = Von(text, stelle, 1);
                    minute = Von(text, stelle + 1, 2);
                    break;
                case 4:
                    stunde = Von(text, stelle, 2);
                    minute = Von(text, stelle + 2, 2);
                    break;
                case 6:
                    stunde = Von(text, stelle, 2);
                    minute = Von(text, stelle + 2, 2);
                    sekunde = Von(text, stelle + 4, 2);
                    break;
                default:
                    return ZeitFehler(stelle);
            }
        }
        else if (zahlenzahl <= 3)
        {
            for (int i = 0; i < zahlenzahl; i++)
            {
                // Separate numbers may have at most two digits each. They are read in order as
                // hour, minute and second.
                if (teile[zahlen[i]].Laenge > 2)
                {
                    return ZeitFehler(teile[zahlen[i]].Start);
                }
            }
            stunde = Von(erste);
            minute = Von(teile[zahlen[1]]);
            if (zahlenzahl == 3)
            {
                sekunde = Von(teile[zahlen[2]]);
            }
        }
        else
        {
            // A fourth number fails at its own position.
            return ZeitFehler(teile[zahlen[3]].Start);
        }

        int wertStunde = stunde.Wert;
        if (kennung != 0)
        {
            // With a day marker the hour must be 1 to 12. 12 am gives 0, 12 pm gives 12, and 3 pm
            // gives 15.
            if (wertStunde < 1 || wertStunde > 12)
            {
                return ZeitFehler(stunde.Stelle);
            }
            wertStunde %= 12;
            if (kennung == 2)
            {
                wertStunde += 12;
            }
        }
        else if (wertStunde > 23)
        {
            return ZeitFehler(stunde.Stelle);
        }
        if (minute.Wert > 59)
        {
            return ZeitFehler(minute.Stelle);
        }
        if (sekunde.Wert > 59)
        {
            return ZeitFehler(sekunde.Stelle);
        }

        // Fields not given keep their default of 0, so "9" gives 09:00:00. On success the position
        // is the full length.
        wert = new TimeSpan(wertStunde, minute.Wert, sekunde.Wert);
        return new Leseergebnis(Lesefehler.Keiner, text.Length, true);
    }

    /// <summary>Die Kennung der Tagzeit aus einem Wort, Punkte überlesen
    /// (0, wo es keine ist, 1 für den Vormittag, 2 für den Nachmittag): a, am,
    /// p, pm sowie die Bezeichnungen am Kalenderformat, je gleichgültig der
    /// Groß- und Kleinschreibung.</summary>
    private static int KennungVon(ReadOnlySpan<char> wort, Kalenderformat format)
    {
        Span<char> frei = stackalloc char[32];
        int anzahl = 0;
        for (int i = 0; i < wort.Length; i++)
        {
            if (wort[i] != '.')
            {
                // A word with more than 32 characters other than dots is never a marker. Dots are
                // dropped, so "a.m." reads as "am".
                if (anzahl == frei.Length)
                {
                    return 0;
                }
                frei[anzahl++] = wort[i];
            }
        }
        ReadOnlySpan<char> w = frei[..anzahl];
        // The English forms are tested before the format's own names and take precedence over
        // them.
        if (w.Equals("a".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || w.Equals("am".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (w.Equals("p".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || w.Equals("pm".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (GleichBezeichnung(w, format.Vormittag))
        {
            return 1;
        }
        if (GleichBezeichnung(w, format.Nachmittag))
        {
            return 2;
        }
        return 0;
    }

    /// <summary>Ob das Wort die Tagkennung (auch nur ihr erster Buchstabe) ist.</summary>
    private static bool GleichBezeichnung(ReadOnlySpan<char> w, string bezeichnung)
        => bezeichnung.Length > 0
            && (w.Equals(bezeichnung.AsSpan(), StringComparison.OrdinalIgnoreCase)
            || (w.Length == 1 && char.ToUpperInvariant(w[0]) == char.ToUpperInvariant(bezeichnung[0])));

    /// <summary>Gelesenes Feld.</summary>
    private struct Feld
    {
        public int Wert;
        public int Stelle;
        public int Stellen;
        public bool Da;
    }

    /// <summary>Ein Wort oder eine Zahl der Eingabe.</summary>
    private struct Teil
    {
        public int Start;
        public int Laenge;
        public bool IstZahl;
        public int Wert;
    }
}

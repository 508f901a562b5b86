/*
 * Splits a date/time pattern into typed parts, then reads, sets and steps the DateTime value
 * behind each part. Zerlege fills a span the caller supplies, and the other helpers take a part
 * kind and a current value. Lies and Bereich give a part's number and its allowed range. Setze
 * clamps to that range before changing only that component. Dreh uses all three to step one part
 * in the given direction.
 */
namespace Wellavik.UI.Controls;

/// <summary>
/// Hilfsfunktionen für die Teile eines Dreh-Auswahlfelds.
/// </summary>
internal static class Segmente
{
    /// <summary>
    /// Prüft, ob ein Teil vom Anwender gedreht werden kann.
    /// </summary>
    public static bool IstBearbeitbar(Segmentart art)
        => art is not (Segmentart.Literal or Segmentart.Wochentag);

    /// <summary>
    /// Prüft, ob ein Teil zifferngesteuert ist.
    /// </summary>
    public static bool IstZahl(Segmentart art)
        => art is Segmentart.Tag or Segmentart.Monat or Segmentart.Jahr2
               or Segmentart.Jahr4 or Segmentart.Stunde24 or Segmentart.Stunde12
               or Segmentart.Minute or Segmentart.Sekunde;

    /// <summary>
    /// Zerlegt ein Muster in Teile und fasst benachbarte Literale zusammen.
    /// </summary>
    public static int Zerlege(
        ReadOnlySpan<char> muster, Span<Segmentteil> ziel, out bool gekappt)
    {
        gekappt = false;
        var anzahl = 0;
        var stelle = 0;
        while (Musterzerleger.Naechster(muster, ref stelle, true, out var teil))
        {
            if (teil.Art == MusterArt.Literal)
            {
                // Adjacent literal runs collapse into one part by moving the earlier part's end.
                // This happens before the capacity check, so a literal that follows a literal
                // still merges when the span is full.
                if (anzahl > 0
                        && ziel[anzahl - 1].Art == Segmentart.Literal)
                {
                    ziel[anzahl - 1].Ende = teil.Ende;
                    continue;
                }
                // A full span stops parsing and sets gekappt; the part that did not fit and any
                // after it are dropped.
                if (anzahl == ziel.Length)
                {
                    gekappt = true;
                    break;
                }
                ziel[anzahl++] = new()
                {
                    Art = Segmentart.Literal,
                    Start = teil.Start,
                    Ende = teil.Ende
                };
            }
            else
            {
                if (anzahl == ziel.Length)
                {
                    gekappt = true;
                    break;
                }
                // The run length picks the variant: d or dd gives Tag and ddd or longer Wochentag;
                // MMM or longer gives MonatName; y or yy gives Jahr2 and yyy or longer Jahr4. Any
                // letter not listed falls to Tageszeit.
                var art = teil.Zeichen switch
                {
                    'd' when teil.Lauf >= 3 => Segmentart.Wochentag,
                    'd' => Segmentart.Tag,
                    'M' when teil.Lauf >= 3 => Segmentart.MonatName,
                    'M' => Segmentart.Monat,
                    'y' when teil.Lauf <= 2 => Segmentart.Jahr2,
                    'y' => Segmentart.Jahr4,
                    'H' => Segmentart.Stunde24,
                    'h' => Segmentart.Stunde12,
                    'm' => Segmentart.Minute,
                    's' => Segmentart.Sekunde,
                    _ => Segmentart.Tageszeit
                };
                ziel[anzahl++] = new()
                {
                    Art = art,
                    Start = teil.Start,
                    Ende = teil.Ende,
                    Lauf = teil.Lauf
                };
            }
        }
        return anzahl;
    }

    /// <summary>
    /// Liest den Zahlenwert eines Teils.
    /// </summary>
    public static int Lies(Segmentart art, DateTime w) => art switch
    {
        Segmentart.Tag => w.Day,
        Segmentart.Monat or Segmentart.MonatName => w.Month,
        Segmentart.Jahr2 or Segmentart.Jahr4 => w.Year,
        Segmentart.Stunde24 => w.Hour,
        Segmentart.Stunde12 => w.Hour % 12 is 0 ? 12 : w.Hour % 12,
        Segmentart.Minute => w.Minute,
        Segmentart.Sekunde => w.Second,
        Segmentart.Tageszeit => w.Hour >= 12 ? 1 : 0,
        _ => 0
    };

    /// <summary>
    /// Liefert den gültigen Wertebereich eines Teils.
    /// </summary>
    public static void Bereich(Segmentart art, DateTime w,
                               out int tief, out int hoch)
        => (tief, hoch) = art switch
        {
            Segmentart.Tag => (1, DateTime.DaysInMonth(w.Year, w.Month)),
            Segmentart.Monat or Segmentart.MonatName => (1, 12),
            Segmentart.Jahr2 or Segmentart.Jahr4 => (1, 9999),
            Segmentart.Stunde24 => (0, 23),
            Segmentart.Stunde12 => (1, 12),
            Segmentart.Minute or Segmentart.Sekunde => (0, 59),
            Segmentart.Tageszeit => (0, 1),
            _ => (0, 0)
        };

    /// <summary>
    /// Setzt den Zahlenwert eines Teils.
    /// </summary>
    public static DateTime Setze(Segmentart art, DateTime w, int wert)
    {
        // Clamping first keeps each branch inside a valid date; for Tag the upper bound comes from
        // the current month, so 31 in April becomes 30.
        Bereich(art, w, out var tief, out var hoch);
        wert = Math.Clamp(wert, tief, hoch);
        // Time fields shift by ticks, so the date is kept. Stunde12 keeps the current half of the
        // day: at 15:00, wert 12 gives 0 + 12 - 15 = -3 hours, so 12:00, and wert 3 gives 15:00.
        return art switch
        {
            Segmentart.Tag => w.AddDays(wert - w.Day),
            Segmentart.Monat or Segmentart.MonatName
                => Datum(w.Year, wert, w.Day, w),
            Segmentart.Jahr2 or Segmentart.Jahr4
                => Datum(wert, w.Month, w.Day, w),
            Segmentart.Stunde24
                => w.AddTicks((wert - w.Hour) * TimeSpan.TicksPerHour),
            Segmentart.Stunde12 => w.AddTicks(((wert % 12)
                + (w.Hour >= 12 ? 12 : 0) - w.Hour) * TimeSpan.TicksPerHour),
            Segmentart.Minute
                => w.AddTicks((wert - w.Minute) * TimeSpan.TicksPerMinute),
            Segmentart.Sekunde
                => w.AddTicks((wert - w.Second) * TimeSpan.TicksPerSecond),
            Segmentart.Tageszeit => wert == 1
                ? (w.Hour < 12 ? w.AddHours(12) : w)
                : (w.Hour < 12 ? w : w.AddHours(-12)),
            _ => w
        };
    }

    /// <summary>
    /// Dreht einen Teil schrittweise.
    /// </summary>
    public static DateTime Dreh(Segmentart art, DateTime w, int richtung)
    {
        if (!IstBearbeitbar(art))
            return w;
        // Tageszeit reads as 0 or 1, so 1 minus that flips AM and PM by moving twelve hours.
        if (art == Segmentart.Tageszeit)
            return Setze(art, w, 1 - Lies(art, w));
        Bereich(art, w, out var tief, out var hoch);
        var wert = Lies(art, w) + richtung;
        // Years stop at the range ends instead of wrapping, so stepping up from 9999 returns w
        // unchanged.
        if (art is Segmentart.Jahr2 or Segmentart.Jahr4)
        {
            if (wert < tief || wert > hoch)
                return w;
        }
        else if (wert > hoch)
        {
            // Other parts wrap without carrying into the next field: minute 59 plus 1 becomes 0
            // with the hour unchanged. Wrapping jumps to the opposite bound, so 58 plus 5 also
            // becomes 0.
            wert = tief;
        }
        else if (wert < tief)
        {
            wert = hoch;
        }
        return Setze(art, w, wert);
    }

    /// <summary>
    /// Rebuilds a date with the day cut to the target month's length, then adds back the time of
    /// day and keeps Kind; January 31 moved to month 2 of 2023 becomes February 28.
    /// </summary>
    private static DateTime Datum(int jahr, int monat, int tag, DateTime vorlage)
    {
        var tagMax = Math.Min(tag, DateTime.DaysInMonth(jahr, monat));
        return new DateTime(jahr, monat, tagMax, 0, 0, 0, vorlage.Kind)
               + vorlage.TimeOfDay;
    }
}

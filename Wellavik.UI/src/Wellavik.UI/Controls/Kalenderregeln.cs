namespace Wellavik.UI.Controls;

/// <summary>Die gemeinsamen Regeln des Kalenders.</summary>
internal static class Kalenderregeln
{
    /// <summary>Meldet die Überschreitung eines Umfangsdeckels als Störung;
    /// scheitert die Meldung, bleibt es still.</summary>
    public static void MeldeUeberlauf(string text)
    {
        try
        {
            // Any exception from the report is dropped, so a cap check never throws to its caller.
            Anwendung.MeldeAusnahme(new InvalidOperationException(text));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Der Abstand zweier Tage in Tagen.</summary>
    public static long TageZwischen(DateTime von, DateTime bis)
        => ((bis.Date.Ticks - von.Date.Ticks) / TimeSpan.TicksPerDay);

    /// <summary>Der Anfang, auf Tage gerundet und nicht nach dem kleinsten
    /// gewählten Tag.</summary>
    public static DateTime? KoerziereStart(DateTime? start, DateTime? kleinsterGewaehlter)
    {
        if (start is null)
        {
            return null;
        }
        DateTime anfang = start.Value.Date;
        // Without a smallest selected day, MaxValue lets any start through. The ! is only reached
        // when a smallest day is present. Example: start on the 10th with the 5th selected gives
        // the 5th.
        return anfang <= (kleinsterGewaehlter?.Date ?? DateTime.MaxValue)
            ? anfang : kleinsterGewaehlter!.Value.Date;
    }

    /// <summary>Das Ende, auf Tage gerundet und nicht vor dem Anfang oder dem
    /// größten gewählten Tag.</summary>
    public static DateTime? KoerziereEnde(DateTime? ende, DateTime? start, DateTime? groessterGewaehlter)
    {
        if (ende is null)
        {
            return null;
        }
        DateTime zeitende = ende.Value.Date;
        DateTime grenze = zeitende;
        // Each raise compares with the given end, not with a bound already raised.
        if (start is not null && zeitende < start.Value.Date)
        {
            grenze = start.Value.Date;
        }
        if (groessterGewaehlter is not null && zeitende < groessterGewaehlter.Value.Date)
        {
            grenze = groessterGewaehlter.Value.Date;
        }
        return grenze;
    }

    /// <summary>Der gezeigte Tag, auf Tage gerundet und im Rahmen des Anfangs
    /// und des Endes.</summary>
    public static DateTime KoerziereAnzeige(DateTime anzeige, DateTime? start, DateTime? ende)
    {
        DateTime zeitpunkt = anzeige.Date;
        // The start is tested first, so it wins when it lies after the end.
        if (start is not null && zeitpunkt < start.Value.Date)
        {
            return start.Value.Date;
        }
        if (ende is not null && zeitpunkt > ende.Value.Date)
        {
            return ende.Value.Date;
        }
        return zeitpunkt;
    }

    /// <summary>Ob der Tag wählbar ist, also nicht gesperrt.</summary>
    public static bool IstWaehlbar(DateTime tag, CalendarBlackoutDatesCollection? sperren)
        => sperren is null || !sperren.Contains(tag);
}

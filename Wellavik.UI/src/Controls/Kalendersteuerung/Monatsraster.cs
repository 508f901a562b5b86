namespace Wellavik.UI.Controls;

/// <summary>
/// Raster des Monats: 6 Zeilen ab der Woche vor dem Monatsersten und 7 Spalten ab
/// dem eingestellten ersten Wochentag. Vormonats-, Monats- und Folgemonatstage werden nicht
/// ausgeblendet, sondern mit ihrer Position geliefert.
/// </summary>
internal readonly struct Monatsraster
{
    /// <summary>Anzahl der Zeilen des Rasters.</summary>
    public const int Zeilen = 6;

    /// <summary>Anzahl der Spalten des Rasters.</summary>
    public const int Spalten = 7;

    /// <summary>Anzahl der Zellen des Rasters.</summary>
    public const int Zellen = Zeilen * Spalten;

    private readonly long _ersteZelle;
    private readonly int _vorlauf;
    private readonly int _tage;
    private readonly DateTimeKind _art;
    private readonly DayOfWeek _ersterTag;

    private Monatsraster(long ersteZelle, int vorlauf, int tage, DateTimeKind art, DayOfWeek ersterTag)
    {
        _ersteZelle = ersteZelle;
        _vorlauf = vorlauf;
        _tage = tage;
        _art = art;
        _ersterTag = ersterTag;
    }

    /// <summary>
    /// Baut das Raster des Monats, dessen Jahr und Monat auch aus <paramref name="monat"/>
    /// stammen; der Tag spielt keine Rolle.
    /// </summary>
    public static Monatsraster Fuer(DateTime monat, DayOfWeek ersterTag)
    {
        // Maps any integer cast to DayOfWeek into 0..6, so (DayOfWeek)9 becomes Tuesday and
        // (DayOfWeek)-1 becomes Saturday.
        var wert = (int)ersterTag % 7;
        if (wert < 0)
        {
            wert += 7;
        }

        var tag = new DateTime(monat.Year, monat.Month, 1, 0, 0, 0, monat.Kind);
        // Previous-month days in the first row. Example: the first falls on a Wednesday (3) and
        // weeks start Monday (1): (3 - 1 + 7) % 7 = 2.
        var vorlauf = ((int)tag.DayOfWeek - wert + 7) % 7;
        if (vorlauf == 0)
        {
            // Beginnt der Monat selbst am ersten Wochentag, steht eine volle Woche davor.
            vorlauf = 7;
        }

        // Kept as raw ticks because for January of year 1 the first cell lies before
        // DateTime.MinValue. Tag and Zelle cope with that value.
        return new Monatsraster(tag.Ticks - (vorlauf * TimeSpan.TicksPerDay), vorlauf, DateTime.DaysInMonth(monat.Year, monat.Month), monat.Kind, (DayOfWeek)wert);
    }

    /// <summary>Gibt den ersten Wochentag der Spalten des Rasters an.</summary>
    public DayOfWeek ErsterTag => _ersterTag;

    /// <summary>Datum der Zelle; <c>null</c>, wenn es außerhalb des darstellbaren Bereichs liegt.</summary>
    public DateTime? Tag(int zelle)
    {
        if ((uint)zelle >= Zellen)
        {
            return null;
        }

        var ticks = _ersteZelle + (zelle * TimeSpan.TicksPerDay);
        // Cells beyond the DateTime range give null instead of throwing.
        return ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks ? null : new DateTime(ticks, _art);
    }

    /// <summary>Zelle des Kalendertages; <c>-1</c>, wenn der Tag nicht im Raster liegt.</summary>
    public int Zelle(DateTime tag)
    {
        var abstand = tag.Date.Ticks - _ersteZelle;
        if (abstand < 0)
        {
            return -1;
        }

        // Both values are midnights, so the division is exact. A distance of 41 days is the last
        // cell and 42 days gives -1.
        var zelle = abstand / TimeSpan.TicksPerDay;
        return zelle >= Zellen ? -1 : (int)zelle;
    }

    /// <summary>Gibt an, ob die Zelle den dargestellten Monat zeigt.</summary>
    public bool ImMonat(int zelle) => zelle >= _vorlauf && zelle < _vorlauf + _tage;

    /// <summary>Gibt an, ob die Zelle einen Vormonatstag zeigt.</summary>
    public bool VorMonat(int zelle) => zelle < _vorlauf;

    /// <summary>
    /// Wochennummer der Zeile nach <paramref name="format"/>; 0, wenn die Zeile keinen
    /// darstellbaren Tag enthält. Die Spalte des regelnden Tages muss nicht am Zeilenanfang
    /// stehen: die Zählung legt ihn woanders in die Woche.
    /// </summary>
    public int Wochennummer(int zeile, Kalenderformat format)
    {
        // A null format throws even when the row is out of range.
        ArgumentNullException.ThrowIfNull(format);
        if ((uint)zeile >= Zeilen)
        {
            return 0;
        }

        // First cell of the row; row 5 starts at cell 35.
        var anfang = zeile * Spalten;

        // Versatz des regelnden Tages ab der ersten Spalte der Zeile.
        int versatzGesucht = format.Wochenzaehlung switch
        {
            Wochenzaehlung.Iso => (4 - (int)_ersterTag + 7) % 7,
            Wochenzaehlung.ViertageWoche => 3,
            Wochenzaehlung.ErsterTag => 6,
            _ => 0,
        };

        // Auf die ausgefüllten Spalten der Zeile klemmen.
        var erste = -1;
        var letzte = -1;
        // Only the first and last rows at the DateTime limits can have empty columns. For ISO the
        // governing day is the Thursday: with a Monday start it sits at offset 3, with a Sunday
        // start at offset 4.
        for (var spalte = 0; spalte < Spalten; spalte++)
        {
            if (Tag(anfang + spalte) is not null)
            {
                erste = erste < 0 ? spalte : erste;
                letzte = spalte;
            }
        }

        if (erste < 0)
        {
            return 0;
        }

        // Moves the governing day onto a shown day. Example: a row showing only columns 0 to 2
        // with a wanted offset of 6 uses column 2.
        var versatz = Math.Clamp(versatzGesucht, erste, letzte);
        return Tag(anfang + versatz) is { } tag ? format.Woche(tag, _ersterTag) : 0;
    }
}

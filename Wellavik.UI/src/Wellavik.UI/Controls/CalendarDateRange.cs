namespace Wellavik.UI.Controls;

/// <summary>Ein abgeschlossener Zeitraum in ganzen Tagen. Eine ungültige
/// Spanne - ihr Anfang liegt nach ihrem Ende - wird nur beim Auswerten auf
/// den Anfangstag zusammengezogen, nie beim Setzen zurückgewiesen.</summary>
public sealed class CalendarDateRange
{
    /// <summary>Der ganze Zeitraum: kleinster Tag bis größter Tag.</summary>
    public CalendarDateRange()
    {
        _start = DateTime.MinValue;
        _end = DateTime.MaxValue;
    }

    /// <summary>Ein Zeitraum über einen Tag.</summary>
    public CalendarDateRange(DateTime day)
    {
        _start = day;
        _end = day;
    }

    /// <summary>Ein Zeitraum von Anfang bis Ende.</summary>
    public CalendarDateRange(DateTime start, DateTime end)
    {
        _start = start;
        _end = end;
    }

    private DateTime _start;
    private DateTime _end;

    /// <summary>Der erste Tag.</summary>
    public DateTime Start {
        get => _start;
        set {
            if (_start == value)
            {
                return;
            }
            // Geprüft wird der Bereich, wie ihn der neue Wert ergäbe.
            Aendert?.Invoke(this, value, Ende(value, _end));
            _start = value;
            Geaendert?.Invoke(this);
        }
    }

    /// <summary>Der letzte Tag (nie vor dem ersten).</summary>
    public DateTime End {
        // The getter clamps, but the stored _end is untouched. Raising Start past End and then
        // lowering it again brings the old End back.
        get => Ende(_start, _end);
        set {
            // This compares with the raw _end, not the clamped End. When _end lies before _start,
            // setting End to the value it reports still raises both events.
            if (_end == value)
            {
                return;
            }
            // Listeners are asked before the field changes and are told afterwards through
            // Geaendert.
            Aendert?.Invoke(this, _start, Ende(_start, value));
            _end = value;
            Geaendert?.Invoke(this);
        }
    }

    /// <summary>Die Abfrage vor der Änderung der Tage, mit dem Bereich, wie
    /// ihn der neue Wert ergäbe.</summary>
    internal event Action<CalendarDateRange, DateTime, DateTime>? Aendert;

    /// <summary>Die Meldung nach der Änderung.</summary>
    internal event Action<CalendarDateRange>? Geaendert;

    /// <summary>
    /// Example: start on the 5th and end on the 3rd gives the 5th.
    /// </summary>
    private static DateTime Ende(DateTime start, DateTime ende)
        => start <= ende ? ende : start;
}

using System.Threading;

namespace Wellavik.UI.Controls;

/// <summary>Die Zeitquelle des Kalenders und der heutige Tag.</summary>
public static class Kalenderdienst
{
    /// <summary>Die Zeitquelle; ein Wechsel wird dem Tageswechsel gemeldet.</summary>
    public static TimeProvider Zeit
    {
        get => Volatile.Read(ref _zeit);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Volatile.Write(ref _zeit, value);
            // The notice comes after the write, so Tageswechsel already sees the new provider.
            Tageswechsel.ZeitGeaendert();
        }
    }

    /// <summary>Der heutige Tag nach der Zeitquelle; scheitert sie, wird das
    /// gemeldet und der Tag des Systems genommen.</summary>
    public static DateTime Heute
    {
        get
        {
            try
            {
                return Zeit.GetLocalNow().Date;
            }
            catch (Exception ausnahme)
            {
                // A failing report is swallowed so that Heute never throws. The fallback takes the
                // system date and ignores the provider.
                try
                {
                    Anwendung.Melde(ausnahme);
                }
                catch (Exception)
                {
                }
                return DateTime.Today;
            }
        }
    }

    private static TimeProvider _zeit = TimeProvider.System;
}

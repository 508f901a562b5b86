namespace Wellavik.UI.Befehle;

internal static class Befehl
{
    /// <summary>
    /// A missing condition allows the command; otherwise it runs through the generic overload to
    /// share its exception handling.
    /// </summary>
    public static bool Darf(Func<bool>? canExecute) =>
        canExecute is null || Darf(static bedingung => bedingung(), canExecute);

    public static bool Darf<T>(Func<T, bool>? canExecute, T wert)
    {
        if (canExecute is null)
            return true;
        try
        {
            return canExecute(wert);
        }
        catch (Exception ausnahme) when (Anwendung.Melde(ausnahme))
        {
            // An exception the filter reports counts as "not allowed"; if Melde returns false, the
            // exception propagates.
            return false;
        }
    }

    public static void Ausloesen(EventHandler? handler, object? absender)
    {
        if (handler is null)
            return;
        // Calls each handler separately so a throwing handler does not stop the rest.
        Reaktiv.SignalArgs.Betrete();
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? fehler = null;
        try
        {
            foreach (EventHandler ziel in Delegate.EnumerateInvocationList(handler))
            {
                try
                {
                    ziel(absender, EventArgs.Empty);
                }
                catch (Exception ausnahme) when (Reaktiv.SignalArgs.MeldeEinmal(ausnahme))
                {
                    // Exceptions MeldeEinmal accepts are skipped.
                    continue;
                }
                catch (Exception ausnahme)
                {
                    // Only the first other exception is kept.
                    fehler ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ausnahme);
                }
            }
        }
        finally
        {
            Reaktiv.SignalArgs.Verlasse();
        }
        // Rethrown after all handlers ran and Verlasse was called, with its original stack trace.
        fehler?.Throw();
    }
}

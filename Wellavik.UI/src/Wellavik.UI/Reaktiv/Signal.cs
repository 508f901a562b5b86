using System.ComponentModel;
using System.Runtime.ExceptionServices;

namespace Wellavik.UI.Reaktiv;

/// <summary>Die gemeinsame Meldung der veränderlichen und der abhängigen Werte.</summary>
internal static class SignalArgs
{
    /// <summary>Die größte Schachtelung beim Melden; sie stoppt eine Schleife, die niemals zur Ruhe kommt.</summary>
    public const int MaxMeldeTiefe = 64;
    /// <summary>Die <c>PropertyChangedEventArgs</c> des einzigen Werts.</summary>
    public static readonly PropertyChangedEventArgs Value = new(nameof(Value));
    /// <summary>Die für den laufenden Thread schon gemeldete Ausnahme.</summary>
    [ThreadStatic] private static Exception? _unbehandelt;
    /// <summary>Die Schachtelung der offenen Meldungen.</summary>
    [ThreadStatic] private static int _ebene;

    /// <summary>Öffnet eine Meldung; das Merken der Ausnahme deckt sie mit der Schachtelung ab.</summary>
    public static void Betrete() => _ebene++;

    /// <summary>Schließt eine Meldung; bei der letzten fällt die Merkung weg.</summary>
    public static void Verlasse()
    {
        // Clamped at zero so an unmatched call cannot leave the level negative. Leaving the
        // outermost report forgets the remembered exception.
        if (--_ebene <= 0)
        {
            _ebene = 0;
            _unbehandelt = null;
        }
    }

    /// <summary>Ob die Ausnahme schon gemeldet wurde.</summary>
    public static bool IstGemeldet(Exception ausnahme) => ReferenceEquals(ausnahme, _unbehandelt);

    /// <summary>Merkt die unbehandelte Ausnahme, solange eine Meldung offen ist.</summary>
    public static void MerkeUnbehandelt(Exception ausnahme)
    {
        // Outside an open report nothing is kept, because only Verlasse clears it.
        if (_ebene > 0) _unbehandelt = ausnahme;
    }

    /// <summary>Meldet die Ausnahme der Anwendung einmal; bleibt sie unbehandelt, wird sie gemerkt.</summary>
    public static bool MeldeEinmal(Exception ausnahme)
    {
        // An exception left unhandled in a nested report propagates through the outer ones; it is
        // reported only once on its way.
        if (ReferenceEquals(ausnahme, _unbehandelt)) return false;
        if (Anwendung.Melde(ausnahme)) return true;
        _unbehandelt = ausnahme;
        return false;
    }

    /// <summary>Meldet die Änderung mit ihrem neuen Wert allen Abonnenten; die erste unbehandelte Ausnahme wird danach weitergeworfen.</summary>
    public static void Melde<T>(
        object quelle,
        ref int tiefe,
        PropertyChangedEventHandler? eigenschaft,
        Action<T>? wert,
        T neu)
    {
        // Entered before the body so that anything remembered inside is cleared when the outermost
        // report ends.
        Betrete();
        try { MeldeInnen(quelle, ref tiefe, eigenschaft, wert, neu); }
        finally { Verlasse(); }
    }

    private static void MeldeInnen<T>(
        object quelle,
        ref int tiefe,
        PropertyChangedEventHandler? eigenschaft,
        Action<T>? wert,
        T neu)
    {
        // tiefe belongs to the source and grows when a handler changes the value again while being
        // notified.
        if (tiefe >= MaxMeldeTiefe)
        {
            var endlos = new InvalidOperationException(
                $"Die Meldung von {quelle.GetType().Name} ist über {MaxMeldeTiefe} Stufen verschachtelt (ein Abonnent ändert den Wert immer wieder); die weitere Meldung entfällt.");
            if (!MeldeEinmal(endlos)) throw endlos;
            return;
        }
        tiefe++;
        // Every subscriber runs even if another fails; only the first unhandled exception is kept,
        // and later ones are dropped.
        ExceptionDispatchInfo? erste = null;
        try
        {
            if (eigenschaft is not null)
                foreach (PropertyChangedEventHandler f in eigenschaft.GetInvocationList())
                {
                    try { f(quelle, Value); }
                    catch (Exception ausnahme) when (MeldeEinmal(ausnahme)) { }
                    catch (Exception ausnahme) { erste ??= ExceptionDispatchInfo.Capture(ausnahme); }
                }
            if (wert is not null)
                foreach (Action<T> f in wert.GetInvocationList())
                {
                    try { f(neu); }
                    catch (Exception ausnahme) when (MeldeEinmal(ausnahme)) { }
                    catch (Exception ausnahme) { erste ??= ExceptionDispatchInfo.Capture(ausnahme); }
                }
        }
        finally { tiefe--; }
        // Rethrown after tiefe is restored, with the original stack trace.
        erste?.Throw();
    }
}

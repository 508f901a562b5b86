namespace Wellavik.UI.Ereignisse;

/// <summary>
/// Verwaltet <see cref="RoutedEvent"/>-Deklarationen und die Klassenbehandler, die ein Eigentümertyp
/// in seiner Klasseninitialisierung registriert.
/// </summary>
public static class EventManager
{
    private static readonly System.Threading.Lock Sperre = new();
    private static readonly System.Collections.Generic.HashSet<(Type Eigentümer, string Name)> Registriert = new();
    private static readonly System.Collections.Generic.Dictionary<RoutedEvent, KlassenHandler[]> Klassen = new();

    /// <summary>
    /// Registriert ein weitergeleitetes Ereignis. Der Name muss unter demselben Eigentümer eindeutig sein.
    /// </summary>
    public static RoutedEvent<TArgs> Register<TArgs>(string name, RoutingStrategy strategy, Type owner)
        where TArgs : RoutedEventArgs
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(owner);
        // Only values past Tunnel are rejected here, so Tunnel must stay the highest member of
        // RoutingStrategy.
        if (strategy is > RoutingStrategy.Tunnel)
            throw new ArgumentOutOfRangeException(nameof(strategy), strategy, "Unbekannte Strategie.");
        using (Sperre.EnterScope())
        {
            // The check and the insert happen under one lock, so two threads cannot register the
            // same owner and name. The same name under a different owner is allowed.
            if (!Registriert.Add((owner, name)))
                throw new ArgumentException($"Das Ereignis „{name}“ ist für {owner.Name} bereits registriert.", nameof(name));
        }
        return new RoutedEvent<TArgs>(name, strategy, owner);
    }

    /// <summary>Hängt den Behandler <paramref name="handler"/> als Klassenbehandler des Typs <paramref name="classType"/> und seiner Unterklassen an das weitergeleitete Ereignis. In der Reihenfolge der Registrierung.</summary>
    public static void RegisterClassHandler<TArgs>(Type classType, RoutedEvent<TArgs> routedEvent, RoutedEventHandler<TArgs> handler, bool handledEventsToo = false)
        where TArgs : RoutedEventArgs
    {
        ArgumentNullException.ThrowIfNull(classType);
        ArgumentNullException.ThrowIfNull(routedEvent);
        ArgumentNullException.ThrowIfNull(handler);
        using var _ = Sperre.EnterScope();
        var vorhanden = Klassen.TryGetValue(routedEvent, out var liste) ? liste : [];
        // Builds a new array instead of appending in place, so an array already returned by
        // KlassenHandlerVon never changes while a caller walks it outside the lock. Handlers keep
        // their registration order.
        Klassen[routedEvent] = [.. vorhanden, new KlassenHandler(classType, handler, handledEventsToo)];
    }

    /// <summary>Die Klassenbehandler des Ereignisses; das Feld wird bei jeder Registrierung ersetzt, nie verändert.</summary>
    internal static KlassenHandler[] KlassenHandlerVon(RoutedEvent ereignis)
    {
        using var _ = Sperre.EnterScope();
        return Klassen.TryGetValue(ereignis, out var liste) ? liste : [];
    }
}

namespace Wellavik.UI.Threading;

/// <summary>Zustand eines Dispatcher-Zeitgebers.</summary>
internal enum DispatcherTimerPhase : byte
{
    /// <summary>Nichts ist geplant.</summary>
    Ruhend,

    /// <summary>Der nächste Ablauf ist geplant.</summary>
    Geplant,

    /// <summary>Der Ablauf ist fällig und eingereiht.</summary>
    Eingereiht,
}

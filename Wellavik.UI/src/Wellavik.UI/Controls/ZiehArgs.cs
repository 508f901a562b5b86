using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Carries drag data for a routed event; setters are internal, so handlers outside this assembly
/// can only read the values.
/// </summary>
public sealed class ZiehArgs : RoutedEventArgs
{
    public ZiehArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>
    /// Die Verschiebung auf der X‑Achse seit Beginn des Zugs.
    /// </summary>
    public double DeltaX { get; internal set; }

    /// <summary>Die Verschiebung auf der Y‑Achse seit Beginn des Zugs.</summary>
    public double DeltaY { get; internal set; }

    /// <summary>
    /// Der Zug wurde abgebrochen, bevor die Maustaste losgelassen wurde; schon Gezogenes darf
    /// zurückgenommen werden.
    /// </summary>
    public bool Abgebrochen { get; internal set; }
}

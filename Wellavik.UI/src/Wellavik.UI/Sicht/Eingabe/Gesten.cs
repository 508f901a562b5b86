using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Änderung einer Mehrfach-Berührung: <see cref="Translation"/> als
/// Verschiebung, <see cref="Scale"/> als Faktor, <see cref="Rotation"/> als Drehung.
/// </summary>
public readonly record struct ManipulationDelta(Point Translation, double Scale, double Rotation)
{
    /// <summary>Keine Änderung.</summary>
    public static readonly ManipulationDelta Identitaet = new(default, 1, 0);
}

/// <summary>
/// Geschwindigkeit je Sekunde. <see cref="Scale"/> ist Faktor pro Sekunde.
/// </summary>
public readonly record struct ManipulationVelocities(Point Linear, double Angular, double Scale);

/// <summary>
/// Gemeinsame Grundlage der Manipulationsereignisse.
/// </summary>
public abstract class ManipulationEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Cumulative starts at the identity (scale 1, rotation 0) rather than default, whose scale
    /// would be 0, so args that never set it report no change.
    /// </summary>
    protected ManipulationEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Mittelpunkt der Berührungen in Bildschirmpixeln.</summary>
    public Point Position { get; internal set; }

    /// <summary>Änderung seit Beginn der Manipulation.</summary>
    public ManipulationDelta Cumulative { get; internal set; } = ManipulationDelta.Identitaet;

    /// <summary>Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; internal set; }

    /// <summary>Position in den Maßen eines Bilds, mit DIP-Ursprung.</summary>
    public Point PositionIn(Visual element) => Gesten.InElement(Position, element);
}

/// <summary>Wird beim Beginn der Manipulation herübergereicht.</summary>
public sealed class ManipulationStartedEventArgs : ManipulationEventArgs
{
    public ManipulationStartedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>
    /// Only Complete sets this, and only to true, so a request cannot be taken back by a later
    /// handler.
    /// </summary>
    internal bool AbschlussGewuenscht { get; private set; }

    /// <summary>
    /// Meldet den Wunsch, die Manipulation abzuschließen.
    /// </summary>
    public void Complete() => AbschlussGewuenscht = true;
}

/// <summary>
/// Wird je Änderung der Manipulation herübergereicht.
/// </summary>
public sealed class ManipulationDeltaEventArgs : ManipulationEventArgs
{
    /// <summary>
    /// Delta also defaults to the identity, not to default with scale 0, so an unset delta
    /// multiplies as 1.
    /// </summary>
    public ManipulationDeltaEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Änderung seit dem letzten Aufruf.</summary>
    public ManipulationDelta Delta { get; internal set; } = ManipulationDelta.Identitaet;

    /// <summary>Aktuelle Geschwindigkeit.</summary>
    public ManipulationVelocities Velocities { get; internal set; }

    /// <summary>Ob die Änderung aus dem Nacheinander stammt.</summary>
    public bool IsInertial { get; internal set; }

    /// <summary>
    /// Unlike the started args, the setter is internal, so code in this assembly can also set or
    /// clear the flag besides Complete.
    /// </summary>
    internal bool AbschlussGewuenscht { get; set; }

    /// <summary>
    /// Meldet den Wunsch, die Manipulation zu beenden.
    /// </summary>
    public void Complete() => AbschlussGewuenscht = true;
}

/// <summary>
/// Bietet das Nacheinander an. <see cref="Velocities"/> und <see cref="Reibung"/>
/// sind absichtlich veränderbar.
/// </summary>
public sealed class ManipulationInertiaStartingEventArgs : ManipulationEventArgs
{
    /// <summary>
    /// Velocities and Reibung have public setters so handlers can change how inertia starts.
    /// Reibung has no range check, so zero or negative values are accepted.
    /// </summary>
    public ManipulationInertiaStartingEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Anfangsgeschwindigkeit des Nacheinanders.</summary>
    public ManipulationVelocities Velocities { get; set; }

    /// <summary>
    /// Verzögerung des Nacheinanders. Vorgabe 4.
    /// </summary>
    public double Reibung { get; set; } = 4;
}

/// <summary>Wird am Ende gegeben.</summary>
public sealed class ManipulationCompletedEventArgs : ManipulationEventArgs
{
    /// <summary>
    /// Velocities are the speeds at lift-off; IsInertial tells whether inertia or the touch itself
    /// ended the manipulation.
    /// </summary>
    public ManipulationCompletedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Geschwindigkeit beim Anheben.</summary>
    public ManipulationVelocities Velocities { get; internal set; }

    /// <summary>Ob das Ende aus dem Nacheinander stammt.</summary>
    public bool IsInertial { get; internal set; }
}

/// <summary>Kurzer Druck, ohne Wegschieben.</summary>
public sealed class TappedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Derives directly from RoutedEventArgs, so it carries no Cumulative; Position and PositionIn
    /// repeat the manipulation args.
    /// </summary>
    public TappedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Mittelpunkt der Berührung in Bildschirmpixeln.</summary>
    public Point Position { get; internal set; }

    /// <summary>Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; internal set; }

    /// <summary>Position in den Maßen eines Bilds, mit DIP-Ursprung.</summary>
    public Point PositionIn(Visual element) => Gesten.InElement(Position, element);
}

/// <summary>Schnelle Bewegung in die benannte Richtung.</summary>
public sealed class GewischtEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Units are mixed: Tempo is in DIP per second, Start in screen pixels.
    /// </summary>
    public GewischtEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

    /// <summary>Richtung der Bewegung.</summary>
    public WischRichtung Richtung { get; internal set; }

    /// <summary>Bewegungsweg je Sekunde, DIP je Sekunde.</summary>
    public Point Tempo { get; internal set; }

    /// <summary>Ausgangsplatz des Zeigers, Bildschirmpixel.</summary>
    public Point Start { get; internal set; }

    /// <summary>Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; internal set; }
}

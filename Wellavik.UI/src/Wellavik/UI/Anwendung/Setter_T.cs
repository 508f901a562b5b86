using System;

namespace Wellavik.UI;

/// <summary>Setzt eine <see cref="WellavikProperty{T}"/> auf einen festen Wert oder auf den Wert hinter einem
/// <see cref="RessourcenSchluessel{T}"/>.</summary>
public sealed class Setter<T> : Setter
{
    private readonly T? _wert;
    /// <summary>Setzt einen festen Wert; die Validierung der Eigenschaft prüft ihn vorab.</summary>
    public Setter(WellavikProperty<T> eigenschaft, T wert) : base(eigenschaft)
    {
        // Only a fixed value is validated up front. A value reached through a resource key is not
        // checked by this constructor.
        if (eigenschaft.Metadata.Validierung is { } pruefung && !pruefung(wert))
            throw new ArgumentException(
                $"Der Wert „{wert}“ ist für {eigenschaft} ungültig.",
                nameof(wert));
        Eigenschaft = eigenschaft;
        _wert = wert;
    }
    /// <summary>Setzt den Wert, den der Schlüssel am Ziel auflöst.</summary>
    public Setter(WellavikProperty<T> eigenschaft, RessourcenSchluessel<T> ressource) : base(eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(ressource);
        Eigenschaft = eigenschaft;
        Ressource = ressource;
    }
    /// <summary>Die gesetzte Eigenschaft.</summary>
    public WellavikProperty<T> Eigenschaft { get; }
    /// <summary>Der Schlüssel der Ressource, oder <see langword="null"/> bei festem Wert.</summary>
    public RessourcenSchluessel<T>? Ressource { get; }
    /// <summary>Liefert den festen Wert oder löst die Ressource am Ziel auf.</summary>
    internal bool Lies(FrameworkElement ziel, out T? wert)
    {
        // A fixed value always counts as found. A resource key yields false when the target cannot
        // resolve it.
        if (Ressource is null) { wert = _wert; return true; }
        return ziel.TryFindResource(Ressource, out wert);
    }
    internal override Stilwert NeuerStilwert() => new Stilwert<T>(Eigenschaft);
    /// <summary>
    /// With a resource key only RessourceAlsObjekt is non-null. A fixed null value leaves both
    /// null.
    /// </summary>
    internal override object? WertAlsObjekt => Ressource is null ? _wert : null;
    internal override object? RessourceAlsObjekt => Ressource;
}

using System.Collections.Generic;

namespace Wellavik.UI;

/// <remarks>Typfreie Sicht auf die Setzer einer Eigenschaft in einem <see cref="Style"/>;
/// <see cref="Property"/> nennt die <see cref="WellavikProperty"/>, die gesetzt wird.</remarks>
internal abstract class Stilwert
{
    public abstract WellavikProperty Property { get; }
    public abstract bool HatTrigger { get; }
    public abstract void Uebernimm(Setter setter);
    public abstract void NimmTrigger(int trigger, Setter setter);

    /// <summary>Schreibt den Wert des innersten aktiven Triggers, sonst den Basiswert,
    /// in die Vorrangstufen des Ziels.</summary>
    public abstract void Wende(FrameworkElement ziel, bool[] aktiv, Vorrang basis, Vorrang oben);

    /// <summary>Nimmt die gesetzten Werte aus beiden Vorrangstufen.</summary>
    public abstract void Entferne(FrameworkElement ziel, Vorrang basis, Vorrang oben);
}

/// <remarks>Hält für eine Eigenschaft den Basissetzer und je Trigger-Position einen Setzer.</remarks>
internal sealed class Stilwert<T> : Stilwert
{
    private readonly WellavikProperty<T> _eigenschaft;
    /// <summary>
    /// Item1 indexes the aktiv array passed to Wende. Entries keep the order they were added in,
    /// and that order decides precedence.
    /// </summary>
    private readonly List<(int, Setter<T?>)> _trigger;
    private Setter<T?>? _basis;

    public Stilwert(WellavikProperty<T> eigenschaft)
    {
        _eigenschaft = eigenschaft;
        _trigger = new List<(int, Setter<T?>)>();
    }

    public override WellavikProperty Property => _eigenschaft;
    public override bool HatTrigger => _trigger.Count > 0;

    /// <summary>
    /// A later base setter for the same property replaces the earlier one.
    /// </summary>
    public override void Uebernimm(Setter setter) => _basis = (Setter<T?>)setter;
    public override void NimmTrigger(int trigger, Setter setter) => _trigger.Add((trigger, (Setter<T?>)setter));

    /// <remarks>Der zuletzt eingetragene aktive Trigger, dessen Wert sich auflösen lässt, gewinnt.</remarks>
    public override void Wende(FrameworkElement ziel, bool[] aktiv, Vorrang basis, Vorrang oben)
    {
        T? aktuell = default;
        T? vorausgesetzt = default;
        bool hat = false;
        // Walks from the last entry back and stops at the first trigger that is active and
        // resolves. An active trigger whose resource is missing falls through to earlier ones.
        for (int i = _trigger.Count - 1; i >= 0 && !hat; i--)
            hat = aktiv[_trigger[i].Item1] && _trigger[i].Item2.Lies(ziel, out aktuell);
        bool hatBasis = _basis is not null && _basis.Lies(ziel, out vorausgesetzt);

        if (basis == oben)
        {
            // Eine Stufe: der Trigger geht der Basis vor.
            if (hat) ziel.SetValue(_eigenschaft, aktuell, basis);
            else if (hatBasis) ziel.SetValue(_eigenschaft, vorausgesetzt, basis);
            else ziel.ClearValue(_eigenschaft, basis);
        }
        else
        {
            // Zwei Stufen: die Basis unten, der Trigger darüber.
            if (hatBasis) ziel.SetValue(_eigenschaft, vorausgesetzt, basis);
            else ziel.ClearValue(_eigenschaft, basis);
            if (hat) ziel.SetValue(_eigenschaft, aktuell, oben);
            else ziel.ClearValue(_eigenschaft, oben);
        }
    }

    public override void Entferne(FrameworkElement ziel, Vorrang basis, Vorrang oben)
    {
        ziel.ClearValue(_eigenschaft, basis);
        // When both levels are the same, one clear suffices.
        if (oben != basis) ziel.ClearValue(_eigenschaft, oben);
    }
}

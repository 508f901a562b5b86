/*
 * Supplies a tree's structure and per-node state (expanded, check mark, lock reason) behind one
 * untyped interface, so callers pass plain objects as nodes. The generic subclass type-tests each
 * node against T and answers every query from a child function and optional binding paths set at
 * initialization. Whenever the node is not a T or the matching path is absent, reads return false,
 * writes return false and subscriptions return null.
 */
using Wellavik.UI.Bindung;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten eines Baums: Kinder, Eltern, Aufklappzustand, Haken und Sperre je Knoten.
/// </summary>
public abstract class Baumdaten
{
    public abstract int AnzahlKinder(object knoten);

    public abstract object? Kind(object knoten, int index);

    public abstract object? KinderListe(object knoten);

    /// <summary>
    /// Ob die Eltern bekannt sind. Ist es <c>false</c>, liefert <see cref="Eltern"/> <c>null</c>.
    /// </summary>
    public abstract bool KenntEltern
    {
        get;
    }

    public abstract object? Eltern(object knoten);

    public abstract bool LiesAufgeklappt(object knoten, out bool aufgeklappt);

    public abstract bool SchreibeAufgeklappt(object knoten, bool aufgeklappt);

    public abstract IDisposable? AbonniereAufgeklappt(object knoten, Action geaendert);

    public abstract bool FuehrtHaken
    {
        get;
    }

    public abstract bool LiesHaken(object knoten, out bool? zustand);

    public abstract bool SchreibeHaken(object knoten, bool? zustand);

    public abstract IDisposable? AbonniereHaken(object knoten, Action geaendert);

    public abstract bool LiesSperre(object knoten, out string? begruendung);

    public abstract bool SchreibeSperre(object knoten, string? begruendung);

    public abstract IDisposable? AbonniereSperre(object knoten, Action geaendert);
}

/// <summary>
/// Baumdaten für Knoten vom Typ <typeparamref name="T"/>: die Kinder kommen aus einer Funktion,
/// Eltern, Aufklappzustand, Haken und Sperre aus optionalen Bindungspfaden.
/// </summary>
public sealed class Baumdaten<T> : Baumdaten where T : class
{
    /// <summary>
    /// Called again on every child query, so counts and child lookups always reflect the list as it
    /// is at that moment.
    /// </summary>
    private readonly Func<T, IReadOnlyList<T>> _kinder;

    public Func<T, T?>? ElternVon
    {
        get; init;
    }

    public IBindingPath<T, bool>? Aufgeklappt
    {
        get; init;
    }

    public IBindingPath<T, bool?>? Angekreuzt
    {
        get; init;
    }

    public IBindingPath<T, string?>? Sperre
    {
        get; init;
    }

    /// <summary>
    /// A null child function is rejected here, so later calls never need to check it.
    /// </summary>
    public Baumdaten(Func<T, IReadOnlyList<T>> kinder) => _kinder = kinder ?? throw new ArgumentNullException(nameof(kinder));

    /// <summary>
    /// A node of the wrong type and a null child list both count as zero children.
    /// </summary>
    public override int AnzahlKinder(object knoten) => knoten is T t ? _kinder(t)?.Count ?? 0 : 0;

    public override object? Kind(object knoten, int index) => knoten is T t ? _kinder(t)?[index] : null;

    public override object? KinderListe(object knoten) => knoten is T t ? _kinder(t) : null;

    /// <summary>
    /// Tied only to whether ElternVon was set, so Eltern returns null for every node when this is
    /// false.
    /// </summary>
    public override bool KenntEltern => ElternVon != null;

    public override object? Eltern(object knoten) => knoten is T t && ElternVon != null ? ElternVon(t) : null;

    public override bool LiesAufgeklappt(object knoten, out bool aufgeklappt)
    {
        // Preset so that the false result for a foreign node or missing path also hands back
        // false, which the short-circuit would otherwise leave unset.
        aufgeklappt = false;
        return knoten is T t && Aufgeklappt != null && Aufgeklappt.TryGet(t, out aufgeklappt);
    }

    public override bool SchreibeAufgeklappt(object knoten, bool aufgeklappt) =>
        knoten is T t && Aufgeklappt != null && Aufgeklappt.TrySet(t, aufgeklappt);

    public override IDisposable? AbonniereAufgeklappt(object knoten, Action geaendert) =>
        knoten is T t && Aufgeklappt != null ? Aufgeklappt.Abonniere(t, geaendert) : null;

    /// <summary>
    /// True only when an Angekreuzt path exists; the haken methods answer with false or null
    /// without one.
    /// </summary>
    public override bool FuehrtHaken => Angekreuzt != null;

    public override bool LiesHaken(object knoten, out bool? zustand)
    {
        // The three-state value starts as false, not null, so an unreadable node reads as
        // unchecked rather than indeterminate.
        zustand = false;
        return knoten is T t && Angekreuzt != null && Angekreuzt.TryGet(t, out zustand);
    }

    public override bool SchreibeHaken(object knoten, bool? zustand) =>
        knoten is T t && Angekreuzt != null && Angekreuzt.TrySet(t, zustand);

    public override IDisposable? AbonniereHaken(object knoten, Action geaendert) =>
        knoten is T t && Angekreuzt != null ? Angekreuzt.Abonniere(t, geaendert) : null;

    public override bool LiesSperre(object knoten, out string? begruendung)
    {
        // A node that cannot be read reports no lock reason, the same as a node that is not
        // locked.
        begruendung = null;
        return knoten is T t && Sperre != null && Sperre.TryGet(t, out begruendung);
    }

    public override bool SchreibeSperre(object knoten, string? begruendung) =>
        knoten is T t && Sperre != null && Sperre.TrySet(t, begruendung);

    /// <summary>
    /// Null means nothing was subscribed, so callers must allow for a missing handle before
    /// disposing.
    /// </summary>
    public override IDisposable? AbonniereSperre(object knoten, Action geaendert) =>
        knoten is T t && Sperre != null ? Sperre.Abonniere(t, geaendert) : null;
}

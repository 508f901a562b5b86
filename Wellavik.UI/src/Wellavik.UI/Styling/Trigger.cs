using System.Collections.ObjectModel;

using Wellavik.UI.Bindung;

namespace Wellavik.UI;

/// <summary>Eine Bedingung eines Triggers.</summary>
public abstract class Bedingung
{
    private protected Bedingung(WellavikProperty eigenschaft)
    {
        // Style checks this property against its target type when it compiles.
        Property = eigenschaft ?? throw new ArgumentNullException(nameof(eigenschaft));
    }

    /// <summary>Die beobachtete Eigenschaft.</summary>
    public WellavikProperty Property { get; }

    /// <summary>Lässt sich die Bedingung teilen?</summary>
    internal virtual bool Teilbar => true;

    /// <summary>Ist die Bedingung für <paramref name="ziel"/> wahr?</summary>
    internal abstract bool IstErfuellt(WellavikObject ziel);

    internal abstract object? WertAlsObjekt { get; }

    internal abstract IDisposable Abonniere(WellavikObject ziel, Action geaendert);

    // Standardweg ohne Unterscheidung nach fuehrend.
    internal virtual IDisposable Abonniere(WellavikObject ziel, Action geaendert, bool fuehrend) =>
          Abonniere(ziel, geaendert);
}

/// <summary>Bedingung: die Eigenschaft steht auf dem Wert.</summary>
public sealed class Bedingung<T> : Bedingung
{
    /// <summary>
    ///     Erstellt eine Bedingung.
    /// </summary>
    /// <param name="eigenschaft">Abhängige Eigenschaft.</param>
    /// <param name="wert">Wert dieser Eigenschaft.</param>
    public Bedingung(WellavikProperty<T> eigenschaft, T wert) : base(eigenschaft)
    {
        Eigenschaft = eigenschaft;
        Wert        = wert;
    }

    /// <summary>Typisierter Zugriff auf die Eigenschaft.</summary>
    public WellavikProperty<T> Eigenschaft { get; }

    /// <summary>Wert, der die Bedingung erfüllt.</summary>
    public T Wert { get; }

    internal override object? WertAlsObjekt => Wert;

    internal override bool IstErfuellt(WellavikObject ziel)
    {
        // EqualityComparer<T>.Default is used, so a null Wert matches a null value and types with
        // their own equality are compared by it.
        return EqualityComparer<T>.Default.Equals(ziel.GetValue(Eigenschaft), Wert);
    }

    internal override IDisposable Abonniere(WellavikObject ziel, Action geaendert)
    {
        // The handler drops the change arguments and only signals that the property changed.
        return ziel.Abonniere(Eigenschaft, (_, _, _) => geaendert());
    }
}

/// <summary>
///     Ein Trigger: wenn alle <see cref="Bedingungen"/> stimmen, gelten seine <see cref="Setters"/>
///     mit höchster Priorität. Fallen die Bedingungen weg, räumt das Element wieder
///     ab, als hätte es nie einen gegeben.
/// </summary>
public sealed class Trigger
{
    /// <summary>Die Bedingungen (UND-verknüpft).</summary>
    public IList<Bedingung> Bedingungen { get; } = new VersiegelbareListe<Bedingung>();

    /// <summary>Die in diesem Fall geltenden Setzungen.</summary>
    public IList<Setter> Setters { get; } = new VersiegelbareListe<Setter>();

    /// <summary>Nur über <see cref="Wenn{T}"/> und <see cref="WennDaten"/> erstellbar.</summary>
    internal Trigger() { }

    /// <summary>Erstellt einen Trigger mit einer Bedingung.</summary>
    public static Trigger Wenn<T>(WellavikProperty<T> eigenschaft, T wert) => new Trigger().Und(eigenschaft, wert);

    /// <summary>Fügt eine weitere Bedingung hinzu (UND mit den vorhandenen).</summary>
    public Trigger Und<T>(WellavikProperty<T> eigenschaft, T wert)
    {
        Bedingungen.Add(new Bedingung<T>(eigenschaft, wert));
        return this;
    }

    /// <summary>
    ///     Erstellt einen Trigger mit einer <b>Daten-<see cref="Bedingung">Bedingung</see></b>
    ///     über einen <see cref="IBindingPath{TQuelle,T}">Bindungspfad</see>.
    /// </summary>
    public static Trigger WennDaten<TQuelle, T>(
        IBindingPath<TQuelle, T> pfad, T wert) where TQuelle : class =>
        new Trigger().UndDaten(pfad, wert);

    /// <summary>Fügt eine <see cref="WennDaten">Datenbedingung</see> hinzu (UND
    ///     mit den vorhandenen).</summary>
    public Trigger UndDaten<TQuelle, T>(IBindingPath<TQuelle, T> pfad, T wert) where TQuelle : class
    {
        Bedingungen.Add(new DatenBedingung<TQuelle, T>(pfad, wert));
        return this;
    }

    /// <summary>
    ///     Hängt einen statischen Wert an: der Setter gilt, solange der Trigger gilt.
    /// </summary>
    public Trigger Setze<T>(WellavikProperty<T> eigenschaft, T wert)
    {
        Setters.Add(new Setter<T>(eigenschaft, wert));
        return this;
    }

    /// <summary>
    ///     Hängt einen Theme-Ressourcen-Schlüssel an: der Setter sucht dann den Wert im <see cref="Theme">aktiven Theme</see>,
    ///     solange der Trigger gilt.
    /// </summary>
    public Trigger Setze<T>(WellavikProperty<T> eigenschaft, RessourcenSchluessel<T> ressource)
    {
        Setters.Add(new Setter<T>(eigenschaft, ressource));
        return this;
    }

    /// <summary>
    /// Style.Versiegle calls this for every trigger in the BasedOn chain. Afterwards Und, UndDaten
    /// and Setze throw InvalidOperationException.
    /// </summary>
    internal void Versiegle()
    {
        ((VersiegelbareListe<Bedingung>)Bedingungen).Versiegle();
        ((VersiegelbareListe<Setter>)Setters).Versiegle();
    }

    /// <summary>Sind alle Bedingungen erfüllt?  Wenn leer gilt nicht.</summary>
    internal bool IstAktiv(WellavikObject ziel)
    {
        VersiegelbareListe<Bedingung> bedingungen = (VersiegelbareListe<Bedingung>)Bedingungen;
        // A trigger without conditions is never active, so its setters never apply rather than
        // applying always.
        if (bedingungen.Count == 0)
            return false;
        for (var i = 0; i < bedingungen.Count; i++)
            if (!bedingungen[i].IstErfuellt(ziel))
                return false;
        return true;
    }
}

/// <summary>Eine Liste, die sich versiegeln lässt; danach ist sie unveränderlich.</summary>
internal sealed class VersiegelbareListe<T> : Collection<T> where T : class
{
    public bool Versiegelt { get; private set; }

    /// <summary>
    /// Sealing is one way, and no member clears Versiegelt again.
    /// </summary>
    public void Versiegle() => Versiegelt = true;

    /// <inheritdoc/>
    protected override void InsertItem(int index, T item)
    {
        // The sealed check comes first, so on a sealed list even a null item reports the sealing
        // error. Add, Insert, the indexer, Remove and Clear of Collection<T> all route through
        // these overrides.
        PruefeOffen();
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, T item)
    {
        PruefeOffen();
        ArgumentNullException.ThrowIfNull(item);
        base.SetItem(index, item);
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        PruefeOffen();
        base.RemoveItem(index);
    }

    /// <inheritdoc/>
    protected override void ClearItems()
    {
        PruefeOffen();
        base.ClearItems();
    }

    private void PruefeOffen()
    {
        if (Versiegelt)
            throw new InvalidOperationException(
                "Ein angewendeter Style ist versiegelt und kann nicht mehr geändert werden.");
    }
}

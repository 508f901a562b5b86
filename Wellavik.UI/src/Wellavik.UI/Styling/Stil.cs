using System.Threading;

namespace Wellavik.UI;

/// <summary>
///     Ein Style: feste Eigenschafts-Werte und Trigger, die auf
///     <see cref="TargetType"/> (und Ableitungen) passen.
/// </summary>
/// <remarks>
///     <para>
///         Veränderlich, solange er nicht angewendet ist: die Setter hängen
///         auf einer <see cref="VersiegelbareListe{T}"/> (<see cref="Collection{T}"/>-
///         Herleitung) und sind sichtbar sowie bearbeitbar. Wird der Style
///         angewendet oder als Basis benutzt, versiegelt er sich.
///     </para>
///     <para>
///         <b>Basis-Style (<see cref="BasedOn"/>)</b>
///         <see cref="BasedOn"/> verweist auf einen anderen Style, dessen
///         Setter und Trigger man erbt. Der abgeleitete Style nimmt seine
///         Setter in Reihenfolge dazu nach – überschreibt die Werte des
///         Grundes. Schematisch:
///         <code>
///     // „Layout“ enthält Setter für eine grundlegende Darstellung der UI.
///     var Layout = new Style(typeof(StackPanel));
///     Layout.Setters.Add(new Setter&lt;Orientation&gt;(StackPanel.OrientationProperty, Orientation.Vertical));
///
///     // Ein abgeleiteter Style setzt einen eigenen Wert und ändert Layout.Orientation.
///     var Base=new Style(typeof(StackPanel), basedOn: Layout);
///     Base.Setters.Add(new Setter&lt;Orientation&gt;(StackPanel.OrientationProperty, Orientation.Horizontal));
///         </code>
///         Für eine <see cref="StackPanel"/> mit diesem Style wirkt am Ende
///         <see cref="Orientation.Horizontal"/>.
///     </para>
/// </remarks>
public sealed class Style
{
    /// <summary>
    ///     Zulässige Tiefe der <see cref="BasedOn"/>-Kette, inklusive dem Style
    ///     selbst. Längere Ketten deuten ein Mißverständnis an.
    /// </summary>
    public const int MaxBasisTiefe = 32;

    /// <summary>Setter dieses Styles; nach dem Anwenden versiegelt.</summary>
    public IList<Setter> Setters
    {
        get;
    } = new VersiegelbareListe<Setter>();

    /// <summary>Trigger dieses Styles; nach dem Anwenden versiegelt.</summary>
    public IList<Trigger> Triggers
    {
        get;
    } = new VersiegelbareListe<Trigger>();

    /// <summary>
    ///     Erstellt einen Style für <paramref name="targetType"/> und
    ///     optional auch als Erweiterung von <paramref name="basedOn"/>.
    /// </summary>
    /// <param name="basedOn">
    ///     Ein anderer Style, von dem dieser erbt.
    /// </param>
    public Style(Type targetType, Style? basedOn = null)
    {
        ArgumentNullException.ThrowIfNull(targetType);

        if (!typeof(FrameworkElement).IsAssignableFrom(targetType))
            throw new ArgumentException(
                $"{targetType.Name} ist kein {nameof(FrameworkElement)}.", nameof(targetType));

        // The base must target the same type or a base type, so its setters fit every element this
        // style applies to.
        if (basedOn != null && !basedOn.TargetType.IsAssignableFrom(targetType))
            throw new ArgumentException(
                $"Der Grund-Style für {basedOn.TargetType.Name} passt nicht auf {targetType.Name}.",
                nameof(basedOn));

        // Länge der BasedOn-Kette prüfen.
        var tiefe = 1;
        // tiefe counts this style as 1, so up to 31 bases pass and a 32nd base throws. The chain
        // cannot loop, because BasedOn is fixed at construction and must already exist.
        for (var allgemein = basedOn; allgemein != null; allgemein = allgemein.BasedOn)
            if (++tiefe > MaxBasisTiefe)
                throw new ArgumentException(
                    $"Die {nameof(BasedOn)}-Kette ist länger als {MaxBasisTiefe}.", nameof(basedOn));

        TargetType = targetType;
        BasedOn = basedOn;
    }

    /// <summary>Der Typ, auf den dieser Style passt.</summary>
    public Type TargetType
    {
        get;
    }

    /// <summary>
    ///     Grund-Style, dessen Setter und Trigger man erbt.
    /// </summary>
    public Style? BasedOn
    {
        get;
    }

    /// <summary>Zeigt an, ob der Style schon angewendet wurde.</summary>
    public bool IsSealed
    {
        get
        {
            // A style used only as BasedOn gets its lists sealed when a derived style compiles,
            // while its own _werte can still be null. The second check covers that case.
            return Volatile.Read(ref _werte) != null ||
                   ((VersiegelbareListe<Setter>)Setters).Versiegelt;
        }
    }

    /// <summary>Fügt einen festen Wert hinzu.</summary>
    public Style Setze<T>(WellavikProperty<T> eigenschaft, T wert)
    {
        Setters.Add(new Setter<T>(eigenschaft, wert));
        return this;
    }

    /// <summary>Fügt einen Ressourcen-Verweis hinzu.</summary>
    public Style Setze<T>(WellavikProperty<T> eigenschaft, RessourcenSchluessel<T> ressource)
    {
        Setters.Add(new Setter<T>(eigenschaft, ressource));
        return this;
    }

    /// <summary>Fügt einen Trigger hinzu.</summary>
    public Style Mit(Trigger trigger)
    {
        Triggers.Add(trigger);
        return this;
    }

    // ── Kompilierte Form ────────────────────

    /// <summary>Pro Eigenschaft nur der in der Kette letzte Setter.</summary>
    internal Stilwert[] Werte => Versiegle()._werte!;

    /// <summary>Die Einträge, an denen Trigger beteiligt sind.</summary>
    internal Stilwert[] MitTrigger => Versiegle()._mitTrigger!;

    /// <summary>
    ///     Alle Trigger der <see cref="BasedOn"/>-Kette in ihrer Reihenfolge.
    /// </summary>
    internal Trigger[] AlleTrigger => Versiegle()._trigger!;

    private Style Versiegle()
    {
        // Fast path without the lock. This read pairs with the Volatile.Write of _werte at the
        // end, which happens after _trigger and _mitTrigger are set, so a non-null _werte means
        // both other arrays are visible too.
        if (Volatile.Read(in _werte) is { } fertig)
            return this;

        using var _ = _sperre.EnterScope();
        // Another thread may have finished compiling while this one waited for the lock.
        if (_werte is { } doppelt)
            return this;

        // Die Kette vom Grund-Style zum Style, die Setter in Reihenfolge nehmen.
        var kette = new List<Style>();
        // Walks from this style to the root and inserts at the front, so kette[0] is the most
        // basic style and later styles overwrite its entries. In the remarks example Layout sets
        // Vertical, Base sets Horizontal, and Horizontal remains.
        for (Style? allgemein = this; allgemein != null; allgemein = allgemein.BasedOn)
            kette.Insert(0, allgemein);

        List<Stilwert> werte = [];
        List<Trigger> trigger = [];

        foreach (var allgemein in kette)
        {
            foreach (var stilwert in allgemein.Setters)
                Eintrag(werte, Gepruefter(stilwert)).Uebernimm(stilwert);

            foreach (var ausloeser in allgemein.Triggers)
            {
                // Auch die Eigenschaften der Bedingungen müssen zum Zieltyp passen.
                foreach (var bedingung in ausloeser.Bedingungen)
                    Pruefe(bedingung.Property);

                // trigger.Count is the index this trigger gets from the Add below, so the index
                // stored in the entry matches its position in AlleTrigger. The Add must stay after
                // this loop.
                foreach (var stilwert in ausloeser.Setters)
                    Eintrag(werte, Gepruefter(stilwert)).NimmTrigger(trigger.Count, stilwert);

                trigger.Add(ausloeser);
            }
        }

        // Lists are sealed only after every setter and condition has passed Pruefe. If a check
        // throws, nothing is sealed and _werte stays null, so the style stays editable and the
        // next access compiles again.
        foreach (var allgemein in kette)
        {
            ((VersiegelbareListe<Setter>)allgemein.Setters).Versiegle();
            ((VersiegelbareListe<Trigger>)allgemein.Triggers).Versiegle();
            foreach (var ausloeser in allgemein.Triggers)
                ausloeser.Versiegle();
        }

        // Die Einträge mit Trigger-Anteil gesondert sammeln.
        List<Stilwert> bedingt = [];
        foreach (var stilwert in werte)
            if (stilwert.HatTrigger)
                bedingt.Add(stilwert);

        _trigger       = [..trigger];
        _mitTrigger    = [..bedingt];
        Volatile.Write(ref _werte, werte.ToArray());
        return this;
    }

    private void Pruefe(WellavikProperty eigenschaft)
    {
        // Attached properties may be set on any target type. Only non-attached ones must belong to
        // TargetType or one of its base types.
        if (!eigenschaft.IsAttached && !eigenschaft.OwnerType.IsAssignableFrom(TargetType))
            throw new InvalidOperationException(
                $"{eigenschaft} gehört nicht zu {TargetType.Name}; der Style kann sie nicht setzen.");
    }

    private Setter Gepruefter(Setter setter)
    {
        Pruefe(setter.Property);
        return setter;
    }

    private static Stilwert Eintrag(List<Stilwert> werte, Setter setter)
    {
        // Entries are matched by property reference, so each property gets one entry, whether a
        // plain setter or a trigger sets it.
        foreach (var vorhanden in werte)
            if (ReferenceEquals(vorhanden.Property, setter.Property))
                return vorhanden;

        var neu = setter.NeuerStilwert();
        werte.Add(neu);
        return neu;
    }

    /// <summary>Setzt der Style <paramref name="eigenschaft"/>?</summary>
    internal bool Setzt(WellavikProperty eigenschaft)
    {
        // Reading Werte compiles and seals the style if that has not happened yet.
        foreach (var stilwert in Werte)
            if (ReferenceEquals(stilwert.Property, eigenschaft))
                return true;

        return false;
    }

    private readonly Lock _sperre = new();

    private Stilwert[]? _werte;
    private Stilwert[]? _mitTrigger;
    private Trigger[]?  _trigger;
}

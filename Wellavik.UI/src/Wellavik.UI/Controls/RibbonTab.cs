using System.Collections.ObjectModel;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Reiter der <see cref="Ribbon"/>-Leiste mit seinen Gruppen. Aendert sich etwas am
/// Reiter oder an seinen Gruppen, wird die Leiste neu ausgelegt.
/// </summary>
public class RibbonTab : WellavikObject
{
    /// <summary>Die Überschrift des Reiters auf der Leiste.</summary>
    public static readonly WellavikProperty<string?> HeaderProperty =
        WellavikProperty.Register<RibbonTab, string?>(nameof(Header), new PropertyMetadata<string?>(null)
        {
            Geaendert = static (o, _, _) => ((RibbonTab)o).Besitzer?.ReiterGeaendert(),
        });

    /// <summary>
    /// Der kontextbezogene Reiter.
    /// </summary>
    public static readonly WellavikProperty<bool> IsContextualProperty =
        WellavikProperty.Register<RibbonTab, bool>(nameof(IsContextual), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, _) => ((RibbonTab)o).Besitzer?.ReiterGeaendert(),
        });

    /// <summary>
    /// Sichtbarkeit des Reiters; eine Aenderung legt die Leiste neu aus.
    /// </summary>
    public static readonly WellavikProperty<bool> IsVisibleProperty =
        WellavikProperty.Register<RibbonTab, bool>(nameof(IsVisible), new PropertyMetadata<bool>(true)
        {
            Geaendert = static (o, _, _) => ((RibbonTab)o).Besitzer?.ReiterGeaendert(),
        });

    /// <summary>
    /// Die Überschrift des Reiters auf der Leiste.
    /// </summary>
    public string? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>
    /// Der kontextbezogene Reiter.
    /// </summary>
    public bool IsContextual
    {
        get => GetValue(IsContextualProperty);
        set => SetValue(IsContextualProperty, value);
    }

    /// <summary>
    /// Sichtbarkeit des Reiters.
    /// </summary>
    public bool IsVisible
    {
        get => GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    /// <summary>
    /// Der Kurzbefehl des Reiters.
    /// </summary>
    public string? KeyTip { get; set; }

    /// <summary>Die Gruppen nebeneinander, von links nach rechts.</summary>
    public RibbonGroupCollection Groups { get; }

    /// <summary>
    /// Set only by RibbonTabCollection. While null, changes to the tab trigger no layout.
    /// </summary>
    internal Ribbon? Besitzer { get; set; }

    public RibbonTab()
    {
        // The collection keeps this tab, so group changes reach whichever ribbon currently owns
        // it.
        Groups = new RibbonGroupCollection(this);
    }
}

/// <summary>Die Gruppen eines <see cref="RibbonTab"/>.</summary>
public sealed class RibbonGroupCollection : Collection<RibbonGroup>
{
    private readonly RibbonTab _reiter;

    internal RibbonGroupCollection(RibbonTab reiter) => _reiter = reiter;

    /// <inheritdoc/>
    protected override void InsertItem(int index, RibbonGroup item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
        _reiter.Besitzer?.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, RibbonGroup item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.SetItem(index, item);
        _reiter.Besitzer?.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        _reiter.Besitzer?.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void ClearItems()
    {
        base.ClearItems();
        _reiter.Besitzer?.ReiterGeaendert();
    }
}

/// <summary>
/// Die Reiter einer <see cref="Ribbon"/>-Leiste in ihrer Reihenfolge.
/// </summary>
public sealed class RibbonTabCollection : Collection<RibbonTab>
{
    private readonly Ribbon _ribbon;

    internal RibbonTabCollection(Ribbon ribbon) => _ribbon = ribbon;

    /// <inheritdoc/>
    protected override void InsertItem(int index, RibbonTab item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A tab belongs to at most one ribbon. Inserting it again, even into the same collection,
        // throws.
        if (item.Besitzer is not null)
            throw new InvalidOperationException("Der Reiter gehört schon zu einem Ribbon.");
        base.InsertItem(index, item);
        // The owner is set only after the base insert succeeds, so a bad index leaves the tab
        // unowned.
        item.Besitzer = _ribbon;
        _ribbon.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, RibbonTab item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The replaced tab is released before the new one takes its slot. If the same tab is set
        // again, the owner is restored below.
        this[index].Besitzer = null;
        base.SetItem(index, item);
        item.Besitzer = _ribbon;
        _ribbon.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        // The item is released before removal, while this[index] still reaches it.
        this[index].Besitzer = null;
        base.RemoveItem(index);
        _ribbon.ReiterGeaendert();
    }

    /// <inheritdoc/>
    protected override void ClearItems()
    {
        // Owners are cleared while the tabs are still enumerable, since they are gone after the
        // base clear.
        foreach (RibbonTab reiter in this) reiter.Besitzer = null;
        base.ClearItems();
        _ribbon.ReiterGeaendert();
    }
}

using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Anordnung der Einträge in einem Listensteuerelement — senkrecht oder waagrecht, eine Spalte oder Raster.
/// </summary>
public abstract class ItemsLayout
{
    private protected ItemsLayout(Orientation orientation)
    {
        Orientation = orientation;
    }

    /// <summary>Die Richtung, in der die Einträge weitergehen.</summary>
    public Orientation Orientation { get; }

    /// <summary>
    /// Each call creates a new layout object from the current settings, which are fixed after
    /// construction.
    /// </summary>
    internal abstract VirtualizingLayout Baue();
}

/// <summary>Die Einträge liegen in einer Reihe oder einer Spalte untereinander.</summary>
public sealed class LinearItemsLayout : ItemsLayout
{
    double _abstand;

    public LinearItemsLayout(Orientation orientation) : base(orientation) { }

    /// <summary>Senkrecht — die Einträge untereinander.</summary>
    public static LinearItemsLayout Vertical => new(Orientation.Vertical);

    /// <summary>Waagrecht — die Einträge nebeneinander.</summary>
    public static LinearItemsLayout Horizontal => new(Orientation.Horizontal);

    /// <summary>Der Abstand zwischen zwei Einträgen in Eigenschaftenpixeln.</summary>
    public double ItemSpacing
    {
        get => _abstand;
        init
        {
            // NaN, infinities and negative values are rejected; 0 is allowed.
            if (!double.IsFinite(value) || value < 0)
                throw new ArgumentException("Der Abstand ist endlich und ≥ 0.", nameof(value));
            _abstand = value;
        }
    }

    internal override VirtualizingLayout Baue() => new StackLayout { Orientation = Orientation, Spacing = ItemSpacing };
}

/// <summary>
/// Die Einträge liegen in einem Raster.
/// </summary>
/// <remarks><para>
/// Alle teilen sich die Eigengröße des größten Eintrags — jede Kachel ist gleich groß. Eine Zeile schließen sie voll aus (<c>UniformGridLayoutItemsStretch.Fill</c>).
/// </para></remarks>
public sealed class GridItemsLayout : ItemsLayout
{
    readonly double _senkrecht;
    readonly double _waagrecht;

    /// <param name="span">Die Anzahl der Spalten (bei senkrechter Achse) oder Zeilen (sonst) — mindestens 1, höchstens 1000; ein Wert außerhalb wirft eine <see cref="ArgumentException"/>.</param>
    public GridItemsLayout(int span, Orientation orientation = Orientation.Vertical) : base(orientation)
    {
        // For example, span 3 with vertical orientation gives three columns, and further rows grow
        // downward.
        if (span is < 1 or > 1000)
            throw new ArgumentException("Span liegt zwischen 1 und 1000.", nameof(span));
        Span = span;
    }

    /// <summary>Die Anzahl der Spalten.</summary>
    public int Span { get; }

    /// <summary>Der senkrechte Abstand zwischen zwei Zeilen — gilt bei senkrechter Achse der Einträge.</summary>
    public double VerticalItemSpacing
    {
        get => _senkrecht;
        // Both spacings use the same check as LinearItemsLayout.ItemSpacing: finite and at least
        // 0.
        init => _senkrecht = Abstand(value);
    }

    /// <summary>Der waagrechte Abstand zwischen zwei Spalten.</summary>
    public double HorizontalItemSpacing
    {
        get => _waagrecht;
        init => _waagrecht = Abstand(value);
    }

    static double Abstand(double wert)
    {
        if (!double.IsFinite(wert) || wert < 0)
            throw new ArgumentException("Der Abstand ist endlich und ≥ 0.", nameof(wert));
        return wert;
    }

    internal override VirtualizingLayout Baue() => new UniformGridLayout
    {
        // das Raster füllt quer zur Richtung der Einträge auf
        Orientation = Orientation == Orientation.Vertical ? Orientation.Horizontal : Orientation.Vertical,
        MaximumRowsOrColumns = Span,
        MinRowSpacing = VerticalItemSpacing,
        MinColumnSpacing = HorizontalItemSpacing,
        ItemsStretch = UniformGridLayoutItemsStretch.Fill,
    };
}

namespace Wellavik.UI.Layout;

/// <summary>Adressiert eine Gitterzelle »von links, von oben« im <see cref="TableLayoutPanel"/> (WinForms-Maß).</summary>
/// <param name="Column">Die Spalte, 0-basiert von links.</param>
/// <param name="Row">Die Zeile, 0-basiert von oben.</param>
public readonly record struct TableLayoutPanelCellPosition(int Column, int Row)
{
    /// <summary>
    /// Column and Row are declared by hand, so the record generates no properties for them. These
    /// initialisers are the only way the positional values reach the properties. A default instance
    /// is cell 0, 0.
    /// </summary>
    private readonly int _column = Column;
    private readonly int _row = Row;

    /// <summary>Die Spalte, 0-basiert von links.</summary>
    public int Column
    {
        get => _column;
        init => _column = value;
    }

    /// <summary>Die Zeile, 0-basiert von oben.</summary>
    public int Row
    {
        get => _row;
        init => _row = value;
    }
}

/// <summary>Der gemeinsame Zuschnitt der Stile einer Reihe oder Spalte im <see cref="TableLayoutPanel"/>.</summary>
public abstract class TableLayoutStyle
{
    private SizeType _art;

    /// <summary>So bemisst das Panel diese Reihe oder Spalte (WinForms-Maß): fest unter <see cref="Absolute"/>
    /// (<see cref="ColumnStyle.Width"/>, <see cref="RowStyle.Height"/>), nach den Kindern unter
    /// <see cref="AutoSize"/>, von dem, was an der Reihe übrig bleibt, unter <see cref="Percent"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> ist kein Wert der <see cref="Wellavik.UI.Layout.SizeType"/>-Umzählung.</exception>
    public SizeType SizeType
    {
        get => _art;
        set
        {
            // Values above 2 throw before anything is stored, so the kind stays as it was and the
            // owner is not told.
            if ((byte)value > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _art = value;
            // The owner is null while the style is in no collection, and then the value is only
            // stored.
            Besitzer?.InvalidateMeasure();
        }
    }

    /// <summary>Das Panel, dem dieser Stil gehört und dem er Änderungen meldet.</summary>
    internal TableLayoutPanel? Besitzer { get; set; }

    /// <summary>
    /// Zero is allowed, while NaN, both infinities and negatives throw. Returning the value lets a
    /// setter check and assign in one step.
    /// </summary>
    private protected double Pruefe(double wert)
    {
        if (!double.IsFinite(wert) || wert < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wert), "Eine Grösse ist endlich und nicht negativ.");
        }

        return wert;
    }
}

/// <summary>Der Stil einer <b>Spalte</b> - taugt in <c>TableLayoutPanel.ColumnStyles</c>. Die Arten
/// <see cref="SizeType.Absolute"/> (<see cref="Width"/> als feste Breite), <see cref="SizeType.AutoSize"/> (die breiteste Kachel
/// der Spalte) und <see cref="SizeType.Percent"/> (ein Faktor des Restes).</summary>
/// <example>Eine feste Spalte, eine, die den Rest der Breite bekommt, und eine, die sich nach der breitesten Kachel richtet:
/// <code>
/// var tafel = new TableLayoutPanel();
/// tafel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));   // feste Breite
/// tafel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // Faktor des Restes
/// tafel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // breiteste Kachel
/// </code></example>
public sealed class ColumnStyle : TableLayoutStyle
{
    private double _breite;

    /// <summary>Eine Spalte mit Standardart und Breite 0.</summary>
    public ColumnStyle()
    {
    }

    /// <summary>Eine Spalte mit Art und Breite.</summary>
    /// <param name="sizeType">Die Art, in der diese Spalte bemessen wird.</param>
    /// <param name="width">Ihre Breite; die Art <see cref="SizeType.Absolute"/> will sie auch, für die anderen taugt sie nicht.</param>
    public ColumnStyle(SizeType sizeType, double width = 0)
    {
        // This goes through the setters, so a bad kind or width throws here, and the kind is
        // checked first. There is no owner yet, so nothing is invalidated.
        SizeType = sizeType;
        Width = width;
    }

    /// <summary>Wie breit eine unter <see cref="SizeType.Absolute"/> stehende Spalte im Gitter ist. Wirkt nur unter der Art
    /// <see cref="SizeType.Absolute"/>; <see cref="SizeType.AutoSize"/> misst am breitesten Kind der Spalte, der Rest teilt sich
    /// den <see cref="SizeType.Percent"/>-Spalten zu.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Die Breite ist nicht endlich oder negativ.</exception>
    public double Width
    {
        get => _breite;
        set
        {
            _breite = Pruefe(value);
            Besitzer?.InvalidateMeasure();
        }
    }
}

/// <summary>Der Stil einer <b>Zeile</b> - taugt in <c>TableLayoutPanel.RowStyles</c>. Die Arten
/// <see cref="SizeType.Absolute"/> (<see cref="Height"/> als feste Höhe), <see cref="SizeType.AutoSize"/> (die höchste Kachel
/// der Zeile) und <see cref="SizeType.Percent"/> (ein Faktor des Restes).</summary>
/// <example>Eine Zeile oben wächst mit dem Bedarf, eine unten teilt sich den Rest:
/// <code>
/// var tafel = new TableLayoutPanel();
/// tafel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
/// tafel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
/// </code></example>
public sealed class RowStyle : TableLayoutStyle
{
    private double _hoehe;

    /// <summary>Eine Zeile mit Standardart und Höhe 0.</summary>
    public RowStyle()
    {
    }

    /// <summary>Eine Zeile mit Art und Höhe.</summary>
    /// <param name="sizeType">Die Art, in der diese Zeile bemessen wird.</param>
    /// <param name="height">Ihre Höhe; die Art <see cref="SizeType.Absolute"/> will sie auch, für die anderen taugt sie nicht.</param>
    public RowStyle(SizeType sizeType, double height = 0)
    {
        // Same order and checks as in ColumnStyle.
        SizeType = sizeType;
        Height = height;
    }

    /// <summary>Wie hoch eine unter <see cref="SizeType.Absolute"/> stehende Zeile im Gitter ist. Wirkt nur unter der Art
    /// <see cref="SizeType.Absolute"/>; <see cref="SizeType.AutoSize"/> misst an der höchsten Kachel der Zeile, der Rest teilt sich
    /// den <see cref="SizeType.Percent"/>-Zeilen zu.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Die Höhe ist nicht endlich oder negativ.</exception>
    public double Height
    {
        get => _hoehe;
        set
        {
            _hoehe = Pruefe(value);
            Besitzer?.InvalidateMeasure();
        }
    }
}

/// <summary>Die Sammlung der Stile einer Reihe <em>oder</em> einer Spalte (WinForms-Maß) - <typeparamref name="T"/> ist
/// <see cref="ColumnStyle"/> oder <see cref="RowStyle"/>. Jede Änderung meldet sich beim besitzenden Panel.</summary>
public sealed class TableLayoutStyleCollection<T> : System.Collections.ObjectModel.Collection<T> where T : TableLayoutStyle
{
    private readonly TableLayoutPanel _besitzer;

    internal TableLayoutStyleCollection(TableLayoutPanel besitzer)
    {
        _besitzer = besitzer;
    }

    /// <summary>Hängt <paramref name="item"/> ein - er wird an dieses Panel gebunden, ein schon eingehängter Stil kommt erst nach
    /// dem Entfernen wieder in die Runde.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="item"/> ist <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException"><paramref name="item"/> gehört schon zu einem TableLayoutPanel.</exception>
    protected override void InsertItem(int index, T item)
    {
        // Haenge runs first, so a null or already owned style throws before the list changes.
        Haenge(item);
        base.InsertItem(index, item);
        // Measure is invalidated only after the list has changed, so the next pass sees the new
        // styles.
        _besitzer.InvalidateMeasure();
    }

    /// <inheritdoc />
    protected override void SetItem(int index, T item)
    {
        // The new style is bound before the old one is released, so a rejected item leaves the old
        // one still owned. Putting a style back into its own slot throws, because it still has
        // this owner.
        Haenge(item);
        this[index].Besitzer = null;
        base.SetItem(index, item);
        _besitzer.InvalidateMeasure();
    }

    /// <inheritdoc />
    protected override void RemoveItem(int index)
    {
        // Clearing the owner lets the removed style join another panel and stops it from
        // invalidating this one.
        this[index].Besitzer = null;
        base.RemoveItem(index);
        _besitzer.InvalidateMeasure();
    }

    /// <inheritdoc />
    protected override void ClearItems()
    {
        // Every style is released before the list empties, because afterwards they can no longer
        // be reached from here.
        foreach (T style in this)
        {
            style.Besitzer = null;
        }

        base.ClearItems();
        _besitzer.InvalidateMeasure();
    }

    /// <summary>
    /// A style belongs to at most one collection at a time. Adding the same style twice to this
    /// collection also throws.
    /// </summary>
    private void Haenge(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Besitzer is not null)
        {
            throw new InvalidOperationException("Der Stil gehört schon zu einem TableLayoutPanel.");
        }

        item.Besitzer = _besitzer;
    }
}

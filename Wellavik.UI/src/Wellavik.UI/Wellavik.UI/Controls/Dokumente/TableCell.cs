namespace Wellavik.UI.Controls.Dokumente;

using Wellavik.UI.Markup;
using Wellavik.UI.Media;

/// <summary>
/// Eine Zelle stellt die Klasse <see cref="TableCell"/> dar; ihr Inhalt
/// sind Blöcke.
/// </summary>
[ContentProperty(nameof(Blocks))]
public class TableCell : WellavikObject
{
    /// <summary>
    /// <see cref="ColumnSpanProperty"/> gibt an, über wie viele
    /// Spalten sich die Zelle erstreckt (1 bis 1000). Standard: 1.
    /// </summary>
    public static readonly WellavikProperty<int> ColumnSpanProperty =
        WellavikProperty.Register<TableCell, int>(nameof(ColumnSpan),
            new PropertyMetadata<int>(1)
            {
                Validierung = n => n >= 1 && n <= 1000,
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });
    /// <summary>
    /// <see cref="RowSpanProperty"/> gibt an, über wie viele
    /// Zeilen sich die Zelle erstreckt (1 bis 100000). Standard: 1.
    /// </summary>
    public static readonly WellavikProperty<int> RowSpanProperty =
        WellavikProperty.Register<TableCell, int>(nameof(RowSpan),
            new PropertyMetadata<int>(1)
            {
                Validierung = n => n >= 1 && n <= 100000,
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });

    /// <summary>
    /// <see cref="PaddingProperty"/> gibt die Füllung an.
    /// Standard: 4.
    /// </summary>
    public static readonly WellavikProperty<Thickness> PaddingProperty =
        WellavikProperty.Register<TableCell, Thickness>(nameof(Padding),
            new PropertyMetadata<Thickness>(new Thickness(4))
            {
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });

    /// <summary>
    /// <see cref="BorderBrushProperty"/> gibt die Farbe des Randes an.
    /// </summary>
    public static readonly WellavikProperty<Brush?> BorderBrushProperty =
        WellavikProperty.Register<TableCell, Brush?>(nameof(BorderBrush),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });
    /// <summary>
    /// <see cref="BorderThicknessProperty"/> gibt die Dicke des Randes an.
    /// Standard: keine.
    /// </summary>
    public static readonly WellavikProperty<Thickness> BorderThicknessProperty =
        WellavikProperty.Register<TableCell, Thickness>(nameof(BorderThickness),
            new PropertyMetadata<Thickness>(default)
            {
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });

    /// <summary>
    /// <see cref="BackgroundProperty"/> gibt den Hintergrund an.
    /// </summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<TableCell, Brush?>(nameof(Background),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((TableCell)o).Melde()
            });
    /// <summary>
    /// <see cref="Blocks"/> gibt die Blöcke der Zelle an.
    /// </summary>
    public BlockCollection Blocks { get; }

    /// <summary>
    /// Die Spalten gibt <see cref="ColumnSpan"/> an.
    /// </summary>
    public int ColumnSpan
    {
        // Only values from 1 to 1000 pass the validation. Without a set value the span is 1.
        get => GetValue(ColumnSpanProperty);
        set => SetValue(ColumnSpanProperty, value);
    }
    /// <summary>
    /// Die Zeilen gibt <see cref="RowSpan"/> an.
    /// </summary>
    public int RowSpan
    {
        // Only values from 1 to 100000 pass the validation. Without a set value the span is 1.
        get => GetValue(RowSpanProperty);
        set => SetValue(RowSpanProperty, value);
    }
    /// <summary>
    /// <see cref="Padding"/> gibt <see cref="PaddingProperty"/> an.
    /// </summary>
    public Thickness Padding
    {
        // Without a set value the padding is Thickness(4).
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }
    /// <summary>
    /// Die Farbe des Randes gibt <see cref="BorderBrush"/> an.
    /// </summary>
    public Brush? BorderBrush
    {
        // Every property of the cell reports its change through Melde, which reaches the document
        // only while the cell belongs to one.
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }
    /// <summary>
    /// Die Dicke des Randes gibt <see cref="BorderThickness"/> an.
    /// </summary>
    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        // The default is default(Thickness), so no border width is given unless it is set.
        set => SetValue(BorderThicknessProperty, value);
    }
    /// <summary>
    /// Der Hintergrund gibt <see cref="Background"/> an.
    /// </summary>
    public Brush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    /// <summary>
    /// Der Besitzer gibt <see cref="Eltern"/> an.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }
    /// <summary>
    /// Eine Zelle erzeugt <see cref="TableCell"/>.
    /// </summary>
    public TableCell()
    {
        // Blocks is created here, and both other constructors chain to this one, so the collection
        // exists before their Add calls.
        Blocks = new(this);
    }

    /// <summary>
    /// Eine Zelle erzeugt <see cref="TableCell"/> mit dem Block
    /// <paramref name="block"/>.
    /// </summary>
    /// <param name="block">Der Block.</param>
    public TableCell(Block block)
    : this()
    {
        Blocks.Add(block);
    }
    /// <summary>
    /// Eine Zelle erzeugt <see cref="TableCell"/> mit den
    /// Blöcken <paramref name="bloecke"/>.
    /// </summary>
    /// <param name="bloecke">Die Blöcke.</param>
    public TableCell(params Block[] bloecke)
    : this()
    {
        // A null array throws before anything is added. The blocks are added in order, and if one
        // Add throws, the blocks added before it stay in the cell.
        ArgumentNullException.ThrowIfNull(bloecke);
        foreach (Block block in bloecke)
        {
            Blocks.Add(block);
        }
    }
    /// <summary>
    /// Meldet die Änderung seiner Tabelle.
    /// </summary>
    private void Melde()
    {
        // Nothing is reported while the cell belongs to no document.
        Dokumente.Dokument(this)?.Melde();
    }
}

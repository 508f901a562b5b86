namespace Wellavik.UI.Controls.Dokumente;

using Wellavik.UI.Markup;
using Wellavik.UI.Media;

/// <summary>
/// Eine Zeile stellt die Klasse <see cref="TableRow"/> dar.
/// </summary>
[ContentProperty(nameof(Cells))]
public class TableRow : WellavikObject
{
    /// <summary>
    /// <see cref="Cells"/> gibt die Zellen der Zeile an.
    /// </summary>
    public TableCellCollection Cells { get; }
    /// <summary>
    /// <see cref="BackgroundProperty"/> gibt den Hintergrund
    /// der Zeile an.
    /// </summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<TableRow, Brush?>(nameof(Background),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => Dokumente.Dokument((TableRow)o)?.Melde()
            });
    /// <summary>
    /// Den Hintergrund der Zeile gibt <see cref="Background"/> an.
    /// </summary>
    public Brush? Background
    {
        // A changed background is reported to the document holding the row. While the row belongs
        // to no document, the change is not reported.
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    /// <summary>
    /// Eine Zeile erzeugt <see cref="TableRow"/>.
    /// </summary>
    public TableRow()
    {
        // The row owns Cells, so every added cell gets the row as Eltern. Creating it here keeps
        // it from ever being null.
        Cells = new(this);
    }
    /// <summary>
    /// Der Besitzer gibt <see cref="Eltern"/> an.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }
}

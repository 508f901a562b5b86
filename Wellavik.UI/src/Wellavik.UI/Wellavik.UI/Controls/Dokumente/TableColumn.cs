namespace Wellavik.UI.Controls.Dokumente;

using Wellavik.UI.Layout;
using Wellavik.UI.Media;

/// <summary>
/// Eine Spalte stellt die Klasse <see cref="TableColumn"/> dar.
/// </summary>
public class TableColumn : WellavikObject
{
    /// <summary>
    /// <see cref="WidthProperty"/> gibt die Breite der Spalte an.
    /// </summary>
    public static readonly WellavikProperty<GridLength> WidthProperty =
        WellavikProperty.Register<TableColumn, GridLength>(nameof(Width),
            new PropertyMetadata<GridLength>(GridLength.Star(1))
            {
                Geaendert = (o, _, _) => ((TableColumn)o).Melde()
            });

    /// <summary>
    /// <see cref="BackgroundProperty"/> gibt den Hintergrund der Spalte an.
    /// </summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<TableColumn, Brush?>(nameof(Background),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((TableColumn)o).Melde()
            });
    /// <summary>
    /// Die Breite der Spalte gibt <see cref="Width"/> an.
    /// </summary>
    public GridLength Width
    {
        // Changes to Width and Background reach the document only through an Eltern that is a
        // Block. A column without a parent, or with a parent of another type, reports nothing.
        get => GetValue(WidthProperty);
        // Without a set value the width is GridLength.Star(1).
        set => SetValue(WidthProperty, value);
    }
    /// <summary>
    /// Der Hintergrund der Spalte gibt <see cref="Background"/> an.
    /// </summary>
    public Brush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    /// <summary>
    /// <see cref="Eltern"/> gibt den Besitzer an.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }
    /// <summary>
    /// Meldet die Änderung seinem Block.
    /// </summary>
    private void Melde()
    {
        (Eltern as Block)?.Melde();
    }
}

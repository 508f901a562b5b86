/*
 * Renders one property as a row with a name column and a PART_Wert border that the grid fills with
 * an editor. A left press sets Grid.SelectedProperty to this row's property, while the look of the
 * selection follows IsSelected, which only Waehle changes. OnApplyTemplate captures the template
 * parts, writes the display name and applies the grid's name column width. It then reports the row
 * to the grid through ZeileBereit.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Eigenschaftszeile im <see cref="PropertyGrid"/>: links der Name,
/// rechts der Rahmen für den Editor des Werts. Den Editor setzt das Raster ein.
/// </summary>
public class PropertyGridRow : Control
{
    /// <summary>
    /// The key is private, so outside code can read IsSelected but only Waehle writes it.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IsSelectedPropertyKey =
        WellavikProperty.RegisterReadOnly<PropertyGridRow, bool>(nameof(IsSelected), new PropertyMetadata<bool>(false));

    /// <summary>Zeigt an, ob gerade diese Zeile markiert ist.</summary>
    public static readonly WellavikProperty<bool> IsSelectedProperty = IsSelectedPropertyKey.Property;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<PropertyGridRow>((_, k) =>
    {
        TextBlock name = k.Teil<TextBlock>("PART_Name", new TextBlock
        {
            Margin = new Thickness(16, 3, 4, 3),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Both name bindings react to IsSelected. Selected rows use the ZeileGewaehltText brush on
        // a ZeileGewaehlt background; other rows use the Text brush with no background.
        k.Binde<Brush?>(name, TextElement.ForegroundProperty,
            r => r.FindResource<Brush>(((PropertyGridRow)r).IsSelected ? ThemeFarben.ZeileGewaehltText : ThemeFarben.Text),
            null, IsSelectedProperty);
        var nameBox = new Border { Child = name };
        k.Binde<Brush?>(nameBox, Border.BackgroundProperty,
            r => ((PropertyGridRow)r).IsSelected ? r.FindResource<Brush>(ThemeFarben.ZeileGewaehlt) : null,
            null, IsSelectedProperty);

        Border wert = k.Teil<Border>("PART_Wert", new Border
        {
            Padding = new Thickness(4, 1, 2, 1),
            BorderThickness = new Thickness(1, 0, 0, 0),
        });
        k.Binde<Brush?>(wert, Border.BorderBrushProperty, r => r.FindResource<Brush>(ThemeFarben.Trennlinie));

        // The name column starts at 140 pixels, and Breite replaces that with the grid's width
        // once the template is applied.
        var spalten = k.Teil<Grid>("PART_Spalten", new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Pixel(140) },
                new ColumnDefinition(),
            },
            Children = { nameBox, wert },
        });
        // Fully qualified because inside this class the name Grid refers to the Grid property.
        Wellavik.UI.Layout.Grid.SetColumn(wert, 1);

        var zeile = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = spalten };
        k.Binde<Brush?>(zeile, Border.BorderBrushProperty, r => r.FindResource<Brush>(ThemeFarben.Trennlinie));
        return zeile;
    });

    static PropertyGridRow()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGridRow), PointerPressedEvent, (s, e) =>
        {
            var row = (PropertyGridRow)s;
            // The handler neither checks nor sets Handled, so the press still reaches other
            // handlers after selecting the row.
            if (e.GeaenderteTaste == ZeigerTasten.Links)
            {
                row.Grid.SelectedProperty = row.Property;
            }
        }, true);
    }

    internal PropertyGridRow(PropertyGrid grid, PropertyGridProperty property, PropertyGridCategory? category)
    {
        Grid = grid;
        Property = property;
        Category = category;
        // Rows don't take focus and register no key handler.
        Focusable = false;
    }

    /// <summary>Raster, zu dem die Zeile gehört.</summary>
    public PropertyGrid Grid { get; }

    /// <summary>Zugehörige Eigenschaftsdefinition.</summary>
    public PropertyGridProperty Property { get; }

    /// <summary>Rubrik, der die Zeile angehört; <c>null</c> ohne Rubrikkopf.</summary>
    public PropertyGridCategory? Category { get; }

    /// <summary>Zeigt an, ob gerade diese Zeile markiert ist.</summary>
    public bool IsSelected => GetValue(IsSelectedProperty);

    /// <summary>Textfeld mit dem Namen der Eigenschaft.</summary>
    public TextBlock? NameElement => _name;

    /// <summary>Rahmen, in den der Editor eingelegt wird.</summary>
    public Border? ValueHost => _wert;

    /// <summary>Der vom Raster erzeugte Editor.</summary>
    public UIElement? Editor { get; internal set; }

    /// <summary>Farbfeld des Farbeditors.</summary>
    public Border? ColorSwatch { get; internal set; }

    /// <summary>Grund des letzten Schreibversuchs, der scheiterte.</summary>
    public string? ErrorMessage { get; internal set; }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        _name = GetTemplateChild<TextBlock>("PART_Name", false);
        _wert = GetTemplateChild<Border>("PART_Wert", false);
        _spalten = GetTemplateChild<Grid>("PART_Spalten", false);
        if (_name is not null)
        {
            _name.Text = Property.DisplayName;
        }
        // _spalten is null until the template is applied, so this call is where the configured
        // width first takes effect.
        Breite(Grid.NameColumnWidth);
        // Called last so that NameElement and ValueHost are already set when the grid handles the
        // new row.
        Grid.ZeileBereit(this);
    }

    internal void Waehle(bool ja)
    {
        SetValue(IsSelectedPropertyKey, ja);
    }

    internal void Breite(double breite)
    {
        if (_spalten is not null)
        {
            // Only the first column changes. For example, a width of 180 makes the name column 180
            // pixels and leaves the value column definition untouched.
            _spalten.ColumnDefinitions[0].Width = GridLength.Pixel(breite);
        }
    }

    private TextBlock? _name;
    private Border? _wert;
    private Grid? _spalten;
}

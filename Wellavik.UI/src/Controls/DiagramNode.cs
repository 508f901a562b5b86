using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
///     Ein Element im Diagramm – beerbt <see cref="ContentControl" />, steht an der Stelle (<see cref="X" />,
///     <see cref="Y" />) im Welt-Maßstab.
/// </summary>
[AblageVorgabe("Content=\"Knoten\"")]
public class DiagramNode : ContentControl
{
    public DiagramNode()
    {
        BorderThickness = new Thickness(1);
        Padding = new Thickness(6, 4, 6, 4);
        Focusable = false;
        Automation.Rolle = AutomationRolle.Listeneintrag;
    }

    /// <summary>Der Automatisierungs-Partner des Knotens.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new DiagramNodeAutomationPeer(this);

    public static readonly WellavikProperty<double> XProperty = Lage(nameof(X));
    public static readonly WellavikProperty<double> YProperty = Lage(nameof(Y));
    private static readonly WellavikPropertyKey<bool> IsSelectedPropertyKey = WellavikProperty.RegisterReadOnly<DiagramNode, bool>(nameof(IsSelected),
        new PropertyMetadata<bool>(false));
    public static readonly WellavikProperty<bool> IsSelectedProperty = IsSelectedPropertyKey.Property;

    /// <summary>
    /// A single static template serves every DiagramNode.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DiagramNode>((_, k) =>
    {
        var border = new Border { Child = ContentControl.Darsteller(k) };
        // An explicit Background wins; otherwise the theme surface brush applies.
        k.Binde(border, Border.BackgroundProperty, c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche), null, BackgroundProperty);
        // An explicit BorderBrush overrides the selection highlight; IsSelectedProperty is listed
        // so the brush is re-evaluated when the selection changes.
        k.Binde(border, Border.BorderBrushProperty,
            c => c.BorderBrush ?? c.FindResource<Brush>(((DiagramNode)c).IsSelected ? ThemeFarben.DiagrammAuswahl : ThemeFarben.Rand), null,
            BorderBrushProperty, IsSelectedProperty);
        k.Binde(border, Border.BorderThicknessProperty, c => c.BorderThickness, null, BorderThicknessProperty);
        // No source property is listed here, and a missing theme resource falls back to a default
        // CornerRadius.
        k.Binde(border, Border.CornerRadiusProperty, c => c.FindResource(ThemeMasse.Eckenradius, new CornerRadius()));

        return border;
    });

    /// <summary>
    ///     Die Lage – in Weltkoordinaten; eine Änderung meldet die Fläche als <see cref="Surface" />.
    /// </summary>
    public double X { get => GetValue(XProperty); set => SetValue(XProperty, value); }
    public double Y { get => GetValue(YProperty); set => SetValue(YProperty, value); }

    /// <summary>Ob der Knoten gewählt ist; gesetzt wird das vom Diagramm.</summary>
    public bool IsSelected => GetValue(IsSelectedProperty);
    /// <summary>
    /// This is the only writer of IsSelected, since the property is registered read-only.
    /// </summary>
    internal void IstGewaehlt(bool ja) => SetValue(IsSelectedPropertyKey, ja);

    /// <summary>Die Fläche, in der der Knoten steht, sonst <c>null</c>.</summary>
    public DiagramSurface? Surface { get; internal set; }

    /// <summary>Umriss in Weltkoordinaten – die Größe, die gerade am <see cref="DesiredSize" /> liegt.</summary>
    public Rect WorldRect => new(X, Y, DesiredSize.Width, DesiredSize.Height);

    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>
    /// Both coordinates start at 0 and reject NaN and infinities; a change notifies the surface
    /// only when the node stands in one.
    /// </summary>
    private static WellavikProperty<double> Lage(string name) =>
        WellavikProperty.Register<DiagramNode, double>(name, new PropertyMetadata<double>(0)
        {
            Validierung = double.IsFinite,
            Geaendert = (o, _, _) => ((DiagramNode)o).Surface?.LageGeaendert()
        });
}

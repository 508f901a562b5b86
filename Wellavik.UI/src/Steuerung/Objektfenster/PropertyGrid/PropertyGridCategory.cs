/*
 * Heads one category in the PropertyGrid and collapses or expands it on a left press anywhere on
 * the control. Each change of IsExpanded calls Grid.KategorieGeklappt. The label text is rewritten
 * only when Beschrifte runs, which happens after the template supplies PART_Text and whenever code
 * in the assembly calls it.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Klappbarer Rubrikkopf im <see cref="PropertyGrid"/>.
/// </summary>
public class PropertyGridCategory : Control
{
    /// <summary><c>true</c>; Umschalter der Rubrik.</summary>
    public static readonly WellavikProperty<bool> IsExpandedProperty = WellavikProperty.Register<PropertyGridCategory, bool>(
        nameof(IsExpanded), new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((PropertyGridCategory)o).Grid.KategorieGeklappt() });

    /// <summary>
    /// Bold text (weight 600) padded by 4 on each side, on the theme's Fenster brush.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<PropertyGridCategory>((_, k) =>
    {
        TextBlock head = k.Teil<TextBlock>("PART_Text", new TextBlock { FontWeight = 600 });
        var box = new Border { Padding = new Thickness(4, 4, 4, 4), Child = head };
        k.Binde<Brush?>(box, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Fenster));
        return box;
    });

    static PropertyGridCategory()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGridCategory), PointerPressedEvent, (s, e) =>
        {
            var cat = (PropertyGridCategory)s;
            // Unlike Expander there is no hit test on a header part: any left press on the control
            // toggles it, unless the press is already handled.
            if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
            {
                return;
            }
            cat.IsExpanded = !cat.IsExpanded;
            e.Handled = true;
        }, false);
    }

    internal PropertyGridCategory(PropertyGrid grid, string name)
    {
        Grid = grid;
        Header = name;
        // The category takes no focus and has no key handler, so only the pointer toggles it.
        Focusable = false;
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <summary>Raster, zu dem die Rubrik gehört.</summary>
    public PropertyGrid Grid { get; }

    /// <summary>Rubrikname als Text.</summary>
    public string Header { get; }

    /// <summary>Aufgeklappt oder zugeklappt; <c>true</c> Standard.</summary>
    public bool IsExpanded { get => GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

    /// <summary>Beschriftet die Rubrik nach dem aufgeklappten Zustand neu.</summary>
    internal void Beschrifte()
    {
        if (_text is not null)
        {
            // Prefixes a down or right arrow by state; expanded with Header "Layout" gives "▾
            // Layout".
            _text.Text = (IsExpanded ? "▾ " : "▸ ") + Header;
        }
    }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new PropertyGridCategoryAutomationPeer(this);

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        // Captured here because _text is null until the template is applied, and Beschrifte does
        // nothing while it is null.
        _text = GetTemplateChild<TextBlock>("PART_Text", false);
        Beschrifte();
    }

    private TextBlock? _text;
}

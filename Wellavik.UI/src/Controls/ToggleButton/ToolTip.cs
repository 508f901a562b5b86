using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Tooltip <c>&lt;ToolTip/&gt;</c> — eine Karte um den Inhalt, nicht fokussierbar und für
/// Treffertests unsichtbar. <c>Background</c>, <c>BorderBrush</c>, <c>BorderThickness</c> und
/// <c>CornerRadius</c> gehen an die Karte.
/// </summary>
public class ToolTip : ContentControl
{
    static ToolTip()
    {
        Standard = ControlTemplate.Fuer<ToolTip>((_, k) =>
        {
            // The card's look comes from the control's own properties, bound below, so setting
            // them on the ToolTip styles the card.
            Border wirt = new Border { Child = Darsteller(k) };
            k.Binde(wirt, Border.BackgroundProperty, Control.BackgroundProperty, null);
            k.Binde(wirt, Border.BorderBrushProperty, Control.BorderBrushProperty, null);
            k.Binde(wirt, Border.BorderThicknessProperty, Control.BorderThicknessProperty, null);
            k.Binde(wirt, Border.CornerRadiusProperty, Control.CornerRadiusProperty, null);
            return wirt;
        });
        // A tooltip never takes keyboard focus.
        UIElement.FocusableProperty.OverrideMetadata(typeof(ToolTip), false);
        // It is invisible to hit tests, so pointer input passes through to what lies beneath it.
        Visual.IsHitTestVisibleProperty.OverrideMetadata(typeof(ToolTip), false);
        Control.PaddingProperty.OverrideMetadata(typeof(ToolTip), new Thickness(8d, 5d, 8d, 7d));
    }

    /// <summary><c>AutomationControlType.ToolTip</c>.</summary>
    public ToolTip()
    {
        Automation.Rolle = AutomationRolle.QuickInfo;
    }

    /// <summary>Die Standardvorlage: eine Karte um den Inhalt.</summary>
    private static readonly ControlTemplate Standard;

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;
}

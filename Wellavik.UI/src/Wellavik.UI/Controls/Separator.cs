using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die schlichte Trennlinie fertiger Steuerungen — im <see cref="MenuBase"/>
/// zwischen den Gruppen der Einträge: eine haarfeine Leiste in der
/// Hintergrund- oder sonst der Vordergrundfarbe, mit Luft nach oben und unten.
/// </summary>
public class Separator : Control
{
    public Separator()
    {
        SetValue(FocusableProperty, false, Vorrang.System);
        SetValue(PaddingProperty, new Thickness(0, 4, 0, 4), Vorrang.System);
        Automation.Rolle = AutomationRolle.Trennlinie;
    }

    protected override ControlTemplate StandardVorlage => Standard;

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<Separator>((_, k) =>
        {
            // A line one unit high; its width comes from the layout.
            var linie = new Border { Height = 1 };
            // It uses Background, or Foreground while Background is null. Both properties are
            // watched, so a change to either repaints the line.
            k.Binde<Brush>(linie, Border.BackgroundProperty,
                c => c.Background ?? c.Foreground,
                null, Control.BackgroundProperty, TextElement.ForegroundProperty);
            // The padding becomes the line's margin: by default 4 above and 4 below, with no side
            // inset.
            k.Binde(linie, FrameworkElement.MarginProperty, Control.PaddingProperty);
            return linie;
        });
}

/*
 * Lays out a header above a bordered content area and keeps the box itself out of keyboard focus
 * and tab order. The static constructor creates the shared default template from Aufbau and
 * overrides the focus metadata before any instance exists.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

public class GroupBox : HeaderedContentControl
{
    private static readonly ControlTemplate Standard;

    static GroupBox()
    {
        Standard = ControlTemplate.Fuer<GroupBox>((_, k) => Aufbau(k));
        // Overriding the metadata for the type makes false the default for every GroupBox, so the
        // box is not a focus or tab stop unless set otherwise.
        FocusableProperty.OverrideMetadata(typeof(GroupBox), false);
        IsTabStopProperty.OverrideMetadata(typeof(GroupBox), false);
    }

    public GroupBox()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new GroupBoxAutomationPeer(this);

    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>
    /// Aufbau is public and static and needs only the template context, and a null k throws
    /// ArgumentNullException. The header is docked at the top with 4 pixels of space below it, and
    /// the content presenter sits inside a Border.
    /// </summary>
    public static DockPanel Aufbau(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);

        ContentPresenter kopf = HeaderedContentControl.Kopfdarsteller(k);
        kopf.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(kopf, Dock.Top);

        Border rahmen = new() { Child = ContentControl.Darsteller(k) };
        // Binding the Border to the control's background, border brush, thickness and corner
        // radius lets these settings on the GroupBox style the frame around the content but not
        // the header.
        k.Binde(rahmen, Border.BackgroundProperty, Control.BackgroundProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, Control.BorderBrushProperty);
        k.Binde(rahmen, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        k.Binde(rahmen, Border.CornerRadiusProperty, Control.CornerRadiusProperty);

        return new DockPanel { Children = { kopf, rahmen } };
    }
}

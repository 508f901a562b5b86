/*
 * Shows a color as a swatch on a drop-down button, and its flyout holds the content that Baue
 * builds from the same template context. The picker takes its color state from ColorView. The
 * inner Farbknopf keeps a reference back to the picker and supplies its own automation peer.
 */
using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Farbe wählen: ein Knopf mit dem Farbfeld, aufgeklappt zeigt sich der Farbdialog.
/// </summary>
[DefaultEvent(nameof(ColorChanged))]
[AblageVorgabe("Color=\"#0078D4\"")]
public class ColorPicker : ColorView
{
    public ColorPicker()
    {
        // The control itself gets the role Keine, while the button part made by the template
        // carries the ColorPickerAutomationPeer.
        Automation.Rolle = AutomationRolle.Keine;
    }

    protected override ControlTemplate? StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer()
        => new UIElementAutomationPeer(this);

    /// <summary>
    /// Das Wort zur Farbe.
    /// </summary>
    internal string Wertetext() => Farbpalette.Beschreibung(Color);

    /// <summary>
    /// The template is built once and shared by the type, and each application registers the swatch
    /// and the button as named parts.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ColorPicker>((w, k) =>
    {
        Farbfeld feld = k.Teil("PART_Farbfeld", new Farbfeld
        { Width = 32, Height = 20, VerticalAlignment = VerticalAlignment.Center });
        feld.Automation.Name = Standardtexte.Text(Standardtext.Farbe);

        Border flyout = new() { Width = 340, Padding = new Thickness(8), Child = Baue(w, k) };
        return k.Teil("PART_Knopf", new Farbknopf(w) { Content = feld, Flyout = flyout });
    });
}

/// <summary>Der Knopf des Waehlers.</summary>
internal sealed class Farbknopf(ColorPicker waehler) : DropDownButton
{
    public ColorPicker Waehler { get; } = waehler;

    protected override AutomationPeer OnCreateAutomationPeer()
        => new ColorPickerAutomationPeer(this);
}

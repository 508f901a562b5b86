using Wellavik.UI.Automation;

// Das Kästchen: `ToggleButton` als Untertyp (WPF `CheckBox`)
namespace Wellavik.UI.Controls;

/// <summary>
/// Kästchen: <see cref="ToggleButton"/> als Untertyp — WPF
/// `System.Windows.Controls.CheckBox : ToggleButton`. Erbt Zustand und Wechselzyklus und meldet sich
/// der Automation als <see cref="AutomationRolle.Kontrollkaestchen"/> statt als Umschaltfläche.</summary>
public class CheckBox : ToggleButton
{
    public CheckBox()
    {
        // Runs after the ToggleButton constructor, so this role replaces Umschaltflaeche; the
        // Umschalten action stays.
        Automation.Rolle = AutomationRolle.Kontrollkaestchen;
    }
}

using System.ComponentModel;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>Ein Teilknopf mit Eingedrückt-Zustand; das Klicken wendet ihn um.</summary>
[DefaultEvent(nameof(IsCheckedChanged))]
public class ToggleSplitButton : SplitButton
{
    /// <summary>Gibt an, ob der Teilknopf gerade eingedrückt ist.</summary>
    public static readonly WellavikProperty<bool> IsCheckedProperty =
        WellavikProperty.Register<ToggleSplitButton, bool>(nameof(IsChecked), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, _) => ((ToggleSplitButton)o).IsCheckedChanged?.Invoke(o, System.EventArgs.Empty),
        });

    /// <summary>Gibt an, ob der Teilknopf gerade eingedrückt ist.</summary>
    public bool IsChecked { get => GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

    /// <summary>Wird gemeldet, nachdem der Eingedrückt-Zustand gewechselt hat.</summary>
    public event System.EventHandler? IsCheckedChanged;

    /// <summary>Legt das UI-Automation-Gegenstück für den Umstellteilknopf an.</summary>
    protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Automation.Peers.ToggleSplitButtonAutomationPeer(this);

    /// <summary>Wendet den Eingedrückt-Zustand um und meldet danach den Klick.</summary>
    protected override void OnClick()
    {
        // The state flips before Click is raised, so Click handlers already read the new value.
        // IsCheckedChanged is reported before Click.
        IsChecked = !IsChecked;
        base.OnClick();
    }
}

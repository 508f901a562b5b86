using Wellavik.UI.Automation;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Statusleiste am unteren Fensterrand: ihre Einträge stehen auf einem <see cref="StatusBarPanel"/>,
/// Einträge ohne eigenes Element in einem <see cref="StatusBarItem"/>.
/// </summary>
public class StatusBar : ItemsControl
{
    /// <summary>Stil der Trenner in der Leiste.</summary>
    public static readonly RessourcenSchluessel<Style> SeparatorStyleKey = new("StatusBar.Separator");

    /// <summary>Die Platzierung der Einträge: ein <see cref="StatusBarPanel"/>.</summary>
    private static readonly ItemsPanelTemplate LeistenPanel = new(() => new StatusBarPanel());

    public StatusBar()
    {
        ItemsPanel = LeistenPanel;
        Automation.Rolle = AutomationRolle.Statusleiste;
    }

    protected override UIElement GetContainerForItemOverride() => new StatusBarItem();

    /// <summary>Weist einem Trenner der Leiste den Stil unter <see cref="SeparatorStyleKey"/> zu.</summary>
    internal void Trennerstil(Separator trenner)
    {
        Style? ziel = this.FindResource(SeparatorStyleKey);
        if (!ReferenceEquals(trenner.GetValue(FrameworkElement.StyleProperty), ziel))
            trenner.SetValue(FrameworkElement.StyleProperty, ziel, Vorrang.Vorlage);
    }
}

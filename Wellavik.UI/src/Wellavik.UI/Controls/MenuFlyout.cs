using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Eine Schwimmfläche mit einer Liste von <see cref="MenuFlyoutItem"/>s; ein Klick auf einen Eintrag schließt
/// sie. Ohne Einträge wird nichts geöffnet.</summary>
public class MenuFlyout : FlyoutBase
{
    private StackPanel? _liste;

    /// <summary>Die Einträge in Reihenfolge.</summary>
    public List<MenuFlyoutItem> Items { get; } = [];

    /// <summary>Stellt die Einträge untereinander; die Liste wird bei jedem Öffnen neu belegt.</summary>
    protected override UIElement? ErzeugeInhalt()
    {
        if (Items.Count == 0) return null;
        if (_liste is null)
        {
            _liste = new StackPanel();
            _liste.AddHandler<RoutedEventArgs>(MenuItem.ClickEvent, (_, _) => Hide());
        }
        _liste.Children.Clear();
        foreach (MenuFlyoutItem eintrag in Items) _liste.Children.Add(eintrag);
        return _liste;
    }
}

/// <summary>Ein Eintrag eines <see cref="MenuFlyout"/>: ein <see cref="MenuItem"/> ohne Untermenü, dessen
/// <see cref="Text"/> die Kopfzeile ist.</summary>
public class MenuFlyoutItem : MenuItem
{
    /// <summary>Der Text des Eintrags, gleichbedeutend mit einer Kopfzeile aus Text.</summary>
    public string Text
    {
        get => Header as string ?? "";
        set => Header = value;
    }
}

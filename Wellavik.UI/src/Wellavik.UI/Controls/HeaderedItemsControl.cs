using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die gemeinsame Basis von Sammel-Steuerungen mit einem Kopf: der schlichte
/// Kopf — Text oder beliebiges Element — mit seiner eigenen Darstellung.
/// </summary>
public class HeaderedItemsControl : ItemsControl
{
    /// <summary>Die Beschriftung über den Einträgen.</summary>
    public static readonly WellavikProperty<object> HeaderProperty =
        WellavikProperty.Register<HeaderedItemsControl, object>(nameof(Header),
            new PropertyMetadata<object>(null)
            {
                Geaendert = (o, _, neu) => ((HeaderedItemsControl)o).OnHeaderChanged(neu),
            });

    /// <summary>Die Darstellung des Kopfes — ohne gesetzte bleibt es die
    /// schlichte Beschriftung.</summary>
    public static readonly WellavikProperty<DataTemplate> HeaderTemplateProperty =
        WellavikProperty.Register<HeaderedItemsControl, DataTemplate>(nameof(HeaderTemplate), null);

    public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public DataTemplate HeaderTemplate { get => GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }

    /// <summary>Ein Text als Beschriftung wird zugleich der Name des Fertigen.</summary>
    protected virtual void OnHeaderChanged(object neu)
    {
        // Only a string header sets the automation name. An element header leaves the current name
        // as it was, and so does setting the header back to null.
        if (neu is string text) Automation.Name = text;
    }
}

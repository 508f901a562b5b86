namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Eintrag einer <see cref="StatusBar"/>; mit <see cref="Spring"/> nimmt er die freie Breite der Leiste.
/// </summary>
public class StatusBarItem : ContentControl
{
    public static readonly WellavikProperty<bool> SpringProperty =
        WellavikProperty.Register<StatusBarItem, bool>(nameof(Spring), new PropertyMetadata<bool>(false)
        {
            // die Breiten verteilt das Panel der Leiste
            Geaendert = static (o, _, _) => ((o as UIElement)?.VisualParent as UIElement)?.InvalidateMeasure()
        });

    /// <summary>Ob der Eintrag die freie Breite der Leiste (zu gleichen Teilen mit den anderen) bekommt.</summary>
    public bool Spring
    {
        get => GetValue(SpringProperty);
        set => SetValue(SpringProperty, value);
    }
}

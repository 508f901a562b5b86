/*
 * Attaches a DirectionalNavigation setting to any UIElement, defaulting to None, with a getter and
 * setter that throw on a null element before touching the value.
 */
namespace Wellavik.UI.Eingabe;

/// <summary>
/// Einstellungen für die Tastaturnavigation, angehängt als Eigenschaft.
/// </summary>
public static class KeyboardNavigation
{
    /// <summary>
    /// The validation accepts a mode only when its underlying byte value is 5 or less, so a cast
    /// integer above that fails the check.
    /// </summary>
    public static readonly WellavikProperty<KeyboardNavigationMode> DirectionalNavigationProperty =
        WellavikProperty.RegisterAttached<UIElement, KeyboardNavigationMode>(
            "DirectionalNavigation",
            new PropertyMetadata<KeyboardNavigationMode>(KeyboardNavigationMode.None)
            {
                Validierung = static m => (byte)m <= 5
            });

    public static KeyboardNavigationMode GetDirectionalNavigation(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(DirectionalNavigationProperty);
    }

    public static void SetDirectionalNavigation(UIElement element, KeyboardNavigationMode modus)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(DirectionalNavigationProperty, modus);
    }
}

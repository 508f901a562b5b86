/*
 * Defines an attached, inherited bool flag for reduced motion on UI elements, with static get and
 * set accessors. Changing the flag invalidates the arrangement of the element it changes on.
 */
namespace Wellavik.UI.Animation
{
    /// <summary>
    /// Reduzierte Bewegung. Die Eigenschaft vererbt sich an die Kinder; eine Änderung ordnet das Element neu an.
    /// </summary>
    public static class Bewegung
    {
        /// <summary>
        /// The default is false. Because Inherits is true, a value set on an element applies to its
        /// descendants unless they set their own. The change callback ignores objects that are not
        /// UIElement.
        /// </summary>
        public static readonly WellavikProperty<bool> ReduziertProperty =
            WellavikProperty.RegisterAttached<UIElement, bool>(
                "Reduziert", new PropertyMetadata<bool>(false)
                {
                    Inherits = true,
                    Geaendert = (o, _, _) =>
                    {
                        (o as UIElement)?.InvalidateArrange();
                    },
                });

        public static bool GetReduziert(UIElement element)
        {
            ArgumentNullException.ThrowIfNull(element);
            return element.GetValue(ReduziertProperty);
        }

        public static void SetReduziert(UIElement element, bool reduziert)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(ReduziertProperty, reduziert);
        }
    }
}

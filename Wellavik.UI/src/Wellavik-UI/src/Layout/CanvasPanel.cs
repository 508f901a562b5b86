/*
 * Positions each child at fixed coordinates taken from the attached Left, Top, Right and Bottom
 * properties, which AnchorPanel also reads for its anchored children. Measuring gives every child
 * unlimited space while the panel itself reports a zero size, so it never claims room from its own
 * parent. Arranging then gives each child exactly its desired size at the resolved position.
 */
#nullable enable

using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Layout
{
    /// <summary>
    /// Ordnet ihre Kinder an festen Koordinaten an. Left hat Vorrang vor Right, Top vor Bottom;
    /// fehlt beides, liegt das Kind bei 0. Jedes Kind erhält seine gewünschte Größe, das Panel
    /// selbst verlangt keinen Platz.
    /// </summary>
    public class Canvas : Panel
    {
        /// <summary>
        /// All four default to NaN, meaning unset; validation admits NaN or any finite value, so
        /// negative offsets are allowed but infinities are not.
        /// </summary>
        public static readonly WellavikProperty<double> LeftProperty = Lage("Left");
        public static readonly WellavikProperty<double> TopProperty = Lage("Top");
        public static readonly WellavikProperty<double> RightProperty = Lage("Right");
        public static readonly WellavikProperty<double> BottomProperty = Lage("Bottom");

        private static WellavikProperty<double> Lage(string name) =>
            WellavikProperty.RegisterAttached<Canvas, double>(
                name,
                new PropertyMetadata<double>(double.NaN)
                {
                    Validierung = wert => double.IsNaN(wert) || double.IsFinite(wert),
                    Geaendert = (o, _, _) => ElternNeuAnordnen(o)
                });

        public static double GetLeft(UIElement element) => Lies(element, LeftProperty);
        public static void SetLeft(UIElement element, double wert) => Setze(element, LeftProperty, wert);

        public static double GetTop(UIElement element) => Lies(element, TopProperty);
        public static void SetTop(UIElement element, double wert) => Setze(element, TopProperty, wert);

        public static double GetRight(UIElement element) => Lies(element, RightProperty);
        public static void SetRight(UIElement element, double wert) => Setze(element, RightProperty, wert);

        public static double GetBottom(UIElement element) => Lies(element, BottomProperty);
        public static void SetBottom(UIElement element, double wert) => Setze(element, BottomProperty, wert);

        /// <summary>
        /// Shared by every getter and setter, so each one rejects a null element with
        /// ArgumentNullException before touching the property.
        /// </summary>
        private static double Lies(UIElement element, WellavikProperty<double> eigenschaft)
        {
            ArgumentNullException.ThrowIfNull(element);
            return element.GetValue(eigenschaft);
        }

        private static void Setze(UIElement element, WellavikProperty<double> eigenschaft, double wert)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(eigenschaft, wert);
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            using var kinder = NimmKinderStand();

            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is UIElement kind)
                {
                    kind.Measure(Size.Unendlich);
                }
            }

            // A zero desired size, so children may extend beyond the panel without enlarging it.
            return default;
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            using var kinder = NimmKinderStand();

            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }

                var gemessen = kind.DesiredSize;
                var links = GetLeft(kind);
                var oben = GetTop(kind);
                var rechts = GetRight(kind);
                var unten = GetBottom(kind);

                // Left wins over Right; with only Right set, the child's right edge sits Right
                // units inside the panel, e.g. width 300, Right 20 and desired width 80 give x =
                // 200, and with neither set x is 0.
                var x = !double.IsNaN(links) ? links
                    : !double.IsNaN(rechts) ? endgroesse.Width - rechts - gemessen.Width
                    : 0;

                // Vertical placement mirrors the horizontal one, with Top taking precedence over
                // Bottom.
                var y = !double.IsNaN(oben) ? oben
                    : !double.IsNaN(unten) ? endgroesse.Height - unten - gemessen.Height
                    : 0;

                // The child always gets its desired size, so setting both Left and Right (or Top
                // and Bottom) never stretches it.
                kind.Arrange(new Rect(x, y, gemessen.Width, gemessen.Height));
            }

            return endgroesse;
        }
    }
}

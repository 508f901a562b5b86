/*
 * Stores a validation message and an error flag as attached read-only properties on any
 * WellavikObject. Setze writes or clears both together, and the Get methods read them.
 */
namespace Wellavik.UI.Bindung {
    /// <summary>
    /// Haelt angehaengte Validierungsergebnisse auf einem <see cref="WellavikObject"/> fest.
    /// </summary>
    public sealed class Validation {
        /// <summary>
        /// The keys stay private, so other code can read the properties but only Setze writes them.
        /// </summary>
        private static readonly WellavikPropertyKey<string> FehlerKey =
            WellavikProperty.RegisterAttachedReadOnly<Validation, string>("Fehler", null);
        private static readonly WellavikPropertyKey<bool> HasErrorKey =
            WellavikProperty.RegisterAttachedReadOnly<Validation, bool>("HasError", null);

        public static readonly WellavikProperty<string> FehlerProperty = FehlerKey.Property;
        public static readonly WellavikProperty<bool> HasErrorProperty = HasErrorKey.Property;

        // Nicht instanzierbar; die Klasse dient nur als Besitzer der angehaengten Eigenschaften.
        private Validation() {
        }

        public static string GetFehler(WellavikObject o) { return o.GetValue<string>(FehlerProperty); }
        public static bool GetHasError(WellavikObject o) { return o.GetValue<bool>(HasErrorProperty); }

        /// <summary>
        /// A null message clears both values back to their defaults rather than storing null and
        /// false.
        /// </summary>
        internal static void Setze(WellavikObject ziel, string fehler) {
            if (fehler == null) {
                ziel.ClearValue<string>(FehlerKey);
                ziel.ClearValue<bool>(HasErrorKey);
                return;
            }
            ziel.SetValue<string>(FehlerKey, fehler);
            ziel.SetValue<bool>(HasErrorKey, true);
        }
    }
}

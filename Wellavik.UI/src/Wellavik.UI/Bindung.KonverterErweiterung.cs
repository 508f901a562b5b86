using System;

namespace Wellavik.UI.Bindung {
    /// <summary>
    /// Haengt einen <see cref="IValueConverter{TWert,TZiel}"/> an einen Pfad. Der Konverter umhuellt
    /// den Pfad; der urspruengliche Pfad bleibt unveraendert wiederverwendbar.
    /// </summary>
    public static class KonverterErweiterung {

        /// <summary>Verkettet einen Konverter hinter einen Pfad: der Wert wird beim Lesen umgeformt, die Rueckrichtung ueber <see cref="IValueConverter{TWert, TZiel}.ConvertBack"/>.</summary>
        public static IBindingPath<TQuelle, TZiel> Mit<TQuelle, TWert, TZiel>(this IBindingPath<TQuelle, TWert> pfad, IValueConverter<TWert, TZiel> konverter) {
            if (pfad == null) {
                throw new ArgumentNullException(nameof(pfad));
            }
            if (konverter == null) {
                throw new ArgumentNullException(nameof(konverter));
            }
            return new Konvertiert<TQuelle, TWert, TZiel>(pfad, konverter);
        }

        // Haengt einen Konverter hinter einen Pfad. Lesen und Schreiben gehen durch den Konverter; das
        // Abo meldet Quellaenderungen unveraendert weiter – der Konverter aendert den Zeitpunkt der
        // Aenderung nicht, nur den Wert, der dann gelesen wird.
        /// <summary>Haengt einen Konverter hinter den Pfad, wie <see cref="KonverterErweiterung.Mit{TQuelle, TWert, TZiel}"/>.</summary>
        private sealed class Konvertiert<TQuelle, TWert, TZiel> : IBindingPath<TQuelle, TZiel>, IPfadText {
            private readonly IBindingPath<TQuelle, TWert> _pfad;
            private readonly IValueConverter<TWert, TZiel> _konverter;

            public Konvertiert(IBindingPath<TQuelle, TWert> pfad, IValueConverter<TWert, TZiel> konverter) {
                _pfad = pfad;
                _konverter = konverter;
            }

            public bool TryGet(TQuelle quelle, out TZiel wert) {
                // Convert only runs on a successful read. A failed read stays failed, so the
                // binding's fallback still applies.
                if (_pfad.TryGet(quelle, out var roh)) {
                    wert = _konverter.Convert(roh);
                    return true;
                }
                wert = default;
                return false;
            }

            /// <summary>
            /// Nests the inner path's text, so a chain of converters stays readable.
            /// </summary>
            public string PfadText { get { return "Konverter(" + BindingPath.TextVon(_pfad) + ", " + _konverter.GetType().Name + ")"; } }

            public bool TrySet(TQuelle quelle, TZiel wert) {
                // ConvertBack runs before the inner TrySet and regardless of its outcome. Its
                // exceptions reach the caller unchanged.
                return _pfad.TrySet(quelle, _konverter.ConvertBack(wert));
            }

            public IDisposable Abonniere(TQuelle quelle, Action geaendert) {
                // The converter does not change when changes happen, so the inner subscription is
                // passed through as is.
                return _pfad.Abonniere(quelle, geaendert);
            }
        }
    }
}

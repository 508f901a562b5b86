using Wellavik.UI.Controls;

namespace Wellavik.UI.Themes;
internal static partial class FluentVorlagen
{
    private enum Zustand : byte
    {
        /// <summary>
        /// Zeigt an, dass die Taste nicht gedrückt ist und der Mauszeiger nicht über der Taste steht.
        /// </summary>
        Normal,
        /// <summary>
        /// Zeigt an, dass der Mauszeiger über der Taste steht.
        /// </summary>
        Ueber,
        /// <summary>
        /// Zeigt an, dass die Taste gedrückt ist.
        /// </summary>
        Gedrueckt,
        /// <summary>
        /// Zeigt an, dass die Taste deaktiviert ist.
        /// </summary>
        Aus,
        /// <summary>
        /// Zeigt an, dass die Taste ausgewählt ist.
        /// </summary>
        Ausgewaehlt
    }

    private readonly record struct SymbolDaten(Wellavik.UI.Media.PathGeometry Daten, RessourcenSchluessel<Wellavik.UI.Media.Brush> Farbe, Standardtext Name);
}

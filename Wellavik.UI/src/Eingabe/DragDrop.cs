using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Startet Ziehvorgänge mit einem <see cref="DataObject"/>.
/// </summary>
public static class DragDrop
{
    /// <summary>Schwelle, ab der ein Ziehen beginnt.</summary>
    public const double Schwelle = 4.0;

    /// <summary>
    /// Beginnt einen Ziehvorgang von <paramref name="quelle"/> aus; <c>null</c>, wenn das Element
    /// keiner Eingabeverwaltung angehört.
    /// </summary>
    public static ZiehVorgang? DoDragDrop(UIElement quelle, DataObject daten, DragDropEffects erlaubt, UIElement? abbild = null)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(daten);
        quelle.PruefeZugriff();
        var verwaltung = EingabeVerwaltung.Von(quelle);
        return verwaltung?.BeginneZiehen(quelle, daten, erlaubt & DragDropEffects.All, abbild);
    }
}

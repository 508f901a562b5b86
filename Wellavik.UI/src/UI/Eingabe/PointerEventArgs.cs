using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Vorlage für <see cref="RoutedEvent"/>e, die auslösen, wenn ein Zeiger etwas tut.
/// </summary>
public class PointerEventArgs : RoutedEventArgs
{
    /// <inheritdoc cref="RoutedEventArgs(RoutedEvent)"/>
    public PointerEventArgs(RoutedEvent routedEvent)
        : base(routedEvent)
    { }

    /// <summary>Die Kennung des Zeigers.</summary>
    public uint ZeigerId { get; internal set; }

    /// <summary>Die Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; internal set; }

    /// <summary>
    /// Der Punkt im Fenster, an dem der Zeiger gerade steht, in Geräteeinheiten.
    /// </summary>
    /// <remarks>
    /// Den Punkt in einem einzelnen Element gibt <see cref="PositionIn(Visual)"/>.
    /// </remarks>
    public Point Position { get; internal set; }

    /// <summary>Welche Zeigertasten gerade gedrückt sind, <i>nachdem</i> das Ereignis eingetroffen ist.</summary>
    public ZeigerTasten Tasten { get; internal set; }

    /// <summary>Die Zeigertaste, um die es in <i>diesem</i> Ereignis geht.</summary>
    /// <remarks>Steht hier nichts, ist das Aufkommen keines, dem eine Taste zugrunde liegt, etwa das Umherfahren des
    /// Zeigers.</remarks>
    public ZeigerTasten GeaenderteTaste { get; internal set; }

    /// <summary>Der Druck der Berührung, 0.0 bis 1.0.</summary>
    public float Druck { get; internal set; }

    /// <summary>Die gedrückten Zusatztasten zur Zeit des Ereignisses.</summary>
    public ModifierKeys Modifikatoren { get; internal set; }

    /// <summary>Die Zeit des Ereignisses in Millisekunden. 0, wenn das Ereignis ohne sie gemacht wurde, ein Test etwa.</summary>
    public long Zeit { get; internal set; }

    /// <summary>
    /// Der Punkt des Zeigers in den Einheiten von <paramref name="element"/>.
    /// </summary>
    /// <remarks>Die Transformationen von <paramref name="element"/> bis hinauf zum Fenster werden zusammengesetzt und
    /// umgekehrt auf <see cref="Position"/> angewandt.</remarks>
    /// <returns>Der Punkt, oder (<see cref="double.NaN"/>, <see cref="double.NaN"/>), falls die Transformation von
    /// <paramref name="element"/> nicht invertierbar ist.</returns>
    public Point PositionIn(Visual element)
    {
        // The loop below treats null as the end of the parent chain. Without this check, a null
        // element would silently yield Position unchanged.
        ArgumentNullException.ThrowIfNull(element);
        Matrix aus = Matrix.Identity;
        // The walk stops after 1024 elements, counting the element itself, so a cycle in
        // VisualParent cannot loop forever. Ancestors beyond that depth are not included.
        for (int i = 0; element is not null && i++ < 1024; element = element.VisualParent)
        {
            // The product grows from the element outward: the element's own transform first, then
            // each parent's in turn.
            aus *= element.LokalZuEltern;
        }
        // The inverse of the combined transform maps the window Position into element units. A
        // singular matrix, such as a scale of 0, gives a NaN point instead of throwing.
        return aus is var m && m.TryInvert(out Matrix innen) ? innen.Transform(Position) : new Point(double.NaN, double.NaN);
    }

    /// <summary>Übernimmt die einzelnen Felder aus einem Ereignis.</summary>
    internal void Uebernimm(in EingabeEreignis e)
    {
        // Every property declared in this class is overwritten, so a reused instance keeps none of
        // these values from an earlier event.
        ZeigerId = e.ZeigerId;
        ZeigerArt = e.ZeigerArt;
        Position = e.Position;
        Tasten = e.Tasten;
        GeaenderteTaste = e.GeaenderteTaste;
        Druck = e.Druck;
        Modifikatoren = e.Modifikatoren;
        Zeit = e.Zeit;
    }
}

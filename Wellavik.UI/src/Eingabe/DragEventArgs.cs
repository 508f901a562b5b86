using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Ereignisdaten für Ziehen und Ablegen.</summary>
public sealed class DragEventArgs : RoutedEventArgs
{
    /// <inheritdoc/>
    internal DragEventArgs(RoutedEvent ereignis, DataObject daten, DragDropEffects erlaubt,
        DragDropEffects wirkung, Point lage, ModifierKeys tasten) : base(ereignis)
    {
        (Data, AllowedEffects, Effects, Position, Modifikatoren) = (daten, erlaubt, wirkung, lage, tasten);
    }

    /// <summary>Die gezogenen Daten.</summary>
    public DataObject Data { get; }

    /// <summary>Welche Wirkungen die Quelle erlaubt.</summary>
    public DragDropEffects AllowedEffects { get; }

    /// <summary>Die Wirkung, die das Ziel meldet.</summary>
    public DragDropEffects Effects { get; set; }

    /// <summary>Die gedrückten Wandlungstasten.</summary>
    public ModifierKeys Modifikatoren { get; }

    /// <summary>Die Zeigerposition.</summary>
    public Point Position { get; }

    /// <summary>Die Zeigerposition im Koordinatenraum von <paramref name="element"/>.</summary>
    public Point GetPosition(Visual element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var trans = Matrix.Identity;
        int schritte = 0;
        Matrix um;
        for (Visual? v = element; v is not null && schritte < Visual.MaxBaumTiefe; v = v.VisualParent, schritte++)
        {
            trans *= v.LokalZuEltern;
        }
        if (!trans.TryInvert(out um))
        {
            return new Point(double.NaN, double.NaN);
        }
        return um.Transform(Position);
    }
}

using System.Collections.Generic;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Die aufgezeichneten Punkte eines Strichs, in der Reihenfolge der Aufzeichnung.
/// </summary>
public sealed class StylusPointCollection : List<StylusPoint>
{
    /// <summary>Leer anlegen.</summary>
    public StylusPointCollection()
    {
    }

    /// <summary>Aus einer Folge von Punkten.</summary>
    public StylusPointCollection(IEnumerable<StylusPoint> punkte) : base(punkte)
    {
    }
}

namespace Wellavik.UI.Controls.Dokumente;

using System.Linq;

/// <summary>
/// Die Hilfsmethoden hier dienen dazu, die Objekte im
/// Dokumentbaum zu suchen.
/// </summary>
internal static class Dokumente
{
    /// <summary>
    /// Der Besitzer des Objektes <paramref name="o"/> gibt
    /// <see cref="Eltern(WellavikObject)"/> wieder.
    /// </summary>
    /// <param name="o">Das Objekt.</param>
    /// <returns>
    /// Die Eltern oder <see langword="null" />.
    /// </returns>
    public static WellavikObject? Eltern(WellavikObject o)
    {
        return o switch
        {
            Block b => b.Eltern,
            ListItem li => li.Eltern,
            TableRowGroup grp => grp.Eltern,
            TableRow row => row.Eltern,
            TableCell cel => cel.Eltern,
            TableColumn col => col.Eltern,
            _ => null
        };
    }

    /// <summary>
    /// Das Dokument, das <paramref name="o"/> enthält, gibt
    /// <see cref="Dokument(WellavikObject)"/> wieder.
    /// </summary>
    /// <param name="o">Das Objekt.</param>
    /// <returns>
    /// Das Dokument oder <see langword="null" />.
    /// </returns>
    public static FlowDocument? Dokument(WellavikObject o)
    {
        int besucht = 0;
        WellavikObject? weiter = o;
        while (weiter is not null && besucht <= 256)
        {
            if (weiter is FlowDocument dokument)
            {
                return dokument;
            }
            weiter = Eltern(weiter);
            besucht++;
        }

        return null;
    }

    /// <summary>
    /// Die Tiefe von <paramref name="o"/> gibt
    /// <see cref="Tiefe(WellavikObject)"/> wieder — die Zahl der
    /// Vorfahren, die Blöcke, Listeneinträge oder Zellen sind.
    /// </summary>
    /// <param name="o">Das Objekt.</param>
    /// <returns>
    /// Die Tiefe.
    /// </returns>
    public static int Tiefe(WellavikObject o)
    {
        int tiefe = 0;
        WellavikObject? weiter = Eltern(o);
        while (weiter is not null && tiefe <= 256)
        {
            if (weiter is Block or ListItem or TableCell)
            {
                tiefe++;
            }
            weiter = Eltern(weiter);
        }

        return tiefe;
    }

    /// <summary>
    /// Die Höhe des Unterbaumes von <paramref name="o"/> gibt
    /// <see cref="Hoehe(WellavikObject, int)"/> wieder.
    /// </summary>
    /// <param name="o">Das Objekt.</param>
    /// <param name="ebene">Die Ebene von <paramref name="o"/>.</param>
    /// <returns>
    /// Die Höhe des Unterbaumes.
    /// </returns>
    public static int Hoehe(WellavikObject o, int ebene)
    {
        if (ebene > BlockCollection.MaxTiefe)
        {
            return ebene;
        }
        int max = ebene;
        foreach (WellavikObject unter in Kinder(o))
        {
            max = Math.Max(max, Hoehe(unter, ebene + 1));
        }

        return max;
    }

    /// <summary>
    /// Die Kinder von <paramref name="o"/> gibt
    /// <see cref="Kinder(WellavikObject)"/> wieder.
    /// </summary>
    /// <param name="o">Das Objekt.</param>
    /// <returns>
    /// Die Folge der Kinder.
    /// </returns>
    private static IEnumerable<WellavikObject> Kinder(WellavikObject o)
    {
        return o switch
        {
            Section s => s.Blocks,
            List l => l.ListItems.SelectMany(e => e.Blocks),
            ListItem li => li.Blocks,
            Table t => t.RowGroups
                .SelectMany(g => g.Rows).SelectMany(r => r.Cells)
                .SelectMany(c => c.Blocks),
            TableCell tc => tc.Blocks,
            _ => []
        };
    }

    /// <summary>
    /// Der <paramref name="vorfahr"/> ist Vorfahr von <paramref name="o"/>,
    /// gibt <see cref="IstVorfahr(WellavikObject, WellavikObject)"/>
    /// wieder.
    /// </summary>
    /// <param name="vorfahr">Der Vorfahr.</param>
    /// <param name="o">Das Objekt.</param>
    /// <returns>
    /// <c>true</c> oder <c>false</c>.
    /// </returns>
    public static bool IstVorfahr(WellavikObject vorfahr, WellavikObject o)
    {
        int besucht = 0;
        WellavikObject? weiter = o;
        while (weiter is not null && besucht <= 256)
        {
            if (ReferenceEquals(weiter, vorfahr))
            {
                return true;
            }
            weiter = Eltern(weiter);
            besucht++;
        }

        return false;
    }
}

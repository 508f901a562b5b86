using System.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine Tabelle stellt die Klasse <see cref="Table"/> dar. Sie
/// bildet ein Gitter; seine Spalten stehen in <see cref="Columns"/>,
/// die Zeilengruppen in <see cref="RowGroups"/>.
/// </summary>
public class Table : Block
{
    /// <summary>
    /// Eine Tabelle erzeugt <see cref="Table"/>.
    /// </summary>
    public Table()
    {
        // Both collections are owned by the table, so added columns and row groups get it as their
        // Eltern.
        Columns = new(this);
        RowGroups = new(this);
    }

    /// <summary>
    /// <see cref="CellSpacingProperty"/> gibt die Breite des Abstandes
    /// zwischen Zellen an. Standard: 2.
    /// </summary>
    public static readonly WellavikProperty<double> CellSpacingProperty =
        WellavikProperty.Register<Table, double>(nameof(CellSpacing),
            new PropertyMetadata<double>(2)
            {
                Validierung = w => double.IsFinite(w) && w >= 0,
                Geaendert = (o, _, _) => ((Block)o).Melde()
            });

    /// <summary>
    /// <see cref="Columns"/> gibt die Spalten der Tabelle an.
    /// </summary>
    public TableColumnCollection Columns { get; }
    /// <summary>
    /// <see cref="RowGroups"/> gibt die Zeilengruppen der Tabelle an.
    /// </summary>
    public TableRowGroupCollection RowGroups { get; }

    /// <summary>
    /// <see cref="CellSpacing"/> gibt
    /// <see cref="CellSpacingProperty"/> an.
    /// </summary>
    public double CellSpacing
    {
        get => GetValue(CellSpacingProperty);
        set => SetValue(CellSpacingProperty, value);
    }

    /// <summary>
    /// Sammelt den Text, siehe <see cref="Block"/>, von
    /// <see cref="Table"/>.
    /// </summary>
    internal override void SammleText(
        StringBuilder text, ref int besucht, int tiefe)
    {
        // Below depth 64 nothing is collected, as in the other blocks.
        if (tiefe >= 64)
        {
            return;
        }
        foreach (TableRowGroup gruppe in RowGroups)
        {
            foreach (TableRow zeile in gruppe.Rows)
            {
                // Cells are separated by a tab and each row ends with a newline. Columns add no
                // text, and a row without cells gives an empty line.
                for (int i = 0; i < zeile.Cells.Count; i++)
                {
                    if (i > 0)
                    {
                        _ = text.Append('\t');
                    }
                    // Each cell is collected on its own so its line breaks can be removed. For
                    // example, "a\nb\n" becomes "a b", which keeps each table row on one line.
                    StringBuilder zelle = new();
                    foreach (Block block in zeile.Cells[i].Blocks)
                    {
                        block.SammleText(zelle, ref besucht, tiefe + 1);
                    }
                    _ = text.Append(
                        zelle.ToString().TrimEnd('\n').Replace('\n', ' '));
                }
                _ = text.Append('\n');
            }
        }
    }
}

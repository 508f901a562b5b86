using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine Zeilengruppe stellt die Klasse <see cref="TableRowGroup"/> dar.
/// </summary>
[ContentProperty(nameof(Rows))]
public class TableRowGroup : WellavikObject
{
    /// <summary>
    /// Eine Zeilengruppe erzeugt <see cref="TableRowGroup"/>.
    /// </summary>
    public TableRowGroup()
    {
        // The group owns Rows, so every added row gets the group as its Eltern.
        Rows = new(this);
    }

    /// <summary>
    /// <see cref="Rows"/> gibt die Zeilen der Gruppe an.
    /// </summary>
    public TableRowCollection Rows { get; }

    /// <summary>
    /// Der Besitzer gibt <see cref="Eltern"/> an.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }
}

using System.Collections;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine Sammlung von <see cref="WellavikObject"/>-Objekten stellt die
/// Basisklasse <see cref="DokumentSammlung{T}"/> dar. Sie prüft
/// beim Hinzufügen, ob die neuen Elemente nicht einen maximalen Baum
/// überschreiten. Blöcke, <see cref="ListItem"/>-Objekte
/// in <see cref="List"/> und so weiter werden in ihren Sammlungen gelagert.
/// </summary>
/// <typeparam name="T"> Der Typ der gesammelten Objekte.</typeparam>
public abstract class DokumentSammlung<T> : IEnumerable<T>
where T : WellavikObject
{
    /// <summary>
    /// Die Liste der Objekte in der Sammlung.
    /// </summary>
    private readonly List<T> _liste = [];

    /// <summary>
    /// Der Besitzer der Sammlung gibt <see cref="Besitzer"/> an.
    /// </summary>
    private protected WellavikObject Besitzer { get; }
    /// <summary>
    /// Die Anzahl der Objekte gibt <see cref="Count"/> an.
    /// </summary>
    public int Count => _liste.Count;

    /// <summary>
    /// Die Objekte gibt <see cref="this[int]"/> an.
    /// </summary>
    /// <param name="index">Der Index in _liste.</param>
    /// <returns>
    /// Das Objekt.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException" />
    public T this[int index] => _liste[index];

    /// <summary>
    /// Einen Besitzer für die Sammlung erzeugt
    /// <see cref="DokumentSammlung{T}"/>.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    private protected DokumentSammlung(WellavikObject besitzer)
    {
        // The owner is fixed for the life of the collection, and every inserted element gets it as
        // its Eltern.
        Besitzer = besitzer;
    }

    /// <summary>
    /// Das Objekt <paramref name="element"/> fügt
    /// <see cref="Add(T)"/> an.
    /// </summary>
    /// <param name="element">Das Element.</param>
    public void Add(T element)
    {
        // Appending is an insert at index Count, so all the checks of Insert apply here too.
        Insert(_liste.Count, element);
    }

    /// <summary>
    /// Das Objekt <paramref name="element"/> fügt
    /// <see cref="Insert(int, T)"/> an.
    /// </summary>
    /// <param name="index">Der Index in <see cref="_liste"/>.</param>
    /// <param name="element">Das Element.</param>
    /// <exception cref="ArgumentOutOfRangeException" />
    /// <exception cref="InvalidOperationException" />
    public void Insert(int index, T element)
    {
        // Null is refused before any access check or change of state.
        ArgumentNullException.ThrowIfNull(element);
        // Both the owner and the element must pass the access check. It runs before the range
        // check, so an access failure wins over a bad index.
        Besitzer.PruefeZugriff();
        element.PruefeZugriff();
        // index may equal Count, which appends to the end.
        if (index < 0 || index > _liste.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // An element whose parent is already set is refused. It must be removed from its old place
        // first.
        if (Dokumente.Eltern(element) is not null)
        {
            throw new InvalidOperationException(
                "Das Element gehört schon einem anderen Besitzer.");
        }
        // This prevents cycles: the element may be neither the owner itself nor one of its
        // ancestors.
        if (Dokumente.IstVorfahr(element, Besitzer))
        {
            throw new InvalidOperationException("Ein Element kann nicht sich "
                + "selbst oder einen Vorfahren enthalten.");
        }

        // Only a Block, ListItem or TableCell owner counts as a level of its own. Other owners,
        // such as a table row, add nothing to the depth.
        int ebene = Besitzer is Block or ListItem or TableCell ? 1 : 0;
        int tiefe = Dokumente.Tiefe(Besitzer) + ebene;
        int hoehe = Dokumente.Hoehe(element, 1);
        // Example: a Section owner at depth 62 gives tiefe 63. An element of height 1 reaches 64
        // and passes, while height 2 reaches 65 and is refused.
        if (tiefe + hoehe > BlockCollection.MaxTiefe)
        {
            throw new InvalidOperationException(
                $"Das Dokument wäre tiefer als {BlockCollection.MaxTiefe} "
                + "Ebenen verschachtelt.");
        }
        // The limit counts only this collection, so it holds at most MaxElemente entries.
        if (_liste.Count >= BlockCollection.MaxElemente)
        {
            throw new InvalidOperationException(
                $"Mehr als {BlockCollection.MaxElemente} Elemente.");
        }

        // Every check comes before this line, so a refused insert leaves both the list and the
        // element's parent unchanged.
        _liste.Insert(index, element);
        // The parent is set after the insert and Melde runs last, so the report happens with the
        // element already in place.
        SetzeEltern(element, Besitzer);
        Melde();
    }

    /// <summary>
    /// Das Objekt <paramref name="element"/> entfernt
    /// <see cref="Remove(T)"/> aus der Sammlung.
    /// </summary>
    /// <param name="element">Das Object.</param>
    /// <returns>
    /// <see langword="true"/>, falls das Objekt in der Sammlung war.
    /// </returns>
    public bool Remove(T element)
    {
        // Access is checked even when the element is not in the collection.
        Besitzer.PruefeZugriff();
        // Nothing changes and nothing is reported when the element is absent.
        if (!_liste.Remove(element))
        {
            return false;
        }
        // Clearing the parent lets the element be inserted elsewhere later.
        SetzeEltern(element, null);
        Melde();

        return true;
    }

    /// <summary>
    /// Das Objekt im Index <paramref name="index"/> entfernt
    /// <see cref="RemoveAt(int)"/> aus der Sammlung.
    /// </summary>
    /// <param name="index">Der Index in _liste.</param>
    /// <exception cref="ArgumentOutOfRangeException" />
    public void RemoveAt(int index)
    {
        // An index out of range throws from the list indexer before the access check runs.
        _ = Remove(_liste[index]);
    }

    /// <summary>
    /// Alle Objekte entfernt <see cref="Clear"/> aus der Sammlung.
    /// </summary>
    public void Clear()
    {
        Besitzer.PruefeZugriff();
        // Parents are cleared while the elements are still in the list. Clearing the list first
        // would leave nothing to iterate.
        foreach (T element in _liste)
        {
            SetzeEltern(element, null);
        }
        _liste.Clear();
        // Melde runs even when the collection was already empty.
        Melde();
    }

    /// <summary>
    /// Den Index des Objektes <paramref name="element"/> gibt
    /// <see cref="IndexOf(T)"/> in der Sammlung wieder.
    /// </summary>
    /// <param name="element">Das Object.</param>
    /// <returns>
    /// Der Index oder einen negativen Wert,
    /// falls nicht vorhandenen ist.
    /// </returns>
    public int IndexOf(T element)
    {
        return _liste.IndexOf(element);
    }

    /// <summary>
    /// Das Objekt <paramref name="element"/> ist in einer Sammlung?
    /// gibt <see cref="Contains(T)"/> wieder.
    /// </summary>
    /// <param name="element">Das Object.</param>
    /// <returns>
    /// Die Information.
    /// </returns>
    public bool Contains(T element)
    {
        return _liste.Contains(element);
    }

    /// <summary>
    /// Den Aufzähler gibt <see cref="GetEnumerator()"/> zurück.
    /// </summary>
    /// <returns>
    /// Der Aufzähler.
    /// </returns>
    public List<T>.Enumerator GetEnumerator()
    {
        // This returns the struct enumerator of List, so a foreach over the collection does not
        // allocate. Changing the collection during such a loop throws.
        return _liste.GetEnumerator();
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Ändert sich das Dokument, bei dem die Sammlung enthalten ist,
    /// meldet <see cref="Melde"/>.
    /// </summary>
    private void Melde()
    {
        // Nothing is reported while the owner belongs to no document.
        Dokumente.Dokument(Besitzer)?.Melde();
    }

    /// <summary>
    /// Setzt die Eltern des Objektes <paramref name="e"/> auf den Besitzer
    /// <paramref name="eltern"/> oder <see langword="null" />.
    /// </summary>
    /// <param name="e"> Das Objekt.</param>
    /// <param name="eltern">Der Besitzer oder <see langword="null" />.</param>
    private static void SetzeEltern(WellavikObject e, WellavikObject? eltern)
    {
        // Types not listed here get no parent set. A new element type must be added here, or its
        // Eltern stays unchanged after an insert.
        switch (e)
        {
            case Block b:
                b.Eltern = eltern;
                break;
            case ListItem li:
                li.Eltern = eltern;
                break;
            case TableRowGroup grp:
                grp.Eltern = eltern;
                break;
            case TableRow row:
                row.Eltern = eltern;
                break;
            case TableCell cell:
                cell.Eltern = eltern;
                break;
            case TableColumn col:
                col.Eltern = eltern;
                break;
        }
    }
}

/// <summary>
/// Eine Folge von <see cref="Block"/>-Elementen die Klasse
/// <see cref="BlockCollection"/>.
/// </summary>
public sealed class BlockCollection : DokumentSammlung<Block>
{
    /// <summary>
    /// <see cref="MaxTiefe"/> gibt an, wie tief die Blöcke sich verschachteln
    /// dürfen.
    /// </summary>
    public const int MaxTiefe = 64;
    /// <summary>
    /// <see cref="MaxElemente"/> gibt an, wie viele Elemente eine Sammlung
    /// höchstens halten darf.
    /// </summary>
    public const int MaxElemente = 1000000;

    /// <summary>
    /// Einen Sammlung erzeugt <see cref="BlockCollection"/> ebenfalls
    /// der Besitzer.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal BlockCollection(WellavikObject besitzer)
    : base(besitzer)
    {
    }
}
/// <summary>
/// Eine Folge von <see cref="ListItem"/>-Elementen die Klasse
/// <see cref="ListItemCollection"/>.
/// </summary>
public sealed class ListItemCollection : DokumentSammlung<ListItem>
{
    /// <summary>
    /// Einen Sammlung erzeugt <see cref="ListItemCollection"/> mit den
    /// <see cref="ListItem"/>-Elementen für <see cref="List"/>
    /// der Besitzer.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal ListItemCollection(List besitzer)
    : base(besitzer)
    {
    }
}
/// <summary>
/// Eine Folge von <see cref="TableColumn"/>-Elementen in
/// der Klasse <see cref="TableColumnCollection"/>.
/// </summary>
public sealed class TableColumnCollection : DokumentSammlung<TableColumn>
{
    /// <summary>
    /// Eine Folge von <see cref="TableColumn"/>-Elementen erzeugt
    /// der Besitzer mit <see cref="TableColumnCollection"/> der
    /// Typ <see cref="Table"/>.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal TableColumnCollection(Table besitzer)
    : base(besitzer)
    {
    }
}

/// <summary>
/// Eine Folge von<see cref="TableRowGroup"/>-Elementen
/// in der Klasse <see cref="TableRowGroupCollection"/>.
/// </summary>
public sealed class TableRowGroupCollection : DokumentSammlung<TableRowGroup>
{
    /// <summary>
    /// Eine Folge von <see cref="TableRowGroup"/>-Elementen erzeugt
    /// der Besitzer mit <see cref="TableRowGroupCollection"/> der
    /// Typ <see cref="Table"/>.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal TableRowGroupCollection(Table besitzer)
    : base(besitzer)
    {
    }
}

/// <summary>
/// Eine Folge von <see cref="TableRow"/>-Elementen
/// der Klasse <see cref="TableRowCollection"/>.
/// </summary>
public sealed class TableRowCollection : DokumentSammlung<TableRow>
{
    /// <summary>
    /// Eine Folge von <see cref="TableRow"/>-Elementen erzeugt
    /// der Besitzer mit <see cref="TableRowCollection"/> der
    /// Typ <see cref="TableRowGroup"/>.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal TableRowCollection(TableRowGroup besitzer)
    : base(besitzer)
    {
    }
}

/// <summary>
/// Eine Folge von <see cref="TableCell"/>-Elementen
/// der Klasse <see cref="TableCellCollection"/>.
/// </summary>
public sealed class TableCellCollection : DokumentSammlung<TableCell>
{
    /// <summary>
    /// Eine Folge von <see cref="TableCell"/>-Elementen erzeugt
    /// der Besitzer mit <see cref="TableCellCollection"/> der
    /// Typ <see cref="TableRow"/>.
    /// </summary>
    /// <param name="besitzer">Der Besitzer.</param>
    internal TableCellCollection(TableRow besitzer)
    : base(besitzer)
    {
    }
}

namespace Wellavik.UI.Layout;

/// <summary>
/// Die besessene Liste der Zeilen‑ oder Spaltenbeschreibungen eines <see cref="Grid"/>; eine
/// Beschreibung gehört höchstens einem Grid.
/// </summary>
public sealed class DefinitionCollection<T> : IReadOnlyList<T> where T : DefinitionBase
{
  private readonly Grid _besitzer;
  private readonly List<T> _liste = [];

  internal DefinitionCollection(Grid besitzer) => _besitzer = besitzer;

  /// <summary>Die Anzahl der Beschreibungen.</summary>
  public int Count => _liste.Count;

  /// <summary>Die Beschreibung bei der angegebenen Stellung.</summary>
  public T this[int index] => _liste[index];

  /// <summary>Nimmt eine Beschreibung auf den Schluss; sie gehört dann dem Grid.</summary>
  public void Add(T definition)
  {
    ArgumentNullException.ThrowIfNull(definition);
    _besitzer.PruefeZugriff();
    // A definition belongs to at most one grid. Remove or Clear release it through Loese before it
    // can be added elsewhere.
    if (definition.Besitzer is not null) throw new InvalidOperationException("Die Definition gehört schon zu einem Grid; zuerst dort entfernen.");
    definition.Besitzer = _besitzer;
    _liste.Add(definition);
    _besitzer.InvalidateMeasure();
  }

  /// <summary>Nimmt eine Beschreibung weg und überlässt sie dem Aufrufer wieder.</summary>
  public bool Remove(T definition)
  {
    _besitzer.PruefeZugriff();
    // Null, or a definition not in this list, returns false without invalidating the measure.
    if (definition is null || !_liste.Remove(definition)) return false;
    definition.Loese();
    _besitzer.InvalidateMeasure();
    return true;
  }

  /// <summary>Entfernt alle Beschreibungen.</summary>
  public void Clear()
  {
    _besitzer.PruefeZugriff();
    // Every entry is released before the list is emptied. Otherwise each entry would keep this
    // grid as owner, and adding it to another grid would throw.
    foreach (var definition in _liste) definition.Loese();
    _liste.Clear();
    _besitzer.InvalidateMeasure();
  }

  /// <summary>
  /// Returning the struct enumerator lets foreach over the collection avoid an allocation.
  /// </summary>
  public List<T>.Enumerator GetEnumerator() => _liste.GetEnumerator();
  IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

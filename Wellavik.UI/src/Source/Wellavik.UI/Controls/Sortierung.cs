using System.ComponentModel;

namespace Wellavik.UI.Controls;

/// <summary>Schlüssel und Richtung einer Sortierung.</summary>
public readonly record struct Sortierung(string Schluessel, ListSortDirection Richtung);

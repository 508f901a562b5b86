namespace Wellavik.UI.Controls;

/// <summary>
/// Wie viele Einträge einer Liste gleichzeitig gewählt sein dürfen.
/// </summary>
public enum SelectionMode : byte
{
    /// <summary>Kein Eintrag – die Liste lässt sich nicht auswählen.</summary>
    Disabled = 0,
    /// <summary>Höchstens einer, er ist sowohl gewählt als auch aktuell.</summary>
    Single = 1,
    /// <summary>Beliebig viele, und alle zusammen bilden die Mehrfachauswahl.</summary>
    Multiple = 2,
}

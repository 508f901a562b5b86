using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Daten zu einer geänderten Auswahl: die hinzugekommenen und die entfallenen Elemente, dazu wahlweise die Auswahl
/// davor und danach.
/// </summary>
public sealed class SelectionChangedEventArgs(
    RoutedEvent routedEvent,
    IReadOnlyList<object> addedItems,
    IReadOnlyList<object> removedItems) : RoutedEventArgs(routedEvent)
{
    public IReadOnlyList<object> AddedItems { get; } = addedItems;
    public IReadOnlyList<object> RemovedItems { get; } = removedItems;
    public IReadOnlyList<object>? PreviousSelection { get; init; }
    public IReadOnlyList<object>? CurrentSelection { get; init; }
}

namespace Wellavik.UI.Controls;

using Wellavik.UI.Ereignisse;

/// <summary>
/// Die Daten von <see cref="DataGrid"/>.SelectionChangedEvent: wie viele Zeilen zur Auswahl
/// hinzugekommen und wie viele aus ihr weggefallen sind.
/// </summary>
public sealed class DataGridSelectionChangedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Erzeugt die Daten einer Änderung der Auswahl.
    /// </summary>
    public DataGridSelectionChangedEventArgs(int hinzugekommen, int weggefallen)
            : base(DataGrid.SelectionChangedEvent)
    {
        Hinzugekommen = hinzugekommen;
        Weggefallen = weggefallen;
    }

    /// <summary>Wie viele Zeilen hinzugekommen sind.</summary>
    public int Hinzugekommen { get; private set; }

    /// <summary>Wie viele Zeilen weggefallen sind.</summary>
    public int Weggefallen { get; private set; }

    /// <summary>Der Merkzettel wird für einen neuen Fall gebraucht, ohne neu erzeugt zu werden.</summary>
    internal void Setze(int hinzugekommen, int weggefallen)
    {
        // The same instance is refilled for later changes, so a handler that keeps it sees later
        // counts.
        Hinzugekommen = hinzugekommen;
        Weggefallen = weggefallen;
    }
}

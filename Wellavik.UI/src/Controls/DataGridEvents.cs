using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ereignisargumente des <see cref="DataGrid.SortingEvent"/>-Ereignisses.
/// </summary>
public sealed class DataGridSortingEventArgs : RoutedEventArgs
{
    /// <summary>
    /// A null column throws ArgumentNullException. These arguments always belong to SortingEvent.
    /// </summary>
    public DataGridSortingEventArgs(DataGridColumn column) : base(DataGrid.SortingEvent)
    {
        ArgumentNullException.ThrowIfNull(column);
        Column = column;
    }

    /// <summary>Die Spalte, in deren Kopf geklickt wurde und die sortiert wird.</summary>
    public DataGridColumn Column { get; }
}

/// <summary>
/// Ereignisargumente des <see cref="DataGrid.ColumnReorderedEvent"/>-Ereignisses.
/// </summary>
public sealed class DataGridColumnEventArgs : RoutedEventArgs
{
    /// <summary>
    /// A null column throws ArgumentNullException. These arguments always belong to
    /// ColumnReorderedEvent.
    /// </summary>
    public DataGridColumnEventArgs(DataGridColumn column) : base(DataGrid.ColumnReorderedEvent)
    {
        ArgumentNullException.ThrowIfNull(column);
        Column = column;
    }

    /// <summary>
    /// Die umgestellte Spalte.
    /// </summary>
    public DataGridColumn Column { get; }
}

using Wellavik.UI.Ereignisse;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Provides data for events that indicate when a user changes the date selection in the
/// calendar.
/// </summary>
public sealed class CalendarDateChangedEventArgs : RoutedEventArgs
{
	/// <summary>
	/// Erstellt ein Objekt des Typs CalendarDateChangedEventArgs-Objekt.
	/// </summary>
	/// <param name="e">Das <see cref="RoutedEvent"/>-Objekt das den Ereignis repräsentiert welches zu erstellen ist.</param>
	/// <param name="removed">Das entfernte <see cref="DateTime"/>.</param>
	/// <param name="added">Das hinzugefügte <see cref="DateTime"/>.</param>
	public CalendarDateChangedEventArgs(RoutedEvent e, DateTime? removed, DateTime? added) : base(e)
    {
        // Both dates may be null. The setters are internal, so handlers only read them, while code
        // in this assembly can still adjust them.
        RemovedDate = removed;
        AddedDate = added;
    }

    /// <summary>
    /// Gibt das entfernte Datum an.
    /// </summary>
    public DateTime? RemovedDate { get; internal set; }

	/// <summary>
	/// Gibt das hinzugefügte Datum an.
	/// </summary>
	public DateTime? AddedDate { get; internal set; }
}

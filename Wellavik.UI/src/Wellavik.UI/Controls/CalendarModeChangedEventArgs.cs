using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Stellt Daten für das Ereignis 'CalendarModeChanged' bereit.
/// </summary>
public sealed class CalendarModeChangedEventArgs : RoutedEventArgs
{
	/// <summary>
	/// Erstellt ein Objekt des Typs <see cref="CalendarModeChangedEventArgs"/>.
	/// </summary>
	/// <param name="e">Das <see cref="RoutedEvent"/>-Objekt das den Ereignis repräsentiert welches zu erstellen ist.</param>
	/// <param name="alt">Der alte Modus.</param>
	/// <param name="neu">Der neue Modus.</param>
	public CalendarModeChangedEventArgs(RoutedEvent e, CalendarMode alt, CalendarMode neu) : base(e)
	{
		// Both modes are stored as given, and nothing checks that they differ. The setters are
		// internal, so handlers see them as read-only.
		OldMode = alt;
		NewMode = neu;
	}

	/// <summary>
	/// Ruft den vorherigen Modus ab.
	/// </summary>
	public CalendarMode OldMode { get; internal set; }

	/// <summary>
	/// Ruft den aktuellen Modus ab.
	/// </summary>
	public CalendarMode NewMode { get; internal set; }
}

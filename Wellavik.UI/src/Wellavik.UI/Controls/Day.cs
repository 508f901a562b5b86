namespace Wellavik.UI.Controls;

/// <summary>
/// Der erste Wochentag des <see cref="MonthCalendar"/>, beim Montag beginnend;
/// <see cref="Default"/> nimmt den Wochentag des Kalenderformats.
/// </summary>
public enum Day : byte
{
	Monday,
	Tuesday,
	Wednesday,
	Thursday,
	Friday,
	Saturday,
	Sunday,
	Default
}

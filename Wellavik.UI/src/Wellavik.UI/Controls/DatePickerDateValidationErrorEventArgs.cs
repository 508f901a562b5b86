using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Stellt Daten für das Ereignisse bereit, das von <see cref="DatePicker"/> ausgelöst wird.
/// </summary>
public sealed class DatePickerDateValidationErrorEventArgs : EventArgs
{
	/// <summary>
	/// Erstellt ein Objekt des Typs <see cref="DatePickerDateValidationErrorEventArgs"/>.
	/// </summary>
	/// <param name="fehler">Der Fehler.</param>
	/// <param name="text">Der Text.</param>
	public DatePickerDateValidationErrorEventArgs(Exception fehler, String text)
    {
        // Neither argument is checked, so Exception or Text is null if a caller passes null.
        // ThrowException is not set here and starts false until a handler changes it.
        Exception = fehler;
        Text      = text;
    }

	/// <summary>
	/// Ruft die Ausnahme ab, aus der das Ereignisse hervorgeht.
	/// </summary>
	public Exception Exception { get; }

	/// <summary>
	/// Ruft die Texteigenschaft des <see cref="DatePicker"/>-Objekts ab, aus dem das Ereignisse
	/// hervorgeht.
	/// </summary>
	public String Text { get; }

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob der internen Behandlung den Fehler zum Werfen.
	/// </summary>
	public Boolean ThrowException { get; set; }
}

using System.Threading.Tasks;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeigt eine <see cref="TaskDialogPage"/> als Dialogfenster. Der Aufruf blockiert nicht, sondern liefert
/// die gedrückte Taste als <see cref="Task"/>.
/// </summary>
public static class TaskDialog
{
	/// <summary>
	/// Zeigt die <paramref name="seite"/> über dem <paramref name="owner"/>, der bereits gezeigt sein muss,
	/// und liefert die Taste, mit der der Dialog geschlossen wurde.
	/// </summary>
	/// <exception cref="InvalidOperationException">Der Besitzer ist nicht gezeigt oder schon geschlossen.</exception>
	public static Task<TaskDialogButton> ZeigeAsync(Window owner, TaskDialogPage seite)
	{
		ArgumentNullException.ThrowIfNull(owner);
		ArgumentNullException.ThrowIfNull(seite);

		owner.PruefeZugriff();
		seite.PruefeBereit();

		// This also captures the owner's host. A closed or never-shown owner fails before the
		// window is used further.
		if (!(owner.IstOffen && owner.Host is { } host))
			throw new InvalidOperationException("Der Besitzer des Dialogs ist nicht gezeigt oder schon geschlossen.");

		Aufgabenfenster fenster = new(seite);
		try
		{
			fenster.UebernimmVon(owner);
			// Hat der Besitzer selbst ein offenes Kindfenster, gehört der Dialog über dieses.
			fenster.Owner = MessageBox.Oberster(owner);
		}
		catch
		{
			// The half-prepared window is undone before the exception propagates.
			fenster.Abbrechen();
			throw;
		}

		return Zeige(fenster, host);
	}

	/// <summary>
	/// Zeigt die <paramref name="seite"/> ohne besitzendes <see cref="Window"/> direkt über dem <paramref name="host"/>.
	/// </summary>
	/// <param name="host">Der Host, der das Dialogfenster anzeigt.</param>
	public static Task<TaskDialogButton> ZeigeAsync(IFensterHost host, TaskDialogPage seite)
	{
		ArgumentNullException.ThrowIfNull(host);
		ArgumentNullException.ThrowIfNull(seite);
		seite.PruefeBereit();

		return Zeige(new Aufgabenfenster(seite), host);
	}

	/// <summary>
	/// Das gemeinsame Stück beider Aufrufe: zeigt das Fenster und liefert sein Ergebnis, sobald es geschlossen wird.
	/// </summary>
	private static Task<TaskDialogButton> Zeige(Aufgabenfenster fenster, IFensterHost host)
	{
		// Fortsetzungen laufen nicht im Schließen-Ereignis des Fensters.
		TaskCompletionSource<TaskDialogButton> ergebnis = new(TaskCreationOptions.RunContinuationsAsynchronously);

		// The handler is subscribed before showing, so a close while showing still completes the
		// task. TrySetResult ignores any later Closed.
		fenster.Closed += (_, _) => ergebnis.TrySetResult(fenster.Ergebnis);

		try
		{
			fenster.Vermiss();
			// Its task is not awaited; the result comes only from Closed.
			fenster.ZeigeDialogAsync(host);
			fenster.Gezeigt();
		}
		catch
		{
			// On failure the window is aborted, and the caller gets the exception instead of a
			// task.
			fenster.Abbrechen();
			throw;
		}

		return ergebnis.Task;
	}
}

using System.Collections.ObjectModel;
using System.Windows.Input;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Ein Gegenstand, der beim Wischen angeboten wird.</summary>
public sealed class SwipeItem
{
	/// <summary>Was die Tafel trägt.</summary>
	public string? Text { get; set; }

	/// <summary>Die Hintergrundfarbe der Tafel.</summary>
	public Brush? BackgroundColor { get; set; }

	/// <summary>Der Befehl, der beim Auslösen ausgeführt wird, sofern er es zulässt.</summary>
	public ICommand? Command { get; set; }

	/// <summary>Der Parameter des Befehls.</summary>
	public object? CommandParameter { get; set; }

	/// <summary>Wird beim Auslösen gemeldet.</summary>
	public event EventHandler? Invoked;

	/// <summary>Die Ansicht, die den Gegenstand besitzt.</summary>
	internal SwipeView? Besitzer { get; set; }

	/// <summary>Die Gruppe, zu der der Gegenstand gehört.</summary>
	internal SwipeItems? Gruppe { get; set; }

	/// <summary>
	/// Löst den Gegenstand aus: meldet <see cref="Invoked"/>, führt den Befehl aus
	/// und gibt der besitzenden Ansicht Bescheid.
	/// </summary>
	public void Invoke()
	{
		Invoked?.Invoke(this, EventArgs.Empty);
		if (Command is { } befehl && befehl.CanExecute(CommandParameter))
		{
			befehl.Execute(CommandParameter);
		}
		Besitzer?.NachAktion(this);
	}

	/// <summary>Ob der Gegenstand angezeigt wird.</summary>
	public bool IsVisible { get; set; } = true;
}

/// <summary>
/// Eine Gruppe von Wischgegenständen, mit <c>Mode</c> und <c>SwipeBehaviorOnInvoked</c>.
/// </summary>
public sealed class SwipeItems : IEnumerable<SwipeItem>
{
	public ObservableCollection<SwipeItem> Items { get; } = new();

	public SwipeItems()
	{
		Items.CollectionChanged += (_, _) => Geaendert?.Invoke();
	}

	public SwipeMode Mode { get; set; }

	public SwipeBehaviorOnInvoked SwipeBehaviorOnInvoked { get; set; }

	/// <summary>Meldet jede Änderung an den Gegenständen.</summary>
	internal event Action? Geaendert;

	public void Add(SwipeItem item) => Items.Add(item);
	public IEnumerator<SwipeItem> GetEnumerator() => Items.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

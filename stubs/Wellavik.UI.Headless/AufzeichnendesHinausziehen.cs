// Stand-in für das Ziehen und Ablegen des Betriebssystems über die Fenstergrenze hinaus (in ein anderes
// Programm): die Formate jedes hinausgezogenen Inhalts werden nur aufgeschrieben und gemeldet, und die
// vorbereitete Wirkung gilt als das, was das fremde Ziel getan hat.
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Headless;

/// <summary>Das Hinausziehen, das die Formate aufschreibt und die vorbereitete Wirkung meldet.</summary>
public sealed class AufzeichnendesHinausziehen(Action<string> melde) : IHostZiehen
{
	private readonly List<string[]> _formate = [];

	/// <summary>Je hinausgezogenem Inhalt seine Formate, in der Reihenfolge der Vorgänge.</summary>
	public IReadOnlyList<string[]> Formate => _formate;

	/// <summary>Was das fremde Ziel mit dem Inhalt tut; <see cref="DragDropEffects.None"/> heißt, es nimmt ihn nicht.</summary>
	public DragDropEffects Wirkung { get; set; }

	/// <inheritdoc/>
	public bool KannZiehenHinaus => true;

	/// <inheritdoc/>
	public Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt)
	{
		_formate.Add([.. daten.GetFormats()]);
		melde($"hinaus {string.Join(", ", _formate[^1])} -> {Wirkung}");
		return Task.FromResult(Wirkung);
	}
}

// Stand-in für die Farbpipette des Betriebssystems (eine Farbe irgendwo vom Bildschirm nehmen): statt
// des Bildschirms antwortet eine vorbereitete Farbe; ist keine vorbereitet, hat der Nutzer abgebrochen.
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Headless;

/// <summary>Die Pipette, die die vorbereitete Farbe nimmt.</summary>
public sealed class SkriptPipette : IPipette
{
	/// <summary>Die Farbe, die der Nutzer vom Bildschirm nimmt; <c>null</c> heißt abgebrochen.</summary>
	public Color? Farbe { get; set; }

	/// <inheritdoc/>
	public bool KannWaehlen => true;

	/// <inheritdoc/>
	public Task<Color?> WaehleAsync(CancellationToken abbruch = default) => Task.FromResult(Farbe);
}

// Stand-in für den Drucker des Betriebssystems: jede Seite eines Druckauftrags wird gebaut, auf das
// Blatt ihrer Seiteneinrichtung gelegt, als DrawingList aufgezeichnet und wie ein Bild als seite-N.svg
// (+ .txt) geschrieben; Papier gibt es keines. Ausgeschaltet (Eingabezeile `drucker aus`) druckt er nicht.
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Headless;

/// <summary>Der Druckdienst, der jede gedruckte Seite aufzeichnet.</summary>
public sealed class AufzeichnenderDruckdienst(Action<string> melde) : IDruckdienst
{
	private readonly List<DrawingList> _seiten = [];

	/// <summary>Die gedruckten Seiten aller Aufträge, in der Reihenfolge des Druckens.</summary>
	public IReadOnlyList<DrawingList> Seiten => _seiten;

	/// <inheritdoc/>
	public bool KannDrucken { get; set; } = true;

	/// <inheritdoc/>
	public Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default)
	{
		if (!KannDrucken)
			return Task.FromResult(false);
		for (int i = 0; i < auftrag.Seitenzahl; i++)
		{
			abbruch.ThrowIfCancellationRequested();
			Controls.Border seite = auftrag.BaueSeite(i);
			Size blatt = auftrag.Einrichtung.Seite;
			seite.Measure(blatt);
			seite.Arrange(new Rect(0, 0, blatt.Width, blatt.Height));
			DrawingContext dc = new();
			dc.Open(DrawingList.CreateReusable());
			seite.Zeichne(dc);
			_seiten.Add(dc.Close());
			string datei = $"seite-{_seiten.Count}.svg";
			SvgSchreiber.Schreibe(_seiten[^1], blatt, datei);
			melde("gedruckt " + datei);
		}
		return Task.FromResult(true);
	}
}

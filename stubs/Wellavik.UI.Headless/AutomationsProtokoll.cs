// Stand-in für die Hilfstechnik des Betriebssystems (ein Bildschirmleser am Barrierebaum des Fensters,
// Fensterwurzel.Beobachter): die geänderten Elemente und die Ansagen werden nur aufgeschrieben und
// gemeldet; gelesen und gesprochen wird nichts.
using Wellavik.UI.Automation;

namespace Wellavik.UI.Headless;

/// <summary>Schreibt die Änderungen am Barrierebaum und die Ansagen der Fenster auf.</summary>
public sealed class AutomationsProtokoll(Action<string> melde) : IAutomationsBeobachter
{
	private readonly List<Visual> _geaendert = [];
	private readonly List<(UIElement Element, string Text, AutomationLiveSetting Dringlichkeit)> _meldungen = [];

	/// <summary>Die geänderten Elemente, in der Reihenfolge der Änderungen.</summary>
	public IReadOnlyList<Visual> Geaenderte => _geaendert;

	/// <summary>Die Ansagen, in der Reihenfolge, in der sie kamen.</summary>
	public IReadOnlyList<(UIElement Element, string Text, AutomationLiveSetting Dringlichkeit)> Meldungen => _meldungen;

	/// <inheritdoc/>
	public void Geaendert(Visual element)
	{
		_geaendert.Add(element);
		melde("automation geaendert " + element.GetType().Name);
	}

	/// <inheritdoc/>
	public void Meldung(UIElement element, string text, AutomationLiveSetting dringlichkeit)
	{
		_meldungen.Add((element, text, dringlichkeit));
		melde($"automation ansage {dringlichkeit} {text}");
	}
}

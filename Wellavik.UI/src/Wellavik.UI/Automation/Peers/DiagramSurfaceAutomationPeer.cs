using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Zeigt eine <see cref="DiagramSurface"/> hinsichtlich des
/// <see cref="ISelectionProvider"/>-Musters der Bedienungshilfe. Mehrere
/// <see cref="DiagramSurface.SelectedNodes">Knoten</see> können zugleich
/// <see cref="AutomationZustand.Ausgewaehlt">ausgewählt</see> sein.
/// </summary>
public class DiagramSurfaceAutomationPeer : UIElementAutomationPeer, ISelectionProvider
{
	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public DiagramSurfaceAutomationPeer(DiagramSurface owner) : base(owner)
	{
	}

	/// <summary>Die Fläche.</summary>
	private DiagramSurface Flaeche => (DiagramSurface)Owner;

	/// <summary>Immer <c>true</c>: mehrere
	/// <see cref="DiagramSurface.SelectedNodes">Knoten</see> zugleich.</summary>
	[UebersetzungsNeutral]
	public bool CanSelectMultiple => true;

	/// <summary>Immer <c>false</c>: Die
	/// <see cref="DiagramSurface.SelectedNodes">Auswahl</see> darf leer sein.</summary>
	[UebersetzungsNeutral]
	public bool IsSelectionRequired => false;

	/// <summary>Die <see cref="AutomationZustand.Ausgewaehlt">ausgewählten</see>
	/// <see cref="DiagramSurface.SelectedNodes">Knoten</see>.</summary>
	[UebersetzungsNeutral]
	public IReadOnlyList<UIElement> GetSelection() => [.. Flaeche.SelectedNodes];

	/// <summary>Der in der Bedienungshilfe angezeigte Name; ohne ihn der Standardtext
	/// für ein Diagramm.</summary>
	[UebersetzungsNeutral]
	public override string? GetName()
	{
		// A null or empty own name falls back to the localized diagram text, so an unlabelled
		// surface still gets a name from Standardtexte.
		string? name = base.GetName();
		// Only an empty or null name is replaced. Any name set on the element, even whitespace, is
		// passed through.
		return string.IsNullOrEmpty(name) ? Standardtexte.Text(Standardtext.Diagramm) : name;
	}

	/// <summary>Der Zustand: mit <see cref="AutomationZustand.Mehrfachauswahl"/>.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand() =>
		base.GetZustand() | AutomationZustand.Mehrfachauswahl;

	/// <summary>Das angeforderte Muster.</summary>
	public override object? GetPattern(PatternInterface patternInterface) =>
		patternInterface == PatternInterface.Selection
		? this
		: base.GetPattern(patternInterface);
}

using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Zeigt einen <see cref="DiagramNode"/> hinsichtlich der
/// <see cref="ISelectionItemProvider"/>- und <see cref="IScrollItemProvider"/>-Muster. Die
/// Auswahl wird an der <see cref="DiagramNode.Surface">Fläche</see> geführt, an der der
/// Knoten hängt.
/// </summary>
public class DiagramNodeAutomationPeer : UIElementAutomationPeer, ISelectionItemProvider,
	IScrollItemProvider
{
	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public DiagramNodeAutomationPeer(DiagramNode owner) : base(owner)
	{
	}

	/// <summary>Der Knoten.</summary>
	private DiagramNode Knoten => (DiagramNode)Owner;

	/// <summary><c>true</c>, wenn der Knoten
	/// <see cref="AutomationZustand.Ausgewaehlt">ausgewählt</see> ist.</summary>
	[UebersetzungsNeutral]
	public bool IsSelected => Knoten.IsSelected;

	/// <summary>Die Fläche, die die Auswahl hält.</summary>
	[UebersetzungsNeutral]
	public UIElement? SelectionContainer => Knoten.Surface;

	/// <summary>Der Zustand: mit dem
	/// <see cref="AutomationZustand.Ausgewaehlt">Auswahlbit</see>, wo der Knoten
	/// <see cref="DiagramNode.IsSelected">ausgewählt</see> ist.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand() =>
		IsSelected ? base.GetZustand() | AutomationZustand.Ausgewaehlt : base.GetZustand();

	/// <summary>Die Position unter den <see cref="DiagramSurface.Nodes">Knoten</see> der
	/// <see cref="DiagramNode.Surface">Fläche</see>; <c>0</c> ohne Fläche.</summary>
	[UebersetzungsNeutral]
	public override int GetPositionInSet() =>
		Knoten.Surface is { } flaeche ? flaeche.Nodes.IndexOf(Knoten) + 1 : 0;

	/// <summary>Die Zahl der Knoten der <see cref="DiagramNode.Surface">Fläche</see>;
	/// <c>0</c> ohne Fläche.</summary>
	[UebersetzungsNeutral]
	public override int GetSizeOfSet() => Knoten.Surface?.Nodes.Count ?? 0;

	/// <summary>Ohne eigene Hilfe: die Ausgänge und Eingänge des Knotens als
	/// <see cref="DiagramSurface.Edges">Verbindungen</see> zu anderen Knoten derselben
	/// <see cref="DiagramNode.Surface">Fläche</see>, mit Komma getrennt.</summary>
	[UebersetzungsNeutral]
	public override string? GetHelpText()
	{
		// A help text set on the element wins. The edge list is built only when the base text is
		// null or empty.
		if (base.GetHelpText() is { Length: > 0 } )
		{
			return base.GetHelpText();
		}
		DiagramSurface? flaeche = Knoten.Surface;
		// Without a surface there are no edges to list, so the base text (null or empty) is passed
		// on unchanged.
		if (flaeche is null)
		{
			return base.GetHelpText();
		}
		List<string> hilfen = new();
		foreach (DiagramEdge kante in flaeche.Edges)
		{
			// Edges with a missing end, or with an end on another surface, are skipped. Only
			// connections inside this surface are described.
			if (kante.Source is not { } quelle || kante.Target is not { } ziel ||
				quelle.Surface != flaeche || ziel.Surface != flaeche)
			{
				continue;
			}
			// An outgoing edge is described by its target, an incoming one by its source, and
			// edges not touching this node give null. A self-loop counts only as outgoing, because
			// the first branch wins.
			string? von = quelle == Knoten
				? string.Format(Standardtexte.Text(Standardtext.KanteNach), Name(ziel))
				: ziel == Knoten
					? string.Format(Standardtexte.Text(Standardtext.KanteVon), Name(quelle))
					: null;
			if (von is not null)
			{
				// A label is appended in parentheses. Two matching edges, one labelled "L", give
				// "A, B (L)".
				hilfen.Add(string.IsNullOrEmpty(kante.Label) ? von : $"{von} ({kante.Label})");
			}
		}
		// With no matching edge the result is an empty string, not null.
		return string.Join(", ", hilfen);
	}

	/// <summary>Das angeforderte Muster.</summary>
	public override object? GetPattern(PatternInterface patternInterface) =>
		patternInterface is PatternInterface.SelectionItem or PatternInterface.ScrollItem
		? this
		: base.GetPattern(patternInterface);

	/// <summary>Die Auswahl der Fläche auf <i>diesen Knoten</i> ausschließlich
	/// setzen.</summary>
	[UebersetzungsNeutral]
	public void Select()
	{
		// The enabled check comes before Flaeche(), so an inactive node without a surface reports
		// ElementNotEnabledException rather than InvalidOperationException.
		ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
		// false replaces the surface's selection with this node; AddToSelection passes true to
		// keep the existing selection.
		Flaeche().SelectNodes([Knoten], false);
	}

	/// <summary>Diesen Knoten zur Auswahl der Fläche hinzufügen.</summary>
	[UebersetzungsNeutral]
	public void AddToSelection()
	{
		ElementNotEnabledException.WennInaktiv(Owner, "Zur Auswahl hinzufügen");
		Flaeche().SelectNodes([Knoten], true);
	}

	/// <summary>Diesen Knoten aus der Auswahl der Fläche entfernen.</summary>
	[UebersetzungsNeutral]
	public void RemoveFromSelection()
	{
		ElementNotEnabledException.WennInaktiv(Owner, "Aus der Auswahl entfernen");
		Flaeche().AusAuswahl(Knoten);
	}

	/// <summary>Den Bildausschnitt der Fläche auf diesen Knoten einstellen; ohne Fläche
	/// geschieht nichts.</summary>
	[UebersetzungsNeutral]
	public void ScrollIntoView() => Knoten.Surface?.ScrollIntoView(Knoten);

	/// <summary>Die Diagrammfläche des Knotens, oder <c>InvalidOperationException</c>,
	/// wenn der Knoten zu keiner gehört.</summary>
	private DiagramSurface Flaeche() =>
		Knoten.Surface
		?? throw new InvalidOperationException("Der Knoten gehört zu keiner Diagrammfläche.");

	/// <summary>Der in der Bedienungshilfe angezeigte Name eines Knotens, den sein Peer
	/// liefert; ohne ihn leer.</summary>
	private static string Name(DiagramNode k) =>
		CreatePeerForElement(k)?.GetName() ?? "";
}

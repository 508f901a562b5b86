using System.Collections.Generic;
using System.Collections.Specialized;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Layout;

/// <summary>
/// Die Basis der Panels, die für ihr <see cref="ItemsControl"/> nur die sichtbaren Container
/// halten. Die Ableitung entscheidet, welche Stellen sie zeigt; die Basis holt dafür Container
/// (<see cref="Realisiere"/>), nimmt sie zurück (<see cref="Gib"/>) und hält zurückgegebene in
/// einem Vorrat zur Wiederverwendung.
/// </summary>
public abstract class VirtualizingPanel : Panel
{
	/// <summary>Zurückgegebene Container, die auf ein neues Element warten.</summary>
	private readonly Stack<UIElement> _vorrat = new();

	/// <summary>Das <see cref="ItemsControl"/>, dessen Elemente das Panel zeigt; <see langword="null"/> ohne Besitzer.</summary>
	public ItemsControl? ItemsOwner => ItemsControl.GetItemsOwner(this);

	/// <summary>Die Anzahl der Elemente des Besitzers, realisiert oder nicht.</summary>
	public int ElementAnzahl => ItemsOwner?.AnzeigeAnzahl ?? 0;

	/// <summary>Rollt so, dass der Container des Elements <paramref name="index"/> sichtbar wird.</summary>
	public abstract void BringIndexIntoView(int index);

	/// <summary>Der realisierte Container für das Element <paramref name="index"/>, sonst <see langword="null"/>.</summary>
	public abstract UIElement? ContainerFuerIndex(int index);

	/// <summary>Die Stelle des Elements, für das <paramref name="container"/> steht, sonst <c>-1</c>.</summary>
	public abstract int IndexVonContainer(UIElement container);

	/// <summary>Die Elemente des Besitzers haben sich geändert.</summary>
	protected internal abstract void OnItemsChanged(NotifyCollectionChangedEventArgs e);

	/// <summary>
	/// Der vorbereitete Container für das Element <paramref name="index"/>, als Kind des Panels: ein Element,
	/// das sein eigener Container ist, wird selbst genommen, sonst einer aus dem Vorrat oder ein neuer.
	/// </summary>
	protected UIElement Realisiere(int index)
	{
		ItemsControl eigner = ItemsOwner!;
		object? element = eigner.LiesElement(index);
		UIElement container = eigner.IstEigenerContainer(element!) && element is UIElement { VisualParent: null } fremd
			? fremd
			: _vorrat.Count > 0 ? _vorrat.Pop() : eigner.NeuerContainer();
		eigner.Bereite(container, element!, index);
		if (container.VisualParent is null)
			Children.Add(container);
		return container;
	}

	/// <summary>
	/// Nimmt <paramref name="container"/> aus dem Panel und räumt ihn; ein erzeugter Container kommt in den
	/// Vorrat, ein Element, das sein eigener Container war, nicht.
	/// </summary>
	protected void Gib(UIElement container)
	{
		bool eigener = ReferenceEquals(container.GetValue(ItemsControl.ElementProperty), container);
		Children.Remove(container);
		if (ItemsOwner is { } eigner)
			eigner.Raeume(container);
		if (!eigener)
			_vorrat.Push(container);
	}

	/// <summary>Verwirft alle Container des Vorrats.</summary>
	protected void LeereVorrat() => _vorrat.Clear();

	/// <summary>Verwirft Container des Vorrats, bis höchstens <paramref name="hoechstens"/> übrig sind.</summary>
	protected void BeschneideVorrat(int hoechstens)
	{
		while (_vorrat.Count > hoechstens)
			_vorrat.Pop();
	}

	/// <summary>Das Panel ist nicht mehr Träger seines Besitzers: der Vorrat gehört zu dessen Containern und wird verworfen.</summary>
	internal virtual void HostVerloren() => LeereVorrat();
}

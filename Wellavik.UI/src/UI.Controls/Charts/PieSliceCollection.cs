/*
 * Works like ChartSeriesCollection, but for pie slices. Every insert, replace, remove or clear
 * keeps each PieSlice's Besitzer in step with its membership and then calls DatenGeaendert on the
 * PieChart.
 */
namespace Wellavik.UI.Controls.Charts;

using System.Collections.ObjectModel;

/// <summary>Sammlung der <see cref="PieSlice"/> eines Kreis-/Donut-Diagramms; hält die Rückreferenz in jedem Stück aktuell.</summary>
public sealed class PieSliceCollection : Collection<PieSlice>
{
	private readonly PieChart _besitzer;

	internal PieSliceCollection(PieChart besitzer) => _besitzer = besitzer;

	protected override void InsertItem(int index, PieSlice item)
	{
		ArgumentNullException.ThrowIfNull(item);
		if (item.Besitzer is not null)
			throw new InvalidOperationException("Das Stück gehört schon zu einem Diagramm.");
		base.InsertItem(index, item);
		item.Besitzer = _besitzer;
		_besitzer.DatenGeaendert();
	}

	protected override void SetItem(int index, PieSlice item)
	{
		ArgumentNullException.ThrowIfNull(item);
		if (item.Besitzer is not null && !ReferenceEquals(this[index], item))
			throw new InvalidOperationException("Das Stück gehört schon zu einem Diagramm.");
		// The old slice is released before the replacement. If the same instance is set again, the
		// line after the base call claims it again, so reassigning a slot keeps its owner.
		this[index].Besitzer = null;
		base.SetItem(index, item);
		item.Besitzer = _besitzer;
		_besitzer.DatenGeaendert();
	}

	protected override void RemoveItem(int index)
	{
		this[index].Besitzer = null;
		base.RemoveItem(index);
		_besitzer.DatenGeaendert();
	}

	protected override void ClearItems()
	{
		// Back-references are cleared while the items can still be enumerated, because after
		// base.ClearItems they are gone.
		foreach (var eintrag in this)
			eintrag.Besitzer = null;
		base.ClearItems();
		_besitzer.DatenGeaendert();
	}
}

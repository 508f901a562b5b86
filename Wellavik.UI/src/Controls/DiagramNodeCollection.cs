/*
 * Keeps a surface's node list in step with each node's Surface back-reference and the surface's
 * own bookkeeping. Insert and replace validate the new node before changing the list, so a
 * rejected node leaves it unchanged. The node is attached only after the base call has stored it,
 * and removals detach it after the base call.
 */
using System.Collections.ObjectModel;

namespace Wellavik.UI.Controls;

/// <summary>
///     Alle <see cref="DiagramNode" />s eines <see cref="DiagramSurface" />, in Zeichenordnung; ein Knoten steht in
///     höchstens einer Fläche, und die Zahl der Knoten ist begrenzt.
/// </summary>
public sealed class DiagramNodeCollection : Collection<DiagramNode>
{
    private const int KnotenMax = 100000;

    private readonly DiagramSurface _flaeche;

    internal DiagramNodeCollection(DiagramSurface flaeche) => _flaeche = flaeche;

    protected override void InsertItem(int index, DiagramNode item)
    {
        Pruefe(item);
        base.InsertItem(index, item);
        Nimm(item);
    }

    protected override void SetItem(int index, DiagramNode item)
    {
        var alt = this[index];
        // Re-setting the same node returns early; otherwise Pruefe would throw, because that
        // node's Surface is already set.
        if (alt == item) return;
        // Replacing keeps Count unchanged, so the limit check is skipped.
        Pruefe(item, ersetzt: true);
        base.SetItem(index, item);
        Gib(alt);
        Nimm(item);
    }

    protected override void RemoveItem(int index)
    {
        var alt = this[index];
        base.RemoveItem(index);
        Gib(alt);
    }

    protected override void ClearItems()
    {
        // The nodes are copied before clearing so each one can still be detached afterwards.
        var alte = this.ToArray();
        base.ClearItems();
        foreach (var k in alte) Gib(k);
    }

    private void Pruefe(DiagramNode item, bool ersetzt = false)
    {
        ArgumentNullException.ThrowIfNull(item);
        _flaeche.PruefeZugriff();
        // This also rejects a node already in this surface, so the same node cannot appear twice.
        if (item.Surface is not null) throw new InvalidOperationException("Der Knoten steht schon in einer Diagrammfläche.");
        if (!ersetzt && Count >= KnotenMax)
            throw new InvalidOperationException($"Höchstens {KnotenMax} Knoten.");
    }

    private void Nimm(DiagramNode k)
    {
        k.Surface = _flaeche;
        _flaeche.KnotenDazu(k);
    }

    private void Gib(DiagramNode k)
    {
        k.Surface = null;
        _flaeche.KnotenWeg(k);
    }
}

/*
 * Lets the user reorder nodes by dragging. A left press on a row records its position and
 * subscribes to pointer moves; once the pointer moves far enough, the selected visible rows are
 * dragged with the sibling lists they came from. Drag-over finds the drop location (before, after
 * or into a row, or the end of the roots) and shows a marker; a drop hands the entries to
 * Listenziehen.Lege, expands the target, selects the dropped nodes and scrolls to the first.
 * Releasing the pointer ends the wait for a drag.
 */
using System.Collections;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

public partial class TreeView
{
    /// <summary>So viele ausgewählte Knoten nimmt ein Ziehen höchstens mit.</summary>
    private const int MaxGezogene = 10_000;

    /// <summary>
    /// Insertion marker shown during drag-over and hidden on leave and drop.
    /// </summary>
    private readonly Ablagemarke _marke = new();

    /// <summary>
    /// Created once and reused, so the move handler removed later is the same delegate instance
    /// that was added.
    /// </summary>
    private RoutedEventHandler<PointerEventArgs>? _bewegt;

    /// <summary>
    /// Called from the static constructor; the handlers apply to every TreeView.
    /// </summary>
    private static void RegistriereZiehen()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TreeView), UIElement.PreviewPointerPressedEvent, (s, e) => ((TreeView)s).ZiehDruck(e), false);
        // Release clears the press and stops listening to moves, whether or not a drag started.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TreeView), UIElement.PreviewPointerReleasedEvent, (s, _) =>
        {
            ((TreeView)s)._ziehbeginn.Los();
            ((TreeView)s).HoereNichtMehr();
        }, false);
        EventManager.RegisterClassHandler<DragEventArgs>(typeof(TreeView), UIElement.DragEnterEvent, (s, e) => ((TreeView)s).Darueber(e), false);
        EventManager.RegisterClassHandler<DragEventArgs>(typeof(TreeView), UIElement.DragOverEvent, (s, e) => ((TreeView)s).Darueber(e), false);
        EventManager.RegisterClassHandler<DragEventArgs>(typeof(TreeView), UIElement.DragLeaveEvent, (s, _) => ((TreeView)s)._marke.Verberge(), false);
        EventManager.RegisterClassHandler<DragEventArgs>(typeof(TreeView), UIElement.DropEvent, (s, e) => ((TreeView)s).Abgelegt(e), false);
    }

    /// <summary>
    /// Merkt sich einen Linksdruck auf einer Zeile; bewegt sich der Zeiger danach weit genug, beginnt das Ziehen.
    /// </summary>
    private void ZiehDruck(PointerEventArgs e)
    {
        // Only left presses that land inside a row container start the wait, and only while
        // reordering is allowed.
        if (!CanReorderItems || e.GeaenderteTaste != ZeigerTasten.Links || ZeileVon(e.Source as Visual) < 0)
        {
            return;
        }
        _ziehbeginn.Druck(e.PositionIn(this));
        // Erst entfernen, damit der Handler nicht doppelt hängt.
        _bewegt ??= (_, r) => ZiehenBewegt(r);
        RemoveHandler(PointerMovedEvent, _bewegt);
        AddHandler(PointerMovedEvent, _bewegt);
    }

    /// <summary>Hört nicht mehr auf Zeigerbewegungen.</summary>
    private void HoereNichtMehr()
    {
        if (_bewegt != null)
        {
            RemoveHandler(PointerMovedEvent, _bewegt);
        }
    }

    private void ZiehenBewegt(PointerEventArgs e)
    {
        // Nothing happens until Ziehbeginn reports the pointer beyond its threshold.
        if (!_ziehbeginn.Gedrueckt || !_ziehbeginn.Ueberschritten(e.PositionIn(this)) || !CanReorderItems)
        {
            return;
        }
        // Move listening ends before the drag, so further moves cannot start a second one.
        HoereNichtMehr();
        // Gezogen werden die ausgewählten sichtbaren Knoten, in Anzeigereihenfolge, jeder mit seiner Geschwisterliste.
        var satz = new List<object>();
        // Selected nodes that are not visible are not dragged; at most MaxGezogene are taken.
        for (int i = 0; i < _zeilen.Count && satz.Count < MaxGezogene; i++)
        {
            if (Auswahl.IstAusgewaehlt(_zeilen[i].Knoten))
            {
                satz.Add(_zeilen[i].Knoten);
            }
        }
        if (satz.Count == 0)
        {
            return;
        }
        // Each dragged node's sibling list is captured now, before the drop can change the rows.
        var herkunft = new Dictionary<object, IList?>(ReferenceEqualityComparer.Instance);
        foreach (var k in satz)
        {
            herkunft[k] = GeschwisterVon(k);
        }
        var logik = new ListenEintraege(this, satz, k => herkunft.GetValueOrDefault(k));
        DragDrop.DoDragDrop(this, Listenziehen.Daten(logik, null), DragDropEffects.Copy | DragDropEffects.Move, null);
    }

    /// <summary>
    /// Walks up the visual tree from the press target to the nearest row container the generator
    /// knows, stopping at the control or after MaxBaumTiefe steps; -1 when none.
    /// </summary>
    private int ZeileVon(Visual? v)
    {
        for (int w = 0; v != null && !ReferenceEquals(v, this) && w < MaxBaumTiefe; v = v.VisualParent, w++)
        {
            if (v is TreeViewItem z)
            {
                int index = ItemContainerGenerator.IndexFromContainer(z);
                if (index >= 0)
                {
                    return index;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Die veränderbare Liste, in der der sichtbare Knoten steht: bei Wurzelknoten die der Leiste, sonst die Kinderliste
    /// seines Elternknotens; <c>null</c>, wenn es keine gibt.
    /// </summary>
    private IList? GeschwisterVon(object knoten)
    {
        int index = IndexVon(knoten);
        if (index < 0)
        {
            return null;
        }
        // Root rows belong to the control's own item list, others to their parent's child list
        // from the Baum; either is passed through Listenziehen.Veraenderbar.
        object? eltern = _zeilen[index].Eltern;
        return eltern == null
            ? Listenziehen.Veraenderbar(this)
            : Listenziehen.Veraenderbar(Baum?.KinderListe(eltern));
    }

    /// <summary>Ob der Knoten oder einer seiner sichtbaren Vorfahren zu den Gezogenen gehört.</summary>
    private bool InGezogenen(object? knoten, ListenEintraege logik)
    {
        // Climbs through visible rows only; a node that is not visible ends the climb with false.
        var gezogen = new HashSet<object>(logik.Eintraege, ReferenceEqualityComparer.Instance);
        for (int i = 0; knoten != null && i < MaxBaumTiefe; i++)
        {
            if (gezogen.Contains(knoten))
            {
                return true;
            }
            int index = IndexVon(knoten);
            knoten = index < 0 ? null : _zeilen[index].Eltern;
        }
        return false;
    }

    /// <summary>
    /// Die Ablagestelle an der Zeigerposition: in der mittleren Hälfte einer Zeile ans Ende ihrer Kinder, im oberen Viertel
    /// davor, im unteren dahinter; außerhalb aller Zeilen ans Ende der Wurzeln. Was nicht geht, liefert kein Ziel.
    /// </summary>
    private Ablage? Ablagestelle(DragEventArgs e, ListenEintraege logik)
    {
        // Pointer height in control coordinates, used to place the marker.
        var zeiger = e.GetPosition(this);
        double zeigerHoehe = zeiger.Y;
        var host = ItemsHost;
        if (host != null)
        {
            foreach (UIElement kind in host.Children)
            {
                if (kind is not TreeViewItem zeile)
                {
                    continue;
                }
                int index = ItemContainerGenerator.IndexFromContainer(zeile);
                if (index < 0)
                {
                    continue;
                }
                zeiger = e.GetPosition(zeile);
                double imKnoten = zeiger.Y;
                double hoehe = zeile.Bounds.Height;
                // Rows not under the pointer are skipped.
                if (imKnoten < 0 || imKnoten >= hoehe)
                {
                    continue;
                }
                var (knoten, eltern, tiefe) = _zeilen[index];
                // Top of the row in control coordinates.
                double vor = zeigerHoehe - imKnoten;
                double relEinzug = tiefe * Einrueckung;
                // Example: a row 20 high; a pointer at 8 in it lies in [5, 15) and drops into the
                // row, at 3 before it, at 17 after it with the marker at the row's bottom.
                if (imKnoten >= hoehe / 4 && imKnoten < hoehe * 3 / 4)
                {
                    // Hinein: ans Ende der Kinder, sofern der Knoten nicht selbst gezogen wird.
                    if (!InGezogenen(knoten, logik) && Listenziehen.Veraenderbar(Baum?.KinderListe(knoten)) is { } liste)
                    {
                        return new Ablage(liste, liste.Count, knoten, vor, hoehe, relEinzug);
                    }
                    // Dropping into a dragged node or a node without a changeable child list gives
                    // no target.
                    return null;
                }
                // Dropping beside a node whose parent or a visible ancestor of it is dragged would
                // put entries inside the dragged subtree.
                if (eltern != null && InGezogenen(eltern, logik))
                {
                    return null;
                }
                var geschwister = GeschwisterVon(knoten);
                if (geschwister == null)
                {
                    return null;
                }
                int stelle = Listenziehen.Stelle(geschwister, knoten);
                return imKnoten < hoehe / 4
                    ? new Ablage(geschwister, stelle, null, vor, 0, relEinzug)
                    : new Ablage(geschwister, stelle + 1, null, vor + hoehe, 0, relEinzug);
            }
        }
        // Der Zeiger traf keine Zeile: abgelegt wird ans Ende.
        var ende = Listenziehen.Veraenderbar(this);
        return ende == null ? null : new Ablage(ende, ende.Count, null, 0, 0, 0);
    }

    private void Darueber(DragEventArgs e)
    {
        // Another handler already took this event.
        if (e.Handled)
        {
            return;
        }
        var logik = Listenziehen.Eintraege(e);
        if (logik != null && Ablagestelle(e, logik) is { } ziel)
        {
            var (_, _, hinein, oben, hoehe, einzug) = ziel;
            if (hinein == null)
            {
                _marke.Zeige(this, einzug, oben, Bounds.Width - einzug, 2);
            }
            else
            {
                // Beim Ablegen hinein wird die ganze Zeile markiert.
                _marke.Zeige(this, einzug, oben + hoehe / 2, Bounds.Width - einzug, hoehe);
            }
            // Drags that started in this control are limited to moving.
            if (ReferenceEquals(logik.Quelle, this))
            {
                e.Effects = e.AllowedEffects & DragDropEffects.Move;
            }
            e.Handled = true;
        }
        else
        {
            // No target: the drop is refused and the marker hidden.
            e.Effects = DragDropEffects.None;
            _marke.Verberge();
        }
    }

    private void Abgelegt(DragEventArgs e)
    {
        // Hidden first, so the marker goes even when the drop is not taken.
        _marke.Verberge();
        if (e.Handled || Listenziehen.Eintraege(e) is not { } logik || Ablagestelle(e, logik) is not { } ziel)
        {
            return;
        }
        // Entries from this control are always moved; from elsewhere only when the effect is Move,
        // else copied.
        bool verschieben = ReferenceEquals(logik.Quelle, this) || e.Effects == DragDropEffects.Move;
        // When Lege reports failure, the event stays unhandled and the selection is untouched.
        if (!Listenziehen.Lege(ziel.Liste, ziel.Stelle, logik, verschieben))
        {
            return;
        }
        e.Effects = verschieben ? DragDropEffects.Move : DragDropEffects.Copy;
        e.Handled = true;
        if (ziel.Hinein != null)
        {
            // The target node is expanded so the dropped children become visible rows.
            SetzeAufgeklappt(ziel.Hinein, true);
        }
        // The dropped entries become the new selection.
        Auswahl.Leere();
        foreach (var knoten in logik.Eintraege)
        {
            Auswahl.Fuege(knoten);
        }
        ScrollIntoView(logik.Eintraege[0]);
    }
}

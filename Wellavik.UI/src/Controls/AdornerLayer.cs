/*
 * Keeps adorners positioned over their elements. Each layout pass maps every adorned element's
 * bounds into this layer's coordinates, then measures and arranges its adorner on that box.
 * Adorners whose element is hidden or in another visual tree are detached. The box is stored on
 * each adorner, so FuehreNach can start a new measure once an element has moved. On every arrange,
 * a layer holding adorners reports itself to its nearest Fensterwurzel ancestor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

public sealed class AdornerLayer : FrameworkElement
{
    private readonly List<Adorner> _schmuck = new();

    internal AdornerLayer()
    {
    }

    /// <summary>
    /// The search starts at the parent, not at the visual itself, and the nearest AdornerDecorator
    /// or Fensterwurzel wins. Null is returned at the top of the tree or after MaxBaumTiefe steps.
    /// </summary>
    public static AdornerLayer? GetAdornerLayer(Visual visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        int tiefe = 0;
        for (var v = visual.VisualParent; v != null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
        {
            if (v is AdornerDecorator decorator)
                return decorator.AdornerLayer;
            if (v is Fensterwurzel wurzel)
                return wurzel.Schmuckebene;
        }
        return null;
    }

    public void Add(Adorner adorner)
    {
        ArgumentNullException.ThrowIfNull(adorner);
        // An adorner belongs to at most one layer, this one included, so adding it twice throws.
        if (adorner.Ebene != null)
            throw new InvalidOperationException("Der Schmuck liegt schon in einer Ebene.");

        adorner.Ebene = this;
        // Resetting the box makes the next FuehreNach see a change, unless the element's box is
        // still Empty.
        adorner.Zuletzt = Rect.Empty;
        _schmuck.Add(adorner);
        AddVisualChild(adorner);
        InvalidateMeasure();
    }

    public void Remove(Adorner adorner)
    {
        ArgumentNullException.ThrowIfNull(adorner);
        // Adorners that belong to another layer, or to none, are ignored.
        if (!ReferenceEquals(adorner.Ebene, this))
            return;

        _schmuck.Remove(adorner);
        // ArrangeOverride may already have detached an adorner whose box was Empty.
        if (ReferenceEquals(adorner.VisualParent, this))
            RemoveVisualChild(adorner);
        adorner.Ebene = null;
        InvalidateMeasure();
    }

    public Adorner[]? GetAdorners(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var treffer = _schmuck.Where(a => ReferenceEquals(a.AdornedElement, element)).ToArray();
        // No match yields null rather than an empty array.
        return treffer.Length == 0 ? null : treffer;
    }

    public void Update() => InvalidateArrange();

    internal bool FuehreNach(Fensterwurzel wurzel)
    {
        // Returns false when there is nothing to track or the root differs. Otherwise it returns
        // true, and any moved element invalidates measure once.
        if (_schmuck.Count == 0 || !GleicheWurzel(wurzel))
            return false;

        foreach (var adorner in _schmuck)
        {
            if (Lage(adorner.AdornedElement) != adorner.Zuletzt)
            {
                InvalidateMeasure();
                break;
            }
        }
        return true;
    }

    private void Melde()
    {
        if (_schmuck.Count == 0)
            return;

        int tiefe = 0;
        for (var v = VisualParent; v != null && tiefe++ < MaxBaumTiefe; v = v.VisualParent)
        {
            if (v is Fensterwurzel wurzel)
            {
                wurzel.MeldeSchmuckebene(this);
                return;
            }
        }
    }

    /// <summary>
    /// The layer itself never reports a hit at a point.
    /// </summary>
    protected override bool HitTestCore(Point lokal) => false;

    protected override Size MeasureOverride(Size verfuegbar)
    {
        foreach (var adorner in _schmuck)
        {
            var lage = Lage(adorner.AdornedElement);
            if (!lage.IsEmpty)
                adorner.Measure(new Size(lage.Width, lage.Height));
        }
        // Returns a zero desired size, so the layer adds nothing to its parent's measurement.
        return default;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Melde();
        // index counts attached adorners, so visible ones keep list order among the children. With
        // boxes Empty, A, B, the two visible adorners take slots 0 and 1.
        int index = 0;
        foreach (var adorner in _schmuck)
        {
            var lage = Lage(adorner.AdornedElement);
            adorner.Zuletzt = lage;
            bool angehaengt = ReferenceEquals(adorner.VisualParent, this);
            if (lage.IsEmpty)
            {
                // Adorners whose box is Empty are detached instead of arranged. They are inserted
                // again once their box is non-empty.
                if (angehaengt)
                    RemoveVisualChild(adorner);
            }
            else
            {
                if (!angehaengt)
                    InsertVisualChild(index, adorner);
                index++;
                adorner.Arrange(lage);
            }
        }
        return endgroesse;
    }

    private Rect Lage(UIElement element)
    {
        // Returns Empty when the element or an ancestor is not Visible, when it sits in another
        // tree, or when this layer's own root transform cannot be inverted.
        if (!Sichtbar(element) || !GleicheWurzel(element) || !LokalZuWurzel.TryInvert(out var zuLokal))
            return Rect.Empty;

        // Composes the element's root transform with the inverse of this layer's, so element-local
        // points land in layer coordinates.
        var transform = element.LokalZuWurzel * zuLokal;
        double breite = element.Bounds.Width;
        double hoehe = element.Bounds.Height;
        var obenLinks = transform.Transform(new Point(0, 0));
        var obenRechts = transform.Transform(new Point(breite, 0));
        var untenLinks = transform.Transform(new Point(0, hoehe));
        var untenRechts = transform.Transform(new Point(breite, hoehe));
        // The result is the axis-aligned box around all four corners. A 100x50 element rotated 90
        // degrees gives a 50x100 box, and a pure shift by (10, 20) gives (10, 20, 100, 50).
        double links = Math.Min(Math.Min(obenLinks.X, obenRechts.X), Math.Min(untenLinks.X, untenRechts.X));
        double oben = Math.Min(Math.Min(obenLinks.Y, obenRechts.Y), Math.Min(untenLinks.Y, untenRechts.Y));
        double rechts = Math.Max(Math.Max(obenLinks.X, obenRechts.X), Math.Max(untenLinks.X, untenRechts.X));
        double unten = Math.Max(Math.Max(obenLinks.Y, obenRechts.Y), Math.Max(untenLinks.Y, untenRechts.Y));
        return new Rect(links, oben, rechts - links, unten - oben);
    }

    /// <summary>
    /// The element and each ancestor, up to MaxBaumTiefe visuals in all, must be Visible.
    /// </summary>
    private static bool Sichtbar(Visual element)
    {
        int tiefe = 0;
        for (Visual? v = element; v != null && tiefe++ < MaxBaumTiefe; v = v.VisualParent)
        {
            if (v.Visibility != Visibility.Visible)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Climbs both chains to their topmost parent, each bounded by MaxBaumTiefe, and compares the
    /// two tops by reference.
    /// </summary>
    private bool GleicheWurzel(Visual element)
    {
        Visual? wurzelElement = element;
        Visual? wurzelEigen = this;

        int tiefe = 0;
        while (true)
        {
            var eltern = wurzelElement?.VisualParent;
            if (eltern == null || tiefe++ >= MaxBaumTiefe)
                break;
            wurzelElement = eltern;
        }

        tiefe = 0;
        while (true)
        {
            var eltern = wurzelEigen?.VisualParent;
            if (eltern == null || tiefe++ >= MaxBaumTiefe)
                break;
            wurzelEigen = eltern;
        }

        return ReferenceEquals(wurzelElement, wurzelEigen);
    }
}

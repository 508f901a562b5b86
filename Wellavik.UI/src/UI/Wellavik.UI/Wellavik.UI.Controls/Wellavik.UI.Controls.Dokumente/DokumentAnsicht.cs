/*
 * Shows a FlowDocument by laying it out once with DokumentSatz.Setze and caching the result along
 * with the document's Stand and the width it was set for. MeasureOverride chooses the width and
 * rebuilds the layout when the document, its Stand or the width has changed. The public query
 * methods first call Aktualisiere, which can re-lay the document at the last measured width.
 * Elements produced by the layout become visual children, are placed in ArrangeOverride and are
 * drawn in OnRender after the background.
 */
using System.Collections.Generic;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Automation;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Zeigt ein <see cref="FlowDocument"/> - Absätze, Tabellen, Listen.
/// </summary>
public class DokumentAnsicht : FrameworkElement
{
    /// <summary>
    /// A change calls DokumentGewechselt, which moves the change-event subscription from the old
    /// document to the new one and throws away the cached layout.
    /// </summary>
    public static readonly WellavikProperty<FlowDocument?> DocumentProperty =
        WellavikProperty.Register<DokumentAnsicht, FlowDocument?>(
            nameof(Document), new PropertyMetadata<FlowDocument?>(null)
            {
                Geaendert = (o, alt, neu) =>
                    ((DokumentAnsicht)o).DokumentGewechselt(alt, neu)
            });

    /// <summary>
    /// Satzbreite, wenn die Ansicht keine vorgibt.
    /// </summary>
    public const double StandardBreite = 600;

    /// <summary>
    /// Cached layout. It is null before the first layout, after a document or writing-direction
    /// change, and while there is no document.
    /// </summary>
    private DokumentSatz? _satz;
    /// <summary>
    /// The document Stand the cache was built for. Comparing it with the current Stand shows when
    /// the layout is stale.
    /// </summary>
    private int _stand = -1;
    /// <summary>
    /// Stays NaN until a measure pass sets a width, so Aktualisiere cannot lay out before then.
    /// </summary>
    private double _breite = double.NaN;
    /// <summary>
    /// The elements this view has added as visual children, kept so a rebuild can remove those that
    /// left the layout.
    /// </summary>
    private readonly List<UIElement> _elemente = new List<UIElement>();

    public DokumentAnsicht()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new DokumentAnsichtAutomationPeer(this);

    public FlowDocument? Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    /// <summary>
    /// Die Höhe des Gesetzten (0 ohne Dokument).
    /// </summary>
    public double Gesamthoehe => _satz?.Hoehe ?? 0;

    internal DokumentSatz? Satz => _satz;

    #region Messung

    /// <summary>
    /// Das Rechteck eines Absatzes in Koordinaten dieser Ansicht
    /// (leer, wenn nicht vorhanden).
    /// </summary>
    public Rect AbsatzRechteck(Paragraph absatz)
    {
        var s = Finde(absatz);
        return s != null
            ? new Rect(s.Ursprung.X, s.Ursprung.Y, s.Layout.Breite, s.Layout.Hoehe)
            : default;
    }

    /// <summary>
    /// Die Zeilenzahl eines Absatzes (0, wenn nicht vorhanden).
    /// </summary>
    public int ZeilenVon(Paragraph absatz) => Finde(absatz)?.Layout.Zeilen.Count ?? 0;

    /// <summary>
    /// Das Rechteck einer Zeile in Koordinaten dieser Ansicht.
    /// </summary>
    public Rect ZeilenRechteck(Paragraph absatz, int zeile)
    {
        var s = Finde(absatz);
        // The uint cast rejects negative and too-large indices in one comparison: -1 becomes
        // 4294967295 and fails the check.
        if (s == null || (uint)zeile >= (uint)s.Layout.Zeilen.Count) return default;
        var z = s.Layout.Zeilen[zeile];
        return new Rect(s.Ursprung.X + z.X, s.Ursprung.Y + z.Oben, z.Breite, z.Hoehe);
    }

    /// <summary>
    /// Die Grundlinie einer Zeile (NaN, wenn nicht vorhanden).
    /// </summary>
    public double GrundlinieVon(Paragraph absatz, int zeile)
    {
        var s = Finde(absatz);
        return s != null && (uint)zeile < (uint)s.Layout.Zeilen.Count
            ? s.Ursprung.Y + s.Layout.Zeilen[zeile].Grundlinie
            : double.NaN;
    }

    /// <summary>
    /// Das Rechteck der Marke eines Listeneintrags (null, wenn nicht gefunden).
    /// </summary>
    public Rect? MarkeRechteck(ListItem eintrag)
    {
        Aktualisiere();
        if (_satz == null) return null;
        // Linear search by reference identity; the first matching mark wins.
        foreach (var (e, layout, ursprung, _) in _satz.Marken)
        {
            if (ReferenceEquals(e, eintrag))
                return new Rect(ursprung.X, ursprung.Y, layout.Breite, layout.Hoehe);
        }
        return null;
    }

    /// <summary>
    /// Die Grundlinie der ersten Zeile der Marke eines Listeneintrags (NaN ohne Treffer).
    /// </summary>
    public double MarkenGrundlinie(ListItem eintrag)
    {
        Aktualisiere();
        if (_satz == null) return double.NaN;
        foreach (var (e, layout, ursprung, _) in _satz.Marken)
        {
            // A matching mark with no lines is skipped, and the search goes on to later entries.
            if (ReferenceEquals(e, eintrag) && layout.Zeilen.Count > 0)
                return ursprung.Y + layout.Zeilen[0].Grundlinie;
        }
        return double.NaN;
    }

    /// <summary>
    /// Das Rechteck einer Tabellenzelle in Koordinaten dieser Ansicht
    /// (leer, wenn nicht vorhanden).
    /// </summary>
    public Rect ZellRechteck(TableCell zelle)
    {
        Aktualisiere();
        return _satz != null && _satz.Zellen.TryGetValue(zelle, out var r) ? r : default;
    }

    private SatzAbsatz? Finde(Paragraph absatz)
    {
        Aktualisiere();
        if (_satz == null) return null;
        foreach (var s in _satz.Absaetze)
        {
            if (ReferenceEquals(s.Absatz, absatz)) return s;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds only when there is a document, the cache is missing or stale, and a finite width is
    /// known. Otherwise queries see the old layout or none.
    /// </summary>
    private void Aktualisiere()
    {
        var d = Document;
        if (d != null && (_satz == null || _stand != d.Stand) && double.IsFinite(_breite))
            Setze(d, _breite);
    }

    #endregion

    private void DokumentGewechselt(FlowDocument? alt, FlowDocument? neu)
    {
        if (alt != null) alt.Geaendert -= Geaendert;
        if (neu != null) neu.Geaendert += Geaendert;
        // Resetting both values makes the next measure pass rebuild the layout.
        _satz = null;
        _stand = -1;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// The layout is kept here; the next measure notices the new Stand and rebuilds.
    /// </summary>
    private void Geaendert(object? sender, System.EventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    internal override bool BleibtUngespiegelt => true;

    private protected override void SchreibrichtungGeaendert()
    {
        // Only the layout is dropped; with _satz null, the next measure or query rebuilds anyway.
        _satz = null;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var d = Document;
        if (d == null)
        {
            Elemente(new List<UIElement>());
            _satz = null;
            return default;
        }
        // An infinite available width falls back to the document's PageWidth, then to
        // StandardBreite. Example: Width=∞ and PageWidth=NaN give 600.
        double breite = double.IsFinite(verfuegbar.Width) ? verfuegbar.Width
            : double.IsFinite(d.PageWidth) ? d.PageWidth : StandardBreite;
        if (_satz == null || _stand != d.Stand || !breite.Equals(_breite))
            Setze(d, breite);
        // Every path above leaves _satz set, because Setze assigns it whenever it was null.
        return new Size(breite, _satz!.Hoehe);
    }

    private void Setze(FlowDocument d, double breite)
    {
        _satz = DokumentSatz.Setze(this, d, breite, true);
        (_stand, _breite) = (d.Stand, breite);
        // Keeps only the element from each (element, frame) pair.
        Elemente(_satz.Elemente.ConvertAll(e => e.Item1));
        InvalidateVisual();
    }

    private void Elemente(List<UIElement> neu)
    {
        // Walks backwards so RemoveAt does not shift entries still to be checked. A child is
        // detached only if this view is its visual parent.
        for (int i = _elemente.Count - 1; i >= 0; i--)
        {
            if (neu.Contains(_elemente[i])) continue;
            if (ReferenceEquals(_elemente[i].VisualParent, this))
                RemoveVisualChild(_elemente[i]);
            _elemente.RemoveAt(i);
        }
        foreach (var e in neu)
        {
            // Elements that already have a visual parent are neither added nor tracked, and
            // ArrangeOverride skips them.
            if (_elemente.Contains(e) || e.VisualParent != null) continue;
            AddVisualChild(e);
            _elemente.Add(e);
        }
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        if (_satz != null)
        {
            foreach (var (e, rahmen) in _satz.Elemente)
            {
                // Only this view's own children are arranged, using the frame the layout gave
                // them.
                if (ReferenceEquals(e.VisualParent, this)) e.Arrange(rahmen);
            }
        }
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var hintergrund = Document?.Background;
        // The background fills the whole bounds first, and the layout is drawn over it.
        if (hintergrund != null)
            dc.DrawRectangle(hintergrund, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        _satz?.Zeichne(dc, new Rect(0, 0, Bounds.Width, Bounds.Height));
    }
}

/*
 * Draws a stroke collection and turns pointer input into ink, erasing, or lasso selection and
 * moving, according to EditingMode. Class handlers route pointer and key events to private
 * methods. Each gesture keeps its own state keyed by pointer id (_laufend, _radiert, _lasso,
 * _verschiebt) from press through move to release. Each change to the collection raises
 * StrokesChanged, which records an undo step unless a step is being applied or a group is open.
 * Erasing and DeleteSelection open a group so the whole gesture becomes one step. Rendering draws
 * highlighters, then ink, then the stroke in progress, the lasso and the selection frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Die Zeichenfläche: aufgezeichnete Striche werden gezeigt – Maus, Finger
/// <i>und Stift</i> (Eingabeart, Druck). <see cref="Strokes"/> ist die Sammlung,
/// an die Bearbeitungen Änderungsmeldungen senden; <see cref="StrokeCollected"/>
/// meldet jeden fertigen Strich.
/// </summary>
public class InkCanvas : Control
{
    /// <summary>Breite des Radierers in dp.</summary>
    public static readonly WellavikProperty<double> EraserSizeProperty = WellavikProperty.Register<InkCanvas, double>(
        nameof(EraserSize), new PropertyMetadata<double>(16)
        {
            Begrenzung = (_, w) => double.IsFinite(w) ? Math.Clamp(w, 1, 500) : 16,
        });

    /// <summary>Was eine Eingabe tut: aufzeichnen, radieren oder auswählen.</summary>
    public static readonly WellavikProperty<InkCanvasEditingMode> EditingModeProperty = WellavikProperty.Register<InkCanvas, InkCanvasEditingMode>(
        nameof(EditingMode), new PropertyMetadata<InkCanvasEditingMode>(InkCanvasEditingMode.Ink)
        {
            Geaendert = (o, _, _) => ((InkCanvas)o).ModusGewechselt(),
        });

    /// <summary>Obergrenze der Schritte, die sich rückgängig machen lassen.</summary>
    public const int MaxSchritte = 200;

    /// <summary>
    /// Handed to every new stroke, both when a press starts one and when the release finishes it.
    /// </summary>
    private DrawingAttributes _attribute = new();
    /// <summary>
    /// Kept subscribed through Melde; only the Strokes setter swaps it out.
    /// </summary>
    private StrokeCollection _striche;

    /// <summary>
    /// Stacks whose top is the last element; Merke drops the oldest once there are more than
    /// MaxSchritte.
    /// </summary>
    private readonly List<Schritt> _rueckgaengig = new();
    private readonly List<Schritt> _wiederholen = new();

    // Stand vor einer laufenden Gruppe; solange sie läuft oder ein Schritt
    // angewendet wird, erzeugen Änderungsmeldungen keine eigenen Schritte.
    private Stroke[]? _gruppe;
    /// <summary>
    /// True only while Wende rebuilds the collection, so its Clear and Add calls do not record
    /// steps of their own.
    /// </summary>
    private bool _wendetAn;

    // Auswahl + aktuelle Nutzereingabe: Lasso, Verschieben, Radieren (null = keine).
    private readonly List<Stroke> _auswahl = new();
    /// <summary>
    /// Points of the lasso for the pointer that started it; BewegtSonst stops adding them at 10000.
    /// </summary>
    private (uint Id, List<Point> Punkte)? _lasso;
    /// <summary>
    /// Voriger stays at the press point while Letzter follows the pointer. For example, pressing at
    /// (10,10) and releasing at (15,12) gives a move step with Dx 5 and Dy 2.
    /// </summary>
    private (uint Id, Point Voriger, Point Letzter)? _verschiebt;
    private uint? _radiert;
    /// <summary>
    /// Last erase position; the next move interpolates from here so fast drags leave no gaps.
    /// </summary>
    private Point _radierPunkt;
    private Pen? _auswahlStift;

    // Der Strich, der gerade aufgezeichnet wird.
    private (uint Id, StylusPointCollection Punkte, PathGeometry? Kontur, Stroke Strich)? _laufend;

    /// <summary>
    /// Routes press, move, release and key-down events of every InkCanvas to its private handlers.
    /// </summary>
    static InkCanvas()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(InkCanvas),
            PointerPressedEvent,
            (object s, PointerEventArgs e) => ((InkCanvas)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(InkCanvas),
            PointerMovedEvent,
            (object s, PointerEventArgs e) => ((InkCanvas)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(InkCanvas),
            PointerReleasedEvent,
            (object s, PointerEventArgs e) => ((InkCanvas)s).Losgelassen(e));
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(InkCanvas),
            KeyDownEvent,
            (object s, KeyEventArgs e) => ((InkCanvas)s).Taste(e));
    }

    public InkCanvas()
    {
        Automation.Rolle = AutomationRolle.Bild;
        ClipToBounds = true;
        _striche = new StrokeCollection();
        // Without this subscription, changes to the initial collection would neither repaint nor
        // record undo steps.
        Melde(null, _striche);
    }

    /// <summary>Die Striche, aus denen die Zeichenfläche besteht.</summary>
    public StrokeCollection Strokes
    {
        get => _striche;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(value, _striche)) return;
            // Moves both event subscriptions from the old collection to the new one.
            Melde(_striche, value);
            _striche = value;
            // Existing steps hold strokes of the old collection, so both stacks and the selection
            // are dropped.
            _rueckgaengig.Clear();
            _wiederholen.Clear();
            _auswahl.Clear();
            InvalidateVisual();
        }
    }

    /// <summary>Vorgaben für die Form der Striche.</summary>
    public DrawingAttributes DefaultDrawingAttributes
    {
        get => _attribute;
        set => _attribute = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Was eine Eingabe tut.</summary>
    public InkCanvasEditingMode EditingMode
    {
        get => GetValue(EditingModeProperty);
        set => SetValue(EditingModeProperty, value);
    }

    /// <summary>Breite des Radierers in dp.</summary>
    public double EraserSize
    {
        get => GetValue(EraserSizeProperty);
        set => SetValue(EraserSizeProperty, value);
    }

    /// <summary>Meldet jeden fertig aufgezeichneten Strich.</summary>
    public event EventHandler<InkCanvasStrokeCollectedEventArgs>? StrokeCollected;

    /// <summary>Die ausgewählten Striche, in der Reihenfolge der Sammlung.</summary>
    public IReadOnlyList<Stroke> GetSelectedStrokes() => [.. _auswahl];

    /// <summary>Ob es etwas rückgängig zu machen gibt.</summary>
    public bool CanUndo => _rueckgaengig.Count > 0;

    /// <summary>Ob es etwas zu wiederholen gibt.</summary>
    public bool CanRedo => _wiederholen.Count > 0;

    /// <summary>Wählt die gegebenen Striche aus (ersetzt die bisherige Auswahl).</summary>
    public void Select(IEnumerable<Stroke> striche)
    {
        ArgumentNullException.ThrowIfNull(striche);
        _auswahl.Clear();
        // Keeps only strokes owned by the current collection and skips duplicates, in the order
        // the caller gives them.
        foreach (var s in striche)
            if (ReferenceEquals(s.Besitzer, _striche) && !_auswahl.Contains(s))
                _auswahl.Add(s);
        InvalidateVisual();
    }

    /// <summary>Entfernt die ausgewählten Striche (als ein Schritt).</summary>
    public void DeleteSelection()
    {
        if (_auswahl.Count == 0) return;
        // Gruppe snapshots the collection first, so removing several strokes yields one undo step
        // instead of one step per removal.
        Gruppe(() =>
        {
            // The loop runs over a copy of the selection.
            foreach (var s in _auswahl.ToList()) _striche.Remove(s);
        });
        _auswahl.Clear();
        InvalidateVisual();
    }

    /// <summary>Macht den letzten Schritt rückgängig. Meldet, ob es etwas gab.</summary>
    public bool Undo() => Wende(_rueckgaengig, _wiederholen, rueckwaerts: true);

    /// <summary>Wiederholt einen rückgängig gemachten Schritt. Meldet, ob es etwas gab.</summary>
    public bool Redo() => Wende(_wiederholen, _rueckgaengig, rueckwaerts: false);

    // ---------------------------------------------------------- Rückgängig/Wiederholen

    private bool Wende(List<Schritt> von, List<Schritt> nach, bool rueckwaerts)
    {
        // Moves the top step from one stack to the other. Snapshot steps restore a whole stroke
        // list; move steps shift points by the signed offset.
        if (von.Count == 0) return false;
        var schritt = von[^1];
        von.RemoveAt(von.Count - 1);
        _wendetAn = true;
        try
        {
            if (schritt.Verschoben is null)
            {
                // For example, undoing a step with Vorher [A,B] and Nachher [A] clears the
                // collection and re-adds A and B.
                _striche.Clear();
                foreach (var s in rueckwaerts ? schritt.Vorher : schritt.Nachher) _striche.Add(s);
            }
            else
            {
                Verschiebe(schritt.Verschoben,
                    rueckwaerts ? -schritt.Dx : schritt.Dx,
                    rueckwaerts ? -schritt.Dy : schritt.Dy);
            }
        }
        finally { _wendetAn = false; }
        nach.Add(schritt);
        // Strokes no longer owned by the collection leave the selection.
        _auswahl.RemoveAll(s => !ReferenceEquals(s.Besitzer, _striche));
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Nested calls reuse the outer snapshot; only the outermost call ends the group and records
    /// the step.
    /// </summary>
    private void Gruppe(Action tun)
    {
        var geschachtelt = _gruppe is not null;
        _gruppe ??= _striche.ToArray();
        try { tun(); }
        finally { if (!geschachtelt) BeendeGruppe(); }
    }

    private void BeendeGruppe()
    {
        var vorher = _gruppe!;
        _gruppe = null;
        // Compares stroke references in order. An erase over empty space leaves the same sequence
        // and records nothing.
        if (!vorher.AsSpan().SequenceEqual(_striche.ToArray()))
            Merke(new Schritt(vorher, _striche.ToArray()));
    }

    private void Merke(Schritt schritt)
    {
        _rueckgaengig.Add(schritt);
        // The 201st step evicts the oldest one; any new step also empties the redo stack.
        if (_rueckgaengig.Count > MaxSchritte) _rueckgaengig.RemoveAt(0);
        _wiederholen.Clear();
    }

    // ------------------------------------------------ Striche und ihre Pflege

    private void Melde(StrokeCollection? alt, StrokeCollection neu)
    {
        // The old collection is null only on the first call, from the constructor.
        if (alt is not null)
        {
            alt.StrokesChanged -= SammlungGeaendert;
            alt.StrichGeaendert -= StrichGeaendert;
        }
        neu.StrokesChanged += SammlungGeaendert;
        neu.StrichGeaendert += StrichGeaendert;
    }

    private void SammlungGeaendert(object? sender, StrokeCollectionChangedEventArgs e)
    {
        NachAenderung(e);
        InvalidateVisual();
    }

    /// <summary>
    /// Changes inside a single stroke only repaint; they never record a step here.
    /// </summary>
    private void StrichGeaendert(Stroke s) => InvalidateVisual();

    /// <summary>
    /// Rebuilds the earlier state from the event. For example, after adding C to [A,B], Added is
    /// {C} and Vorher becomes [A,B]. Removed strokes are appended after the remaining ones.
    /// </summary>
    private void NachAenderung(StrokeCollectionChangedEventArgs e)
    {
        if (_wendetAn || _gruppe is not null) return;
        var nachher = _striche.ToArray();
        var vorher = nachher.Where(s => !e.Added.Contains(s)).Concat(e.Removed).ToArray();
        Merke(new Schritt(vorher, nachher));
        _auswahl.RemoveAll(s => !ReferenceEquals(s.Besitzer, _striche));
    }

    /// <summary>
    /// Rewrites each point with a shifted X and Y, keeping its other values, then invalidates the
    /// stroke. Move gestures and both directions of undo and redo use it.
    /// </summary>
    private static void Verschiebe(IEnumerable<Stroke> striche, double dx, double dy)
    {
        foreach (var s in striche)
        {
            var punkte = s.StylusPoints;
            for (var i = 0; i < punkte.Count; i++)
            {
                var p = punkte[i];
                punkte[i] = p with { X = p.X + dx, Y = p.Y + dy };
            }
            s.Invalidate();
        }
    }

    // ---------------------------------------------------------------- Radieren

    private void Radiere(Point p)
    {
        // The eraser is a circle whose diameter is EraserSize; HitTest returns the strokes it
        // touches.
        var radius = EraserSize / 2;
        foreach (var s in _striche.HitTest(p, radius))
        {
            var index = _striche.IndexOf(s);
            // Stroke mode drops the whole stroke; point mode below splits it.
            if (EditingMode == InkCanvasEditingMode.EraseByStroke)
            {
                _striche.RemoveAt(index);
                continue;
            }

            // Getroffene Punkte werden gestrichen, die anderen bleiben in der
            // Reihenfolge und als eigene Striche zusammenhängender Reste.
            var reste = new List<StylusPointCollection>();
            StylusPointCollection? rest = null;
            foreach (var punkt in s.StylusPoints)
            {
                var dx = punkt.X - p.X;
                var dy = punkt.Y - p.Y;
                // A point on or inside the circle is dropped and ends the current run. For
                // example, P0 to P4 with only P2 hit become two strokes [P0,P1] and [P3,P4].
                if (dx * dx + dy * dy <= radius * radius) { rest = null; continue; }
                if (rest is null) reste.Add(rest = new StylusPointCollection());
                rest.Add(punkt);
            }
            // One run holding every point means the circle hit none of them. If every point was
            // hit, there are no runs and the stroke simply disappears.
            if (reste.Count == 1 && reste[0].Count == s.StylusPoints.Count) continue;  // nichts getroffen
            _striche.RemoveAt(index);
            foreach (var r in reste)
                _striche.Insert(Math.Min(index++, _striche.Count), new Stroke(r, s.DrawingAttributes));
        }
    }

    // ---------------------------------------------------------------- Auswahl

    private Rect Auswahlgrenzen()
    {
        // Union of the bounds of all selected strokes, or Rect.Empty when nothing is selected.
        Rect? grenzen = null;
        foreach (var s in _auswahl)
            grenzen = grenzen is { } g ? StrokeCollection.Vereinigt(g, s.GetBounds()) : s.GetBounds();
        return grenzen ?? Rect.Empty;
    }

    /// <summary>
    /// Even-odd test: counts edges crossed by a horizontal ray to the right of p, with j trailing i
    /// so the last-to-first edge closes the polygon.
    /// </summary>
    private static bool Innen(List<Point> polygon, Point p)
    {
        var innen = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i]; var b = polygon[j];
            // The crossing condition guarantees a.Y differs from b.Y, so the division never
            // divides by zero. For a square from (0,0) to (10,10) and p at (5,5), only the edge at
            // x 10 lies right of p, so p is inside.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                innen = !innen;
        }
        return innen;
    }

    // ---------------------------------------------------------------- Eingabe

    private void ModusGewechselt()
    {
        // Leaving Select mode drops the selection.
        if (EditingMode != InkCanvasEditingMode.Select) _auswahl.Clear();
        InvalidateVisual();
    }

    private void Taste(KeyEventArgs e)
    {
        if (e.Handled) return;
        var strg = (e.Modifikatoren & ModifierKeys.Control) != 0;
        switch (e.Key)
        {
            // Ctrl+Shift+Z must be tested before plain Ctrl+Z, since the first matching case wins.
            case Key.Z when strg && e.Modifikatoren.HasFlag(ModifierKeys.Shift):
            case Key.Y when strg: Redo(); break;
            case Key.Z when strg: Undo(); break;
            case Key.A when strg && EditingMode == InkCanvasEditingMode.Select: Select(_striche); break;
            case Key.Delete when _auswahl.Count > 0: DeleteSelection(); break;
            case Key.Escape when _auswahl.Count > 0: _auswahl.Clear(); InvalidateVisual(); break;
            // Unhandled keys return without setting Handled, so other handlers still see them.
            default: return;
        }
        e.Handled = true;
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Ignores handled presses and presses that did not involve the left button.
        if (e.Handled || (e.GeaenderteTaste & ZeigerTasten.Links) == 0) return;
        var p = e.PositionIn(this);
        // Focus lets the keyboard shortcuts in Taste reach this canvas.
        Focus();

        if (EditingMode == InkCanvasEditingMode.Ink)
        {
            // Without pointer capture, no stroke is started.
            if (!CapturePointer(e.ZeigerId)) return;
            var sammlung = new StylusPointCollection { new StylusPoint(p.X, p.Y, Druck(e)) };
            // The outline cache starts empty; OnRender fills it.
            _laufend = (e.ZeigerId, sammlung, null, new Stroke(sammlung, _attribute));
            InvalidateVisual();
            e.Handled = true;
        }
        else
        {
            var erledigt = false;
            // The helper reports through the ref flag whether it consumed the press.
            GedruecktSonst(e, p, ref erledigt);
            if (erledigt) e.Handled = true;
        }
    }

    /// <summary>Druck 0..1: Stift meldet seinen, Maus/Finger einen mittleren.</summary>
    private static float Druck(PointerEventArgs e)
        => e.ZeigerArt == ZeigerArt.Stift && float.IsFinite(e.Druck)
            ? Math.Clamp(e.Druck, 0f, 1f)
            : 0.5f;

    /// <summary>
    /// Sets up erasing or selection state for the pointer, and only once it has captured that
    /// pointer.
    /// </summary>
    private void GedruecktSonst(PointerEventArgs e, Point p, ref bool erledigt)
    {
        switch (EditingMode)
        {
            case InkCanvasEditingMode.EraseByStroke or InkCanvasEditingMode.EraseByPoint:
                if (!CapturePointer(e.ZeigerId)) break;
                _radiert = e.ZeigerId;
                // The group is opened directly rather than through Gruppe, because it must stay
                // open until the release ends it in LosgelassenSonst.
                _gruppe = _striche.ToArray();  // eine Geste = ein Schritt
                _radierPunkt = p;
                // Erasing at the press point itself means a press without movement still erases.
                Radiere(p);
                erledigt = true;
                break;
            case InkCanvasEditingMode.Select:
                if (!CapturePointer(e.ZeigerId)) break;
                // Klick auf die Auswahl verschiebt; sonst neues Lasso.
                if (_auswahl.Count > 0 && Auswahlgrenzen().Contains(p))
                    _verschiebt = (e.ZeigerId, p, p);
                else
                {
                    _auswahl.Clear();
                    _lasso = (e.ZeigerId, new List<Point> { p });
                }
                InvalidateVisual();
                erledigt = true;
                break;
        }
    }

    private void Bewegt(PointerEventArgs e)
    {
        var p = e.PositionIn(this);
        // Only the pointer that started the stroke extends it.
        if (_laufend is var (id, punkte, _, strich) && id == e.ZeigerId)
        {
            var letzter = punkte[^1];
            // Points closer than 0.5 in summed X and Y distance are skipped, and a stroke stops
            // growing at 100000 points. For example, moving from (10,10) to (10.2,10.2) covers 0.4
            // and adds nothing.
            if (Math.Abs(p.X - letzter.X) + Math.Abs(p.Y - letzter.Y) >= 0.5 && punkte.Count < 100000)
            {
                punkte.Add(new StylusPoint(p.X, p.Y, Druck(e)));
                // A null outline forces OnRender to rebuild it for the new point.
                _laufend = (id, punkte, null, strich);
                InvalidateVisual();
            }
            return;
        }

        // Sonst Radieren, Lasso oder Verschieben.
        BewegtSonst(e, p);
    }

    private void BewegtSonst(PointerEventArgs e, Point p)
    {
        if (_radiert == e.ZeigerId)
        {
            var dx = p.X - _radierPunkt.X;
            var dy = p.Y - _radierPunkt.Y;
            // Spacing is a quarter of the eraser but at least 0.5, with 1 to 1000 steps. For
            // example, EraserSize 16 and a 10 dp move give ceil(2.5), which is 3 erase points.
            var schritte = Math.Clamp((int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / Math.Max(0.5, EraserSize / 4)), 1, 1000);
            // Starts at 1 because the previous point was already erased.
            for (var i = 1; i <= schritte; i++)
                Radiere(new Point(_radierPunkt.X + dx * i / schritte, _radierPunkt.Y + dy * i / schritte));
            _radierPunkt = p;
        }
        else if (_lasso is var (id, punkte) && id == e.ZeigerId)
        {
            if (punkte.Count < 10000) punkte.Add(p);
            InvalidateVisual();
        }
        else if (_verschiebt is var (vid, voriger, letzter) && vid == e.ZeigerId)
        {
            // Moves by the offset since the last event, so Letzter must be updated after each
            // shift.
            Verschiebe(_auswahl, p.X - letzter.X, p.Y - letzter.Y);
            _verschiebt = (vid, voriger, p);
            InvalidateVisual();
        }
    }

    private void Losgelassen(PointerEventArgs e)
    {
        var p = e.PositionIn(this);
        if (_laufend is var (id, punkte, _, _) && id == e.ZeigerId)
        {
            // Clears the stroke in progress before adding it, so the next render does not draw it
            // twice.
            _laufend = null;
            ReleasePointerCapture(e.ZeigerId);
            var fertig = new Stroke(punkte, _attribute);
            // The Add raises StrokesChanged and so records the undo step. At 100000 strokes the
            // stroke is not added, yet StrokeCollected still fires.
            if (_striche.Count < 100000) _striche.Add(fertig);
            StrokeCollected?.Invoke(this, new InkCanvasStrokeCollectedEventArgs(fertig));
            return;
        }

        LosgelassenSonst(e, p);
    }

    private void LosgelassenSonst(PointerEventArgs e, Point p)
    {
        if (_radiert == e.ZeigerId)
        {
            _radiert = null;
            ReleasePointerCapture(e.ZeigerId);
            // Ends the group opened at the press, turning the whole erase gesture into one step.
            if (_gruppe is not null) BeendeGruppe();
        }
        else if (_lasso is var (lid, punkte) && lid == e.ZeigerId)
        {
            _lasso = null;
            ReleasePointerCapture(e.ZeigerId);
            // A stroke joins the selection when more than half its points lie inside the lasso.
            // With 10 points, 6 inside select it, while 5 inside do not.
            if (punkte.Count >= 3)
                foreach (var s in _striche)
                    if (s.StylusPoints.Count(q => Innen(punkte, q.ToPoint())) * 2 > s.StylusPoints.Count)
                        _auswahl.Add(s);
            InvalidateVisual();
        }
        else if (_verschiebt is var (vid, voriger, letzter) && vid == e.ZeigerId)
        {
            _verschiebt = null;
            ReleasePointerCapture(e.ZeigerId);
            var dx = letzter.X - voriger.X;
            var dy = letzter.Y - voriger.Y;
            // A move with no net offset records nothing. Otherwise the step keeps a copy of the
            // selection and the total offset.
            if (dx != 0 || dy != 0)
                Merke(new Schritt(Array.Empty<Stroke>(), Array.Empty<Stroke>(), [.. _auswahl], dx, dy));
        }
    }

    // ---------------------------------------------------------------- Layout und Zeichnen

    protected override Size MeasureOverride(Size verfuegbar) => new(
        double.IsFinite(verfuegbar.Width) ? Math.Min(verfuegbar.Width, 300) : 300,
        double.IsFinite(verfuegbar.Height) ? Math.Min(verfuegbar.Height, 200) : 200);

    protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

    /// <summary>
    /// Highlighter strokes are drawn first so ordinary ink appears on top of them.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (Background is { } bg) dc.DrawRectangle(bg, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        // Marker (hinter der Tinte), dann die Tinte selbst.
        foreach (var s in _striche) if (s.DrawingAttributes.IsHighlighter) dc.DrawGeometry(s.Pinsel, null, s.GetGeometry());
        foreach (var s in _striche) if (!s.DrawingAttributes.IsHighlighter) dc.DrawGeometry(s.Pinsel, null, s.GetGeometry());
        // Der aufzuzeichnende Strich noch nicht in der Sammlung – erst fertig zählt.
        if (_laufend is { } c)
        {
            // Reuses the cached outline across renders until Bewegt adds a point and clears it.
            var kontur = c.Kontur ?? Stroke.Kontur(c.Punkte, c.Strich);
            _laufend = (c.Id, c.Punkte, kontur, c.Strich);
            dc.DrawGeometry(c.Strich.Pinsel, null, kontur);
        }
        // Lasso und Auswahlumriss nach dem Strich …
        ZeichneSonst(dc);
    }

    private void ZeichneSonst(DrawingContext dc)
    {
        // The pen is created on first use and then kept.
        _auswahlStift ??= new Pen(new SolidColorBrush(Color.FromRgb(43, 124, 211)), 1);
        // The lasso is drawn as an open polyline without a closing segment.
        if (_lasso is var (_, punkte) && punkte.Count > 1)
            for (var i = 1; i < punkte.Count; i++)
                dc.DrawLine(_auswahlStift, punkte[i - 1], punkte[i]);
        if (_auswahl.Count > 0)
        {
            var r = Auswahlgrenzen();
            // The frame sits 3 dp outside the selection bounds on every side.
            dc.DrawRectangle(null, _auswahlStift, new Rect(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6));
        }
    }

    /// <summary>
    /// Two kinds of step: with Verschoben null, Vorher and Nachher are full stroke lists. Otherwise
    /// those lists are empty and Wende shifts Verschoben by Dx and Dy.
    /// </summary>
    private readonly record struct Schritt(
        Stroke[] Vorher,
        Stroke[] Nachher,
        IReadOnlyList<Stroke>? Verschoben = null,
        double Dx = 0,
        double Dy = 0);
}

using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
///     Ein Diagramm aus <see cref="DiagramNode" />s und <see cref="DiagramEdge" />s. Die Knoten stehen in Weltlage auf der
///     <see cref="DiagrammFlaeche" />, die in einem <see cref="ScrollViewer" /> rollt. Ein Klick wählt einen Knoten (mit
///     Strg dazu), Ziehen verschiebt die gewählten Knoten und meldet danach <see cref="NodesMoved" />, das Rad mit Strg
///     zoomt.
/// </summary>
public class DiagramSurface : Control
{
    /// <summary>Kleinster und größter <see cref="Zoom" />.</summary>
    public const double MinZoom = 0.1, MaxZoom = 8;

    /// <summary>So weit neben einer Kante trifft ein Zeiger sie noch.</summary>
    private const double Fangweite = 4;

    public static readonly WellavikProperty<double> ZoomProperty =
        WellavikProperty.Register<DiagramSurface, double>(nameof(Zoom), new PropertyMetadata<double>(1)
        {
            Validierung = static z => double.IsFinite(z) && z >= MinZoom && z <= MaxZoom,
            Geaendert = static (o, _, _) => ((DiagramSurface)o)._flaeche.ZoomGeaendert()
        });

    private readonly DiagrammFlaeche _flaeche;
    private readonly ScrollViewer _rollen;
    private readonly List<DiagramNode> _auswahl = [];
    private List<(DiagramNode Node, Point Old)>? _ziehen;
    private Point _griff;
    private uint? _zeiger;

    static DiagramSurface()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DiagramSurface), PointerPressedEvent, static (s, e) => ((DiagramSurface)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DiagramSurface), PointerMovedEvent, static (s, e) => ((DiagramSurface)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DiagramSurface), PointerReleasedEvent, static (s, e) => ((DiagramSurface)s).Losgelassen(e));
    }

    public DiagramSurface()
    {
        Automation.Rolle = AutomationRolle.Liste;
        Nodes = new DiagramNodeCollection(this);
        Edges = new DiagramEdgeCollection(this);
        _flaeche = new DiagrammFlaeche(this);
        using (Lizenzwaechter.Innen())
        {
            _rollen = new ScrollViewer { Content = _flaeche, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        AddVisualChild(_rollen);
    }

    /// <summary>Die Knoten in Zeichenordnung.</summary>
    public DiagramNodeCollection Nodes { get; }

    /// <summary>Die Kanten.</summary>
    public DiagramEdgeCollection Edges { get; }

    /// <summary>Der Maßstab der Welt auf der Fläche.</summary>
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }

    /// <summary>Die gewählten Knoten, in der Reihenfolge der Wahl.</summary>
    public IReadOnlyList<DiagramNode> SelectedNodes => _auswahl;

    /// <summary>Nach einem Ziehen: die verschobenen Knoten mit ihrer alten Lage.</summary>
    public event EventHandler<DiagramNodesMovedEventArgs>? NodesMoved;

    /// <summary>Wählt die Knoten; ohne <paramref name="hinzufuegen" /> ersetzen sie die bisherige Auswahl.</summary>
    public void SelectNodes(IEnumerable<DiagramNode> knoten, bool hinzufuegen)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        var neu = knoten.Where(k => k.Surface == this).ToList();
        if (!hinzufuegen)
            foreach (var alt in _auswahl.ToArray()) if (!neu.Contains(alt)) AusAuswahl(alt);
        foreach (var k in neu)
        {
            if (_auswahl.Contains(k)) continue;
            _auswahl.Add(k);
            k.IstGewaehlt(true);
        }
    }

    /// <summary>Nimmt einen Knoten aus der Auswahl.</summary>
    public void AusAuswahl(DiagramNode knoten)
    {
        if (_auswahl.Remove(knoten)) knoten.IstGewaehlt(false);
    }

    /// <summary>Rollt so, dass der Knoten sichtbar ist.</summary>
    public void ScrollIntoView(DiagramNode knoten)
    {
        if (knoten.Surface != this) return;
        var lage = knoten.WorldRect;
        var sicht = _flaeche.SichtInWelt();
        if (sicht.Contains(new Point(lage.X, lage.Y)) && sicht.Contains(new Point(lage.Right, lage.Bottom))) return;
        var ecke = _flaeche.WeltZuFlaeche(new Point(lage.X, lage.Y));
        _flaeche.Offset = new Point(_flaeche.Offset.X + ecke.X, _flaeche.Offset.Y + ecke.Y);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DiagramSurfaceAutomationPeer(this);

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _rollen.Measure(verfuegbar);
        return _rollen.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _rollen.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    // ---- Für Knoten, Kanten und die Fläche ----------------------------------------------------

    /// <summary>Die Hülle aller Knoten in Weltkoordinaten.</summary>
    internal Rect Huelle()
    {
        if (Nodes.Count == 0) return new Rect(0, 0, 0, 0);
        double links = double.MaxValue, oben = double.MaxValue, rechts = double.MinValue, unten = double.MinValue;
        foreach (var k in Nodes)
        {
            var r = k.WorldRect;
            links = Math.Min(links, r.X);
            oben = Math.Min(oben, r.Y);
            rechts = Math.Max(rechts, r.Right);
            unten = Math.Max(unten, r.Bottom);
        }
        return new Rect(links, oben, rechts - links, unten - oben);
    }

    /// <summary>Ob gerade Knoten gezogen werden; solange bleibt der Ursprung der Fläche stehen.</summary>
    internal bool Zieht => _ziehen is not null;

    /// <summary>Ob beide Enden der Kante in diesem Diagramm stehen.</summary>
    internal bool Zeichenbar(DiagramEdge kante) => kante.Source?.Surface == this && kante.Target?.Surface == this;

    /// <summary>Der Weg der Kante in Weltkoordinaten; leer, wenn sie nicht zeichenbar ist.</summary>
    internal void Weg(DiagramEdge kante, List<Point> punkte)
    {
        if (Zeichenbar(kante))
            Kantenweg.Bestimme(kante.Source!.WorldRect, kante.Target!.WorldRect, kante.Routing, punkte);
        else
            punkte.Clear();
    }

    /// <summary>Ob der Weltpunkt auf dem Weg der Kante liegt.</summary>
    internal bool Trifft(DiagramEdge kante, Point welt, List<Point> punkte)
    {
        Weg(kante, punkte);
        double weite = kante.Thickness / 2 + Fangweite / Zoom;
        for (int i = 1; i < punkte.Count; i++)
        {
            if (Abstand(welt, punkte[i - 1], punkte[i]) <= weite) return true;
        }
        return false;
    }

    private static double Abstand(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double laenge = dx * dx + dy * dy;
        double t = laenge == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / laenge, 0, 1);
        return Kantenweg.Laenge(p, new Point(a.X + t * dx, a.Y + t * dy));
    }

    internal void LageGeaendert() => _flaeche.LageGeaendert();

    internal void KnotenDazu(DiagramNode k) => _flaeche.KnotenDazu(k);

    internal void KnotenWeg(DiagramNode k)
    {
        AusAuswahl(k);
        _flaeche.KnotenWeg(k);
    }

    internal void KanteGeaendert(DiagramEdge e) => _flaeche.KanteGeaendert(e);

    internal void KanteWeg(DiagramEdge e) => _flaeche.KanteGeaendert(e);

    /// <summary>Das Rad mit Strg zoomt um den Zeiger; ohne Strg rollt der <see cref="ScrollViewer" />.</summary>
    internal void Rad(PointerWheelEventArgs e)
    {
        if (e.Handled || (e.Modifikatoren & ModifierKeys.Control) == 0 || e.RadY == 0) return;
        e.Handled = true;
        var zeiger = e.PositionIn(_flaeche);
        var welt = _flaeche.FlaecheZuWelt(zeiger);
        Zoom = Math.Clamp(Zoom * (e.RadY > 0 ? 1.1 : 1 / 1.1), MinZoom, MaxZoom);
        var danach = _flaeche.WeltZuFlaeche(welt);
        _flaeche.Offset = new Point(_flaeche.Offset.X + danach.X - zeiger.X, _flaeche.Offset.Y + danach.Y - zeiger.Y);
    }

    // ---- Wählen und Ziehen --------------------------------------------------------------------

    private DiagramNode? KnotenUnter(object? quelle)
    {
        for (var v = quelle as Visual; v is not null && v != this; v = v.VisualParent)
            if (v is DiagramNode k && k.Surface == this) return k;
        return null;
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null) return;
        var knoten = KnotenUnter(e.Source);
        bool dazu = (e.Modifikatoren & ModifierKeys.Control) != 0;
        if (knoten is null)
        {
            if (!dazu) SelectNodes([], false);
            return;
        }
        if (dazu && knoten.IsSelected) AusAuswahl(knoten);
        else if (!knoten.IsSelected) SelectNodes([knoten], dazu);
        if (!knoten.IsSelected || !CapturePointer(e.ZeigerId)) return;
        e.Handled = true;
        _zeiger = e.ZeigerId;
        _griff = _flaeche.FlaecheZuWelt(e.PositionIn(_flaeche));
        _ziehen = _auswahl.Select(k => (k, new Point(k.X, k.Y))).ToList();
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || _ziehen is null) return;
        e.Handled = true;
        var jetzt = _flaeche.FlaecheZuWelt(e.PositionIn(_flaeche));
        foreach (var (k, alt) in _ziehen)
        {
            k.X = alt.X + jetzt.X - _griff.X;
            k.Y = alt.Y + jetzt.Y - _griff.Y;
        }
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links) return;
        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        var verschoben = _ziehen?.Where(p => p.Node.X != p.Old.X || p.Node.Y != p.Old.Y).ToList();
        _ziehen = null;
        LageGeaendert();
        if (verschoben is { Count: > 0 }) NodesMoved?.Invoke(this, new DiagramNodesMovedEventArgs(verschoben));
    }
}

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
///     Die Fläche unter den <see cref="DiagramNode" />n und <see cref="DiagramEdge" />n – sie malt die Kanten in der
///     Weltlage <i>vor</i> den Knoten und scrollt mit dem Offset. Die Schilder der Kanten und die
///     <see cref="KantenHinweis" /> sind <i>ihre</i> Kinder, also folgen sie mit.
/// </summary>
internal sealed class DiagrammFlaeche : FrameworkElement, IScrollInhalt
{
    private readonly DiagramSurface _diagramm;
    private readonly Ebene _ebene;
    private readonly RahmenBild _rahmen = new() { IsHitTestVisible = false };
    private readonly Dictionary<DiagramEdge, KantenHinweis> _hinweise = [];
    private Point _offset;

    /// <summary>Die Hülle aller Knoten in Weltkoordinaten, beim letzten Messen außerhalb eines Ziehens ermittelt.</summary>
    public Rect Huelle { get; private set; } = new(0, 0, 0, 0);

    /// <summary>Das Schild der Kante, sonst <c>null</c>.</summary>
    public FrameworkElement? Schild(DiagramEdge e) => _ebene.Schild(e);

    public DiagrammFlaeche(DiagramSurface diagramm)
    {
        _diagramm = diagramm;
        _ebene = new Ebene(this);
        AddVisualChild(_ebene);
        AddVisualChild(_rahmen);
        foreach (var k in diagramm.Nodes) _ebene.Dazu(k);
        foreach (var e in diagramm.Edges) { _ebene.Beschrifte(e); Hinweis(e); }
    }

    static DiagrammFlaeche()
    {
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(DiagrammFlaeche), PointerWheelChangedEvent,
            (s, e) => ((DiagrammFlaeche)s)._diagramm.Rad(e), false);
    }

    /// <summary>Das Diagramm, zu dem die Fläche gehört.</summary>
    public DiagramSurface Diagramm => _diagramm;

    /// <summary>Die Scroll-Ausdehnung – Hülle samt Padding, im Zoom-Maßstab.</summary>
    public Size ExtentSize { get; private set; }
    public Size Viewport { get; private set; }

    /// <summary>Die Zoomstufe des Diagramms.</summary>
    public double Zoom => _diagramm.Zoom;

    /// <summary>Der Zoom hat sich geändert – die Ausdehnung neu berechnen und neu anordnen.</summary>
    public void ZoomGeaendert()
    {
        ExtentSize = Ausdehnung();
        InvalidateArrange();
        InvalidateMeasure();
    }

    private Size Ausdehnung() => new((Huelle.Width + _diagramm.Padding.Left + _diagramm.Padding.Right) * Zoom,
        (Huelle.Height + _diagramm.Padding.Top + _diagramm.Padding.Bottom) * Zoom);

    /// <summary>Wie viele Kanten der letzte Anstrich gezeichnet hat.</summary>
    public int GezeichneteKanten => _ebene.Gezeichnet;

    /// <summary>Der Weltursprung der Fläche – die Hülle, um das Padding nach links oben erweitert.</summary>
    public Point Ursprung => new(Huelle.X - _diagramm.Padding.Left, Huelle.Y - _diagramm.Padding.Top);
    public Point Offset
    {
        get => _offset;
        set
        {
            PruefeZugriff();

            var begrenzt = Begrenze(new(double.IsNaN(value.X) ? _offset.X : value.X, double.IsNaN(value.Y) ? _offset.Y : value.Y));
            if (begrenzt == _offset) return;
            _offset = begrenzt;
            // Knoten/Kanten-Lage bleibt im Welt-Maßstab unverändert – nur der gemeinsame Schwenk ändert sich.
            InvalidateArrange();
        }
    }

    /// <summary>
    ///     Verschiebung zum <see cref="Ursprung" /> → Skalierung mit dem <see cref="Zoom" /> → Verschiebung um den
    ///     <see cref="Offset" />, in dieser Reihe.
    /// </summary>
    public Matrix WeltZuFlaecheMatrix =>
        Matrix.CreateTranslation(-Ursprung.X, -Ursprung.Y)
            * Matrix.CreateScale(Zoom, Zoom)
            * Matrix.CreateTranslation(-_offset.X, -_offset.Y);

    /// <summary>Welt → Fläche.</summary>
    public Point WeltZuFlaeche(Point welt) => WeltZuFlaecheMatrix.Transform(welt);

    /// <summary>Fläche → Welt – umgekehrt zu <see cref="WeltZuFlaecheMatrix" />.</summary>
    public Point FlaecheZuWelt(Point flaeche)
        => WeltZuFlaecheMatrix.TryInvert(out var umgekehrt) ? umgekehrt.Transform(flaeche) : flaeche;

    /// <summary>Der von der Sicht aus zu sehende Ausschnitt der Welt.</summary>
    public Rect SichtInWelt()
    {
        var oben = FlaecheZuWelt(new(0, 0));
        var unten = FlaecheZuWelt(new(Viewport.Width, Viewport.Height));
        return new(oben.X, oben.Y, unten.X - oben.X, unten.Y - oben.Y);
    }

    /// <summary>Einen Knoten als Kind der Ebene aufnehmen und neu messen.</summary>
    public void KnotenDazu(DiagramNode k)
    {
        _ebene.Dazu(k);
        LageGeaendert();
    }

    /// <summary>Einen Knoten aus der Ebene nehmen und neu messen.</summary>
    public void KnotenWeg(DiagramNode k)
    {
        _ebene.Weg(k);
        LageGeaendert();
    }

    /// <summary>Die Kanten neu zeichnen – für Farbe, Breite oder Auswahl, ohne dass sich die Lage ändert.</summary>
    public void KantenNeuZeichnen() => _ebene.InvalidateVisual();

    /// <summary>Den Rahmen um ein Ziel zeigen, mit <c>null</c> ausblenden.</summary>
    public void ZeigeRahmen(Rect? rahmen)
    {
        _rahmen.Rahmen = rahmen;
        _rahmen.InvalidateVisual();
    }

    /// <summary>Eine Kante hat sich geändert: Schild und Hinweis nachziehen, neu messen und zeichnen.</summary>
    public void KanteGeaendert(DiagramEdge e)
    {
        _ebene.Beschrifte(e);
        Hinweis(e);
        _ebene.InvalidateMeasure();
        _ebene.InvalidateVisual();
    }

    /// <summary>Ein Knoten ist verrückt worden: neu messen, anordnen und die Kanten neu zeichnen.</summary>
    public void LageGeaendert()
    {
        InvalidateMeasure();
        _ebene.InvalidateMeasure();
        _ebene.InvalidateVisual();
    }

    /// <summary>
    ///     Knoten, Schilder und Hinweise lösen: die Knoten aus der Ebene, die Schilder aus ihrem Dict, die Hinweise aus
    ///     Dict <i>und</i> dem visuellen Baum.
    /// </summary>
    public void LoeseKnoten()
    {
        foreach (var k in _diagramm.Nodes) _ebene.Weg(k);
        _ebene.LoeseSchilder();
        foreach (var h in _hinweise.Values) RemoveVisualChild(h);
        _hinweise.Clear();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _ebene.Measure(Size.Unendlich);
        if (!_diagramm.Zieht) Huelle = _diagramm.Huelle();
        var breite = !double.IsFinite(verfuegbar.Width) ? 0 : verfuegbar.Width;
        var hoehe = !double.IsFinite(verfuegbar.Height) ? 0 : verfuegbar.Height;
        return new Size(breite, hoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Viewport = endgroesse;
        ExtentSize = Ausdehnung();

        // Den gemeinsamen Schwenk der Kinder einmal auf der Ebene stehen lassen, nicht pro Knoten.
        var matrix = WeltZuFlaecheMatrix;
        if (matrix != _ebene.RenderTransform)
        {
            _ebene.RenderTransform = matrix;
            _ebene.InvalidateVisual();
        }

        _ebene.Arrange(new(0, 0, endgroesse.Width, endgroesse.Height));
        _rahmen.Arrange(new(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    private Point Begrenze(Point p)
    {
        var maxima = new Point(Math.Max(0, ExtentSize.Width - Viewport.Width), Math.Max(0, ExtentSize.Height - Viewport.Height));

        return new(Math.Clamp(p.X, 0, maxima.X), Math.Clamp(p.Y, 0, maxima.Y));
    }

    private void Hinweis(DiagramEdge e)
    {
        if (e.Surface != _diagramm || e.ToolTip == null)
        {
            if (_hinweise.Remove(e, out var h)) RemoveVisualChild(h);
            return;
        }
        if (!_hinweise.TryGetValue(e, out var vorhanden))
        {
            var neu = new KantenHinweis(this, e);
            _hinweise.Add(e, neu);
            InsertVisualChild(0, neu);
        }
        ToolTipService.SetToolTip(_hinweise[e], e.ToolTip);
    }

    /// <summary>
    ///     Trägt den Hinweis einer Kante; getroffen wird er nur dort, wo die Kante selbst verläuft.
    /// </summary>
    private sealed class KantenHinweis(DiagrammFlaeche flaeche, DiagramEdge kante) : FrameworkElement
    {
        private readonly List<Point> _punkte = [];
        protected override bool HitTestCore(Point lokal)
            => flaeche.Diagramm.Trifft(kante, flaeche.FlaecheZuWelt(lokal), _punkte);
    }

    /// <summary>
    ///     Der Rahmen um ein Ziel in Flächenkoordinaten, in der Auswahlfarbe und halbdurchsichtig gefüllt.
    /// </summary>
    private sealed class RahmenBild : FrameworkElement
    {
        public Rect? Rahmen { get; set; }
        protected override void OnRender(DrawingContext dc)
        {
            if (Rahmen is not { } r) return;

            var farbe = FindResource<Brush>(ThemeFarben.DiagrammAuswahl)
                        ?? new SolidColorBrush(Media.Color.FromRgb(0, 0x78, 0xD4));
            var fuellung = farbe is SolidColorBrush f ? new SolidColorBrush(Media.Color.FromArgb(48, f.Color.R, f.Color.G, f.Color.B)) : null;
            dc.DrawRectangle(fuellung, new Pen(farbe, 1), r);
        }

        protected override bool HitTestCore(Point lokal) => false;
    }

    /// <summary>
    ///     Die <i>Kanten</i> und die Schilder – die Knoten liegen als Kinder darauf (<see cref="Dazu" />/<see cref="Weg" />).
    ///     Kanten und Knoten stehen in Weltlage unter einem für alle gemeinsamen Schwenk auf der Ebene.
    /// </summary>
    internal sealed class Ebene : FrameworkElement
    {
        private readonly DiagrammFlaeche _flaeche;
        private readonly Dictionary<DiagramEdge, Border> _schilder = [];
        private readonly List<Point> _punkte = [];

        public Ebene(DiagrammFlaeche flaeche) => _flaeche = flaeche;

        /// <summary>Wie viele Kanten der letzte Anstrich gezeichnet hat.</summary>
        public int Gezeichnet { get; private set; }

        public void Dazu(DiagramNode k) => AddVisualChild(k);

        public void Weg(DiagramNode k)
        {
            if (k.VisualParent == this) RemoveVisualChild(k);
        }

        /// <summary>Das Schild der Kante, sonst <c>null</c>.</summary>
        public FrameworkElement? Schild(DiagramEdge e) => _schilder.GetValueOrDefault(e);

        /// <summary>Beschriftung einer Kante – ohne Text fällt das Schild weg.</summary>
        public void Beschrifte(DiagramEdge e)
        {
            if (e.Surface != _flaeche._diagramm || string.IsNullOrEmpty(e.Label))
            {
                if (_schilder.Remove(e, out var altes)) RemoveVisualChild(altes);
                return;
            }
            if (!_schilder.TryGetValue(e, out var border))
            {
                var text = new TextBlock();
                text.Automation.Rolle = AutomationRolle.Keine;
                border = new Border
                {
                    Padding = new Thickness(3, 1, 3, 1),
                    Child = text,
                    IsHitTestVisible = false
                };
                _schilder.Add(e, border);
                AddVisualChild(border);
            }
            ((TextBlock)border.Child!).Text = e.Label;
        }

        public void LoeseSchilder()
        {
            foreach (var border in _schilder.Values) RemoveVisualChild(border);
            _schilder.Clear();
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            foreach (var k in _flaeche._diagramm.Nodes) k.Measure(Size.Unendlich);
            foreach (var border in _schilder.Values) border.Measure(Size.Unendlich);
            return default;
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            foreach (var k in _flaeche._diagramm.Nodes) k.Arrange(k.WorldRect);

            foreach (var (kante, border) in _schilder)
            {
                _flaeche._diagramm.Weg(kante, _punkte);

                var vergangenes = border.FindResource<Brush>(ThemeFarben.DiagrammHintergrund);
                if (border.Background != vergangenes) border.Background = vergangenes;

                var einblenden = _punkte.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (border.Visibility != einblenden) border.Visibility = einblenden;

                var mitte = Kantenweg.Mitte(_punkte);
                var groesse = border.DesiredSize;
                border.Arrange(new(mitte.X - groesse.Width / 2, mitte.Y - groesse.Height / 2, groesse.Width, groesse.Height));
            }
            InvalidateVisual();
            return endgroesse;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var diagramm = _flaeche._diagramm;
            var sicht = _flaeche.SichtInWelt();

            var kantenfarbe = FindResource<Brush>(ThemeFarben.DiagrammKante)
                              ?? new SolidColorBrush(Media.Color.FromRgb(0x60, 0x60, 0x60));
            var auswahlfarbe = FindResource<Brush>(ThemeFarben.DiagrammAuswahl)
                               ?? new SolidColorBrush(Media.Color.FromRgb(0x00, 0x78, 0xD4));
            var gezeichnet = 0;

            foreach (var kante in diagramm.Edges)
            {
                if (!diagramm.Zeichenbar(kante)) continue;
                var dicke = kante.Thickness * 3 + 8;

                var (a, e) = (kante.Source.WorldRect, kante.Target.WorldRect);
                if (Math.Min(a.X, e.X) - dicke > sicht.Right || Math.Max(a.Right, e.Right) + dicke < sicht.X ||
                    Math.Min(a.Y, e.Y) - dicke > sicht.Bottom || Math.Max(a.Bottom, e.Bottom) + dicke < sicht.Y) continue;

                diagramm.Weg(kante, _punkte);
                if (_punkte.Count < 2) continue;

                Zeichne(dc, kante, kante.IsSelected ? auswahlfarbe : (kante.Stroke ?? kantenfarbe));
                gezeichnet++;
            }
            Gezeichnet = gezeichnet;
        }

        private void Zeichne(DrawingContext dc, DiagramEdge e, Brush pinsel)
        {
            var strich = e.Thickness;

            if (e.ArrowHead == EdgeArrowHead.End)
            {
                var spitze = _punkte[^1];
                var vorletztes = _punkte[^2];
                var laenge = Kantenweg.Laenge(vorletztes, spitze);

                if (laenge > 0)
                {
                    var staerke = Math.Min(8 + 2 * strich, laenge);
                    var breite = 3 + strich;
                    var (kurvenhaft, quergerichtet) = ((spitze.X - vorletztes.X) / laenge, (spitze.Y - vorletztes.Y) / laenge);
                    var basis = new Point(spitze.X - kurvenhaft * staerke, spitze.Y - quergerichtet * staerke);

                    var pfeil = new PathBuilder()
                        .MoveTo(spitze.X, spitze.Y)
                        .LineTo(basis.X - quergerichtet * breite, basis.Y + kurvenhaft * breite)
                        .LineTo(basis.X + quergerichtet * breite, basis.Y - kurvenhaft * breite)
                        .Close()
                        .Build(FillRule.NonZero);
                    dc.DrawGeometry(pinsel, null, pfeil);

                    _punkte[^1] = basis;
                }
            }

            var pfad = new PathBuilder().MoveTo(_punkte[0].X, _punkte[0].Y);
            for (int i = 1; i < _punkte.Count; i++) pfad.LineTo(_punkte[i].X, _punkte[i].Y);
            dc.DrawGeometry(null, new Pen(pinsel, strich), pfad.Build(FillRule.EvenOdd));
        }

        protected override bool HitTestCore(Point lokal) => false;
    }
}

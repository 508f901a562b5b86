/*
 * Draws a pie or ring chart from a collection of slices, with an optional title, a clickable
 * legend that toggles slices, labels for each slice and a tooltip driven by pointer or keyboard.
 * Property changes go to DatenGeaendert, which invalidates layout and, when animation is on,
 * starts a run whose progress scales the slice sweeps. Each arrange pass in Setze rebuilds the
 * cached slice geometries with their degree ranges, the text layouts and the legend, and fixes the
 * circle's centre and radius. OnRender draws these caches plus the tooltip. SliceAt, the pointer
 * handlers and the keyboard handler read the cached ranges, so hit testing reflects the last
 * arrange.
 */
using System.Globalization;

using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Charts;

/// <summary>Kreisdiagramm.
/// <see cref="InnerRadius"/> wird auf [0, 0,95] eingegrenzt, <see cref="StartAngle"/> modulo 360
/// genommen; nicht endliche Werte fallen ohne Meldung auf die Vorgabe zurück.</summary>
public class PieChart : Control
{
    /// <summary>
    /// Changing the legend side only needs a new arrange; the other chart properties below go
    /// through DatenGeaendert, which may also restart the animation.
    /// </summary>
    public static readonly WellavikProperty<LegendPosition> LegendPositionProperty =
        WellavikProperty.Register<PieChart, LegendPosition>(
            nameof(LegendPosition), new PropertyMetadata<LegendPosition>(LegendPosition.Bottom)
            {
                Geaendert = static (o, _, _) => ((PieChart)o).InvalidateArrange(),
            });

    /// <summary>
    /// Read whenever data changes: with true, DatenGeaendert starts an animation run whose progress
    /// grows the slices.
    /// </summary>
    public static readonly WellavikProperty<bool> IsAnimatedProperty =
        WellavikProperty.Register<PieChart, bool>(
            nameof(IsAnimated), new PropertyMetadata<bool>(true));

    public static readonly WellavikProperty<string> TitleProperty =
        WellavikProperty.Register<PieChart, string>(
            nameof(Title), new PropertyMetadata<string>(null)
            {
                Geaendert = static (o, _, _) => ((PieChart)o).DatenGeaendert(),
            });

    /// <summary>
    /// With this clamp, 1.2 becomes 0.95 and NaN becomes 0; the value is a fraction of the outer
    /// radius, so 0.5 leaves a hole of half the radius.
    /// </summary>
    public static readonly WellavikProperty<double> InnerRadiusProperty =
        WellavikProperty.Register<PieChart, double>(
            nameof(InnerRadius), new PropertyMetadata<double>(0.0)
            {
                Begrenzung = static (_, w) => double.IsFinite(w) ? Math.Clamp(w, 0.0, 0.95) : 0.0,
                Geaendert = static (o, _, _) => ((PieChart)o).DatenGeaendert(),
            });

    /// <summary>
    /// The remainder keeps its sign, so 450 becomes 90 and -450 becomes -90; since y grows
    /// downward, positive angles turn clockwise on screen and -90 starts at the top.
    /// </summary>
    public static readonly WellavikProperty<double> StartAngleProperty =
        WellavikProperty.Register<PieChart, double>(
            nameof(StartAngle), new PropertyMetadata<double>(-90.0)
            {
                Begrenzung = static (_, w) => double.IsFinite(w) ? w % 360.0 : -90.0,
                Geaendert = static (o, _, _) => ((PieChart)o).DatenGeaendert(),
            });

    public static readonly WellavikProperty<PieLabelMode> LabelModeProperty =
        WellavikProperty.Register<PieChart, PieLabelMode>(
            nameof(LabelMode), new PropertyMetadata<PieLabelMode>(PieLabelMode.Percent)
            {
                Geaendert = static (o, _, _) => ((PieChart)o).DatenGeaendert(),
            });

    /// <summary>
    /// Gap used around the title, around the legend area and as the base margin of the pie.
    /// </summary>
    private const double Abstand = 8d;

    /// <summary>
    /// Centre and outer radius from the last arrange; SliceAt and the keyboard pointer placement
    /// depend on them.
    /// </summary>
    private Point _mitte;
    private double _radius;

    static PieChart()
    {
        // Keys step through slices, pointer moves and exits update the tooltip, and presses on the
        // legend toggle slices.
        EventManager.RegisterClassHandler<KeyEventArgs>(
            typeof(PieChart), KeyDownEvent,
            static (s, e) => ((PieChart)s).Taste(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(PieChart), PointerMovedEvent,
            static (s, e) => ((PieChart)s).Verfolge(e.PositionIn((PieChart)s)));
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(PieChart), PointerExitedEvent,
            static (s, _) => ((PieChart)s).Verfolge(null));
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(PieChart), PointerPressedEvent,
            static (s, e) =>
            {
                var d = (PieChart)s;
                // The list below uses the same filter as the legend entries in Setze (non-empty
                // titles, in slice order), so legend index i maps to the right slice; a negative
                // index means no entry was hit.
                int i = Legendensatz.Treffer(d._legende, e.PositionIn(d));
                var vorhanden = d.Slices.Where(x => x.Title is { Length: > 0 }).ToList();
                if (e.Handled || i < 0 || i >= vorhanden.Count) return;
                vorhanden[i].IsVisible = !vorhanden[i].IsVisible;
                e.Handled = true;
            });
    }

    /// <summary>Kreisstücke mit Geometrie, Farbe und Winkelbereich in Grad
    /// für die Trefferprüfung.</summary>
    private readonly List<(PieSlice Stueck, PathGeometry Form, Brush Farbe,
        double Von, double Bis)> _formen = new();

    /// <summary>
    /// Title and label layouts with their top-left drawing positions, rebuilt on each arrange.
    /// </summary>
    private readonly List<(TextLayout Layout, Point Ort)> _texte = new();

    /// <summary>Die örtlichen Beschriftungen (Prozent, Wert oder Titel); leer bei <see cref="PieLabelMode.None"/>.</summary>
    private readonly List<string> _beschriftungen = new();

    private readonly List<LegendEntry> _legende = new();
    /// <summary>
    /// Filled by Legendensatz.Lege and handed back unchanged to Legendensatz.Zeichne.
    /// </summary>
    private readonly List<(TextLayout, Point, bool)> _legendenTexte = new();

    public PieChart()
    {
        EigeneRichtung();
        Automation.Rolle = AutomationRolle.Bild;
        Slices = new PieSliceCollection(this);
    }

    public string Title
    { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public double InnerRadius
    { get => GetValue(InnerRadiusProperty); set => SetValue(InnerRadiusProperty, value); }

    public double StartAngle
    { get => GetValue(StartAngleProperty); set => SetValue(StartAngleProperty, value); }

    public PieLabelMode LabelMode
    { get => GetValue(LabelModeProperty); set => SetValue(LabelModeProperty, value); }

    public PieSliceCollection Slices { get; }

    public LegendPosition LegendPosition
    { get => GetValue(LegendPositionProperty); set => SetValue(LegendPositionProperty, value); }

    public bool IsAnimated
    { get => GetValue(IsAnimatedProperty); set => SetValue(IsAnimatedProperty, value); }

    /// <summary>Die Legende nach dem letzten Anordnen.</summary>
    public IReadOnlyList<LegendEntry> Legende => _legende;

    /// <summary>Der aktuell angezeigte Tooltip-Text oder null.</summary>
    public string TrackerText => _trackerText;

    /// <summary>Der Kreis nach dem letzten Anordnen (Mitte, Radius).</summary>
    public (Point Mitte, double Radius) Kreis => (_mitte, _radius);

    /// <summary>Die Beschriftungen der Stücke, im Text gehalten, leere Beschriftungen
    /// weggelassen.</summary>
    public IReadOnlyList<string> Beschriftungen => _beschriftungen;

    /// <summary>Das Kreisstück an einem Punkt der PieChart-Fläche,
    /// sonst null.</summary>
    public PieSlice SliceAt(Point punkt)
    {
        double dx = punkt.X - _mitte.X;
        double dy = punkt.Y - _mitte.Y;
        double weite = Math.Sqrt(dx * dx + dy * dy);
        // Points beyond the outer radius or inside the hole radius _radius * InnerRadius miss the
        // ring.
        if (weite > _radius || weite < _radius * InnerRadius)
            return null;
        // Atan2 gives -180 to 180 degrees in the same screen orientation used to build the slices.
        double winkel = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        foreach (var (stueck, _, _, von, bis) in _formen)
        {
            // The angle is shifted into [von, von + 360) before comparing; a pointer at -170 with
            // a slice from -90 to 0 becomes 190, which is not below 0, so the next slice is tried.
            double w = winkel;
            while (w < von) w += 360.0;
            while (w >= von + 360.0) w -= 360.0;
            if (w < bis) return stueck;
        }
        // Also reached in the gap left while an animation has not yet swept the full circle.
        return null;
    }

    internal void DatenGeaendert()
    {
        // The run's callback keeps invalidating arrange and render so Setze sees the changing
        // progress; the run is created once and then reused.
        if (IsAnimated)
            (_lauf ??= new Animationslauf(this, () =>
            {
                InvalidateArrange();
                InvalidateVisual();
            })).Starte();
        InvalidateArrange();
        InvalidateVisual();
    }

    /// <summary>
    /// An infinite available size on an axis falls back to 300 on that axis.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar)
        => new(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 300,
               double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 300);

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Setze(endgroesse);
        return endgroesse;
    }

    private void Setze(Size groesse)
    {
        // Every arrange starts from empty caches; an early return below leaves the slice lists
        // empty.
        _formen.Clear();
        _texte.Clear();
        _beschriftungen.Clear();
        // With no font, formatierer stays null and Texte returns null, so no text is laid out, but
        // the pie is drawn and labels are still recorded.
        var schrift = TextElement.LoeseSchrift(this);
        var formatierer = schrift == null
            ? null : new TextFormatierer(TextElement.WirksameBibliothek(this));
        double textgroesse = TextElement.WirksameGroesse(this);
        TextLayout Texte(string text, double faktor = 1.0)
            => formatierer == null || text.Length == 0 ? null
                : formatierer.Formatiere(text, schrift, textgroesse * faktor);

        double oben = Abstand;
        string titel = Title;
        if (titel is { Length: > 0 })
        {
            var layout = Texte(titel, 1.3);
            if (layout != null)
            {
                // The title is drawn at 1.3 times the text size, centred horizontally, and pinned
                // to the left edge when it is wider than the chart.
                _texte.Add((layout, new Point(Math.Max(0, (groesse.Width - layout.Breite) / 2), oben)));
                oben += layout.Hoehe + Abstand;
            }
        }

        // Only counting slices (Zaehlt) make up the total; each share below is Value / summe.
        double summe = 0;
        foreach (var x in Slices)
            if (x.Zaehlt) summe += x.Value;
        var eintraege = new List<(string Text, Brush Farbe, bool Sichtbar, TextLayout Layout)>();
        // Entries are made only for titled slices, but the palette index is the slice's position
        // among all slices, the same index the drawing loop uses.
        for (int i = 0; i < Slices.Count; i++)
        {
            string name = Slices[i].Title;
            if (name is { Length: > 0 })
                eintraege.Add((name, Slices[i].Fill ?? Chartpalette.Farbe(i),
                    Slices[i].IsVisible, Texte(name)));
        }
        var rest = new Rect(Abstand, oben, Math.Max(0, groesse.Width - 2 * Abstand),
            Math.Max(0, groesse.Height - oben - Abstand));
        // The returned extent is the legend's height for top and bottom and its width for left and
        // right, which is why the cases below subtract it on different sides.
        double hoehe = Legendensatz.Lege(LegendPosition, rest, eintraege, _legende, _legendenTexte);
        var feld = LegendPosition switch
        {
            LegendPosition.Top => new Rect(0, oben + hoehe, groesse.Width,
                Math.Max(0, groesse.Height - oben - hoehe)),
            LegendPosition.Bottom => new Rect(0, oben, groesse.Width,
                Math.Max(0, groesse.Height - oben - hoehe)),
            LegendPosition.Left => new Rect(hoehe, oben, Math.Max(0, groesse.Width - hoehe),
                groesse.Height - oben),
            LegendPosition.Right => new Rect(0, oben, Math.Max(0, groesse.Width - hoehe),
                groesse.Height - oben),
            _ => new Rect(0, oben, groesse.Width, groesse.Height - oben),
        };
        bool etikett = LabelMode != PieLabelMode.None;
        // Labels sit outside the pie, so four text sizes of extra margin are kept; a 400 x 300
        // field with text size 12 gives rand 56 and radius min(288, 188) / 2 = 94.
        double rand = etikett ? Abstand + textgroesse * 4 : Abstand;
        _radius = Math.Max(0, Math.Min(feld.Width - 2 * rand, feld.Height - 2 * rand) / 2);
        _mitte = new Point(feld.X + feld.Width / 2, feld.Y + feld.Height / 2);
        // A field too small for any radius keeps the title and legend but draws no slices or
        // labels.
        if (_radius <= 0) return;

        double von = StartAngle;
        int farbe = 0;
        foreach (var stueck in Slices)
        {
            // Skipped slices still advance the colour index, so colours stay tied to slice
            // positions and do not shift when a slice is hidden.
            if (!stueck.Zaehlt) { farbe++; continue; }
            double anteil = stueck.Value / summe;
            // While a run exists, each sweep is scaled by its progress so all slices grow together
            // from StartAngle; without a run the full share is used.
            double spanne = anteil * 360.0 * (_lauf?.Fortschritt ?? 1.0);
            var form = Stueck(_mitte, _radius, _radius * InnerRadius, von, spanne);
            Brush fuellung = stueck.Fill ?? Chartpalette.Farbe(farbe);
            // This degree range, with bis = von + spanne, is what SliceAt and Taste read.
            _formen.Add((stueck, form, fuellung, von, von + spanne));

            // Percent uses the unscaled share, so labels show final values while the sweep
            // animates; a value of 25 out of a total of 100 shows as 25 percent in the current
            // culture's format.
            string beschriftung = LabelMode switch
            {
                PieLabelMode.Percent => anteil.ToString("P0", CultureInfo.CurrentCulture),
                PieLabelMode.Value => stueck.Value.ToString("G6", CultureInfo.CurrentCulture),
                PieLabelMode.Title => stueck.Title ?? "",
                PieLabelMode.TitleAndPercent
                    => (stueck.Title is { Length: > 0 } ? stueck.Title + " " : "")
                       + anteil.ToString("P0", CultureInfo.CurrentCulture),
                _ => "",
            };
            if (beschriftung.Length > 0)
            {
                // Recorded before and regardless of layout, so Beschriftungen does not depend on a
                // font.
                _beschriftungen.Add(beschriftung);
                var layout = Texte(beschriftung);
                if (layout != null)
                {
                    // Mid-angle of the slice in radians; the label anchor lies 6 units outside the
                    // outer radius along it.
                    double mitte = (von + spanne / 2) * Math.PI / 180;
                    double abstand = _radius + 6;
                    double px = _mitte.X + Math.Cos(mitte) * abstand;
                    double py = _mitte.Y + Math.Sin(mitte) * abstand;
                    double cos = Math.Cos(mitte), sin = Math.Sin(mitte);
                    // The text edge facing the pie sits on the anchor: on the left side (cos <
                    // -0.3) the text ends there, on the right it starts there, near the top or
                    // bottom it is centred; sin decides the vertical side the same way.
                    px -= cos < -0.3 ? layout.Breite : cos > 0.3 ? 0 : layout.Breite / 2;
                    py -= sin < -0.3 ? layout.Hoehe : sin > 0.3 ? 0 : layout.Hoehe / 2;
                    _texte.Add((layout, new Point(px, py)));
                }
            }
            von += spanne;
            farbe++;
        }
    }

    /// <summary>Kreisstück oder Ringstück von Anfang zu Ende (Grad, im Uhrzeigersinn;
    /// bei Ende unter Anfang gegen den Uhrzeigersinn).</summary>
    internal static PathGeometry Stueck(Point m, double r, double innen,
        double von, double spanne)
    {
        // The path is the outer arc followed either by the reversed inner arc or by a line to the
        // centre, then closed.
        var b = new PathBuilder();
        // Near a full turn, start and end points would coincide, so the circle is drawn as a
        // closed outer loop plus a separate inner loop running the other way.
        if (spanne >= 359.999)
        {
            // der volle Kreis als getrennte Teilbögen, bei wirkender
            // Nicht-Null-Regel überschneidungfrei
            Bogen(b, m, r, von, 360, true);
            b.Close();
            if (innen > 0)
            {
                Bogen(b, m, innen, von + 360, -360, true);
                b.Close();
            }
            return b.Build();
        }
        // The inner arc is joined with a line (neu false) from the outer arc's end and runs back
        // to von.
        Bogen(b, m, r, von, spanne, true);
        if (innen > 0)
            Bogen(b, m, innen, von + spanne, -spanne, false);
        else
            b.LineTo(m.X, m.Y);
        b.Close();
        return b.Build(FillRule.EvenOdd);
    }

    private static void Bogen(PathBuilder b, Point m, double r,
        double von, double spanne, bool neu)
    {
        // Each cubic covers at most 90 degrees, so 200 degrees gives 3 parts of about 66.7
        // degrees.
        int teile = Math.Max(1, (int)Math.Ceiling(Math.Abs(spanne) / 90));
        double schritt = spanne / teile * Math.PI / 180;
        double start = von * Math.PI / 180;
        // Steuerabstand eines Viertelkreisbogens (Einheitskreis)
        double a = 4.0 / 3.0 * Math.Tan(schritt / 4);
        var pkt = new Point(m.X + r * Math.Cos(start), m.Y + r * Math.Sin(start));
        // neu starts a new figure; otherwise the arc is joined to the current point with a line.
        if (neu) b.MoveTo(pkt.X, pkt.Y);
        else b.LineTo(pkt.X, pkt.Y);
        for (int i = 0; i < teile; i++)
        {
            double w1 = start + i * schritt, w2 = w1 + schritt;
            double c1 = Math.Cos(w1), s1 = Math.Sin(w1);
            double c2 = Math.Cos(w2), s2 = Math.Sin(w2);
            // The control points step along the tangent (-sin, cos) at each end by a; for 90
            // degrees a = 4/3 tan(22.5°) ≈ 0.552, and a negative step makes a negative too, so
            // reversed arcs also curve the right way.
            b.CubicTo(m.X + r * (c1 - a * s1), m.Y + r * (s1 + a * c1),
                      m.X + r * (c2 + a * s2), m.Y + r * (s2 - a * c2),
                      m.X + r * c2, m.Y + r * s2);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var hintergrund = Background;
        if (hintergrund != null)
            dc.DrawRectangle(hintergrund, null, new Rect(0, 0, Bounds.Width, Bounds.Height));

        // Slices are filled in stored order without outlines.
        foreach (var (_, form, farbe, _, _) in _formen)
            dc.DrawGeometry(farbe, null, form);

        var schrift = TextElement.WirksamerVordergrund(this);
        foreach (var (layout, ort) in _texte)
            TextZeichner.DrawTextLayout(dc, schrift, layout, ort);

        Legendensatz.Zeichne(dc, _legende, _legendenTexte, schrift);

        var tt = _trackerLayout;
        if (tt != null)
        {
            // A foreground that is not a solid colour falls back to black for the contrast choice.
            var vg = schrift is SolidColorBrush fg ? fg.Color : Color.FromRgb(0, 0, 0);
            // A channel sum above 384 (average above 128) counts as light text, which gets a dark
            // box; otherwise the box is near-white.
            bool hell = vg.R + vg.G + vg.B > 384;
            // The box sits 12 units right of and below the pointer, moved left or up to stay
            // inside the bounds, but never past 0.
            double tx = Math.Min(_zeiger.X + 12, Math.Max(0, Bounds.Width - tt.Breite - 12));
            double ty = Math.Min(_zeiger.Y + 12, Math.Max(0, Bounds.Height - tt.Hoehe - 8));
            var ecke = new Rect(tx, ty, tt.Breite + 12, tt.Hoehe + 8);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(hell
                    ? Color.FromArgb(0xEE, 0x20, 0x20, 0x20)
                    : Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)),
                new Pen(new SolidColorBrush(Color.FromArgb(0x80, vg.R, vg.G, vg.B))), ecke, 4, 4);
            // An inset of 6 and 4 centres the text in the 12 by 8 padding of the box.
            TextZeichner.DrawTextLayout(dc, schrift, tt, new Point(ecke.X + 6, ecke.Y + 4));
        }
    }

    /// <summary>Merkt die Zeigerposition und zeigt das Stück darunter.</summary>
    private void Verfolge(Point? p)
    {
        // On exit p is null, so the last position is kept but the tooltip is cleared.
        if (p is { } wert) _zeiger = wert;
        Zeige(p is { } y ? SliceAt(y) : null);
    }

    /// <summary>Ohne Maus blättert die Tastatur durch die eingezeichneten Stücke;
    /// der Zeiger kommt in die Mitte des Stückes, der Tooltip ist
    /// der gemeldete Text.</summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || e.Modifikatoren != ModifierKeys.None) return;
        // Only counting slices are stepped through, in the same order as _formen.
        var gezeigt = Slices.Where(s => s.Zaehlt).ToList();
        if (gezeigt.Count == 0) return;
        // -1 means nothing is shown, so the first arrow key selects the first slice.
        int aktuell = _ueber == null ? -1 : gezeigt.IndexOf(_ueber);
        int neu = e.Key switch
        {
            Key.Right or Key.Down => aktuell < 0 ? 0 : Math.Min(gezeigt.Count - 1, aktuell + 1),
            Key.Left or Key.Up => aktuell < 0 ? 0 : Math.Max(0, aktuell - 1),
            Key.Home => 0,
            Key.End => gezeigt.Count - 1,
            Key.Escape when aktuell >= 0 => -1,
            _ => int.MinValue,
        };
        // int.MinValue marks keys left for other handlers, including Escape when no slice is
        // shown.
        if (neu == int.MinValue) return;
        e.Handled = true;
        var stueck = neu < 0 ? null : gezeigt[neu];
        if (stueck != null)
            foreach (var (s, _, _, von, bis) in _formen)
                if (ReferenceEquals(s, stueck))
                {
                    // The pointer is placed at 0.6 of the radius on the mid-angle so the tooltip
                    // appears over the slice.
                    double mitte = (von + bis) / 2 * Math.PI / 180;
                    _zeiger = new Point(_mitte.X + Math.Cos(mitte) * _radius * 0.6,
                                        _mitte.Y + Math.Sin(mitte) * _radius * 0.6);
                }
        Zeige(stueck);
        // The new tooltip text is announced politely to assistive technology.
        if (_trackerText is { } ds) Automation.Melde(ds, AutomationLiveSetting.Polite);
    }

    /// <summary>Die Kurzform: die eingezeichneten Stücke
    /// mit Wert und Anteil.</summary>
    internal string Datenbeschreibung()
    {
        // Shares are relative to counting slices only; values 1 and 3 give 25 and 75 percent,
        // joined with commas.
        double summe = Slices.Where(x => x.Zaehlt).Sum(x => x.Value);
        return string.Join(", ", Slices.Where(x => x.Zaehlt).Select(x => Text(x, summe)));
    }

    /// <summary>
    /// The value is written with up to six significant digits, and the share is written as a whole
    /// percent.
    /// </summary>
    private static string Text(PieSlice s, double summe)
        => (s.Title is { Length: > 0 } ? s.Title + ": " : "")
           + s.Value.ToString("G6", CultureInfo.CurrentCulture)
           + " (" + (s.Value / summe).ToString("P0", CultureInfo.CurrentCulture) + ")";

    protected override AutomationPeer OnCreateAutomationPeer()
        => new PieChartAutomationPeer(this);

    // ========================================================= Tooltip

    private PieSlice _ueber;            // das Stück unter dem Zeiger
    private string _trackerText;        // Stück, Wert und Anteil
    private TextLayout _trackerLayout;
    private Point _zeiger;
    private Animationslauf _lauf;

    private void Zeige(PieSlice stueck)
    {
        // The total is recomputed from the counting slices on every call.
        string info = stueck == null ? null : Text(stueck,
            Slices.Where(x => x.Zaehlt).Sum(x => x.Value));
        // For the same slice with the same text, only a redraw is needed so the tooltip follows
        // the pointer; nothing is rebuilt.
        if (ReferenceEquals(stueck, _ueber) && info == _trackerText)
        {
            if (stueck != null) InvalidateVisual();        // der Zeiger ist nachgerückt
            return;
        }
        _ueber = stueck;
        _trackerText = info;
        var schrift = info == null ? null : TextElement.LoeseSchrift(this);
        // Without a resolvable font the text is still kept in TrackerText, but no tooltip is
        // drawn.
        _trackerLayout = schrift == null ? null
            : new TextFormatierer(TextElement.WirksameBibliothek(this)).Formatiere(
                info, schrift, TextElement.WirksameGroesse(this));
        InvalidateVisual();
    }
}

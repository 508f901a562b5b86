/*
 * Draws a circular progress ring from two template paths: a full-circle track and an arc on top of
 * it. Their geometry is rebuilt in ArrangeOverride whenever the track's bounds change. In
 * indeterminate mode, a tick object announced to the input manager calls Schritt, which turns
 * elapsed time into a phase in [0,1) and invalidates arrange. Arrange then picks one of the
 * prebuilt arcs and rotates it by 360 times the phase. Determinate mode draws a clockwise arc from
 * the top for the Value fraction of the range. When nothing animates, a fixed quarter arc is shown
 * unrotated.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Shapes;
using Path = Wellavik.UI.Shapes.Path;

namespace Wellavik.UI.Controls;

/// <summary>
/// Runder Fortschrittsring: unbestimmt mit einem wandernden Bogen, bestimmt vom Scheitel im
/// Uhrzeigersinn von <see cref="RangeBase.Minimum"/> bis <see cref="RangeBase.Maximum"/>.
/// Der unbestimmte Bogen wird aus vorab gebauten Stufen gewählt.
/// </summary>
public class ProgressRing : RangeBase
{
    /// <summary>Dauer einer Umdrehung in Millisekunden.</summary>
    public const int Periode = 2000;
    /// <summary>Zahl der Stufen, aus denen der unbestimmte Bogen gewählt wird.</summary>
    public const int Stufen = 32;
    /// <summary>Kleinster Anteil des Kreises, den der wandernde Bogen einnimmt.</summary>
    public const double MinBogen = 0.1;
    /// <summary>Grösster Anteil des Kreises, den der wandernde Bogen einnimmt.</summary>
    public const double MaxBogen = 0.7;
    /// <summary>Anteil, mit dem die Anzeige ohne Betrieb ruht.</summary>
    public const double RuhenderBogen = 0.25;

    /// <summary>
    /// A change of either flag resets the run's start and phase to zero and forces a new arrange,
    /// so the shown mode follows at once.
    /// </summary>
    public static readonly WellavikProperty<bool> IsActiveProperty = WellavikProperty.Register<ProgressRing, bool>(
        "IsActive", new PropertyMetadata<bool>(defaultValue: true)
        { Geaendert = static (o, _, _) => ((ProgressRing)o).ZustandGeaendert() });

    public static readonly WellavikProperty<bool> IsIndeterminateProperty = WellavikProperty.Register<ProgressRing, bool>(
        "IsIndeterminate", new PropertyMetadata<bool>(defaultValue: true)
        { Geaendert = static (o, _, _) => ((ProgressRing)o).ZustandGeaendert() });

    private static readonly SolidColorBrush Grau = new(Color.FromArgb(64, 128, 128, 128));

    /// <summary>
    /// The track's stroke follows Background, and the round-capped arc's stroke follows the
    /// effective foreground. Both sit in one Grid cell so they are laid out over the same area.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ProgressRing>(static (_, k) =>
    {
        var bahn = k.Teil<Path>("PART_Bahn", new Path());
        k.Binde(bahn, Shapes.Shape.StrokeProperty, static c => c.Background, null, Control.BackgroundProperty);

        var bogen = k.Teil<Path>("PART_Bogen", new Path { StrokeLineCap = PenLineCap.Round });
        k.Binde(bogen, Shapes.Shape.StrokeProperty, static c => TextElement.WirksamerVordergrund(c), null,
            TextElement.ForegroundProperty);

        return new Grid { Children = { bahn, bogen } };
    });

    /// <summary>
    /// Holds one arc geometry per stage, indexed by stage number; Baue fills all of them for the
    /// current size.
    /// </summary>
    private readonly PathGeometry[] _stufen = new PathGeometry[Stufen];
    private readonly Lauf _lauf;
    private Path? _bahn;
    private Path? _bogen;
    /// <summary>
    /// _bestimmt is set to null when the determinate fraction is 0, so no arc is drawn.
    /// </summary>
    private PathGeometry _bestimmt = null!, _ruhend = null!;
    /// <summary>
    /// Size the geometries were built for; (-1, -1) forces a rebuild on the next arrange.
    /// </summary>
    private (double Breite, double Hoehe) _gebaut = (-1, -1);
    /// <summary>
    /// Fraction that _bestimmt was built for. Real fractions are at least 0, so -1 marks the cache
    /// as stale.
    /// </summary>
    private double _bestimmtAnteil = -1;
    private double _phase;
    /// <summary>
    /// Tick time at which the current run began; -1 makes the next tick restart from phase 0.
    /// </summary>
    private long _start = -1;

    /// <summary>Phase der laufenden Umdrehung im Bereich von 0 bis 1.</summary>
    public double LaufPhase => _phase;
    /// <summary>Drehung des Bogens in Winkelgraden.</summary>
    public double Drehung { get; private set; }
    /// <summary>Anteil des Kreises, den der Bogen einnimmt.</summary>
    public double BogenAnteil { get; private set; }

    static ProgressRing()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(ProgressRing), false);
        // With Minimum at 0, values from 0 to 100 span the full circle by default.
        MaximumProperty.OverrideMetadata(typeof(ProgressRing), 100d);
    }

    public ProgressRing()
    {
        _lauf = new Lauf(this);
        Automation.Rolle = AutomationRolle.Fortschritt;
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
    public bool IsIndeterminate
    {
        get => GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    protected override ControlTemplate? StandardVorlage => Standard;
    protected override AutomationPeer OnCreateAutomationPeer() => new ProgressRingAutomationPeer(this);

    protected override void OnApplyTemplate()
    {
        _bahn = GetTemplateChild<Path>("PART_Bahn", true);
        _bogen = GetTemplateChild<Path>("PART_Bogen", true);
        // New template parts have no geometry or stroke thickness yet, so both caches are
        // invalidated.
        _gebaut = (-1, -1);
        _bestimmtAnteil = -1;
    }

    protected override void OnValueChanged(double alt, double neu)
    {
        // The determinate arc is only recomputed in arrange, so a value change must trigger one.
        InvalidateArrange();
        base.OnValueChanged(alt, neu);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        var groesse = base.ArrangeOverride(endgroesse);
        if (_bahn is null || _bogen is null) return groesse;

        var breite = _bahn.Bounds.Width;
        var hoehe = _bahn.Bounds.Height;
        if (_gebaut != (breite, hoehe)) Baue(breite, hoehe);

        // Hidden rather than collapsed keeps the ring's layout space while it is inactive.
        var sichtbar = IsActive ? Visibility.Visible : Visibility.Hidden;
        if (_bahn.Visibility != sichtbar) _bahn.Visibility = sichtbar;
        if (_bogen.Visibility != sichtbar) _bogen.Visibility = sichtbar;

        var laeuft = IsActive && IsIndeterminate && !Bewegung.GetReduziert(this);
        if (!IsIndeterminate) ZeigeBestimmt(breite, hoehe);
        else if (laeuft)
        {
            // For example, phase 0.53 gives 16.96, so stage 16: the arc covers 0.7 of the circle
            // and turns 190.8. The modulo keeps the index below 32.
            var stufe = (int)(_phase * Stufen) % Stufen;
            Zeige(_stufen[stufe], Laenge(stufe), 360 * _phase, breite, hoehe);
            // Each animated arrange announces the tick object again, so Schritt keeps being
            // called; without an input manager nothing is announced.
            EingabeVerwaltung.Von(this)?.MeldeAnimation(_lauf);
        }
        else Zeige(_ruhend, RuhenderBogen, 0, breite, hoehe);
        return groesse;
    }

    /// <summary>
    /// Arc length rises and falls as a cosine over one turn: stage 0 gives 0.1, stage 8 gives 0.4
    /// and stage 16 gives 0.7.
    /// </summary>
    private static double Laenge(int stufe) =>
        MinBogen + (MaxBogen - MinBogen) * (1 - Math.Cos(2 * Math.PI * stufe / Stufen)) / 2;

    private void Zeige(PathGeometry? geometrie, double anteil, double drehung, double breite, double hoehe)
    {
        if (!ReferenceEquals(_bogen!.Data, geometrie)) _bogen.Data = geometrie;
        // Moving the centre to the origin, rotating and moving back makes the arc turn about the
        // track's centre.
        var transform = Matrix.CreateTranslation(-breite / 2, -hoehe / 2)
            * Matrix.CreateRotation(drehung) * Matrix.CreateTranslation(breite / 2, hoehe / 2);
        if (_bogen.RenderTransform != transform) _bogen.RenderTransform = transform;
        Drehung = drehung;
        BogenAnteil = anteil;
    }

    private void ZeigeBestimmt(double breite, double hoehe)
    {
        var spanne = Maximum - Minimum;
        // Maximum is coerced to at least Minimum, so only an empty range reaches 0 here. With
        // range 0 to 100 and Value 25, the fraction is 0.25.
        var anteil = spanne > 0 ? (Value - Minimum) / spanne : 0;
        if (anteil != _bestimmtAnteil)
        {
            _bestimmt = anteil > 0 ? Bogen(breite, hoehe, anteil)! : null!;
            _bestimmtAnteil = anteil;
        }
        Zeige(_bestimmt, anteil, 0, breite, hoehe);
    }

    private void Baue(double breite, double hoehe)
    {
        _gebaut = (breite, hoehe);
        // The thickness is a tenth of the shorter side, at least 1: 48 by 40 gives 4. The radius
        // then subtracts the thickness so the stroke stays inside, giving (40 - 4) / 2 = 18.
        var dicke = Dicke(breite, hoehe);
        _bahn!.StrokeThickness = dicke;
        _bogen!.StrokeThickness = dicke;
        var radius = Radius(breite, hoehe);
        _bahn.Data = radius > 0 ? PathGeometry.Ellipse(new Point(breite / 2, hoehe / 2), radius, radius) : null;
        for (var i = 0; i < Stufen; i++) _stufen[i] = Bogen(breite, hoehe, Laenge(i))!;
        _ruhend = Bogen(breite, hoehe, RuhenderBogen)!;
        // New stroke width and radius make the cached determinate arc stale.
        _bestimmtAnteil = -1;
    }

    private static double Dicke(double breite, double hoehe) => Math.Max(1, Math.Min(breite, hoehe) / 10);

    private static double Radius(double breite, double hoehe) =>
        Math.Max(0, (Math.Min(breite, hoehe) - Dicke(breite, hoehe)) / 2);

    /// <summary>
    /// Bogen von <paramref name="anteil"/> des Kreises, im Uhrzeigersinn vom Scheitel. Gebaut
    /// wird er aus höchstens vier kubischen Segmenten; ein voller Kreis wird als Ellipse geliefert.
    /// </summary>
    private static PathGeometry? Bogen(double breite, double hoehe, double anteil)
    {
        var radius = Radius(breite, hoehe);
        var cx = breite / 2;
        var cy = hoehe / 2;
        // A zero radius or fraction yields no geometry, which callers show as no arc.
        if (radius <= 0 || anteil <= 0) return null;
        if (anteil >= 1) return PathGeometry.Ellipse(new Point(cx, cy), radius, radius);

        var builder = new PathBuilder();
        var winkel = anteil * 2 * Math.PI;
        // Each cubic segment covers at most a quarter turn. A fraction of 0.7 is 252 degrees,
        // which gives 3 segments of 84 degrees each.
        var bogen = (int)Math.Ceiling(winkel / (Math.PI / 2));
        var schritt = winkel / bogen;
        // Länge der Kontrollarme, mit denen eine kubische Kurve einen Kreisbogen annähert.
        var kappa = 4d / 3 * Math.Tan(schritt / 4) * radius;

        // Points use x = cx + r sin and y = cy − r cos, so angle 0 is the top and growing angles
        // run clockwise on a y-down screen.
        builder.MoveTo(cx, cy - radius);
        for (var i = 0; i < bogen; i++)
        {
            var von = i * schritt;
            var bis = von + schritt;
            var ax = cx + radius * Math.Sin(von);
            var ay = cy - radius * Math.Cos(von);
            var bx = cx + radius * Math.Sin(bis);
            var by = cy - radius * Math.Cos(bis);
            // Control points lie along the circle's tangent (cos, sin) at each segment end, offset
            // by kappa.
            builder.CubicTo(ax + kappa * Math.Cos(von), ay + kappa * Math.Sin(von),
                bx - kappa * Math.Cos(bis), by - kappa * Math.Sin(bis), bx, by);
        }
        return builder.Build(FillRule.NonZero);
    }

    private void ZustandGeaendert()
    {
        _start = -1;
        _phase = 0;
        InvalidateArrange();
    }

    private bool Schritt(long zeit)
    {
        // When the ring should not animate, the start is cleared and false returned, so a later
        // run begins at phase 0.
        if (!IsIndeterminate || !IsActive || Bewegung.GetReduziert(this) || !IstSichtbar()
            || EingabeVerwaltung.Von(this) is null)
        {
            _start = -1;
            return false;
        }
        if (_start < 0) _start = zeit;
        // With a start of 1000 and now 4500, 3500 % 2000 gives 1500, so the phase is 0.75. A
        // negative difference is shifted into range by adding Periode.
        var abstand = (zeit - _start) % Periode;
        _phase = (abstand < 0 ? abstand + Periode : abstand) / (double)Periode;
        InvalidateArrange();
        return true;
    }

    /// <summary>
    /// Startet den unbestimmten Lauf neu, sobald die Anzeige wieder sichtbar wird.
    /// </summary>
    private protected override void SichtbarWieder()
    {
        // A determinate ring has no run to restart.
        if (!IsIndeterminate) return;
        _start = -1;
        EingabeVerwaltung.Von(this)?.MeldeAnimation(_lauf);
    }

    private bool IstSichtbar()
    {
        var ebene = 0;
        // Only up to MaxBaumTiefe levels are checked; a deeper tree counts as visible.
        for (Visual? v = this; v is not null && ebene < MaxBaumTiefe; v = v.VisualParent, ebene++)
            if (v.Visibility != Visibility.Visible) return false;
        return true;
    }

    /// <summary>
    /// Adapts the tick callback to Schritt of the owning ring.
    /// </summary>
    private sealed class Lauf(ProgressRing besitzer) : ITaktTeilnehmer
    {
        public bool Takt(long zeit) => besitzer.Schritt(zeit);
    }
}

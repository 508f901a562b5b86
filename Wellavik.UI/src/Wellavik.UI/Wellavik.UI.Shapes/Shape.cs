using Wellavik.UI.Automation;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Vorlage aller Formen. Die Form definiert eine Geometrie in ihren Bezugseinheiten; das
/// <see cref="Stretch"/> streckt sie in eine Zielfläche, der <see cref="Stroke"/> umrandet sie, der
/// <see cref="Fill"/> füllt ihr Innere. Sie misst sich selbst und zieht selbst.
/// </summary>
public abstract partial class Shape : FrameworkElement, IWertelistenBeobachter
{
    /// <summary>Obergrenze der Strichbreite.</summary>
    public const double MaxStrichbreite = 10000d;

    /// <summary>Innenfarbe.</summary>
    public static readonly WellavikProperty<Brush?> FillProperty =
        WellavikProperty.Register<Shape, Brush?>(nameof(Fill), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = static (o, _, _) => ((Visual)o).InvalidateVisual(),
        });

    /// <summary>Kontur.</summary>
    public static readonly WellavikProperty<Brush?> StrokeProperty =
        WellavikProperty.Register<Shape, Brush?>(nameof(Stroke), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = static (o, alt, neu) => ((Shape)o).StiftGeaendert(alt is null != (neu is null)),
        });

    /// <summary>Strichbreite.</summary>
    public static readonly WellavikProperty<double> StrokeThicknessProperty =
        WellavikProperty.Register<Shape, double>(nameof(StrokeThickness), new PropertyMetadata<double>(1.0)
        {
            Validierung = static w => double.IsFinite(w) && w >= 0d && w <= MaxStrichbreite,
            Geaendert = static (o, _, _) => ((Shape)o).StiftGeaendert(messen: true),
        });

    /// <summary>Strichmuster als Vielfache der Strichbreite.</summary>
    public static readonly WellavikProperty<DoubleCollection?> StrokeDashArrayProperty =
        WellavikProperty.Register<Shape, DoubleCollection?>(nameof(StrokeDashArray), new PropertyMetadata<DoubleCollection?>(null)
        {
            Geaendert = static (o, alt, neu) => ((Shape)o).MusterGeaendert(alt, neu),
        });

    /// <summary>Versatz im Muster.</summary>
    public static readonly WellavikProperty<double> StrokeDashOffsetProperty =
        WellavikProperty.Register<Shape, double>(nameof(StrokeDashOffset), new PropertyMetadata<double>(0d)
        {
            Validierung = double.IsFinite,
            Geaendert = static (o, _, _) => ((Shape)o).StiftGeaendert(messen: false),
        });

    /// <summary>Verbindung der Konturenecken.</summary>
    public static readonly WellavikProperty<PenLineJoin> StrokeLineJoinProperty =
        WellavikProperty.Register<Shape, PenLineJoin>(nameof(StrokeLineJoin), new PropertyMetadata<PenLineJoin>(PenLineJoin.Miter)
        {
            Validierung = static w => w <= PenLineJoin.Round,
            Geaendert = static (o, _, _) => ((Shape)o).StiftGeaendert(messen: false),
        });

    /// <summary>Gehrungsgrenze.</summary>
    public static readonly WellavikProperty<double> StrokeMiterLimitProperty =
        WellavikProperty.Register<Shape, double>(nameof(StrokeMiterLimit), new PropertyMetadata<double>(10d)
        {
            Validierung = static w => double.IsFinite(w) && w >= 1d,
            Geaendert = static (o, _, _) => ((Shape)o).StiftGeaendert(messen: false),
        });

    /// <summary>Gestalt der Linienenden.</summary>
    public static readonly WellavikProperty<PenLineCap> StrokeLineCapProperty =
        WellavikProperty.Register<Shape, PenLineCap>(nameof(StrokeLineCap), new PropertyMetadata<PenLineCap>(PenLineCap.Flat)
        {
            Validierung = static w => w <= PenLineCap.Round,
            Geaendert = static (o, _, _) => ((Shape)o).StiftGeaendert(messen: false),
        });

    /// <summary>Streckung der Geometrie in die Zielfläche.</summary>
    public static readonly WellavikProperty<Stretch> StretchProperty =
        WellavikProperty.Register<Shape, Stretch>(nameof(Stretch), new PropertyMetadata<Stretch>(Stretch.None)
        {
            Validierung = static w => w <= Stretch.UniformToFill,
            Geaendert = static (o, _, _) => ((Shape)o).GeometrieGeaendert(),
        });

    private static readonly PathGeometry Leer = new PathBuilder().Build();

    private readonly System.Action _nachreichen;

    /// <summary>Der Stift, so wie die Form ihn aus ihren Eigenschaften baut; wird bei jeder Änderung gelöscht.</summary>
    private Pen? _stift;
    private bool _stiftFertig;

    /// <summary>Wächst bei jeder geänderten Stifteigenschaft.</summary>
    private int _stiftVersion;

    /// <summary>Die Form in ihren Bezugseinheiten; im Bestand.</summary>
    private PathGeometry? _definierend;
    private bool _definierendFertig;

    /// <summary>Wächst bei jeder Änderung der Geometrie; markiert, was gerade im Gang ist, unvollständig.</summary>
    private int _zaehler;

    /// <summary>Die gerenderte Geometrie; <c>null</c>, wenn sie unbrauchbar ist, und dann wird nichts gezogen.</summary>
    private PathGeometry? _gerendert;
    private bool _gerendertFertig;

    private (Size Endgroesse, Stretch Streckung, double d, int Zaehler) _schluessel;

    /// <summary>Das beobachtete Strichmuster.</summary>
    private DoubleCollection? _muster;

    // Fremde Änderungen landen über den auftraggebenden Gong. Zwei Posten genügen: mehr Änderungen, als
    // ein Gong zwischen zwei Tischläufen annehmen kann, gibt es hier nicht.
    private readonly Dispatcher? _dispatcher = Dispatcher.Aktuell;
    private int _fremdMuster;
    private int _fremdGeometrie;
    private int _auftragWartet;

    /// <summary>
    /// Die Tinte der gerenderten Geometrie mit ihrer Kontur, in Eltern-Eigenbezug. <see cref="DrawingContext"/>
    /// schneidet nicht am Ort des Zeichnens; die Malfläche meldet die Tinte dem Netz und zieht die Reste
    /// der früheren Lage mit; ohne sie blieben beim Stauchen unter Form und Gliederhöhe die überstehenden
    /// Kanten der Form stehen. Leer ohne gerenderte Geometrie und bei <see cref="Stretch.UniformToFill"/>.
    /// </summary>
    private Rect _tinte;

    /// <summary>Der Platz, den die letzte Anordnung vergeben hat.</summary>
    private Size _belegt;

    /// <summary>
    /// Der Beschnitt der Zeichnung auf <c>(0, 0, Breite, Höhe)</c>; nur bei <see cref="Stretch.UniformToFill"/>
    /// gebaut, dort tritt die Form aus ihrer Zielfläche und muss darin gekappt werden.
    /// </summary>
    private PathGeometry? _beschnitt;

    /// <summary>Die Gestalt, für die <see cref="_beschnitt"/> gebaut ist.</summary>
    private Size _beschnittGroesse;

    /// <summary>Die Form geht von ihren eigenen Maßen aus.</summary>
    protected Shape()
    {
        _nachreichen = VerarbeiteFremde;
        Automation.Rolle = AutomationRolle.Bild;
    }

    /// <summary>Die bestimmende Geometrie der Form in ihren Bezugseinheiten.</summary>
    protected abstract PathGeometry? DefiningGeometry { get; }

    /// <summary>Cover-Methode; siehe <see cref="FillProperty"/>.</summary>
    public Brush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeProperty"/>.</summary>
    public Brush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeThicknessProperty"/>.</summary>
    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeDashArrayProperty"/>.</summary>
    public DoubleCollection? StrokeDashArray
    {
        get => GetValue(StrokeDashArrayProperty);
        set => SetValue(StrokeDashArrayProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeDashOffsetProperty"/>.</summary>
    public double StrokeDashOffset
    {
        get => GetValue(StrokeDashOffsetProperty);
        set => SetValue(StrokeDashOffsetProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeLineJoinProperty"/>.</summary>
    public PenLineJoin StrokeLineJoin
    {
        get => GetValue(StrokeLineJoinProperty);
        set => SetValue(StrokeLineJoinProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeMiterLimitProperty"/>.</summary>
    public double StrokeMiterLimit
    {
        get => GetValue(StrokeMiterLimitProperty);
        set => SetValue(StrokeMiterLimitProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StrokeLineCapProperty"/>.</summary>
    public PenLineCap StrokeLineCap
    {
        get => GetValue(StrokeLineCapProperty);
        set => SetValue(StrokeLineCapProperty, value);
    }

    /// <summary>Cover-Methode; siehe <see cref="StretchProperty"/>.</summary>
    public Stretch Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    /// <summary>
    /// Die Form als Geometrie, so wie die Malfläche sie in ihre Zelle gelegt hat: gestreckt, im Eltern-Eigenbezug.
    /// Leer, solange die Form noch nicht angeordnet ist, die Eigenschaften unbrauchbare Werte
    /// tragen oder die Geometrie Punkte außerhalb der Endlichkeit liefert. Es wird dann nichts gezeichnet.
    /// </summary>
    public PathGeometry RenderedGeometry => _gerendert ?? Leer;

    /// <summary>
    /// Wird von der bestimmenden Geometrie geworfen, nachdem sie sich in ihren Eigenschaften neu ausgerechnet hat.
    /// </summary>
    protected void GeometrieGeaendert()
    {
        _definierendFertig = false;
        _definierend = null;
        _zaehler++;
        InvalidateMeasure();
        InvalidateVisual();
    }

    internal override Rect Zeichenbereich => base.Zeichenbereich.Union(_tinte);

    /// <summary>Merkt sich die Tinte der gerenderten Geometrie und fragt sie der Malfläche erneut an.</summary>
    private void NeueTinte()
    {
        Rect tinte = default;
        if (_gerendert is { } geometrie && Stretch != Stretch.UniformToFill)
        {
            var w = Wirksam;
            // Bei Gehrung reicht die Kontur bis zur halben Breite mal Gehrungsgrenze (mindestens √2) über
            // die Geometrie hinaus, sonst bis zur halben Breite mal √2.
            double verlaengerung = StrokeLineJoin == PenLineJoin.Miter ? Math.Max(StrokeMiterLimit, Math.Sqrt(2.0)) : Math.Sqrt(2.0);
            double rand = w / 2.0 * verlaengerung;
            var eng = geometrie.Bounds;
            var neu = new Rect(eng.X - rand, eng.Y - rand, eng.Width + 2.0 * rand, eng.Height + 2.0 * rand);
            if (double.IsFinite(neu.X) && double.IsFinite(neu.Y) && double.IsFinite(neu.Width) && double.IsFinite(neu.Height))
                tinte = neu;
        }
        if (tinte == _tinte)
            return;
        // Der alte Eintrag räumt genau die Zelle, die die Gestalt bisher zeichnete, der neue ihre Lage.
        InvalidateVisual();
        _tinte = tinte;
        InvalidateVisual();
    }

    /// <summary>Der Beschnitt zur gerade belegten Gestalt, bis sich die Gestalt ändert.</summary>
    private PathGeometry HoleBeschnitt()
    {
        var groesse = new Size(Bounds.Width, Bounds.Height);
        if (_beschnitt is null || _beschnittGroesse != groesse)
        {
            _beschnitt = PathGeometry.Rectangle(new Rect(0, 0, groesse.Width, groesse.Height));
            _beschnittGroesse = groesse;
        }
        return _beschnitt;
    }

    /// <summary>Die wirksame Kontur: ohne Pinsel keine.</summary>
    private double Wirksam => Stroke is null ? 0d : StrokeThickness;

    /// <summary>
    /// Der Platz, den die Form braucht: die gestreckte Geometrie mit ihrer Kontur.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        VerarbeiteFremde();
        Size groesse = MesseForm(verfuegbar, Wirksam);
        return new Size(Positiv(groesse.Width), Positiv(groesse.Height));
    }

    /// <summary>
    /// Baut die gerenderte Geometrie aus der definierenden, dehnt sie in die zugeteilte Zielfläche
    /// und innen ein, damit die Kontur außerhalb der Geometrie noch Platz hat.
    /// </summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        var w = Wirksam;
        var streckung = Stretch;
        var schluessel = (Endgroesse: endgroesse, Streckung: streckung, d: w, Zaehler: _zaehler);
        if (!_gerendertFertig || schluessel.Endgroesse != _schluessel.Endgroesse
            || schluessel.Streckung != _schluessel.Streckung || schluessel.d != _schluessel.d
            || schluessel.Zaehler != _schluessel.Zaehler)
        {
            _belegt = endgroesse;
            var neu = BaueGerendert(endgroesse, w);
            _gerendert = neu is not null && IstEndlich(neu) ? neu : null;
            _gerendertFertig = schluessel.Zaehler == _zaehler;
            _schluessel = schluessel;
        }
        NeueTinte();
        return _belegt;
    }

    /// <summary>Der eingebaute Malvorgang: eine Geometrie, Pinsel und Stift, sonst nichts.</summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (_gerendert is not { } geometrie)
            return;
        Brush? fuellung = Fill;
        Pen? stift = HoleStift();
        if (fuellung is null && stift is null)
            return;
        if (Stretch != Stretch.UniformToFill)
        {
            dc.DrawGeometry(fuellung, stift, geometrie);
            return;
        }
        // Bei UniformToFill tritt die Form aus ihrem Platz; was darüber hängt, kappt der Beschnitt.
        dc.PushClip(HoleBeschnitt());
        dc.DrawGeometry(fuellung, stift, geometrie);
        dc.Pop();
    }

    /// <summary>Trifft, wo die Tinte der Form im Eigenbezug sitzt: die gerenderte Geometrie mit ihrem Stift.</summary>
    protected override bool HitTestCore(Point lokal)
    {
        if (_gerendert is not { } geometrie)
            return false;
        if (Fill is not null && geometrie.Contains(lokal))
            return true;
        Pen? stift = HoleStift();
        return stift is not null && geometrie.StrokeContains(stift, lokal);
    }

    /// <summary>
    /// Welches Maß die Form verlangt, bei der angebotenen Fläche und der wirksamen Kontur <paramref name="d"/>.
    /// Der Standard ist die geprüfte Geometrie mit Stretch; Formen mit anderer Vorstellung überschreiben.
    /// </summary>
    private protected virtual Size MesseForm(Size verfuegbar, double d)
    {
        PathGeometry? definierend = HoleDefinierend();
        if (definierend is null || definierend.Points.Length == 0)
            return default;
        Rect eng = definierend.EngeGrenzen();
        if (Stretch == Stretch.None)
            return new Size(Math.Max(eng.Right + d / 2.0, 0d), Math.Max(eng.Bottom + d / 2.0, 0d));
        var (fx, fy) = Faktoren(eng, verfuegbar, d);
        double breite = eng.Width * fx + d;
        double hoehe = eng.Height * fy + d;
        if (Stretch == Stretch.UniformToFill)
        {
            double fa = Math.Min(breite, verfuegbar.Width);
            hoehe = Math.Min(hoehe, verfuegbar.Height);
            breite = fa;
        }
        return new Size(breite, hoehe);
    }

    /// <summary>
    /// Baut die gerenderte Geometrie aus der definierenden: unverändert bei <see cref="Stretch.None"/>,
    /// sonst in die Zielfläche gestreckt.
    /// </summary>
    private protected virtual PathGeometry? BaueGerendert(Size endgroesse, double d)
    {
        PathGeometry? definierend = HoleDefinierend();
        if (definierend is null || definierend.Points.Length == 0)
            return null;
        if (Stretch == Stretch.None)
            return definierend;
        var eng = definierend.EngeGrenzen();
        var (fx, fy) = Faktoren(eng, endgroesse, d);
        Matrix trafo = Matrix.CreateTranslation(-eng.Left, -eng.Top)
            * Matrix.CreateScale(fx, fy)
            * Matrix.CreateTranslation(d / 2.0, d / 2.0);
        // Die genutzte Gestalt ist dieselbe, die MesseForm gemessen hat.
        if (Stretch == Stretch.Uniform)
        {
            double breite = eng.Width * fx + d;
            double hoehe = eng.Height * fy + d;
            if (double.IsFinite(breite) && double.IsFinite(hoehe))
                _belegt = new Size(breite, hoehe);
        }
        return definierend.Transformiert(trafo);
    }

    private (double Fx, double Fy) Faktoren(Rect eng, Size platz, double d)
    {
        var a = new Size(Math.Max(platz.Width - d, 0d), Math.Max(platz.Height - d, 0d));
        bool schmalX = !(eng.Width > 0d), schmalY = !(eng.Height > 0d);
        bool offenX = double.IsPositiveInfinity(a.Width), offenY = double.IsPositiveInfinity(a.Height);
        double fx = schmalX || double.IsPositiveInfinity(a.Width) ? 1d : a.Width / eng.Width;
        double fy = schmalY || double.IsPositiveInfinity(a.Height) ? 1d : a.Height / eng.Height;
        if (Stretch != Stretch.Fill)
        {
            if ((schmalX || offenX) && (schmalY || offenY)) fx = fy = 1d;
            else if (schmalX || offenX) fx = fy;
            else if (schmalY || offenY) fy = fx;
            else
            {
                double f = Stretch == Stretch.Uniform ? Math.Min(fx, fy) : Math.Max(fx, fy);
                fx = fy = f;
            }
        }
        return (double.IsFinite(fx) ? fx : 1d, double.IsFinite(fy) ? fy : 1d);
    }

    private PathGeometry? HoleDefinierend()
    {
        if (_definierendFertig)
            return _definierend;
        int zaehler = _zaehler;
        PathGeometry? neu = null;
        try
        {
            neu = DefiningGeometry;
            if (neu is not null && !IstEndlich(neu))
                neu = Saeubere(neu);
        }
        catch (Exception ausnahme) when (Anwendung.Melde(ausnahme))
        {
            neu = null;
        }
        // War die Form während der Bestimmung schon geändert worden, ist diese Geometrie
        // auf halbem Wege gemessen: nicht merken, weitermachen.
        if (zaehler == _zaehler)
        {
            _definierend = neu;
            _definierendFertig = true;
        }
        return neu;
    }

    private static bool IstEndlich(PathGeometry g)
    {
        var punkte = g.Points;
        for (int i = 0; i < punkte.Length; i++)
        {
            var p = punkte[i];
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                return false;
        }
        var eng = g.Bounds;
        return double.IsFinite(eng.X) && double.IsFinite(eng.Y) && double.IsFinite(eng.Width) && double.IsFinite(eng.Height);
    }

    /// <summary>
    /// Die Geometrie ohne die Figuren, die einen unendlichen oder undefinierten Punkt enthalten;
    /// bleibt keine übrig, die leere.
    /// </summary>
    private static PathGeometry Saeubere(PathGeometry g)
    {
        var befehle = g.Verbs;
        var punkte = g.Points;
        var neueBefehle = new List<PathVerb>(befehle.Length);
        var neuePunkte = new List<Point>(punkte.Length);
        int p = 0;
        for (int i = 0; i < befehle.Length;)
        {
            // Eine Figur reicht bis vor das nächste MoveTo.
            int ende = i + 1;
            while (ende < befehle.Length && befehle[ende] != PathVerb.MoveTo)
                ende++;
            int anfang = p;
            bool endlich = true;
            for (int j = i; j < ende; j++)
            {
                int zahl = befehle[j] switch { PathVerb.MoveTo or PathVerb.LineTo => 1, PathVerb.QuadraticTo => 2, PathVerb.CubicTo => 3, _ => 0 };
                for (int k = 0; k < zahl; k++, p++)
                    endlich &= double.IsFinite(punkte[p].X) && double.IsFinite(punkte[p].Y);
            }
            if (endlich)
            {
                neueBefehle.AddRange(befehle[i..ende]);
                neuePunkte.AddRange(punkte[anfang..p]);
            }
            i = ende;
        }
        return neueBefehle.Count == 0 ? Leer : new PathGeometry(neueBefehle.ToArray(), neuePunkte.ToArray(), g.FillRule);
    }

    private static double Fest(double w) => double.IsFinite(w) ? w : 0d;

    private static double Positiv(double w) => double.IsFinite(w) && w > 0d ? w : 0d;

    /// <summary>
    /// Die Fläche, die gestreckt wird, bei <paramref name="verfuegbar"/> und wirksamer Kontur <paramref name="d"/>: außer bei
    /// <see cref="Stretch.UniformToFill"/> das Quadrat der Kontur, sonst das Quadrat, dessen Seite bei einer unbeschränkten
    /// Seite der kleinere, bei zwei beschränkten der größere Wert ist (beide unendlich: das Quadrat der Kontur).
    /// </summary>
    private protected Size MesseFlaeche(Size verfuegbar, double d)
    {
        if (Stretch != Stretch.UniformToFill)
            return new Size(d, d);
        double breite = verfuegbar.Width, hoehe = verfuegbar.Height;
        bool ohneBreite = double.IsPositiveInfinity(breite), ohneHoehe = double.IsPositiveInfinity(hoehe);
        return ohneBreite && ohneHoehe ? new Size(d, d) : new Size(ohneBreite || ohneHoehe ? Math.Min(breite, hoehe) : Math.Max(breite, hoehe), ohneBreite || ohneHoehe ? Math.Min(breite, hoehe) : Math.Max(breite, hoehe));
    }

    private protected Rect? Flaeche(Size endgroesse, double d)
    {
        double breite = Math.Max(endgroesse.Width - d, 0d);
        double hoehe = Math.Max(endgroesse.Height - d, 0d);
        switch (Stretch)
        {
            case Stretch.None:
                return null;
            case Stretch.Uniform:
                breite = hoehe = Math.Min(breite, hoehe);
                break;
            case Stretch.UniformToFill:
                breite = hoehe = Math.Max(breite, hoehe);
                break;
        }
        return new Rect(d / 2.0, d / 2.0, breite, hoehe);
    }

    private protected static PathGeometry? Pruefe(PathGeometry g) => IstEndlich(g) ? g : null;

    /// <summary>
    /// Den Stift, so wie die Form ihn gerade baut: mit geprüfter Kopie der Strichmuster, damit die folgende
    /// Messung von ihr bis zum letzten Eintrag unveränderlich beieinander ist. <c>null</c>, wenn die Kontur
    /// unsichtbar ist oder der Pinsel fehlt; ein irregulärer Eintrag macht die Kontur durchgezogen.
    /// </summary>
    private Pen? HoleStift()
    {
        if (_stiftFertig)
            return _stift;
        int version = _stiftVersion;
        Pen? neu = null;
        bool irregulaer = false;
        if (Stroke is { } pinsel && StrokeThickness > 0d)
        {
            double[]? muster = null;
            if (StrokeDashArray is { Count: > 0 } liste)
            {
                var eintraege = liste.AsSpan();
                bool alleEndlich = true;
                foreach (double wert in eintraege)
                    if (!(wert >= 0d))
                        alleEndlich = false;
                if (alleEndlich)
                    muster = eintraege.ToArray();
                else
                    irregulaer = true;
            }
            neu = new Pen(pinsel, StrokeThickness, StrokeLineJoin, StrokeLineCap, StrokeMiterLimit, muster, StrokeDashOffset);
        }
        _stift = neu;
        _stiftFertig = version == _stiftVersion;
        if (irregulaer)
            Anwendung.Melde(new ArgumentException("Das Strichmuster (StrokeDashArray) enthält einen negativen Wert und wird übergangen; die Kontur ist durchgezogen."));
        return neu;
    }

    /// <summary>Verwirft den Stift; <paramref name="messen"/>, wenn die Änderung das Maß der Form betrifft.</summary>
    private void StiftGeaendert(bool messen)
    {
        _stiftFertig = false;
        _stift = null;
        _stiftVersion++;
        if (messen)
            InvalidateMeasure();
        InvalidateVisual();
        if (!messen)
            NeueTinte();
    }

    private void MusterGeaendert(DoubleCollection? alt, DoubleCollection? neu)
    {
        alt?.Vergiss(this);
        _muster = neu;
        if (neu is not null && !neu.Beobachte(this))
            MeldeVoll();
        StiftGeaendert(messen: false);
    }

    /// <summary>Die Beobachtung der bestimmenden Punktliste wechseln.</summary>
    private protected void Beobachte(PointCollection? alt, PointCollection? neu)
    {
        alt?.Vergiss(this);
        if (neu is not null && !neu.Beobachte(this))
            MeldeVoll();
    }

    private static void MeldeVoll() =>
        Anwendung.Melde(new InvalidOperationException($"Die Liste wird schon von {MaxBaumTiefe} Elementen beobachtet; diese Form folgt ihren Änderungen nicht."));

    void IWertelistenBeobachter.WertelisteGeaendert(object liste)
    {
        if (HatZugriff) // auf dem eigenen Gong
        {
            Verarbeite(liste == _muster);
            return;
        }
        // Anderer Gong: die Änderung wird vermerkt und auf dem eigenen Gong nachgereicht.
        if (liste == _muster)
            Volatile.Write(ref _fremdMuster, 1);
        else
            Volatile.Write(ref _fremdGeometrie, 1);
        // Wirft derselbe Schub in schneller Folge mehrfach: ein Auftrag genügt, der Tisch liest beide Boten.
        if (Interlocked.Exchange(ref _auftragWartet, 1) != 0)
            return;
        try
        {
            _dispatcher?.Post(DispatcherPrioritaet.System, _nachreichen);
        }
        catch (Exception ausnahme) when (ausnahme is ObjectDisposedException or InvalidOperationException)
        {
            Volatile.Write(ref _auftragWartet, 0); // der Gong nimmt keine Aufträge mehr an; die Botschaft bleibt liegen
        }
    }

    private void VerarbeiteFremde()
    {
        if (!HatZugriff)
            return;
        Volatile.Write(ref _auftragWartet, 0);
        bool muster = Interlocked.Exchange(ref _fremdMuster, 0) != 0;
        bool geometrie = Interlocked.Exchange(ref _fremdGeometrie, 0) != 0;
        if (muster)
            Verarbeite(true);
        if (geometrie)
            Verarbeite(false);
    }

    private void Verarbeite(bool istMuster)
    {
        try
        {
            // Das Muster betrifft nur den Stift, jede andere Liste die Geometrie.
            if (istMuster)
                StiftGeaendert(messen: false);
            else
                GeometrieGeaendert();
        }
        catch (Exception ausnahme) when (Anwendung.Melde(ausnahme))
        {
            // Die Meldung ist bereits ergangen
        }
    }
}

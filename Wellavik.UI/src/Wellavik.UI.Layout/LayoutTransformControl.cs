using System.Runtime.InteropServices;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Ein einzelnes Kind mit einer Layout-Transformation.</summary>
[ContentProperty(nameof(Child))]
public class LayoutTransformControl : FrameworkElement
{
    /// <summary>Der Träger des Kindes, der die Transformation anwendet.</summary>
    private readonly TransformTraeger _traeger = new();

    /// <summary>
    /// Die wirksame Transformation — nur der lineare Anteil der
    /// <see cref="LayoutTransform"/>, oder die Identität, wenn diese unbrauchbar ist.
    /// </summary>
    private Matrix _wirksam = Matrix.Identity;

    public LayoutTransformControl() => AddVisualChild(_traeger);

    /// <summary>Das eine Kind (null genügt).</summary>
    public UIElement? Child
    {
        get => _traeger.Kind;
        set
        {
            PruefeZugriff();
            _traeger.Kind = value;
        }
    }

    /// <summary>Die affine Layout-Transformation des Kindes.</summary>
    public static readonly WellavikProperty<Matrix> LayoutTransformProperty =
        WellavikProperty.Register<LayoutTransformControl, Matrix>(
            "LayoutTransform",
            new PropertyMetadata<Matrix>(Matrix.Identity)
            {
                Geaendert = (o, _, neu) => ((LayoutTransformControl)o).TransformGeaendert(neu),
            });

    /// <summary>Die affine Layout-Transformation des Kindes.</summary>
    public Matrix LayoutTransform
    {
        get => this.GetValue(LayoutTransformProperty);
        set => this.SetValue(LayoutTransformProperty, value);
    }

    // ------------------------------------------------------------
    // Transformation — hält der Wert, was der Name verspricht
    // ------------------------------------------------------------

    /// <summary>Übernimmt eine geänderte Transformation.</summary>
    private void TransformGeaendert(Matrix neu)
    {
        // Nur der lineare Anteil wirkt auf das Kind; die Offsets werden verworfen.
        Matrix eben = new(neu.M11, neu.M12, neu.M21, neu.M22, 0, 0);
        if (IstBrauchbar(eben))
        {
            _wirksam = eben;
        }
        else
        {
            // singulär oder nicht endlich: die Identität wirkt, und der Fehler wird gemeldet
            _wirksam = Matrix.Identity;
            Anwendung.Melde(new ArgumentException(
                "Die LayoutTransform des LayoutTransformControl ist " +
                "singulär oder nicht endlich; sie wirkt wie die Identität."));
        }
        InvalidateMeasure();
    }

    /// <summary>Brauchbar heißt: invertierbar und mit endlichen Koeffizienten —
    /// sonst rettet die Identität die Oberfläche.</summary>
    private static bool IstBrauchbar(Matrix m) =>
        m.TryInvert(out Matrix inv)
        && double.IsFinite(inv.M11) && double.IsFinite(inv.M12)
        && double.IsFinite(inv.M21) && double.IsFinite(inv.M22);

    /// <summary>Misst das Kind im größten Platz, den die Transformation im
    /// verfügbaren Platz erlaubt, und meldet seinen transformierten Umriss.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        _traeger.Measure(GroessterPlatz(_wirksam, verfuegbar));
        return Umschliessend(_wirksam, _traeger.DesiredSize);
    }

    /// <summary>Eine Vorgabe: NaN heißt unbegrenzt, Negatives zählt als null.</summary>
    private static double Norm(double wert) => double.IsNaN(wert) ? double.PositiveInfinity : Math.Max(wert, 0d);

    /// <summary>Ein Maß ohne NaN und ohne negative Seiten.</summary>
    private static Size Sauber(double breite, double hoehe) =>
        new(double.IsNaN(breite) ? 0d : Math.Max(breite, 0d),
            double.IsNaN(hoehe) ? 0d : Math.Max(hoehe, 0d));

    /// <summary>Der Platz mit der größten Fläche, dessen transformierter Umriss
    /// noch in den gegebenen Platz passt.</summary>
    internal static Size GroessterPlatz(Matrix m, Size platz)
    {
        // Die Beträge der Matrixkoeffizienten.
        double w1 = Norm(platz.Width), w2 = Norm(platz.Height);
        double p1 = Math.Abs(m.M11), q1 = Math.Abs(m.M21);
        double p2 = Math.Abs(m.M12), q2 = Math.Abs(m.M22);

        // Koeffizienten, die gegen den größten verschwindend klein sind, zählen als null.
        double max = Math.Max(Math.Max(p1, q1), Math.Max(p2, q2));
        double band = 1e-12 * max;
        if (p1 < band) p1 = 0;
        if (q1 < band) q1 = 0;
        if (p2 < band) p2 = 0;
        if (q2 < band) q2 = 0;
        bool a1 = double.IsFinite(w1), a2 = double.IsFinite(w2);
        double bMax = double.PositiveInfinity;
        if (a1 && p1 > 0) bMax = Math.Min(bMax, w1 / p1);
        if (a2 && p2 > 0) bMax = Math.Min(bMax, w2 / p2);

        // Die Breite ist nicht begrenzt: nur die Höhe ergibt sich aus den Grenzen.
        if (double.IsPositiveInfinity(bMax))
        {
            return Sauber(bMax, gegen(0));
        }
        double besteB = bMax, besteFlaeche = double.NegativeInfinity;
        PruefeBreite(bMax);
        // Der Schnittpunkt beider Grenzen, sofern die 2x2-Lösung nicht entartet ist.
        if (a1 && a2)
        {
            double d = p1 * q2 - p2 * q1;
            if (d != 0)
            {
                PruefeBreite((w1 * q2 - w2 * q1) / d);
            }
        }
        // Die Flächenmaxima entlang jeweils einer Grenze.
        if (a1 && p1 > 0 && q1 > 0)
        {
            PruefeBreite(w1 / (2 * p1));
        }
        if (a2 && p2 > 0 && q2 > 0)
        {
            PruefeBreite(w2 / (2 * p2));
        }
        return Sauber(besteB, gegen(besteB));

        // Die größte Höhe, die bei der Breite b noch in beide Grenzen passt.
        double gegen(double b)
        {
            double h = double.PositiveInfinity;
            if (a1 && q1 > 0)
            {
                h = Math.Min(h, (w1 - p1 * b) / q1);
            }
            if (a2 && q2 > 0)
            {
                h = Math.Min(h, (w2 - p2 * b) / q2);
            }
            return h;
        }

        // Eine Kandidatenbreite prüfen und bei größerer Fläche übernehmen.
        void PruefeBreite(double b)
        {
            if (!(b >= 0) || b > bMax) return;
            double h = gegen(b);
            double flaeche = double.IsPositiveInfinity(h) ? b == 0 ? 0 : double.PositiveInfinity : b * Math.Max(h, 0);
            if (flaeche > besteFlaeche)
            {
                besteFlaeche = flaeche;
                besteB = b;
            }
        }
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Das Kind bekommt den größten eingepassten Platz, wenn dieser endlich ist
        // und mindestens so groß wie sein gewünschtes Maß; sonst sein eigenes Maß.
        Size kindGroesse = _traeger.DesiredSize;
        Size platz = GroessterPlatz(_wirksam, endgroesse);
        bool passKante = double.IsFinite(platz.Width) && double.IsFinite(platz.Height)
            && platz.Width >= kindGroesse.Width && platz.Height >= kindGroesse.Height;
        double breite = passKante && double.IsFinite(platz.Width) ? platz.Width : kindGroesse.Width;
        double hoehe = passKante && double.IsFinite(platz.Height) ? platz.Height : kindGroesse.Height;
        // Der transformierte Umriss des Kindes wird im Endmaß zentriert.
        Rect weltRahmen = Umschliessendes(_wirksam, new Size(breite, hoehe));
        double verschiebungX = -weltRahmen.X + (endgroesse.Width - weltRahmen.Width) / 2;
        double verschiebungY = -weltRahmen.Y + (endgroesse.Height - weltRahmen.Height) / 2;
        _traeger.Arrange(new Rect(0, 0, breite, hoehe));
        _traeger.SetzeTransform(_wirksam * Matrix.CreateTranslation(Endlich(verschiebungX), Endlich(verschiebungY)));
        return endgroesse;
    }

    // ------------------------------------------------------------
    // Maße der transformierten Welt
    // ------------------------------------------------------------

    /// <summary>Ein nicht endlicher Wert zählt als null.</summary>
    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0;

    /// <summary>Das Maß des transformierten Umrisses, mit nicht endlichen Seiten als null.</summary>
    private static Size Umschliessend(Matrix m, Size groesse) =>
        new Size(Endlich(Umschliessendes(m, groesse).Width), Endlich(Umschliessendes(m, groesse).Height));

    /// <summary>Der transformierte Umriss eines Platzes im Ursprung.</summary>
    private static Rect Umschliessendes(Matrix m, Size groesse) => Visual.Transformiere(new Rect(0, 0, groesse.Width, groesse.Height), m);
}

using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Spur der Skalierer: ordnet das Fensterstueck und die beiden
/// Wiederholknoepfe entlang der Orientierung an. Die Lage des Stuecks folgt
/// aus Value im Bereich von Minimum bis Maximum; beim Anordnen wird der
/// Anteil auf diesen Bereich geklemmt.
/// </summary>
public class Track : FrameworkElement
{
    /// <summary>Das Mindestmaß des Fensterstuecks, soweit die Spur es zulässt.</summary>
    public const double MinGriff = 8;

    private Thumb? _griff;
    private RepeatButton? _davor;
    private RepeatButton? _dahinter;

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Der Anteil des Stuecks am führbaren Umfang. NaN heißt: das Stueck ist
    /// so groß wie seine gewünschte Größe.
    /// </summary>
    public double ViewportSize
    {
        get => GetValue(ViewportSizeProperty);
        set => SetValue(ViewportSizeProperty, value);
    }

    public bool IsDirectionReversed
    {
        get => GetValue(IsDirectionReversedProperty);
        set => SetValue(IsDirectionReversedProperty, value);
    }

    /// <summary>Das Fensterstueck.</summary>
    public Thumb? Thumb
    {
        get => _griff;
        set => Tausche(ref _griff, value);
    }

    /// <summary>Der Knopf vor dem Stueck (oben bzw. links, solange die Richtung nicht umgekehrt ist).</summary>
    public RepeatButton? DecreaseRepeatButton
    {
        get => _davor;
        set => Tausche(ref _davor, value);
    }

    /// <summary>Der Knopf hinter dem Stueck (unten bzw. rechts, solange die Richtung nicht umgekehrt ist).</summary>
    public RepeatButton? IncreaseRepeatButton
    {
        get => _dahinter;
        set => Tausche(ref _dahinter, value);
    }

    public static readonly WellavikProperty<Orientation> OrientationProperty =
        WellavikProperty.Register<Track, Orientation>("Orientation", new PropertyMetadata<Orientation>(Orientation.Vertical)
        {
            Validierung = o => (int)o <= 1,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    public static readonly WellavikProperty<double> MinimumProperty =
        Zahl("Minimum", 0, nanErlaubt: false);

    public static readonly WellavikProperty<double> MaximumProperty =
        Zahl("Maximum", 1, nanErlaubt: false);

    public static readonly WellavikProperty<double> ValueProperty =
        Zahl("Value", 0, nanErlaubt: false);

    public static readonly WellavikProperty<double> ViewportSizeProperty =
        Zahl("ViewportSize", double.NaN, nanErlaubt: true);

    public static readonly WellavikProperty<bool> IsDirectionReversedProperty =
        WellavikProperty.Register<Track, bool>("IsDirectionReversed",
            new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange() });

    /// <summary>
    /// Die Wertänderung zu einer Zeigerverschiebung: die Verschiebung entlang
    /// der Orientierung im Verhältnis von Wertebereich zu freier Spurlänge,
    /// bei umgekehrter Richtung mit umgekehrtem Vorzeichen. Der Aufrufer
    /// bucht sie selbst auf Value.
    /// </summary>
    /// <param name="dx">Die seitliche Wegabgabe; links negativ.</param>
    /// <param name="dy">Die senkrechte Wegabgabe; oben negativ.</param>
    public double WertFuerVerschiebung(double dx, double dy)
    {
        (double laenge, double griff, double bereich) = Masse(new Size(Bounds.Width, Bounds.Height));
        double spur = laenge - griff;
        double verschiebung = Orientation == Orientation.Vertical ? dy : dx;
        if (spur <= 0 || bereich <= 0 || !double.IsFinite(verschiebung))
        {
            return 0;
        }

        double wert = verschiebung * bereich / spur;
        if (IsDirectionReversed)
        {
            wert = -wert;
        }

        return double.IsFinite(wert) ? wert : 0;
    }

    /// <summary>
    /// Der Wert, bei dem die Mitte des Stuecks an der gegebenen lokalen Lage
    /// läge, geklemmt auf den Wertebereich.
    /// </summary>
    public double WertBei(Point lokal)
    {
        (double laenge, double griff, double bereich) = Masse(new Size(Bounds.Width, Bounds.Height));
        double lage = Orientation == Orientation.Vertical ? lokal.Y : lokal.X;
        double anteil = laenge > griff ? (lage - griff / 2) / (laenge - griff) : 0;
        anteil = double.IsNaN(anteil) ? 0 : Math.Clamp(anteil, 0, 1);
        if (IsDirectionReversed)
        {
            anteil = 1 - anteil;
        }

        return Minimum + anteil * bereich;
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double breite = 0;
        double hoehe = 0;
        void Miss(UIElement? kind)
        {
            if (kind == null)
            {
                return;
            }

            kind.Measure(verfuegbar);
            breite = Math.Max(breite, kind.DesiredSize.Width);
            hoehe = Math.Max(hoehe, kind.DesiredSize.Height);
        }

        Miss(_davor);
        Miss(_dahinter);
        Miss(_griff);

        return Orientation == Orientation.Vertical
            ? new Size(breite, 0)   // Dehnt sich; die Höhe gibt die Vorlage her
            : new Size(0, hoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        bool senkrecht = Orientation == Orientation.Vertical;
        (double laenge, double griff, double bereich) = Masse(endgroesse);

        double anteil = bereich > 0 ? Math.Clamp((Value - Minimum) / bereich, 0, 1) : 0;
        if (IsDirectionReversed)
        {
            anteil = 1 - anteil;
        }

        double griffVon = (laenge - griff) * anteil;

        // Bei umgekehrter Richtung tauschen die Knöpfe ihre Seiten.
        (RepeatButton? davor, RepeatButton? dahinter) =
            IsDirectionReversed ? (_dahinter, _davor) : (_davor, _dahinter);

        Lege(davor, 0, griffVon, endgroesse, senkrecht);
        Lege(_griff, griffVon, griff, endgroesse, senkrecht);
        Lege(dahinter, griffVon + griff, laenge - griffVon - griff, endgroesse, senkrecht);

        return endgroesse;
    }

    /// <summary>
    /// Länge der Spur, Länge des Fensterstuecks und Wertebereich. NaN als
    /// Anteil heißt: so groß wie seine gewünschte Größe.
    /// </summary>
    private (double Laenge, double Griff, double Bereich) Masse(Size groesse)
    {
        bool senkrecht = Orientation == Orientation.Vertical;
        double laenge = senkrecht ? groesse.Height : groesse.Width;
        double bereich = Maximum - Minimum;
        if (!double.IsFinite(bereich) || bereich < 0)
        {
            bereich = 0; // Ungültige Grenzen
        }

        double anteil = ViewportSize;
        double griff;
        if (double.IsNaN(anteil))
        {
            griff = _griff == null ? 0 : senkrecht ? _griff.DesiredSize.Height : _griff.DesiredSize.Width;
        }
        else
        {
            double gesamt = bereich + anteil;
            griff = gesamt > 0 && double.IsFinite(gesamt) ? laenge * anteil / gesamt : laenge;
        }

        if (!double.IsFinite(griff))
        {
            griff = laenge;
        }

        griff = Math.Min(Math.Max(griff, Math.Min(MinGriff, laenge)), laenge);

        return (laenge, griff, bereich);
    }

    private static void Lege(UIElement? kind, double von, double laenge, Size endgroesse, bool senkrecht)
    {
        if (kind == null)
        {
            return;
        }

        laenge = Math.Max(laenge, 0);
        kind.Arrange(senkrecht
            ? new Rect(0, von, endgroesse.Width, laenge)
            : new Rect(von, 0, laenge, endgroesse.Height));
    }

    private void Tausche<T>(ref T? feld, T? neu) where T : UIElement
    {
        PruefeZugriff();
        if (ReferenceEquals(feld, neu))
        {
            return;
        }

        if (neu != null)
        {
            AddVisualChild(neu);
        }

        if (feld != null)
        {
            RemoveVisualChild(feld);
        }

        feld = neu;

        if (_griff != null && !ReferenceEquals(neu, _griff) && neu != null)
        {
            RemoveVisualChild(_griff);
            AddVisualChild(_griff); // Gegenüber den Knöpfen zuoberst
        }

        InvalidateMeasure();
    }

    /// <summary>
    /// Eine Zahl-Eigenschaft der Spur: NaN nur, wo erlaubt, und dann keine
    /// negativen Werte; eine Änderung löst eine neue Anordnung aus.
    /// </summary>
    private static WellavikProperty<double> Zahl(string name, double standard, bool nanErlaubt) =>
        WellavikProperty.Register<Track, double>(name,
            new PropertyMetadata<double>(standard)
            {
                Validierung = w => double.IsNaN(w) ? nanErlaubt : double.IsFinite(w) && (!nanErlaubt || w >= 0),
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange()
            });
}

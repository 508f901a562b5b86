using Wellavik.UI.Controls;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Stretch = Wellavik.UI.Media.Stretch;
using StretchDirection = Wellavik.UI.Controls.StretchDirection;

namespace Wellavik.UI.Layout;

/// <summary>
/// Skaliert ihr einziges Kind in den vom Elternelement angebotenen Platz (<c>Stretch</c>,
/// <c>StretchDirection</c>). Das Kind bekommt <b>unbegrenzten</b> Platz, damit es seine natürliche
/// Größe melden kann; die Skalierung geschieht über einen Transform. Ragt das skalierte Kind
/// über den Platz hinaus, wird es nach der Ausrichtung verschoben und beschnitten.
/// </summary>
[ContentProperty("Child")]
[AblageVorgabe("Width=\"100\" Height=\"100\"")]
public class Viewbox : FrameworkElement
{
    /// <summary>
    /// Obergrenze des Skalenfaktors.
    /// </summary>
    public const double MaxFaktor = 1_000_000;

    /// <summary>
    /// The carrier is the only visual child. It is added once in the constructor and never
    /// replaced; only its Kind changes.
    /// </summary>
    private readonly TransformTraeger _traeger = new TransformTraeger();

    public Viewbox() => AddVisualChild(_traeger);

    public UIElement Child
    {
        get => _traeger.Kind;
        set
        {
            PruefeZugriff();
            _traeger.Kind = value;
        }
    }

    public Stretch Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public StretchDirection StretchDirection
    {
        get => GetValue(StretchDirectionProperty);
        set => SetValue(StretchDirectionProperty, value);
    }

    public static readonly WellavikProperty<Stretch> StretchProperty = WellavikProperty.Register<Viewbox, Stretch>(
        "Stretch", new PropertyMetadata<Stretch>(Stretch.Uniform) { Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    public static readonly WellavikProperty<StretchDirection> StretchDirectionProperty = WellavikProperty.Register<Viewbox, StretchDirection>(
        "StretchDirection", new PropertyMetadata<StretchDirection>(StretchDirection.Both) { Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    // Erst das Kind messen, dann den Faktor bestimmen.
    protected override Size MeasureOverride(Size verfuegbar)
    {
        // The child is measured unbounded so it reports its natural size. Measuring it against the
        // offered space would hand Faktor an already shrunk size.
        _traeger.Measure(Size.Unendlich);
        var natuerlich = _traeger.DesiredSize;
        var (x, y) = Faktor(natuerlich, verfuegbar);
        // The result is capped at the available size. For example, natural 50×20 with factor 4
        // gives 200×80, which in 100×60 returns 100×60.
        return new Size(
            Math.Min(natuerlich.Width * x, verfuegbar.Width),
            Math.Min(natuerlich.Height * y, verfuegbar.Height));
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // This relies on DesiredSize from the last measure pass, so Measure must have run before
        // Arrange.
        var kind = _traeger.DesiredSize;
        var (x, y) = Faktor(kind, endgroesse);

        // Das Kind bekommt sein natürliches Maß; skaliert wird über den Transform.
        _traeger.Arrange(new Rect(0, 0, kind.Width, kind.Height));

        var skaliert = new Size(kind.Width * x, kind.Height * y);
        var darstellung = new Size(Math.Min(skaliert.Width, endgroesse.Width), Math.Min(skaliert.Height, endgroesse.Height));

        // For example, scaled width 300 shown in 200 with Center gives dx = −50, so both sides
        // lose 50.
        var dx = Ueberstand((int)HorizontalAlignment, skaliert.Width - darstellung.Width);
        var dy = Ueberstand((int)VerticalAlignment, skaliert.Height - darstellung.Height);
        _traeger.SetzeTransform(Matrix.CreateScale(x, y) * Matrix.CreateTranslation(dx, dy));
        var beschneiden = skaliert.Width > darstellung.Width || skaliert.Height > darstellung.Height;
        // The clip is written only when it changes, so repeated arrange passes leave ClipToBounds
        // alone.
        if (ClipToBounds != beschneiden) ClipToBounds = beschneiden;
        return darstellung;
    }

    /// <summary>
    /// The vertical alignment is compared against HorizontalAlignment values. This relies on Center
    /// and Bottom having the same numbers as Center and Right.
    /// </summary>
    private static double Ueberstand(int ausrichtung, double ueber)
    {
        if (ueber <= 0) return 0;
        return ausrichtung switch { (int)HorizontalAlignment.Center => -ueber / 2, (int)HorizontalAlignment.Right => -ueber, _ => 0 };
    }

    private (double, double) Faktor(Size natuerlich, Size platz)
    {
        // Nicht 0/0 nehmen: 0/0 ergibt NaN auf der Matrix.
        if (natuerlich.Width == 0 && natuerlich.Height == 0) return (1, 1);
        var (x, y) = Streckung.Faktor(natuerlich, platz, Stretch, StretchDirection);
        // Whatever Streckung.Faktor returns is pulled into [1e-6, MaxFaktor], so zero or unbounded
        // factors never reach the matrix.
        return (Math.Clamp(x, 1e-6, MaxFaktor), Math.Clamp(y, 1e-6, MaxFaktor));
    }
}

/*
 * Draws the rail of a slider as one filled strip with rounded ends, centred across the slider's
 * direction. Changing either property invalidates the visual so that OnRender runs again. The
 * direction comes from the nearest Slider ancestor, or, when there is none, from the shape of the
 * bounds. Slider uses this element as the template of its rail buttons, with Fuellung bound to the
 * button's Background.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Schienenfläche des <see cref="Slider"/>: gefüllter Streifen mit abgerundeten Enden, quer zur Richtung mittig.</summary>
public sealed class Schiene : FrameworkElement
{
    public static readonly WellavikProperty<Brush> FuellungProperty = WellavikProperty.Register<Schiene, Brush>("Fuellung",
        new PropertyMetadata<Brush>(null) { Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual() });

    /// <summary>
    /// The default thickness is Slider.StrichDicke (4). Validation rejects NaN, infinities and
    /// negative values.
    /// </summary>
    public static readonly WellavikProperty<double> DickeProperty = WellavikProperty.Register<Schiene, double>("Dicke",
        new PropertyMetadata<double>(Slider.StrichDicke) { Validierung = d => double.IsFinite(d) && d >= 0, Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual() });

    public Brush? Fuellung
    {
        get => GetValue(FuellungProperty);
        set => SetValue(FuellungProperty, value);
    }

    public double Dicke
    {
        get => GetValue(DickeProperty);
        set => SetValue(DickeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double b = Bounds.Width, h = Bounds.Height, d = Dicke;
        Brush? f = Fuellung;
        // Nothing is drawn without a brush or when the width, height or thickness is zero.
        if (f == null || b <= 0 || h <= 0 || d <= 0) return;
        // Outside a slider, bounds with width >= height count as horizontal, so a square draws a
        // horizontal strip.
        bool horizontal = Richtung() is { } r ? r == Wellavik.UI.Layout.Orientation.Horizontal : b >= h;
        // Example: b=100, h=12, d=4 gives Rect(0, 4, 100, 4), which is centred vertically.
        Rect r1 = horizontal ? new Rect(0, (h - d) / 2, b, System.Math.Min(d, h)) : new Rect((b - d) / 2, 0, System.Math.Min(d, b), h);
        // A corner radius of d/2 makes both ends semicircular.
        dc.DrawRoundedRectangle(f, null, r1, d / 2, d / 2);
    }

    /// <summary>Richtung des nächsten <see cref="Slider"/>-Vorfahren (<c>null</c>, wenn die Schiene nicht in einem Slider steckt).</summary>
    private Wellavik.UI.Layout.Orientation? Richtung()
    {
        Visual? v = VisualParent;
        // The search gives up after 32 ancestors and then returns null.
        for (int i = 0; v != null && i < 32; v = v.VisualParent, i++)
            if (v is Slider s) return s.Orientation;
        return null;
    }
}

using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Ordnet die Kinder an Stellen (und ggf. Groessen) an, die sie an sich selbst tragen, relativ oder
/// absolut.
/// </summary>
public class AbsoluteLayout : Panel
{
    /// <summary>Steht fuer "so groß wie das Kind will" (desiredSize), wie in Maui.</summary>
    public const double AutoSize = -1d;

    /// <summary>
    /// Wo und wie groß ein Kind angeordnet wird. Die Werte lesen sich in Seiteneinheiten
    /// (WPF-Pixel), <see cref="AbsoluteLayoutFlags"/> macht sie zu Anteilen.
    /// </summary>
    public static readonly WellavikProperty<Rect> LayoutBoundsProperty =
        WellavikProperty.RegisterAttached<AbsoluteLayout, Rect>(
            "LayoutBounds",
            new PropertyMetadata<Rect>(new Rect(0, 0, AutoSize, AutoSize))
            {
                Validierung = r => double.IsFinite(r.X) && double.IsFinite(r.Y)
                    && IstGueltigesMass(r.Width) && IstGueltigesMass(r.Height),
                Geaendert = (o, neu, _) => ElternNeuMessen<AbsoluteLayout>(o),
            });

    public static Rect GetLayoutBounds(UIElement e) => e.GetValue(LayoutBoundsProperty);

    public static void SetLayoutBounds(UIElement e, Rect wert) => e.SetValue(LayoutBoundsProperty, wert);

    /// <summary>
    /// Welche Werte aus <see cref="LayoutBoundsProperty"/> Anteile der Endgroesse sind.
    /// Als Anteile stehen X, Y, Breite und Höhe zwischen 0 und 1.
    /// </summary>
    public static readonly WellavikProperty<AbsoluteLayoutFlags> LayoutFlagsProperty =
        WellavikProperty.RegisterAttached<AbsoluteLayout, AbsoluteLayoutFlags>(
            "LayoutFlags",
            new PropertyMetadata<AbsoluteLayoutFlags>(AbsoluteLayoutFlags.None)
            {
                Validierung = f => f <= (AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional
                                         | AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.HeightProportional),
                Geaendert = (o, neu, _) => ElternNeuMessen<AbsoluteLayout>(o),
            });

    /// <summary>Die Masse: -1 (Kind waehlt) oder ein endlicher Wert, nie unendlich oder negativ.</summary>
    private static bool IstGueltigesMass(double wert) => wert == AutoSize || (double.IsFinite(wert) && wert >= 0);

    /// <summary>Der Platz, der einem Kind beim Messen angeboten wird.</summary>
    private static double Seite(double wert, bool anteil, double verfuegbar) =>
        wert == AutoSize
            ? double.PositiveInfinity
            : (anteil ? wert * verfuegbar : wert);

    public static AbsoluteLayoutFlags GetLayoutFlags(UIElement e) => e.GetValue(LayoutFlagsProperty);

    public static void SetLayoutFlags(UIElement e, AbsoluteLayoutFlags wert) => e.SetValue(LayoutFlagsProperty, wert);

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double breite = 0, hoehe = 0;
        using var kinder = NimmKinderStand();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement kind)
            {
                continue;
            }
            Rect formen = GetLayoutBounds(kind);
            var flags = GetLayoutFlags(kind);
            kind.Measure(new Size(
                Seite(formen.Width, flags.HasFlag(AbsoluteLayoutFlags.WidthProportional), verfuegbar.Width),
                Seite(formen.Height, flags.HasFlag(AbsoluteLayoutFlags.HeightProportional), verfuegbar.Height)));
            if (kind.Visibility == Visibility.Collapsed)
            {
                continue;   // zaehlt nicht zur eigenen Groesse
            }
            double b = formen.Width != AutoSize && !flags.HasFlag(AbsoluteLayoutFlags.WidthProportional)
                ? formen.Width : kind.DesiredSize.Width;
            double h = formen.Height != AutoSize && !flags.HasFlag(AbsoluteLayoutFlags.HeightProportional)
                ? formen.Height : kind.DesiredSize.Height;
            breite = Math.Max(breite, (flags.HasFlag(AbsoluteLayoutFlags.XProportional) ? 0 : formen.X) + b);
            hoehe = Math.Max(hoehe, (flags.HasFlag(AbsoluteLayoutFlags.YProportional) ? 0 : formen.Y) + h);
        }
        return new Size(breite, hoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        using var kinder = NimmKinderStand();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement kind)
            {
                continue;
            }
            Rect formen = GetLayoutBounds(kind);
            var flags = GetLayoutFlags(kind);
            double breite = formen.Width != AutoSize
                ? (flags.HasFlag(AbsoluteLayoutFlags.WidthProportional) ? formen.Width * endgroesse.Width : formen.Width)
                : kind.DesiredSize.Width;
            double hoehe = formen.Height != AutoSize
                ? (flags.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? formen.Height * endgroesse.Height : formen.Height)
                : kind.DesiredSize.Height;
            double x = flags.HasFlag(AbsoluteLayoutFlags.XProportional)
                ? (endgroesse.Width - breite) * formen.X : formen.X;
            double y = flags.HasFlag(AbsoluteLayoutFlags.YProportional)
                ? (endgroesse.Height - hoehe) * formen.Y : formen.Y;
            kind.Arrange(new Rect(x, y, breite, hoehe));
        }
        return endgroesse;
    }
}

using System;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

// Die Teilstrich-Leiste einer Schiebeleiste (WPF `System.Windows.Controls.Primitives.TickBar`): malt
// Teilstriche entlang der Lauffläche, ohne Kind und ohne Treffer.

namespace Wellavik.UI.Controls;

/// <summary>
/// Teilstrichleiste: malt Strich für Strich mit der <see cref="Fill"/>-Füllung entlang der Leiste.
///
/// <para>Die Teilstriche liegen auf der Messachse an den Stellen
/// `<see cref="Minimum"/> + k * <see cref="TickFrequency"/>` (k = 0, 1, …) bis `<see cref="Maximum"/>`,
/// auf der anderen Achse über die volle Breite. Ein verbleibender Rest der Spanne von bis zu einem
/// Milliardstel <see cref="TickFrequency"/> zählt als voller Strich. Eine nicht positive Schrittlänge,
/// eine nicht positive Spanne, eine leere Füllung oder mehr als <see cref="MaxTeilstriche"/> Striche
/// zeichnen nichts. Die Richtung folgt <see cref="Orientation"/> (`Horizontal` malt senkrechte Striche,
/// `Vertical` waagerechte) und <see cref="IsDirectionReversed"/>; <see cref="ReservedSpace"/> hält an
/// beiden Enden der Messachse je die Hälfte frei.</para>
/// </summary>
public sealed class TickBar : FrameworkElement
{
    /// <summary>Obergrenze der gemalten Teilstriche: eine Bereich-und-Schrittlänge-Paarung darüber
    /// malt nichts.</summary>
    public const int MaxTeilstriche = 1000;

    /// <summary>
    /// Minimum and Maximum accept any finite value. TickFrequency and ReservedSpace must also be
    /// non-negative, as enforced by Zahl.
    /// </summary>
    public static readonly WellavikProperty<double> MinimumProperty = Zahl(nameof(Minimum), 0);
    public static readonly WellavikProperty<double> MaximumProperty = Zahl(nameof(Maximum), 1);
    /// <summary>
    /// A TickFrequency of 0 passes validation but draws nothing.
    /// </summary>
    public static readonly WellavikProperty<double> TickFrequencyProperty = Zahl(nameof(TickFrequency), 1);

    /// <summary>Freigehaltener Raum auf der Messachse, je zur Hälfte an beiden Enden, begrenzt auf die
    /// Leistenlänge.</summary>
    public static readonly WellavikProperty<double> ReservedSpaceProperty = Zahl(nameof(ReservedSpace), 0);

    /// <summary>Die Messachse der Teilstriche; eine Änderung zeichnet das Bild neu.</summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty =
        WellavikProperty.Register<TickBar, Orientation>(nameof(Orientation),
            new PropertyMetadata<Orientation>(Orientation.Horizontal)
            {
                Validierung = o => o is Orientation.Horizontal or Orientation.Vertical,
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

    /// <summary>Spiegelt die Teilstrichreihenfolge auf der Messachse.</summary>
    public static readonly WellavikProperty<bool> IsDirectionReversedProperty =
        WellavikProperty.Register<TickBar, bool>(nameof(IsDirectionReversed),
            new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

    /// <summary>Füllung der Teilstriche; `null` malt nichts.</summary>
    public static readonly WellavikProperty<Brush?> FillProperty =
        WellavikProperty.Register<TickBar, Brush?>(nameof(Fill),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double TickFrequency { get => GetValue(TickFrequencyProperty); set => SetValue(TickFrequencyProperty, value); }
    public double ReservedSpace { get => GetValue(ReservedSpaceProperty); set => SetValue(ReservedSpaceProperty, value); }
    public Orientation Orientation { get => GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public bool IsDirectionReversed { get => GetValue(IsDirectionReversedProperty); set => SetValue(IsDirectionReversedProperty, value); }
    public Brush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var frequenz = TickFrequency;
        var spanne = Maximum - Minimum;
        // Keine Füllung, keine Schrittlänge, keine Spanne: nichts zu malen
        if (Fill is not { } fuellung || frequenz <= 0 || !(spanne > 0))
        {
            return;
        }
        // Die Anzahl der Schritte; ein Rest bis zu einem Milliardstel Schritt zählt als voller Strich
        var rechnung = Math.Floor(spanne / frequenz + 1e-9);
        // k runs from 0 to rechnung, so rechnung + 1 is the tick count. Minimum 0, Maximum 10 and
        // TickFrequency 0.01 give 1001 ticks and draw nothing.
        if (rechnung + 1 > MaxTeilstriche)
        {
            return;
        }
        // Any value other than Horizontal is Vertical here, since validation admits only these
        // two.
        var horizontal = Orientation == Orientation.Horizontal;
        // Ausdehnung auf der Messachse und Querausdehnung
        var ausdehnung = horizontal ? Bounds.Width : Bounds.Height;
        var querung = horizontal ? Bounds.Height : Bounds.Width;
        // Half of the reserved space is kept free at each end. A length of 100 with ReservedSpace
        // 20 puts the first tick at 10 and the last at 90.
        var rand = Math.Min(ReservedSpace, ausdehnung) / 2;
        for (var k = 0; k <= rechnung; k++)
        {
            // This is the fraction of the span from Minimum. With the 1e-9 allowance the last tick
            // can sit a hair past 1.
            var anteil = (k * TickFrequency) / (Maximum - Minimum);
            if (IsDirectionReversed)
            {
                // Mirrors the position, so Minimum lands at the far end of the measuring axis.
                anteil = 1 - anteil;
            }
            var mitte = rand + (anteil * (ausdehnung - 2 * rand));
            // Each tick is one unit thick, centred on mitte, and spans the full cross extent.
            dc.DrawRectangle(fuellung, null,
                horizontal
                    ? new Rect(mitte - 0.5, 0, 1, querung)
                    : new Rect(0, mitte - 0.5, querung, 1));
        }
    }

    /// <summary>Die Teilstriche nehmen keine Treffer an.</summary>
    protected override bool HitTestCore(Point lokal) => false;

    /// <summary>Eine Zahleigenschaft: Vorgabe <paramref name="standard"/>, endlich und — bis auf
    /// <see cref="Minimum"/> und <see cref="Maximum"/> — nicht negativ.</summary>
    private static WellavikProperty<double> Zahl(string name, double standard) =>
        WellavikProperty.Register<TickBar, double>(name,
            new PropertyMetadata<double>(standard)
            {
                Validierung = w => double.IsFinite(w) && (name is nameof(Minimum) or nameof(Maximum) || w >= 0),
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });
}

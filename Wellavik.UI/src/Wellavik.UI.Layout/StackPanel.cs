/*
 * Stacks child elements one after another, top to bottom or left to right. During measuring, each
 * child gets unlimited room along the stacking axis and the panel's full room across it. The panel
 * reports the sum of the visible children's sizes plus the gaps, and the largest cross size.
 * Arranging walks the children in the same order, advancing a cursor by each desired size plus the
 * spacing.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Reiht die Kinder der Reihe nach - an der Hauptachse so breit bzw. hoch, wie das Kind will, an der anderen Achse
/// die volle verfügbare Breite.</summary>
public class StackPanel : Panel
{
    /// <summary>
    /// Validation accepts only the byte values 0 and 1. Any change invalidates the measure, so the
    /// stack is laid out again.
    /// </summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty = WellavikProperty.Register<StackPanel, Orientation>(
        nameof(Orientation),
        new PropertyMetadata<Orientation>(Orientation.Vertical) { Validierung = wert => (byte)wert <= 1, Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    /// <summary>Die Reihung - oben nach unten oder links nach rechts.</summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Spacing must be finite and at least 0. A change triggers a new measure.
    /// </summary>
    public static readonly WellavikProperty<double> SpacingProperty = WellavikProperty.Register<StackPanel, double>(
        nameof(Spacing),
        new PropertyMetadata<double>(0.0) { Validierung = wert => double.IsFinite(wert) && wert >= 0, Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    /// <summary>Der Abstand zwischen zwei sichtbaren Kindern.</summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        bool vertikal = Orientation == Orientation.Vertical;
        // an der Hauptachse frei, an der anderen die volle verfügbare Breite
        Size kindPlatz = vertikal
            ? new Size(verfuegbar.Width, double.PositiveInfinity)
            : new Size(double.PositiveInfinity, verfuegbar.Height);

        double kette = 0;
        double quer = 0;
        int sichtbare = 0;

        using KinderStand stand = NimmKinderStand();
        for (int i = 0; i < stand.Length; i++)
        {
            if (stand[i] is not UIElement kind)
            {
                continue;
            }

            // Children are measured before the Collapsed check, so collapsed children are still
            // measured but add nothing to the totals.
            kind.Measure(kindPlatz);
            if (kind.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            sichtbare++;
            Size Wunsch = kind.DesiredSize;
            kette += vertikal ? Wunsch.Height : Wunsch.Width;
            quer = Math.Max(quer, vertikal ? Wunsch.Width : Wunsch.Height);
        }

        if (sichtbare > 1)
        {
            // Gaps fall only between visible children. For example, three visible children with
            // spacing 4 add 2 × 4 = 8. With zero or one visible child, no gap is added.
            kette += Spacing * (sichtbare - 1);
        }

        // The cross size is the largest child's, not the available width or height.
        return vertikal ? new Size(quer, kette) : new Size(kette, quer);
    }

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        bool vertikal = Orientation == Orientation.Vertical;
        double abstand = Spacing;
        double cursor = 0;

        using KinderStand stand = NimmKinderStand();
        for (int i = 0; i < stand.Length; i++)
        {
            if (stand[i] is not UIElement kind)
            {
                continue;
            }

            // ausgeblendet bekommt ein leeres Rechteck und nimmt keinen Platz in der Reihe
            if (kind.Visibility == Visibility.Collapsed)
            {
                kind.Arrange(default);
                continue;
            }

            Size Wunsch = kind.DesiredSize;
            if (vertikal)
            {
                // Each child is stretched across the full final width, whatever width it asked
                // for.
                kind.Arrange(new Rect(0, cursor, endgroesse.Width, Wunsch.Height));
                // The spacing added after the last visible child is never used, because no later
                // child is placed there.
                cursor += Wunsch.Height + abstand;
            }
            else
            {
                kind.Arrange(new Rect(cursor, 0, Wunsch.Width, endgroesse.Height));
                cursor += Wunsch.Width + abstand;
            }
        }

        return endgroesse;
    }
}

/*
 * Hosts at most one child element inside a stroked edge and an optional fill, inset by padding.
 * Measure and arrange subtract the side-by-side sum of BorderThickness and Padding from the space
 * given to the child, and add it back to the child's desired size. Rendering and hit testing share
 * two cached path geometries, one for the filled area and one for the ring. Each is refilled only
 * when the bounds, corner radii or thickness recorded in its key change, and it is replaced when
 * the shape switches between square and rounded corners. Property changes invalidate measure,
 * visual or both, depending on whether they affect size, drawing or both.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ordnet einen einzelnen Inhalt in einen gezeichneten Rand mit Hintergrund, runden Ecken
/// und Innenabstand ein. Ohne Hintergrund wird nur der Rand gezeichnet.
/// </summary>
[ContentProperty("Child")]
public class Border : FrameworkElement
{
    /// <summary>
    /// A background change only repaints, because MeasureOverride never reads the brush.
    /// </summary>
    public static readonly WellavikProperty<Brush> BackgroundProperty = WellavikProperty.Register<Border, Brush>(
        nameof(Background),
        new PropertyMetadata<Brush>(null) { Geaendert = (o, _, _) => ((Border)o).InvalidateVisual() });

    public static readonly WellavikProperty<Brush> BorderBrushProperty = WellavikProperty.Register<Border, Brush>(
        nameof(BorderBrush),
        new PropertyMetadata<Brush>(null) { Geaendert = (o, _, _) => ((Border)o).InvalidateVisual() });

    /// <summary>
    /// Thickness feeds both MeasureOverride and the ring geometry, so it invalidates both measure
    /// and visual. IstRand rejects non-finite or negative sides before a value is stored.
    /// </summary>
    public static readonly WellavikProperty<Thickness> BorderThicknessProperty = WellavikProperty.Register<Border, Thickness>(
        nameof(BorderThickness),
        new PropertyMetadata<Thickness>(default) { Validierung = IstRand, Geaendert = (o, _, _) => { ((Border)o).InvalidateMeasure(); ((Border)o).InvalidateVisual(); } });

    public static readonly WellavikProperty<CornerRadius> CornerRadiusProperty = WellavikProperty.Register<Border, CornerRadius>(
        nameof(CornerRadius),
        new PropertyMetadata<CornerRadius>(default) { Validierung = r => r.IstGueltig, Geaendert = (o, _, _) => ((Border)o).InvalidateVisual() });

    /// <summary>
    /// Padding moves the child but is not read by OnRender, so only measure is invalidated.
    /// </summary>
    public static readonly WellavikProperty<Thickness> PaddingProperty = WellavikProperty.Register<Border, Thickness>(
        nameof(Padding),
        new PropertyMetadata<Thickness>(default) { Validierung = IstRand, Geaendert = (o, _, _) => ((Border)o).InvalidateMeasure() });

    private UIElement? _kind;
    /// <summary>
    /// Cached fill geometry reused across renders. _flaecheRund records which corner style it was
    /// created for, _flaecheGilt whether its outline has been filled, and _flaecheSchluessel the
    /// bounds and radii it was filled for.
    /// </summary>
    private PathGeometry? _flaeche;
    /// <summary>
    /// Cached ring geometry with the same bookkeeping as the fill, except that its key also
    /// includes the thickness.
    /// </summary>
    private PathGeometry? _ring;
    private bool _flaecheRund;
    private bool _ringRund;
    private bool _flaecheGilt;
    private bool _ringGilt;
    private (Size Groesse, CornerRadius Ecken) _flaecheSchluessel;
    private (Size Groesse, Thickness Rand, CornerRadius Ecken) _ringSchluessel;

    public UIElement? Child
    {
        get => _kind;
        set
        {
            PruefeZugriff();
            if (value == _kind)
            {
                return;
            }

            var alt = _kind;
            try
            {
                // The new child is attached first. The field changes only if attaching really made
                // this element its visual parent, or if the value is null. If AddVisualChild
                // throws or fails, the old child stays in place.
                if (value is not null)
                {
                    AddVisualChild(value);
                }
            }
            finally
            {
                // The old child is detached only after the field points at the new one.
                // InvalidateMeasure runs in a finally block, so layout is refreshed even if
                // removing the old child throws.
                if (value is null || value.VisualParent == this)
                {
                    _kind = value;
                    try
                    {
                        if (alt is not null)
                        {
                            RemoveVisualChild(alt);
                        }
                    }
                    finally
                    {
                        InvalidateMeasure();
                    }
                }
            }
        }
    }

    public Brush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        // The insets are summed per side. For example, thickness (1,1,1,1) plus padding (4,2,4,2)
        // gives (5,3,5,3).
        var abzug = Summe(BorderThickness, Padding);
        if (_kind is null)
        {
            // Without a child, the desired size is just the border and padding.
            return new Size(abzug.Waagrecht, abzug.Senkrecht);
        }

        // Math.Max keeps the child's size at zero or more when the insets exceed the available
        // space. The returned size then still adds the full insets, so it can be larger than what
        // was offered.
        _kind.Measure(new Size(Math.Max(0, verfuegbar.Width - abzug.Waagrecht), Math.Max(0, verfuegbar.Height - abzug.Senkrecht)));
        return new Size(_kind.DesiredSize.Width + abzug.Waagrecht, _kind.DesiredSize.Height + abzug.Senkrecht);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // The child gets the full bounds shrunk by the same summed insets that measuring
        // subtracted.
        _kind?.Arrange(CornerRadius.Eingerueckt(new Rect(0, 0, endgroesse.Width, endgroesse.Height), Summe(BorderThickness, Padding)));
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A SolidColorBrush with alpha 0 counts as absent for drawing, and any other brush is
        // always drawn. HitTestCore only checks for null, so a fully transparent solid background
        // still receives hits.
        var hintergrund = Background is { } b && !IstDurchsichtig(b) ? b : null;
        var rand = BorderBrush is { } r && !IstDurchsichtig(r) ? r : null;
        if (hintergrund is null && rand is null)
        {
            return;
        }

        if (hintergrund is not null)
        {
            // Square corners take the cheap rectangle path and never build the fill geometry.
            if (CornerRadius.IstEckig)
            {
                dc.DrawRectangle(hintergrund, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
            }
            else
            {
                dc.DrawGeometry(hintergrund, null, Flaeche());
            }
        }

        // The ring is drawn only when a border brush exists and Ring returns a geometry.
        if (rand is not null && Ring() is { } ring)
        {
            dc.DrawGeometry(rand, null, ring);
        }
    }

    private static bool IstDurchsichtig(Brush pinsel) => pinsel is SolidColorBrush s && s.Color.A == 0;

    protected override bool HitTestCore(Point lokal)
    {
        // Nothing is hit unless some brush is set and the point lies inside the element's own
        // bounds.
        if ((Background is not null || BorderBrush is not null) && new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal))
        {
            // With square corners, the whole rectangle counts as background. With rounded corners,
            // the fill geometry excludes points beyond the curved corners.
            if (Background is not null && (CornerRadius.IstEckig || Flaeche().Contains(lokal)))
            {
                return true;
            }

            // The ring is tested only when the background did not already claim the point.
            if (BorderBrush is not null && Ring() is { } r)
            {
                return r.Contains(lokal);
            }
        }

        return false;
    }

    private PathGeometry Flaeche()
    {
        var ecken = CornerRadius;
        var rund = !ecken.IstEckig;
        var schluessel = (new Size(Bounds.Width, Bounds.Height), ecken);
        // The buffer is recreated when the corner style flips, because rund and the fill rule are
        // fixed when the buffer is created: NonZero for rounded corners, EvenOdd for square ones.
        if (_flaeche is null || _flaecheRund != rund)
        {
            _flaeche = PathGeometry.EigenerPuffer(rund, 1, rund ? FillRule.NonZero : FillRule.EvenOdd);
            _flaecheRund = rund;
            _flaecheGilt = false;
        }

        // The outline is refilled only if it was never filled or if the size or radii differ from
        // the stored key. Otherwise the same geometry is returned unchanged.
        if (!_flaecheGilt || schluessel.Item1 != _flaecheSchluessel.Item1 || schluessel.Item2 != _flaecheSchluessel.Item2)
        {
            ecken.FuelleUmriss(_flaeche, new Rect(0, 0, Bounds.Width, Bounds.Height), rund);
            _flaecheSchluessel = schluessel;
            _flaecheGilt = true;
        }

        return _flaeche;
    }

    private PathGeometry? Ring()
    {
        var rand = BorderThickness;
        // When the thickness totals are zero or less, there is no ring. Callers then skip drawing
        // and ring hit testing.
        if (rand.Waagrecht + rand.Senkrecht <= 0)
        {
            return null;
        }

        var ecken = CornerRadius;
        var rund = !ecken.IstEckig;
        var schluessel = (new Size(Bounds.Width, Bounds.Height), rand, ecken);
        if (_ring is null || _ringRund != rund)
        {
            _ring = PathGeometry.EigenerPuffer(rund, 2, FillRule.EvenOdd);
            _ringRund = rund;
            _ringGilt = false;
        }

        // Unlike the fill, the ring key also compares the thickness, since a thicker edge changes
        // the inner outline.
        if (!_ringGilt || schluessel.Item1 != _ringSchluessel.Item1 || schluessel.Item2 != _ringSchluessel.Item2 || schluessel.Item3 != _ringSchluessel.Item3)
        {
            ecken.FuelleRing(_ring, new Rect(0, 0, Bounds.Width, Bounds.Height), rand, rund);
            _ringSchluessel = schluessel;
            _ringGilt = true;
        }

        return _ring;
    }

    /// <summary>
    /// Adds two thicknesses side by side; no clamping is done.
    /// </summary>
    private static Thickness Summe(Thickness a, Thickness b)
        => new(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

    /// <summary>
    /// Accepts only finite thicknesses whose four sides are all zero or greater.
    /// </summary>
    private static bool IstRand(Thickness t) => t.IstEndlich && t.Left >= 0 && t.Top >= 0 && t.Right >= 0 && t.Bottom >= 0;
}

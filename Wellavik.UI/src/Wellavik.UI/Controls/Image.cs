/*
 * Shows an image source scaled by Stretch and StretchDirection and centred in the element's own
 * area. Measuring asks for the scaled source size, and arranging accepts any final size. Rendering
 * and hit testing then recompute the centred target rectangle from the current Bounds. When that
 * rectangle spills past the bounds, drawing is clipped to a cached rectangle the size of the
 * element.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeigt ein Bild (<see cref="ImageSource"/>) an, gestreckt laut <see cref="Stretch"/> und <see cref="StretchDirection"/>.
/// </summary>
public class Image : FrameworkElement
{
    /// <summary>
    /// Changing the source, stretch or direction alters the desired size, so these go through
    /// NeuMessen for a new measure and a repaint.
    /// </summary>
    public static readonly WellavikProperty<ImageSource?> SourceProperty = WellavikProperty.Register<Image, ImageSource?>(nameof(Source), new PropertyMetadata<ImageSource?>(null)
    {
        Geaendert = (o, _, _) => NeuMessen(o)
    });

    public static readonly WellavikProperty<Stretch> StretchProperty = WellavikProperty.Register<Image, Stretch>(nameof(Stretch), new PropertyMetadata<Stretch>(Wellavik.UI.Media.Stretch.Uniform)
    {
        Validierung = s => s <= Wellavik.UI.Media.Stretch.UniformToFill,
        Geaendert = (o, _, _) => NeuMessen(o)
    });

    public static readonly WellavikProperty<StretchDirection> StretchDirectionProperty = WellavikProperty.Register<Image, StretchDirection>(nameof(StretchDirection), new PropertyMetadata<StretchDirection>(StretchDirection.Both)
    {
        Validierung = s => s <= Wellavik.UI.Controls.StretchDirection.Both,
        Geaendert = (o, _, _) => NeuMessen(o)
    });

    /// <summary>
    /// The scaling mode is only passed to DrawImage and never enters the size calculation, so a
    /// repaint suffices.
    /// </summary>
    public static readonly WellavikProperty<BitmapScalingMode> BitmapScalingModeProperty = WellavikProperty.Register<Image, BitmapScalingMode>(nameof(BitmapScalingMode), new PropertyMetadata<BitmapScalingMode>(Wellavik.UI.Media.BitmapScalingMode.Unspecified)
    {
        Validierung = m => m <= Wellavik.UI.Media.BitmapScalingMode.NearestNeighbor,
        Geaendert = (o, _, _) => ((Image)o).InvalidateVisual()
    });

    /// <summary>
    /// Clip geometry reused across renders while the element's size stays equal to
    /// _beschnittGroesse.
    /// </summary>
    private PathGeometry? _beschnitt;
    private Size _beschnittGroesse;

    public Image()
    {
        Automation.Rolle = AutomationRolle.Bild;
    }

    public ImageSource? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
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

    public BitmapScalingMode BitmapScalingMode
    {
        get => GetValue(BitmapScalingModeProperty);
        set => SetValue(BitmapScalingModeProperty, value);
    }

    /// <summary>
    /// The desired size is the source scaled into the available space; with no source it is zero.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) => Skaliert(verfuegbar);

    /// <summary>
    /// Takes the full final size; OnRender centres the scaled image within it.
    /// </summary>
    protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

    /// <inheritdoc />
    protected override void OnRender(DrawingContext dc)
    {
        ImageSource? quelle = Source;
        // The negated comparisons also skip NaN sizes, since NaN > 0 is false.
        if (quelle is null || !(Bounds.Width > 0) || !(Bounds.Height > 0))
        {
            return;
        }

        Rect ziel = Ziel();
        // Example: bounds 200×100 and a scaled image of 300×100 give X = -50, so the image
        // overflows and is clipped; a 100×100 image sits at X = 50 and needs no clip.
        bool beschnitten = ziel.X < 0 || ziel.Y < 0 || ziel.Right > Bounds.Width || ziel.Bottom > Bounds.Height;
        if (beschnitten)
        {
            dc.PushClip(Beschnitt());
        }

        dc.DrawImage(quelle, ziel, BitmapScalingMode);

        if (beschnitten)
        {
            // Pops exactly the clip pushed above, because both branches test the same flag.
            dc.Pop();
        }
    }

    private PathGeometry Beschnitt()
    {
        var groesse = new Size(Bounds.Width, Bounds.Height);
        // Rebuilt only when missing or when the size has changed since the last clip.
        if (_beschnitt is null || _beschnittGroesse != groesse)
        {
            _beschnitt = PathGeometry.Rectangle(new Rect(0, 0, groesse.Width, groesse.Height));
            _beschnittGroesse = groesse;
        }

        return _beschnitt;
    }

    /// <summary>Getroffen ist nur das sichtbare Bild innerhalb der eigenen Fläche.</summary>
    protected override bool HitTestCore(Point lokal) => Source is not null && new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal) && Ziel().Contains(lokal);

    /// <summary>Das skalierte Bild, mittig in der eigenen Fläche.</summary>
    private Rect Ziel()
    {
        Size gesamt = Skaliert(new Size(Bounds.Width, Bounds.Height));
        // Centres the scaled size: width 200 and scaled width 100 give X = 50; a larger scaled
        // size gives a negative offset.
        return new Rect((Bounds.Width - gesamt.Width) / 2, (Bounds.Height - gesamt.Height) / 2, gesamt.Width, gesamt.Height);
    }

    private Size Skaliert(Size platz)
    {
        if (Source is not { } quelle)
        {
            return default;
        }

        (double x, double y) faktor = Streckung.Faktor(new Size(quelle.Width, quelle.Height), platz, Stretch, StretchDirection);
        // Horizontal and vertical factors apply separately, so the aspect ratio changes when they
        // differ.
        return new Size(quelle.Width * faktor.x, quelle.Height * faktor.y);
    }

    private static void NeuMessen(WellavikObject o)
    {
        var bild = (Image)o;
        bild.InvalidateMeasure();
        bild.InvalidateVisual();
    }
}

using System;
using System.IO;
using Wellavik.UI.Automation;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// WinForms <c>PictureBox</c>: shows an <see cref="ImageSource"/>.
/// Relates to the WinForms <c>PictureBoxSizeMode</c>
/// (Normal / StretchImage / AutoSize / CenterImage / Zoom).
/// <see cref="SizeMode"/> is interpreted at draw time: the image is placed
/// by the chosen mode, and the border frame is drawn inside the control bounds.
/// </summary>
public class PictureBox : FrameworkElement
{
    /// <summary>Default size (WinForms PictureBox: about 100 × 50 pixels).</summary>
    public static readonly Size StandardGroesse = new(100, 50);

    /// <summary>
    /// A new image invalidates measuring because AutoSize takes its size from the image.
    /// </summary>
    public static readonly WellavikProperty<ImageSource?> ImageProperty =
        WellavikProperty.Register<PictureBox, ImageSource?>(nameof(Image), new PropertyMetadata<ImageSource?>(null)
        {
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
        });

    /// <summary>How the image is placed in the (smaller or larger) control area; WinForms <c>SizeMode</c>.</summary>
    public static readonly WellavikProperty<PictureBoxSizeMode> SizeModeProperty =
        WellavikProperty.Register<PictureBox, PictureBoxSizeMode>(nameof(SizeMode), new PropertyMetadata<PictureBoxSizeMode>(PictureBoxSizeMode.Normal)
        {
            Validierung = static m => m is PictureBoxSizeMode.Normal or PictureBoxSizeMode.StretchImage or PictureBoxSizeMode.AutoSize or PictureBoxSizeMode.CenterImage or PictureBoxSizeMode.Zoom,
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
        });

    /// <summary>Border frame, symmetrical to the WinForms <c>BorderStyle</c>; drawn with the strong frame from the theme.</summary>
    public static readonly WellavikProperty<BorderStyle> BorderStyleProperty =
        WellavikProperty.Register<PictureBox, BorderStyle>(nameof(BorderStyle), new PropertyMetadata<BorderStyle>(BorderStyle.None)
        {
            Validierung = static r => r is BorderStyle.None or BorderStyle.FixedSingle or BorderStyle.Fixed3D,
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
        });

    /// <summary>
    /// Every change of the path loads at once; after a failed load the path stays set while Image
    /// is null.
    /// </summary>
    public static readonly WellavikProperty<string?> ImageLocationProperty =
        WellavikProperty.Register<PictureBox, string?>(nameof(ImageLocation), new PropertyMetadata<string?>(null)
        {
            Geaendert = static (o, _, neu) => ((PictureBox)o).Lade(neu),
        });

    public PictureBox()
    {
        // An image with a name is «image» (WinForms PictureBox → AccessibilityRole.Graphic).
        Automation.Rolle = AutomationRolle.Bild;
        // Clipping keeps an image larger than the control from drawing outside it.
        ClipToBounds = true;
    }

    /// <summary>Loaded or set image.</summary>
    public ImageSource? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    /// <summary>How the image is placed in the (smaller or larger) control area.</summary>
    public PictureBoxSizeMode SizeMode
    {
        get => GetValue(SizeModeProperty);
        set => SetValue(SizeModeProperty, value);
    }

    /// <summary>Border frame of the picture box (WinForms <c>BorderStyle</c>).</summary>
    public BorderStyle BorderStyle
    {
        get => GetValue(BorderStyleProperty);
        set => SetValue(BorderStyleProperty, value);
    }

    /// <summary>Path of an image to be loaded (WinForms <c>ImageLocation</c>); loads automatically on change.</summary>
    public string? ImageLocation
    {
        get => GetValue(ImageLocationProperty);
        set => SetValue(ImageLocationProperty, value);
    }

    /// <summary>Loads an image from the path and shows it on success (WinForms <c>Load(String)</c>).</summary>
    public void Load(string pfad) => ImageLocation = pfad;

    // Reads the image file; on load errors no image is shown.
    private void Lade(string? path)
    {
        try
        {
            // A null or empty path clears the image without touching the file system.
            Image = string.IsNullOrEmpty(path) ? null : Bildquelle.AusDatei(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            Image = null;
        }
    }

    // Outer edge reserve (WinForms PictureBox.BorderSize: FixedSingle 1 px, Fixed3D 2 px).
    private double Rand => BorderStyle switch { BorderStyle.FixedSingle => 1, BorderStyle.Fixed3D => 2, _ => 0 };

    // Measure size: AutoSize adopts the image size; all other modes use the default size.
    protected override Size MeasureOverride(Size verfuegbar)
    {
        // The border counts on both sides, e.g. Fixed3D with a 40 × 30 image measures 44 × 34.
        double e = 2 * Rand;

        if (SizeMode == PictureBoxSizeMode.AutoSize)
        {
            return Image is { } b ? new Size(b.Width + e, b.Height + e) : new Size(e, e);
        }

        // Every mode other than AutoSize ignores the available size and the border width.
        return StandardGroesse;
    }

    /// <summary>
    /// Placement rectangle of the image for the effective <see cref="SizeMode"/> in the area <paramref name="flaeche"/> —
    /// the (drawn) viewport inside the border, in control-local coordinates (0/0 at the corner).
    /// </summary>
    /// <remarks>
    /// Normal/AutoSize show the natural size at the upper left, StretchImage fills the
    /// area, CenterImage centers the natural size, Zoom scales it to the area
    /// proportionally. An empty rectangle if no image is assigned. For drawn coordinates beyond the
    /// control edge, the caller adds its own origin (<c>Bounds.X/Y</c> relative to the host).
    /// </remarks>
    public Rect Bildlage(Size flaeche)
    {
        if (Image is not { } b)
        {
            return Rect.Empty;
        }

        double bw = b.Width;
        double bh = b.Height;

        switch (SizeMode)
        {
            case PictureBoxSizeMode.StretchImage:
                // Stretching fills the area without keeping the aspect ratio.
                return new Rect(0, 0, flaeche.Width, flaeche.Height);

            case PictureBoxSizeMode.CenterImage:
                // An image larger than the area gets negative offsets; OnRender clips the
                // overflow.
                return new Rect((flaeche.Width - bw) / 2, (flaeche.Height - bh) / 2, bw, bh);

            // Example: area 100 × 50 and image 200 × 50 give f = 0.5, so 100 × 25 at (0, 12.5).
            case PictureBoxSizeMode.Zoom when bw > 0 && bh > 0:
                double f = Math.Min(flaeche.Width / bw, flaeche.Height / bh);
                return new Rect((flaeche.Width - (bw * f)) / 2, (flaeche.Height - (bh * f)) / 2, bw * f, bh * f);
        }

        // Normal and AutoSize end here, and so does Zoom when the image has no width or height.
        return new Rect(0, 0, bw, bh);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double rand = Rand;
        // The viewport is the bounds less the border, e.g. 100 × 50 with Fixed3D gives 96 × 46,
        // never below 0.
        var flaeche = new Size(Math.Max(0, Bounds.Width - (2 * rand)), Math.Max(0, Bounds.Height - (2 * rand)));

        // Image (transparent background; clipped to the viewport).
        if (Image is { } img)
        {
            Rect lage = Bildlage(flaeche);

            if (!lage.IsEmpty)
            {
                // The clip keeps an overflowing image off the border frame.
                dc.PushClip(new Rect(rand, rand, flaeche.Width, flaeche.Height));
                // Bildlage works in viewport coordinates, so the border width is added here.
                dc.DrawImage(img, new Rect(lage.X + rand, lage.Y + rand, lage.Width, lage.Height));
                dc.Pop();
            }
        }

        // Border frame, drawn with the strong-border theme brush.
        if (rand > 0 && FindResource<Brush>(ThemeFarben.RandStark) is { } rand_)
        {
            // The pen is centred on the rectangle edge, so an inset of half its width keeps the
            // stroke inside, e.g. width 2 covers 0 to 2.
            dc.DrawRectangle(null, new Pen(rand_, rand), new Rect(rand / 2, rand / 2, Math.Max(0, Bounds.Width - rand), Math.Max(0, Bounds.Height - rand)));
        }
    }
}

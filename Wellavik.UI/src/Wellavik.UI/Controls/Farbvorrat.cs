/*
 * Shared drawing resources for colour fields: a unit square and circle, white, black and hue
 * gradients, solid hue and black brushes, 360 wedge geometries and a checkerboard path. The solid
 * brushes sit in fixed arrays indexed by a clamped step and are created on first request, so later
 * requests for the same step return the same instance. The wedge array is built in full on first
 * access and then reused, while every checkerboard call builds a new geometry.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Statische, zwischengespeicherte Geometrie-und Pinselvorräte der Farbfelder.
/// </summary>
internal static class Farbvorrat
{
    public static PathGeometry Einheit { get; } = PathGeometry.Rectangle(new Rect(0, 0, 1, 1));

    public static PathGeometry Kreis { get; } = PathGeometry.Ellipse(new Point(0, 0), 1, 1);

    public static LinearGradientBrush WeissLinks { get; } = new LinearGradientBrush(new Point(0, 0), new Point(1, 0),
        new GradientStop(0, Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)), new GradientStop(1, Color.FromArgb(0, 0xFF, 0xFF, 0xFF)));

    public static LinearGradientBrush WeissUnten { get; } = new LinearGradientBrush(new Point(0, 0), new Point(0, 1),
        new GradientStop(0, Color.FromArgb(0, 0xFF, 0xFF, 0xFF)), new GradientStop(1, Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)));

    public static LinearGradientBrush SchwarzUnten { get; } = new LinearGradientBrush(new Point(0, 0), new Point(0, 1),
        new GradientStop(0, Color.FromArgb(0, 0, 0, 0)), new GradientStop(1, Color.FromArgb(0xFF, 0, 0, 0)));

    public static LinearGradientBrush FarbtonVerlauf { get; } = new LinearGradientBrush(new Point(0.0, 0), new Point(1, 0),
        new GradientStop(0.0, Color.FromRgb(0xFF, 0x00, 0x00)),
        new GradientStop(1.0 / 6, Color.FromRgb(0xFF, 0xFF, 0x00)),
        new GradientStop(2.0 / 6, Color.FromRgb(0x00, 0xFF, 0x00)),
        new GradientStop(1.0 / 2, Color.FromRgb(0x00, 0xFF, 0xFF)),
        new GradientStop(4.0 / 6, Color.FromRgb(0x00, 0x00, 0xFF)),
        new GradientStop(5.0 / 6, Color.FromRgb(0xFF, 0x00, 0xFF)),
        new GradientStop(1.0, Color.FromRgb(0xFF, 0x00, 0x00)));

    public static RadialGradientBrush WeissMitte { get; } = new RadialGradientBrush(new Point(0, 0), 1, 1,
        new GradientStop(0, Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)), new GradientStop(1, Color.FromArgb(0, 0xFF, 0xFF, 0xFF)));

    /// <summary>Ein Farbton pro ganzem Grad (H = 0…359 bei S = V = 1).</summary>
    public static SolidColorBrush Farbton(double grad)
    {
        // Wraps any finite angle into 0…359 after flooring, e.g. -1.5 floors to -2, then -2 % 360
        // + 360 gives 358; 725 gives 5. NaN and infinities map to 0.
        int stufe = double.IsFinite(grad) ? ((int)Math.Floor(grad) % 360 + 360) % 360 : 0;
        return Farbtoene[stufe] ??= new SolidColorBrush(HsvColor.FromHsv(stufe, 1, 1, 1).ToColor());
    }

    /// <summary>Schwarz mit gestufter Deckkraft.</summary>
    public static SolidColorBrush Abdunkeln(double deckkraft)
    {
        // Clamping before scaling keeps the index within 0…255; Math.Round rounds halves to even,
        // so 0.5 gives 127.5 and then 128.
        int stufe = double.IsFinite(deckkraft) ? (int)Math.Round(Math.Clamp(deckkraft, 0, 1) * 255) : 0;
        return Schwarz[stufe] ??= new SolidColorBrush(Color.FromArgb((byte)stufe, 0, 0, 0));
    }

    /// <summary>Regelmäßige Paletten-Keile je einem Grad, leicht überlappend.</summary>
    public static PathGeometry[] Keile
    {
        get
        {
            var keile = _keile;
            if (keile is not null)
                return keile;

            keile = new PathGeometry[360];
            for (int i = 0; i < 360; i++)
            {
                // Each wedge spans 1.6 degrees, from 0.3 degrees before i to 0.3 degrees past i +
                // 1, so neighbouring wedges overlap. The sine is negated so angles run
                // counterclockwise when y points down.
                double von = (i - 0.3) * Math.PI / 180;
                double bis = (i + 1.3) * Math.PI / 180;
                keile[i] = PathGeometry.Parse(
                    string.Create(CultureInfo.InvariantCulture,
                        $"M0,0 L{Math.Cos(von):0.######},{-Math.Sin(von):0.######} L{Math.Cos(bis):0.######},{-Math.Sin(bis):0.######} Z"));
            }
            // Storing the finished array lets later reads return it without rebuilding.
            return _keile = keile;
        }
    }

    /// <summary>Schachbrettmuster über dem Band; gefüllt sind die Felder, deren Zeilen- und Spaltenindex gleich gerade sind.</summary>
    public static PathGeometry Schachbrett(Rect band, double feld)
    {
        // The negated comparison also rejects a NaN field size.
        if (!(feld >= 1) || !double.IsFinite(band.Width) || !double.IsFinite(band.Height))
            return PathGeometry.Rectangle(default);

        var daten = new StringBuilder();
        // A 10-wide band with field size 4 needs Ceiling(2.5) = 3 columns, so the last field may
        // extend past the band; the caps bound the length of the path string.
        int nx = (int)Math.Min(Math.Ceiling(band.Width / feld), 2000);
        int ny = (int)Math.Min(Math.Ceiling(band.Height / feld), 500);
        for (int j = 0; j < ny; j++)
            for (int i = j % 2; i < nx; i += 2)
                daten.Append(CultureInfo.InvariantCulture, $"M{band.X + i * feld},{band.Y + j * feld} h{feld} v{feld} h-{feld} Z ");

        // A zero or negative width or height leaves no fields, which falls back to an empty
        // rectangle.
        return daten.Length > 0 ? PathGeometry.Parse(daten.ToString()) : PathGeometry.Rectangle(default);
    }

    /// <summary>
    /// Indexed by whole hue degree; entries stay null until first requested.
    /// </summary>
    private static readonly SolidColorBrush?[] Farbtoene = new SolidColorBrush[360];
    private static readonly SolidColorBrush?[] Schwarz = new SolidColorBrush[256];
    private static PathGeometry[]? _keile;
}

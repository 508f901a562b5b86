/*
 * Draws a rectangle over the area that Flaeche derives from the final size, with Stretch
 * defaulting to Fill. RadiusX and RadiusY default to 0, are validated as finite and non-negative,
 * and each change calls GeometrieGeaendert.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Das Rechteck, mit abgerundeten Ecken wo die Radien es verlangen.
/// </summary>
[AblageVorgabe("Width=\"100\" Height=\"60\" Fill=\"#0078D4\"")]
public sealed class Rectangle : Shape
{
	public static readonly WellavikProperty<double> RadiusXProperty =
		WellavikProperty.Register<Rectangle, double>(
			nameof(RadiusX),
			new PropertyMetadata<double>(0)
			{
				Validierung = static w => double.IsFinite(w) && w >= 0,
				Geaendert = static (o, _, _) => ((Rectangle)o).GeometrieGeaendert()
			});

	public static readonly WellavikProperty<double> RadiusYProperty =
		WellavikProperty.Register<Rectangle, double>(
			nameof(RadiusY),
			new PropertyMetadata<double>(0)
			{
				Validierung = static w => double.IsFinite(w) && w >= 0,
				Geaendert = static (o, _, _) => ((Rectangle)o).GeometrieGeaendert()
			});

	static Rectangle()
	{
		StretchProperty.OverrideMetadata(typeof(Rectangle), Stretch.Fill);
	}

	public double RadiusX
	{
		get => GetValue(RadiusXProperty);
		set => SetValue(RadiusXProperty, value);
	}

	public double RadiusY
	{
		get => GetValue(RadiusYProperty);
		set => SetValue(RadiusYProperty, value);
	}

	/// <summary>
	/// This is null because the shape comes from the arranged size in BaueGerendert.
	/// </summary>
	protected override PathGeometry DefiningGeometry => null;

	private protected override Size MesseForm(Size verfuegbar, double d)
		=> MesseFlaeche(verfuegbar, d);

	private protected override PathGeometry BaueGerendert(Size endgroesse, double d)
	{
		// If Flaeche yields no Rect, no geometry is built and null is returned.
		if (Flaeche(endgroesse, d) is not Rect flaeche)
		{
			return null;
		}

		var rx = RadiusX;
		var ry = RadiusY;

		// Rounded corners need both radii above zero. If either radius is 0, for example RadiusX 8
		// with RadiusY 0, a plain rectangle is built.
		return Pruefe(rx > 0 && ry > 0
			? PathGeometry.RoundedRectangle(flaeche, rx, ry)
			: PathGeometry.Rectangle(flaeche));
	}
}

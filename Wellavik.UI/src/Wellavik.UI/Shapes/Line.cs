/*
 * Draws a straight segment from (X1,Y1) to (X2,Y2). One helper registers all four coordinates as
 * double properties with default 0, validated by double.IsFinite, and each change calls
 * GeometrieGeaendert. DefiningGeometry builds a new line from the current values on every read.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Die gerade Verbindung zwischen zwei Punkten.
/// </summary>
/// <remarks>
/// Ihre Geometrie ergibt sich allein aus den Punkten.
/// </remarks>
[AblageVorgabe("X2=\"100\" Stroke=\"Black\" StrokeThickness=\"2\"")]
public sealed class Line : Shape
{
	public static readonly WellavikProperty<double> X1Property = Koordinate("X1");
	public static readonly WellavikProperty<double> Y1Property = Koordinate("Y1");
	public static readonly WellavikProperty<double> X2Property = Koordinate("X2");
	public static readonly WellavikProperty<double> Y2Property = Koordinate("Y2");

	public double X1
	{
		get => GetValue(X1Property);
		set => SetValue(X1Property, value);
	}

	public double Y1
	{
		get => GetValue(Y1Property);
		set => SetValue(Y1Property, value);
	}

	public double X2
	{
		get => GetValue(X2Property);
		set => SetValue(X2Property, value);
	}

	public double Y2
	{
		get => GetValue(Y2Property);
		set => SetValue(Y2Property, value);
	}

	protected override PathGeometry DefiningGeometry
		=> PathGeometry.Linie(new Point(X1, Y1), new Point(X2, Y2));

	/// <summary>
	/// The given name becomes the property name. The change callback casts the owner to Line, so
	/// this helper fits only properties registered on Line.
	/// </summary>
	private static WellavikProperty<double> Koordinate(string name)
		=> WellavikProperty.Register<Line, double>(
			name,
			new PropertyMetadata<double>(0)
			{
				Validierung = double.IsFinite,
				Geaendert = static (o, _, _) => ((Line)o).GeometrieGeaendert()
			});
}

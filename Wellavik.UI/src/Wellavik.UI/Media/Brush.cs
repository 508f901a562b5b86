namespace Wellavik.UI.Media;

/// <summary>
/// Der Grund aller Pinsel: womit eine Fläche oder ein Strich gefüllt wird. Pinsel sind
/// Werte für die Aufzeichnung; der Zeichner liest sie beim Abspielen der <see cref="DrawingList"/>.
/// </summary>
public abstract class Brush
{
	/// <summary>
	/// Ob der Pinsel nach der Herausgabe noch verändert wird (etwa als Zwischenstand einer
	/// Animation); wer ihn festhalten will, nimmt eine Kopie.
	/// </summary>
	public bool Veraenderlich { get; init; }
}

/// <summary>Ein Pinsel aus einer Farbe.</summary>
public sealed class SolidColorBrush : Brush
{
	public SolidColorBrush(Color color) => Color = color;

	/// <summary>Die Farbe.</summary>
	public Color Color { get; set; }

	public override string ToString() => Color.ToString();
}

/// <summary>Ein Farbhalt eines Verlaufs: die Farbe an der Stelle <see cref="Offset"/> (0 bis 1).</summary>
public readonly struct GradientStop
{
	public GradientStop(double offset, Color color)
	{
		Offset = offset;
		Color = color;
	}

	public double Offset { get; }

	public Color Color { get; }
}

/// <summary>Der Grund der Verlaufspinsel: die Farbhalte in ihrer Reihenfolge.</summary>
public abstract class GradientBrush : Brush
{
	private readonly GradientStop[] _halte;

	private protected GradientBrush(ReadOnlySpan<GradientStop> halte) => _halte = halte.ToArray();

	/// <summary>Die Farbhalte.</summary>
	public ReadOnlySpan<GradientStop> Stops => _halte;
}

/// <summary>Ein Verlauf entlang der Strecke von <see cref="StartPoint"/> nach <see cref="EndPoint"/>, in den Koordinaten der Zeichnung.</summary>
public sealed class LinearGradientBrush : GradientBrush
{
	public LinearGradientBrush(Point startPoint, Point endPoint, params ReadOnlySpan<GradientStop> stops) : base(stops)
	{
		StartPoint = startPoint;
		EndPoint = endPoint;
	}

	public Point StartPoint { get; }

	public Point EndPoint { get; }
}

/// <summary>Ein Verlauf von <see cref="Center"/> nach außen bis zur Ellipse mit den Halbachsen <see cref="RadiusX"/> und <see cref="RadiusY"/>.</summary>
public sealed class RadialGradientBrush : GradientBrush
{
	public RadialGradientBrush(Point center, double radiusX, double radiusY, params ReadOnlySpan<GradientStop> stops) : base(stops)
	{
		Center = center;
		RadiusX = radiusX;
		RadiusY = radiusY;
	}

	public Point Center { get; }

	public double RadiusX { get; }

	public double RadiusY { get; }
}

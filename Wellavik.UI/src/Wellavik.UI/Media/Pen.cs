namespace Wellavik.UI.Media;

/// <summary>Ein Stift: Pinsel und Dicke eines Strichs, seine Enden, Ecken und sein Strichmuster.</summary>
public sealed class Pen
{
	/// <param name="dashArray">Abwechselnd Strich- und Lückenlänge in Vielfachen der Dicke; <c>null</c> für durchgezogen.</param>
	/// <param name="dashOffset">Wo im Muster der Strich beginnt, in Vielfachen der Dicke.</param>
	public Pen(Brush? brush, double thickness = 1, PenLineJoin lineJoin = PenLineJoin.Miter, PenLineCap lineCap = PenLineCap.Flat,
		double miterLimit = 10, double[]? dashArray = null, double dashOffset = 0)
	{
		Brush = brush;
		Thickness = thickness;
		LineJoin = lineJoin;
		LineCap = lineCap;
		MiterLimit = miterLimit;
		DashArray = dashArray;
		DashOffset = dashOffset;
	}

	public Brush? Brush { get; }

	public double Thickness { get; }

	public PenLineJoin LineJoin { get; }

	public PenLineCap LineCap { get; }

	/// <summary>Die größte Länge einer spitzen Ecke in halben Dicken.</summary>
	public double MiterLimit { get; }

	public double[]? DashArray { get; }

	public double DashOffset { get; }
}

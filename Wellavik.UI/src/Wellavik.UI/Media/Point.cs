namespace Wellavik.UI.Media;

/// <summary>Ein Punkt in der Ebene.</summary>
public readonly struct Point : IEquatable<Point>
{
	public Point(double x, double y)
	{
		X = x;
		Y = y;
	}

	public double X { get; init; }

	public double Y { get; init; }

	public bool Equals(Point other) => X.Equals(other.X) && Y.Equals(other.Y);

	public override bool Equals(object? obj) => obj is Point p && Equals(p);

	public override int GetHashCode() => HashCode.Combine(X, Y);

	public static bool operator ==(Point a, Point b) => a.Equals(b);

	public static bool operator !=(Point a, Point b) => !a.Equals(b);

	public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}

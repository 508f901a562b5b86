namespace Wellavik.UI.Media;

/// <summary>Eine Größe aus Breite und Höhe in geräteunabhängigen Einheiten.</summary>
public readonly struct Size : IEquatable<Size>
{
	/// <summary>Die unbeschränkte Größe, mit der ein Element ohne Grenze misst.</summary>
	public static Size Unendlich => new(double.PositiveInfinity, double.PositiveInfinity);

	public Size(double width, double height)
	{
		Width = width;
		Height = height;
	}

	public double Width { get; }

	public double Height { get; }

	public bool Equals(Size other) => Width.Equals(other.Width) && Height.Equals(other.Height);

	public override bool Equals(object? obj) => obj is Size s && Equals(s);

	public override int GetHashCode() => HashCode.Combine(Width, Height);

	public static bool operator ==(Size a, Size b) => a.Equals(b);

	public static bool operator !=(Size a, Size b) => !a.Equals(b);

	public override string ToString() => FormattableString.Invariant($"{Width},{Height}");
}

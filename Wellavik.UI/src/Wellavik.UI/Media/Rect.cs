namespace Wellavik.UI.Media;

/// <summary>
/// Ein achsenparalleles Rechteck. <see cref="Empty"/> ist das leere Rechteck: es enthält
/// nichts und ist neutral für <see cref="Union"/>.
/// </summary>
public struct Rect : IEquatable<Rect>
{
	/// <summary>Das leere Rechteck.</summary>
	public static Rect Empty { get; } = new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

	public Rect(double x, double y, double width, double height)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public double X { readonly get; set; }

	public double Y { readonly get; set; }

	public double Width { readonly get; set; }

	public double Height { readonly get; set; }

	/// <summary>Ob dies das leere Rechteck ist.</summary>
	public readonly bool IsEmpty => double.IsNegativeInfinity(Width);

	public readonly double Left => X;

	public readonly double Top => Y;

	public readonly double Right => IsEmpty ? double.NegativeInfinity : X + Width;

	public readonly double Bottom => IsEmpty ? double.NegativeInfinity : Y + Height;

	/// <summary>Ob der Punkt im Rechteck liegt (Ränder eingeschlossen).</summary>
	public readonly bool Contains(Point punkt)
		=> !IsEmpty && punkt.X >= X && punkt.X <= X + Width && punkt.Y >= Y && punkt.Y <= Y + Height;

	/// <summary>Das kleinste Rechteck, das beide umschließt.</summary>
	public readonly Rect Union(Rect anderes)
	{
		if (IsEmpty)
		{
			return anderes;
		}
		if (anderes.IsEmpty)
		{
			return this;
		}
		var links = Math.Min(X, anderes.X);
		var oben = Math.Min(Y, anderes.Y);
		return new Rect(links, oben,
			Math.Max(X + Width, anderes.X + anderes.Width) - links,
			Math.Max(Y + Height, anderes.Y + anderes.Height) - oben);
	}

	public readonly bool Equals(Rect other)
		=> IsEmpty ? other.IsEmpty
			: X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);

	public override readonly bool Equals(object? obj) => obj is Rect r && Equals(r);

	public override readonly int GetHashCode() => IsEmpty ? 0 : HashCode.Combine(X, Y, Width, Height);

	public static bool operator ==(Rect a, Rect b) => a.Equals(b);

	public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

	public override readonly string ToString() => IsEmpty ? "Empty" : FormattableString.Invariant($"{X},{Y},{Width},{Height}");
}

namespace Wellavik.UI.Media;

/// <summary>
/// Ein achsenparalleles Rechteck. <see cref="Empty"/> ist das leere Rechteck: es enthält
/// nichts, ist neutral für <see cref="Union(Rect)"/> und Ergebnis eines leeren Schnitts.
/// </summary>
public readonly struct Rect : IEquatable<Rect>
{
	/// <summary>Das leere Rechteck.</summary>
	public static Rect Empty { get; } = new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, true);

	private Rect(double x, double y, double width, double height, bool _)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public Rect(double x, double y, double width, double height)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public Rect(Point lage, Size groesse) : this(lage.X, lage.Y, groesse.Width, groesse.Height)
	{
	}

	public Rect(Size groesse) : this(0, 0, groesse.Width, groesse.Height)
	{
	}

	public Rect(Point a, Point b)
		: this(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))
	{
	}

	public double X { get; }

	public double Y { get; }

	public double Width { get; }

	public double Height { get; }

	/// <summary>Ob dies das leere Rechteck ist.</summary>
	public bool IsEmpty => double.IsNegativeInfinity(Width);

	public double Left => X;

	public double Top => Y;

	public double Right => IsEmpty ? double.NegativeInfinity : X + Width;

	public double Bottom => IsEmpty ? double.NegativeInfinity : Y + Height;

	public Point TopLeft => new(X, Y);

	public Point BottomRight => new(Right, Bottom);

	public Size Size => IsEmpty ? new Size(0, 0) : new Size(Width, Height);

	/// <summary>Ob der Punkt im Rechteck liegt (Ränder eingeschlossen).</summary>
	public bool Contains(Point punkt)
		=> !IsEmpty && punkt.X >= X && punkt.X <= X + Width && punkt.Y >= Y && punkt.Y <= Y + Height;

	/// <summary>Ob sich beide Rechtecke schneiden oder berühren.</summary>
	public bool IntersectsWith(Rect anderes)
		=> !IsEmpty && !anderes.IsEmpty
			&& anderes.X <= X + Width && anderes.X + anderes.Width >= X
			&& anderes.Y <= Y + Height && anderes.Y + anderes.Height >= Y;

	/// <summary>Der Schnitt beider Rechtecke; <see cref="Empty"/> ohne Überlappung.</summary>
	public Rect Intersect(Rect anderes)
	{
		if (!IntersectsWith(anderes))
		{
			return Empty;
		}
		var links = Math.Max(X, anderes.X);
		var oben = Math.Max(Y, anderes.Y);
		return new Rect(links, oben,
			Math.Max(Math.Min(X + Width, anderes.X + anderes.Width) - links, 0),
			Math.Max(Math.Min(Y + Height, anderes.Y + anderes.Height) - oben, 0));
	}

	/// <summary>Das kleinste Rechteck, das beide umschließt.</summary>
	public Rect Union(Rect anderes)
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

	/// <summary>Das kleinste Rechteck, das dieses und den Punkt umschließt.</summary>
	public Rect Union(Point punkt) => Union(new Rect(punkt.X, punkt.Y, 0, 0));

	public bool Equals(Rect other)
		=> IsEmpty ? other.IsEmpty
			: X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);

	public override bool Equals(object? obj) => obj is Rect r && Equals(r);

	public override int GetHashCode() => IsEmpty ? 0 : HashCode.Combine(X, Y, Width, Height);

	public static bool operator ==(Rect a, Rect b) => a.Equals(b);

	public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

	public override string ToString() => IsEmpty ? "Empty" : FormattableString.Invariant($"{X},{Y},{Width},{Height}");
}

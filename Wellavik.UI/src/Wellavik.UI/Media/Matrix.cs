namespace Wellavik.UI.Media;

/// <summary>
/// Eine affine 3×2-Matrix für Zeilenvektoren: <c>x' = x·M11 + y·M21 + OffsetX</c>,
/// <c>y' = x·M12 + y·M22 + OffsetY</c>. <c>a * b</c> wendet erst <c>a</c>, dann <c>b</c> an.
/// </summary>
public readonly struct Matrix : IEquatable<Matrix>
{
	/// <summary>Die Einheitsmatrix.</summary>
	public static Matrix Identity { get; } = new(1, 0, 0, 1, 0, 0);

	public Matrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
	{
		M11 = m11;
		M12 = m12;
		M21 = m21;
		M22 = m22;
		OffsetX = offsetX;
		OffsetY = offsetY;
	}

	public double M11 { get; }

	public double M12 { get; }

	public double M21 { get; }

	public double M22 { get; }

	public double OffsetX { get; }

	public double OffsetY { get; }

	/// <summary>Ob dies die Einheitsmatrix ist.</summary>
	public bool IsIdentity => M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1 && OffsetX == 0 && OffsetY == 0;

	public static Matrix CreateTranslation(double x, double y) => new(1, 0, 0, 1, x, y);

	public static Matrix CreateScale(double x, double y) => new(x, 0, 0, y, 0, 0);

	/// <summary>Die Drehung um den Ursprung um <paramref name="grad"/> Grad, im Uhrzeigersinn bei y nach unten.</summary>
	public static Matrix CreateRotation(double grad)
	{
		var bogen = grad % 360 * Math.PI / 180;
		var (sin, cos) = Math.SinCos(bogen);
		return new Matrix(cos, sin, -sin, cos, 0, 0);
	}

	/// <summary>Der Punkt unter dieser Matrix.</summary>
	public Point Transform(Point punkt)
		=> new(punkt.X * M11 + punkt.Y * M21 + OffsetX, punkt.X * M12 + punkt.Y * M22 + OffsetY);

	/// <summary>
	/// Die Umkehrung; <c>false</c> (und die Einheitsmatrix) bei einer nicht
	/// umkehrbaren Matrix.
	/// </summary>
	public bool TryInvert(out Matrix umgekehrt)
	{
		var det = M11 * M22 - M12 * M21;
		if (det == 0 || !double.IsFinite(det))
		{
			umgekehrt = Identity;
			return false;
		}
		umgekehrt = new Matrix(
			M22 / det, -M12 / det,
			-M21 / det, M11 / det,
			(M21 * OffsetY - M22 * OffsetX) / det,
			(M12 * OffsetX - M11 * OffsetY) / det);
		return true;
	}

	/// <summary>Erst <paramref name="a"/>, dann <paramref name="b"/>.</summary>
	public static Matrix operator *(Matrix a, Matrix b) => new(
		a.M11 * b.M11 + a.M12 * b.M21,
		a.M11 * b.M12 + a.M12 * b.M22,
		a.M21 * b.M11 + a.M22 * b.M21,
		a.M21 * b.M12 + a.M22 * b.M22,
		a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX,
		a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);

	public bool Equals(Matrix other)
		=> M11.Equals(other.M11) && M12.Equals(other.M12) && M21.Equals(other.M21) && M22.Equals(other.M22)
			&& OffsetX.Equals(other.OffsetX) && OffsetY.Equals(other.OffsetY);

	public override bool Equals(object? obj) => obj is Matrix m && Equals(m);

	public override int GetHashCode() => HashCode.Combine(M11, M12, M21, M22, OffsetX, OffsetY);

	public static bool operator ==(Matrix a, Matrix b) => a.Equals(b);

	public static bool operator !=(Matrix a, Matrix b) => !a.Equals(b);
}

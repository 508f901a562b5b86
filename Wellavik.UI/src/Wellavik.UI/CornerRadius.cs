using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>Die Radien der vier Ecken, im Uhrzeigersinn ab oben links.</summary>
public readonly struct CornerRadius : IEquatable<CornerRadius>
{
	/// <summary>Alle vier Ecken gleich.</summary>
	public CornerRadius(double gleichmaessig) : this(gleichmaessig, gleichmaessig, gleichmaessig, gleichmaessig)
	{
	}

	public CornerRadius(double topLeft, double topRight, double bottomRight, double bottomLeft)
	{
		TopLeft = topLeft;
		TopRight = topRight;
		BottomRight = bottomRight;
		BottomLeft = bottomLeft;
	}

	public double TopLeft { get; }

	public double TopRight { get; }

	public double BottomRight { get; }

	public double BottomLeft { get; }

	/// <summary>Ob keine Ecke gerundet ist.</summary>
	public bool IstEckig => !(TopLeft > 0) && !(TopRight > 0) && !(BottomRight > 0) && !(BottomLeft > 0);

	/// <summary>Ob alle Radien endlich und nicht negativ sind.</summary>
	public bool IstGueltig => Gueltig(TopLeft) && Gueltig(TopRight) && Gueltig(BottomRight) && Gueltig(BottomLeft);

	private static bool Gueltig(double w) => double.IsFinite(w) && w >= 0;

	/// <summary>Das Rechteck <paramref name="rechteck"/> um <paramref name="rand"/> eingerückt, nie kleiner als null.</summary>
	public Rect Eingerueckt(Rect rechteck, Thickness rand)
		=> new(rechteck.X + rand.Left, rechteck.Y + rand.Top,
			Math.Max(0, rechteck.Width - rand.Waagrecht), Math.Max(0, rechteck.Height - rand.Senkrecht));

	/// <summary>
	/// Füllt <paramref name="ziel"/> (einen <see cref="PathGeometry.EigenerPuffer">eigenen Puffer</see>)
	/// mit dem Umriss des Rechtecks, <paramref name="rund"/> mit diesen Ecken.
	/// </summary>
	public void FuelleUmriss(PathGeometry ziel, Rect rechteck, bool rund)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		ziel.Leere();
		Umriss(ziel, rechteck, default, rund, true);
	}

	/// <summary>
	/// Füllt <paramref name="ziel"/> mit dem Rahmenring: außen das Rechteck, innen um
	/// <paramref name="rand"/> eingerückt und gegenläufig, damit beide Füllregeln den Ring ergeben.
	/// </summary>
	public void FuelleRing(PathGeometry ziel, Rect rechteck, Thickness rand, bool rund)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		ziel.Leere();
		Umriss(ziel, rechteck, default, rund, true);
		var innen = Eingerueckt(rechteck, rand);
		if (innen.Width > 0 && innen.Height > 0)
		{
			Umriss(ziel, innen, rand, rund, false);
		}
	}

	// Die Radien werden um den Rand gemindert und, wenn zwei an einer Seite zu groß sind, gemeinsam verkleinert.
	private void Umriss(PathGeometry ziel, Rect r, Thickness rand, bool rund, bool rechtsrum)
	{
		if (!rund || IstEckig)
		{
			if (rechtsrum)
			{
				ziel.FuegeRechteck(r);
			}
			else
			{
				ziel.FuegeRundrechteck(r, 0, 0, 0, 0, 0, 0, 0, 0, false);
			}
			return;
		}
		double olx = Math.Max(0, TopLeft - rand.Left), oly = Math.Max(0, TopLeft - rand.Top);
		double orx = Math.Max(0, TopRight - rand.Right), ory = Math.Max(0, TopRight - rand.Top);
		double urx = Math.Max(0, BottomRight - rand.Right), ury = Math.Max(0, BottomRight - rand.Bottom);
		double ulx = Math.Max(0, BottomLeft - rand.Left), uly = Math.Max(0, BottomLeft - rand.Bottom);
		var f = 1.0;
		f = Math.Min(f, Anteil(r.Width, olx + orx));
		f = Math.Min(f, Anteil(r.Width, ulx + urx));
		f = Math.Min(f, Anteil(r.Height, oly + uly));
		f = Math.Min(f, Anteil(r.Height, ory + ury));
		ziel.FuegeRundrechteck(r, olx * f, oly * f, orx * f, ory * f, urx * f, ury * f, ulx * f, uly * f, rechtsrum);

		static double Anteil(double seite, double summe) => summe > seite ? seite / summe : 1;
	}

	public bool Equals(CornerRadius other)
		=> TopLeft.Equals(other.TopLeft) && TopRight.Equals(other.TopRight)
			&& BottomRight.Equals(other.BottomRight) && BottomLeft.Equals(other.BottomLeft);

	public override bool Equals(object? obj) => obj is CornerRadius c && Equals(c);

	public override int GetHashCode() => HashCode.Combine(TopLeft, TopRight, BottomRight, BottomLeft);

	public static bool operator ==(CornerRadius a, CornerRadius b) => a.Equals(b);

	public static bool operator !=(CornerRadius a, CornerRadius b) => !a.Equals(b);

	public override string ToString() => FormattableString.Invariant($"{TopLeft},{TopRight},{BottomRight},{BottomLeft}");
}

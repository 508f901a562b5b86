namespace Wellavik.UI.Media;

/// <summary>
/// Eine Farbe im HSV-Raum: Farbton <see cref="H"/> in Grad [0, 360), Sättigung
/// <see cref="S"/>, Wert <see cref="V"/> und Deckkraft <see cref="A"/> je in [0, 1].
/// </summary>
public struct HsvColor : IEquatable<HsvColor>
{
	public double H { get; set; }

	public double S { get; set; }

	public double V { get; set; }

	public double A { get; set; }

	/// <summary>Die Farbe aus den Werten; der Farbton wird in [0, 360) gefaltet, der Rest auf [0, 1] begrenzt.</summary>
	public static HsvColor FromHsv(double h, double s, double v, double a = 1)
	{
		h = double.IsFinite(h) ? h % 360 : 0;
		if (h < 0)
		{
			h += 360;
		}
		return new HsvColor
		{
			H = h,
			S = Begrenze(s),
			V = Begrenze(v),
			A = Begrenze(a),
		};

		static double Begrenze(double w) => double.IsFinite(w) ? Math.Clamp(w, 0, 1) : 0;
	}

	/// <summary>Der HSV-Stand einer RGB-Farbe; Grau hat Farbton 0 und Sättigung 0.</summary>
	public static HsvColor FromColor(Color farbe)
	{
		double r = farbe.R / 255d, g = farbe.G / 255d, b = farbe.B / 255d;
		var max = Math.Max(r, Math.Max(g, b));
		var min = Math.Min(r, Math.Min(g, b));
		var spanne = max - min;
		double h = 0;
		if (spanne > 0)
		{
			if (max == r)
			{
				h = 60 * ((g - b) / spanne % 6);
			}
			else if (max == g)
			{
				h = 60 * ((b - r) / spanne + 2);
			}
			else
			{
				h = 60 * ((r - g) / spanne + 4);
			}
		}
		return FromHsv(h, max > 0 ? spanne / max : 0, max, farbe.A / 255d);
	}

	/// <summary>Die RGB-Farbe dieses Standes.</summary>
	public readonly Color ToColor()
	{
		var c = V * S;
		var hh = H / 60;
		var x = c * (1 - Math.Abs(hh % 2 - 1));
		var (r, g, b) = (int)Math.Floor(hh) switch
		{
			0 => (c, x, 0d),
			1 => (x, c, 0d),
			2 => (0d, c, x),
			3 => (0d, x, c),
			4 => (x, 0d, c),
			_ => (c, 0d, x),
		};
		var m = V - c;
		return new Color(Byte(A), Byte(r + m), Byte(g + m), Byte(b + m));

		static byte Byte(double w) => (byte)Math.Round(Math.Clamp(w, 0, 1) * 255, MidpointRounding.AwayFromZero);
	}

	public readonly bool Equals(HsvColor other) => H.Equals(other.H) && S.Equals(other.S) && V.Equals(other.V) && A.Equals(other.A);

	public override readonly bool Equals(object? obj) => obj is HsvColor h && Equals(h);

	public override readonly int GetHashCode() => HashCode.Combine(H, S, V, A);

	public static bool operator ==(HsvColor a, HsvColor b) => a.Equals(b);

	public static bool operator !=(HsvColor a, HsvColor b) => !a.Equals(b);
}

namespace Wellavik.UI;

/// <summary>Die Stärken der vier Seiten eines Rahmens oder Abstands.</summary>
public readonly struct Thickness : IEquatable<Thickness>
{
	/// <summary>Alle vier Seiten gleich.</summary>
	public Thickness(double gleichmaessig) : this(gleichmaessig, gleichmaessig, gleichmaessig, gleichmaessig)
	{
	}

	public Thickness(double left, double top, double right, double bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	public double Left { get; }

	public double Top { get; }

	public double Right { get; }

	public double Bottom { get; }

	/// <summary>Links und rechts zusammen.</summary>
	public double Waagrecht => Left + Right;

	/// <summary>Oben und unten zusammen.</summary>
	public double Senkrecht => Top + Bottom;

	/// <summary>Ob alle vier Seiten endliche Zahlen sind.</summary>
	public bool IstEndlich => double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Right) && double.IsFinite(Bottom);

	public bool Equals(Thickness other)
		=> Left.Equals(other.Left) && Top.Equals(other.Top) && Right.Equals(other.Right) && Bottom.Equals(other.Bottom);

	public override bool Equals(object? obj) => obj is Thickness t && Equals(t);

	public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

	public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);

	public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);

	public override string ToString() => FormattableString.Invariant($"{Left},{Top},{Right},{Bottom}");
}

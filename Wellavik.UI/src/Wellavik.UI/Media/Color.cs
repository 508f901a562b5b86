using System.Globalization;

namespace Wellavik.UI.Media;

/// <summary>Eine sRGB-Farbe mit Deckkraft, je Kanal ein Byte.</summary>
public struct Color : IEquatable<Color>
{
	/// <summary>Volle Durchsichtigkeit (#00FFFFFF wie bei WPF).</summary>
	public static Color Transparent => new(0, 255, 255, 255);

	/// <summary>Die Farbe aus Deckkraft <paramref name="a"/> und den drei Kanälen.</summary>
	public Color(byte a, byte r, byte g, byte b)
	{
		A = a;
		R = r;
		G = g;
		B = b;
	}

	public byte A { readonly get; set; }

	public byte R { readonly get; set; }

	public byte G { readonly get; set; }

	public byte B { readonly get; set; }

	public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

	public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

	/// <summary>
	/// Liest <c>#RGB</c>, <c>#ARGB</c>, <c>#RRGGBB</c> oder <c>#AARRGGBB</c>;
	/// <c>false</c> bei anderem Text.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<char> text, out Color farbe)
	{
		farbe = default;
		text = text.Trim();
		if (text.Length < 4 || text[0] != '#'
			|| !uint.TryParse(text[1..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var zahl))
		{
			return false;
		}
		static byte Steno(uint ziffer) => (byte)((ziffer & 0xF) * 17);
		switch (text.Length - 1)
		{
			case 3:
				farbe = new Color(255, Steno(zahl >> 8), Steno(zahl >> 4), Steno(zahl));
				return true;
			case 4:
				farbe = new Color(Steno(zahl >> 12), Steno(zahl >> 8), Steno(zahl >> 4), Steno(zahl));
				return true;
			case 6:
				farbe = new Color(255, (byte)(zahl >> 16), (byte)(zahl >> 8), (byte)zahl);
				return true;
			case 8:
				farbe = new Color((byte)(zahl >> 24), (byte)(zahl >> 16), (byte)(zahl >> 8), (byte)zahl);
				return true;
			default:
				return false;
		}
	}

	public readonly bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

	public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);

	public override readonly int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

	public static bool operator ==(Color a, Color b) => a.Equals(b);

	public static bool operator !=(Color a, Color b) => !a.Equals(b);

	/// <summary>Der Hexcode <c>#AARRGGBB</c>.</summary>
	public override readonly string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}

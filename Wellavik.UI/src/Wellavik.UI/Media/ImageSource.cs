namespace Wellavik.UI.Media;

/// <summary>Der Grund aller Bilder, die gezeichnet werden können: ihre Größe in geräteunabhängigen Einheiten.</summary>
public abstract class ImageSource
{
	/// <summary>Die Breite in geräteunabhängigen Einheiten.</summary>
	public abstract double Width { get; }

	/// <summary>Die Höhe in geräteunabhängigen Einheiten.</summary>
	public abstract double Height { get; }
}

/// <summary>
/// Ein Rasterbild im Speicher: <see cref="PixelWidth"/> × <see cref="PixelHeight"/> Bildpunkte,
/// zeilenweise von oben, je Bildpunkt vier Bytes B, G, R, A (Deckkraft nicht vormultipliziert).
/// Ein Bildpunkt gilt als eine geräteunabhängige Einheit.
/// </summary>
public sealed class BitmapSource : ImageSource
{
	private readonly byte[] _pixel;

	/// <exception cref="ArgumentException">Der Puffer passt nicht zur Größe.</exception>
	public BitmapSource(int pixelWidth, int pixelHeight, byte[] bgra)
	{
		ArgumentNullException.ThrowIfNull(bgra);
		ArgumentOutOfRangeException.ThrowIfNegative(pixelWidth);
		ArgumentOutOfRangeException.ThrowIfNegative(pixelHeight);
		if ((long)pixelWidth * pixelHeight * 4 != bgra.Length)
		{
			throw new ArgumentException($"{pixelWidth} × {pixelHeight} Bildpunkte brauchen {(long)pixelWidth * pixelHeight * 4} Bytes, nicht {bgra.Length}.", nameof(bgra));
		}
		PixelWidth = pixelWidth;
		PixelHeight = pixelHeight;
		_pixel = bgra;
	}

	public int PixelWidth { get; }

	public int PixelHeight { get; }

	/// <summary>Die Bildpunkte, BGRA, <see cref="PixelWidth"/> · 4 Bytes je Zeile.</summary>
	public ReadOnlySpan<byte> Pixel => _pixel;

	public override double Width => PixelWidth;

	public override double Height => PixelHeight;
}

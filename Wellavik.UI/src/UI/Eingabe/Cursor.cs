using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Ein Mauszeiger, aus dem Betriebssystem oder aus einem Bild.
/// </summary>
public sealed class Cursor
{
    /// <summary>
    /// Die größte erlaubte Seitenlänge eines Cursor-Bildes, in Pixeln.
    /// </summary>
    public const int MaxGroesse = 256;

    /// <summary>Erzeugt einen <see cref="Cursor"/> der <paramref name="art"/>.</summary>
    internal Cursor(CursorArt art)
    {
        Art = art;
    }

    /// <summary>Erzeugt einen Cursor aus einem Bild. <paramref name="hotspotX"/> und <paramref name="hotspotY"/> sind der
    /// Punkt des Bildes, der wirklich unter der Zeigerspitze steckt, in Pixeln, vom Bild-Eck aus.</summary>
    private Cursor(BitmapSource bild, int hotspotX, int hotspotY)
    {
        // Image cursors report Arrow as their Art, so a non-null Bild is what tells them apart
        // from system cursors, as ToString relies on.
        Art = CursorArt.Arrow;
        Bild = bild;
        HotspotX = hotspotX;
        HotspotY = hotspotY;
    }

    /// <summary>Die <see cref="CursorArt"/> dieser <see cref="Cursor"/>.</summary>
    public CursorArt Art { get; }

    /// <summary>Das Bild. <see langword="null"/>, wo die Erscheinung aus dem Betriebssystem kommt.</summary>
    public BitmapSource? Bild { get; }

    /// <summary>Die waagerechte Stelle im Bild, die unter der Zeigerspitze steckt.</summary>
    public int HotspotX { get; }

    /// <summary>Die senkrechte Stelle im Bild, die unter der Zeigerspitze steckt.</summary>
    public int HotspotY { get; }

    /// <summary>
    /// Erzeugt einen Cursor aus einem Bild.
    /// </summary>
    /// <param name="bild">Das Bild des Cursors, bis <see cref="MaxGroesse"/> Pixel je Seite.</param>
    /// <param name="hotspotX"><see cref="HotspotX"/>.</param>
    /// <param name="hotspotY"><see cref="HotspotY"/>.</param>
    /// <returns>Erzeugter <see cref="Cursor"/>.</returns>
    /// <exception cref="ArgumentNullException">falls <paramref name="bild"/> kein Bild ist.</exception>
    /// <exception cref="ArgumentOutOfRangeException">falls eine Seite des Bildes nicht zwischen 1 und
    /// <see cref="MaxGroesse"/> Pixeln liegt.</exception>
    public static Cursor AusBild(BitmapSource bild, int hotspotX, int hotspotY)
    {
        ArgumentNullException.ThrowIfNull(bild);
        // Each side must be 1 to MaxGroesse pixels. A zero side would also leave the clamp below
        // with an upper bound of -1.
        if (bild.PixelWidth < 1 || bild.PixelWidth > MaxGroesse || bild.PixelHeight < 1 || bild.PixelHeight > MaxGroesse)
            throw new ArgumentOutOfRangeException(
                nameof(bild),
                $"Ein Cursor-Bild hat 1 bis {MaxGroesse} Pixel je Seite, nicht {bild.PixelWidth} × {bild.PixelHeight}.");
        // An out-of-range hotspot is clamped rather than rejected, so it always lies inside the
        // image. For example, (300, -5) on a 32 × 32 image becomes (31, 0).
        return new Cursor(bild, Math.Clamp(hotspotX, 0, bild.PixelWidth - 1), Math.Clamp(hotspotY, 0, bild.PixelHeight - 1));
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return Bild is not { } bild ? Art.ToString() : $"Bild {bild.PixelWidth} × {bild.PixelHeight} ({HotspotX}, {HotspotY})";
    }
}

namespace Wellavik.UI.Media;

/// <summary>Ein Lauf von Glyphen in einem Pinsel.</summary>
public sealed record GlyphenBefehl(Brush Pinsel, GlyphRun Lauf) : Zeichenbefehl;

public partial class DrawingContext
{
	/// <summary>Zeichnet den Glyphenlauf <paramref name="lauf"/> mit <paramref name="brush"/>.</summary>
	public void DrawGlyphRun(Brush? brush, GlyphRun? lauf)
	{
		if (brush is not null && lauf is not null)
		{
			Liste.Fuege(new GlyphenBefehl(brush, lauf));
		}
	}
}

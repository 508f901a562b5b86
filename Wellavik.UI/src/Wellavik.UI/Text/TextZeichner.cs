using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>
/// Zeichnet gesetzten Text: jede Zeile als <see cref="GlyphRun"/>s in einen <see cref="DrawingContext"/>. In einer
/// gespiegelten Aufnahme (<see cref="DrawingContext.Grundspiegelung"/>) wird jede Zeile an ihrer Mitte zurückgespiegelt,
/// damit die Schrift nicht seitenverkehrt erscheint.
/// </summary>
public static class TextZeichner
{
	/// <summary>Zeichnet das Layout mit einem Pinsel, seine linke obere Ecke bei <paramref name="ursprung"/>.</summary>
	public static void DrawTextLayout(DrawingContext dc, Brush? pinsel, TextLayout layout, Point ursprung = default)
	{
		ArgumentNullException.ThrowIfNull(dc);
		ArgumentNullException.ThrowIfNull(layout);
		if (pinsel is null) return;
		foreach (var zeile in layout.Zeilen)
		{
			bool gespiegelt = Spiegle(dc, ursprung.X + zeile.X, zeile.Breite);
			foreach (var lauf in zeile.Laeufe)
				Zeichne(dc, pinsel, lauf, new Point(ursprung.X + zeile.X + lauf.X, ursprung.Y + zeile.Grundlinie));
			if (gespiegelt) dc.Pop();
		}
	}

	/// <summary>
	/// Zeichnet das Layout mit einem Pinsel je <see cref="GlyphenLauf.Kennung"/>: der Lauf nimmt den Pinsel an dieser
	/// Stelle; ohne Pinsel dort bleibt er ungezeichnet.
	/// </summary>
	public static void DrawTextLayout(DrawingContext dc, ReadOnlySpan<Brush> pinsel, TextLayout layout, Point ursprung = default)
	{
		ArgumentNullException.ThrowIfNull(dc);
		ArgumentNullException.ThrowIfNull(layout);
		foreach (var zeile in layout.Zeilen)
		{
			bool gespiegelt = Spiegle(dc, ursprung.X + zeile.X, zeile.Breite);
			foreach (var lauf in zeile.Laeufe)
			{
				if ((uint)lauf.Kennung >= (uint)pinsel.Length || pinsel[lauf.Kennung] is not { } p) continue;
				Zeichne(dc, p, lauf, new Point(ursprung.X + zeile.X + lauf.X, ursprung.Y + zeile.Grundlinie));
			}
			if (gespiegelt) dc.Pop();
		}
	}

	/// <summary>Zeichnet einen Glyphenlauf, sein Ursprung auf der Grundlinie bei <paramref name="ursprung"/>.</summary>
	public static void DrawGlyphenLauf(DrawingContext dc, Brush? pinsel, GlyphenLauf lauf, Point ursprung)
	{
		ArgumentNullException.ThrowIfNull(dc);
		ArgumentNullException.ThrowIfNull(lauf);
		bool gespiegelt = Spiegle(dc, ursprung.X, lauf.Breite);
		Zeichne(dc, pinsel, lauf, ursprung);
		if (gespiegelt) dc.Pop();
	}

	private static void Zeichne(DrawingContext dc, Brush? pinsel, GlyphenLauf lauf, Point ursprung)
	{
		if (pinsel is null || lauf.Glyphen.Length == 0) return;
		dc.DrawGlyphRun(pinsel, new GlyphRun(lauf.Schrift, lauf.Groesse, ursprung, lauf.Glyphen, lauf.Positionen));
	}

	/// <summary>In einer gespiegelten Aufnahme: spiegelt die Fläche von <paramref name="links"/> über <paramref name="breite"/> an ihrer Mitte.</summary>
	private static bool Spiegle(DrawingContext dc, double links, double breite)
	{
		if (!dc.Grundspiegelung) return false;
		dc.PushTransform(new Matrix(-1, 0, 0, 1, 2 * links + breite, 0));
		return true;
	}
}

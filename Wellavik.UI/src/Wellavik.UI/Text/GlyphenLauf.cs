using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>
/// Ein Lauf von Glyphen einer Zeile in einer Schrift, Größe und <see cref="Kennung"/>, in Sichtreihenfolge von links.
/// Die <see cref="Positionen"/> sind auf den Ursprung des Laufs auf der Grundlinie bezogen.
/// </summary>
public sealed class GlyphenLauf
{
	internal GlyphenLauf(Schrift schrift, double groesse, int kennung, double x, double breite, int[] glyphen, Point[] positionen)
	{
		Schrift = schrift;
		Groesse = groesse;
		Kennung = kennung;
		X = x;
		Breite = breite;
		Glyphen = glyphen;
		Positionen = positionen;
	}

	/// <summary>Die Schrift der Glyphen.</summary>
	public Schrift Schrift { get; }

	/// <summary>Die Schriftgröße in px.</summary>
	public double Groesse { get; }

	/// <summary>Die <see cref="TextAbschnitt.Kennung"/> des Abschnitts, aus dem der Lauf stammt.</summary>
	public int Kennung { get; }

	/// <summary>Der linke Rand des Laufs, bezogen auf den Anfang der Zeile (<see cref="TextZeile.X"/>).</summary>
	public double X { get; }

	/// <summary>Die Breite des Laufs.</summary>
	public double Breite { get; }

	/// <summary>Die Glyphen.</summary>
	public int[] Glyphen { get; }

	/// <summary>Die Lage jeder Glyphe zum Ursprung des Laufs.</summary>
	public Point[] Positionen { get; }
}

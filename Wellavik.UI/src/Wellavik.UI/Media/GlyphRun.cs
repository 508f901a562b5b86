using Wellavik.UI.Text;

namespace Wellavik.UI.Media;

/// <summary>
/// Glyphen einer Schrift in einer Größe, an Lagen zu einem Ursprung auf der Grundlinie: was der Renderer mit den
/// Umrissen aus <see cref="Text.Schrift.Umriss"/> rastert. Ein Lauf kann mit <see cref="Setze"/> wiederverwendet werden.
/// </summary>
public sealed class GlyphRun
{
	private int[] _glyphen;
	private Point[] _positionen;

	/// <summary>Ein leerer Lauf mit Platz für <paramref name="kapazitaet"/> Glyphen.</summary>
	public GlyphRun(int kapazitaet)
	{
		_glyphen = new int[Math.Max(0, kapazitaet)];
		_positionen = new Point[_glyphen.Length];
	}

	/// <summary>Ein Lauf mit Kopien der Glyphen und ihrer Lagen.</summary>
	public GlyphRun(Schrift schrift, double groesse, Point ursprung, ReadOnlySpan<int> glyphen, ReadOnlySpan<Point> positionen)
		: this(glyphen.Length)
	{
		Setze(schrift, groesse, ursprung, glyphen, positionen);
	}

	/// <summary>Die Schrift der Glyphen; <see langword="null"/> bei einem noch nie gesetzten Lauf.</summary>
	public Schrift? Schrift { get; private set; }

	/// <summary>Die Schriftgröße in px.</summary>
	public double Groesse { get; private set; }

	/// <summary>Der Ursprung auf der Grundlinie, auf den sich die Lagen beziehen.</summary>
	public Point Ursprung { get; private set; }

	private int Anzahl { get; set; }

	/// <summary>Die Glyphen.</summary>
	public ReadOnlySpan<int> Glyphen => _glyphen.AsSpan(0, Anzahl);

	/// <summary>Die Lage jeder Glyphe zum <see cref="Ursprung"/>.</summary>
	public ReadOnlySpan<Point> Positionen => _positionen.AsSpan(0, Anzahl);

	/// <summary>Setzt den Lauf neu; Glyphen und Lagen werden kopiert, ohne Lage fehlender Glyphen gilt (0, 0).</summary>
	public void Setze(Schrift schrift, double groesse, Point ursprung, ReadOnlySpan<int> glyphen, ReadOnlySpan<Point> positionen)
	{
		ArgumentNullException.ThrowIfNull(schrift);
		if (_glyphen.Length < glyphen.Length)
		{
			_glyphen = new int[glyphen.Length];
			_positionen = new Point[glyphen.Length];
		}
		glyphen.CopyTo(_glyphen);
		int lagen = Math.Min(positionen.Length, glyphen.Length);
		positionen[..lagen].CopyTo(_positionen);
		_positionen.AsSpan(lagen, glyphen.Length - lagen).Clear();
		(Schrift, Groesse, Ursprung, Anzahl) = (schrift, groesse, ursprung, glyphen.Length);
	}
}

namespace Wellavik.UI.Media;

/// <summary>
/// Baut eine <see cref="PathGeometry"/> Befehl für Befehl; jeder Schritt gibt den Bauer
/// zurück. Ein Zeichenbefehl ohne offene Figur beginnt eine am Anfang der letzten
/// (oder bei 0,0).
/// </summary>
public sealed class PathBuilder
{
	private readonly PathGeometry _puffer = PathGeometry.EigenerPuffer(false, 4);
	private Point _start;
	private bool _offen;

	/// <summary>Beginnt eine neue Figur bei (<paramref name="x"/>, <paramref name="y"/>).</summary>
	public PathBuilder MoveTo(double x, double y)
	{
		_start = new Point(x, y);
		_puffer.Befehl(PathVerb.MoveTo, _start);
		_offen = true;
		return this;
	}

	/// <summary>Eine Strecke zum Punkt.</summary>
	public PathBuilder LineTo(double x, double y)
	{
		Beginne();
		_puffer.Befehl(PathVerb.LineTo, new Point(x, y));
		return this;
	}

	/// <summary>Eine kubische Kurve mit zwei Kontrollpunkten zum Endpunkt (<paramref name="x"/>, <paramref name="y"/>).</summary>
	public PathBuilder CubicTo(double x1, double y1, double x2, double y2, double x, double y)
	{
		Beginne();
		_puffer.Befehl(PathVerb.CubicTo, new Point(x1, y1), new Point(x2, y2), new Point(x, y));
		return this;
	}

	/// <summary>Schließt die offene Figur.</summary>
	public PathBuilder Close()
	{
		if (_offen)
		{
			_puffer.Befehl(PathVerb.Close);
			_offen = false;
		}
		return this;
	}

	/// <summary>Die Geometrie aus allem bisher Gebauten; der Bauer kann weiterbauen.</summary>
	public PathGeometry Build(FillRule fillRule = FillRule.NonZero)
		=> new(_puffer.Verbs.ToArray(), _puffer.Points.ToArray(), fillRule);

	private void Beginne()
	{
		if (!_offen)
		{
			_puffer.Befehl(PathVerb.MoveTo, _start);
			_offen = true;
		}
	}
}

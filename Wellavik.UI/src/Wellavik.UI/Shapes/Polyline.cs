/*
 * Turns a point collection into a single path figure: the first point starts it with MoveTo, each
 * later point adds a LineTo, and a subclass whose Geschlossen is true, such as Polygon, gets a
 * final Close step. A change to Points passes the old and new collections to Beobachte before the
 * rebuild. FillRule defaults to EvenOdd and is validated to EvenOdd or NonZero.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Die Punktfolge ohne Schlussstrecke; eine leere Folge zeichnet nichts.
/// </summary>
[AblageVorgabe("Points=\"0,40 50,0 100,40\" Stroke=\"Black\" StrokeThickness=\"2\"")]
public class Polyline : Shape
{
	public static readonly WellavikProperty<PointCollection> PointsProperty =
		WellavikProperty.Register<Polyline, PointCollection>(
			nameof(Points),
			new PropertyMetadata<PointCollection>(null)
			{
				Geaendert = static (o, alt, neu) => ((Polyline)o).PunkteGeaendert(alt, neu)
			});

	public static readonly WellavikProperty<FillRule> FillRuleProperty =
		WellavikProperty.Register<Polyline, FillRule>(
			nameof(FillRule),
			new PropertyMetadata<FillRule>(FillRule.EvenOdd)
			{
				Validierung = static w => w is FillRule.EvenOdd or FillRule.NonZero,
				Geaendert = static (o, _, _) => ((Polyline)o).GeometrieGeaendert()
			});

	public PointCollection Points
	{
		get
		{
			var wert = GetValue(PointsProperty);

			// Ohne örtlich gesetzten Wert eine eigene Folge anlegen und setzen.
			if (wert is null && HatZugriff && !TryReadLocalValue(PointsProperty, out _))
			{
				wert = new PointCollection();
				SetValue(PointsProperty, wert);
			}

			return wert;
		}
		set => SetValue(PointsProperty, value);
	}

	public FillRule FillRule
	{
		get => GetValue(FillRuleProperty);
		set => SetValue(FillRuleProperty, value);
	}

	private protected virtual bool Geschlossen => false;

	protected override PathGeometry DefiningGeometry
	{
		get
		{
			var punkte = GetValue(PointsProperty);

			if (punkte is null || punkte.Count <= 0)
			{
				return null;
			}

			// ToArray copies the points, so later edits to the collection do not reach this
			// geometry.
			var koordinaten = punkte.AsSpan().ToArray();
			var geschlossen = Geschlossen;
			// There is one step per point, plus one for Close when the figure is closed. For
			// example, three closed points give MoveTo, LineTo, LineTo, Close, which makes the
			// verb array one longer than the coordinate array.
			var schritte = new PathVerb[koordinaten.Length + (geschlossen ? 1 : 0)];

			Array.Fill(schritte, PathVerb.LineTo);

			schritte[0] = PathVerb.MoveTo;

			if (geschlossen)
			{
				schritte[^1] = PathVerb.Close;
			}

			return new PathGeometry(schritte, koordinaten, FillRule);
		}
	}

	private void PunkteGeaendert(PointCollection alt, PointCollection neu)
	{
		Beobachte(alt, neu);
		GeometrieGeaendert();
	}
}

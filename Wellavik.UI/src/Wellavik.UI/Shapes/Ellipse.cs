/*
 * Draws an ellipse inside the area that Flaeche derives from the final size, instead of through a
 * fixed DefiningGeometry. Stretch defaults to Fill for this type.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Die Ellipse, in die Fläche gestreckt, die ihr zugewiesen wird.
/// </summary>
[AblageVorgabe("Width=\"100\" Height=\"60\" Fill=\"#0078D4\"")]
public sealed class Ellipse : Shape
{
	static Ellipse()
	{
		StretchProperty.OverrideMetadata(typeof(Ellipse), Stretch.Fill);
	}

	protected override PathGeometry DefiningGeometry => null;

	private protected override Size MesseForm(Size verfuegbar, double d)
		=> MesseFlaeche(verfuegbar, d);

	private protected override PathGeometry BaueGerendert(Size endgroesse, double d)
	{
		if (Flaeche(endgroesse, d) is not Rect flaeche)
		{
			return null;
		}

		// The center is the area's midpoint and the radii are half its sides; a 100×60 area at
		// (0,0) gives center (50,30) and radii 50 and 30.
		return Pruefe(PathGeometry.Ellipse(
			new Point(flaeche.X + (flaeche.Width / 2), flaeche.Y + (flaeche.Height / 2)),
			flaeche.Width / 2,
			flaeche.Height / 2));
	}
}

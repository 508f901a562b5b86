using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Die Punktfolge mit ihrer Schlussstrecke von der letzten zur ersten Ecke.
/// </summary>
[AblageVorgabe("Points=\"0,40 50,0 100,40\" Fill=\"#0078D4\"")]
public sealed class Polygon : Polyline
{
	/// <summary>
	/// Always closed, adding the segment from the last point back to the first.
	/// </summary>
	private protected override bool Geschlossen => true;
}

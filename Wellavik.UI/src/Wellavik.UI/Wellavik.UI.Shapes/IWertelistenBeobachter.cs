namespace Wellavik.UI.Shapes;

/// <summary>
/// Wer einer <see cref="Media.PointCollection"/> oder <see cref="Media.DoubleCollection"/> folgt;
/// der Ruf kann von jedem Gong kommen, auf dem die Liste geändert wurde.
/// </summary>
public interface IWertelistenBeobachter
{
	/// <summary>Die Liste <paramref name="liste"/> hat sich geändert.</summary>
	void WertelisteGeaendert(object liste);
}

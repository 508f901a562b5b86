namespace Wellavik.UI.Controls;

/// <summary>Die Regeln einer Gruppe von Auswahlknöpfen, etwa der Segmente eines <see cref="SegmentedControl"/>.</summary>
internal static class Auswahlknopfgruppe
{
	/// <summary>Ob ein gedrückter Knopf gelöst werden darf: ohne Pflichtauswahl immer, sonst nur, wenn danach noch einer gedrückt bleibt.</summary>
	public static bool DarfAbwaehlen(bool auswahlErforderlich, int gewaehlt) => !auswahlErforderlich || gewaehlt > 1;
}

// Stand-in für die Eingabegeräte des Betriebssystems (Maus, Tastatur, Rad, Fensterrahmen): jede
// Zeile der Eingabe wird zu EingabeEreignissen für EingabeVerwaltung.Verarbeite. Das Format steht im
// README (Abschnitt „Kopflos starten“):
//   zeiger X Y | druecke X Y [links|rechts|mitte] | lasse X Y [links|rechts|mitte] | rad DX DY
//   taste NAME [strg] [alt] [umschalt] [win] | text TEXT | groesse B H | bild DATEI.svg | schliesse
//   pipette #RRGGBB (die Farbe, die die Pipette vom Bildschirm nimmt)
//   hinaus none|copy|move|link (was ein Ziel außerhalb des Fensters mit dem hinausgezogenen Inhalt tut)
//   leere Zeilen und Zeilen mit # am Anfang werden übersprungen.
using System.Globalization;
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Headless;

/// <summary>Liest eine Eingabezeile und gibt sie an das aktive Fenster des Host.</summary>
internal static class Eingabezeile
{
	/// <summary>Die Kennung der einen Maus.</summary>
	private const uint Maus = 1;

	/// <summary>Führt die Zeile aus.</summary>
	/// <returns>Ob die Zeile verstanden wurde; sonst steht der Grund in <paramref name="fehler"/>.</returns>
	public static bool Fuehre(HeadlessFensterHost host, string zeile, out string? fehler)
	{
		fehler = null;
		string[] teile = zeile.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
		if (teile.Length == 0 || teile[0].StartsWith('#'))
			return true;
		string rest = teile.Length > 1 ? teile[1] : "";
		string[] worte = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (host.Aktiv is not { } f)
		{
			fehler = "kein Fenster offen";
			return false;
		}
		long zeit = Dispatcher.Aktuell?.Uhr.Jetzt ?? 0;
		switch (teile[0])
		{
			case "zeiger" when Punkt(worte, out Point p):
				f.Zeigerlage = p;
				f.Sende(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, Maus, ZeigerArt.Maus, p, f.Zeigertasten, zeit: zeit));
				return true;
			case "druecke" or "lasse" when Punkt(worte, out Point p) && Zeigertaste(worte, out ZeigerTasten taste):
				bool gedrueckt = teile[0] == "druecke";
				f.Zeigerlage = p;
				f.Zeigertasten = gedrueckt ? f.Zeigertasten | taste : f.Zeigertasten & ~taste;
				f.Sende(EingabeEreignis.Zeiger(gedrueckt ? EingabeArt.ZeigerGedrueckt : EingabeArt.ZeigerLosgelassen,
					Maus, ZeigerArt.Maus, p, f.Zeigertasten, taste, zeit: zeit));
				return true;
			case "rad" when Punkt(worte, out Point d):
				f.Sende(EingabeEreignis.Rad(Maus, f.Zeigerlage, d.X, d.Y, zeit: zeit));
				return true;
			case "taste" when worte.Length > 0 && Enum.TryParse(worte[0], true, out Key key) && !int.TryParse(worte[0], out _)
				&& Modifikatoren(worte, out ModifierKeys mods):
				f.Sende(EingabeEreignis.Taste(true, key, mods, zeit: zeit));
				f.Sende(EingabeEreignis.Taste(false, key, mods, zeit: zeit));
				return true;
			case "text" when rest.Length > 0:
				foreach (Rune zeichen in rest.EnumerateRunes())
					f.Sende(EingabeEreignis.Text(zeichen, zeit: zeit));
				return true;
			case "groesse" when Punkt(worte, out Point g) && g.X > 0 && g.Y > 0:
				f.AendereGroesse(new Size(g.X, g.Y));
				return true;
			case "bild" when rest.Length > 0:
				f.Zeichne();
				f.SchreibeBild(rest.Trim());
				return true;
			case "schliesse" when worte.Length == 0:
				f.SchliesseVomNutzer();
				return true;
			case "pipette" when worte.Length == 1 && worte[0].Length == 7 && worte[0][0] == '#'
				&& uint.TryParse(worte[0].AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgb):
				host.Pipette.Farbe = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
				return true;
			case "hinaus" when worte.Length == 1 && Enum.TryParse(worte[0], true, out DragDropEffects wirkung)
				&& !int.TryParse(worte[0], out _) && wirkung != DragDropEffects.All:
				host.ZiehenHinaus.Wirkung = wirkung;
				return true;
		}
		fehler = "nicht verstanden";
		return false;
	}

	/// <summary>Die ersten zwei Worte als Zahlen.</summary>
	private static bool Punkt(string[] worte, out Point punkt)
	{
		punkt = default;
		if (worte.Length < 2
			|| !double.TryParse(worte[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
			|| !double.TryParse(worte[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
			|| !double.IsFinite(x) || !double.IsFinite(y))
			return false;
		punkt = new Point(x, y);
		return true;
	}

	/// <summary>Das dritte Wort als Zeigertaste; ohne es die linke.</summary>
	private static bool Zeigertaste(string[] worte, out ZeigerTasten taste)
	{
		taste = worte.Length < 3 ? ZeigerTasten.Links : worte[2] switch
		{
			"links" => ZeigerTasten.Links,
			"rechts" => ZeigerTasten.Rechts,
			"mitte" => ZeigerTasten.Mitte,
			_ => ZeigerTasten.Keine,
		};
		return taste != ZeigerTasten.Keine && worte.Length <= 3;
	}

	/// <summary>Die Worte nach dem Tastennamen als Zusatztasten.</summary>
	private static bool Modifikatoren(string[] worte, out ModifierKeys mods)
	{
		mods = ModifierKeys.None;
		for (int i = 1; i < worte.Length; i++)
		{
			ModifierKeys m = worte[i] switch
			{
				"strg" => ModifierKeys.Control,
				"alt" => ModifierKeys.Alt,
				"umschalt" => ModifierKeys.Shift,
				"win" => ModifierKeys.Windows,
				_ => ModifierKeys.None,
			};
			if (m == ModifierKeys.None)
				return false;
			mods |= m;
		}
		return true;
	}
}

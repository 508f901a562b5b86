// Stand-in für die Eingabegeräte des Betriebssystems (Maus, Tastatur, Rad, Fensterrahmen): jede
// Zeile der Eingabe wird zu EingabeEreignissen für EingabeVerwaltung.Verarbeite. Das Format steht im
// README (Abschnitt „Kopflos starten“):
//   zeiger X Y | druecke X Y [links|rechts|mitte] | lasse X Y [links|rechts|mitte] | rad DX DY
//   taste NAME | text TEXT | groesse B H | bild DATEI.svg | schliesse
//   (zeiger, druecke, lasse, rad und taste nehmen dahinter die Zusatztasten [strg] [alt] [umschalt] [win])
//   finger ID druecke|ziehe|lasse X Y (ein Finger auf dem Touchschirm)
//   komposition beginn|aenderung|ende [TEXT] (die Komposition eines Eingabesystems, IME)
//   sicher L O R U (Einzüge des sicheren Bereichs) | tastatur H (Höhe der Bildschirmtastatur, 0 = keine)
//   datei [PFAD …] (die nächste Antwort der Dateidialoge; ohne Pfad abgebrochen) | drucker an|aus
//   taskleiste klicke | taskleiste waehle TEXT (Klick auf das erste Symbol, Eintrag seines Menüs)
//   pipette #RRGGBB (die Farbe, die die Pipette vom Bildschirm nimmt)
//   hinaus none|copy|move|link (was ein Ziel außerhalb des Fensters mit dem hinausgezogenen Inhalt tut)
//   leere Zeilen und Zeilen mit # am Anfang werden übersprungen.
using System.Globalization;
using System.Text;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Headless;

/// <summary>Liest eine Eingabezeile und gibt sie an das aktive Fenster des Host.</summary>
internal static class Eingabezeile
{
	/// <summary>Die Kennung der einen Maus.</summary>
	private const uint Maus = 1;

	/// <summary>Die Kennung des Fingers 0; Finger N hat die Kennung <c>Finger + N</c>.</summary>
	private const uint Finger = 0x10000;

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
			case "zeiger" when Punkt(worte, out Point p) && Modifikatoren(worte, 2, out ModifierKeys mods):
				f.Zeigerlage = p;
				f.Sende(EingabeEreignis.Zeiger(EingabeArt.ZeigerBewegt, Maus, ZeigerArt.Maus, p, f.Zeigertasten, modifikatoren: mods, zeit: zeit));
				return true;
			case "druecke" or "lasse" when Punkt(worte, out Point p) && Zeigertaste(worte, out int weiter) is var taste
				&& Modifikatoren(worte, weiter, out ModifierKeys mods):
				bool gedrueckt = teile[0] == "druecke";
				f.Zeigerlage = p;
				f.Zeigertasten = gedrueckt ? f.Zeigertasten | taste : f.Zeigertasten & ~taste;
				f.Sende(EingabeEreignis.Zeiger(gedrueckt ? EingabeArt.ZeigerGedrueckt : EingabeArt.ZeigerLosgelassen,
					Maus, ZeigerArt.Maus, p, f.Zeigertasten, taste, mods, zeit));
				return true;
			case "rad" when Punkt(worte, out Point d) && Modifikatoren(worte, 2, out ModifierKeys mods):
				f.Sende(EingabeEreignis.Rad(Maus, f.Zeigerlage, d.X, d.Y, mods, zeit));
				return true;
			case "finger" when worte.Length == 4 && ushort.TryParse(worte[0], out ushort finger) && Punkt(worte[2..], out Point p)
				&& worte[1] is "druecke" or "ziehe" or "lasse":
				EingabeArt art = worte[1] switch { "druecke" => EingabeArt.ZeigerGedrueckt, "ziehe" => EingabeArt.ZeigerBewegt, _ => EingabeArt.ZeigerLosgelassen };
				f.Sende(EingabeEreignis.Zeiger(art, Finger + finger, ZeigerArt.Touch, p, art == EingabeArt.ZeigerLosgelassen ? ZeigerTasten.Keine : ZeigerTasten.Links,
					art == EingabeArt.ZeigerBewegt ? ZeigerTasten.Keine : ZeigerTasten.Links, zeit: zeit));
				return true;
			case "komposition" when worte.Length > 0 && worte[0] switch
			{
				"beginn" => EingabeArt.KompositionBeginn,
				"aenderung" => EingabeArt.KompositionAenderung,
				"ende" => EingabeArt.KompositionEnde,
				_ => (EingabeArt?)null,
			} is { } phase:
				string[] k = rest.Split(' ', 2);
				f.Sende(EingabeEreignis.Komposition(phase, k.Length > 1 ? k[1] : "", zeit: zeit));
				return true;
			case "sicher" when worte.Length == 4 && Punkt(worte, out Point lo) && Punkt(worte[2..], out Point ru):
				f.Wurzel.SichereZone = new Thickness(lo.X, lo.Y, ru.X, ru.Y);
				return true;
			case "tastatur" when worte.Length == 1 && double.TryParse(worte[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double hoehe):
				f.Wurzel.Tastatur = new Thickness(0, 0, 0, hoehe);
				return true;
			case "datei":
				host.Dateiauswahl.Antworten.Enqueue(worte);
				return true;
			case "drucker" when worte is ["an"] or ["aus"]:
				host.Druckdienst.KannDrucken = worte[0] == "an";
				return true;
			case "taskleiste" when host.Taskleiste.Symbole.Count == 0:
				fehler = "kein Symbol in der Taskleiste";
				return false;
			case "taskleiste" when worte is ["klicke"]:
				host.Taskleiste.Symbole[0].MeldeKlick();
				return true;
			case "taskleiste" when worte.Length > 1 && worte[0] == "waehle":
				if (Eintrag(NativesMenue.Aus(host.Taskleiste.Symbole[0].Menu), rest.Split(' ', 2)[1]) is not { } eintrag)
				{
					fehler = "kein solcher Eintrag im Menü des Symbols";
					return false;
				}
				eintrag.Waehle();
				return true;
			case "taste" when worte.Length > 0 && Enum.TryParse(worte[0], true, out Key key) && !int.TryParse(worte[0], out _)
				&& Modifikatoren(worte, 1, out ModifierKeys mods):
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

	/// <summary>Das dritte Wort als Zeigertaste; ist es keine, die linke. <paramref name="weiter"/> ist das Wort danach.</summary>
	private static ZeigerTasten Zeigertaste(string[] worte, out int weiter)
	{
		ZeigerTasten taste = worte.Length < 3 ? ZeigerTasten.Keine : worte[2] switch
		{
			"links" => ZeigerTasten.Links,
			"rechts" => ZeigerTasten.Rechts,
			"mitte" => ZeigerTasten.Mitte,
			_ => ZeigerTasten.Keine,
		};
		weiter = taste == ZeigerTasten.Keine ? 2 : 3;
		return taste == ZeigerTasten.Keine ? ZeigerTasten.Links : taste;
	}

	/// <summary>Die Worte ab <paramref name="ab"/> als Zusatztasten.</summary>
	private static bool Modifikatoren(string[] worte, int ab, out ModifierKeys mods)
	{
		mods = ModifierKeys.None;
		for (int i = ab; i < worte.Length; i++)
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

	/// <summary>Der erste Eintrag mit dem Klartext <paramref name="text"/>, auch in den Untermenüs.</summary>
	private static NativerMenueeintrag? Eintrag(IReadOnlyList<NativerMenueeintrag> eintraege, string text)
	{
		foreach (NativerMenueeintrag eintrag in eintraege)
		{
			if (!eintrag.IstTrenner && eintrag.Text == text)
				return eintrag;
			if (Eintrag(eintrag.Unter, text) is { } unter)
				return unter;
		}
		return null;
	}
}

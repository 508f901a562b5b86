using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Schließknopf des Chips, dessen Klickbereich nicht kleiner ist als die Zielgröße für Zeiger bzw. Finger.
/// </summary>
internal sealed class Schliessknopf : Button
{
	/// <summary>
	/// These are minimum hit sizes in layout units, for a mouse pointer and for a finger.
	/// </summary>
	private const double Maus  = 24;
	private const double Touch = 48;

	/// <summary>
	/// Schlichte Vorlage: eine durchsichtige Fläche um den Inhalt, damit der ganze Knopf Klicks nimmt.
	/// </summary>
	private static readonly ControlTemplate Schlicht = ControlTemplate.Fuer<Schliessknopf>(static (_, k) =>
	{
		// An alpha 0 brush keeps the surface invisible but still gives it a background across the
		// whole area.
		Border fläche = new Border
		{
			Background = new SolidColorBrush (Wellavik.UI.Media.Color.FromArgb (0, 0, 0, 0)),
			Child      = ContentControl.Darsteller (k),
		};
		k.Binde (fläche, Border.PaddingProperty, PaddingProperty);
		return fläche;
	});

	/// <summary>
	/// Der Chip, dem der Knopf gehört.
	/// </summary>
	public Chip Besitzer { get; set; }

	public Schliessknopf ()
	{
		// The button takes clicks but never takes focus or a Tab stop, so the keyboard stays with
		// the chip.
		Focusable            = false;
		IsTabStop            = false;
		Template             = Schlicht;
		Padding              = new Thickness (2);
		// Zero minimums keep the drawn size at 16 (a 12 icon plus 2 padding on each side). The
		// larger target comes from InZone instead.
		MinWidth = MinHeight = 0;
		VerticalAlignment    = VerticalAlignment.Center;
		Content              = new PathIcon { Data = Symbole.Schliessen, Width = 12, Height = 12 };
	}

	/// <inheritdoc />
	protected override AutomationPeer OnCreateAutomationPeer () => new SchliessknopfAutomationPeer (this);

	/// <summary>
	/// Der Klickbereich um die Mitte des Knopfs: mindestens 24 Einheiten unter dem Zeiger, 48 unter dem Finger.
	/// </summary>
	protected override bool HitTestCore (Wellavik.UI.Media.Point lokal) => InZone (lokal, EingabeVerwaltung.TrefferArt);

	private protected override bool ImKlickbereich (Wellavik.UI.Media.Point lokal, ZeigerArt art) => InZone (lokal, art);

	/// <summary>
	/// The zone is centred and may reach past Bounds. For a 16×16 button under a mouse, hw = 12 and
	/// mx = 8, so X counts from −4 to 20. Under a finger X runs from −16 to 32.
	/// </summary>
	private bool InZone (Wellavik.UI.Media.Point lokal, ZeigerArt art)
	{
		double dt = art == ZeigerArt.Touch ? Touch : Maus;
		double hw = Math.Max (Bounds.Width, dt) / 2;
		double hh = Math.Max (Bounds.Height, dt) / 2;
		double mx = Bounds.Width / 2, my = Bounds.Height / 2;
		return Math.Abs (lokal.X - mx) <= hw && Math.Abs (lokal.Y - my) <= hh;
	}
}

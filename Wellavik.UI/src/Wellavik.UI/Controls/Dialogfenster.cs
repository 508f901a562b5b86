using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>Dialogfenster, das Design und Schrift seines Besitzers übernimmt und dessen Designwechseln folgt.</summary>
internal abstract class Dialogfenster : Window
{
	public void UebernimmVon(Window besitzer)
	{
		// Set at once, because the subscription only reacts to later changes.
		Theme = besitzer.WirksamesTheme;
		var abo = besitzer.Abonniere(ThemeProperty, () => Theme = besitzer.WirksamesTheme);
		// An den Besitzer gebunden also auch daran abzuklinken, sonst sammelt er alle Dialoge seit Öffnen.
		Closed += (_, _) => abo.Dispose();
		// Nur lokal gesetzte Schriftwerte des Besitzers übernehmen.
		if (besitzer.TryReadLocalValue(TextElement.SchriftbibliothekProperty, out Schriftbibliothek? lib))
		{
			TextElement.SetSchriftbibliothek(this, lib);
		}
		if (besitzer.TryReadLocalValue(TextElement.FontFamilyProperty, out string? fam))
		{
			TextElement.SetFontFamily(this, fam);
		}
		if (besitzer.TryReadLocalValue(TextElement.FontSizeProperty, out double gr))
		{
			TextElement.SetFontSize(this, gr);
		}
	}

	/// <summary>Misst das erste Kind bei unbegrenzter Breite und höchstens 600 Höhe und setzt die Fenstergröße danach.</summary>
	public void Vermiss()
	{
		// Without a UIElement child, the window measures itself.
		UIElement kind = VisualChildrenCount > 0 && GetVisualChild(0) is UIElement g ? g : this;
		kind.Measure(new Size(double.PositiveInfinity, 600));
		var d = kind.DesiredSize;
		Width = Math.Ceiling(d.Width);
		// The height is capped at 600 even when the content wants more.
		Height = Math.Ceiling(Math.Min(d.Height, 600));
	}
}

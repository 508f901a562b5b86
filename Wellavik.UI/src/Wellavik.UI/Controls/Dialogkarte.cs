using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Karte mit der Breite eines Dialogs: zwischen Mindest- und Höchstbreite
/// aus dem Design, begrenzt durch den verfügbaren Platz.
/// </summary>
internal abstract class Dialogkarte : Control
{
	public static readonly WellavikProperty<bool> SchwebendProperty = WellavikProperty.Register<Dialogkarte, bool>(nameof(Schwebend), new(false));
	public bool Schwebend
	{
		get => GetValue(SchwebendProperty);
		set => SetValue(SchwebendProperty, value);
	}
	/// <summary>Ist es gesetzt, nimmt die Karte die ganze zulässige Breite statt der Wunschbreite ihres Inhalts.</summary>
	protected virtual bool FesteBreite => false;

	protected override global::Wellavik.UI.Media.Size MeasureOverride(global::Wellavik.UI.Media.Size verfuegbar)
	{
		var mindest = Grenze(ThemeMasse.DialogBreiteMin, 320);
		var bereich = Grenze(ThemeMasse.DialogBreiteMax, 548);
		// If the theme limits cross, the minimum wins.
		if (bereich < mindest)
		{
			bereich = mindest;
		}
		// Ein Besitzer, der nicht so breit ist, hat das Wort und kürzt nach unten.
		if (double.IsFinite(verfuegbar.Width) && verfuegbar.Width < bereich)
		{
			bereich = Math.Max(0, verfuegbar.Width);
			// The minimum is lowered too, because Math.Clamp throws when min exceeds max. Example:
			// available 300, limits 320 and 548 give 300 for both.
			mindest = Math.Min(mindest, bereich);
		}
		// Wunschbreite des Inhalts bei unbegrenzter Breite, eingeklemmt in die Grenzen.
		var breite = FesteBreite ? bereich : Math.Clamp(base.MeasureOverride(new global::Wellavik.UI.Media.Size(double.PositiveInfinity, verfuegbar.Height)).Width, mindest, bereich);
		// Measured again at the chosen width so the height reflects the narrower wrap.
		var maass = base.MeasureOverride(new global::Wellavik.UI.Media.Size(breite, verfuegbar.Height));
		return new global::Wellavik.UI.Media.Size(breite, maass.Height);
	}

	private double Grenze(RessourcenSchluessel<double> schluessel, double ersatz)
	{
		var wert = this.FindResource(schluessel, ersatz);
		// Falls back when the resource is missing, not finite, or not positive.
		return double.IsFinite(wert) && wert > 0 ? wert : ersatz;
	}
}

using Wellavik.UI.Controls;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Tests;

public class BasisControlsTests
{
	// ---- 05.13 Farbwahl: die Rechnung darunter ----

	[Fact]
	public void HSV_und_RGB_gehen_hin_und_zurueck()
	{
		var orange = Color.FromRgb(255, 128, 0);
		var hsv = HsvColor.FromColor(orange);

		Assert.Equal(30, hsv.H, 0);
		Assert.Equal((1d, 1d), (hsv.S, hsv.V));
		Assert.Equal(orange, hsv.ToColor());
	}

	[Fact]
	public void Farbrechnung_begrenzt_den_Kanal_und_behaelt_den_Farbton_bei_Schwarz_und_Grau()
	{
		var orange = Color.FromRgb(255, 128, 0);
		var hsv = HsvColor.FromColor(orange);

		var (farbe, stand) = Farbrechnung.Setze(orange, hsv, ColorComponent.Hue, 400);
		Assert.Equal(359, stand.H);
		Assert.Equal(Color.FromRgb(255, 0, 4), farbe);

		var (schwarz, schwarzStand) = Farbrechnung.Setze(orange, hsv, ColorComponent.Red, 0);
		Assert.Equal(Color.FromRgb(0, 128, 0), schwarz);
		Assert.Equal(120, schwarzStand.H, 0);
		Assert.Equal((hsv.H, hsv.S), (Farbrechnung.Mitgenommen(Color.FromRgb(0, 0, 0), hsv).H, Farbrechnung.Mitgenommen(Color.FromRgb(0, 0, 0), hsv).S));
		Assert.Equal(hsv.H, Farbrechnung.Mitgenommen(Color.FromRgb(90, 90, 90), hsv).H);
	}

	[Fact]
	public void Farbrechnung_schreibt_Hex_mit_und_ohne_Alpha()
	{
		Span<char> puffer = stackalloc char[9];
		var farbe = Color.FromArgb(0x80, 255, 128, 0);

		Assert.Equal("#FF8000", puffer[..Farbrechnung.Hex(farbe, puffer, false)].ToString());
		Assert.Equal("#80FF8000", puffer[..Farbrechnung.Hex(farbe, puffer, true)].ToString());
		Assert.Equal(0, Farbrechnung.Hex(farbe, puffer[..8], true));
	}

	[Fact]
	public void Farbnamen_nennt_Ton_Helligkeit_und_Grau_in_der_Sprache()
	{
		Assert.Equal("Orange", Farbnamen.Name(HsvColor.FromColor(Color.FromRgb(255, 128, 0)), "de"));
		Assert.Equal(["Hellblau", "Light blue", "Bleu clair", "Blu chiaro"],
			new[] { "de", "en", "fr", "it" }.Select(s => Farbnamen.Name(HsvColor.FromHsv(240, 0.3, 0.9), s)));
		Assert.Equal("Dunkelrot", Farbnamen.Name(HsvColor.FromHsv(350, 1, 0.3), "de"));
		Assert.Equal("Hellgrau", Farbnamen.Name(HsvColor.FromHsv(0, 0.05, 0.8), "de"));
	}
}

// Stand-in für die eingebetteten Systemansichten des Betriebssystems (Browser-Engine und Medienspieler
// hinter NativeControlHost): jeder Platzhalter bekommt eine Ansicht, die nur nachspielt und an den Bericht
// des Host meldet (BerichtendeWebAnsicht, BerichtendeMedienAnsicht).
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Headless;

/// <summary>Erzeugt die berichtenden Web- und Medienansichten der Fenster eines Host.</summary>
public sealed class BerichtendeSystemansichten(HeadlessFensterHost host) : IHostSystemansichten
{
	/// <summary>Die Dauer jeder geöffneten Mediendatei: der Stand-in liest die Datei nicht.</summary>
	public TimeSpan Mediendauer { get; set; } = TimeSpan.FromSeconds(1);

	/// <inheritdoc/>
	public ISystemansicht Erzeuge(Systemansichtsart art) => art switch
	{
		Systemansichtsart.Web => new BerichtendeWebAnsicht(host.Bericht),
		Systemansichtsart.Medien => new BerichtendeMedienAnsicht(host.Bericht, Mediendauer),
		_ => throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte Art der Systemansicht."),
	};
}

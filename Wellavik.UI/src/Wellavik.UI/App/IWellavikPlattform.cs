using Wellavik.UI.Controls;
using Wellavik.UI.Threading;

namespace Wellavik.UI.App;

/// <summary>
/// Die Plattform, auf der eine Anwendung läuft: sie zeigt die Fenster und liefert die Eingaben.
/// <see cref="WellavikApp.Starte(WellavikAnwendung)"/> nimmt die Plattform der Baugruppe
/// <c>Wellavik.UI.Headless</c>, die das Programm mitbringt.
/// </summary>
public interface IWellavikPlattform
{
	/// <summary>Der Host der Fenster.</summary>
	IFensterHost Fensterhost { get; }

	/// <summary>Das Hauptfenster ist gezeigt: ab hier liefert die Plattform ihre Eingaben an den <paramref name="dispatcher"/>.</summary>
	void Laufe(Dispatcher dispatcher);
}

using Wellavik.UI.App;
using Wellavik.UI.Controls;

namespace Beispiel;

/// <summary>Die Anwendung: ihr Hauptfenster zeigt einen Zähler. <c>Main</c> erzeugt der Kxaml-Generator.</summary>
public sealed class App : WellavikAnwendung
{
	protected override Window ErzeugeHauptfenster() => new Hauptfenster { DataContext = new Zaehler() };
}

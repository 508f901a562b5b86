using Wellavik.UI.Controls;

namespace Wellavik.UI.App;

/// <summary>
/// Die Grundlage einer Wellavik-Anwendung: sie erzeugt ihr Hauptfenster und hält die Ressourcen, die
/// alle ihre Fenster sehen. Der erzeugte Einstieg übergibt die einzige abgeleitete Klasse an
/// <see cref="WellavikApp.Starte(WellavikAnwendung)"/>; sie braucht dafür einen öffentlichen
/// Konstruktor ohne Parameter.
/// </summary>
public abstract class WellavikAnwendung
{
	/// <summary>Die Ressourcen der Anwendung, aus <c>&lt;App.Resources&gt;</c>; das Hauptfenster bindet sie ein.</summary>
	public ResourceDictionary Resources { get; } = new();

	/// <summary>Die Argumente der Befehlszeile, ohne den Namen des Programms.</summary>
	public IReadOnlyList<string> Argumente { get; internal set; } = [];

	/// <summary>Der Host, an dem die Fenster der Anwendung gezeigt werden; gesetzt vor <see cref="OnStart"/>.</summary>
	public IFensterHost Fensterhost { get; internal set; } = null!;

	/// <summary>Der Rückgabewert des Programms, sobald die Anwendung enden soll; sonst <see langword="null"/>.</summary>
	internal int? Ende { get; private set; }

	/// <summary>Läuft vor dem Erzeugen des Hauptfensters, etwa für <see cref="Anwendung.Einzelinstanz"/>;
	/// ruft sie <see cref="Beende"/>, entsteht kein Fenster.</summary>
	protected internal virtual void OnStart() { }

	/// <summary>Erzeugt das Hauptfenster, das der Start am <see cref="Fensterhost"/> zeigt; schließt es, endet die Anwendung.</summary>
	protected internal abstract Window ErzeugeHauptfenster();

	/// <summary>Beendet die Anwendung mit dem Rückgabewert <paramref name="code"/>, sobald die laufende Arbeit fertig ist.</summary>
	public void Beende(int code = 0)
	{
		Ende = code;
		// Ein fremder Thread weckt die wartende Schleife.
		Dispatcher?.Post(Threading.DispatcherPrioritaet.Eingabe, static () => { });
	}

	/// <summary>Der Dispatcher, auf dem die Anwendung läuft.</summary>
	internal Threading.Dispatcher? Dispatcher { get; set; }
}

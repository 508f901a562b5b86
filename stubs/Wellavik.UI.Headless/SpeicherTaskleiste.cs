// Stand-in für den Infobereich der Taskleiste des Betriebssystems: die gezeigten Symbole stehen nur
// in einer Liste im Speicher.
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Headless;

/// <summary>Der Taskleistendienst, der seine Symbole im Speicher hält.</summary>
public sealed class SpeicherTaskleiste : ITaskleistendienst
{
	private readonly List<TrayIcon> _symbole = [];

	/// <summary>Die gezeigten Symbole, in der Reihenfolge des ersten Zeigens.</summary>
	public IReadOnlyList<TrayIcon> Symbole => _symbole;

	/// <inheritdoc/>
	public bool KannSymbole => true;

	/// <inheritdoc/>
	public void Zeige(TrayIcon symbol)
	{
		if (!_symbole.Contains(symbol))
			_symbole.Add(symbol);
	}

	/// <inheritdoc/>
	public void Entferne(TrayIcon symbol) => _symbole.Remove(symbol);
}

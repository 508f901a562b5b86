// Stand-in für den Infobereich der Taskleiste des Betriebssystems: die gezeigten Symbole stehen nur
// in einer Liste im Speicher; gezeigt und entfernt wird gemeldet, mit den Einträgen des Menüs.
using Wellavik.UI.Dienste;

namespace Wellavik.UI.Headless;

/// <summary>Der Taskleistendienst, der seine Symbole im Speicher hält.</summary>
public sealed class SpeicherTaskleiste(Action<string> melde) : ITaskleistendienst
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
		melde($"taskleiste zeige {symbol.ToolTipText}: {string.Join(" | ", NativesMenue.Aus(symbol.Menu).Select(e => e.IstTrenner ? "-" : e.Text))}");
	}

	/// <inheritdoc/>
	public void Entferne(TrayIcon symbol)
	{
		if (_symbole.Remove(symbol))
			melde("taskleiste entferne " + symbol.ToolTipText);
	}
}

using System.ComponentModel;

namespace Beispiel;

/// <summary>Das Modell des Hauptfensters: wie oft geklickt wurde.</summary>
public sealed class Zaehler : INotifyPropertyChanged
{
	private int _anzahl;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>Die Zahl der Klicks.</summary>
	public int Anzahl => _anzahl;

	/// <summary>Der Text für die Anzeige.</summary>
	public string Text => _anzahl == 1 ? "1 Klick" : $"{_anzahl} Klicks";

	/// <summary>Zählt einen Klick.</summary>
	public void Erhoehe()
	{
		_anzahl++;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Anzahl)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
	}
}

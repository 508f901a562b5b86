namespace Wellavik.UI.Text;

/// <summary>Woher eine Schrift der <see cref="Schriftbibliothek"/> stammt.</summary>
public enum SchriftHerkunft : byte
{
	/// <summary>Aus den Schriftverzeichnissen des Systems.</summary>
	System,

	/// <summary>Im Programm eingebettet (Projektschrift); gewinnt bei sonst gleicher Eignung vor einer Systemschrift.</summary>
	Projekt,
}

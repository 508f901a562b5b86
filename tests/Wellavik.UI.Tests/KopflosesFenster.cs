using Wellavik.UI.Controls;
using Wellavik.UI.Headless;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Tests;

/// <summary>
/// Treibt Fenster durch den kopflosen Host, ohne die Schleife von <see cref="App.WellavikApp"/>: für die
/// Tests aller Teile. Legt auf dem Testthread einen Dispatcher mit einer <see cref="Handuhr"/> an; nach
/// jeder Eingabe wird die liegende Arbeit abgearbeitet, auch die Bilder.
/// </summary>
/// <example>
/// <code>
/// using KopflosesFenster k = new();
/// Window w = new() { Content = new Button { Content = "OK" } };
/// HeadlessFenster f = k.Zeige(w);
/// k.Zeile("druecke 10 10", "lasse 10 10");
/// DrawingList bild = k.Bild();
/// </code>
/// </example>
public sealed class KopflosesFenster : IDisposable
{
	/// <summary>Legt den Dispatcher dieses Threads mit einer Handuhr an.</summary>
	public KopflosesFenster()
	{
		Dispatcher = Dispatcher.Erzeuge();
		Dispatcher.Uhr = Uhr;
	}

	/// <summary>Der Dispatcher des Testthreads.</summary>
	public Dispatcher Dispatcher { get; }

	/// <summary>Die Uhr des Dispatchers; <see cref="Vor"/> rückt sie vor.</summary>
	public Handuhr Uhr { get; } = new();

	/// <summary>Der Host; unverständliche Zeilen landen in <see cref="Fehler"/>.</summary>
	public HeadlessFensterHost Host { get; } = new() { Fehler = new StringWriter(), Bericht = new StringWriter() };

	/// <summary>Was der Host über unverständliche Zeilen gemeldet hat.</summary>
	public string Fehler => Host.Fehler.ToString()!;

	/// <summary>Was die Stand-ins des Host berichtet haben.</summary>
	public string Bericht => Host.Bericht.ToString()!;

	/// <summary>Zeigt das Fenster am Host, zeichnet sein erstes Bild und liefert seine Verbindung.</summary>
	public HeadlessFenster Zeige(Window fenster)
	{
		fenster.Show(Host);
		Arbeite();
		return (HeadlessFenster)fenster.Verbindung!;
	}

	/// <summary>Führt Eingabezeilen am aktiven Fenster aus (Format im README) und arbeitet danach ab.</summary>
	public void Zeile(params string[] zeilen)
	{
		foreach (string zeile in zeilen)
		{
			Host.Fuehre(zeile);
			Arbeite();
		}
	}

	/// <summary>Rückt die Uhr vor, etwa für Animationen und Zeitgeber, und arbeitet ab.</summary>
	public void Vor(long ms)
	{
		Uhr.Vor(ms);
		Arbeite();
	}

	/// <summary>Arbeitet ab, bis nichts mehr liegt (höchstens 1000 Runden).</summary>
	public void Arbeite()
	{
		for (int i = 0; i < 1000 && Dispatcher.Anzahl > 0; i++)
			Dispatcher.Abarbeiten();
	}

	/// <summary>Zeichnet sofort ein Bild des aktiven Fensters.</summary>
	public DrawingList Bild() => (Host.Aktiv ?? throw new InvalidOperationException("Kein Fenster offen.")).Zeichne();

	/// <summary>Schließt alle Fenster und beendet den Dispatcher.</summary>
	public void Dispose()
	{
		try
		{
			Host.SchliesseAlle();
			Arbeite();
		}
		finally
		{
			Dispatcher.Dispose();
		}
	}
}

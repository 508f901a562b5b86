// Stand-in für die Plattform des Betriebssystems (Fenstersystem und Eingabegeräte): ein Host ohne
// Bildschirm. Die Fenster stehen im Speicher (HeadlessFensterHost), die Eingaben kommen als Zeilen
// von der Standardeingabe (siehe README, Abschnitt „Kopflos starten“), die Bilder gehen als SVG- und
// Textdateien hinaus (SvgSchreiber). Verweise werden nur aufgeschrieben (VerweisProtokoll), die Symbole
// der Taskleiste stehen im Speicher (SpeicherTaskleiste).
using Wellavik.UI.App;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Headless;

/// <summary>Die kopflose Plattform: Fenster im Speicher, Eingaben als Zeilen, Bilder als Dateien.</summary>
public sealed class HeadlessPlattform : IWellavikPlattform
{
	/// <summary>Die Umgebungsvariable mit der Datei, in die das letzte Bild des Hauptfensters beim Schließen geht.</summary>
	public const string BildVariable = "WELLAVIK_HEADLESS_BILD";

	private readonly TextReader _eingabe;

	/// <summary>Liest die Standardeingabe; das letzte Bild geht in die Datei aus <see cref="BildVariable"/>.</summary>
	public HeadlessPlattform() : this(Console.In, Environment.GetEnvironmentVariable(BildVariable)) { }

	/// <summary>Liest die Zeilen aus <paramref name="eingabe"/>; das letzte Bild des Hauptfensters geht nach <paramref name="letztesBild"/>.</summary>
	public HeadlessPlattform(TextReader eingabe, string? letztesBild = null)
	{
		_eingabe = eingabe;
		Host = new HeadlessFensterHost { LetztesBildDatei = string.IsNullOrEmpty(letztesBild) ? null : letztesBild };
	}

	/// <summary>Der Host mit den Fenstern im Speicher.</summary>
	public HeadlessFensterHost Host { get; }

	/// <inheritdoc/>
	public IFensterHost Fensterhost => Host;

	/// <summary>Die Adressen, die die Anwendung öffnen wollte (<see cref="Anwendung.VerweisOeffner"/>).</summary>
	public VerweisProtokoll Verweise => Host.Verweise;

	/// <summary>Die Symbole der Taskleiste (<see cref="TrayIcon.Dienst"/>).</summary>
	public SpeicherTaskleiste Taskleiste => Host.Taskleiste;

	/// <inheritdoc/>
	public void Laufe(Dispatcher dispatcher)
	{
		Anwendung.VerweisOeffner = Verweise.Oeffne;
		TrayIcon.Dienst = Taskleiste;
		Thread leser = new(() => Lies(dispatcher)) { IsBackground = true, Name = "Wellavik.UI.Headless Eingabe" };
		leser.Start();
	}

	/// <summary>
	/// Reicht jede Zeile an den Dispatcher und wartet, bis sie verarbeitet ist; die nächste Zeile kommt also
	/// erst, wenn die Anwendung mit der vorigen fertig ist. Am Ende der Eingabe schließen alle Fenster.
	/// </summary>
	private void Lies(Dispatcher dispatcher)
	{
		using CancellationTokenSource ende = new();
		Action<Dispatcher> beendet = d => { if (ReferenceEquals(d, dispatcher)) ende.Cancel(); };
		Dispatcher.DispatcherBeendet += beendet;
		using SemaphoreSlim fertig = new(0);
		try
		{
			int nummer = 0;
			for (string? zeile; (zeile = _eingabe.ReadLine()) is not null;)
			{
				int n = ++nummer;
				dispatcher.Post(DispatcherPrioritaet.Hintergrund, () =>
				{
					try { Host.Fuehre(zeile, n); }
					finally { fertig.Release(); }
				});
				fertig.Wait(ende.Token);
			}
			dispatcher.Post(DispatcherPrioritaet.Hintergrund, Host.SchliesseAlle);
		}
		catch (Exception ausnahme) when (ausnahme is OperationCanceledException or ObjectDisposedException)
		{
			// Die Anwendung ist vor dem Ende der Eingabe beendet.
		}
		finally
		{
			Dispatcher.DispatcherBeendet -= beendet;
		}
	}
}

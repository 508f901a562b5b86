using System.Reflection;
using Wellavik.UI.Controls;
using Wellavik.UI.Reaktiv;
using Wellavik.UI.Themes;
using Wellavik.UI.Threading;

namespace Wellavik.UI.App;

/// <summary>
/// Der Start einer Anwendung: der Dispatcher des aufrufenden Threads, das Hauptfenster am Host der
/// Plattform und die Schleife, die bis zum Schließen des Hauptfensters läuft.
/// </summary>
public static class WellavikApp
{
	/// <summary>Der Name der Baugruppe, deren <see cref="IWellavikPlattform"/> der Start ohne genannte Plattform nimmt.</summary>
	private const string Plattformbaugruppe = "Wellavik.UI.Headless";

	/// <summary>Startet die Anwendung auf der Plattform, die das Programm mitbringt: die Baugruppe
	/// <c>Wellavik.UI.Headless</c> mit ihrer Umsetzung von <see cref="IWellavikPlattform"/>.</summary>
	/// <returns>Der Rückgabewert des Programms: 0, der Wert aus <see cref="WellavikAnwendung.Beende"/>,
	/// oder 1, wenn eine Ausnahme unbehandelt blieb.</returns>
	public static int Starte(WellavikAnwendung anwendung)
	{
		Type typ = Assembly.Load(Plattformbaugruppe).GetTypes()
			.First(t => typeof(IWellavikPlattform).IsAssignableFrom(t) && !t.IsAbstract);
		return Starte(anwendung, (IWellavikPlattform)Activator.CreateInstance(typ)!);
	}

	/// <summary>Startet die Anwendung auf der Plattform <paramref name="plattform"/> und läuft, bis das Hauptfenster schließt.</summary>
	/// <returns>Der Rückgabewert des Programms: 0, der Wert aus <see cref="WellavikAnwendung.Beende"/>,
	/// oder 1, wenn eine Ausnahme unbehandelt blieb; sie ist über <see cref="Anwendung.UnhandledException"/> gemeldet.</returns>
	public static int Starte(WellavikAnwendung anwendung, IWellavikPlattform plattform)
	{
		ArgumentNullException.ThrowIfNull(anwendung);
		ArgumentNullException.ThrowIfNull(plattform);
		// Zuerst der Dispatcher: die Einzelinstanz übernimmt seinen Vermittlungsweg.
		Dispatcher dispatcher = Dispatcher.Erzeuge();
		anwendung.Dispatcher = dispatcher;
		int code;
		SignalArgs.Betrete();
		try
		{
			anwendung.Argumente = Environment.GetCommandLineArgs()[1..];
			anwendung.Fensterhost = plattform.Fensterhost;
			anwendung.OnStart();
			if (anwendung.Ende is null)
			{
				Window fenster = anwendung.ErzeugeHauptfenster();
				fenster.Resources.MergedDictionaries.Add(anwendung.Resources);
				// Ohne eigenes Theme gilt die Designsprache der Plattform oder die aus WELLAVIK_UI_THEME.
				fenster.Theme ??= ThemeAuswahl.Erzeuge(ThemeAuswahl.Erkenne(), dunkel: false);
				fenster.Closed += (_, _) => anwendung.Beende(anwendung.Ende ?? 0);
				fenster.Show(anwendung.Fensterhost);
				plattform.Laufe(dispatcher);
			}
			while (anwendung.Ende is null)
			{
				dispatcher.Abarbeiten();
				if (anwendung.Ende is null && dispatcher.Anzahl == 0)
					dispatcher.WarteAufArbeit();
			}
			code = anwendung.Ende.Value;
		}
		catch (Exception ausnahme)
		{
			// Aus dem Dispatcher kommt sie schon gemeldet, aus Start und Hauptfenster noch nicht.
			if (!SignalArgs.IstGemeldet(ausnahme))
				Anwendung.Melde(ausnahme);
			code = 1;
		}
		finally
		{
			SignalArgs.Verlasse();
			Anwendung.BeendeEinzelinstanz();
			anwendung.Dispatcher = null;
			dispatcher.Dispose();
		}
		return code;
	}
}

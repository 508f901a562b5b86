using System.Globalization;
using System.Text;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>
/// Treibt Fenster durch den kopflosen Host, ohne die Schleife von <see cref="App.WellavikApp"/>: für die
/// Tests aller Teile. Legt auf dem Testthread einen Dispatcher mit einer <see cref="Handuhr"/> an; nach
/// jeder Eingabe wird die liegende Arbeit abgearbeitet, auch die Bilder. Zeiger, Tasten und Text gehen als
/// Eingabezeilen an das aktive Fenster, wie sie ein Nutzer gibt.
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

	/// <summary>
	/// Die Millisekunden, die nach dem Zeigen und nach jeder Eingabe vergehen, ehe abgearbeitet wird, etwa 16 für
	/// ein Bild je Eingabe; bei 0 steht die Uhr, bis <see cref="Vor"/> sie rückt.
	/// </summary>
	public long Takt { get; init; }

	/// <summary>Der Host; unverständliche Zeilen landen in <see cref="Fehler"/>.</summary>
	public HeadlessFensterHost Host { get; } = new() { Fehler = new StringWriter(), Bericht = new StringWriter() };

	/// <summary>Was der Host über unverständliche Zeilen gemeldet hat.</summary>
	public string Fehler => Host.Fehler.ToString()!;

	/// <summary>Was die Stand-ins des Host berichtet haben.</summary>
	public string Bericht => Host.Bericht.ToString()!;

	/// <summary>Zeigt das Fenster am Host, lässt den <see cref="Takt"/> vergehen, zeichnet sein erstes Bild und liefert seine Verbindung.</summary>
	public HeadlessFenster Zeige(Window fenster)
	{
		fenster.Show(Host);
		Weiter();
		return (HeadlessFenster)fenster.Verbindung!;
	}

	/// <summary>Zeigt <paramref name="inhalt"/> in einem Fenster von <paramref name="breite"/> × <paramref name="hoehe"/>, wie <see cref="Zeige(Window)"/>.</summary>
	public HeadlessFenster Zeige(UIElement inhalt, double breite, double hoehe)
		=> Zeige(new Window { Width = breite, Height = hoehe, Content = inhalt });

	/// <summary>Führt Eingabezeilen am aktiven Fenster aus (Format im README); nach jeder vergeht der <see cref="Takt"/>, und es wird abgearbeitet.</summary>
	public void Zeile(params string[] zeilen)
	{
		foreach (string zeile in zeilen)
		{
			Host.Fuehre(zeile);
			Weiter();
		}
	}

	/// <summary>Wie <see cref="Zeile"/>, doch jede Zeile muss der Host verstehen, sonst schlägt der Test fehl.</summary>
	public void Eingabe(params string[] zeilen)
	{
		foreach (string zeile in zeilen)
		{
			Assert.True(Host.Fuehre(zeile), zeile);
			Weiter();
		}
	}

	/// <summary>Drückt die linke Zeigertaste bei <paramref name="lage"/> im Fenster, mit den Zusatztasten <paramref name="mods"/>.</summary>
	public void Druecke(Point lage, ModifierKeys mods = ModifierKeys.None) => Eingabe("druecke " + Worte(lage) + Zusatz(mods));

	/// <summary>Bewegt den Zeiger nach <paramref name="lage"/>; gedrückte Tasten bleiben gedrückt, so wird gezogen.</summary>
	public void Bewege(Point lage) => Eingabe("zeiger " + Worte(lage));

	/// <summary>Lässt die linke Zeigertaste bei <paramref name="lage"/> los, mit den Zusatztasten <paramref name="mods"/>.</summary>
	public void Lasse(Point lage, ModifierKeys mods = ModifierKeys.None) => Eingabe("lasse " + Worte(lage) + Zusatz(mods));

	/// <summary>Klickt mit der linken Zeigertaste bei <paramref name="lage"/> im Fenster.</summary>
	public void Klicke(Point lage, ModifierKeys mods = ModifierKeys.None)
	{
		Druecke(lage, mods);
		Lasse(lage, mods);
	}

	/// <summary>Klickt in die <see cref="Mitte"/> des Elements.</summary>
	public void Klicke(UIElement element, ModifierKeys mods = ModifierKeys.None) => Klicke(Mitte(element), mods);

	/// <summary>Drückt eine Taste mit den Zusatztasten <paramref name="mods"/>, etwa als Zeile <c>taste Down umschalt</c>.</summary>
	public void Taste(Key taste, ModifierKeys mods = ModifierKeys.None) => Eingabe("taste " + taste + Zusatz(mods));

	/// <summary>Tippt Zeichen für Zeichen, auch Leerzeichen; nach jedem wird abgearbeitet.</summary>
	public void Tippe(string text)
	{
		foreach (Rune zeichen in text.EnumerateRunes())
		{
			Aktiv.Sende(EingabeEreignis.Text(zeichen, zeit: Uhr.Jetzt));
			Weiter();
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
	public DrawingList Bild() => Aktiv.Zeichne();

	/// <summary>Die Stelle im Fenster bei den Anteilen <paramref name="x"/>/<paramref name="y"/> der Größe des Elements.</summary>
	public static Point Stelle(UIElement element, double x, double y)
		=> element.LokalZuWurzel.Transform(new Point(element.Bounds.Width * x, element.Bounds.Height * y));

	/// <summary>Die Mitte des Elements im Fenster.</summary>
	public static Point Mitte(UIElement element) => Stelle(element, 0.5, 0.5);

	/// <summary>Das erste Element vom Typ <typeparamref name="T"/> unter <paramref name="wurzel"/> (sie eingeschlossen), das <paramref name="passt"/>.</summary>
	public static T Finde<T>(Visual wurzel, Func<T, bool>? passt = null) where T : Visual
	{
		Stack<Visual> offen = new();
		offen.Push(wurzel);
		while (offen.Count > 0)
		{
			Visual v = offen.Pop();
			if (v is T treffer && (passt is null || passt(treffer)))
				return treffer;
			for (int i = v.VisualChildrenCount - 1; i >= 0; i--)
				offen.Push(v.GetVisualChild(i));
		}
		throw new InvalidOperationException($"Kein {typeof(T).Name} unter {wurzel}.");
	}

	/// <summary>Das aktive Fenster; es bekommt die Eingaben.</summary>
	private HeadlessFenster Aktiv => Host.Aktiv ?? throw new InvalidOperationException("Kein Fenster offen.");

	/// <summary>Lässt <see cref="Takt"/> Millisekunden vergehen und arbeitet ab.</summary>
	private void Weiter()
	{
		if (Takt > 0)
			Uhr.Vor(Takt);
		Arbeite();
	}

	/// <summary>Die Lage als zwei Worte einer Eingabezeile.</summary>
	private static string Worte(Point lage) => string.Create(CultureInfo.InvariantCulture, $"{lage.X} {lage.Y}");

	/// <summary>Die Zusatztasten als Worte am Ende einer Eingabezeile.</summary>
	private static string Zusatz(ModifierKeys mods)
		=> ((mods & ModifierKeys.Control) != 0 ? " strg" : "")
			+ ((mods & ModifierKeys.Alt) != 0 ? " alt" : "")
			+ ((mods & ModifierKeys.Shift) != 0 ? " umschalt" : "")
			+ ((mods & ModifierKeys.Windows) != 0 ? " win" : "");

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

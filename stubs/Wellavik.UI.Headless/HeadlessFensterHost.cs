// Stand-in für das Fenstersystem des Betriebssystems: die Fenster stehen nur im Speicher (Titel,
// Größe, Zustand, Besitzer, Sperre, aktiv, offen); ihre Eingaben kommen als Zeilen (Eingabezeile),
// ihre Bilder gehen als Dateien hinaus (SvgSchreiber). Ein Bildschirm wird nicht gebraucht. Solange ein
// Fenster offen ist, hängt an seinem Barrierebaum die Hilfstechnik (AutomationsProtokoll). Was die
// Stand-ins tun und welchen Mauszeiger ein Fenster verlangt, meldet der Host zeilenweise an Bericht.
using System.ComponentModel;
using Wellavik.UI.App;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Headless;

/// <summary>Der kopflose Fensterhost: jedes verbundene Fenster bekommt seine <see cref="Fensterwurzel"/> und bleibt im Speicher.</summary>
public sealed class HeadlessFensterHost : IFensterHost
{
	private readonly List<HeadlessFenster> _offen = [];
	private HeadlessFenster? _erstes;

	/// <summary>Legt die Dienste des Host an; sie melden an <see cref="Bericht"/>.</summary>
	public HeadlessFensterHost()
	{
		Action<string> melde = zeile => Bericht.WriteLine(zeile);
		Druckdienst = new(melde);
		ZiehenHinaus = new(melde);
		Automation = new(melde);
		Verweise = new(melde);
		Taskleiste = new(melde);
		Systemansichten = new(this);
	}

	/// <summary>Die Zwischenablage aller Fenster des Host.</summary>
	public SpeicherZwischenablage Zwischenablage { get; } = new();

	/// <summary>Die Dateiauswahl aller Fenster des Host.</summary>
	public SkriptDateiauswahl Dateiauswahl { get; } = new();

	/// <summary>Der Druckdienst aller Fenster des Host.</summary>
	public AufzeichnenderDruckdienst Druckdienst { get; }

	/// <summary>Die Pipette aller Fenster des Host.</summary>
	public SkriptPipette Pipette { get; } = new();

	/// <summary>Die eingebetteten Web- und Medienansichten aller Fenster des Host; sie melden an <see cref="Bericht"/>.</summary>
	public BerichtendeSystemansichten Systemansichten { get; }

	/// <summary>Das Hinausziehen aus allen Fenstern des Host.</summary>
	public AufzeichnendesHinausziehen ZiehenHinaus { get; }

	/// <summary>Die Hilfstechnik am Barrierebaum aller Fenster des Host.</summary>
	public AutomationsProtokoll Automation { get; }

	/// <summary>Die Adressen, die die Anwendung öffnen wollte (<see cref="Anwendung.VerweisOeffner"/>).</summary>
	public VerweisProtokoll Verweise { get; }

	/// <summary>Die Symbole der Taskleiste (<see cref="Dienste.TrayIcon.Dienst"/>).</summary>
	public SpeicherTaskleiste Taskleiste { get; }

	/// <summary>Die Datei, in die das letzte Bild des ersten Fensters beim Schließen geht; ohne sie keine.</summary>
	public string? LetztesBildDatei { get; init; }

	/// <summary>Wohin unverständliche Eingabezeilen gemeldet werden.</summary>
	public TextWriter Fehler { get; set; } = Console.Error;

	/// <summary>Wohin die Stand-ins melden, was geschehen ist (eine Zeile je Meldung).</summary>
	public TextWriter Bericht { get; set; } = Console.Out;

	/// <summary>Die offenen Fenster, in der Reihenfolge des Zeigens.</summary>
	public IReadOnlyList<HeadlessFenster> Fenster => _offen;

	/// <summary>Das aktive Fenster; es bekommt die Eingaben.</summary>
	public HeadlessFenster? Aktiv { get; private set; }

	/// <inheritdoc/>
	public IFensterVerbindung Verbinde(Window fenster)
	{
		HeadlessFenster verbindung = new(this, fenster);
		_erstes ??= verbindung;
		return verbindung;
	}

	/// <summary>Führt eine Eingabezeile am aktiven Fenster aus; eine unverständliche wird an <see cref="Fehler"/> gemeldet und übersprungen.</summary>
	/// <returns>Ob die Zeile verstanden wurde.</returns>
	public bool Fuehre(string zeile, int nummer = 0)
	{
		if (Eingabezeile.Fuehre(this, zeile, out string? fehler))
			return true;
		Fehler.WriteLine($"Eingabe{(nummer > 0 ? " Zeile " + nummer : "")}: {fehler} – übersprungen: {zeile}");
		return false;
	}

	/// <summary>Schließt alle offenen Fenster, wie am Ende der Eingabe.</summary>
	public void SchliesseAlle()
	{
		for (int i = _offen.Count - 1; i >= 0; i--)
		{
			if (i < _offen.Count)
				_offen[i].Schliesse();
		}
	}

	internal void Zeige(HeadlessFenster fenster)
	{
		_offen.Add(fenster);
		Aktiviere(fenster);
	}

	internal void Aktiviere(HeadlessFenster fenster)
	{
		if (ReferenceEquals(Aktiv, fenster))
			return;
		HeadlessFenster? vorher = Aktiv;
		Aktiv = fenster;
		vorher?.MeldeAktiv(false);
		fenster.MeldeAktiv(true);
	}

	internal void Entferne(HeadlessFenster fenster)
	{
		_offen.Remove(fenster);
		if (ReferenceEquals(Aktiv, fenster))
		{
			Aktiv = null;
			if (_offen.Count > 0)
				Aktiviere(_offen[^1]);
		}
		if (ReferenceEquals(fenster, _erstes) && LetztesBildDatei is { } datei && fenster.LetztesBild is not null)
			fenster.SchreibeBild(datei);
	}
}

/// <summary>Ein Fenster im Speicher: die Verbindung eines <see cref="Window"/> mit dem kopflosen Host.</summary>
public sealed class HeadlessFenster : IFensterVerbindung
{
	private readonly HeadlessFensterHost _host;
	private readonly Bildtakt _takt;

	internal HeadlessFenster(HeadlessFensterHost host, Window fenster)
	{
		_host = host;
		Fenster = fenster;
		Titel = fenster.Title;
		Groesse = new Size(double.IsNaN(fenster.Width) ? Window.StandardGroesse.Width : fenster.Width,
			double.IsNaN(fenster.Height) ? Window.StandardGroesse.Height : fenster.Height);
		Wurzel = new Fensterwurzel(fenster);
		Wurzel.Eingabe.Zwischenablage = host.Zwischenablage;
		Wurzel.Eingabe.Dateiauswahl = host.Dateiauswahl;
		Wurzel.Eingabe.Druckdienst = host.Druckdienst;
		Wurzel.Eingabe.Pipette = host.Pipette;
		Wurzel.Eingabe.Systemansichten = host.Systemansichten;
		Wurzel.Eingabe.ZiehenHinaus = host.ZiehenHinaus;
		Wurzel.Beobachter = host.Automation;
		_takt = new Bildtakt(Wurzel, () => Groesse, (bild, schmutz) =>
		{
			LetztesBild = bild;
			Schmutz = schmutz;
		});
		Wurzel.Eingabe.CursorGeaendert += cursor => host.Bericht.WriteLine("cursor " + cursor);
	}

	/// <summary>Das gezeigte Fenster.</summary>
	public Window Fenster { get; }

	/// <summary>Die Wurzel des Fensters mit seiner Eingabeverwaltung.</summary>
	public Fensterwurzel Wurzel { get; }

	/// <summary>Der Titel in der (gedachten) Titelzeile.</summary>
	public string Titel { get; private set; }

	/// <summary>Die Größe der Fensterfläche; 800×600, wenn das Fenster keine setzt.</summary>
	public Size Groesse { get; private set; }

	/// <summary>Der Zustand des Fensters.</summary>
	public WindowState Zustand { get; private set; }

	/// <summary>Das besitzende Fenster.</summary>
	public HeadlessFenster? Besitzer { get; private set; }

	/// <summary>Ob das Fenster für Eingaben gesperrt ist, etwa unter einem Dialog.</summary>
	public bool Gesperrt { get; private set; }

	/// <summary>Ob das Fenster gezeigt und nicht geschlossen ist.</summary>
	public bool Offen { get; private set; }

	/// <summary>Ob das Fenster aktiv ist.</summary>
	public bool Aktiv { get; private set; }

	/// <summary>Das zuletzt gezeichnete Bild.</summary>
	public DrawingList? LetztesBild { get; private set; }

	/// <summary>Der geänderte Bereich des zuletzt gezeichneten Bildes.</summary>
	public Rect Schmutz { get; private set; }

	/// <summary>Die Lage des Zeigers, zuletzt gemeldet.</summary>
	public Point Zeigerlage { get; internal set; }

	/// <summary>Die gedrückten Zeigertasten.</summary>
	public ZeigerTasten Zeigertasten { get; internal set; }

	/// <inheritdoc/>
	public event Action<Size>? GroesseGeaendert;

	/// <inheritdoc/>
	public event Action<WindowState>? ZustandGeaendert;

	/// <inheritdoc/>
	public event Action<bool>? AktivGeaendert;

	/// <inheritdoc/>
	public event Action<CancelEventArgs>? SchliessenAngefragt;

	/// <inheritdoc/>
	public event Action? Geschlossen;

	/// <inheritdoc/>
	public void SetzeTitel(string titel) => Titel = titel;

	/// <inheritdoc/>
	public void SetzeGroesse(Size groesse)
	{
		Groesse = groesse;
		_takt.Fordere();
	}

	/// <inheritdoc/>
	public void SetzeZustand(WindowState zustand)
	{
		Zustand = zustand;
		ZustandGeaendert?.Invoke(zustand);
	}

	/// <inheritdoc/>
	public void SetzeBesitzer(IFensterVerbindung? besitzer) => Besitzer = besitzer as HeadlessFenster;

	/// <inheritdoc/>
	public void Sperre(bool gesperrt) => Gesperrt = gesperrt;

	/// <inheritdoc/>
	public void Zeige()
	{
		Offen = true;
		AutomationBeobachtung.Zaehle(1);
		GroesseGeaendert?.Invoke(Groesse);
		_host.Zeige(this);
	}

	/// <inheritdoc/>
	public void Aktiviere()
	{
		if (Offen)
			_host.Aktiviere(this);
	}

	/// <inheritdoc/>
	public void Schliesse()
	{
		if (!Offen)
			return;
		Offen = false;
		AutomationBeobachtung.Zaehle(-1);
		_takt.Beende();
		_host.Entferne(this);
		Geschlossen?.Invoke();
	}

	/// <summary>Der Nutzer schließt das Fenster am Kreuz: <see cref="Window.Closing"/> kann es abbrechen.</summary>
	public void SchliesseVomNutzer()
	{
		CancelEventArgs e = new();
		SchliessenAngefragt?.Invoke(e);
		if (!e.Cancel)
			Schliesse();
	}

	/// <summary>Der Nutzer ändert die Größe des Fensters.</summary>
	public void AendereGroesse(Size groesse)
	{
		Groesse = groesse;
		GroesseGeaendert?.Invoke(groesse);
		_takt.Fordere();
	}

	/// <summary>Gibt ein Eingabeereignis an die Eingabeverwaltung; ein gesperrtes Fenster nimmt keines an.</summary>
	/// <returns>Ob das Ereignis verarbeitet wurde.</returns>
	public bool Sende(in EingabeEreignis e) => !Gesperrt && Wurzel.Eingabe.Verarbeite(in e);

	/// <summary>Zeichnet sofort ein Bild; es steht danach in <see cref="LetztesBild"/>.</summary>
	public DrawingList Zeichne()
	{
		_takt.Zeichne();
		return LetztesBild!;
	}

	/// <summary>Schreibt <see cref="LetztesBild"/> als SVG nach <paramref name="datei"/> und als Liste der Zeichenbefehle daneben (.txt).</summary>
	public void SchreibeBild(string datei)
	{
		if (LetztesBild is null)
			throw new InvalidOperationException("Das Fenster hat noch kein Bild gezeichnet.");
		SvgSchreiber.Schreibe(LetztesBild, Groesse, datei);
	}

	internal void MeldeAktiv(bool aktiv)
	{
		Aktiv = aktiv;
		AktivGeaendert?.Invoke(aktiv);
	}
}

// Stand-in für den Medienspieler des Betriebssystems (hinter MediaElement): öffnet nur lokale Dateien und
// liest nichts aus ihnen – dass es die Datei gibt, ist die ganze Prüfung –, jede hat die Dauer, die der Host
// vorgibt. Gespielt wird nach der Uhr des Dispatchers; Bild und Ton gibt es keine. Jeder Schritt geht als
// eine Zeile an den Bericht des Host.
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Headless;

/// <summary>Die Medienansicht, die nur die Zeit einer Wiedergabe nachspielt.</summary>
public sealed class BerichtendeMedienAnsicht(TextWriter bericht, TimeSpan dauer) : IMedienAnsicht
{
	private readonly Dispatcher _dispatcher = Dispatcher.Aktuell ?? throw new InvalidOperationException("Dieser Thread hat keinen Dispatcher.");
	private Uri? _oeffnet;
	private bool _offen;
	private TimeSpan _stand;
	private long _seit;
	private double _tempo = 1;

	private long Jetzt => _dispatcher.Uhr.Jetzt;

	/// <inheritdoc/>
	public bool Spielt { get; private set; }

	/// <inheritdoc/>
	public TimeSpan Position
	{
		get => Spielt ? TimeSpan.FromTicks(Math.Min(dauer.Ticks, _stand.Ticks + (long)((Jetzt - _seit) * _tempo * TimeSpan.TicksPerMillisecond))) : _stand;
		set
		{
			_stand = value;
			_seit = Jetzt;
			bericht.WriteLine($"Medien: springt zu {Ms(value)}");
		}
	}

	/// <inheritdoc/>
	public TimeSpan? Dauer => _offen ? dauer : null;

	/// <summary>Ton gibt es keinen.</summary>
	public double Lautstaerke { set { } }

	/// <summary>Ton gibt es keinen.</summary>
	public bool Stumm { set { } }

	/// <inheritdoc/>
	public double Tempo
	{
		set
		{
			_stand = Position;
			_seit = Jetzt;
			_tempo = value;
		}
	}

	/// <inheritdoc/>
	public bool Schleife { private get; set; }

	/// <summary>Ein Bild gibt es keines.</summary>
	public Medienfuellung Fuellung { set { } }

	/// <inheritdoc/>
	public event Action? Geoeffnet;

	/// <inheritdoc/>
	public event Action? Ende;

	/// <inheritdoc/>
	public event Action<string>? Fehler;

	/// <inheritdoc/>
	public void Oeffne(Uri quelle)
	{
		Spielt = _offen = false;
		_stand = TimeSpan.Zero;
		_oeffnet = quelle;
		bericht.WriteLine($"Medien: öffne {quelle}");
	}

	/// <inheritdoc/>
	public void Spiele()
	{
		if (!_offen || Spielt)
			return;
		if (_stand >= dauer)
			_stand = TimeSpan.Zero;
		_seit = Jetzt;
		Spielt = true;
		bericht.WriteLine($"Medien: spielt ab {Ms(_stand)}");
	}

	/// <inheritdoc/>
	public void Pausiere()
	{
		if (!Spielt)
			return;
		_stand = Position;
		Spielt = false;
		bericht.WriteLine($"Medien: pausiert bei {Ms(_stand)}");
	}

	/// <inheritdoc/>
	public void Stoppe()
	{
		Spielt = false;
		_stand = TimeSpan.Zero;
		bericht.WriteLine("Medien: gestoppt");
	}

	/// <summary>Öffnet die angefragte Datei, wenn es sie gibt, oder meldet das Ende der Wiedergabe.</summary>
	public void Pruefe()
	{
		if (_oeffnet is { } quelle)
		{
			_oeffnet = null;
			string? pfad = !quelle.IsAbsoluteUri ? quelle.OriginalString : quelle.IsFile ? quelle.LocalPath : null;
			if (pfad is null || !File.Exists(pfad))
			{
				string meldung = pfad is null ? $"Nur lokale Dateien werden geöffnet: {quelle}" : $"Die Datei fehlt: {pfad}";
				bericht.WriteLine($"Medien: Fehler – {meldung}");
				Fehler?.Invoke(meldung);
				return;
			}
			_offen = true;
			bericht.WriteLine($"Medien: geöffnet {quelle}, Dauer {Ms(dauer)}");
			Geoeffnet?.Invoke();
		}
		else if (Spielt && Position >= dauer)
		{
			_stand = Schleife ? TimeSpan.Zero : dauer;
			_seit = Jetzt;
			Spielt = Schleife;
			bericht.WriteLine(Schleife ? "Medien: von vorn" : $"Medien: Ende bei {Ms(dauer)}");
			if (!Schleife)
				Ende?.Invoke();
		}
	}

	/// <summary>Es gibt keinen Bildschirm, auf dem die Ansicht liegen könnte.</summary>
	public void SetzeLage(Rect lage, Rect sichtbar, bool zeigen) { }

	/// <inheritdoc/>
	public void Dispose()
	{
		Spielt = false;
		_oeffnet = null;
		bericht.WriteLine("Medien: geschlossen");
	}

	private static string Ms(TimeSpan zeit) => $"{(long)zeit.TotalMilliseconds} ms";
}

using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.App;

/// <summary>
/// Der Takt der Bilder eines Fensters: fordert die <see cref="Fensterwurzel"/> ein Bild oder ihre
/// Eingabeverwaltung einen Takt an, zeichnet er ein Bild unter <see cref="DispatcherPrioritaet.Rendern"/>
/// und gibt es dem Host; brauchen Animationen weitere Takte, folgt das nächste Bild nach
/// <see cref="TaktMs"/> Millisekunden.
/// </summary>
public sealed class Bildtakt
{
	/// <summary>Der Abstand der Bilder, solange Animationen laufen.</summary>
	private const int TaktMs = 16;

	private readonly Fensterwurzel _wurzel;
	private readonly Func<Size> _groesse;
	private readonly Action<DrawingList, Rect> _zeige;
	private readonly Dispatcher _dispatcher;
	private readonly DispatcherTimer _zeitgeber;
	private bool _angefordert;
	private bool _zeichnet;
	private bool _beendet;

	/// <summary>Beginnt den Takt der Wurzel <paramref name="wurzel"/> am Dispatcher dieses Threads.</summary>
	/// <param name="wurzel">Die Wurzel des Fensters.</param>
	/// <param name="groesse">Liefert die Größe der Fensterfläche.</param>
	/// <param name="zeige">Nimmt jedes fertige Bild mit seinem geänderten Bereich.</param>
	public Bildtakt(Fensterwurzel wurzel, Func<Size> groesse, Action<DrawingList, Rect> zeige)
	{
		ArgumentNullException.ThrowIfNull(wurzel);
		ArgumentNullException.ThrowIfNull(groesse);
		ArgumentNullException.ThrowIfNull(zeige);
		_wurzel = wurzel;
		_groesse = groesse;
		_zeige = zeige;
		_dispatcher = Dispatcher.Aktuell ?? throw new InvalidOperationException("Dieser Thread hat keinen Dispatcher.");
		_zeitgeber = new DispatcherTimer(_dispatcher) { Interval = TimeSpan.FromMilliseconds(TaktMs) };
		_zeitgeber.Tick += (_, _) => Fordere();
		wurzel.BildAngefordert += Fordere;
		wurzel.Eingabe.TaktAngefordert += Fordere;
		Fordere();
	}

	/// <summary>Reiht ein Bild ein, wenn noch keines eingereiht ist; eine Bitte während eines Bildes wartet auf den Takt.</summary>
	public void Fordere()
	{
		if (_angefordert || _beendet)
			return;
		if (_zeichnet)
		{
			_zeitgeber.Start();
			return;
		}
		_angefordert = true;
		_dispatcher.Post(DispatcherPrioritaet.Rendern, Zeichne);
	}

	/// <summary>Zeichnet sofort ein Bild und gibt es dem Host; nach <see cref="Beende"/> keines mehr.</summary>
	public void Zeichne()
	{
		if (_beendet)
			return;
		_angefordert = false;
		_zeitgeber.Stop();
		_zeichnet = true;
		try
		{
			var (bild, schmutz) = _wurzel.Bild(_dispatcher.Uhr.Jetzt, _groesse());
			_zeige(bild, schmutz);
			_wurzel.Eingabe.FuehreSystemansichtenNach();
		}
		finally
		{
			_zeichnet = false;
		}
		if (_wurzel.Eingabe.BrauchtTakt)
			_zeitgeber.Start();
	}

	/// <summary>Beendet den Takt, wenn das Fenster schließt, und trennt seine Systemansichten.</summary>
	public void Beende()
	{
		_wurzel.BildAngefordert -= Fordere;
		_wurzel.Eingabe.TaktAngefordert -= Fordere;
		_zeitgeber.Stop();
		_wurzel.Eingabe.TrenneSystemansichten();
		_beendet = true;
	}
}

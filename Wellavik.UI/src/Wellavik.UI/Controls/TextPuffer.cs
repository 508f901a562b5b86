using System.Globalization;

using Wellavik.UI.Controls.Text;
using Wellavik.UI.Threading;

using Undo = Wellavik.UI.Controls.AenderungsArt;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Inhalt eines Eingabefelds: Zeichen in einem einzigen Feld, die Auswahl aus Anker und Caret und
/// ein begrenztes Änderungsprotokoll für Rückgängig und Wiederholen.
/// </summary>
public sealed class TextPuffer
{
	/// <summary>
	/// Höchstlänge des Inhalts in Zeichen.
	/// </summary>
	public const int MaxLaenge = 16_777_216;

	/// <summary>Höchstzahl der im Änderungsprotokoll gehaltenen Zeichen.</summary>
	public const int MaxProtokoll = 1 << 20;

	/// <summary>
	/// Höchstwert für <see cref="RueckgaengigGrenze"/>.
	/// </summary>
	public const int MaxSchritte = 10_000;

	/// <summary>
	/// Legt den Puffer mit dem angegebenen Anfangstext an; die Kapazität beträgt mindestens sechzehn Zeichen.
	/// </summary>
	public TextPuffer(string? text = null)
	{
		_text = new char[Math.Clamp(text?.Length ?? 0, 16, MaxLaenge)];
		SetzeText(text);
	}

	private char[] _text;
	private char[] _protokoll = [];
	private Schritt[] _schritte = [];
	private int _protokollLaenge;
	private int _anzahl;
	private int _position;
	private int _grenze = 100;
	private long _verschoben;
	private long _segmente;
	private bool _offen;
    private int _maxLength;

	/// <summary>Länge in Zeichen (UTF-16).</summary>
    public int Laenge { get; private set; }

	/// <summary>Istinhalt ohne Kopie, gültig bis zur nächsten Änderung.</summary>
    public ReadOnlySpan<char> Text => _text.AsSpan(0, Laenge);

	/// <summary>Wird bei jeder Änderung des Inhalts erhöht.</summary>
	public long Version { get; private set; }

	public int Anker { get; private set; }

	public int Caret { get; private set; }

	public int AuswahlAnfang => Math.Min(Anker, Caret);

	public int AuswahlEnde => Math.Max(Anker, Caret);

	public bool HatAuswahl => Anker != Caret;

	/// <summary>Höchstlänge für Eingaben; 0 steht für <see cref="MaxLaenge"/>.</summary>
	public int MaxLength
	{
		get => _maxLength;
		set => _maxLength = Math.Clamp(value, 0, MaxLaenge);
	}

	/// <summary>Höchstzahl der Schritte im Protokoll; 0 schaltet das Protokoll ab.</summary>
	public int RueckgaengigGrenze
	{
		get => _grenze;
		set
		{
			_grenze = Math.Clamp(value, 0, MaxSchritte);
			if (_anzahl > _grenze)
			{
				VerwerfeWiederholen();
				EntferneAelteste(_anzahl - _grenze);
			}
		}
	}

	public bool KannRueckgaengig => _position > 0;

	public bool KannWiederholen => _position < _anzahl;

	/// <summary>
	/// Der Istinhalt als neue Zeichenkette.
	/// </summary>
	public override string ToString() => new(Text);

	/// <summary>
	/// Wird nach jeder Änderung mit Lage, entfernter und eingefügter Länge aufgerufen, wenn der neue
	/// Inhalt schon im Puffer steht.
	/// </summary>
	internal Action<int, int, int>? Getauscht { get; set; }

	/// <summary>Ersetzt den gesamten Istinhalt unprotokolliert und verwirft das Protokoll.</summary>
	public void SetzeText(ReadOnlySpan<char> text)
	{
		if (text.Length > MaxLaenge)
			text = text[..Ganz(text, MaxLaenge)];
		var zuvor = Laenge;
		Reserviere(text.Length);
		text.CopyTo(_text);
		Laenge = text.Length;
		// Ausgeschiedene Zeichen werden gelöscht, damit kein alter Inhalt im Feld bleibt.
		if (zuvor > Laenge)
			Array.Clear(_text, Laenge, zuvor - Laenge);
		Anker = Caret = 0; LeereProtokoll(); Version++;
		Getauscht?.Invoke(0, zuvor, Laenge);
	}

	/// <summary>Leert den Inhalt und verwirft das Protokoll.</summary>
	public void Leere()
	{
		Array.Clear(_text);
		LeereProtokoll();
		var zuvor = Laenge;
		Anker = Caret = Laenge = 0;
		Version++;
		Getauscht?.Invoke(0, zuvor, 0);
	}

	/// <summary>Setzt die Auswahl; die Indizes werden begrenzt und nie in ein Surrogatpaar gelegt.</summary>
	public void Waehle(int anker, int caret)
	{
		Anker = Ausgerichtet(anker); Caret = Ausgerichtet(caret);
		_offen = false;
	}

	/// <summary>
	/// Ersetzt die Auswahl durch <paramref name="neu"/> mit Eintrag im Änderungsprotokoll; was über die
	/// Höchstlänge ginge, wird an einer Textelementgrenze abgeschnitten.
	/// </summary>
	public bool Ersetze(ReadOnlySpan<char> neu, Undo art = Undo.Einfuegen)
	{
		var von = AuswahlAnfang; var bis = AuswahlEnde;
		var platz = (MaxLength > 0 ? MaxLength : MaxLaenge) - (Laenge - (bis - von));
		if (neu.Length > platz)
			neu = neu[..Gekuerzt(neu, Math.Max(0, platz))];
		if (neu.IsEmpty && von == bis) return false;

		// Liegt der Ersatztext im eigenen Feld, wird er vorher kopiert.
		char[]? kopie = null;
		if (neu.Overlaps(_text)) neu = kopie = neu.ToArray();
		try { Aendere(von, bis, neu, art); }
		finally { if (kopie is not null) Array.Clear(kopie); }
		return true;
	}

	/// <summary>
	/// Ersetzt den Bereich <paramref name="von"/>–<paramref name="bis"/> ohne Protokolleintrag; das Caret
	/// steht danach hinter dem neuen Text. Gibt die eingefügte Länge zurück.
	/// </summary>
	public int ErsetzeOhneProtokoll(int von, int bis, ReadOnlySpan<char> neu)
	{
		von = Ausgerichtet(von);
		bis = Math.Max(von, Ausgerichtet(bis));
		var platz = (MaxLength > 0 ? MaxLength : MaxLaenge) - (Laenge - (bis - von));
		if (neu.Length > platz)
			neu = neu[..Gekuerzt(neu, Math.Max(0, platz))];
		// Liegt der Ersatztext im eigenen Feld, wird er vorher kopiert.
		char[]? kopie = null;
		if (neu.Overlaps(_text)) neu = kopie = neu.ToArray();
		try { Tausche(von, bis, neu); }
		finally { if (kopie is not null) Array.Clear(kopie); }
		Anker = Caret = von + neu.Length;
		_offen = false;
		return neu.Length;
	}

	/// <summary>Löscht die Auswahl oder das Zeichen links des Carets, mit <paramref name="wort"/> das Wort davor.</summary>
	public bool LoescheRueckwaerts(bool wort = false)
	{
		if (HatAuswahl) return Ersetze([]);
		var bis = Caret;
		var von = wort ? VorigesWort(bis) : VorigeGrenze(bis);
		if (von == bis) return false;
		Aendere(von, bis, [], Undo.Loeschen, rueckwaerts: true);
		return true;
	}

	/// <summary>Löscht die Auswahl oder das Zeichen rechts des Carets, mit <paramref name="wort"/> bis zum nächsten Wort.</summary>
	public bool LoescheVorwaerts(bool wort = false)
	{
		if (HatAuswahl) return Ersetze([]);
		var von = Caret;
		var bis = wort ? NaechstesWort(von) : NaechsteGrenze(von);
		if (von == bis) return false;
		Aendere(von, bis, [], Undo.Loeschen);
		return true;
	}

	/// <summary>Nächste Textelementgrenze nach <paramref name="index"/>.</summary>
	public int NaechsteGrenze(int index) => Wortgrenzen.NaechsteGrenze(Text, index);

	/// <summary>Vorige Textelementgrenze vor <paramref name="index"/>.</summary>
	public int VorigeGrenze(int index) => Wortgrenzen.VorigeGrenze(Text, index, ref _segmente);

	/// <summary>
	/// Nächste Wortgrenze nach <paramref name="index"/>.
	/// </summary>
	public int NaechstesWort(int index) => Wortgrenzen.NaechstesWort(Text, index, ref _segmente);

	/// <summary>
	/// Vorige Wortgrenze vor <paramref name="index"/>.
	/// </summary>
	public int VorigesWort(int index) => Wortgrenzen.VorigesWort(Text, index, ref _segmente);

	/// <summary>Bereich des Wortes, das an <paramref name="index"/> liegt.</summary>
	public (int Anfang, int Ende) WortBei(int index) => Wortgrenzen.WortBei(Text, index, ref _segmente);

	/// <summary>Anfang der Zeile, in der <paramref name="index"/> liegt.</summary>
	public int ZeilenAnfang(int index)
	{
		index = Math.Clamp(index, 0, Laenge);
		return Text[..index].LastIndexOfAny(['\n', '\r']) + 1;
	}

	/// <summary>Ende der Zeile, in der <paramref name="index"/> liegt, vor dem Zeilenumbruch.</summary>
	public int ZeilenEnde(int index)
	{
		index = Math.Clamp(index, 0, Laenge);
		var eigen = Text[index..].IndexOfAny(['\n', '\r']);
		return eigen < 0 ? Laenge : index + eigen;
	}

	/// <summary>
	/// Schließt den laufenden Schritt: die nächste Änderung bekommt einen eigenen Protokolleintrag.
	/// </summary>
	public void SchliesseSchritt() => _offen = false;

	#region Rückgängigmachung
	/// <summary>Nimmt den letzten Schritt zurück.</summary>
	public bool Rueckgaengig()
	{
		if (!KannRueckgaengig) return false;
		var schritt = _schritte[--_position];
		Tausche(schritt.Lage, schritt.Lage + schritt.NeuLaenge, _protokoll.AsSpan(schritt.AltAb, schritt.AltLaenge));
		Anker = schritt.AnkerVor; Caret = schritt.CaretVor;
		_offen = false;
		return true;
	}

	/// <summary>Wendet den zuletzt zurückgenommenen Schritt wieder an.</summary>
	public bool Wiederholen()
	{
		if (!KannWiederholen) return false;
		var schritt = _schritte[_position++];
		Tausche(schritt.Lage, schritt.Lage + schritt.AltLaenge, _protokoll.AsSpan(schritt.NeuAb, schritt.NeuLaenge));
		Anker = Caret = schritt.Lage + schritt.NeuLaenge;
		_offen = false;
		return true;
	}

	/// <summary>Ändert den Bereich und protokolliert, sofern das Protokoll aktiv ist.</summary>
	private void Aendere(int von, int bis, ReadOnlySpan<char> neu, Undo art, bool rueckwaerts = false)
	{
		if (_grenze > 0) Protokolliere(von, bis, neu, art, rueckwaerts);
		Tausche(von, bis, neu);
		Anker = Caret = von + neu.Length;
	}

	private void Protokolliere(int von, int bis, ReadOnlySpan<char> neu, Undo art, bool rueckwaerts)
	{
		var alt = Text[von..bis];
		VerwerfeWiederholen();
		// Fortlaufendes Tippen oder Löschen wird an den offenen letzten Schritt angehängt.
		if (_offen && _anzahl > 0)
		{
			var letzter = _schritte[_anzahl - 1];
			if (letzter.Art == art)
				switch (art)
				{
					case Undo.Tippen when alt.IsEmpty &&
							von == letzter.Lage + letzter.NeuLaenge &&
							Platz(neu.Length):
						Haenge(neu);
						_schritte[_anzahl - 1].NeuLaenge += neu.Length;
						return;
					case Undo.Loeschen when neu.IsEmpty &&
							letzter.NeuLaenge == 0 && letzter.Rueckwaerts == rueckwaerts &&
							Platz(alt.Length):
						// Beim Rückwärtslöschen kommt der neue Teil vor den bisher gelöschten.
						if (rueckwaerts && bis == letzter.Lage)
						{
							Haenge(alt);
							var dort = _protokoll.AsSpan(letzter.AltAb,
								letzter.AltLaenge + alt.Length);
							dort[..letzter.AltLaenge].CopyTo(dort[alt.Length..]);
							alt.CopyTo(dort);
							_schritte[_anzahl - 1].Lage = von;
							_schritte[_anzahl - 1].AltLaenge += alt.Length;
							_schritte[_anzahl - 1].NeuAb =
								_schritte[_anzahl - 1].AltAb + _schritte[_anzahl - 1].AltLaenge;
							return;
						}
						if (!rueckwaerts && von == letzter.Lage)
						{
							Haenge(alt);
							_schritte[_anzahl - 1].AltLaenge += alt.Length;
							_schritte[_anzahl - 1].NeuAb =
								_schritte[_anzahl - 1].AltAb + _schritte[_anzahl - 1].AltLaenge;
							return;
						}
						break;
				}
		}

		// Ein Schritt, der allein schon zu groß ist, verwirft das ganze Protokoll.
		if ((long)alt.Length + neu.Length > MaxProtokoll)
		{
			LeereProtokoll();
			return;
		}
		var bedarf = alt.Length + neu.Length;
		// Die ältesten Schritte fallen nach Schrittzahl und nach Protokollgröße weg.
		var ersterBleibender = Math.Min(_anzahl, Math.Max(0, _anzahl - _grenze + 1));
		var ende = ersterBleibender == 0 ? 0 : SchrittEnde(ersterBleibender - 1);
		while (ersterBleibender < _anzahl && _protokollLaenge - ende + bedarf > MaxProtokoll)
			ende = SchrittEnde(ersterBleibender++);
		EntferneAelteste(ersterBleibender);
		if (_anzahl == _schritte.Length)
			Array.Resize(ref _schritte, Math.Max(8, _schritte.Length * 2));
		var eigener = new Schritt { Lage = von, AltAb = _protokollLaenge, AltLaenge = alt.Length,
			Art = art, Rueckwaerts = rueckwaerts, AnkerVor = Anker, CaretVor = Caret };
		Haenge(alt);
		eigener.NeuAb = _protokollLaenge;
		eigener.NeuLaenge = neu.Length;
		Haenge(neu);
		_schritte[_anzahl++] = eigener;
		_position = _anzahl;
		_offen = art is Undo.Tippen or Undo.Loeschen;
	}

	private bool Platz(int mehr) => _protokollLaenge + mehr <= MaxProtokoll;

	private void Haenge(ReadOnlySpan<char> zeichen)
	{
		if (_protokollLaenge + zeichen.Length > _protokoll.Length)
			Wachse(ref _protokoll, _protokollLaenge, _protokollLaenge + zeichen.Length);
		zeichen.CopyTo(_protokoll.AsSpan(_protokollLaenge));
		_protokollLaenge += zeichen.Length;
	}

	private int SchrittEnde(int i) => _schritte[i].NeuAb + _schritte[i].NeuLaenge;

	private void VerwerfeWiederholen()
	{
		if (_position >= _anzahl) return;
		var abbruch = _position == 0 ? 0 : SchrittEnde(_position - 1);
		Array.Clear(_protokoll, abbruch, _protokollLaenge - abbruch);
		_protokollLaenge = abbruch;
		_anzahl = _position;
	}

	// Entfernt die ältesten n Schritte und rückt das Protokoll und die übrigen Schritte nach vorn.
	private void EntferneAelteste(int n)
	{
		n = Math.Min(n, _anzahl);
		if (n <= 0) return;
		var grenze = SchrittEnde(n - 1);
		var rest = _protokollLaenge - grenze;
		_protokoll.AsSpan(grenze, rest).CopyTo(_protokoll);
		Array.Clear(_protokoll, rest, grenze);
		_protokollLaenge = rest;
		Array.Copy(_schritte, n, _schritte, 0, _anzahl - n);
		_anzahl -= n;
		_position = Math.Max(0, _position - n);
		for (var i = 0; i < _anzahl; i++) { _schritte[i].AltAb -= grenze; _schritte[i].NeuAb -= grenze; }
		_verschoben += rest + _anzahl;
		_offen = false;
	}

    private void LeereProtokoll()
	{
		Array.Clear(_protokoll);
		_protokollLaenge = _anzahl = _position = 0;
		_offen = false;
	}
	#endregion

	/// <summary>
	/// Ersetzt den Bereich im Feld ohne Protokoll, löscht frei gewordene Zeichen und meldet die Änderung.
	/// </summary>
	private void Tausche(int von, int bis, ReadOnlySpan<char> neu)
	{
		var zuvor = Laenge;
		var neuLaenge = Laenge - (bis - von) + neu.Length;
		Reserviere(neuLaenge);
		_text.AsSpan(bis, Laenge - bis).CopyTo(_text.AsSpan(von + neu.Length));
    	neu.CopyTo(_text.AsSpan(von));
		Laenge = neuLaenge;
		if (zuvor > neuLaenge) Array.Clear(_text, neuLaenge, zuvor - neuLaenge);
		Version++;
		// Erst nach der Änderung melden, damit <see cref="Text"/> schon den neuen Inhalt hat.
		Getauscht?.Invoke(von, bis - von, neu.Length);
	}

	private void Reserviere(int laenge)
	{
		if (laenge > _text.Length) Wachse(ref _text, Laenge, laenge);
	}

	private static void Wachse(ref char[] feld, int belegt, int bedarf)
	{
		var neu = new char[Math.Max(bedarf, Math.Max(16, feld.Length * 2))];
		feld.AsSpan(0, belegt).CopyTo(neu);
		// Das alte Feld wird gelöscht, damit kein Inhalt darin zurückbleibt.
		Array.Clear(feld);
		feld = neu;
	}

	// Ein Index zwischen den Hälften eines Surrogatpaars wird vor das Paar gelegt.
	private int Ausgerichtet(int index)
	{
		index = Math.Clamp(index, 0, Laenge);
		return index > 0 && index < Laenge &&
				char.IsLowSurrogate(_text[index]) && char.IsHighSurrogate(_text[index - 1])
			? index - 1 : index;
	}

	// Länge des längsten Anfangs aus ganzen Textelementen, der in max Zeichen passt.
	private static int Gekuerzt(ReadOnlySpan<char> text, int max)
	{
		int stelle = 0;
		while (stelle < max)
		{
			var naechste = Math.Max(1, StringInfo.GetNextTextElementLength(text[stelle..]));
			if (stelle + naechste > max) break;
			stelle += naechste;
		}
		return stelle;
	}

	/// <summary>Kürzt <paramref name="max"/> um eins, wenn sonst ein Surrogatpaar zerschnitten würde.</summary>
	private static int Ganz(ReadOnlySpan<char> text, int max)
		=> max > 0 && max < text.Length && char.IsHighSurrogate(text[max - 1])
			? max - 1 : max;

	private struct Schritt
	{
		public int Lage, AltAb, AltLaenge, NeuAb, NeuLaenge;
		public int AnkerVor, CaretVor;
		public Undo Art;
		public bool Rueckwaerts;
	}
}

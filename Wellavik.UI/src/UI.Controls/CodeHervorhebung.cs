/*
 * Caches, for each document line, the lexer state that line starts in, and recomputes those states
 * lazily up to a requested line. Geaendert shifts the cache after an edit and marks it stale.
 * ZustandVor and Abschnitte then refill it on demand, and a rescan stops early once a recomputed
 * state matches the stored one.
 */
namespace Wellavik.UI.Controls;

/// <summary>Hält den Lexerzustand am Ende jeder Zeile und serviert die Zeilen faul.</summary>
internal sealed class CodeHervorhebung
{
	/// <summary>
	/// Entry i is the state before line i. Entries below _gueltig are current, and from _pruefAb on
	/// a matching state ends the rescan.
	/// </summary>
	private readonly List<int> _zustaende = new() { 0 };
	private int _gueltig = 1;
	private int _pruefAb = int.MaxValue;
	private readonly List<CodeAbschnitt> _puffer = new();

	public ICodeSprache? Sprache { get; private set; }

	public void Setze(ICodeSprache? sprache, int zeilen)
	{
		Sprache = sprache;
		_zustaende.Clear();
		for (int i = 0; i < zeilen; i++)
		{
			_zustaende.Add(0);
		}
		_gueltig = 1;
		_pruefAb = int.MaxValue;
	}

	public void Geaendert(CodeDokument d, CodeAenderung a)
	{
		int erste = Math.Clamp(a.ErsteZeile, 0, Math.Max(0, _zustaende.Count - 1));
		int letzte = d.ZeileVon(a.Von + a.NeuLaenge);

		int[] alt = _zustaende.ToArray();
		bool keinePruefung = _gueltig >= alt.Length;
		int ab = Math.Max(_pruefAb, _gueltig);
		// A pending check point that lies beyond the edited line moves along with the inserted or
		// removed lines.
		int pruefAb = ab == int.MaxValue ? int.MaxValue : ab > erste ? ab + a.ZeilenDelta : ab;

		_zustaende.Clear();
		for (int i = 0; i < d.ZeilenAnzahl; i++)
		{
			int quelle = i - a.ZeilenDelta;
			_zustaende.Add(i <= erste ? (i < alt.Length ? alt[i] : 0) :
				quelle >= 0 && quelle < alt.Length ? alt[quelle] : 0);
		}

		_gueltig = Math.Min(_gueltig, erste + 1);
		_pruefAb = keinePruefung ? letzte + 1 : Math.Max(pruefAb, letzte + 1);
	}

	/// <summary>Lexerzustand vor einer Zeile; die Zeilen davor werden bei Bedarf zerlegt.</summary>
	public int ZustandVor(CodeDokument d, int zeile)
	{
		zeile = Math.Clamp(zeile, 0, d.ZeilenAnzahl - 1);
		if (Sprache is null)
		{
			return 0;
		}
		while (_gueltig <= zeile && _gueltig < _zustaende.Count)
		{
			int vorige = _gueltig - 1;
			_puffer.Clear();
			int nachher = Zerlege(d.Zeile(vorige), _zustaende[vorige], _puffer);
			// From the check point on, an unchanged end state means every later line lexes as
			// before, so the whole cache counts as current.
			if (_gueltig >= _pruefAb && _zustaende[_gueltig] == nachher)
			{
				_gueltig = _zustaende.Count;
				break;
			}
			_zustaende[_gueltig] = nachher;
			_gueltig++;
		}
		return _zustaende[zeile];
	}

	/// <summary>Die farbigen Abschnitte einer rohen Zeile; jedes Aufrufers eigene Liste.</summary>
	public void Abschnitte(CodeDokument d, int zeile, List<CodeAbschnitt> ziel)
	{
		ziel.Clear();
		if (Sprache is null)
		{
			return;
		}
		Zerlege(d.Zeile(zeile), ZustandVor(d, zeile), ziel);
	}

	private int Zerlege(ReadOnlySpan<char> zeile, int zustand, List<CodeAbschnitt> ziel)
	{
		int anfang = ziel.Count;
		try
		{
			int nachher = Sprache!.Zerlege(zeile, zustand, ziel);
			int ende = 0;
			for (int i = anfang; i < ziel.Count; i++)
			{
				CodeAbschnitt a = ziel[i];
				// Sections that overlap the previous one, are empty or run past the end of the
				// line are dropped.
				if (a.Anfang < ende || a.Laenge <= 0 || a.Anfang + a.Laenge > zeile.Length)
				{
					ziel.RemoveAt(i--);
					continue;
				}
				ende = a.Anfang + a.Laenge;
			}
			return nachher;
		}
		catch (Exception e) when (Anwendung.MeldeAusnahme(e))
		{
			ziel.RemoveRange(anfang, ziel.Count - anfang);
			return zustand;
		}
	}
}

public readonly record struct CodeAbschnitt(int Anfang, int Laenge, CodeArt Art);

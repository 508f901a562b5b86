namespace Wellavik.UI.Layout;

/// <summary>
/// Zeilenhöhen eines langen Stapelfelds. Für alle Zeilen gilt eine Grundhöhe.
/// Festgehalten werden nur die Zeilen, die von ihr abweichen, und die Bereiche
/// der bereits gemessenen Zeilen. Noch nicht gemessene Zeilen werden aus den
/// Abweichungen der gemessenen geschätzt.
/// </summary>
internal sealed class Zeilenhoehen
{
	/// <summary>
	/// Wie viele abweichende Zeilen höchstens festgehalten werden. Ist die
	/// Grenze erreicht, wird alles verworfen und neu begonnen.
	/// </summary>
	public const int MaxAbweichungen = 1_000_000;

	/// <summary>
	/// Wie viele gemessene Bereiche höchstens festgehalten werden. Ist die
	/// Grenze erreicht, wird alles verworfen und neu begonnen.
	/// </summary>
	public const int MaxBereiche = 4096;

	/// <summary>
	/// Höchster Wert, den <see cref="Oben"/> und <see cref="Gesamt"/>
	/// zurückgeben, in DIPs.
	/// </summary>
	public const double MaxHoehe = 1e15;

	private readonly List<int> _index = new();
	private readonly List<double> _abweichung = new();

	/// <summary>
	/// <c>_summe[k]</c> ist die Summe der Abweichungen der ersten k
	/// festgehaltenen Zeilen. Gültig sind die Stellen bis
	/// <see cref="_summeBis"/>.
	/// </summary>
	private readonly List<double> _summe = [0];
	private int _summeBis;
	private double _abweichungGesamt;

	/// <summary>
	/// Die gemessenen Bereiche <c>[Anfang, Ende)</c>, nach Anfang sortiert,
	/// nicht überlappend.
	/// </summary>
	private readonly List<(int Anfang, int Ende)> _bereiche = new();

	/// <summary>
	/// Wie viele Zeilen bereits gemessen sind.
	/// </summary>
	private long _gemessen;

	private int _anzahl;
	private double _grund = 1;

	/// <summary>
	/// Anzahl der Zeilen. Negative Werte werden zu Null. Jede Änderung
	/// verwirft alle festgehaltenen Höhen.
	/// </summary>
	public int Anzahl
	{
		get => _anzahl;
		set
		{
			value = Math.Max(value, 0);

			if (value == _anzahl)
			{
				return;
			}

			_anzahl = value;

			Leere();
		}
	}

	/// <summary>
	/// Grundhöhe einer Zeile ohne Abweichung (in DIPs). Nicht-endliche oder
	/// nicht positive Werte werden zu 1. Jede Änderung verwirft alle
	/// festgehaltenen Höhen.
	/// </summary>
	public double Grundhoehe
	{
		get => _grund;

		set
		{
			if (!double.IsFinite(value) || value <= 0)
			{
				value = 1;
			}

			if (value == _grund)
			{
				return;
			}

			_grund = value;
			Leere();
		}
	}

	/// <summary>
	/// Ob irgendeine Zeile von der Grundhöhe abweicht.
	/// </summary>
	public bool Ungleich => _index.Count > 0;

	/// <summary>
	/// Geschätzte Höhe einer noch nicht gemessenen Zeile: die Grundhöhe plus
	/// die mittlere Abweichung der gemessenen Zeilen.
	/// </summary>
	public double Schaetzung
	{
		get
		{
			if (_gemessen <= 0 || _abweichungGesamt == 0)
			{
				return _grund;
			}

			return _grund + (_abweichungGesamt / _gemessen);
		}
	}

	/// <summary>
	/// Verwirft alle festgehaltenen Höhen.
	/// </summary>
	public void Leere()
	{
		_index.Clear();
		_abweichung.Clear();
		_summe.Clear();
		_summe.Add(0);
		_summeBis = 0;
		_abweichungGesamt = 0;
		_bereiche.Clear();
		_gemessen = 0;
	}

	/// <summary>
	/// Hält die gemessene Höhe einer Zeile fest. Zeilen außerhalb der Anzahl
	/// werden übergangen. Negative und nicht-endliche Höhen werden zu Null.
	/// Entspricht die Höhe der Grundhöhe, wird die Zeile nur als gemessen
	/// vermerkt.
	/// </summary>
	public void Setze(int index, double hoehe)
	{
		if ((uint)index >= (uint)_anzahl)
		{
			return;
		}

		if (!double.IsFinite(hoehe) || hoehe <= 0)
		{
			hoehe = 0;
		}

		Gemessen(index);

		var abweichung = hoehe - _grund;
		var position = _index.BinarySearch(index);

		if (position >= 0)
		{
			var alt = _abweichung[position];

			if (alt == abweichung)
			{
				return;
			}

			_abweichungGesamt -= alt;

			if (abweichung == 0)
			{
				// Entspricht wieder der Grundhöhe: Eintrag entfernen.
				_index.RemoveAt(position);
				_abweichung.RemoveAt(position);

				if (_index.Count == 0)
				{
					_abweichungGesamt = 0;
				}
			}
			else
			{
				_abweichung[position] = abweichung;
				_abweichungGesamt += abweichung;
			}

			Verwerfe(position);
			return;
		}

		if (abweichung == 0)
		{
			// Grundhöhe und noch nicht festgehalten: kein Eintrag nötig.
			return;
		}

		if (_index.Count >= MaxAbweichungen)
		{
			// Kein Platz mehr für Abweichungen: alles verwerfen und mit
			// dieser Zeile neu beginnen.
			Leere();
			Gemessen(index);
		}

		position = ~_index.BinarySearch(index);

		_index.Insert(position, index);
		_abweichung.Insert(position, abweichung);
		_abweichungGesamt += abweichung;
		Verwerfe(position);
	}

	/// <summary>
	/// Höhe einer Zeile. Noch nicht gemessene Zeilen erhalten die
	/// <see cref="Schaetzung"/>.
	/// </summary>
	public double Hoehe(int index)
	{
		var position = _index.BinarySearch(index);

		if (position >= 0)
		{
			return _grund + _abweichung[position];
		}

		// Gemessene Zeilen ohne Abweichung haben die Grundhöhe.
		return IstGemessen(index) ? _grund : Schaetzung;
	}

	/// <summary>
	/// Obere Kante einer Zeile. Der Index wird auf <c>0</c> bis
	/// <see cref="Anzahl"/> beschränkt, das Ergebnis durch
	/// <see cref="MaxHoehe"/>.
	/// </summary>
	public double Oben(int index)
	{
		index = Math.Clamp(index, 0, _anzahl);

		var gesamt = index * _grund;

		// Noch nicht gemessene Zeilen zählen mit der Schätzung.
		if (_gemessen > 0 && _abweichungGesamt != 0)
		{
			gesamt += (index - GemesseneVor(index)) * (Schaetzung - _grund);
		}

		if (_index.Count > 0)
		{
			var position = _index.BinarySearch(index);

			gesamt += SummeVor(position >= 0 ? position : ~position);
		}

		return Math.Min(gesamt, MaxHoehe);
	}

	/// <summary>
	/// Gesamthöhe aller Zeilen.
	/// </summary>
	public double Gesamt => Oben(_anzahl);

	/// <summary>
	/// Index der Zeile, die die Scrollhöhe <paramref name="y"/> enthält;
	/// <c>-1</c> ohne Zeilen.
	/// </summary>
	public int IndexBei(double y)
	{
		if (_anzahl == 0)
		{
			return -1;
		}

		// Ohne Abweichungen direkt aus der Grundhöhe.
		if (!Ungleich)
		{
			return (int)Math.Clamp(Math.Floor(y / _grund), 0, _anzahl - 1);
		}

		// Größtes i mit Oben(i) <= y.
		var lo = 0;
		var hi = _anzahl - 1;

		while (lo < hi)
		{
			var mitte = (int)(((long)lo + hi + 1) / 2);

			if (Oben(mitte) <= y)
			{
				lo = mitte;
			}
			else
			{
				hi = mitte - 1;
			}
		}

		return lo;
	}

	/// <summary>
	/// Ob die Zeile bereits gemessen ist.
	/// </summary>
	private bool IstGemessen(int index) => BereichBei(index) >= 0;

	/// <summary>
	/// Stelle in <see cref="_bereiche"/>, deren Bereich die Zeile enthält,
	/// sonst <c>-1</c>.
	/// </summary>
	private int BereichBei(int index)
	{
		var lo = 0;
		var hi = _bereiche.Count - 1;

		while (lo <= hi)
		{
			var mitte = (lo + hi) >>> 1;

			var (anfang, ende) = _bereiche[mitte];

			if (index < anfang)
			{
				hi = mitte - 1;
			}
			else if (index >= ende)
			{
				lo = mitte + 1;
			}
			else
			{
				return mitte;
			}
		}

		return -1;
	}

	/// <summary>
	/// Anzahl der gemessenen Zeilen vor dem Index.
	/// </summary>
	private long GemesseneVor(int index)
	{
		long gemessen = 0;

		for (var i = 0; i < _bereiche.Count; i++)
		{
			var (anfang, ende) = _bereiche[i];

			if (anfang >= index)
			{
				break;
			}

			gemessen += Math.Min(ende, (long)index) - anfang;
		}

		return gemessen;
	}

	// == Gemessene Bereiche ==

	private void Gemessen(int index)
	{
		// Bereich suchen, der die Zeile enthält, sonst die Einfügestelle.
		int lo = 0, hi = _bereiche.Count - 1;

		while (lo <= hi)
		{
			var mitte = (lo + hi) >>> 1;

			var (anfang, ende) = _bereiche[mitte];

			if (index < anfang)
			{
				hi = mitte - 1;
			}
			else if (index >= ende)
			{
				lo = mitte + 1;
			}
			else
			{
				return; // schon gemessen
			}
		}

		var linksAnschl = lo > 0 && _bereiche[lo - 1].Ende == index;
		var rechtsAnschl = lo < _bereiche.Count && _bereiche[lo].Anfang == index + 1;

		_gemessen++;

		if (linksAnschl && rechtsAnschl)
		{
			_bereiche[lo - 1] = (_bereiche[lo - 1].Anfang, _bereiche[lo].Ende);
			_bereiche.RemoveAt(lo);
		}
		else if (linksAnschl)
		{
			_bereiche[lo - 1] = (_bereiche[lo - 1].Anfang, index + 1);
		}
		else if (rechtsAnschl)
		{
			_bereiche[lo] = (index, _bereiche[lo].Ende);
		}
		else if (_bereiche.Count >= MaxBereiche)
		{
			// Kein Platz mehr für weitere Bereiche: alles verwerfen und mit
			// dieser Zeile neu beginnen.
			Leere();
			_gemessen = 1;
			_bereiche.Add((index, index + 1));
		}
		else
		{
			_bereiche.Insert(lo, (index, index + 1));
		}
	}

	// == Summen der Abweichungen bis zur <n>-ten festgehaltenen Zeile ==

	private double SummeVor(int stelle)
	{
		while (_summeBis < stelle)
		{
			var wort = _summe[_summeBis] + _abweichung[_summeBis];
			_summeBis++;

			if (_summe.Count > _summeBis)
			{
				_summe[_summeBis] = wort;
			}
			else
			{
				_summe.Add(wort);
			}
		}

		return _summe[stelle];
	}

	private void Verwerfe(int stelle)
	{
		_summeBis = Math.Min(_summeBis, stelle);

		if (_summe.Count > _index.Count + 1)
		{
			_summe.RemoveRange(_index.Count + 1, _summe.Count - _index.Count - 1);
		}
	}
}

/*
 * Turns folded regions into sorted, merged ranges of hidden line indices. It then translates
 * between document lines and visible rows, where each hidden range collapses into the row of the
 * line just before it.
 */
namespace Wellavik.UI.Controls;

/// <summary>Ein gefalteter logischer Bereich in Zeilenindizes.</summary>
public readonly record struct CodeFaltbereich(int ErsteZeile, int LetzteZeile);

internal sealed class CodeVerborgen
{
	/// <summary>
	/// Inclusive hidden ranges, kept ascending and disjoint; ReiheVon, ZeileVon and the binary
	/// search in Suche rely on that order.
	/// </summary>
	private readonly List<(int Von, int Bis)> _bereiche = new();
	public bool Leer => _bereiche.Count == 0;

	public void Setze(IEnumerable<CodeFaltbereich> gefaltet)
	{
		_bereiche.Clear();
		foreach (CodeFaltbereich f in gefaltet.OrderBy(f => f.ErsteZeile))
		{
			int von = f.ErsteZeile + 1;
			int bis = f.LetzteZeile;
			if (bis < von)
			{
				continue;
			}
			// Overlapping or touching ranges merge, so hiding 3..5 and then 5..8 leaves the single
			// range 3..8.
			if (_bereiche.Count > 0 && von <= _bereiche[^1].Bis + 1)
			{
				if (bis > _bereiche[^1].Bis)
				{
					_bereiche[^1] = (_bereiche[^1].Von, bis);
				}
				continue;
			}
			_bereiche.Add((von, bis));
		}
	}

	public bool IstVerborgen(int zeile) => Suche(zeile) >= 0;

	public int Reihen(int zeilen)
	{
		int reihen = zeilen;
		foreach ((int von, int bis) in _bereiche)
		{
			reihen -= Math.Min(bis, zeilen - 1) - von + 1;
		}
		return Math.Max(1, reihen);
	}

	public int ReiheVon(int zeile)
	{
		int reihe = 0;
		foreach ((int von, int bis) in _bereiche)
		{
			if (von > zeile)
			{
				break;
			}
			reihe += Math.Min(bis, zeile) - von + 1;
			if (zeile <= bis)
			{
				return zeile - reihe;
			}
		}
		return zeile - reihe;
	}

	public int ZeileVon(int reihe)
	{
		int zeile = reihe;
		foreach ((int von, int bis) in _bereiche)
		{
			if (von > zeile)
			{
				break;
			}
			zeile += bis - von + 1;
		}
		return zeile;
	}

	private int Suche(int zeile)
	{
		int von = 0;
		int bis = _bereiche.Count - 1;
		while (von <= bis)
		{
			int mitte = (von + bis) / 2;
			(int anfang, int ende) = _bereiche[mitte];
			if (zeile < anfang)
			{
				bis = mitte - 1;
			}
			else if (zeile > ende)
			{
				von = mitte + 1;
			}
			else
			{
				return mitte;
			}
		}
		return -1;
	}
}

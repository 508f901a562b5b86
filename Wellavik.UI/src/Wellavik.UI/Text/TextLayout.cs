using Wellavik.UI.Controls.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Text;

/// <summary>
/// Ein gesetzter Text: seine Zeilen mit Glyphenläufen, Breite und Höhe, und die Abfragen der Texteingabe: Schreibmarke,
/// Zeichen unter einem Punkt, Auswahlflächen und Zeichengrenzen. Alle Lagen sind auf die linke obere Ecke bezogen.
/// </summary>
public sealed class TextLayout
{
	private readonly string _text;
	private readonly TextZeile[] _zeilen;
	// Je UTF-16-Zeichen: linker Rand, Breite und ob es von rechts nach links läuft.
	private readonly double[] _links;
	private readonly double[] _breiten;
	private readonly bool[] _rechtsNachLinks;

	internal TextLayout(string text, TextZeile[] zeilen, double[] links, double[] breiten, bool[] rechtsNachLinks, double breite, double hoehe)
	{
		_text = text;
		_zeilen = zeilen;
		_links = links;
		_breiten = breiten;
		_rechtsNachLinks = rechtsNachLinks;
		Breite = breite;
		Hoehe = hoehe;
	}

	/// <summary>Die Zeilen; mindestens eine, auch bei leerem Text.</summary>
	public IReadOnlyList<TextZeile> Zeilen => _zeilen;

	/// <summary>Die Breite der breitesten Zeile, ohne Leerraum am Zeilenende.</summary>
	public double Breite { get; }

	/// <summary>Die Höhe aller Zeilen.</summary>
	public double Hoehe { get; }

	/// <summary>Die Länge des Textes in UTF-16-Zeichen.</summary>
	public int Laenge => _text.Length;

	/// <summary>Die Zeile, in der die Stelle <paramref name="index"/> liegt; eine Stelle am Umbruch gehört zur folgenden Zeile.</summary>
	public int ZeileVon(int index)
	{
		index = Math.Clamp(index, 0, _text.Length);
		int lo = 0, hi = _zeilen.Length - 1;
		while (lo < hi)
		{
			int mitte = (lo + hi + 1) / 2;
			if (_zeilen[mitte].Anfang <= index) lo = mitte; else hi = mitte - 1;
		}
		return lo;
	}

	/// <summary>Die Schreibmarke vor dem Zeichen <paramref name="index"/>: ein Rechteck der Breite 0 über die Zeilenhöhe.</summary>
	public Rect Caret(int index)
	{
		index = Math.Clamp(index, 0, _text.Length);
		var zeile = _zeilen[ZeileVon(index)];
		return new Rect(CaretX(zeile, index), zeile.Oben, 0, zeile.Hoehe);
	}

	/// <summary>
	/// Die Stelle, an der die Schreibmarke einem Punkt am nächsten kommt: in der Zeile auf seiner Höhe (darüber die
	/// erste, darunter die letzte). Unendliche x-Werte wählen das sichtbare Zeilenende links oder rechts.
	/// </summary>
	public int IndexBei(Point punkt)
	{
		var zeile = _zeilen[ZeileBei(punkt.Y)];
		int beste = zeile.Anfang;
		double besterAbstand = double.PositiveInfinity;
		for (int i = zeile.Anfang; i <= zeile.CaretEnde; i++)
		{
			if (i > 0 && i < _text.Length && char.IsLowSurrogate(_text[i]) && char.IsHighSurrogate(_text[i - 1])) continue;
			double x = CaretX(zeile, i);
			double abstand = double.IsPositiveInfinity(punkt.X) ? -x : double.IsNegativeInfinity(punkt.X) ? x : Math.Abs(x - punkt.X);
			if (abstand < besterAbstand) (beste, besterAbstand) = (i, abstand);
		}
		return beste;
	}

	/// <summary>Das Zeichen, dessen Fläche den Punkt enthält, sonst -1.</summary>
	public int ZeichenBei(Point punkt)
	{
		if (punkt.Y < 0 || punkt.Y >= Hoehe) return -1;
		var zeile = _zeilen[ZeileBei(punkt.Y)];
		for (int i = zeile.Anfang; i < zeile.Anfang + zeile.Laenge; i++)
			if (_breiten[i] > 0 && punkt.X >= _links[i] && punkt.X < _links[i] + _breiten[i]) return i;
		return -1;
	}

	/// <summary>
	/// Legt die Flächen der Zeichen von <paramref name="von"/> bis vor <paramref name="bis"/> in <paramref name="ziel"/>:
	/// je Zeile die zusammenhängenden Stücke über die Zeilenhöhe.
	/// </summary>
	public void Auswahl(int von, int bis, List<Rect> ziel)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		if (von > bis) (von, bis) = (bis, von);
		von = Math.Clamp(von, 0, _text.Length);
		bis = Math.Clamp(bis, 0, _text.Length);
		if (von == bis) return;
		var stuecke = new List<(double Links, double Rechts)>();
		for (int z = ZeileVon(von); z < _zeilen.Length && _zeilen[z].Anfang < bis; z++)
		{
			var zeile = _zeilen[z];
			stuecke.Clear();
			int ende = Math.Min(bis, zeile.Anfang + zeile.Laenge);
			for (int i = Math.Max(von, zeile.Anfang); i < ende; i++)
				if (_breiten[i] > 0) stuecke.Add((_links[i], _links[i] + _breiten[i]));
			stuecke.Sort();
			for (int i = 0; i < stuecke.Count; i++)
			{
				var (links, rechts) = stuecke[i];
				while (i + 1 < stuecke.Count && stuecke[i + 1].Links <= rechts + 1e-6) rechts = Math.Max(rechts, stuecke[++i].Rechts);
				ziel.Add(new Rect(links, zeile.Oben, rechts - links, zeile.Hoehe));
			}
		}
	}

	/// <summary>Die nächste Grenze eines Schriftzeichens (Graphemgruppe) nach <paramref name="index"/>.</summary>
	public int NaechsteGrenze(int index) => Wortgrenzen.NaechsteGrenze(_text, index);

	/// <summary>Die vorige Grenze eines Schriftzeichens (Graphemgruppe) vor <paramref name="index"/>.</summary>
	public int VorigeGrenze(int index)
	{
		long gezaehlt = 0;
		return Wortgrenzen.VorigeGrenze(_text, index, ref gezaehlt);
	}

	/// <summary>Die Zeile auf der Höhe <paramref name="y"/>; darüber die erste, darunter die letzte.</summary>
	private int ZeileBei(double y)
	{
		for (int z = 0; z < _zeilen.Length; z++)
			if (y < _zeilen[z].Oben + _zeilen[z].Hoehe) return z;
		return _zeilen.Length - 1;
	}

	/// <summary>
	/// Die x-Lage der Schreibmarke vor <paramref name="index"/> in der Zeile: an der Vorderkante des Zeichens in seiner
	/// Laufrichtung, am Zeilenende an der Hinterkante des letzten.
	/// </summary>
	private double CaretX(TextZeile zeile, int index)
	{
		if (index < zeile.Anfang + zeile.Laenge)
			return _rechtsNachLinks[index] ? _links[index] + _breiten[index] : _links[index];
		if (index > zeile.Anfang)
		{
			int vor = index - 1;
			return _rechtsNachLinks[vor] ? _links[vor] : _links[vor] + _breiten[vor];
		}
		return zeile.X;
	}
}

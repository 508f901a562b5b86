namespace Wellavik.UI.Text;

/// <summary>Eine gesetzte Zeile eines <see cref="TextLayout"/>.</summary>
public sealed class TextZeile
{
	internal TextZeile(int anfang, int laenge, int caretEnde, double x, double oben, double hoehe, double grundlinie, double breite,
		bool rechtsNachLinks, IReadOnlyList<GlyphenLauf> laeufe)
	{
		Anfang = anfang;
		Laenge = laenge;
		CaretEnde = caretEnde;
		X = x;
		Oben = oben;
		Hoehe = hoehe;
		Grundlinie = grundlinie;
		Breite = breite;
		RechtsNachLinks = rechtsNachLinks;
		Laeufe = laeufe;
	}

	/// <summary>Die Stelle des ersten Zeichens im Text.</summary>
	public int Anfang { get; }

	/// <summary>Die Zahl der Zeichen, samt Leerraum und Zeilenumbruch am Ende.</summary>
	public int Laenge { get; }

	/// <summary>Die letzte Stelle, an der eine Schreibmarke in dieser Zeile stehen kann.</summary>
	internal int CaretEnde { get; }

	/// <summary>Der linke Rand des Zeileninhalts nach der Ausrichtung.</summary>
	public double X { get; }

	/// <summary>Die Oberkante der Zeile.</summary>
	public double Oben { get; }

	/// <summary>Die Höhe der Zeile.</summary>
	public double Hoehe { get; }

	/// <summary>Die Grundlinie, von der Oberkante des Layouts gemessen.</summary>
	public double Grundlinie { get; }

	/// <summary>Die Breite des Inhalts ohne Leerraum am Zeilenende.</summary>
	public double Breite { get; }

	/// <summary>Ob die Zeile von rechts nach links läuft (die Richtung ihres Absatzes).</summary>
	public bool RechtsNachLinks { get; }

	/// <summary>Die Glyphenläufe in Sichtreihenfolge von links.</summary>
	public IReadOnlyList<GlyphenLauf> Laeufe { get; }
}

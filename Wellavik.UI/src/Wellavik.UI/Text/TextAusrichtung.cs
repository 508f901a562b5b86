namespace Wellavik.UI.Text;

/// <summary>
/// Die waagerechte Ausrichtung der Zeilen eines Absatzes. Die Steuerelemente nennen dieselben Werte unter
/// mehreren Namen (deutsch, englisch, nach der Leserichtung); gleichbedeutende Namen tragen denselben Wert.
/// Die Reihenfolge ist fest: Eigenschaften begrenzen ihren Wert mit <c>&lt;=</c> auf einen Teil der Werte.
/// </summary>
public enum TextAusrichtung : byte
{
	/// <summary>Am Zeilenanfang der Leserichtung: links bei links-nach-rechts, rechts bei rechts-nach-links.</summary>
	Leading = 0,

	/// <summary>Wie <see cref="Leading"/>.</summary>
	Vorne = Leading,

	/// <summary>Wie <see cref="Leading"/>.</summary>
	Fuehrend = Leading,

	/// <summary>Wie <see cref="Leading"/>.</summary>
	Start = Leading,

	/// <summary>Wie <see cref="Leading"/>: links, bei rechts-nach-links gespiegelt nach rechts.</summary>
	RightOrReversed = Leading,

	/// <summary>Nach der Leserichtung des Systems, also wie <see cref="Leading"/>; als Zusatz ohne eigenen Wert.</summary>
	OsKonform = Leading,

	/// <summary>Zusatz ohne eigenen Wert: die Zeile bleibt in ihrer Fläche, die Ausrichtung ergibt der übrige Wert.</summary>
	Begrenzen = Leading,

	/// <summary>Immer am linken Rand.</summary>
	Links = 1,

	/// <summary>Wie <see cref="Links"/>.</summary>
	Left = Links,

	/// <summary>Mittig.</summary>
	Zentriert = 2,

	/// <summary>Wie <see cref="Zentriert"/>.</summary>
	Mitte = Zentriert,

	/// <summary>Wie <see cref="Zentriert"/>.</summary>
	Center = Zentriert,

	/// <summary>Immer am rechten Rand.</summary>
	Rechts = 3,

	/// <summary>Wie <see cref="Rechts"/>.</summary>
	Right = Rechts,

	/// <summary>Am Zeilenende der Leserichtung: rechts bei links-nach-rechts, links bei rechts-nach-links.</summary>
	Trailing = 4,

	/// <summary>Wie <see cref="Trailing"/>.</summary>
	Ende = Trailing,

	/// <summary>Wie <see cref="Trailing"/>: rechts, bei rechts-nach-links gespiegelt nach links.</summary>
	LeftOrReversed = Trailing,

	/// <summary>
	/// Blocksatz: umbrochene Zeilen füllen die Breite über ihre Leerzeichen; die letzte Zeile eines Absatzes steht
	/// wie <see cref="Leading"/>.
	/// </summary>
	Blocksatz = 5,

	/// <summary>Wie <see cref="Blocksatz"/>.</summary>
	Justiert = Blocksatz,

	/// <summary>Wie <see cref="Blocksatz"/>.</summary>
	Stretch = Blocksatz,
}

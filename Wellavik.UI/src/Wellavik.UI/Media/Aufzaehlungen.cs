namespace Wellavik.UI.Media;

/// <summary>Wie ein Inhalt seinen Platz füllt.</summary>
public enum Stretch
{
	/// <summary>In Originalgröße.</summary>
	None,

	/// <summary>Auf den Platz gezogen, ohne das Seitenverhältnis zu halten.</summary>
	Fill,

	/// <summary>So groß wie möglich im Platz, mit Seitenverhältnis.</summary>
	Uniform,

	/// <summary>Den Platz ganz deckend, mit Seitenverhältnis; der Überstand wird beschnitten.</summary>
	UniformToFill,
}

/// <summary>Welche Punkte zum Inneren eines Pfades gehören.</summary>
public enum FillRule
{
	/// <summary>Innen ist, was eine ungerade Zahl von Kanten umläuft.</summary>
	EvenOdd,

	/// <summary>Innen ist, was eine Umlaufzahl ungleich null hat.</summary>
	NonZero,
}

/// <summary>Das Ende einer Linie.</summary>
public enum PenLineCap
{
	Flat,
	Square,
	Round,
}

/// <summary>Die Ecke zwischen zwei Linienstücken.</summary>
public enum PenLineJoin
{
	Miter,
	Bevel,
	Round,
}

/// <summary>Wie ein Bild beim Vergrößern und Verkleinern abgetastet wird.</summary>
public enum BitmapScalingMode
{
	/// <summary>Die Wahl des Zeichners (glatt).</summary>
	Unspecified,

	/// <summary>Bildpunkte ohne Glättung.</summary>
	NearestNeighbor,
}

/// <summary>Ein Befehl eines Pfades; die Zahl der Punkte steht bei jedem Wert.</summary>
public enum PathVerb
{
	/// <summary>Beginnt eine Figur: ein Punkt.</summary>
	MoveTo,

	/// <summary>Gerade Strecke: ein Punkt.</summary>
	LineTo,

	/// <summary>Quadratische Bézierkurve: Kontroll- und Endpunkt.</summary>
	QuadraticTo,

	/// <summary>Kubische Bézierkurve: zwei Kontroll- und ein Endpunkt.</summary>
	CubicTo,

	/// <summary>Schließt die Figur: kein Punkt.</summary>
	Close,
}

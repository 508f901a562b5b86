namespace Wellavik.UI.Media;

/// <summary>
/// Ein aufgezeichneter Befehl einer <see cref="DrawingList"/>. Der Zeichner des Hosts liest die
/// Befehle der Reihe nach; jedes <c>Push…</c> gilt bis zu seinem <see cref="PopBefehl"/>.
/// </summary>
public abstract record Zeichenbefehl;

/// <summary>Ein Rechteck, gefüllt und/oder umrandet.</summary>
public sealed record RechteckBefehl(Brush? Fuellung, Pen? Stift, Rect Rechteck) : Zeichenbefehl;

/// <summary>Ein Rechteck mit elliptisch gerundeten Ecken.</summary>
public sealed record RundesRechteckBefehl(Brush? Fuellung, Pen? Stift, Rect Rechteck, double RadiusX, double RadiusY) : Zeichenbefehl;

/// <summary>Eine Ellipse um <see cref="Mitte"/>.</summary>
public sealed record EllipseBefehl(Brush? Fuellung, Pen? Stift, Point Mitte, double RadiusX, double RadiusY) : Zeichenbefehl;

/// <summary>Eine Strecke.</summary>
public sealed record LinieBefehl(Pen Stift, Point Von, Point Bis) : Zeichenbefehl;

/// <summary>Eine Geometrie, gefüllt nach ihrer Füllregel und/oder umrandet.</summary>
public sealed record GeometrieBefehl(Brush? Fuellung, Pen? Stift, PathGeometry Geometrie) : Zeichenbefehl;

/// <summary>Ein Bild, in das Rechteck gestreckt.</summary>
public sealed record BildBefehl(ImageSource Bild, Rect Rechteck, BitmapScalingMode Abtastung) : Zeichenbefehl;

/// <summary>Eine eingebettete Zeichnung, an dieser Stelle abgespielt.</summary>
public sealed record ZeichnungBefehl(DrawingList Zeichnung) : Zeichenbefehl;

/// <summary>Die folgenden Befehle unter der Matrix (vor der bisherigen angewandt).</summary>
public sealed record VerwandlungBefehl(Matrix Matrix) : Zeichenbefehl;

/// <summary>Die folgenden Befehle mit der Deckkraft multipliziert, als Gruppe.</summary>
public sealed record DeckkraftBefehl(double Deckkraft) : Zeichenbefehl;

/// <summary>Die folgenden Befehle auf die Geometrie beschnitten.</summary>
public sealed record BeschnittBefehl(PathGeometry Maske) : Zeichenbefehl;

/// <summary>Die folgenden Befehle auf das Rechteck beschnitten.</summary>
public sealed record RechteckBeschnittBefehl(Rect Rechteck) : Zeichenbefehl;

/// <summary>Beendet das letzte <c>Push…</c>.</summary>
public sealed record PopBefehl : Zeichenbefehl
{
	/// <summary>Der eine Befehl; er trägt nichts.</summary>
	public static PopBefehl Wert { get; } = new();
}

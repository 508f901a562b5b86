/*
 * Provides the symbols of the controls as path geometries, each parsed once from an SVG-style path
 * string into a get-only static property, so every call hands out the same instance. All
 * coordinates lie within 0 to 16 on the grid named by Raster. Several shapes share building
 * blocks, such as the ring of Info, Fehler and Frage, or the star outline of Stern, SternUmriss
 * and SternHalb. Cut-outs like inner rings and frames are drawn as subpaths running the opposite
 * way round from their outline. Static initializers run in textual order, so Alle, declared last,
 * reads properties that are already set.
 */
using Wellavik.UI.Media;


namespace Wellavik.UI.Controls;


// Die Symbole der eigenen Steuerungen als Pfaddaten.
// Die Symbole liegen auf einem gemeinsamen Raster von 16 Einheiten.
public static class Symbole
{
	// Raster und Bezugsrahmen der Formen.
	public const double Raster = 16.0D;


	/// <summary>
	/// A circle of radius 6.5 around (8,8), drawn as two half arcs from (8,1.5) to (8,14.5) and
	/// back, plus an inner circle of radius 5 whose arcs sweep the other way, leaving a ring 1.5
	/// units wide; Info, Fehler and Frage begin with the same two subpaths.
	/// </summary>
	private const string Ring = "M8 1.5A6.5 6.5 0 1 1 8 14.5A6.5 6.5 0 1 1 8 1.5Z M8 3A5 5 0 1 0 8 13A5 5 0 1 0 8 3Z";
	/// <summary>
	/// The outer ten-point star, followed by a smaller star inside it traced in the opposite order,
	/// so that only the band between them remains; SternUmriss holds the same path data.
	/// </summary>
	private const string SternRand = "M8 1.6L9.7 6.05L14.47 6.3L10.76 9.3L12 13.9L8 11.3L4 13.9L5.24 9.3L1.53 6.3L6.3 6.05Z M6.84 6.71L3.6 6.88L6.12 8.92L5.28 12.04L8 10.28L10.72 12.04L9.88 8.92L12.4 6.88L9.16 6.71L8 3.68Z";


	// Ob eine Form eine Richtung zeigt.
	public static bool HatRichtung(PathGeometry symbol)
	{
		// Null yields false. Otherwise the argument is compared with five of the properties below,
		// which return the instances created once when the class is initialized. ChevronOben and
		// ChevronUnten are not in the set; both are symmetric about the vertical line x = 8.
		return symbol is not null && (
			symbol == PfeilLinks || symbol == PfeilRechts || symbol == ChevronLinks || symbol == ChevronRechts || symbol == SternHalb);
	}


	// Der Haken.
	public static PathGeometry Haken { get; } = PathGeometry.Parse(
		"M2.3 8.6L3.4 7.5L6.2 10.3L12.6 3.9L13.7 5L6.2 12.5Z");

	// Das Kreuz zum Schliessen.
	public static PathGeometry Schliessen { get; } = PathGeometry.Parse(
		"M3.5 2.4L8 6.9L12.5 2.4L13.6 3.5L9.1 8L13.6 12.5L12.5 13.6L8 9.1L3.5 13.6L2.4 12.5L6.9 8L2.4 3.5Z");

	// Plus und Minus als Balken.
	public static PathGeometry Plus { get; } = PathGeometry.Parse(
		"M7.25 2h1.5v5.25H14v1.5H8.75V14h-1.5V8.75H2v-1.5h5.25Z");
	/// <summary>
	/// The bar spans x 2 to 14 and y 7.25 to 8.75, exactly the horizontal bar of Plus, so the two
	/// symbols line up when swapped.
	/// </summary>
	public static PathGeometry Minus { get; } = PathGeometry.Parse(
		"M2 7.25h12v1.5H2Z");

	/// <summary>
	/// An outer square from 2.5 to 13.5 and an inner square from 4 to 12, traced the other way
	/// round, leave a frame 1.5 units wide.
	/// </summary>
	public static PathGeometry Maximieren { get; } = PathGeometry.Parse(
		"M2.5 2.5H13.5V13.5H2.5Z M4 4V12H12V4Z");

	// Zwei gegeneinander versetzte Fenster, abgelesen wie das gleichnamige Symbol der Windows-Überschrift.
	public static PathGeometry Wiederherstellen { get; } = PathGeometry.Parse(
		"M5 2.5H13.5V11H12V4H5Z M2.5 5H11V13.5H2.5Z M4 6.5V12H9.5V6.5Z");

	/// <summary>
	/// The tip is at (8,4.4) with the inner notch 2.2 units lower at (8,6.6); the arms end at x 1.9
	/// and 14.1, mirror images about x = 8.
	/// </summary>
	public static PathGeometry ChevronOben { get; } = PathGeometry.Parse(
		"M8 4.4L14.1 10.5L13 11.6L8 6.6L3 11.6L1.9 10.5Z");
	/// <summary>
	/// ChevronOben mirrored about y = 8: every y becomes 16 − y, so the tip moves from 4.4 to 11.6.
	/// </summary>
	public static PathGeometry ChevronUnten { get; } = PathGeometry.Parse(
		"M8 11.6L1.9 5.5L3 4.4L8 9.4L13 4.4L14.1 5.5Z");
	/// <summary>
	/// The points of ChevronOben with x and y swapped, which puts the tip at (4.4,8).
	/// </summary>
	public static PathGeometry ChevronLinks { get; } = PathGeometry.Parse(
		"M4.4 8L10.5 1.9L11.6 3L6.6 8L11.6 13L10.5 14.1Z");
	/// <summary>
	/// ChevronLinks mirrored about x = 8: every x becomes 16 − x, so the tip moves to (11.6,8).
	/// </summary>
	public static PathGeometry ChevronRechts { get; } = PathGeometry.Parse(
		"M11.6 8L5.5 14.1L4.4 13L9.4 8L4.4 3L5.5 1.9Z");

	// Der Balkenpfeil für Richtung und Weiterführung.
	public static PathGeometry PfeilLinks { get; } = PathGeometry.Parse(
		"M2 8L7 3L8.06 4.06L4.87 7.25H14V8.75H4.87L8.06 11.94L7 13Z");
	/// <summary>
	/// PfeilLinks mirrored about x = 8; for example, the head point at x 2 becomes 14 and the shaft
	/// end at 4.87 becomes 11.13, while the shaft stays 1.5 high around y = 8.
	/// </summary>
	public static PathGeometry PfeilRechts { get; } = PathGeometry.Parse(
		"M14 8L9 13L7.94 11.94L11.13 8.75H2V7.25H11.13L7.94 4.06L9 3Z");


	// Die Lupe aus Ring und schräger Stange.
	public static PathGeometry Suche { get; } = PathGeometry.Parse(
		"M6.5 1.5A5 5 0 1 1 6.5 11.5A5 5 0 1 1 6.5 1.5Z M6.5 3A3.5 3.5 0 1 0 6.5 10A3.5 3.5 0 1 0 6.5 3Z M10.1 9.04L14.53 13.47L13.47 14.53L9.04 10.1Z");


	// Der Menüknopf: drei gleich breite Balken.
	public static PathGeometry Menue { get; } = PathGeometry.Parse(
		"M2 3.25h12v1.5H2Z M2 7.25h12v1.5H2Z M2 11.25h12v1.5H2Z");


	// Die Meldungsarten.
	public static PathGeometry Info { get; } = PathGeometry.Parse(
		"M8 1.5A6.5 6.5 0 1 1 8 14.5A6.5 6.5 0 1 1 8 1.5Z M8 3A5 5 0 1 0 8 13A5 5 0 1 0 8 3Z M8 4.1A0.9 0.9 0 1 1 8 5.9A0.9 0.9 0 1 1 8 4.1Z M7.25 7h1.5v4.5h-1.5Z");
	/// <summary>
	/// A triangle from the apex (8,1.5) to a base at y 14 between x 1 and 15, an inner triangle in
	/// the opposite order as the cut-out, then the exclamation bar and a dot of radius 0.8 centred
	/// at (8,11.4).
	/// </summary>
	public static PathGeometry Warnung { get; } = PathGeometry.Parse(
		"M8 1.5L15 14H1Z M8 4.6L3.6 12.5H12.4Z M7.3 6.5h1.4v3.5H7.3Z M8 10.6A0.8 0.8 0 1 1 8 12.2A0.8 0.8 0 1 1 8 10.6Z");
	/// <summary>
	/// The same ring as Ring, followed by two diagonal bars crossing at (8,8) and reaching from 4.5
	/// to 11.5 on both axes.
	/// </summary>
	public static PathGeometry Fehler { get; } = PathGeometry.Parse(
		"M8 1.5A6.5 6.5 0 1 1 8 14.5A6.5 6.5 0 1 1 8 1.5Z M8 3A5 5 0 1 0 8 13A5 5 0 1 0 8 3Z M5.6 4.5L8 6.9L10.4 4.5L11.5 5.6L9.1 8L11.5 10.4L10.4 11.5L8 9.1L5.6 11.5L4.5 10.4L6.9 8L4.5 5.6Z");
	/// <summary>
	/// The ring, followed by the hook of the question mark, built from arcs of radius 2.4 and 1.1
	/// joined by a cubic curve, a stem between x 7.25 and 8.75, and a dot of radius 0.8 at
	/// (8,11.7).
	/// </summary>
	public static PathGeometry Frage { get; } = PathGeometry.Parse(
		"M8 1.5A6.5 6.5 0 1 1 8 14.5A6.5 6.5 0 1 1 8 1.5Z M8 3A5 5 0 1 0 8 13A5 5 0 1 0 8 3Z M5.6 6.1A2.4 2.4 0 0 1 10.4 6.1C10.4 7.9 8.75 8.3 8.75 9.5V9.9H7.25V9.1C7.25 7.8 9.1 7.6 9.1 6.1A1.1 1.1 0 0 0 6.9 6.1Z M8 10.9A0.8 0.8 0 1 1 8 12.5A0.8 0.8 0 1 1 8 10.9Z");
	/// <summary>
	/// An outer shield from the top point (8,1) curving down to (8,15), an inner shield inset to x
	/// 3.6 and 12.4 as the cut-out, then the exclamation bar and dot.
	/// </summary>
	public static PathGeometry Schild { get; } = PathGeometry.Parse(
		"M8 1L14 3V8C14 11.4 11.6 13.9 8 15C4.4 13.9 2 11.4 2 8V3Z M8 2.6L3.6 4.1V8C3.6 10.5 5.3 12.3 8 13.3C10.7 12.3 12.4 10.5 12.4 8V4.1Z M7.25 4.8h1.5v4.6h-1.5Z M8 10.3A0.85 0.85 0 1 1 8 12A0.85 0.85 0 1 1 8 10.3Z");

	// Ordner und Datei.
	public static PathGeometry Ordner { get; } = PathGeometry.Parse(
		"M1.5 3.5H6L7.5 5H14.5V13H1.5Z M3 6.5V11.5H13V6.5Z");
	/// <summary>
	/// A page whose top right corner is cut by the diagonal from (9.5,1.5) to (13,5); the inner
	/// cut-out leaves the square from (8.5,3) to (11.5,6) filled as the fold.
	/// </summary>
	public static PathGeometry Datei { get; } = PathGeometry.Parse(
		"M3 1.5H9.5L13 5V14.5H3Z M4.5 3V13H11.5V6H8.5V3Z");

	/// <summary>
	/// A single closed outline of a pin lying diagonally, with the needle ending at the lower left
	/// between (1.5,13.4) and (2.6,14.5).
	/// </summary>
	public static PathGeometry Anheften { get; } = PathGeometry.Parse(
		"M10 1.5L14.5 6L13.4 7.1L12.6 6.3L9.8 9.1L10.3 12.2L9.2 13.3L6.5 10.6L2.6 14.5L1.5 13.4L5.4 9.5L2.7 6.8L3.8 5.7L6.9 6.2L9.7 3.4L8.9 2.6Z");

	/// <summary>
	/// A body with its top right corner cut from (11.5,2) to (14,4.5) and an inner cut-out, plus
	/// two filled rectangles inside: one at the top from y 3.5 to 6.5 and one at the bottom from y
	/// 9 to 12.5.
	/// </summary>
	public static PathGeometry Speichern { get; } = PathGeometry.Parse(
		"M2 2H11.5L14 4.5V14H2Z M3.5 3.5V12.5H12.5V5.1L10.9 3.5Z M5 3.5H10V6.5H5Z M5 9H11V12.5H5Z");

	// Der Abfalleimer, der Deckel als eigene Form.
	public static PathGeometry Loeschen { get; } = PathGeometry.Parse(
		"M2 3.5H14V5H2Z M6 1.5h4v2h-4Z M3.5 5H12.5L11.7 14.5H4.3Z M5 6.5L5.6 13H10.4L11 6.5Z");
	/// <summary>
	/// One slanted quadrilateral with its tip at (1.9,14.1) in the lower left and its upper end
	/// between (11,1.9) and (14.1,5).
	/// </summary>
	public static PathGeometry Bearbeiten { get; } = PathGeometry.Parse(
		"M11 1.9L14.1 5L5.5 13.6L1.9 14.1L2.4 10.5Z");
	/// <summary>
	/// The back sheet is drawn only as an L-shaped strip 1.5 wide along its top and right edges, so
	/// it does not overlap the front sheet, a frame from 1.5 to 11.5 across and 4.5 to 14.5 down.
	/// </summary>
	public static PathGeometry Kopieren { get; } = PathGeometry.Parse(
		"M5 1.5H14.5V11H13V3H5Z M1.5 4.5H11.5V14.5H1.5Z M3 6V13H10V6Z");
	/// <summary>
	/// An open ring around (8,8) with outer radius 5.5 and inner radius 4, leaving a gap at the
	/// upper right. Its ends (11.89,4.11) and (10.83,5.17) lie at 45 degrees, since 5.5 × 0.707 ≈
	/// 3.89 and 4 × 0.707 ≈ 2.83. The triangle at (9.5,1.8), (14,1.8) and (14,6.3) is the
	/// arrowhead.
	/// </summary>
	public static PathGeometry Aktualisieren { get; } = PathGeometry.Parse(
		"M13.5 8A5.5 5.5 0 1 1 11.89 4.11L10.83 5.17A4 4 0 1 0 12 8Z M9.5 1.8H14V6.3Z");
	/// <summary>
	/// The roof runs from (1,8) up to (8,1.5) and down to (15,8), with walls from x 3 to 13; the
	/// cut-out leaves the door between x 6.75 and 9.25, from y 9.5 to 13, filled.
	/// </summary>
	public static PathGeometry Startseite { get; } = PathGeometry.Parse(
		"M8 1.5L15 8L13.9 9.1L13 8.3V14.5H3V8.3L2.1 9.1L1 8Z M4.5 7V13H6.75V9.5H9.25V13H11.5V7L8 3.7Z");
	/// <summary>
	/// The filled ten-point star; its path is the first subpath of both SternUmriss and SternHalb.
	/// </summary>
	public static PathGeometry Stern { get; } = PathGeometry.Parse(
		"M8 1.6L9.7 6.05L14.47 6.3L10.76 9.3L12 13.9L8 11.3L4 13.9L5.24 9.3L1.53 6.3L6.3 6.05Z");

	// Kalenderblatt und Uhr.
	public static PathGeometry Kalender { get; } = PathGeometry.Parse(
		"M3 2.5H13A1.5 1.5 0 0 1 14.5 4V13A1.5 1.5 0 0 1 13 14.5H3A1.5 1.5 0 0 1 1.5 13V4A1.5 1.5 0 0 1 3 2.5Z M3 6V13H13V6Z M4.5 1H6V3.5H4.5Z M10 1H11.5V3.5H10Z M4.25 7.5H6.25V9.5H4.25Z M7 7.5H9V9.5H7Z M9.75 7.5H11.75V9.5H9.75Z M4.25 10.5H6.25V12.5H4.25Z M7 10.5H9V12.5H7Z");
	/// <summary>
	/// Each circle is a single arc ending 0.01 units beside its start, because an arc whose end
	/// equals its start is not drawn in SVG path semantics. The hand is a bent bar from the top
	/// near (8,4) down to the centre and on toward (11.1,9.6).
	/// </summary>
	public static PathGeometry Uhr { get; } = PathGeometry.Parse(
		"M8 1.5A6.5 6.5 0 1 1 7.99 1.5Z M8 2.75A5.25 5.25 0 1 0 8.01 2.75Z M7.4 4H8.6V7.7L11.1 9.6L10.4 10.6L7.4 8.3Z");

	// Der Stern als Umriss und halb gefüllt.
	public static PathGeometry SternUmriss { get; } = PathGeometry.Parse(
		"M8 1.6L9.7 6.05L14.47 6.3L10.76 9.3L12 13.9L8 11.3L4 13.9L5.24 9.3L1.53 6.3L6.3 6.05Z M6.84 6.71L3.6 6.88L6.12 8.92L5.28 12.04L8 10.28L10.72 12.04L9.88 8.92L12.4 6.88L9.16 6.71L8 3.68Z");
	/// <summary>
	/// SternUmriss plus a third subpath that traces the left half of the outer star, from the top
	/// point down the middle to (8,11.3) and back round the left points, in the same direction as
	/// the outer star; this is one of the five shapes HatRichtung reports.
	/// </summary>
	public static PathGeometry SternHalb { get; } = PathGeometry.Parse(
		"M8 1.6L9.7 6.05L14.47 6.3L10.76 9.3L12 13.9L8 11.3L4 13.9L5.24 9.3L1.53 6.3L6.3 6.05Z M6.84 6.71L3.6 6.88L6.12 8.92L5.28 12.04L8 10.28L10.72 12.04L9.88 8.92L12.4 6.88L9.16 6.71L8 3.68Z M8 1.6L8 11.3L4 13.9L5.24 9.3L1.53 6.3L6.3 6.05Z");


	// Formen mit ihren Namen.
	public static System.Collections.Generic.IReadOnlyList<(string name, PathGeometry form)> Alle { get; } =
	[
		(nameof(Haken), Haken), (nameof(Schliessen), Schliessen),
		(nameof(Plus), Plus), (nameof(Minus), Minus),
		(nameof(ChevronOben), ChevronOben), (nameof(ChevronUnten), ChevronUnten), (nameof(ChevronLinks), ChevronLinks), (nameof(ChevronRechts), ChevronRechts),
		(nameof(PfeilLinks), PfeilLinks), (nameof(PfeilRechts), PfeilRechts),
		(nameof(Suche), Suche), (nameof(Menue), Menue),
		(nameof(Info), Info), (nameof(Warnung), Warnung), (nameof(Fehler), Fehler),
		(nameof(Ordner), Ordner), (nameof(Datei), Datei),
		(nameof(Speichern), Speichern), (nameof(Loeschen), Loeschen), (nameof(Bearbeiten), Bearbeiten), (nameof(Kopieren), Kopieren),
		(nameof(Aktualisieren), Aktualisieren), (nameof(Startseite), Startseite), (nameof(Stern), Stern),
		(nameof(Maximieren), Maximieren), (nameof(Wiederherstellen), Wiederherstellen)
	];
}

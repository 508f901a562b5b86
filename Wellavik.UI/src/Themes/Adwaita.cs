using System.Runtime.CompilerServices;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Das Adwaita-Theme (GNOME). <see cref="Hell"/> und <see cref="Dunkel"/> liefern die Standard-Themes;
/// <see cref="Erzeuge"/> liefert Varianten mit eigenem Akzent, Schriftbild und Kontrastwahl.
/// </summary>
public static class Adwaita
{
	/// <summary>Adwaita hell mit der Standard-Brandfarbe.</summary>
	public static Theme Hell => Speicher.Hell;
	/// <summary>Adwaita dunkel mit der Standard-Brandfarbe.</summary>
	public static Theme Dunkel => Speicher.Dunkel;
	/// <summary>Adwaita mit gewählter Hell-/Dunkel-Wahl, freiem Akzent, optionalem Schriftbild und Kontrastwahl. Gleiche Angaben liefern gleiche Theme-Instanzen zurück.</summary>
	public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null, bool kontrast = false) => Speicher.Erzeuge(dunkel, akzent, schrift, kontrast);

	/// <summary>Anzahl zwischengespeicherter Pfad-Themes (Hell, Dunkel und jede Kombination mit einem anderen Akzent) — nur Prüfung.</summary>
	internal static int Zwischengespeichert => Speicher.Anzahl;

	/// <summary>
	/// This single store backs Hell, Dunkel and Erzeuge alike, so the promise that equal arguments
	/// return the same Theme instance holds only while every member reads this one field. The
	/// static initializer runs before the first read, so its place at the end of the class does not
	/// matter.
	/// </summary>
	private static readonly Themespeicher Speicher = new(Designsprache.Adwaita);
}

/// <summary>
/// Das Breeze-Theme (KDE). <see cref="Hell"/> und <see cref="Dunkel"/> liefern die Standard-Themes;
/// <see cref="Erzeuge"/> liefert Varianten mit eigenem Akzent, Schriftbild und Kontrastwahl.
/// </summary>
public static class Breeze
{
	/// <summary>Breeze hell mit der Standard-Brandfarbe.</summary>
	public static Theme Hell => Speicher.Hell;
	/// <summary>Breeze dunkel mit der Standard-Brandfarbe.</summary>
	public static Theme Dunkel => Speicher.Dunkel;
	/// <summary>Breeze mit gewählter Hell-/Dunkel-Wahl, freier Akzentfarbe, Schriftbild und Kontrastwahl. Gleiche Angaben liefern gleiche Theme-Instanzen zurück.</summary>
	public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null, bool kontrast = false) => Speicher.Erzeuge(dunkel, akzent, schrift, kontrast);

	/// <summary>Anzahl zwischengespeicherter Pfad-Themes (Hell, Dunkel und jede Kombination mit einem anderen Akzent) — nur Prüfung.</summary>
	internal static int Zwischengespeichert => Speicher.Anzahl;

	/// <summary>
	/// Breeze themes come only from this store. Changing the Designsprache here would change every
	/// theme the class hands out, including the cached Hell and Dunkel.
	/// </summary>
	private static readonly Themespeicher Speicher = new(Designsprache.Breeze);
}

/// <summary>
/// Das macOS-Theme. <see cref="Hell"/> und <see cref="Dunkel"/> liefern die Standard-Themes;
/// <see cref="Erzeuge"/> liefert Varianten mit eigenem Akzent, Schriftbild und Kontrastwahl.
/// </summary>
public static class MacOS
{
	/// <summary>macOS hell mit der Standard-Brandfarbe.</summary>
	public static Theme Hell => Speicher.Hell;
	/// <summary>macOS dunkel mit der Standard-Brandfarbe.</summary>
	public static Theme Dunkel => Speicher.Dunkel;
	/// <summary>macOS mit gewählter Hell-/Dunkel-Wahl, freier Akzentfarbe, Schriftbild und Kontrastwahl. Gleiche Angaben liefern gleiche Theme-Instanzen zurück.</summary>
	public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null, bool kontrast = false) => Speicher.Erzeuge(dunkel, akzent, schrift, kontrast);

	/// <summary>Anzahl zwischengespeicherter Pfad-Themes (Hell, Dunkel und jede Kombination mit einem anderen Akzent) — nur Prüfung.</summary>
	internal static int Zwischengespeichert => Speicher.Anzahl;

	/// <summary>
	/// This is the one store per design language, shared by all macOS members. Zwischengespeichert
	/// counts its entries, so tests see every Erzeuge call with a new combination.
	/// </summary>
	private static readonly Themespeicher Speicher = new(Designsprache.MacOS);
}

/// <summary>
/// Das Material-Theme. <see cref="Hell"/> und <see cref="Dunkel"/> liefern die Standard-Themes;
/// <see cref="Erzeuge"/> liefert Varianten mit eigenem Akzent, Schriftbild und Kontrastwahl.
/// </summary>
public static class Material
{
	/// <summary>Material hell mit der Standard-Brandfarbe.</summary>
	public static Theme Hell => Speicher.Hell;
	/// <summary>Material dunkel mit der Standard-Brandfarbe.</summary>
	public static Theme Dunkel => Speicher.Dunkel;
	/// <summary>Material mit gewählter Hell-/Dunkel-Wahl, freiem Akzent, optionalem Schriftbild und Kontrastwahl. Gleiche Angaben liefern gleiche Theme-Instanzen zurück.</summary>
	public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null, bool kontrast = false) => Speicher.Erzeuge(dunkel, akzent, schrift, kontrast);

	/// <summary>Anzahl zwischengespeicherter Pfad-Themes (Hell, Dunkel und jede Kombination mit einem anderen Akzent) — nur Prüfung.</summary>
	internal static int Zwischengespeichert => Speicher.Anzahl;

	/// <summary>
	/// Material's store is bound to Designsprache.Material for the lifetime of the type. A second
	/// store would break instance sharing between Hell and Erzeuge.
	/// </summary>
	private static readonly Themespeicher Speicher = new(Designsprache.Material);
}

/// <summary>
/// Das iOS-Theme. <see cref="Hell"/> und <see cref="Dunkel"/> liefern die Standard-Themes;
/// <see cref="Erzeuge"/> liefert Varianten mit eigenem Akzent, Schriftbild und Kontrastwahl.
/// </summary>
public static class IOS
{
	/// <summary>iOS hell mit der Standard-Brandfarbe.</summary>
	public static Theme Hell => Speicher.Hell;
	/// <summary>iOS dunkel mit der Standard-Brandfarbe.</summary>
	public static Theme Dunkel => Speicher.Dunkel;
	/// <summary>iOS mit gewählter Hell-/Dunkel-Wahl, freiem Akzent, optionalem Schriftbild und Kontrastwahl. Gleiche Angaben liefern gleiche Theme-Instanzen zurück.</summary>
	public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null, bool kontrast = false) => Speicher.Erzeuge(dunkel, akzent, schrift, kontrast);

	/// <summary>Anzahl zwischengespeicherter Pfad-Themes (Hell, Dunkel und jede Kombination mit einem anderen Akzent) — nur Prüfung.</summary>
	internal static int Zwischengespeichert => Speicher.Anzahl;

	/// <summary>
	/// The iOS store follows the same rule as the other four classes: one Themespeicher per
	/// Designsprache, created once.
	/// </summary>
	private static readonly Themespeicher Speicher = new(Designsprache.IOS);
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Namen der Monate und Wochentage je Sprache, aus denen die Vorlagen von
/// <see cref="Kalenderformat"/> gebaut werden.
/// </summary>
internal static class Kalendertexte
{
	/// <summary>Die Namen einer Sprache; Wochentage beim Sonntag beginnend.</summary>
	internal sealed class Sprachtexte(
		string sprache, string[] monate, string[] monateKurz, string[] wochentage,
		string[] wochentageKurz, string[] wochentageKnapp, string[] wochentageBuchstabe, string kurzeWoche)
	{
		/// <summary>Das Kürzel der Sprache aus zwei Buchstaben.</summary>
		public string Sprache { get; } = sprache;
		public string[] Monate { get; } = monate;
		public string[] MonateKurz { get; } = monateKurz;
		public string[] Wochentage { get; } = wochentage;
		public string[] WochentageKurz { get; } = wochentageKurz;
		public string[] WochentageKnapp { get; } = wochentageKnapp;
		public string[] WochentageBuchstabe { get; } = wochentageBuchstabe;

		/// <summary>Die kurze Bezeichnung der Woche, etwa für den Kopf der Wochennummern.</summary>
		public string KurzeWoche { get; } = kurzeWoche;
	}

	public static readonly Sprachtexte Deutsch = new("de",
		["Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember"],
		["Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez"],
		["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"],
		["So.", "Mo.", "Di.", "Mi.", "Do.", "Fr.", "Sa."],
		["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"],
		["S", "M", "D", "M", "D", "F", "S"],
		"KW");

	/// <summary>Deutsch mit den österreichischen Monatsnamen.</summary>
	public static readonly Sprachtexte DeutschOesterreich = new("de",
		["Jänner", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember"],
		["Jän", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez"],
		Deutsch.Wochentage, Deutsch.WochentageKurz, Deutsch.WochentageKnapp, Deutsch.WochentageBuchstabe,
		"KW");

	public static readonly Sprachtexte Franzoesisch = new("fr",
		["janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre"],
		["janv.", "févr.", "mars", "avr.", "mai", "juin", "juil.", "août", "sept.", "oct.", "nov.", "déc."],
		["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"],
		["dim.", "lun.", "mar.", "mer.", "jeu.", "ven.", "sam."],
		["di", "lu", "ma", "me", "je", "ve", "sa"],
		["D", "L", "M", "M", "J", "V", "S"],
		"Sem.");

	public static readonly Sprachtexte Italienisch = new("it",
		["gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno", "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre"],
		["gen", "feb", "mar", "apr", "mag", "giu", "lug", "ago", "set", "ott", "nov", "dic"],
		["domenica", "lunedì", "martedì", "mercoledì", "giovedì", "venerdì", "sabato"],
		["dom", "lun", "mar", "mer", "gio", "ven", "sab"],
		["do", "lu", "ma", "me", "gi", "ve", "sa"],
		["D", "L", "M", "M", "G", "V", "S"],
		"Sett.");

	public static readonly Sprachtexte Englisch = new("en",
		["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"],
		["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"],
		["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"],
		["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"],
		["Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"],
		["S", "M", "T", "W", "T", "F", "S"],
		"Wk");

	/// <summary>Die Namen zum Sprachkürzel; eine unbekannte Sprache erhält Englisch.</summary>
	public static Sprachtexte Fuer(string sprache) => sprache switch
	{
		"de" => Deutsch,
		"fr" => Franzoesisch,
		"it" => Italienisch,
		_ => Englisch
	};
}

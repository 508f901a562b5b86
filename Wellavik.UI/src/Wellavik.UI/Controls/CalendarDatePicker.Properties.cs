namespace Wellavik.UI.Controls;

/// <summary>
/// Repräsentiert ein Steuerelement, mit dem der Benutzer ein Datum auswählen kann,
/// indem er ein entsprechend formatiertes Texteingabefeld verwendet oder eine Auswahl
/// aus einer visuellen Kalenderanzeige trifft.
/// </summary>
public class CalendarDatePicker : DatePicker
{
	/// <summary>
	/// Ruft den Text ab, der im Steuerelement angezeigt wird, wenn date auf null gesetzt
	/// ist, oder legt diesen fest.
	/// </summary>
	public string Watermark
	{
		// Watermark only forwards to PlaceholderText, so both names always hold the same value.
		get => PlaceholderText;
		set => PlaceholderText = value;
	}

	/// <summary>
	/// Ruft eine Zeichenfolge ab, die das benutzerdefinierte Datumsformat für eine Instanz
	/// von CalendarDatePicker angibt, oder legt diese fest.
	/// </summary>
	public string CustomDateFormatString
	{
		// CustomDateFormatString only forwards to CustomDateFormat, so both names share one stored
		// format.
		get => CustomDateFormat;
		set => CustomDateFormat = value;
	}
}

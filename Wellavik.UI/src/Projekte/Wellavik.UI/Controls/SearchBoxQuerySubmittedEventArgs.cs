namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten eines abgeschickten Suchauftrags.
/// Read-Only.
/// </summary>
public sealed class SearchBoxQuerySubmittedEventArgs : System.EventArgs
{
    /// <summary>
    /// Der eingegebene Suchbegriff.
    /// </summary>
    public string QueryText { get; }

    /// <summary>
    /// Der hervorgehobene Vorschlag;
    /// leer, falls keiner hervorgehoben war.
    /// </summary>
    public object ChosenSuggestion { get; }

    /// <summary>
    /// Der Konstruktor.
    /// </summary>
    /// <param name="queryText">Der eingegebene Suchbegriff.</param>
    /// <param name="chosenSuggestion">Der hervorgehobene Vorschlag; leer, falls keiner hervorgehoben war.</param>
    public SearchBoxQuerySubmittedEventArgs(string queryText, object chosenSuggestion)
    {
        // Both values are stored as passed and never change afterwards. Nothing is checked here,
        // so what ChosenSuggestion holds without a highlight depends on the caller.
        QueryText = queryText;
        ChosenSuggestion = chosenSuggestion;
    }
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten einer Anfrage, die die Trefferliste einholt.
/// </summary>
public sealed class PopulatingEventArgs : System.EventArgs
{
    /// <summary>
    /// Der Prüftext, zu dem Treffer gesucht werden.
    /// </summary>
    public string Parameter { get; }

    /// <summary>
    /// Die Treffersuche wird von außen abgebrochen.
    /// </summary>
    public bool Cancel { get; set; }

    /// <summary>
    /// Der Konstruktor.
    /// </summary>
    /// <param name="parameter">Der Prüftext, zu dem Treffer gesucht werden.</param>
    public PopulatingEventArgs(string parameter)
    {
        // Only the search text is fixed at construction. Cancel starts false, and a handler sets
        // it to stop the search for this text.
        Parameter = parameter;
    }
}

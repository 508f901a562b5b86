namespace Wellavik.UI.Lizenzierung;

/// <summary>Öffentlicher Schlüssel des Lizenzausstellers, base16-kodiert.</summary>
internal static class Ausstellerschluessel
{
    /// <summary>Base16-kodierter öffentlicher Schlüssel.</summary>
    public const string Hex = "";
}

/// <summary>Verhalten bei einer fehlgeschlagenen Lizenzprüfung.</summary>
public enum Lizenzverhalten
{
    /// <summary>Ein einmaliger Hinweis.</summary>
    Hinweis,
    /// <summary>Eine Ausnahme.</summary>
    Ausnahme,
}

/// <summary>Ergebnis der Lizenzprüfung.</summary>
public enum Lizenzpruefung
{
    /// <summary>Die Lizenz ist gültig.</summary>
    Gueltig,
    /// <summary>Die Lizenz fehlt, ist leer oder ungültig aufgebaut.</summary>
    Format,
    /// <summary>Die Signatur ist nicht gültig.</summary>
    Signatur,
    /// <summary>Die Lizenz ist abgelaufen.</summary>
    Abgelaufen,
    /// <summary>Die Lizenz gehört zu einer anderen Version.</summary>
    Version,
}

/// <summary>Lizenzstand der Ausgabe.</summary>
public enum WellavikAusgabe
{
    /// <summary>Freie Ausgabe.</summary>
    Frei,
    /// <summary>Lizenzierte Ausgabe.</summary>
    Lizenziert,
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Filterausdruck für eine Spalte des <see cref="DataGrid"/>: die Schlüsselspalte,
/// der Vergleich und der Sollwert.
/// </summary>
public readonly record struct Spaltenfilter(string Schluessel, FilterVergleich Vergleich, string Wert)
{
    /// <summary>
    /// Zerlegt den Freitext eines Auswahlfeldes: ein Vorsatzzeichen (<c>=</c> <c>&lt;&gt;</c>
    /// <c>&lt;</c> <c>&lt;=</c> <c>&gt;</c> <c>&gt;=</c>) bestimmt den Vergleich, der Rest
    /// ist der Wert. Ohne Vorsatzzeichen gilt der ganze Text als Wert für den Vergleich
    /// <see cref="FilterVergleich.Enthaelt"/>; ein leeres Feld ergibt <see langword="null"/>.
    /// </summary>
    public static (FilterVergleich Vergleich, string Wert)? Zerlege(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        foreach (var (praefix, wert) in new (string, FilterVergleich)[]
                 {
                     ("<=", FilterVergleich.KleinerGleich), (">=", FilterVergleich.GroesserGleich),
                     ("<>", FilterVergleich.Ungleich),
                     ("=", FilterVergleich.Gleich), ("<", FilterVergleich.Kleiner), (">", FilterVergleich.Groesser)
                 })
            if (t.StartsWith(praefix, StringComparison.Ordinal))
                return (wert, t[praefix.Length..].Trim());
        return (FilterVergleich.Enthaelt, t);
    }
}

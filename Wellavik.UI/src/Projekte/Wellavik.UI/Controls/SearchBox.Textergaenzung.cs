using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Fundstelle eines Vorschlags zur Eingabe.
/// </summary>
internal static class Textergaenzung
{
    /// <summary>Der erste Vorschlag, der mit der Eingabe beginnt – <c>-1</c>, falls keiner passt oder die Eingabe leer ist.</summary>
    /// <param name="grossKlein">Ob der Vergleich auf die Schreibweise achtet.</param>
    /// <param name="deckel">Die Obergrenze der Suche, damit eine lange Vorschlagsliste nicht ausgezählt wird.</param>
    public static int Suche(System.Collections.Generic.IReadOnlyList<object?> elemente, System.ReadOnlySpan<char> anfang, bool grossKlein, int deckel, System.Func<object?, string?> text)
    {
        // StartsWith with an empty prefix would match the first suggestion, so an empty input
        // returns -1.
        if (anfang.IsEmpty)
        {
            return -1;
        }
        System.StringComparison vergleich = grossKlein ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
        // Only the first min(Count, deckel) entries are checked. With 500 suggestions and deckel
        // 100, only indices 0–99 are scanned, and a match at 150 gives -1. A deckel of zero or
        // less checks nothing.
        int suche = System.Math.Min(elemente.Count, deckel);
        for (int i = 0; i < suche; i++)
        {
            // An entry whose text is null is skipped, not treated as an empty string.
            string? t = text(elemente[i]);
            if (t is not null && t.AsSpan().StartsWith(anfang, vergleich))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Der erste Vorschlag, dessen Text <paramref name="wert"/> genau gleicht – <c>-1</c>, falls keiner passt.</summary>
    public static int SucheGleich(System.Collections.Generic.IReadOnlyList<object?> elemente, System.ReadOnlySpan<char> wert, int deckel, System.Func<object?, string?> text)
    {
        int suche = System.Math.Min(elemente.Count, deckel);
        for (int i = 0; i < suche; i++)
        {
            string? t = text(elemente[i]);
            // This match is always exact and case-sensitive, unlike the option that Suche offers.
            if (t is not null && t.AsSpan().SequenceEqual(wert))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Der Text, den ein Vorschlagselement anzeigt.</summary>
    public static string? TextVon(object? element)
    {
        try
        {
            // For a ContentControl the shown text comes from its Content, not from the control.
            return (element is ContentControl cc ? cc.Content : element)?.ToString();
        } catch (System.Exception a) when (Anwendung.MeldeAusnahme(a))
        {
            return null;
        }
    }
}

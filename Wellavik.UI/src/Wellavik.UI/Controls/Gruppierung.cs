namespace Wellavik.UI.Controls;

/// <summary>Fasst sortierte Zeilen je Spalte zu Gruppen gleicher Werte zusammen, eine Ebene je Spalte.</summary>
internal sealed class Gruppierung
{
    /// <summary>Höchstzahl der Gruppierungsebenen.</summary>
    public const int MaxEbenen = 8;

    private readonly System.Collections.Generic.List<Gruppe>[] _ebenen;
    private readonly string[] _koepfe;

    private Gruppierung(int ebenen)
    {
        _ebenen = new System.Collections.Generic.List<Gruppe>[ebenen];
        _koepfe = new string[ebenen];
        for (int i = 0; i < ebenen; i++)
            _ebenen[i] = new System.Collections.Generic.List<Gruppe>();
    }

    /// <summary>Anzahl der Ebenen.</summary>
    public int Ebenen => _ebenen.Length;

    /// <summary>Die Gruppen einer Ebene in Zeilenfolge.</summary>
    public System.Collections.Generic.IReadOnlyList<Gruppe> Von(int ebene) => _ebenen[ebene];

    /// <summary>Bildet die Gruppen aus den (schon sortierten) Zeilen der Quelle.</summary>
    public static Gruppierung Baue(Zeilenquelle quelle, System.Collections.Generic.IReadOnlyList<DataGridColumn> spalten,
        Sortierlauf lauf, System.IFormatProvider kultur)
    {
        // Columns beyond MaxEbenen are not grouped.
        int ebenen = System.Math.Min(spalten.Count, MaxEbenen);
        int anzahl = quelle.Anzahl;
        var gruppierung = new Gruppierung(ebenen);
        for (int i = 0; i < ebenen; i++)
            gruppierung._koepfe[i] = spalten[i].Header?.ToString() ?? "";

        var beginn = new int[ebenen];
        var werte = new string[ebenen];
        var schluessel = new string[ebenen];
        // Values longer than the buffer are cut off in the group text.
        var puffer = new char[65536];
        object? vorige = null;

        for (int z = 0; z < anzahl; z++)
        {
            quelle.Zustand(z, out object? zeile);
            // Ab der ersten Ebene, deren Wert sich gegenüber der vorigen Zeile ändert, beginnen neue Gruppen.
            int ab = z == 0 ? 0 : ebenen;
            // All levels from the first changed one restart, even where the deeper values are
            // equal. With Land and Stadt, rows (DE, Berlin) and (AT, Berlin) start new groups on
            // both levels.
            for (int e = 0; e < ebenen && ab == ebenen; e++)
                if (spalten[e].Vergleiche(lauf, vorige, zeile) != 0) ab = e;
            for (int e = ab; e < ebenen; e++)
            {
                // Closes the previous group as [beginn, z).
                if (z > 0) gruppierung.Schliesse(e, beginn[e], z, werte[e], schluessel[e]);
                beginn[e] = z;
                int n = System.Math.Clamp(spalten[e].FormatiereKopie(zeile, puffer, kultur), 0, puffer.Length);
                werte[e] = new string(puffer, 0, n);
                // Chaining parent keys with U+001F keeps equal values under different parents
                // apart, for example DE␟Berlin and AT␟Berlin.
                schluessel[e] = e == 0 ? werte[e] : schluessel[e - 1] + "\u001F" + werte[e];
            }
            vorige = zeile;
        }

        // An empty source produces no groups.
        if (anzahl > 0)
            for (int e = 0; e < ebenen; e++)
                gruppierung.Schliesse(e, beginn[e], anzahl, werte[e], schluessel[e]);
        return gruppierung;
    }

    private void Schliesse(int ebene, int von, int bis, string wert, string schluessel)
    {
        // For example "Land: DE (3)" for three rows.
        _ebenen[ebene].Add(new Gruppe(von, bis, schluessel,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{_koepfe[ebene]}: {wert} ({bis - von})")));
    }

    /// <summary>Die Gruppe der Ebene, in der die Zeile liegt; <see langword="null"/>, wenn keine.</summary>
    public Gruppe? Suche(int ebene, int zeile)
    {
        var liste = _ebenen[ebene];
        // The binary search relies on the groups of a level being added in row order without
        // overlap.
        int unten = 0, oben = liste.Count - 1;
        while (unten <= oben)
        {
            // The unsigned shift keeps the midpoint from overflowing.
            int mitte = (unten + oben) >>> 1;
            var gruppe = liste[mitte];
            if (zeile < gruppe.Von) oben = mitte - 1;
            else if (zeile >= gruppe.Bis) unten = mitte + 1;
            else return gruppe;
        }
        return null;
    }

    /// <summary>Wo eine Zeile in der Gruppierung steht: die erste Ebene, deren Gruppe mit ihr beginnt,
    /// die tiefste sichtbare Ebene und ob keine ihrer Gruppen zugeklappt ist.</summary>
    public (int ErsterKopf, int Tiefe, bool Offen) Lage(int zeile, System.Collections.Generic.HashSet<string> zugeklappt)
    {
        // Finds the topmost level whose group around this row is collapsed.
        int zu = -1;
        for (int e = 0; e < _ebenen.Length && zu < 0; e++)
            if (Suche(e, zeile) is { } gruppe && zugeklappt.Contains(gruppe.Schluessel))
                zu = e;
        int tiefe = zu >= 0 ? zu : _ebenen.Length - 1;
        // tiefe + 1 means no visible level starts a group at this row.
        int kopf = tiefe + 1;
        for (int e = 0; e <= tiefe; e++)
            if (Suche(e, zeile)?.Von == zeile)
            {
                kopf = e;
                break;
            }
        // Offen is true only when no level is collapsed for this row.
        return (kopf, tiefe, zu < 0);
    }

    /// <summary>Eine Gruppe über die Zeilen <see cref="Von"/> bis ausschließlich <see cref="Bis"/>.</summary>
    internal readonly record struct Gruppe(int Von, int Bis, string Schluessel, string Text)
    {
        /// <summary>Anzahl der Zeilen der Gruppe.</summary>
        public int Anzahl => Bis - Von;
    }
}

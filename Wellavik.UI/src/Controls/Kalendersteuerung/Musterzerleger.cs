namespace Wellavik.UI.Controls;

/// <summary>
/// Zerlegung eines Datums- und Zeitmusters in Anzeigefelder und wörtliche Stücke.
/// </summary>
internal static class Musterzerleger
{
    /// <summary>Höchstlauf des angegebenen Zeichens: 4 für Monat und Tag, 5 für das Jahr, sonst 2.</summary>
    public static int MaxLauf(char c) => c switch
    {
        'M' or 'd' => 4,
        'y' => 5,
        _ => 2,
    };

    /// <summary>
    /// Liest das nächste Stück des Musters ab <paramref name="i"/> und schaltet ihn weiter.
    /// <paramref name="jahrGanz"/> gibt an, ob Läufe des Jahreszeichens ungekürzt bleiben
    /// sollen; ohne diese Angabe endet ein Lauf bei <see cref="MaxLauf"/>.
    /// </summary>
    public static bool Naechster(ReadOnlySpan<char> muster, ref int i, bool jahrGanz, out MusterTeil teil)
    {
        teil = default;
        // This is the only false result. Every other call advances i by at least one, so a loop
        // over the pattern ends.
        if (i >= muster.Length)
        {
            return false;
        }

        var start = i;
        var z = muster[i];
        switch (z)
        {
            case '\'':
            {
                i++;
                var contentStart = i;
                while (i < muster.Length && muster[i] != '\'')
                {
                    i++;
                }

                var contentEnd = i;
                // An unterminated quote runs to the end of the pattern. Only a closing quote that
                // exists is skipped. For 'ab', the content is 1..3 and Ende is 4.
                i = Math.Min(i + 1, muster.Length);
                teil = new MusterTeil(MusterArt.Literal, '\0', 0, start, i, contentStart, contentEnd);
                return true;
            }
            case '\\':
                i++;
                if (i < muster.Length)
                {
                    teil = new MusterTeil(MusterArt.Literal, '\0', 0, start, i + 1, i, i + 1);
                    i++;
                }
                else
                {
                    // A trailing backslash is kept as a literal whose content is the backslash
                    // itself.
                    teil = new MusterTeil(MusterArt.Literal, '\0', 0, start, i, start, start + 1);
                }

                return true;
        }

        // Only the year letter loses its cap. Without jahrGanz, "yyyyyyy" splits into a run of 5
        // and a run of 2.
        var max = jahrGanz && z == 'y' ? int.MaxValue : MaxLauf(z);
        if (Ziffer(z) || Anzeigezeichen(z))
        {
            var len = 1;
            // Longer runs split into several fields; "MMMMM" gives a run of 4, then a run of 1.
            while (len < max && i + len < muster.Length && muster[i + len] == z)
            {
                len++;
            }

            i += len;
            teil = new MusterTeil(MusterArt.Feld, z, len, start, i, start, i);
            return true;
        }

        // Any other character becomes a one-character literal.
        i++;
        teil = new MusterTeil(MusterArt.Literal, '\0', 0, start, i, start, i);
        return true;
    }

    private static bool Ziffer(char c) => c is 'd' or 'M' or 'y' or 'H' or 'h' or 'm' or 's';

    private static bool Anzeigezeichen(char c) => c == 't';
}

using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls
{
    /// <summary>Gemeinsame Bausteine für <see cref="ICodeVorschlaege"/>.</summary>
    internal static class Vorschlagshilfe
    {
        /// <summary>Reicht eine feste Liste herein, zB Schlüsselwörter oder fest einstellbare Namen.</summary>
        public static void AusListe(IEnumerable<string> woerter, CodeVorschlagArt art, List<CodeVorschlag> ziel)
        {
            foreach (string w in woerter)
            {
                ziel.Add(new CodeVorschlag(w, art));
            }
        }

        /// <summary>
        /// Sammelt die Wörter, die schon im Dokument stehen.
        /// </summary>
        /// <param name="dokument">Wo es steht.</param>
        /// <param name="index">Die Stelle der Eingabe; das Wort dort wird nicht vorgeschlagen.</param>
        /// <param name="istWortzeichen">Legt fest, welche Zeichen zu einem Wort gehören.</param>
        /// <param name="ziel">Hier gibt es welche dazu.</param>
        /// <param name="schon">Was schon da ist, oder <see langword="null"/>.</param>
        /// <param name="minLaenge">Kürzere Wörter werden übergangen.</param>
        /// <remarks>
        /// <para>Höchstens 800 verschiedene Wörter werden gesammelt.</para>
        /// <para>Wörter, die mit einer Ziffer beginnen, werden übergangen.</para>
        /// </remarks>
        public static void Dokumentwoerter(CodeDokument dokument, int index, Func<char, bool> istWortzeichen, List<CodeVorschlag> ziel,
            HashSet<string>? schon = null, int minLaenge = 3)
        {
            ArgumentNullException.ThrowIfNull(dokument);
            ArgumentNullException.ThrowIfNull(istWortzeichen);
            ArgumentNullException.ThrowIfNull(ziel);
            string text = dokument.Text;
            if (text.Length == 0)
            {
                return;
            }
            // Clamp so that an index outside the text cannot make the scans below read past either
            // end.
            index = Math.Clamp(index, 0, text.Length);
            // Das Wort, an dem die Eingabe steht.
            int auf = index;
            // The word at the input reaches to both sides of index, e.g. "Wer|t" yields "Wert".
            while (auf > 0 && istWortzeichen(text[auf - 1]))
            {
                auf--;
            }
            int zu = index;
            while (zu < text.Length && istWortzeichen(text[zu]))
            {
                zu++;
            }
            string eintipp = text[auf..zu];
            // Ordinal comparison keeps "Wert" and "wert" as two different names.
            HashSet<string> namen = new(StringComparer.Ordinal);
            int i = 0;
            // The limit counts every distinct name, including those skipped below, so fewer than
            // 800 may be added.
            while (i < text.Length && namen.Count < 800)
            {
                if (!istWortzeichen(text[i]))
                {
                    i++;
                    continue;
                }
                int wa = i;
                // i always moves past the whole word, so the continues below cannot loop on the
                // same position.
                while (i < text.Length && istWortzeichen(text[i]))
                {
                    i++;
                }
                if (i - wa < minLaenge)
                {
                    continue; // Zu kurze Wörter.
                }
                string name = text[wa..i];
                if (char.IsAsciiDigit(name[0]))
                {
                    continue; // Zahlen sind keine Namen.
                }
                // Add runs first, so a name repeated in the text is offered at most once.
                if (namen.Add(name) && name != eintipp && (schon is null || !schon.Contains(name)))
                {
                    ziel.Add(new CodeVorschlag(name, CodeVorschlagArt.Text));
                }
            }
        }
    }
}

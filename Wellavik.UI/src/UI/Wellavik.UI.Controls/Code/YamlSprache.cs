using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Lexer und Vorschläge für YAML.
    /// </summary>
    /// <remarks>
    /// <para>Schlüssel werden als <see cref="CodeArt.Typ"/> gefärbt, Anker, Verweise und Tags als <see cref="CodeArt.Variable"/>.</para>
    /// <para>Jede Zeile beginnt ohne Zustand: mehrzeilige Werte werden nicht verfolgt.</para>
    /// </remarks>
    public sealed partial class YamlSprache : ICodeSprache, ICodeVorschlaege
    {
        /// <summary>Der eine und einzige, ohne Zustand.</summary>
        public static YamlSprache Yaml { get; } = new();

        /// <summary>Wörter mit fester Bedeutung, die immer vorgeschlagen werden.</summary>
        private static readonly HashSet<string> Literale = new(StringComparer.Ordinal)
        {
            "true", "false", "null", "yes", "no", "on", "off",
        };

        private YamlSprache()
        {
        }

        /// <inheritdoc />
        public string Name
        {
            get
            {
                return "YAML";
            }
        }

        /// <inheritdoc />
        public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
        {
            int i = 0;
            while (i < z.Length && z[i] == ' ')
            {
                i++;
            }
            // Die Dokumenttrenner, nur ab Spalte 0 und allein auf der Zeile.
            if (i == 0 && (Ganz(z, "---") || Ganz(z, "...")))
            {
                abschnitte.Add(new(0, 3, CodeArt.Operator));
                return 0;
            }
            // Die Striche der Listeneinträge, auch mehrere hintereinander.
            while (i < z.Length && z[i] == '-' && (i + 1 >= z.Length || z[i + 1] == ' '))
            {
                abschnitte.Add(new(i, 1, CodeArt.Operator));
                i++;
                while (i < z.Length && z[i] == ' ')
                {
                    i++;
                }
            }
            // «key:» — nur wenn auf den Doppelpunkt ein Leerzeichen oder das Zeilenende folgt.
            (int ende, int anfang, bool wert) = SchluesselEnde(z, i);
            if (ende > i)
            {
                abschnitte.Add(new(anfang, ende - anfang, wert ? CodeArt.Zeichenkette : CodeArt.Typ));
                while (ende < z.Length && z[ende] == ' ')
                {
                    ende++;
                }
                abschnitte.Add(new(ende, 1, CodeArt.Operator));
                i = ende + 1;
            }
            while (i < z.Length)
            {
                char c = z[i];
                if (c == ' ')
                {
                    i++;
                    continue;
                }
                int von = i;
                // Ein Kommentar beginnt am Zeilenanfang oder hinter einem Leerzeichen.
                if (c == '#' && (i == 0 || z[i - 1] == ' '))
                {
                    abschnitte.Add(new(i, z.Length - i, CodeArt.Kommentar));
                    return 0;
                }
                if (c is '"' or '\'')
                {
                    i = BisZeichenkettenEnde(z, i + 1, c);
                    abschnitte.Add(new(von, i - von, CodeArt.Zeichenkette));
                    continue;
                }
                // Tags, Anker und Verweise.
                if (c is '!' or '&' or '*' && i + 1 < z.Length && !char.IsWhiteSpace(z[i + 1]))
                {
                    i++;
                    while (i < z.Length && !char.IsWhiteSpace(z[i]))
                    {
                        i++;
                    }
                    abschnitte.Add(new(von, i - von, CodeArt.Variable));
                    continue;
                }
                // Klammern, Kommas und die Zeichen der Blockwerte.
                if (c is ',' or '{' or '}' or '[' or ']' or '|' or '>')
                {
                    abschnitte.Add(new(i, 1, CodeArt.Operator));
                    i++;
                    continue;
                }
                // Die Tilde allein steht für null.
                if (c == '~' && (i + 1 >= z.Length || z[i + 1] == ' '))
                {
                    abschnitte.Add(new(i, 1, CodeArt.Schluesselwort));
                    i++;
                    continue;
                }
                // Der Rest: Zahlen und Wahrheitswerte werden gefärbt.
                while (i < z.Length && z[i] != ' ' && z[i] != ',' && (z[i] != '#' || i == von))
                {
                    i++;
                }
                CodeArt art = IstZahl(z[von..i]) ? CodeArt.Zahl : IstWahrheit(z[von..i]) ? CodeArt.Schluesselwort : CodeArt.Text;
                if (art != CodeArt.Text)
                {
                    abschnitte.Add(new(von, i - von, art));
                }
            }
            return 0;
        }

        /// <summary>Wo der Schlüssel endet.</summary>
        /// <returns>Ende des Schlüssels, sein Anfang und ob er in Anführungszeichen steht; ohne Schlüssel ist das Ende gleich <paramref name="i"/>.</returns>
        private static (int ende, int anfang, bool wert) SchluesselEnde(ReadOnlySpan<char> z, int i)
        {
            if (i >= z.Length)
            {
                return (i, i, false);
            }
            int anfang = i;
            if (z[i] is '"' or '\'')
            {
                int e = BisZeichenkettenEnde(z, i + 1, z[i]);
                return DoppelpunktDanach(z, e) ? (e, anfang, true) : (i, i, false);
            }
            for (int j = i; j < z.Length; j++)
            {
                char c = z[j];
                if (c == '#' && (j == i || z[j - 1] == ' '))
                {
                    break;
                }
                if (c == ':' && (j + 1 >= z.Length || z[j + 1] == ' '))
                {
                    return (j, anfang, false);
                }
            }
            return (i, i, false);
        }

        /// <summary>Steht an der Stelle ein Doppelpunkt, der einen Schlüssel abschließt.</summary>
        private static bool DoppelpunktDanach(ReadOnlySpan<char> z, int ende)
        {
            return ende < z.Length && z[ende] == ':' && (ende + 1 >= z.Length || z[ende + 1] == ' ');
        }

        /// <summary>Wo die Zeichenkette endet, hinter dem schließenden Anführungszeichen.</summary>
        /// <remarks>
        /// In doppelten Anführungszeichen gilt der Backslash als Escape.
        /// </remarks>
        private static int BisZeichenkettenEnde(ReadOnlySpan<char> z, int i, char q)
        {
            while (i < z.Length)
            {
                if (q == '"' && z[i] == '\\' && i + 1 < z.Length)
                {
                    i += 2; // Escape.
                    continue;
                }
                if (z[i] == q)
                {
                    return i + 1; // Hinter dem Anführungszeichen.
                }
                i++;
            }
            return z.Length; // Nicht geschlossen: bis zum Zeilenende.
        }

        /// <summary>Besteht die Zeile genau aus dem Muster.</summary>
        private static bool Ganz(ReadOnlySpan<char> z, string s)
        {
            return z.Length == s.Length && z.SequenceEqual(s);
        }

        /// <summary>Ein Wort mit fester Bedeutung aus <see cref="Literale"/>, etwa ein Wahrheitswert.</summary>
        private static bool IstWahrheit(ReadOnlySpan<char> w) => Literale.Contains(w.ToString());

        /// <summary>Grobe Prüfung auf eine Zahl mit Vorzeichen, Punkt und Exponent.</summary>
        private static bool IstZahl(ReadOnlySpan<char> w)
        {
            if (w.Length == 0)
            {
                return false;
            }
            int j = w[0] is '+' or '-' ? 1 : 0;
            if (j >= w.Length)
            {
                return false;
            }
            bool ziffer = false;
            bool punkt = false;
            for (; j < w.Length; j++)
            {
                if (char.IsAsciiDigit(w[j]))
                {
                    ziffer = true;
                }
                else if (w[j] == '.' && !punkt)
                {
                    punkt = true;
                }
                else if (w[j] is 'E' or 'e' && ziffer && j + 1 < w.Length)
                {
                    j += w[j + 1] is '+' or '-' ? 1 : 0;
                }
                else
                {
                    return false;
                }
            }
            return ziffer;
        }

        /// <inheritdoc />
        public bool IstAusloeser(char zeichen)
        {
            return false;
        }

        /// <inheritdoc />
        public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
        {
            ArgumentNullException.ThrowIfNull(ziel);
            foreach (string w in Literale)
            {
                ziel.Add(new(w, CodeVorschlagArt.Schluesselwort));
            }
            Vorschlagshilfe.Dokumentwoerter(dokument, index, c => char.IsLetterOrDigit(c) || c is '-' or '_', ziel, Literale);
        }
    }
}

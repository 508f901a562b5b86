/*
 * Colours XML one line at a time and offers completions at a position in the document. Zerlege
 * takes a line together with the state returned for the line before, appends coloured segments and
 * returns the state for the next line, so comments, CDATA sections and quoted attribute values can
 * run across lines. Vorschlaege works on the whole document text instead: it checks whether the
 * position is in an attribute value, then whether it follows «</», and adds the open element, the
 * language's own names and the words already in the document. The empty virtual hooks let derived
 * languages in the same assembly supply attribute values and fixed names.
 */
using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Lexer und Vorschläge für XML und verwandte Auszeichnungssprachen.
    /// </summary>
    public class XmlSprache : ICodeSprache, ICodeVorschlaege
    {
        /// <summary>
        /// The six constants are the states Zerlege passes between lines; Text (0) is plain content
        /// between tags, where only «&lt;» and «&amp;» start a segment.
        /// </summary>
        private protected const int Text = 0;

        private protected const int Kommentar = 1;

        private protected const int CData = 2;

        /// <summary>
        /// Inside a tag after its opening «&lt;» and name, until «&gt;», «/&gt;» or «?&gt;» returns
        /// to Text.
        /// </summary>
        private protected const int ImTag = 3;

        /// <summary>
        /// The two value states record which quote character has to close the value on the
        /// following line.
        /// </summary>
        private protected const int WertDoppelt = 4;

        private protected const int WertEinfach = 5;

        /// <summary>Der eine und einzige, ohne Zustand.</summary>
        public static XmlSprache Xml { get; } = new("XML");

        /// <summary>
        /// Only derived types in this assembly can call this; for plain XML the shared instance Xml
        /// is used.
        /// </summary>
        private protected XmlSprache(string name)
        {
            this.Name = name;
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
        {
            // i is the column where lexing resumes, f the running state; the early branches
            // consume a construct carried over from the previous line.
            int i = 0;
            int f = zustand;
            // Kommentare und CDATA-Abschnitte können über Zeilen gehen.
            if (f is Kommentar or CData)
            {
                int e = EndeVon(z, 0, f, out bool zuKommentar);
                // e is 0 only on an empty line that is still inside the comment, so no zero-length
                // segment is added.
                if (e > 0)
                {
                    abschnitte.Add(new(0, e, f == Kommentar ? CodeArt.Kommentar : CodeArt.Zeichenkette));
                }
                i = e;
                if (!zuKommentar)
                {
                    return f; // Ganze Zeile noch drin.
                }
                f = Text; // Das Ende «-->» / «]]>» gehörte dazu und ist jetzt draußen.
            }
            else if (f is WertDoppelt or WertEinfach)
            {
                char q = f == WertDoppelt ? '"' : '\'';
                int ende = BisZeichen(z, 0, q);
                bool zu = ende < z.Length;
                // iw includes the closing quote: for the line «abc" x» ende is 3, so the string
                // segment covers columns 0 to 3 and lexing resumes at 4.
                int iw = ende + (zu ? 1 : 0);
                if (iw > 0)
                {
                    abschnitte.Add(new(0, iw, CodeArt.Zeichenkette));
                }
                if (!zu)
                {
                    return f; // Der Wert geht über die Zeile.
                }
                i = ende + 1; // Das Zeichen ist das, das den Wert beendet hat, also kein neues.
                f = ImTag;
            }

            while (i < z.Length)
            {
                char c = z[i];
                if (f == ImTag)
                {
                    // Whitespace between attributes produces no segment.
                    if (char.IsWhiteSpace(c))
                    {
                        i++;
                        continue;
                    }
                    int von = i;
                    // Der Abschluss eines Tags kommt vor jedem anderen.
                    if (c == '>')
                    {
                        abschnitte.Add(new(i, 1, CodeArt.Operator));
                        i++;
                        f = Text;
                        continue;
                    }
                    // «/>» and «?>» are checked before the catch-all so they become one
                    // two-character operator rather than two single ones.
                    if ((c == '/' || c == '?') && i + 1 < z.Length && z[i + 1] == '>')
                    {
                        abschnitte.Add(new(i, 2, CodeArt.Operator));
                        i += 2;
                        f = Text;
                        continue;
                    }
                    if (c == '=')
                    {
                        abschnitte.Add(new(i, 1, CodeArt.Operator));
                        i++;
                        continue;
                    }
                    if (c is '"' or '\'')
                    {
                        // No escapes are recognised; the value ends at the next matching quote, so
                        // «"a'b"» is one segment.
                        int ende = BisZeichen(z, i + 1, c);
                        if (ende < z.Length)
                        {
                            abschnitte.Add(new(von, ende - von + 1, CodeArt.Zeichenkette));
                            i = ende + 1;
                            continue;
                        }
                        // Der Wert läuft bis zum Zeilenende, der Zustand nimmt sein Anführungszeichen mit.
                        abschnitte.Add(new(von, z.Length - von, CodeArt.Zeichenkette));
                        return c == '"' ? WertDoppelt : WertEinfach;
                    }
                    // Attribute names and any name-like word in the tag are coloured as
                    // identifiers in one segment.
                    if (IstNameZeichen(c))
                    {
                        while (i < z.Length && IstNameZeichen(z[i]))
                        {
                            i++;
                        }
                        abschnitte.Add(new(von, i - von, CodeArt.Bezeichner));
                        continue;
                    }
                    abschnitte.Add(new(i, 1, CodeArt.Operator)); // Sonstige Zeichen im Tag.
                    i++;
                    continue;
                }
                // Character data between tags gets no segment at all.
                if (c != '<' && c != '&')
                {
                    i++;
                    continue;
                }
                int iT = i;
                if (c == '&')
                {
                    // The scan stops at «;», «<», whitespace or after 12 characters past the «&»;
                    // «&amp;» gives ende 4 and a five-character operator segment, while a lone «&»
                    // is skipped as text.
                    int ende = i + 1;
                    while (ende < z.Length && z[ende] != ';' && z[ende] != '<' && !char.IsWhiteSpace(z[ende])
                        && ende - i <= 12)
                    {
                        ende++;
                    }
                    if (ende < z.Length && z[ende] == ';')
                    {
                        abschnitte.Add(new(i, ende - i + 1, CodeArt.Operator));
                        i = ende + 1;
                    }
                    else
                    {
                        i++;
                    }
                    continue;
                }
                // Comments and CDATA are tested before the generic tag opener, because both also
                // begin with «<!».
                if (Passt(z, i, "<!--"))
                {
                    int ende = EndeVon(z, i + 4, Kommentar, out bool zu);
                    abschnitte.Add(new(i, ende - i, CodeArt.Kommentar));
                    i = ende;
                    if (!zu)
                    {
                        return Kommentar;
                    }
                    continue;
                }
                // CDATA-Abschnitte, in der Sache wie ein Kommentar.
                if (Passt(z, i, "<![CDATA["))
                {
                    int ende = EndeVon(z, i + 9, CData, out bool zu);
                    abschnitte.Add(new(i, ende - i, CodeArt.Zeichenkette));
                    i = ende;
                    if (!zu)
                    {
                        return CData;
                    }
                    continue;
                }
                // «</», «<?» und «<!» werden als Ganzes markiert.
                int deckung = 1;
                bool norm = false;
                // For «</», «<?» and «<!» the operator covers two characters; only «<!» colours
                // the following name as a type, the others as a keyword.
                if (i + 1 < z.Length && (z[i + 1] == '/' || z[i + 1] == '?' || z[i + 1] == '!'))
                {
                    deckung = 2;
                    norm = z[i + 1] == '!';
                }
                abschnitte.Add(new(iT, deckung, CodeArt.Operator));
                i += deckung;
                while (i < z.Length && char.IsWhiteSpace(z[i]))
                {
                    i++;
                }
                if (i < z.Length && IstNameZeichen(z[i]))
                {
                    int von = i;
                    while (i < z.Length && IstNameZeichen(z[i]))
                    {
                        i++;
                    }
                    abschnitte.Add(new(von, i - von, norm ? CodeArt.Typ : CodeArt.Schluesselwort));
                }
                // The state switches to ImTag even when no name follows, so the rest of the line
                // is lexed as tag content.
                f = ImTag;
            }
            // Within the loop f is only ever Text or ImTag, since the other states return at once.
            return f == ImTag ? ImTag : Text;
        }

        /// <summary>
        /// Wo ein Kommentar oder CDATA-Abschnitt aufhört.
        /// </summary>
        /// <param name="modus">1 Kommentar, sonst CDATA.</param>
        /// <param name="zu">War die Stelle gefunden.</param>
        private static int EndeVon(ReadOnlySpan<char> z, int i, int modus, out bool zu)
        {
            // modus is compared with the Kommentar constant, so any other value, such as CData,
            // looks for «]]>».
            string endmarke = modus == Kommentar ? "-->" : "]]>";
            for (; i < z.Length; i++)
            {
                if (Passt(z, i, endmarke))
                {
                    zu = true;
                    // The returned index lies past the marker, so the marker belongs to the
                    // comment or CDATA segment.
                    return i + endmarke.Length;
                }
            }
            zu = false;
            return z.Length;
        }

        /// <summary>Wo der Wert endet. <c>z.Length</c>, noch unfertig → der Zustand nimmt sein Zeichen mit.</summary>
        private static int BisZeichen(ReadOnlySpan<char> z, int i, char q)
        {
            // Returns the first q at or after i, or z.Length when the line ends first, which
            // callers read as an unclosed value.
            while (i < z.Length && z[i] != q)
            {
                i++;
            }
            return i;
        }

        /// <summary>Steht das Muster an der Stelle.</summary>
        private static bool Passt(ReadOnlySpan<char> z, int i, string s)
        {
            // The bounds check comes first so a pattern near the line end never indexes past the
            // span.
            if (i + s.Length > z.Length)
            {
                return false;
            }
            for (int j = 0; j < s.Length; j++)
            {
                if (z[i + j] != s[j])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gehört das Zeichen zu einem Namen von Tag oder Attribut.
        /// </summary>
        private protected static bool IstNameZeichen(char c)
        {
            // Letters, digits and «-», «.», «:», «_», which covers namespace prefixes such as
            // «xs:element».
            return char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_';
        }

        /// <inheritdoc />
        public virtual bool IstAusloeser(char zeichen)
        {
            // Virtual so derived languages can choose other trigger characters.
            return zeichen == '<';
        }

        /// <inheritdoc />
        public bool IstWortzeichen(char zeichen)
        {
            return IstNameZeichen(zeichen);
        }

        /// <inheritdoc />
        public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
        {
            ArgumentNullException.ThrowIfNull(dokument);
            ArgumentNullException.ThrowIfNull(ziel);
            string t = dokument.Text;
            // In einem Attributwert: die Werte, die die Sprache zu diesem Attribut kennt.
            string? attribut = AttributKontext(t, index);
            // Inside an attribute value only values for that attribute and document words are
            // offered; tag-level suggestions are skipped.
            if (attribut is not null)
            {
                AttributWerte(attribut, ziel);
                // FesteNamen is passed as the exclusion set, so names the language proposes itself
                // are not repeated as document words.
                Vorschlagshilfe.Dokumentwoerter(dokument, index, IstNameZeichen, ziel, FesteNamen());
                return;
            }
            // Nach «</» wird das noch offene Element vorgeschlagen. Ob die Datei wohlgeformt ist, wird nicht geprüft.
            int slash = SchlusstagAnfang(t, index);
            if (slash >= 0)
            {
                // OffenesElement reads only up to the «<» of the closing tag being typed, so that
                // unfinished tag does not pop the stack.
                string? ah = OffenesElement(t, slash);
                if (ah is not null && ah.Length > 0)
                {
                    ziel.Add(new(ah, CodeVorschlagArt.Schluesselwort, "Schlusstag"));
                }
            }
            EigeneVorschlaege(ziel);
            Vorschlagshilfe.Dokumentwoerter(dokument, index, IstNameZeichen, ziel, FesteNamen());
        }

        /// <summary>Namen, die die Sprache selbst vorschlägt und die deshalb nicht als Dokumentwörter kommen, oder <see langword="null"/>.</summary>
        private protected virtual HashSet<string>? FesteNamen()
        {
            return null;
        }

        /// <summary>Vorschläge, die die Sprache selbst kennt.</summary>
        private protected virtual void EigeneVorschlaege(List<CodeVorschlag> ziel)
        {
        }

        /// <summary>Werte zu einem Attribut, sofern die Sprache sie kennt.</summary>
        private protected virtual void AttributWerte(string attribut, List<CodeVorschlag> ziel)
        {
        }

        /// <summary>
        /// Steht die Stelle in einem Attributwert, wird der Name des Attributs geliefert «kleingeschrieben, zum Nachschlagen», sonst <see langword="null"/>.
        /// </summary>
        private static string? AttributKontext(string t, int index)
        {
            index = Math.Clamp(index, 0, t.Length);
            // Searches backwards from the character just before the position for the nearest «<».
            int anfang = t.LastIndexOf('<', Math.Max(0, index - 1));
            if (anfang < 0)
            {
                return null;
            }
            // A «>» between that «<» and the position means the tag is already closed, so the
            // position is in content.
            for (int j = anfang; j < index; j++)
            {
                if (t[j] == '>')
                {
                    return null;
                }
            }
            int i = anfang + 1;
            while (i < index && IstNameZeichen(t[i]))
            {
                i++; // Den Namen des Tags überspringen.
            }
            // Walks the attributes up to the position; for «<a href="x» with the position at the
            // end, the name «href», «=» and the open quote are read and "href" is returned.
            while (i < index)
            {
                while (i < index && char.IsWhiteSpace(t[i]))
                {
                    i++;
                }
                int von = i;
                while (i < index && IstNameZeichen(t[i]))
                {
                    i++;
                }
                string neu = t[von..i];
                while (i < index && char.IsWhiteSpace(t[i]))
                {
                    i++;
                }
                if (i >= index || t[i] != '=')
                {
                    // When neither a name nor «=» was consumed, one character is stepped over so
                    // the loop always advances.
                    if (i == von)
                    {
                        i++; // Fremdes Zeichen, weiter geht es trotzdem.
                    }
                    continue;
                }
                i++; // Das «=».
                while (i < index && char.IsWhiteSpace(t[i]))
                {
                    i++;
                }
                // A position right after «=», or after whitespace following it, also counts as
                // inside the value.
                if (i >= index || t[i] is not ('"' or '\''))
                {
                    while (i < index && !char.IsWhiteSpace(t[i]) && t[i] != '>')
                    {
                        i++; // Ein Wert ohne Anführungszeichen.
                    }
                    if (i >= index)
                    {
                        return neu.ToLowerInvariant();
                    }
                    continue;
                }
                char q = t[i++];
                while (i < index && t[i] != q)
                {
                    i++;
                }
                // No closing quote before the position means the position lies inside this quoted
                // value.
                if (i >= index)
                {
                    return neu.ToLowerInvariant();
                }
                i++;
            }
            return null;
        }

        /// <summary>
        /// Wo das «</» direkt vor dem Wort an der Stelle beginnt, sonst <c>-1</c>.
        /// </summary>
        private static int SchlusstagAnfang(string t, int index)
        {
            // For «<a></b» with the position at the end, i goes back over «b» to 5, and the «</»
            // before it gives 3.
            int i = Math.Clamp(index, 0, t.Length);
            while (i > 0 && IstNameZeichen(t[i - 1]))
            {
                i--;
            }
            return i > 1 && t[i - 1] == '/' && t[i - 2] == '<' ? i - 2 : -1;
        }

        /// <summary>
        /// Das Element, das an der Stelle noch offensteht — mit einem Stapel von Namen, von vorn gelesen.
        /// </summary>
        private static string? OffenesElement(string t, int index)
        {
            index = Math.Clamp(index, 0, t.Length);
            Stack<string> stapel = new();
            int i = 0;
            // Elements are tracked from the start of the text up to the position, so the cost
            // grows with the length of the document.
            while (i < index)
            {
                if (t[i] != '<')
                {
                    i++;
                    continue;
                }
                if (Folgt(t, i, "<!--"))
                {
                    // When the end marker is missing, Suche plus the marker length equals the text
                    // length, which ends the loop.
                    i = Suche(t, i + 4, "-->") + 3;
                    continue;
                }
                if (Folgt(t, i, "<![CDATA["))
                {
                    i = Suche(t, i + 9, "]]>") + 3;
                    continue;
                }
                // Other «<!» and «<?» constructs, such as declarations and processing
                // instructions, are skipped up to the next «>» and never reach the stack.
                if (i + 1 < t.Length && (t[i + 1] is '!' or '?'))
                {
                    i = Suche(t, i + 2, ">") + 1;
                    continue;
                }
                bool zu = i + 1 < index && t[i + 1] == '/';
                int j = i + (zu ? 2 : 1);
                int von = j;
                while (j < t.Length && IstNameZeichen(t[j]))
                {
                    j++;
                }
                string name = t[von..j];
                int gt = Suche(t, j, ">");
                // A tag counts as self-closing when the character before its «>» is «/», as in
                // «<br/>».
                bool selbstschliessend = gt > 0 && gt - 1 >= 0 && t[gt - 1] == '/';
                if (zu)
                {
                    // A closing tag pops the top name without comparing it, matching the unchecked
                    // well-formedness noted in Vorschlaege.
                    if (stapel.Count > 0)
                    {
                        stapel.Pop();
                    }
                }
                else if (!selbstschliessend && name.Length > 0)
                {
                    stapel.Push(name);
                }
                // Resumes after the tag's «>»; a missing «>» takes i to the end of the text.
                i = gt < 0 ? t.Length : gt + 1;
            }
            return stapel.Count > 0 ? stapel.Peek() : null;
        }

        /// <summary>Steht hier genau dieses Wort.</summary>
        private static bool Folgt(string t, int i, string s)
        {
            // Compares ordinally through a span, with a length check first so short tails simply
            // fail.
            return i + s.Length <= t.Length && t.AsSpan(i, s.Length).SequenceEqual(s);
        }

        /// <summary>Wo das Muster ab der Stelle steht.</summary>
        /// <remarks>Fehlt es, ist das Ergebnis <c>t.Length - s.Length</c>, damit die Länge des Musters dazugezählt das Textende ergibt.</remarks>
        private static int Suche(string t, int i, string s)
        {
            i = Math.Clamp(i, 0, t.Length);
            int j = t.IndexOf(s, i, StringComparison.Ordinal);
            return j < 0 ? t.Length - s.Length : j;
        }
    }
}

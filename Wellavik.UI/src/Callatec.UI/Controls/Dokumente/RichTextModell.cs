/*
 * Keeps an editable document as a list of EditAbsatz paragraphs addressed by flat positions, where
 * each paragraph break counts as one character, and converts it to and from a FlowDocument. Lage
 * and Global translate between a flat position and a (paragraph, offset) pair. Every editing
 * method (insert, cut, delete, format) goes through Lage first and then works on the affected
 * paragraphs by their local offsets. The insert methods return the flat caret position after the
 * inserted content, computed with Global. Aus reads a FlowDocument's blocks and inlines into
 * paragraphs and format runs, and In writes the paragraphs back, rebuilding nested lists from each
 * paragraph's list style and level.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Bearbeitungsmodell eines Dokumentes: eine Liste von Absätzen; Positionen zählen die Zeichen
/// über alle Absätze, an jedem Absatzwechsel ein Zeichen.
/// </summary>
internal sealed class RichTextModell
{
    /// <summary>Größte Listenebene eines Absatzes.</summary>
    public const int MaxEbene = 8;

    /// <summary>
    /// Upper bound on Laenge that both Einfuegen overloads keep; text beyond it is cut, and a
    /// pasted model is flattened to plain text.
    /// </summary>
    public const int MaxZeichen = 10_000_000;

    /// <summary>
    /// Starts with one empty paragraph; Lage and the editing methods index Absaetze[0] and the last
    /// paragraph, so the list must not become empty.
    /// </summary>
    public List<EditAbsatz> Absaetze { get; } = new() { new EditAbsatz() };

    public int Laenge
    {
        get
        {
            // Count - 1 adds one character for each break between paragraphs: "ab" and "cde" give
            // 2 + 3 + 1 = 6.
            var summe = Absaetze.Count - 1;
            foreach (var absatz in Absaetze)
            {
                summe += absatz.Laenge;
            }

            return summe;
        }
    }

    /// <summary>
    /// Clears the default paragraph of the new model so the copy holds exactly one EditAbsatz.Klone
    /// result per paragraph, in the same order.
    /// </summary>
    public RichTextModell Klone()
    {
        var kopie = new RichTextModell();
        kopie.Absaetze.Clear();
        foreach (var absatz in Absaetze)
        {
            kopie.Absaetze.Add(absatz.Klone());
        }

        return kopie;
    }

    /// <summary>Absatzindex und Stelle im Absatz zu einer Position.</summary>
    public (int Absatz, int Stelle) Lage(int position)
    {
        // Clamping puts out-of-range positions at the document start or end. With "ab" and "cde",
        // position 3 fails 3 <= 2, drops by 3 to 0 and returns (1, 0); position 2 returns (0, 2),
        // so a position equal to a paragraph's length means that paragraph's end, not the next
        // one's start.
        position = Math.Clamp(position, 0, this.Laenge);
        for (var a = 0; a < Absaetze.Count; a++)
        {
            if (position <= Absaetze[a].Laenge)
            {
                return (a, position);
            }

            position -= Absaetze[a].Laenge + 1;
        }

        // Returns the end of the last paragraph if the loop finds no match.
        var letzter = Absaetze.Count - 1;
        return (letzter, Absaetze[letzter].Laenge);
    }

    /// <summary>
    /// Inverse of Lage: sums each earlier paragraph's length plus one for its break, then adds the
    /// offset, so Global(1, 0) for "ab" and "cde" is 3. An absatz past the end only counts existing
    /// paragraphs, and stelle is not checked against the paragraph length.
    /// </summary>
    public int Global(int absatz, int stelle)
    {
        var position = 0;
        for (var a = 0; a < absatz && a < Absaetze.Count; a++)
        {
            position += Absaetze[a].Laenge + 1;
        }

        return position + stelle;
    }

    public string Text(int von, int bis)
    {
        // Min and Max let callers pass the range ends in either order.
        var (vonAbsatz, vonStelle) = this.Lage(Math.Min(von, bis));
        var (bisAbsatz, bisStelle) = this.Lage(Math.Max(von, bis));
        var puffer = new StringBuilder();
        for (var a = vonAbsatz; a <= bisAbsatz; a++)
        {
            var absatzText = Absaetze[a].Text;
            // Only the first and last paragraphs are cut at the range ends; paragraphs in between
            // are taken whole.
            var anfang = a == vonAbsatz ? vonStelle : 0;
            var ende = a == bisAbsatz ? bisStelle : absatzText.Length;
            puffer.Append(absatzText, anfang, ende - anfang);
            // Each break becomes one '\n', so the result's length equals the range length: Text(0,
            // 6) for "ab" and "cde" gives "ab\ncde".
            if (a < bisAbsatz)
            {
                puffer.Append('\n');
            }
        }

        return puffer.ToString();
    }

    public string GanzerText => this.Text(0, this.Laenge);

    /// <summary>
    /// Asks the paragraph for its format at the local offset that Lage yields.
    /// </summary>
    public ZeichenFormat FormatBei(int position)
    {
        var (absatz, stelle) = this.Lage(position);
        return Absaetze[absatz].FormatBei(stelle);
    }

    /// <summary>Fügt Text ein; Zeilenumbrüche erzeugen neue Absätze.</summary>
    public int Einfuegen(int position, string text, ZeichenFormat format)
    {
        // Null or empty text leaves the model unchanged and returns the position as given.
        if (string.IsNullOrEmpty(text))
        {
            return position;
        }

        // Cuts the text so the total stays at MaxZeichen: at Laenge 9_999_998 only the first 2
        // characters are kept.
        if (this.Laenge + text.Length > MaxZeichen)
        {
            text = text.Substring(0, Math.Max(0, MaxZeichen - this.Laenge));
        }

        // CRLF is folded first so it yields a single break, then any lone CR becomes LF:
        // "a\r\nb\rc" splits into three parts and adds two paragraphs.
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var (absatz, stelle) = this.Lage(position);
        var teile = text.Split('\n');
        // The first part joins the paragraph at the position; each later part starts a new
        // paragraph.
        Absaetze[absatz].Einfuegen(stelle, teile[0], format);
        stelle += teile[0].Length;
        for (var i = 1; i < teile.Length; i++)
        {
            // What Teile returns at the current offset is inserted as the next paragraph, and the
            // next text part goes at its start, so the text that followed the original position
            // ends up after the last inserted part.
            var rest = Absaetze[absatz].Teile(stelle);
            Absaetze.Insert(++absatz, rest);
            Absaetze[absatz].Einfuegen(0, teile[i], format);
            stelle = teile[i].Length;
        }

        // stelle marks the end of the last inserted part, so the returned flat position is the
        // caret right after the insertion.
        return this.Global(absatz, stelle);
    }

    /// <summary>Kopie des Bereichs <paramref name="von"/>..<paramref name="bis"/>.</summary>
    public RichTextModell Ausschnitt(int von, int bis)
    {
        // Swapping lets callers pass the ends in either order.
        if (bis < von)
        {
            (von, bis) = (bis, von);
        }

        var (vonAbsatz, vonStelle) = this.Lage(von);
        var (bisAbsatz, bisStelle) = this.Lage(bis);
        var ergebnis = new RichTextModell();
        ergebnis.Absaetze.Clear();
        for (var a = vonAbsatz; a <= bisAbsatz; a++)
        {
            // Trimming is done on a clone of each touched paragraph.
            var absatz = Absaetze[a].Klone();
            // The tail is removed before the head so bisStelle is still measured from the
            // untrimmed start; with "abcdef", von 1 and bis 4, the paragraph goes to "abcd" and
            // then to "bcd".
            if (a == bisAbsatz)
            {
                absatz.Loesche(bisStelle, absatz.Laenge);
            }

            if (a == vonAbsatz)
            {
                absatz.Loesche(0, vonStelle);
            }

            ergebnis.Absaetze.Add(absatz);
        }

        return ergebnis;
    }

    /// <summary>Fügt <paramref name="stueck"/> ein; Absatz- und Ebenenstruktur bleiben erhalten.</summary>
    public int Einfuegen(int position, RichTextModell stueck)
    {
        // If the pasted model would push Laenge past MaxZeichen, it is inserted as plain text with
        // the format at the target, dropping its paragraph and run formats and letting the text
        // overload cut it.
        if (this.Laenge + stueck.Laenge > MaxZeichen)
        {
            return this.Einfuegen(position, stueck.GanzerText, this.FormatBei(position));
        }

        var (absatz, stelle) = this.Lage(position);
        // The target paragraph is split at the position; rest holds what Teile returns and is
        // appended to the last inserted paragraph at the end.
        var rest = Absaetze[absatz].Teile(stelle);
        // The first paragraph of stueck is joined onto the target paragraph with Haenge, while
        // every later one is inserted as a clone.
        Absaetze[absatz].Haenge(stueck.Absaetze[0]);
        // stelleEnde tracks the end of the inserted content before rest is appended, which is
        // where the returned caret goes.
        var stelleEnde = Absaetze[absatz].Laenge;
        for (var i = 1; i < stueck.Absaetze.Count; i++)
        {
            Absaetze.Insert(++absatz, stueck.Absaetze[i].Klone());
            stelleEnde = Absaetze[absatz].Laenge;
        }

        Absaetze[absatz].Haenge(rest);
        return this.Global(absatz, stelleEnde);
    }

    /// <summary>Löscht den Bereich; übergreifende Bereiche fassen die Randabsätze zusammen.</summary>
    public void Loesche(int von, int bis)
    {
        // Swapping lets callers pass the ends in either order.
        if (bis < von)
        {
            (von, bis) = (bis, von);
        }

        // An empty range changes nothing.
        if (bis == von)
        {
            return;
        }

        var (vonAbsatz, vonStelle) = this.Lage(von);
        var (bisAbsatz, bisStelle) = this.Lage(bis);
        // Within one paragraph only the local span is removed.
        if (vonAbsatz == bisAbsatz)
        {
            Absaetze[vonAbsatz].Loesche(vonStelle, bisStelle);
            return;
        }

        // Across paragraphs: trim the start paragraph's tail and the end paragraph's head, append
        // what remains of the end paragraph onto the start one, then remove every paragraph after
        // the start up to and including the end. For a range from paragraph 1 to paragraph 3, that
        // removes 2 entries from index 2.
        Absaetze[vonAbsatz].Loesche(vonStelle, Absaetze[vonAbsatz].Laenge);
        Absaetze[bisAbsatz].Loesche(0, bisStelle);
        Absaetze[vonAbsatz].Haenge(Absaetze[bisAbsatz]);
        Absaetze.RemoveRange(vonAbsatz + 1, bisAbsatz - vonAbsatz);
    }

    public void Formatiere(int von, int bis, Func<ZeichenFormat, ZeichenFormat> aendern)
    {
        if (bis < von)
        {
            (von, bis) = (bis, von);
        }

        var (vonAbsatz, vonStelle) = this.Lage(von);
        var (bisAbsatz, bisStelle) = this.Lage(bis);
        // Middle paragraphs are formatted whole; only the outer ones use the range offsets.
        // aendern maps each existing format to its new one.
        for (var a = vonAbsatz; a <= bisAbsatz; a++)
        {
            Absaetze[a].Formatiere(
                a == vonAbsatz ? vonStelle : 0,
                a == bisAbsatz ? bisStelle : Absaetze[a].Laenge,
                aendern);
        }
    }

    /// <summary>Wendet <paramref name="aendern"/> auf jeden Absatz des Bereichs an.</summary>
    public void Absatzformat(int von, int bis, Action<EditAbsatz> aendern)
    {
        // Because Lage maps a position at a paragraph's start to that paragraph, a range ending
        // just after a break also includes the next paragraph.
        var (vonAbsatz, _) = this.Lage(Math.Min(von, bis));
        var (bisAbsatz, _) = this.Lage(Math.Max(von, bis));
        for (var a = vonAbsatz; a <= bisAbsatz; a++)
        {
            aendern(Absaetze[a]);
        }
    }

    /// <summary>Aus einem <see cref="FlowDocument"/>; Tabellen werden als Text übernommen.</summary>
    public static RichTextModell Aus(FlowDocument dokument)
    {
        // A null document gives a model with one empty paragraph.
        var modell = new RichTextModell();
        if (dokument == null)
        {
            return modell;
        }

        // Cleared before reading so only paragraphs read from the blocks remain; if none are read,
        // one empty paragraph is added back below.
        modell.Absaetze.Clear();
        var besucht = 0;
        // besucht counts blocks across all recursion levels and table cells and is shared by ref.
        modell.Lies(dokument.Blocks, TextMarkerStyle.None, 0, 0, ref besucht);
        if (modell.Absaetze.Count == 0)
        {
            modell.Absaetze.Add(new EditAbsatz());
        }

        return modell;
    }

    private void Lies(BlockCollection bloecke, TextMarkerStyle liste, int ebene, int tiefe, ref int besucht)
    {
        // Blocks nested 64 levels deep or more are skipped.
        if (tiefe >= 64)
        {
            return;
        }

        foreach (var block in bloecke)
        {
            // Once one million blocks have been visited, the rest of this collection is skipped;
            // outer calls also stop at their next block, because the shared count stays over the
            // limit.
            if (++besucht > 1_000_000)
            {
                return;
            }

            // Block kinds not matched below are skipped.
            switch (block)
            {
                case Paragraph absatz:
                    var neu = new EditAbsatz
                    {
                        Ausrichtung = absatz.TextAlignment,
                        Liste = liste,
                        Ebene = ebene,
                    };
                    // Runs are rebuilt from the inlines. A paragraph without text keeps a
                    // zero-length run carrying its base format, which In writes back onto the
                    // Paragraph.
                    neu.Laeufe.Clear();
                    LiesInlines(absatz.Inlines, neu, Basis(absatz), 0);
                    if (neu.Laeufe.Count == 0)
                    {
                        neu.Laeufe.Add(new FormatLauf(0, Basis(absatz)));
                    }

                    Absaetze.Add(neu);
                    break;
                case Section section:
                    this.Lies(section.Blocks, liste, ebene, tiefe + 1, ref besucht);
                    break;
                case List folge:
                    foreach (var eintrag in folge.ListItems)
                    {
                        // List items take the list's marker, with no marker read as Disc so the
                        // paragraph still counts as a list entry. The level only rises for a list
                        // nested inside another, capped at MaxEbene, so a top-level list's items
                        // stay at the surrounding level.
                        this.Lies(
                            eintrag.Blocks,
                            folge.MarkerStyle == TextMarkerStyle.None ? TextMarkerStyle.Disc : folge.MarkerStyle,
                            liste == TextMarkerStyle.None ? ebene : Math.Min(MaxEbene, ebene + 1),
                            tiefe + 1,
                            ref besucht);
                    }

                    break;
                case Table tabelle:
                    foreach (var gruppe in tabelle.RowGroups)
                    {
                        foreach (var zeile in gruppe.Rows)
                        {
                            // Each table row becomes one plain paragraph: cells are joined by
                            // tabs, and each cell's text has its trailing breaks trimmed and its
                            // inner breaks turned into spaces before it is inserted with the
                            // default format.
                            var zeilenAbsatz = new EditAbsatz { Ebene = ebene };
                            var puffer = new StringBuilder();
                            for (var i = 0; i < zeile.Cells.Count; i++)
                            {
                                if (i > 0)
                                {
                                    puffer.Append('\t');
                                }

                                var zelle = new StringBuilder();
                                foreach (var zellblock in zeile.Cells[i].Blocks)
                                {
                                    zellblock.SammleText(zelle, ref besucht, tiefe + 1);
                                }

                                puffer.Append(zelle.ToString().TrimEnd('\n').Replace('\n', ' '));
                            }

                            zeilenAbsatz.Einfuegen(0, puffer.ToString(), default);
                            Absaetze.Add(zeilenAbsatz);
                        }
                    }

                    break;
                case BlockUIContainer:
                    // A block UI container becomes an empty paragraph, keeping a paragraph in its
                    // place.
                    Absaetze.Add(new EditAbsatz { Ebene = ebene });
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the paragraph's own local font settings, which form the base its inlines inherit.
    /// </summary>
    private static ZeichenFormat Basis(Paragraph p) => Format(p, default);

    /// <summary>
    /// Reads only locally set values, so anything not set on o keeps the value from basis; callers
    /// pass the parent's result down from paragraph to span to run. Empty families, non-finite
    /// sizes and null brushes are ignored.
    /// </summary>
    private static ZeichenFormat Format(WellavikObject o, ZeichenFormat basis)
    {
        var format = basis;
        if (o.TryReadLocalValue(TextElement.FontFamilyProperty, out string familie) && familie.Length > 0)
        {
            format = format with { Familie = familie };
        }

        if (o.TryReadLocalValue(TextElement.FontSizeProperty, out double groesse) && double.IsFinite(groesse))
        {
            format = format with { Groesse = groesse };
        }

        if (o.TryReadLocalValue(TextElement.FontWeightProperty, out int gewicht))
        {
            format = format with { Gewicht = gewicht };
        }

        if (o.TryReadLocalValue(TextElement.FontStyleProperty, out FontStyle stil))
        {
            format = format with { Stil = stil };
        }

        if (o.TryReadLocalValue(TextElement.ForegroundProperty, out Wellavik.UI.Media.Brush farbe) && farbe != null)
        {
            format = format with { Farbe = farbe };
        }

        if (o is Inline inline)
        {
            // Decorations are OR-ed onto the inherited ones, so an underline on a span and a
            // strike-through on its run both apply.
            format = format with { Linien = format.Linien | inline.TextDecorations };
            var hintergrund = inline.Background;
            if (hintergrund != null)
            {
                format = format with { Hintergrund = hintergrund };
            }

            if (inline.BaselineAlignment != BaselineAlignment.Baseline)
            {
                format = format with { Lage = inline.BaselineAlignment };
            }

            // A hyperlink's target is carried in the format of every run inside it.
            if (inline is Hyperlink verweis && verweis.NavigateUri != null)
            {
                format = format with { Verweis = verweis.NavigateUri };
            }
        }

        return format;
    }

    private static void LiesInlines(InlineCollection inlines, EditAbsatz a, ZeichenFormat basis, int tiefe)
    {
        // Inlines nested more than 64 levels deep are dropped.
        if (tiefe > 64)
        {
            return;
        }

        foreach (var inline in inlines)
        {
            var format = Format(inline, basis);
            switch (inline)
            {
                case Run lauf:
                    if (lauf.Text.Length > 0)
                    {
                        // Empty runs add neither text nor a format run, so each run's format
                        // covers exactly its text length.
                        a.Text.Append(lauf.Text);
                        a.Laeufe.Add(new FormatLauf(lauf.Text.Length, format));
                    }

                    break;
                case LineBreak:
                    a.Text.Append('\u2028'); // Zeilenwechsel innerhalb des Absatzes
                    a.Laeufe.Add(new FormatLauf(1, format));
                    break;
                // Embedded UI becomes the single character U+FFFC with its own one-character run,
                // keeping text length and run lengths aligned.
                case InlineUIContainer:
                    a.Text.Append('\uFFFC');
                    a.Laeufe.Add(new FormatLauf(1, format));
                    break;
                // Spans add no text; their format becomes the base for their children.
                case Span strang:
                    LiesInlines(strang.Inlines, a, format, tiefe + 1);
                    break;
            }
        }
    }

    /// <summary>In ein <see cref="FlowDocument"/>; Listen gleicher Art und Ebene bleiben gruppiert.</summary>
    public void In(FlowDocument dokument)
    {
        // Rewrites the document from scratch. listen is the stack of open lists, outermost first,
        // each paired with the level it serves.
        dokument.Blocks.Clear();
        var listen = new List<(List Liste, int Ebene)>();
        foreach (var absatz in Absaetze)
        {
            var paragraph = new Paragraph();
            if (absatz.Ausrichtung is { } ausrichtung)
            {
                paragraph.TextAlignment = ausrichtung;
            }

            // Each run takes the next laenge characters of the paragraph text as one inline.
            // Zero-length runs are skipped, except in an empty paragraph, where their format is
            // set on the Paragraph itself.
            var position = 0;
            foreach (var (laenge, format) in absatz.Laeufe)
            {
                if (laenge == 0)
                {
                    if (absatz.Text.Length == 0)
                    {
                        Formatiere(paragraph, format);
                    }

                    continue;
                }

                paragraph.Inlines.Add(Inline(absatz.Text.ToString(position, laenge), format));
                position += laenge;
            }

            // A plain paragraph closes every open list; a level above 0 becomes a left indent of
            // 24 per level, so level 2 gives 48.
            if (absatz.Liste == TextMarkerStyle.None)
            {
                listen.Clear();
                if (absatz.Ebene > 0)
                {
                    paragraph.Margin = new Thickness(absatz.Ebene * 24, 0, 0, 12);
                }

                dokument.Blocks.Add(paragraph);
                continue;
            }

            // Pops lists that are deeper than this paragraph, or at its level but with another
            // marker, so a marker change starts a new list.
            while (listen.Count > 0 &&
                (listen[listen.Count - 1].Ebene > absatz.Ebene ||
                 (listen[listen.Count - 1].Ebene == absatz.Ebene && listen[listen.Count - 1].Liste.MarkerStyle != absatz.Liste)))
            {
                listen.RemoveAt(listen.Count - 1);
            }

            // Opens a new list when none is left or the innermost one is shallower. At top level
            // it goes into the document, otherwise into the parent list's last item, or into a new
            // item when the parent has none. Levels 0, 1, 1, 0 with one marker give one outer list
            // whose first item holds a nested list of two items.
            if (listen.Count == 0 || listen[listen.Count - 1].Ebene < absatz.Ebene)
            {
                var folge = new List { MarkerStyle = absatz.Liste, Margin = new Thickness(0) };
                if (listen.Count == 0)
                {
                    dokument.Blocks.Add(folge);
                }
                else if (listen[listen.Count - 1].Liste.ListItems.Count > 0)
                {
                    var aktuell = listen[listen.Count - 1].Liste.ListItems;
                    aktuell[aktuell.Count - 1].Blocks.Add(folge);
                }
                else
                {
                    listen[listen.Count - 1].Liste.ListItems.Add(new ListItem(folge));
                }

                listen.Add((folge, absatz.Ebene));
            }

            // The paragraph becomes a new item of the innermost open list.
            paragraph.Margin = new Thickness(0, 0, 0, 4);
            listen[listen.Count - 1].Liste.ListItems.Add(new ListItem(paragraph));
        }
    }

    /// <summary>
    /// Turns U+2028 back into '\n' inside the Run and wraps the run in a Hyperlink when the format
    /// has a target.
    /// </summary>
    private static Inline Inline(string text, ZeichenFormat f)
    {
        Inline inline = new Run(text.Replace('\u2028', '\n'));
        Formatiere(inline, f);
        if (f.Verweis != null)
        {
            Hyperlink verweis = new Hyperlink { NavigateUri = f.Verweis };
            verweis.Inlines.Add(inline);
            inline = verweis;
        }

        return inline;
    }

    /// <summary>
    /// Writes only the values the format sets, so unset ones stay inherited from the enclosing
    /// element. Decorations, background and baseline apply to inlines only and are skipped at their
    /// defaults.
    /// </summary>
    private static void Formatiere(WellavikObject o, ZeichenFormat f)
    {
        if (f.Familie is { } familie)
        {
            o.SetValue(TextElement.FontFamilyProperty, familie);
        }

        if (f.Groesse is { } groesse)
        {
            o.SetValue(TextElement.FontSizeProperty, groesse);
        }

        if (f.Gewicht is { } gewicht)
        {
            o.SetValue(TextElement.FontWeightProperty, gewicht);
        }

        if (f.Stil is { } stil)
        {
            o.SetValue(TextElement.FontStyleProperty, stil);
        }

        if (f.Farbe is { } farbe)
        {
            o.SetValue(TextElement.ForegroundProperty, farbe);
        }

        if (o is Inline inline)
        {
            if (f.Linien != TextDecorations.None)
            {
                inline.TextDecorations = f.Linien;
            }

            var hintergrund = f.Hintergrund;
            if (hintergrund != null)
            {
                inline.Background = hintergrund;
            }

            if (f.Lage != BaselineAlignment.Baseline)
            {
                inline.BaselineAlignment = f.Lage;
            }
        }
    }
}

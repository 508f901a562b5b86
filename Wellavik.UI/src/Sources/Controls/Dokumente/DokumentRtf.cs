/*
 * Converts between RTF text and a FlowDocument in both directions. Reading is a single pass in
 * Leser. Braces push and pop a stack of Zustand records that hold character formatting. Control
 * words change that state or the table, list and paragraph flags. Plain text becomes Runs appended
 * to a lazily created paragraph, whose container those flags choose. Writing walks blocks and
 * inlines into a body first, collecting fonts and colours on the way, and only then prepends the
 * font and colour tables that the body's \f and \cf numbers refer to.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;


/// <summary>Liest und schreibt einen Teilsatz des Formats RTF als <see cref="FlowDocument"/>;
/// alles, was er nicht abbildet, wird verworfen, und was er nicht versteht,
/// ueberschlagen.</summary>
public static class DokumentRtf
{
    // Begrenzungen gegen zu grosse oder zu tief verschachtelte Eingaben.
    /// <summary>Wie viele Zeichen des RTF gelesen werden; der Rest wird abgeschnitten.</summary>
    public const int MaxLaenge = 20_000_000;

    /// <summary>Wie tief die Klammerverschachtelung gehen darf; tiefere Gruppen gelten nicht mehr
    /// als eigene.</summary>
    public const int MaxTiefe = 256;


    /// <summary>
    /// Thirty-two entries, one per byte from 0x80 to 0x9F, looked up at the byte minus 0x80.
    /// </summary>
    private static readonly string Hoch1252 =
        "€�‚ƒ„…†‡ˆ‰Š‹Œ�Ž�" +
        "�‘’“”•–—˜™š›œ�žŸ";


    /// <summary>
    /// Bytes outside 0x80 to 0x9F become the character with the same code, so 0xE9 becomes U+00E9,
    /// while 0x85 is read from index 5 of the table.
    /// </summary>
    private static char Windows1252(byte b) =>
        b is >= 0x80 and <= 0x9F ? Hoch1252[b - 0x80] : (char)b;


    /// <summary>Liest RTF und gibt ein <see cref="FlowDocument"/> zurueck; was nicht erkannt wird,
    /// faellt weg, ohne dass der Rest leidet.</summary>
    public static FlowDocument Lies(string rtf)
    {
        ArgumentNullException.ThrowIfNull(rtf);
        // Cutting the input bounds the single pass; a group cut open at the end simply never
        // closes, which the stack tolerates.
        if (rtf.Length > MaxLaenge) rtf = rtf[..MaxLaenge];
        Leser leser = new(rtf);
        // Lies must run before Dokument is read; the constructor leaves only an empty document.
        leser.Lies();
        return leser.Dokument;
    }


    // ============================================================= der Leser

    private sealed class Leser
    {
        private string _rtf;
        /// <summary>
        /// Font numbers from the font table, mapped to their names; an entry is filled when its
        /// group closes.
        /// </summary>
        private readonly Dictionary<int, string> _schriften;
        /// <summary>
        /// Colour table entries in order; an entry without any component is stored as null, as is
        /// the leading empty entry that Schreibe writes.
        /// </summary>
        private readonly List<Brush?> _farben;
        /// <summary>
        /// One Zustand per open group; the bottom entry is never removed, so Z stays valid even
        /// when there are more closing than opening braces.
        /// </summary>
        private readonly List<Zustand> _stapel;
        /// <summary>
        /// Collects the text of the font table entry being read.
        /// </summary>
        private readonly StringBuilder _feld;
        private Paragraph? _absatz;
        private TextAusrichtung? _ausrichtung;
        private bool _liste;
        private bool _inTabelle;
        /// <summary>
        /// The list that following list paragraphs join; cleared when a normal paragraph or a new
        /// table starts.
        /// </summary>
        private List? _offeneListe;
        private Table? _tabelle;
        private TableRow? _zeile;
        private TableCell? _zelle;
        /// <summary>
        /// Components of the colour table entry being built, reset at each semicolon.
        /// </summary>
        private int _farbe_r, _farbe_g, _farbe_b;
        private bool _farbeGesetzt;
        private int _schriftNummer;
        private int _ueberspringeZeichen;
        /// <summary>
        /// Opening braces beyond MaxTiefe push nothing, so they are counted here and their closing
        /// braces pass without popping a real state.
        /// </summary>
        private int _ueberlauf;
        /// <summary>
        /// Set when table content was ended by \pard or by a paragraph outside the table, so the
        /// next \trowd opens a new Table instead of adding a row.
        /// </summary>
        private bool _offeneTabelleBeendet;
        private char? _hoheHaelfte;
        public Leser(string rtf)
        {
            _rtf = rtf;
            Dokument = new FlowDocument { PagePadding = new Thickness(0) };
            _schriften = new Dictionary<int, string>();
            _farben = [];
            _stapel = [new Zustand()];
            _feld = new StringBuilder();
            // -1 means no font entry has been numbered yet, so GruppeEnde stores nothing.
            _schriftNummer = -1;
        }


        public FlowDocument Dokument { get; }

        /// <summary>
        /// Wort and Text mutate this object in place, which is what makes a change last exactly
        /// until its group closes.
        /// </summary>
        private Zustand Z => _stapel[^1];


        // ------------------------------------------------------------ der Lauf

        public void Lies()
        {
            int i = 0;
            while (i < _rtf.Length)
            {
                char c = _rtf[i];
                if (c == '{')
                {
                    // The copy inherits all formatting of the enclosing group, so in `{\b x}` x is
                    // bold and the outer text is unchanged after the brace.
                    if (_stapel.Count < MaxTiefe) _stapel.Add(Z with { });
                    else _ueberlauf++;
                    i++;
                }
                else if (c == '}')
                {
                    if (_ueberlauf > 0) _ueberlauf--;
                    else GruppeEnde();
                    i++;
                }
                else if (c == '\\')
                {
                    i = Steuerung(i);
                }
                else if (c is '\n' or '\r')
                {
                    // Line breaks in the RTF source carry no meaning and are dropped.
                    i++;
                }
                else
                {
                    int anfang = i;
                    while (i < _rtf.Length && _rtf[i] is not ('\n' or '\r' or '\\' or '{' or '}')) i++;
                    Text(_rtf[anfang..i]);
                }
            }

            // An empty or fully skipped input still yields one empty paragraph.
            if (Dokument.Blocks.Count == 0) Dokument.Blocks.Add(new Paragraph());
        }

        private void GruppeEnde()
        {
            // The name arrives as text inside the entry group and is complete only at its closing
            // brace.
            if (Z.Ziel == "fonttbl-eintrag" && _schriftNummer >= 0)
            {
                // Der Name der Schrift ohne das abschliessende Semikolon, etwa `Segoe UI;`.
                _schriften[_schriftNummer] = _feld.ToString().TrimEnd(';').Trim();
                _feld.Clear();
            }
            // Keeping the bottom state means surplus closing braces cannot empty the stack.
            if (_stapel.Count > 1) _stapel.RemoveAt(_stapel.Count - 1);
        }

        /// <summary>Hier beginnt ein Steuerwort; steht der Index danach. Die Kurzzeichen, die nicht
        /// ausgewertet werden, fallen weg.</summary>
        private int Steuerung(int i)
        {
            i++;
            if (i >= _rtf.Length) return i;

            char c = _rtf[i];
            // Escaped backslashes and braces are literal text.
            if (c is '\\' or '{' or '}') { Text(c.ToString()); return i + 1; }
            if (c == '\'')
            {
                // \'hh needs two hex digits; if they do not parse, only the apostrophe is consumed
                // and the following characters are read as text.
                if (i + 2 < _rtf.Length && byte.TryParse(_rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out byte b))
                {
                    if (_ueberspringeZeichen > 0) _ueberspringeZeichen--;
                    else Text((Windows1252(b)).ToString());
                    return i + 3;
                }
                return i + 1;
            }
            // \* marks the current group, normally the one just opened, as a destination whose
            // content is not shown.
            if (c == '*') { Z.Ueberspringen = true; return i + 1; }
            if (c == '~') { Text("\u00A0"); return i + 1; }
            // Optional and non-breaking hyphens are dropped.
            if (c is '-' or '_') return i + 1;
            if (!char.IsAsciiLetter(c))
            {
                // A backslash before a line break ends a paragraph like \par.
                if (c is '\n' or '\r') Absatz();
                return i + 1;
            }

            int anfang = i;
            while (i < _rtf.Length && char.IsAsciiLetter(_rtf[i])) i++;
            string wort = _rtf[anfang..i];

            int? zahl = null;
            int zahlAnfang = i;
            if (i < _rtf.Length && (_rtf[i] == '-' || char.IsAsciiDigit(_rtf[i])))
            {
                i++;
                while (i < _rtf.Length && char.IsAsciiDigit(_rtf[i])) i++;
                // A number too large for int, such as `\fs99999999999`, fails here.
                if (int.TryParse(_rtf.AsSpan(zahlAnfang, i - zahlAnfang),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int z)) zahl = z;
                // Eine Zahl, die sich nicht lesen laesst, wird mitsamt dem Wort ueberschlagen.
                else { if (i < _rtf.Length && _rtf[i] == ' ') i++; return i; }
            }
            // One space after a control word only delimits it and is not text.
            if (i < _rtf.Length && _rtf[i] == ' ') i++;

            Wort(wort, zahl);
            return i;
        }

        private void Wort(string wort, int? zahl)
        {
            Zustand z = Z;
            // Without a number a flag word means on: `\b` sets bold, `\b0` clears it.
            int v = zahl ?? 1;
            switch (wort)
            {
                // --- Die Tabellen sind Ziele: was in ihnen steht, ist kein Text.
                case "fonttbl":
                    // Ueberspringen keeps table text out of the document; Text routes it by Ziel
                    // before that check is reached.
                    z.Ziel = "fonttbl"; z.Ueberspringen = true; break;
                case "colortbl":
                    // A second colour table replaces the first instead of extending it.
                    z.Ziel = "colortbl"; z.Ueberspringen = true; _farben.Clear(); break;
                case "headerl" or "headerr" or "footerl" or "footerr" or "fldinst" or "rsidtbl" or "xmlnstbl"
                    or "stylesheet" or "info" or "pict" or "header" or "footer" or "listtable" or "themedata"
                    or "datastore" or "generator" or "listoverridetable" or "colorschememapping" or "latentstyles":
                    z.Ueberspringen = true; break;

                // --- Listen: das Einzugssymbol und seine Gestaltung nicht; was im Absatz steht, ja.
                case "pntext": z.Ziel = "pntext"; z.Ueberspringen = true; _liste = true; break;
                // These flag the paragraph as a list item; NeuerAbsatz reads the flag when the
                // paragraph is created.
                case "pnlvlblt" or "pnlvlbody" or "ls": _liste = true; break;

                // --- Die Schriften und die Farben.
                case "f":
                    // Inside the font table \f starts an entry and clears the collected name;
                    // elsewhere it selects the font for the text that follows.
                    if (z.Ziel is "fonttbl" or "fonttbl-eintrag") { z.Ziel = "fonttbl-eintrag"; _schriftNummer = v; _feld.Clear(); }
                    else z.Schrift = v;
                    break;
                // The when guard makes colour components outside the colour table match no case,
                // so they are ignored.
                case "red" when z.Ziel == "colortbl": _farbe_r = v; _farbeGesetzt = true; break;
                case "green" when z.Ziel == "colortbl": _farbe_g = v; _farbeGesetzt = true; break;
                case "blue" when z.Ziel == "colortbl": _farbe_b = v; _farbeGesetzt = true; break;
                // Example: \fs24 is 12 points, 12 * 96 / 72 = 16 units; \fs0 leaves the size
                // unset.
                case "fs":
                    // In halben Punkten; umgerechnet in Einheiten zu 1/96 Zoll.
                    z.Groesse = v > 0 ? Math.Min(v / 2d * 96d / 72d, 10000) : double.NaN;
                    break;
                case "b":       z.Fett = v != 0; break;
                case "i":       z.Kursiv = v != 0; break;
                case "ul":      z.Unter = v != 0; break;
                case "ulnone":  z.Unter = false; break;
                case "strike":  z.Durch = v != 0; break;
                case "super":   z.Lage = BaselineAlignment.Superscript; break;
                case "sub":     z.Lage = BaselineAlignment.Subscript; break;
                case "nosupersub": z.Lage = BaselineAlignment.Baseline; break;
                case "cf":      z.Farbe = v; break;
                case "highlight" or "cb" or "chcbpat": z.Hintergrund = v; break;
                // Resets character formatting but keeps the font, the fallback count and the
                // destination.
                case "plain":
                    z.Fett = z.Kursiv = z.Unter = z.Durch = false;
                    z.Lage = BaselineAlignment.Baseline;
                    z.Groesse = double.NaN; z.Farbe = -1; z.Hintergrund = -1;
                    break;

                case "uc": z.UnicodeErsatz = Math.Clamp(v, 0, 8); break;
                case "u" when zahl is int u:
                {
                    // Negative Zahlen sind vorzeichenbehaftete 16-Bit-Werte.
                    if (u < 0) u += 65536;
                    char? hoch = _hoheHaelfte;
                    _hoheHaelfte = null;
                    if (u is >= 0xD800 and <= 0xDBFF) _hoheHaelfte = (char)u;
                    else if (hoch is char h && u is >= 0xDC00 and <= 0xDFFF) Text(new string(new[] { h, (char)u }));
                    else
                    {
                        // A low surrogate without a preceding high one becomes U+FFFD.
                        bool ok = u is >= 0 and <= 0x10FFFF && !(u is >= 0xD800 and <= 0xDFFF);
                        Text(char.ConvertFromUtf32(ok ? u : 0xFFFD));
                    }
                    _ueberspringeZeichen = z.UnicodeErsatz;
                    break;
                }

                // --- Die Struktur. Die Tabellen haben ihre eigene, denn in einer Zelle ist ein Absatz
                // kein neuer Block des Dokuments.
                case "sect" or "page" or "par": Absatz(); break;
                case "pard":
                    // With `\trowd ... \pard\intbl`, as Schreibe writes it, the table is flagged
                    // as ended here and \intbl clears the flag again, so the row continues the
                    // same table; a lone \pard after the last \row leaves it set.
                    if (_inTabelle) _offeneTabelleBeendet = true;
                    _ausrichtung = null; _liste = false; _inTabelle = false;
                    break;
                case "ql": _ausrichtung = TextAusrichtung.Links; break;
                case "qc": _ausrichtung = TextAusrichtung.Zentriert; break;
                case "qr": _ausrichtung = TextAusrichtung.Rechts; break;
                case "qj": _ausrichtung = TextAusrichtung.Blocksatz; break;

                case "line": Inline(new LineBreak()); break;
                case "tab": Text("\t"); break;
                case "bullet": Text("•"); break;
                case "emdash": Text("—"); break;
                case "endash": Text("–"); break;
                case "lquote": Text("‘"); break;
                case "rquote": Text("’"); break;
                case "ldblquote": Text("“"); break;
                case "rdblquote": Text("”"); break;

                case "trowd":
                    _inTabelle = true;
                    if (_tabelle == null || _offeneTabelleBeendet)
                    {
                        // Die Tabellenzeilen stehen einzeln in der Datei und nicht gruppiert; ist die
                        // vorige Tabelle abgeschlossen, beginnt hier eine neue.
                        _tabelle = new Table();
                        _tabelle.RowGroups.Add(new TableRowGroup());
                        Dokument.Blocks.Add(_tabelle);
                        // A list before the table does not continue after it.
                        _offeneListe = null;
                        _offeneTabelleBeendet = false;
                    }
                    // The row itself is created by ZielBloecke when the first cell content
                    // arrives.
                    _zeile = null;
                    break;
                case "intbl": _inTabelle = true; _offeneTabelleBeendet = false; break;
                // Calling ZielBloecke keeps an empty cell as a cell; resetting _zelle makes the
                // next content open a new one.
                case "cell": ZielBloecke(); AbsatzFertig(); _zelle = null; break;
                case "row":  AbsatzFertig(); _zeile = null; _zelle = null; break;
            }
        }

        private void Text(string text)
        {
            if (text.Length == 0) return;
            // Fallback characters may begin a longer text run; only that many are cut from the
            // front.
            if (_ueberspringeZeichen > 0)
            {
                int n = Math.Min(_ueberspringeZeichen, text.Length);
                _ueberspringeZeichen -= n;
                text = text[n..];
                if (text.Length == 0) return;
            }

            Zustand z = Z;
            // Routing by Ziel comes before the Ueberspringen check in Inline, which is how the
            // tables are read even though their groups are skipped.
            if (z.Ziel == "fonttbl-eintrag") { _feld.Append(text); return; }
            if (z.Ziel == "colortbl")
            {
                // Each semicolon closes one entry: `{\colortbl ;\red255\green0\blue0;}` yields
                // [null, red], and \cf1 then picks red.
                foreach (char c in text) if (c == ';')
                {
                    _farben.Add(_farbeGesetzt
                        ? new SolidColorBrush(Color.FromRgb((byte)Math.Clamp(_farbe_r, 0, 255), (byte)Math.Clamp(_farbe_g, 0, 255), (byte)Math.Clamp(_farbe_b, 0, 255)))
                        : null);
                    _farbe_r = _farbe_g = _farbe_b = 0; _farbeGesetzt = false;
                }
                return;
            }

            var run = new Run(text);
            // FormatWoerter writes \b for any weight of 600 or more, so 700 survives a round trip.
            if (z.Fett) run.FontWeight = 700;
            if (z.Kursiv) run.FontStyle = FontStyle.Italic;
            TextDecorations deko = (z.Unter ? TextDecorations.Underline : TextDecorations.None)
                                 | (z.Durch ? TextDecorations.Strikethrough : TextDecorations.None);
            if (deko != TextDecorations.None) run.TextDecorations = deko;
            if (z.Lage != BaselineAlignment.Baseline) run.BaselineAlignment = z.Lage;
            // An unset size stays NaN and leaves the run's size inherited.
            if (double.IsFinite(z.Groesse) && z.Groesse > 0) run.FontSize = Math.Round(z.Groesse, 2);
            if (z.Schrift >= 0 && _schriften.TryGetValue(z.Schrift, out string? schrift) && schrift.Length > 0)
                run.FontFamily = schrift;
            // Index 0 is excluded, so \cf0 and \highlight0 keep the default colour; indices past
            // the table or at empty entries are ignored too.
            if (z.Farbe is > 0 and var f && f < _farben.Count && _farben[f] is Brush farbe)
                run.Foreground = farbe;
            if (z.Hintergrund is > 0 and var h && h < _farben.Count && _farben[h] is Brush hintergrund)
                run.Background = hintergrund;

            Inline(run);
        }

        /// <summary>Haengt ein Inline an den laufenden Absatz; mehr als hunderttausend je Absatz
        /// werden verworfen.</summary>
        private void Inline(Inline inline)
        {
            // Text in skipped destinations such as \pntext, \* groups or headers never reaches the
            // document.
            if (Z.Ueberspringen) return;
            Paragraph absatz = _absatz ?? (_absatz = NeuerAbsatz());
            if (absatz.Inlines.Count < 100000) absatz.Inlines.Add(inline);
        }

        /// <summary>Die Bloecke, in die gerade geschrieben wird: in einer Tabelle die der Zelle, sonst
        /// die des Dokuments.</summary>
        private BlockCollection ZielBloecke()
        {
            if (!_inTabelle || _tabelle == null) return Dokument.Blocks;
            // Row and cell are created on demand in the last row group, which \trowd added.
            if (_zeile == null) _tabelle.RowGroups[^1].Rows.Add(_zeile = new TableRow());
            if (_zelle == null) _zeile.Cells.Add(_zelle = new TableCell());
            return _zelle.Blocks;
        }

        private Paragraph NeuerAbsatz()
        {
            var a = new Paragraph();
            if (_ausrichtung is TextAusrichtung an) a.TextAlignment = an;
            // Inside a table cell list paragraphs are not built; they go to the cell as plain
            // paragraphs.
            if (_liste && !_inTabelle)
            {
                if (_offeneListe == null)
                {
                    _offeneListe = new List();
                    Dokument.Blocks.Add(_offeneListe);
                }
                a.Margin = new Thickness(0, 0, 0, 4);
                // A list item also ends a running table, so a following \trowd starts a new one.
                _offeneTabelleBeendet = true;
                _offeneListe.ListItems.Add(new ListItem(a));
                return a;
            }
            // Nach einem Absatz ausserhalb einer Liste endet eine Liste; eine angefangene Tabelle ebenfalls.
            if (!_inTabelle) { _offeneListe = null; _offeneTabelleBeendet = true; }
            ZielBloecke().Add(a);
            return a;
        }

        /// <summary>
        /// The next text then opens a new paragraph through NeuerAbsatz.
        /// </summary>
        private void AbsatzFertig() => _absatz = null;

        private void Absatz()
        {
            if (Z.Ueberspringen) return;
            // An empty paragraph, as from two \par in a row, is still created, so blank lines
            // survive.
            if (_absatz == null) { NeuerAbsatz(); }
            _absatz = null;
        }
    }


    // ============================================================== Schreiben

    /// <summary>Schreibt ein <see cref="FlowDocument"/> als RTF; was hier nicht abgebildet wird
    /// (Spaltenbreiten, Bilder, Verweise), faellt weg.</summary>
    public static string Schreibe(FlowDocument dokument)
    {
        ArgumentNullException.ThrowIfNull(dokument);

        // Segoe UI is entry 0, and \deff0 makes it the default; runs naming other fonts append
        // them.
        var schriften = new List<string> { "Segoe UI" };
        var farben = new List<Color>();
        var body = new StringBuilder();
        // The body goes first because the \f and \cf numbers it assigns fill schriften and farben,
        // from which the header tables are then built.
        Bloecke(body, dokument.Blocks, schriften, farben, 0, false);

        var sb = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl");
        for (int i = 0; i < schriften.Count; i++)
            sb.Append("{\\f").Append(i.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(' ').Append(Maskiere(schriften[i])).Append(";}");
        sb.Append('}');
        if (farben.Count > 0)
        {
            // The leading semicolon is the empty automatic entry, which is why Farbnummer adds
            // one.
            sb.Append("{\\colortbl ;");
            foreach (Color c in farben)
                sb.Append("\\red").Append(c.R.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append("\\green").Append(c.G.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append("\\blue").Append(c.B.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            sb.Append('}');
        }
        sb.Append("\r\n").Append(body).Append('}');
        return sb.ToString();
    }

    private static void Bloecke(StringBuilder sb, BlockCollection bloecke, List<string> schriften,
        List<Color> farben, int tiefe, bool liste)
    {
        // Sections and lists nested deeper than 64 levels are not written.
        if (tiefe >= 64) return;
        foreach (Block? block in bloecke)
        {
            switch (block)
            {
                case Paragraph pa:
                    sb.Append(@"\pard").Append(pa.TextAlignment switch
                    {
                        TextAusrichtung.Zentriert => @"\qc",
                        TextAusrichtung.Rechts => @"\qr",
                        TextAusrichtung.Links => @"\ql",
                        TextAusrichtung.Blocksatz => @"\qj",
                        _ => ""
                    });
                    // List paragraphs get a \pntext group, which the reader skips but uses to flag
                    // a list item; otherwise a space delimits the alignment word.
                    sb.Append(liste ? @"{\pntext\bullet\tab}" : " ");
                    Inlines(sb, pa.Inlines, schriften, farben, 0);
                    sb.Append(@"\par").Append("\r\n");
                    break;
                case Section se: Bloecke(sb, se.Blocks, schriften, farben, tiefe + 1, liste); break;
                // Nested lists are flattened: every item's blocks become bullet paragraphs at one
                // level.
                case List li:
                    foreach (ListItem eintrag in li.ListItems)
                        Bloecke(sb, eintrag.Blocks, schriften, farben, tiefe + 1, true);
                    break;
                case Table ta:
                    // RTF kennt keine Spaltenbreiten, nur Zellbegrenzungen: jede Zelle erhaelt eine
                    // feste Breite von 2000 Twips.
                    foreach (TableRowGroup gruppe in ta.RowGroups)
                    foreach (TableRow zeile in gruppe.Rows)
                    {
                        sb.Append(@"\trowd");
                        for (int i = 1; i <= zeile.Cells.Count; i++)
                            sb.Append(@"\cellx").Append((i * 2000).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        sb.Append("\r\n");
                        foreach (TableCell zelle in zeile.Cells)
                        {
                            sb.Append(@"\pard\intbl ");
                            bool erste = true;
                            // Only a cell's paragraphs are written, each after the first preceded
                            // by \line, so the cell's content comes back as one paragraph.
                            foreach (Block inhalt in zelle.Blocks)
                                if (inhalt is Paragraph absatz)
                                {
                                    if (!erste) sb.Append(@"\line ");
                                    Inlines(sb, absatz.Inlines, schriften, farben, 0);
                                    erste = false;
                                }
                            sb.Append(@"\cell").Append("\r\n");
                        }
                        sb.Append(@"\row").Append("\r\n");
                    }
                    // This \pard flags the table as ended for the reader, so a following table is
                    // read as a separate one.
                    sb.Append(@"\pard").Append("\r\n");
                    break;
            }
        }
    }

    private static void Inlines(StringBuilder sb, InlineCollection inlines, List<string> schriften,
        List<Color> farben, int tiefe)
    {
        if (tiefe > 64) return;
        foreach (Inline inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    // Each run gets its own group so its formatting does not leak into the inlines
                    // after it.
                    sb.Append('{');
                    Format(sb, run, schriften, farben);
                    sb.Append(Maskiere(run.Text));
                    sb.Append('}');
                    break;
                case LineBreak:
                    sb.Append(@"\line ");
                    break;
                // A span's formatting reaches its children through the enclosing group; they write
                // only what they set themselves.
                case Span span:
                    sb.Append('{');
                    Format(sb, span, schriften, farben);
                    Inlines(sb, span.Inlines, schriften, farben, tiefe + 1);
                    sb.Append('}');
                    break;
            }
        }
    }

    private static void Format(StringBuilder sb, Inline i, List<string> schriften, List<Color> farben)
    {
        int vorher = sb.Length;
        FormatWoerter(sb, i, schriften, farben);
        // The space ends the last control word so text starting with a letter or digit is not read
        // as part of it; without formatting nothing is added.
        if (sb.Length > vorher) sb.Append(' ');
    }

    private static void FormatWoerter(StringBuilder sb, Inline i, List<string> schriften, List<Color> farben)
    {
        // Weight, style, size, font and foreground are written only when set locally, so inherited
        // values come from the enclosing span's group.
        if (i.TryReadLocalValue(TextElement.FontWeightProperty, out int gewicht))
            sb.Append(gewicht >= 600 ? @"\b" : @"\b0");
        if (i.TryReadLocalValue(TextElement.FontStyleProperty, out FontStyle stil))
            sb.Append(stil == FontStyle.Italic ? @"\i" : @"\i0");
        if ((i.TextDecorations & TextDecorations.Underline) != 0) sb.Append(@"\ul");
        if ((i.TextDecorations & TextDecorations.Strikethrough) != 0) sb.Append(@"\strike");
        if (i.BaselineAlignment == BaselineAlignment.Superscript) sb.Append(@"\super");
        if (i.BaselineAlignment == BaselineAlignment.Subscript) sb.Append(@"\sub");
        if (i.TryReadLocalValue(TextElement.FontSizeProperty, out double groesse) && double.IsFinite(groesse))
            sb.Append(@"\fs").Append(((int)Math.Round(groesse * 72 / 96 * 2)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (i.TryReadLocalValue(TextElement.FontFamilyProperty, out string? schrift) && schrift.Length > 0)
        {
            int nummer = schriften.IndexOf(schrift);
            // A font not seen yet gets the next number, which the font table later lists at that
            // position.
            if (nummer < 0) { schriften.Add(schrift); nummer = schriften.Count - 1; }
            sb.Append(@"\f").Append(nummer.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (i.TryReadLocalValue(TextElement.ForegroundProperty, out Brush? v)
            && v is SolidColorBrush pinsel)
            sb.Append(@"\cf").Append(Farbnummer(farben, pinsel.Color).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (i.Background is SolidColorBrush hintergrund)
            sb.Append(@"\highlight").Append(Farbnummer(farben, hintergrund.Color).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static int Farbnummer(List<Color> farben, Color c)
    {
        // `1+` von Anfang an gezaehlt: die Farbtabelle hat ihren namenlosen Eintrag ohnehin voran.

        int nummer = farben.IndexOf(c with { A = 255 });
        if (nummer < 0) { farben.Add(c with { A = 255 }); nummer = farben.Count - 1; }
        return nummer + 1;
    }

    private static string Maskiere(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '\t': sb.Append(@"\tab "); break;
                case '\n': sb.Append(@"\line "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append(@"\u").Append(((short)c).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('?');
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formatting of one group, copied on each opening brace; -1 and NaN mean not set, and
    /// UnicodeErsatz starts at one fallback character.
    /// </summary>
    private sealed record Zustand
    {
        public bool Fett, Kursiv, Unter, Durch;
        public BaselineAlignment Lage;
        public int Schrift = -1;
        public int Farbe = -1;
        public int Hintergrund = -1;
        public double Groesse = double.NaN;
        public bool Ueberspringen;
        public string? Ziel;
        public int UnicodeErsatz = 1;
    }
}

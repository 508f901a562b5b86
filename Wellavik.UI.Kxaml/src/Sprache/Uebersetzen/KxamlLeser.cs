/*
 * Parses KXAML text into an immutable KxKnoten tree with source positions, collecting diagnostics
 * rather than throwing. LiesBaum drives an XmlReader with DTDs prohibited. It pushes a Baustelle
 * for each open element and turns it into a KxKnoten at its end tag, attaching it to its parent or
 * making it the root. Limits on size, depth, node count, attribute count and value length stop
 * reading at the first breach with one diagnostic. Zeilen converts reader positions into editor
 * positions, where U+0085, U+2028 and U+2029 also break lines. WertOrt and StehtUnveraendert
 * locate attribute values in the raw text.
 */
using System; using System.Collections.Generic; using System.IO; using System.Xml; namespace Wellavik.UI.Kxaml { internal static class KxamlLeser { private const string XmlnsUri = "http://www.w3.org/2000/xmlns/"; public static Dokument Lies(string pfad, string? text)
	      { var meldungen = new List<DiagnoseInfo>();
	        try
	        { var wurzel = LiesBaum(text ?? "", meldungen);
	          // A document that has any diagnostic gets a null root, so later steps see
	          // diagnostics only.
	          return new Dokument(pfad, meldungen.Count == 0 ? wurzel : null, new EquatableArray<DiagnoseInfo>(meldungen.ToArray()));
	        }
	        catch (Exception ausnahme)
	        { meldungen.Add(new DiagnoseInfo("KX0001", Ort.Anfang, 0, $"Interner Fehler des KXAML-Generators beim Lesen der Datei ({ausnahme.GetType().Name})."));
	          return new Dokument(pfad, null, new EquatableArray<DiagnoseInfo>(meldungen.ToArray()));
	        }
	      }
	    private static KxKnoten? LiesBaum(string text, List<DiagnoseInfo> meldungen)
	      { if (text.Length > 2097152) return Melde(meldungen, "KX0003", Ort.Anfang, $"Die Datei hat {text.Length} Zeichen, erlaubt sind {2097152}.");
	        // Without this pre-check, a file made only of whitespace, comments or processing
	        // instructions would surface as a reader exception (KX0002) rather than KX0007.
	        if (OhneWurzel(text)) return Melde(meldungen, "KX0007", Ort.Anfang, "Die Datei enthält kein Wurzelelement.");
	        var zeilen = new Zeilen(text);
	        // With DTDs prohibited and no resolver, a DOCTYPE makes the reader throw; that is
	        // reported as KX0002 using HatDtd's message. Comments, processing instructions and
	        // whitespace-only text never become nodes.
	        var einstellungen = new XmlReaderSettings
	          { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true,
	            IgnoreProcessingInstructions = true, IgnoreWhitespace = true, MaxCharactersInDocument = 2097152, CloseInput = true };
	        var stapel = new Stack<Baustelle>();
	        KxKnoten? wurzel = null;
	        // Elements and text/CDATA nodes share this one counter against the 20000 limit.
	        int anzahl = 0;
	        using (var leser = XmlReader.Create(new StringReader(text), einstellungen))
	        { var liStapel = (IXmlLineInfo)leser;
	          try
	          { while (leser.Read())
	            { Ort ort = zeilen.Umrechnen(liStapel.LineNumber, liStapel.LinePosition);
	              switch (leser.NodeType)
	              { case XmlNodeType.Element:
	                  if (++anzahl > 20000) return Melde(meldungen, "KX0005", ort, $"Mehr als {20000} Elemente und Texte.");
	                  // The stack holds the open ancestors, so an element nested 65 levels deep is
	                  // rejected.
	                  if (stapel.Count >= 64) return Melde(meldungen, "KX0004", ort, $"Elemente dürfen höchstens {64} Stufen tief geschachtelt sein.");
	                  if (leser.AttributeCount > 128) return Melde(meldungen, "KX0005", ort, $"Ein Element hat höchstens {128} Attribute.");
	                  string ns = leser.NamespaceURI;
	                  string name = leser.LocalName;
	                  // These are read before MoveToAttribute, because the reader's properties
	                  // then describe the current attribute. MoveToElement below returns the
	                  // reader to the element so that Read continues from there.
	                  bool leerElement = leser.IsEmptyElement;
	                  var attribute = new List<KxAttribut>();
	                  var nsp = new List<KxNamensraum>();
	                  for (int i = 0; i < leser.AttributeCount; i++)
	                  { leser.MoveToAttribute(i);
	                    Ort attributOrt = zeilen.Umrechnen(liStapel.LineNumber, liStapel.LinePosition);
	                    if (leser.Value.Length > 65536) return Melde(meldungen, "KX0006", attributOrt, $"Der Wert hat {leser.Value.Length} Zeichen, erlaubt sind {65536}.");
	                    // Namespace declarations are kept apart: plain xmlns yields prefix "", and
	                    // xmlns:p yields "p".
	                    if (leser.NamespaceURI == XmlnsUri) nsp.Add(new KxNamensraum(leser.Prefix.Length == 0 ? "" : leser.LocalName, leser.Value));
	                    else
	                    { Ort wertOrt = WertOrt(text, zeilen.Editor, attributOrt, leser.Name.Length);
	                      attribute.Add(new KxAttribut(leser.NamespaceURI, leser.LocalName, leser.Value, attributOrt, wertOrt, StehtUnveraendert(text, zeilen.Editor, wertOrt, leser.Value)));
	                    }
	                  }
	                  leser.MoveToElement();
	                  var baustelle = new Baustelle(ns, name, ort, attribute.ToArray(), nsp.ToArray());
	                  // An empty element has no EndElement, so it is finished immediately instead
	                  // of being pushed.
	                  if (leerElement) Haenge(stapel, baustelle.Fertig(), ref wurzel);
	                  else stapel.Push(baustelle);
	                  break;
	                case XmlNodeType.EndElement:
	                  // The reader only reports an end tag that matches the innermost open
	                  // element, so the popped Baustelle is that element.
	                  Haenge(stapel, stapel.Pop().Fertig(), ref wurzel);
	                  break;
	                case XmlNodeType.Text:
	                case XmlNodeType.CDATA:
	                  if (++anzahl > 20000) return Melde(meldungen, "KX0005", ort, $"Mehr als {20000} Elemente und Texte.");
	                  string wert = leser.Value;
	                  if (wert.Length > 65536) return Melde(meldungen, "KX0006", ort, $"Der Text hat {wert.Length} Zeichen, erlaubt sind {65536}.");
	                  // Text becomes a leaf with empty namespace and name, carrying its content in
	                  // the last argument.
	                  if (stapel.Count > 0) stapel.Peek().Kinder.Add(new KxKnoten("", "", ort, EquatableArray<KxAttribut>.Leer, EquatableArray<KxNamensraum>.Leer, EquatableArray<KxKnoten>.Leer, wert));
	                  break;
	              }
	            }
	          }
	          catch (XmlException ausnahme)
	          { Ort ort = ausnahme.LineNumber > 0 ? zeilen.Umrechnen(ausnahme.LineNumber, ausnahme.LinePosition) : zeilen.Umrechnen(Math.Max(1, liStapel.LineNumber), liStapel.LinePosition);
	            return Melde(meldungen, "KX0002", ort, XmlText(text));
	          }
	          if (wurzel == null) return Melde(meldungen, "KX0007", Ort.Anfang, "Die Datei enthält kein Wurzelelement.");
	          return wurzel;
	        }
	      }
	    private static string XmlText(string text) => HatDtd(text) ? "DTDs und Entitätsdeklarationen sind in KXAML nicht erlaubt." : "Die Datei ist kein wohlgeformtes XML (etwa ein nicht oder falsch geschlossenes Element, ein doppeltes Attribut, eine unbekannte Entität oder ein ungültiges Zeichen).";
	    /// <summary>XML-Leerraum: Leerzeichen, Tab, Zeilenumbrüche (LF, CR; U+0085 ist kein Leerraum).</summary>
	    internal static bool XmlLeerraum(char z) => z is ' ' or '\t' or '\n' or '\r';
	    /// <summary>
	    /// Looks for "&lt;!DOCTYPE" case-insensitively, but only outside comments. For "&lt;!--
	    /// &lt;!DOCTYPE --&gt;" it returns false, and an unclosed comment ends the search with
	    /// false.
	    /// </summary>
	    private static bool HatDtd(string text)
	      { int i = 0;
	        while (i < text.Length)
	        { int ko = text.IndexOf("<!--", i, StringComparison.Ordinal);
	          int grenze = ko < 0 ? text.Length : ko;
	          if (text.IndexOf("<!DOCTYPE", i, grenze - i, StringComparison.OrdinalIgnoreCase) >= 0) return true;
	          if (ko < 0) return false;
	          int ende = text.IndexOf("-->", ko + 4, StringComparison.Ordinal);
	          if (ende < 0) return false;
	          i = ende + 3;
	        }
	        return false;
	      }
	    /// <summary>Prüft, ob die Datei nur aus Leerraum, Bytereihenfolgezeichen, Verarbeitungsanweisungen und Kommentaren besteht, also kein Wurzelelement hat.</summary>
	    private static bool OhneWurzel(string text)
	      { int i = 0;
	        // Byte order marks and whitespace are skipped, and each "<?…?>" or "<!--…-->" is
	        // jumped over. Example: "<?xml ?>\n<!-- x -->" gives true. Anything else, or an
	        // unclosed construct, gives false and is left for the reader to report.
	        while (i < text.Length)
	        { if (XmlLeerraum(text[i]) || text[i] == '\uFEFF') { i++; continue; }
	          int ende;
	          if (string.CompareOrdinal(text, i, "<?", 0, 2) == 0) { int e = text.IndexOf("?>", i + 2, StringComparison.Ordinal); ende = e < 0 ? -1 : e + 2; }
	          else if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0) { int e = text.IndexOf("-->", i + 4, StringComparison.Ordinal); ende = e < 0 ? -1 : e + 3; }
	          else return false;
	          if (ende < 0) return false;
	          i = ende;
	        }
	        return true;
	      }
	    /// <summary>
	    /// Always returns null, so callers can write "return Melde(...)" to stop parsing.
	    /// </summary>
	    private static KxKnoten? Melde(List<DiagnoseInfo> meldungen, string id, Ort ort, string text)
	      { meldungen.Add(new DiagnoseInfo(id, ort, 1, text));
	        return null;
	      }
	    private static void Haenge(Stack<Baustelle> stapel, KxKnoten fertig, ref KxKnoten? wurzel)
	      { if (stapel.Count > 0) stapel.Peek().Kinder.Add(fertig); else wurzel = fertig;
	      }
	    /// <summary>
	    /// A CR counts only when no LF follows, so "a\r\nb" breaks once, at the LF (index 2). In
	    /// editor mode NEL, LS and PS also count as breaks.
	    /// </summary>
	    private static bool IstUmbruch(string text, int i, bool editor)
	      { char z = text[i];
	        if (z == '\n') return true;
	        if (z == '\r') return i + 1 >= text.Length || text[i + 1] != '\n';
	        return editor && z is '\u0085' or '\u2028' or '\u2029';
	      }
	    /// <summary>
	    /// True only when the decoded value appears verbatim at its editor position and is directly
	    /// followed by a quote. For x="a&amp;amp;b", the value "a&amp;b" does not match the raw
	    /// text.
	    /// </summary>
	    private static bool StehtUnveraendert(string text, int[] zeilen, Ort wertOrt, string wert)
	      { if (wertOrt.Zeile < 1 || wertOrt.Zeile > zeilen.Length) return false;   // 3.6 h.7.3: diese Rechnung ist die Zeilenzählung des Editors (3.6.1)
	        int anfang = zeilen[wertOrt.Zeile - 1] + wertOrt.Spalte - 1;
	        // Keeping anfang + wert.Length below the text length guarantees that the closing-quote
	        // index read below exists.
	        if (anfang < 0 || anfang + wert.Length >= text.Length) return false;
	        // Values containing editor-only line breaks are rejected, since their editor position
	        // no longer lines up with the raw offsets.
	        if (wert.IndexOfAny(new[] { '\u0085', '\u2028', '\u2029' }) >= 0) return false;
	        return string.CompareOrdinal(text, anfang, wert, 0, wert.Length) == 0 && (text[anfang + wert.Length] is '"' or '\'');
	      }
	    /// <summary>Editor-Ort des Wertes (3.6 h.3.2a).</summary>
	    private static Ort WertOrt(string text, int[] zeilen, Ort attribut, int namenslaenge)
	      { if (attribut.Zeile < 1 || attribut.Zeile > zeilen.Length) return attribut;
	        int zeile = attribut.Zeile; int zeilenAnfang = zeilen[zeile - 1];
	        // Scanning starts just after the attribute name and walks over '=' and whitespace to
	        // the opening quote.
	        int p = zeilenAnfang + attribut.Spalte - 1 + namenslaenge;
	        // Stops after 4096 characters; if no quote is found, the attribute's own position is
	        // returned.
	        for (int schritt = 0; p >= 0 && p < text.Length && schritt < 4096; p++, schritt++)
	        { char z = text[p];
	          // Returns the 1-based column after the quote, i.e. the first value character. With
	          // the line starting at 0 and the quote at index 5, that is column 7.
	          if (z is '"' or '\'') return new Ort(zeile, p - zeilenAnfang + 2);
	          // Line breaks between the name and the quote advance the line, so the result stays a
	          // valid editor position.
	          if (IstUmbruch(text, p, editor: true)) { zeile++; zeilenAnfang = p + 1; }
	        }
	        return attribut;
	      }
	    /// <summary>
	    /// Mutable holder for an open element, collecting its children until the end tag turns it
	    /// into a KxKnoten.
	    /// </summary>
	    private sealed class Baustelle
	      { public readonly List<KxKnoten> Kinder;
	        private string ns; private string name; private Ort ort; private KxAttribut[] attribute; private KxNamensraum[] namensraeume;
	        public Baustelle(string ns, string name, Ort ort, KxAttribut[] attribute, KxNamensraum[] namensraeume) { this.ns = ns; this.name = name; this.ort = ort; this.attribute = attribute; this.namensraeume = namensraeume; Kinder = new List<KxKnoten>(); }
	        public KxKnoten Fertig() => new KxKnoten(ns, name, ort, new EquatableArray<KxAttribut>(attribute), new EquatableArray<KxNamensraum>(namensraeume), new EquatableArray<KxKnoten>(Kinder.ToArray()), null);
	      }
	    /// <summary>Rechnet Zeile/Spalte des XML-Lesers in Editor-Orte um.</summary>
	    private sealed class Zeilen
	      { private readonly string _text; private readonly int[] _xml;
	        /// <summary>
	        /// Two tables of line-start offsets are built: one with the reader's LF/CR/CRLF breaks,
	        /// and one that also breaks on the editor-only characters.
	        /// </summary>
	        public Zeilen(string text) { _text = text; _xml = Anfaenge(text, false); Editor = Anfaenge(text, true); }
	        public int[] Editor { get; }
	        /// <summary>Rechnet einen Ort des XML-Lesers (Zeilenumbrüche LF/CR/CRLF) in den Editor-Ort (3.6 h.3.2a) um.</summary>
	        public Ort Umrechnen(int zeile, int spalte)
	          { if (zeile < 1) return new Ort(1, Math.Max(1, spalte));
	            // A line beyond the table falls back to the last line start, and the offset is
	            // clamped to the text length.
	            int indexXml = Math.Min(_xml[Math.Min(zeile, _xml.Length) - 1] + Math.Max(1, spalte) - 1, _text.Length);   // Spalte hinter Textende (<![CDATA[… am Ende): am Textende (h.4)
	            // An exact match means the offset is a line start; otherwise ~i - 1 is the
	            // preceding start. With editor starts {0, 4, 9} and offset 6, the search returns
	            // ~2, giving i = 1 and Ort(2, 3).
	            int i = Array.BinarySearch(Editor, indexXml);
	            if (i < 0) i = ~i - 1;
	            return new Ort(i + 1, indexXml - Editor[i] + 1);
	          }
	        private static int[] Anfaenge(string text, bool editor)
	          { var anfaenge = new List<int> { 0 };
	            for (int i = 0; i < text.Length; i++)
	              if (KxamlLeser.IstUmbruch(text, i, editor)) anfaenge.Add(i + 1);
	            return anfaenge.ToArray();
	          }
	      }
	  } }

/*
 * Converts between a subset of HTML and a FlowDocument in both directions. Lies truncates the
 * input and hands it to the private Leser. Leser scans tags and text in one pass, keeping a stack
 * of open elements, each with the style it passes to its content, and a stack of block collections
 * that new blocks go into. Paragraphs are created only when the first inline content arrives.
 * Schreibe walks the block tree through Bloecke, Block and Inlines, and Formatiert wraps each run
 * or span in tags for its formatting. Both directions stop descending at a fixed nesting depth.
 */
using System.Net;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Liest HTML-Text in ein FlowDocument und schreibt ein FlowDocument als HTML-Text zurueck.
/// </summary>
public static class DokumentHtml
{

/// <summary>Laenge, ab der das Einlesen den Text abschneidet.</summary>
public const Int32 MaxLaenge = 20_000_000;

/// <summary>Verschachtelungstiefe, ab der keine weiteren Elemente geoeffnet werden.</summary>
public const Int32 MaxTiefe = 128;

/// <summary>
/// Liest html in ein FlowDocument: Absaetze, Ueberschriften, Listen, Tabellen, Verweise, Bilder als Alternativtext und Linien.
/// Ausrichtung, Farbe, Schrift und Groesse werden aus Attributen wie align, color oder style uebernommen.
/// </summary>
/// <param name="html">Der zu lesende Text.</param>
/// <returns>Das Dokument; immer mindestens ein Block.</returns>
public static FlowDocument Lies(String html)
{
ArgumentNullException.ThrowIfNull(html);
if (html.Length > MaxLaenge)
{
// Input beyond MaxLaenge characters is cut off; if the cut falls inside a tag, no closing '>'
// follows it, so the reader takes that tail as text.
html = html[..MaxLaenge];
}

// Leser keeps all parse state in its fields, so each call uses a new one.
var dokument = new Leser();
dokument.Lies(html);
return dokument.Dokument;
}

/// <summary>Liest eine Farbe als #rgb, #rrggbb, rgb(r, g, b) oder als einen der gaengigen Namen.</summary>
/// <param name="wert">Die Farbangabe.</param>
/// <returns>Der Pinsel oder <c>null</c>, wenn die Angabe nicht gelesen werden kann.</returns>
public static Brush? Farbe(String wert)
{
// Empty or whitespace-only input yields null, the same as an unreadable value.
if (String.IsNullOrWhiteSpace(wert))
{
return null;
}

// Lowercasing makes hex digits and colour names case-insensitive, so '#FFF' and 'Red' are
// accepted.
wert = wert.Trim().ToLowerInvariant();
if (wert.StartsWith('#'))
{
String hex = wert[1..];
if (hex.Length == 3)
{
// The short form doubles each digit: '#f80' becomes 'ff8800'.
hex = String.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
}

// Exactly six hex digits are required. For 'ff8000', rgb is 0xFF8000, and each byte cast keeps the
// low 8 bits of its shift, giving R=255, G=128, B=0.
if (hex.Length == 6 && UInt32.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out UInt32 rgb))
{
return new SolidColorBrush(Color.FromRgb((Byte)(rgb >> 16), (Byte)(rgb >> 8), (Byte)rgb));
}

return null;
}

if (wert.StartsWith("rgb(", StringComparison.Ordinal) && wert.EndsWith(')'))
{
// Strips 'rgb(' and ')' and splits on commas. Each part must parse as a Byte, so 'rgb(255, 128,
// 0)' works, while percentages, values over 255 or a fourth part give null.
String[] teile = wert[4..^1].Split(',');
if (teile.Length == 3 && Byte.TryParse(teile[0].Trim(), out Byte rot) && Byte.TryParse(teile[1].Trim(), out Byte gruen) && Byte.TryParse(teile[2].Trim(), out Byte blau))
{
return new SolidColorBrush(Color.FromRgb(rot, gruen, blau));
}

return null;
}

// Only these names are known; any other name gives null.
return wert switch
{
"black" => new SolidColorBrush(Color.FromRgb(0, 0, 0)),
"white" => new SolidColorBrush(Color.FromRgb(255, 255, 255)),
"red" => new SolidColorBrush(Color.FromRgb(255, 0, 0)),
"green" => new SolidColorBrush(Color.FromRgb(0, 128, 0)),
"blue" => new SolidColorBrush(Color.FromRgb(0, 0, 255)),
"gray" or "grey" => new SolidColorBrush(Color.FromRgb(128, 128, 128)),
"yellow" => new SolidColorBrush(Color.FromRgb(255, 255, 0)),
"orange" => new SolidColorBrush(Color.FromRgb(255, 165, 0)),
"purple" => new SolidColorBrush(Color.FromRgb(128, 0, 128)),
_ => null
};
}

/// <summary>
/// Schreibt dokument als HTML-Text.
/// </summary>
/// <param name="dokument">Das zu schreibende Dokument.</param>
/// <returns>Der Text.</returns>
public static String Schreibe(FlowDocument dokument)
{
ArgumentNullException.ThrowIfNull(dokument);

var sb = new System.Text.StringBuilder();
// Output starts at depth 0 and contains only block markup, with no surrounding html or body
// element.
Bloecke(sb, dokument.Blocks, 0);
return sb.ToString();
}

/// <summary>Elemente ohne Inhalt.</summary>
private static readonly System.Collections.Generic.HashSet<String> Leer = new(StringComparer.Ordinal)
{
"br", "hr", "img", "meta", "link", "input", "col", "area", "base", "wbr", "source"
};

/// <summary>Elemente, deren Inhalt nicht in den Text uebernommen wird.</summary>
private static readonly System.Collections.Generic.HashSet<String> Weg = new(StringComparer.Ordinal)
{
"script", "style", "head", "title", "noscript", "template", "iframe", "object", "embed", "form", "button", "select", "textarea", "svg", "math"
};

private static void Bloecke(System.Text.StringBuilder sb, BlockCollection bloecke, Int32 tiefe)
{
// Beyond 64 levels of nested blocks, the rest of the subtree is left out of the output.
if (tiefe >= 64)
{
return;
}

foreach (Block block in bloecke)
{
Block(sb, block, tiefe);
}
}

private static void Block(System.Text.StringBuilder sb, Block b, Int32 tiefe)
{
switch (b)
{
case Paragraph p:
sb.Append("<p");
// Only centred and right alignment are written; any other alignment produces a plain <p>.
if (p.TextAlignment is TextAusrichtung ar and (TextAusrichtung.Zentriert or TextAusrichtung.Rechts))
{
sb.Append(" style=\"text-align:").Append(ar == TextAusrichtung.Zentriert ? "center" : "right").Append('"');
}

sb.Append('>');
// Inline depth restarts at 0 for each paragraph, tracked separately from block depth.
Inlines(sb, p.Inlines, 0);
sb.Append("</p>");
break;

case Section s:
sb.Append("<div>");
Bloecke(sb, s.Blocks, tiefe + 1);
sb.Append("</div>");
break;

case List l:
{
// Whether a list is ordered is decided by comparing its marker style with Decimal; the type
// attribute below then names the letter or roman numbering.
Boolean geordnet = l.MarkerStyle >= TextMarkerStyle.Decimal;
sb.Append(geordnet ? "<ol" : "<ul");
String? typ = l.MarkerStyle switch
{
TextMarkerStyle.LowerLatin => "a",
TextMarkerStyle.UpperLatin => "A",
TextMarkerStyle.LowerRoman => "i",
TextMarkerStyle.UpperRoman => "I",
_ => null
};
if (typ is not null)
{
sb.Append(" type=\"").Append(typ).Append('"');
}

// start is written only for ordered lists, and only when it differs from 1, the HTML default.
if (geordnet && l.StartIndex != 1)
{
sb.Append(" start=\"").Append(l.StartIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('"');
}

sb.Append('>');
foreach (ListItem eintrag in l.ListItems)
{
sb.Append("<li>");
// A leading paragraph is written straight into the <li> without a <p>, which matches how the
// reader puts li text into the item's first paragraph. Any further blocks follow as normal block
// markup.
if (eintrag.Blocks.Count >= 1 && eintrag.Blocks[0] is Paragraph p0)
{
Inlines(sb, p0.Inlines, 0);
for (Int32 i = 1; i < eintrag.Blocks.Count; i++)
{
Block(sb, eintrag.Blocks[i], tiefe + 1);
}
}
else
{
Bloecke(sb, eintrag.Blocks, tiefe + 1);
}

sb.Append("</li>");
}

sb.Append(geordnet ? "</ol>" : "</ul>");
break;
}

case Table t:
sb.Append("<table>");
// All row groups are written one after another into one <table>, so group boundaries are not kept.
foreach (TableRowGroup gruppe in t.RowGroups)
{
foreach (TableRow zeile in gruppe.Rows)
{
sb.Append("<tr>");
foreach (TableCell zelle in zeile.Cells)
{
sb.Append("<td");
// A span of 1 is the default and is omitted.
if (zelle.ColumnSpan > 1)
{
sb.Append(" colspan=\"").Append(zelle.ColumnSpan.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('"');
}

if (zelle.RowSpan > 1)
{
sb.Append(" rowspan=\"").Append(zelle.RowSpan.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('"');
}

sb.Append('>');
Bloecke(sb, zelle.Blocks, tiefe + 1);
sb.Append("</td>");
}

sb.Append("</tr>");
}
}

sb.Append("</table>");
break;
}
}

private static void Inlines(System.Text.StringBuilder sb, InlineCollection inlines, Int32 tiefe)
{
// Inline nesting deeper than 64 levels is left out of the output.
if (tiefe > 64)
{
return;
}

foreach (Inline eins in inlines)
{
switch (eins)
{
case Run lauf:
// Text is HTML-encoded before newlines become <br>, so the inserted tags are not escaped
// themselves.
Formatiert(sb, lauf, () => sb.Append(WebUtility.HtmlEncode(lauf.Text)
.Replace("\n", "<br>", StringComparison.Ordinal)));
break;

case LineBreak:
sb.Append("<br>");
break;

// This case is tested ahead of Span, and the first matching case wins, so links become <a>
// elements. A missing NavigateUri gives an empty href, and the link's own formatting is not
// written.
case Hyperlink h:
sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(h.NavigateUri?.ToString() ?? "")).Append("\">");
Inlines(sb, h.Inlines, tiefe + 1);
sb.Append("</a>");
break;

case Span span:
// Spans go through Formatiert like runs, with their children written inside the opened tags.
Formatiert(sb, span, () => Inlines(sb, span.Inlines, tiefe + 1));
break;
}
}
}

/// <summary>Die Formatierung, die ein geoeffnetes Element an seinen Inhalt weitergibt.</summary>
private readonly record struct Stil(Int32? Gewicht, FontStyle? Kursiv, TextDecorations Linien,
Brush? Farbe, String? Familie, Double? Groesse, BaselineAlignment Lage, Uri? Verweis,
Boolean Vorformatiert);

/// <summary>
/// Each tag it opens pushes its closing tag onto stil. After inhalt has written the content, the
/// stack is popped, so tags close in reverse order and nest correctly: bold italic text gives
/// '&lt;b&gt;&lt;i&gt;text&lt;/i&gt;&lt;/b&gt;'.
/// </summary>
private static void Formatiert(System.Text.StringBuilder sb, Inline i, Action inhalt)
{
var stil = new Stack<String>();
// Weights read as 600 or more count as bold; lighter weights are not written.
if (i.TryReadLocalValue(TextElement.FontWeightProperty, out Int32 gewicht) && gewicht >= 600)
{
Oeffne("b");
}

if (i.TryReadLocalValue(TextElement.FontStyleProperty, out FontStyle schnitt) && schnitt == FontStyle.Italic)
{
Oeffne("i");
}

if ((i.TextDecorations & TextDecorations.Underline) != 0)
{
Oeffne("u");
}

if ((i.TextDecorations & TextDecorations.Strikethrough) != 0)
{
Oeffne("s");
}

// Superscript and subscript exclude each other because BaselineAlignment holds only one value.
if (i.BaselineAlignment == BaselineAlignment.Superscript)
{
Oeffne("sup");
}

if (i.BaselineAlignment == BaselineAlignment.Subscript)
{
Oeffne("sub");
}

// Colour, family, size and background are collected into one style attribute on a single <span>.
var attr = new System.Text.StringBuilder();
if (i.TryReadLocalValue(TextElement.ForegroundProperty, out Brush farbe) && farbe is SolidColorBrush pinsel)
{
// Each channel is written as two lowercase hex digits: R=255, G=128, B=0 gives 'color:#ff8000;'.
// Alpha is not written.
attr.Append("color:#").Append(pinsel.Color.R.ToString("x2", System.Globalization.CultureInfo.InvariantCulture))
.Append(pinsel.Color.G.ToString("x2", System.Globalization.CultureInfo.InvariantCulture))
.Append(pinsel.Color.B.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
}

if (i.TryReadLocalValue(TextElement.FontFamilyProperty, out String familie) && familie.Length > 0)
{
// The family name is HTML-encoded because it is placed inside a double-quoted attribute.
attr.Append("font-family:").Append(WebUtility.HtmlEncode(familie)).Append(';');
}

if (i.TryReadLocalValue(TextElement.FontSizeProperty, out Double groesse) && Double.IsFinite(groesse))
{
// Size is written in px with at most two decimals, so 13.3333 becomes '13.33px'; non-finite sizes
// are skipped.
attr.Append("font-size:").Append(groesse.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append("px;");
}

// Only a solid background brush is written.
if (i.Background is SolidColorBrush hintergrund)
{
attr.Append("background-color:#").Append(hintergrund.Color.R.ToString("x2", System.Globalization.CultureInfo.InvariantCulture))
.Append(hintergrund.Color.G.ToString("x2", System.Globalization.CultureInfo.InvariantCulture))
.Append(hintergrund.Color.B.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
}

if (attr.Length > 0)
{
// The span opens last, so it is innermost and closes first.
Oeffne("span", "style=\"" + attr + "\"");
}

inhalt();
while (stil.Count > 0)
{
sb.Append(stil.Pop());
}

void Oeffne(String marke, String? attr = null)
{
sb.Append('<').Append(marke);
if (attr is not null)
{
sb.Append(' ').Append(attr);
}

sb.Append('>');
stil.Push("</" + marke + ">");
}
}

/// <summary>
/// Liest HTML in ein FlowDocument.
/// </summary>
private sealed class Leser
{
/// <summary>Das gelesene Dokument.</summary>
public FlowDocument Dokument { get; } = new() { PagePadding = new Thickness(0) };

/// <summary>
/// Stack of block collections that receive new blocks. Entry 0 is the document's own Blocks; list
/// items and table cells push their Blocks while they are open.
/// </summary>
private readonly List<BlockCollection> _bloecke = [];
/// <summary>
/// The paragraph receiving inline content. Null means the next inline starts a new paragraph
/// through NeuerAbsatz.
/// </summary>
private Paragraph? _absatz;
/// <summary>
/// Stack of open elements, each with the style its content inherits and the object it created. That
/// object is the string 'absatz' for block elements, a List, ListItem, Table, TableRow or
/// TableCell, or null for inline elements.
/// </summary>
private readonly List<(String Name, Stil Stil, Object? Besitzer)> _offen = [];
/// <summary>
/// Counts pushed entries and is compared with MaxTiefe to stop opening further elements.
/// </summary>
private Int32 _tiefe;

/// <summary>Ausrichtung und Einrueckung, die der naechste Absatz erhaelt.</summary>
private (TextAusrichtung? Ausrichtung, Thickness? Einrueckung) _ausstehend;

/// <summary>
/// Scans the input once, sending text between tags to Text and tags to Oeffne or Schliesse.
/// Unbalanced markup is not rejected and still produces a document.
/// </summary>
public void Lies(String html)
{
_bloecke.Add(Dokument.Blocks);
Int32 i = 0;

while (i < html.Length)
{
// kette is the next '<'; without one, the rest of the input is text.
Int32 kette = html.IndexOf('<', i);
if (kette < 0)
{
kette = html.Length;
}

if (kette > i)
{
// Entities are decoded before Text collapses whitespace, so '&nbsp;' survives as U+00A0.
Text(WebUtility.HtmlDecode(html[i..kette]));
}

if (kette >= html.Length)
{
break;
}

// Kommentare ueberspringen.
if (String.CompareOrdinal(html, kette, "<!--", 0, 4) == 0)
{
Int32 ende = html.IndexOf("-->", kette + 4, StringComparison.Ordinal);
i = ende < 0 ? html.Length : ende + 3;
continue;
}

// A '<' with no later '>' ends the scan, and everything from it on is taken as literal text.
Int32 schl = html.IndexOf('>', kette + 1);
if (schl < 0)
{
Text(WebUtility.HtmlDecode(html[kette..]));
break;
}

// marke is the tag's inner text without the angle brackets, for example 'a href="x"' or '/p'.
String marke = html[(kette + 1)..schl];
i = schl + 1;
// Doctype und Verarbeitungsanweisungen ueberspringen.
if (marke.Length == 0 || marke[0] is '!' or '?')
{
continue;
}

Boolean schliesst = marke[0] == '/';
String name = Name(schliesst ? marke[1..] : marke);
// Tags whose name has no letter or digit at the start, such as '< p>' or '</>', are dropped.
if (name.Length == 0)
{
continue;
}

if (!schliesst && Weg.Contains(name))
{
// embed and self-closing forms have no content to skip.
if (name == "embed" || marke.EndsWith('/'))
{
continue;
}

// Inhalt bis zur schliessenden Marke ueberspringen.
Int32 ende = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
// Searches for '</name' case-insensitively and resumes after its '>'. Math.Max keeps i from moving
// backwards when no '>' follows. A missing end tag discards the rest of the input.
i = ende < 0 ? html.Length : Math.Max(i, html.IndexOf('>', ende) + 1);
continue;
}

if (schliesst)
{
Schliesse(name);
}
else
{
// A trailing '/' marks the tag as self-closing, so it is not pushed onto the open stack.
Oeffne(name, Attribute(marke), marke.EndsWith('/'));
}
}

// Guarantees the result has at least one block, as Lies promises.
AbsatzFertig();
if (Dokument.Blocks.Count == 0)
{
Dokument.Blocks.Add(new Paragraph());
}
}

/// <summary>Name einer Marke in Kleinbuchstaben, ohne Attribute.</summary>
private static String Name(String marke)
{
// Reads ASCII letters, digits and '-' from the start, so 'P class=x' gives 'p' and 'h1/' gives
// 'h1'.
Int32 n = 0;
while (n < marke.Length && (Char.IsAsciiLetterOrDigit(marke[n]) || marke[n] == '-'))
{
n++;
}

return marke[..n].ToLowerInvariant();
}

/// <summary>Die Attribute einer Marke, mit dekodierten Werten.</summary>
private static Dictionary<String, String> Attribute(String marke)
{
var attr = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
Int32 i = 0;
// Skips the tag name up to the first whitespace; a tag with no whitespace yields no attributes.
while (i < marke.Length && !Char.IsWhiteSpace(marke[i]))
{
// Den Namen der Marke ueberspringen.
i++;
}

// At most 64 attributes are kept per tag; any further ones are ignored.
while (i < marke.Length && attr.Count < 64)
{
while (i < marke.Length && (Char.IsWhiteSpace(marke[i]) || marke[i] == '/'))
{
i++;
}

Int32 anfang = i;
while (i < marke.Length && marke[i] != '=' && !Char.IsWhiteSpace(marke[i]) && marke[i] != '/')
{
i++;
}

// A name without '=' gets the empty value, so 'checked' maps to ''.
String schluessel = marke[anfang..i];
String wert = "";
while (i < marke.Length && Char.IsWhiteSpace(marke[i]))
{
i++;
}

if (i < marke.Length && marke[i] == '=')
{
i++;
while (i < marke.Length && Char.IsWhiteSpace(marke[i]))
{
i++;
}

// A quoted value runs to the matching quote, or to the end of the tag if the quote is missing. An
// unquoted value runs to the next whitespace, so 'href=a/b' keeps its slash.
if (i < marke.Length && (marke[i] is '"' or '\''))
{
Char zeiger = marke[i++];
Int32 ende = marke.IndexOf(zeiger, i);
if (ende < 0)
{
ende = marke.Length;
}

wert = marke[i..ende];
i = Math.Min(marke.Length, ende + 1);
}
else
{
Int32 ende = i;
while (ende < marke.Length && !Char.IsWhiteSpace(marke[ende]))
{
ende++;
}

wert = marke[i..ende];
i = ende;
}
}

if (schluessel.Length > 0)
{
// Keys compare case-insensitively, and a repeated attribute overwrites the earlier one.
attr[schluessel] = WebUtility.HtmlDecode(wert);
}
}

return attr;
}

/// <summary>
/// The style of the innermost open element, or default formatting when none is open.
/// </summary>
private Stil Aktuell => _offen.Count > 0 ? _offen[^1].Stil : new Stil();

/// <summary>
/// Works in three phases: implicitly close a sibling li, tr or td; derive the style passed to the
/// content; then build the block structure and push the element.
/// </summary>
private void Oeffne(String name, Dictionary<String, String> attr, Boolean selbstschliessend)
{
switch (name)
{
case "li":
// An opening li closes an earlier li unless a list was opened after it. In '<ul><li>a<li>b' the
// first li closes, while in '<li><ul><li>' the outer one stays open.
SchliesseGeschwister(n => n == "li", n => n is "ul" or "ol");
break;

case "tr":
SchliesseGeschwister(n => n == "tr", n => n == "table");
break;

case "td" or "th":
SchliesseGeschwister(n => n is "td" or "th", n => n is "tr" or "table");
break;
}

// The style attribute applies to every element; the tag-specific cases below override parts of it.
Stil s = MitStilattribut(Aktuell, attr);
switch (name)
{
case "br":
// br, hr and img return before the push, so they never enter _offen and need no end tag.
Inline(new LineBreak());
return;

case "hr":
AbsatzFertig();
_bloecke[^1].Add(new Paragraph
{
BorderBrush = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
BorderThickness = new Thickness(0, 0, 0, 1)
});
return;

case "img":
// Images appear only as their alt text in brackets, such as '[Logo]'; without alt, nothing is
// added.
if (attr.TryGetValue("alt", out String? alt) && alt.Length > 0)
{
Text("[" + alt + "]");
}

return;

case "strong" or "b":
s = s with { Gewicht = 700 };
break;

case "em" or "var" or "cite" or "i":
s = s with { Kursiv = FontStyle.Italic };
break;

case "ins" or "u":
s = s with { Linien = s.Linien | TextDecorations.Underline };
break;

case "del" or "strike" or "s":
s = s with { Linien = s.Linien | TextDecorations.Strikethrough };
break;

case "sup":
s = s with { Lage = BaselineAlignment.Superscript };
break;

case "sub":
s = s with { Lage = BaselineAlignment.Subscript };
break;

case "tt" or "kbd" or "code" or "samp":
s = s with { Familie = "monospace" };
break;

case "a":
// Only absolute http, https and mailto addresses become links. The element is still pushed, just
// without a target.
if (attr.TryGetValue("href", out String? href) && Uri.TryCreate(href, UriKind.Absolute, out Uri? ziel)
    && ziel.Scheme is "http" or "https" or "mailto")
{
s = s with { Verweis = ziel };
}

break;

case "font":
if (attr.TryGetValue("color", out String? farbe) && Farbe(farbe) is Brush pinsel)
{
s = s with { Farbe = pinsel };
}

if (attr.TryGetValue("face", out String? schrift))
{
// Only the first family of a comma list is kept, without quotes: '"Arial", sans-serif' gives
// 'Arial'.
s = s with { Familie = schrift.Split(',')[0].Trim().Trim('"', '\'') };
}

if (attr.TryGetValue("size", out String? groesse) && Int32.TryParse(groesse, out Int32 stufe))
{
// Maps HTML size levels to pixels: 3 gives 16, 1 or less gives 10, and 7 or any larger value gives
// 48.
s = s with { Groesse = stufe switch { <= 1 => 10, 2 => 13, 3 => 16, 4 => 18, 5 => 24, 6 => 32, _ => 48 } };
}

break;

case "pre":
// Vorformatiert makes Text keep whitespace and turn newlines into line breaks.
s = s with { Vorformatiert = true, Familie = "monospace" };
break;
}

// Beyond MaxTiefe, or for a self-closing tag, the style is discarded and nothing is pushed. Later
// text keeps the outer style, and a matching end tag finds no entry.
if (_tiefe >= MaxTiefe || selbstschliessend)
{
return;
}

Object? besitzer = null;
// True once 16 block collections are stacked: 16 gives 68 > 64, while 15 gives 64, which is
// allowed. Lists, items and tables are then not built, but the element is still pushed with a null
// owner so its end tag matches.
Boolean zuTief = (_bloecke.Count + 1) * 4 > 64;
switch (name)
{
case "p" or "div" or "pre" or "nav" or "blockquote" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"
    or "dd" or "dt" or "center" or "header" or "footer" or "figure" or "address" or "section" or "article" or "main" or "aside":
AbsatzFertig();
// Only h1 to h6 reach this branch with that shape; h6 maps to 11 px.
if (name[0] == 'h' && name.Length == 2)
{
s = s with { Gewicht = 700, Groesse = name[1] switch { '1' => 32, '2' => 24, '3' => 19, '4' => 16, '5' => 13, _ => 11 } };
}

TextAusrichtung? ausrichtung = name == "center" ? TextAusrichtung.Zentriert : null;
// align takes precedence. StilWert is consulted only when align is absent, and its result is
// assigned to al inside the condition. Unknown values keep the default, which is centred for
// <center>.
if (attr.TryGetValue("align", out String? al) || StilWert(attr, "text-align") is String stilAusrichtung && (al = stilAusrichtung) is not null)
{
ausrichtung = al.ToLowerInvariant() switch
{
"center" => TextAusrichtung.Zentriert,
"right" => TextAusrichtung.Rechts,
"left" => TextAusrichtung.Links,
_ => ausrichtung
};
}

// Alignment and indent are only stored here; NeuerAbsatz applies them to the next paragraph
// actually created, so an empty block element leaves no paragraph behind.
_ausstehend = (ausrichtung, name == "blockquote" ? new Thickness(24, 0, 0, 12) : null);
// The marker string tells Schliesse to finish this element's paragraph.
besitzer = "absatz";
break;

case "ul" or "ol":
AbsatzFertig();
if (zuTief)
{
break;
}

List liste = new()
{
MarkerStyle = name == "ol" ? Nummernart(attr) : TextMarkerStyle.Disc,
Margin = new Thickness(0, 0, 0, 12)
};
// start must be a non-negative integer; otherwise the list keeps its default start.
if (attr.TryGetValue("start", out String? start) && Int32.TryParse(start, out Int32 beginn) && beginn >= 0)
{
liste.StartIndex = beginn;
}

_bloecke[^1].Add(liste);
besitzer = liste;
break;

case "li":
AbsatzFertig();
if (zuTief)
{
break;
}

// An li outside any list gets a new List of its own in the current collection.
List? muttersliste = Offen<List>();
if (muttersliste is null)
{
muttersliste = new List();
_bloecke[^1].Add(muttersliste);
}

ListItem eintrag = new();
muttersliste.ListItems.Add(eintrag);
// The item's Blocks receive its content until Schliesse pops them.
_bloecke.Add(eintrag.Blocks);
besitzer = eintrag;
break;

case "table":
AbsatzFertig();
if (zuTief)
{
break;
}

Table tabelle = new();
// Any border value other than '0' removes the spacing between cells.
if (attr.TryGetValue("border", out String? rand) && rand != "0")
{
tabelle.CellSpacing = 0;
}

// One row group is created up front, and every row goes into the last group.
tabelle.RowGroups.Add(new TableRowGroup());
_bloecke[^1].Add(tabelle);
besitzer = tabelle;
break;

case "tr":
AbsatzFertig();
if (zuTief)
{
break;
}

Table? tabellenbesitz = Offen<Table>();
if (tabellenbesitz is null)
{
// A tr outside a table is ignored and not pushed, so its content joins whatever is open around it.
return;
}

TableRow zeile = new();
tabellenbesitz.RowGroups[^1].Rows.Add(zeile);
besitzer = zeile;
break;

case "td" or "th":
AbsatzFertig();
if (zuTief)
{
break;
}

TableRow? zeilenbesitz = Offen<TableRow>();
// A cell without an open row gets a new row in the current table; with no table either, the cell
// is ignored.
if (zeilenbesitz is null)
{
Table? offeneTabelle = Offen<Table>();
if (offeneTabelle is null)
{
return;
}

zeilenbesitz = new TableRow();
offeneTabelle.RowGroups[^1].Rows.Add(zeilenbesitz);
}

var zelle = new TableCell
{
BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
BorderThickness = new Thickness(1)
};
// Spans are accepted only from 2 to 1000; other values keep the default.
if (attr.TryGetValue("colspan", out String? c1) && Int32.TryParse(c1, out Int32 cs) && cs is > 1 and <= 1000)
{
zelle.ColumnSpan = cs;
}

if (attr.TryGetValue("rowspan", out String? c2) && Int32.TryParse(c2, out Int32 rs) && rs is > 1 and <= 1000)
{
zelle.RowSpan = rs;
}

if (name == "th")
{
s = s with { Gewicht = 700 };
}

zeilenbesitz.Cells.Add(zelle);
_bloecke.Add(zelle.Blocks);
besitzer = zelle;
break;
}

_offen.Add((name, s, besitzer));
_tiefe++;
}

/// <summary>
/// Closes the last open element of that name together with every element opened after it, so
/// '&lt;b&gt;&lt;i&gt;x&lt;/b&gt;' also ends the i. An end tag with no open match is ignored.
/// </summary>
private void Schliesse(String name)
{
Int32 index = _offen.FindLastIndex(o => o.Name == name);
if (index < 0)
{
return;
}

for (Int32 i = _offen.Count - 1; i >= index; i--)
{
var (n, _, besitzer) = _offen[i];
// Block-level entries end the running paragraph and drop any pending alignment that no paragraph
// used.
if (besitzer is "absatz" || n is "li" or "td" or "th" or "ul" or "ol" or "tr" or "table")
{
AbsatzFertig();
_ausstehend = default;
}

// Only items and cells pushed a block collection; Count > 1 keeps the document root from being
// removed.
if (besitzer is ListItem or TableCell && _bloecke.Count > 1)
{
_bloecke.RemoveAt(_bloecke.Count - 1);
}

_offen.RemoveAt(i);
_tiefe--;
}
}

/// <summary>Schliesst das letzte offene Element der Art, wenn danach kein umschliessendes Element geoeffnet wurde.</summary>
private void SchliesseGeschwister(Func<String, Boolean> art, Func<String, Boolean> grenze)
{
Int32 index = _offen.FindLastIndex(o => art(o.Name));
// Nothing is closed if a boundary element was opened after the last match, because that match then
// belongs to an outer structure.
if (index >= 0 && index > _offen.FindLastIndex(o => grenze(o.Name)))
{
Schliesse(_offen[index].Name);
}
}

private T? Offen<T>() where T : class
{
// Searches from the innermost entry outward, so nested tables resolve to the nearest one.
for (Int32 i = _offen.Count - 1; i >= 0; i--)
{
if (_offen[i].Besitzer is T ziel)
{
return ziel;
}
}

return null;
}

private Paragraph NeuerAbsatz()
{
Paragraph absatz = new();
if (_ausstehend.Ausrichtung is TextAusrichtung ar)
{
absatz.TextAlignment = ar;
}

if (_ausstehend.Einrueckung is Thickness e)
{
absatz.Margin = e;
}

// Pending settings apply to one paragraph only.
_ausstehend = default;
_bloecke[^1].Add(absatz);
_absatz = absatz;
return absatz;
}

/// <summary>
/// Only the reference is cleared; the paragraph stays in its collection, and the next inline starts
/// a new one.
/// </summary>
private void AbsatzFertig() => _absatz = null;

/// <summary>
/// Fuegt Text mit dem aktuellen Stil an den laufenden Absatz an.
/// </summary>
private void Text(String text)
{
Stil s = Aktuell;
if (!s.Vorformatiert)
{
// Leerraum zu einem Leerzeichen zusammenfassen; geschuetzte Leerzeichen bleiben.
var sb = new System.Text.StringBuilder(text.Length);
// Whitespace at the start of a paragraph or after existing whitespace is dropped. This also joins
// text split across tags: 'a <b> b</b>' yields a single space.
Boolean leerraumDavor = _absatz is null || EndetMitLeerraum(_absatz);
foreach (Char c in text)
{
// Non-breaking spaces are kept so that '&nbsp;' can force spacing.
if (Char.IsWhiteSpace(c) && c != '\u00A0')
{
if (!leerraumDavor)
{
sb.Append(' ');
}

leerraumDavor = true;
}
else
{
sb.Append(c);
leerraumDavor = false;
}
}

text = sb.ToString();
// Nothing is added for text that collapses to nothing, or for a lone space before any paragraph
// exists, so whitespace between tags creates no empty paragraphs.
if (text.Length == 0 || text == " " && _absatz is null)
{
return;
}
}
else
{
// Preformatted text keeps all whitespace; only CRLF is normalised so that it splits into one line
// per break.
text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
}

if (s.Vorformatiert && text.Contains('\n'))
{
// Each '\n' becomes a LineBreak, and empty lines add no run: 'a\n\nb' gives a, break, break, b.
String[] zeilen = text.Split('\n');
for (Int32 i = 0; i < zeilen.Length; i++)
{
if (i > 0)
{
Inline(new LineBreak());
}

if (zeilen[i].Length > 0)
{
Inline(Lauf(zeilen[i], s));
}
}

return;
}

Inline(Lauf(text, s));
}

/// <summary>Prueft, ob der Absatz leer ist oder mit Leerraum endet.</summary>
/// <param name="p">Der zu pruefende Absatz.</param>
private static Boolean EndetMitLeerraum(Paragraph p)
{
if (p.Inlines.Count == 0)
{
return true;
}

switch (p.Inlines[^1])
{
case Run lauf:
return lauf.Text.Length == 0 || Char.IsWhiteSpace(lauf.Text[^1]);
case LineBreak:
return true;
// For a link, its last run counts, so text after a link ending in a space drops its leading
// whitespace.
case Hyperlink h when h.Inlines.Count > 0 && h.Inlines[^1] is Run hl:
return hl.Text.Length == 0 || Char.IsWhiteSpace(hl.Text[^1]);
default:
return false;
}
}

private void Inline(Inline inline)
{
Paragraph absatz = _absatz ?? NeuerAbsatz();
// At 100,000 inlines, further content for the paragraph is dropped.
if (absatz.Inlines.Count < 100_000) // Begrenzt die Zahl der Elemente je Absatz.
{
absatz.Inlines.Add(inline);
}
}

/// <summary>
/// Only values the style sets are written, so unset ones stay inherited from the paragraph.
/// </summary>
private static Inline Lauf(String text, Stil s)
{
var lauf = new Run(text);
if (s.Gewicht is Int32 g)
{
lauf.FontWeight = g;
}

if (s.Kursiv is FontStyle ks)
{
lauf.FontStyle = ks;
}

if (s.Linien != TextDecorations.None)
{
lauf.TextDecorations = s.Linien;
}

if (s.Farbe is Brush pinsel)
{
lauf.Foreground = pinsel;
}

if (s.Familie is String fam)
{
lauf.FontFamily = fam;
}

if (s.Groesse is Double gr)
{
lauf.FontSize = gr;
}

if (s.Lage != BaselineAlignment.Baseline)
{
lauf.BaselineAlignment = s.Lage;
}

// A link target wraps each run in its own Hyperlink, so one link split by inner tags becomes
// several adjacent hyperlinks.
if (s.Verweis is Uri ziel)
{
return new Hyperlink()
{
NavigateUri = ziel,
Inlines = { lauf },
};
}

return lauf;
}

/// <summary>Die Nummernart einer &lt;ol&gt; aus ihrem type-Attribut; ohne Angabe <see cref="TextMarkerStyle.Decimal"/>.</summary>
/// <param name="attr">Die Attribute der Liste.</param>
private static TextMarkerStyle Nummernart(Dictionary<String, String> attr) => attr.TryGetValue("type", out String? t)
    ? t switch
    {
        "a" => TextMarkerStyle.LowerLatin,
        "A" => TextMarkerStyle.UpperLatin,
        "i" => TextMarkerStyle.LowerRoman,
        "I" => TextMarkerStyle.UpperRoman,
        _ => TextMarkerStyle.Decimal
    }
    : TextMarkerStyle.Decimal;

/// <summary>Der Wert einer Eigenschaft aus dem style-Attribut oder <c>null</c>.</summary>
/// <param name="attr">Die Attribute des Elements.</param>
/// <param name="eigenschaft">Der Name der Eigenschaft.</param>
private static String? StilWert(Dictionary<String, String> attr, String eigenschaft)
{
if (!attr.TryGetValue("style", out String? wert))
{
return null;
}

// Declarations split on ';', and name and value split on the first ':'. 'color: red;
// font-size:12px' yields 'red' for color, and the first match wins.
foreach (String teil in wert.Split(';'))
{
Int32 t = teil.IndexOf(':');
if (t > 0 && teil[..t].Trim().Equals(eigenschaft, StringComparison.OrdinalIgnoreCase))
{
return teil[(t + 1)..].Trim();
}
}

return null;
}

/// <summary>Uebernimmt die Angaben des style-Attributs in den Stil.</summary>
/// <param name="s">Der bisherige Stil.</param>
/// <param name="attr">Die Attribute.</param>
private static Stil MitStilattribut(Stil s, Dictionary<String, String> attr)
{
if (StilWert(attr, "font-weight") is String gw)
{
// 'bold' or 'bolder' gives 700, a number is clamped to 1..1000, and anything else, such as
// 'normal', gives 400.
s = s with { Gewicht = gw is "bold" or "bolder" ? 700 : Int32.TryParse(gw, out Int32 w) ? Math.Clamp(w, 1, 1000) : 400 };
}

if (StilWert(attr, "font-style") is String st)
{
// Any other value, including 'normal', resets italics inherited from an outer element.
s = s with { Kursiv = st is "italic" or "oblique" ? FontStyle.Italic : FontStyle.Normal };
}

if (StilWert(attr, "text-decoration") is String td)
{
// Decorations are only added to the inherited ones; a value such as 'none' leaves them unchanged.
if (td.Contains("underline", StringComparison.OrdinalIgnoreCase))
{
s = s with { Linien = s.Linien | TextDecorations.Underline };
}

if (td.Contains("line-through", StringComparison.OrdinalIgnoreCase))
{
s = s with { Linien = s.Linien | TextDecorations.Strikethrough };
}
}

if (StilWert(attr, "color") is String fb && Farbe(fb) is Brush pinsel)
{
s = s with { Farbe = pinsel };
}

if (StilWert(attr, "font-family") is String ff)
{
s = s with { Familie = ff.Split(',')[0].Trim().Trim('"', '\'') };
}

if (StilWert(attr, "font-size") is String fs && Groesse(fs) is Double gr)
{
s = s with { Groesse = gr };
}

return s;
}

/// <summary>
/// Liest eine Schriftgroesse wie 16px, 12pt oder 1.2em in Pixel; sonst <c>null</c>.
/// </summary>
/// <param name="wert">Der Groessenwert.</param>
private static Double? Groesse(String wert)
{
wert = wert.Trim().ToLowerInvariant();
// Unit factor: pt converts to px at 4/3, px or no unit stays at 1, and em is set to 16 below.
Double schluessel = wert.EndsWith("pt", StringComparison.Ordinal) ? 4.0 / 3 : 1;

// em bezieht sich auf eine Grundgroesse von 16 Pixeln.
if (!Double.TryParse(wert.TrimEnd('p', 'x', 't', 'e', 'm'), System.Globalization.NumberStyles.Float,
    System.Globalization.CultureInfo.InvariantCulture, out Double breite))
{
return null;
}

if (wert.EndsWith("em", StringComparison.Ordinal))
{
schluessel = 16 * 1.0;
}

// '12pt' gives 16, '1.5em' gives 24 and '20px' gives 20; results that are not positive or exceed
// 10,000 give null.
Double groesse = breite * schluessel;
return groesse is > 0 and <= 10_000 ? groesse : null;
}
}
}

namespace Wellavik.UI.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Die CSS-Sprache: Zerlegung sowie Vorschläge für Eigenschaften, At-Regeln und Pseudo-Klassen.
/// Ein unbekanntes Zeichen wird als Betriebszeichen markiert.
/// </summary>
public sealed class CssSprache : ICodeSprache, ICodeVorschlaege
{
    /// <summary>Die feste Auswahl, einmal gebaut.</summary>
    private CodeVorschlag[]? _auswahl;

    /// <summary>Die CSS-Sprache.</summary>
    public static CssSprache Css { get; } = new();

    // Die Eigenschaftsnamen — alphabetisch geordnet.
    private const string Eigenschaften =
        "align-content align-items align-self animation background background-color background-image " +
        "background-position background-repeat background-size border border-bottom border-color " +
        "border-left border-radius border-right border-style border-top border-width bottom box-shadow " +
        "box-sizing clear color columns content cursor direction display filter flex flex-basis " +
        "flex-direction flex-grow flex-shrink flex-wrap float font font-family font-size font-style " +
        "font-weight gap grid grid-area grid-column grid-gap grid-row grid-template grid-template-columns " +
        "grid-template-rows height justify-content justify-items left letter-spacing line-height " +
        "list-style margin margin-bottom margin-left margin-right margin-top max-height max-width " +
        "min-height min-width object-fit opacity order outline overflow overflow-x overflow-y padding " +
        "padding-bottom padding-left padding-right padding-top place-items pointer-events position right " +
        "text-align text-decoration text-overflow text-shadow text-transform top transform transition " +
        "transition-duration user-select vertical-align visibility white-space width word-break word-wrap " +
        "z-index";

    // Die allgemeinen Werte, die jede Eigenschaft haben darf.
    private const string WerteAllgemein = "auto none inherit initial unset";

    // Die Farbnamen für die Farbeigenschaften.
    private const string Farben =
        "currentColor transparent black white red green blue yellow orange purple gray grey silver " +
        "maroon navy teal aqua lime fuchsia olive";

    // At-Regeln: die Blockregeln, eingebettete Schriften und Schlüsselbilder.
    private const string AtRegeln =
        "@media @import @font-face @keyframes @supports @charset @namespace @page @container @layer";

    // Pseudo-Klassenfunktionen und Pseudo-Elemente.
    private const string PseudoKlassen =
        ":hover :focus :active :visited :first-child :last-child :nth-child :not :checked :disabled " +
        ":root :before :after ::before ::after ::placeholder ::selection ::first-line ::first-letter";

    // Die festen Werte je Eigenschaftsname — fehlt der Name,
    // reichen die allgemeinen Werte allein.
    private static readonly Dictionary<string, string> WerteJeEigenschaft =
        new(StringComparer.Ordinal)
        {
            ["display"] = "none block inline inline-block flex inline-flex grid inline-grid flow-root contents table",
            ["position"] = "static relative absolute fixed sticky",
            ["color"] = Farben,
            ["background-color"] = Farben,
            ["border-color"] = Farben,
            ["outline-color"] = Farben,
            ["text-align"] = "left right center justify start end",
            ["vertical-align"] = "baseline top middle bottom sub super text-top text-bottom",
            ["font-weight"] = "normal bold bolder lighter 100 200 300 400 500 600 700 800 900",
            ["font-style"] = "normal italic oblique",
            ["text-transform"] = "none uppercase lowercase capitalize",
            ["text-decoration"] = "none underline overline line-through",
            ["cursor"] = "auto default pointer text move not-allowed grab grabbing wait help crosshair progress",
            ["overflow"] = "visible hidden scroll auto clip",
            ["overflow-x"] = "visible hidden scroll auto clip",
            ["overflow-y"] = "visible hidden scroll auto clip",
            ["white-space"] = "normal nowrap pre pre-wrap pre-line break-spaces",
            ["flex-direction"] = "row row-reverse column column-reverse",
            ["flex-wrap"] = "nowrap wrap wrap-reverse",
            ["justify-content"] = "flex-start flex-end center space-between space-around space-evenly stretch",
            ["align-items"] = "flex-start flex-end center stretch baseline",
            ["align-content"] = "flex-start flex-end center space-between space-around stretch",
            ["align-self"] = "auto flex-start flex-end center stretch baseline",
            ["border-style"] = "none solid dashed dotted double groove ridge inset outset",
            ["visibility"] = "visible hidden collapse",
            ["box-sizing"] = "content-box border-box",
            ["float"] = "left right none",
            ["clear"] = "none left right both",
            ["object-fit"] = "fill contain cover none scale-down",
            ["pointer-events"] = "auto none",
            ["user-select"] = "auto none text all",
            ["background-repeat"] = "repeat repeat-x repeat-y no-repeat space round",
            ["list-style"] = "none disc circle square decimal lower-alpha upper-alpha",
        };

    /// <summary>Die feste Wortmenge über alle Listen.</summary>
    private static HashSet<string>? _namen;

    /// <summary>Die CSS-Sprache privat, damit es nur diese eine gibt.</summary>
    private CssSprache() { }

    /// <inheritdoc />
    public string Name => "CSS";

    /// <inheritdoc />
    /// <param name="zustand">
    /// Die Art im niedrigsten Bit (0 außerhalb eines Kommentars, 1 darin) und ab dem neunten Bit die Tiefe
    /// der geöffneten geschweiften Klammern.
    /// </param>
    public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
    {
        var kommentar = (zustand & 1) != 0;
        var tiefe = zustand >> 8;
        var i = 0;

        // Wie weit unter einem Kommentar, der aus der Zeile vorher hineinragt, das Dokument geht:
        // kommt hier die Schließmarke, endet die Art und die Zerlegung macht wieder bei null weiter.
        if (kommentar)
        {
            var ende1 = BisKommentarEnde(z, 0, out var zu1);
            if (ende1 > 0) abschnitte.Add(new CodeAbschnitt(0, ende1, CodeArt.Kommentar));
            i = ende1;
            if (!zu1) return 1 | tiefe << 8;
        }

        while (i < z.Length)
        {
            var a = z[i];
            var b = i + 1 < z.Length ? z[i + 1] : '\0';
            if (char.IsWhiteSpace(a))
            {
                i++;
                continue;
            }

            var anf = i;

            // Ein Kommentar.
            if (a == '/' && b == '*')
            {
                var ende = BisKommentarEnde(z, i + 2, out var zu);
                abschnitte.Add(new CodeAbschnitt(anf, ende - anf, CodeArt.Kommentar));
                i = ende;
                if (!zu) return 1 | tiefe << 8;
                continue;
            }

            // Eine eingebettete Zeichenkette ohne Zeilenumbruch.
            if (a == '"' || a == '\'')
            {
                i = BisZeichenkettenEnde(z, i + 1, a);
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Zeichenkette));
                continue;
            }

            // Ein Betriebszeichen, die geschweiften Klammern ändern die Tiefe.
            if (a == '{')
            {
                tiefe++;
                abschnitte.Add(new CodeAbschnitt(i, 1, CodeArt.Operator));
                i++;
                continue;
            }

            if (a == '}')
            {
                if (tiefe > 0) tiefe--;
                abschnitte.Add(new CodeAbschnitt(i, 1, CodeArt.Operator));
                i++;
                continue;
            }

            // Eine At-Regel wie `@media` oder `@font-face`.
            if (a == '@' && WortCss(b))
            {
                i += 2;
                while (i < z.Length && WortCss(z[i])) i++;
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Schluesselwort));
                continue;
            }

            // `!important` als Schlüsselwort abseits des Wortabschnitts.
            if (a == '!' && Passt(z, i, "!important"))
            {
                abschnitte.Add(new CodeAbschnitt(i, "!important".Length, CodeArt.Schluesselwort));
                i += "!important".Length;
                continue;
            }

            // Ein Hexadezimalwert nach `#` als Zahl, sonst ein Bezeichner.
            if (a == '#' && WortCss(b))
            {
                i++;
                while (i < z.Length && WortCss(z[i])) i++;
                var stellen = i - (anf + 1);
                var hex = stellen is 3 or 4 or 6 or 8 && NurHex(z.Slice(anf + 1, i - anf - 1));
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, hex ? CodeArt.Zahl : CodeArt.Bezeichner));
                continue;
            }

            // Ein Klassenname nach `.`.
            if (a == '.' && WortCss(b) && !char.IsAsciiDigit(b))
            {
                i++;
                while (i < z.Length && WortCss(z[i])) i++;
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Bezeichner));
                continue;
            }

            // Eine Pseudo-Klasse wie `:hover` oder `::before`.
            if (a == ':' && tiefe == 0)
            {
                var j = i + 1;
                if (j < z.Length && z[j] == ':') j++;
                while (j < z.Length && WortCss(z[j])) j++;
                abschnitte.Add(new CodeAbschnitt(i, j - i, CodeArt.Funktion));
                i = j;
                continue;
            }

            // Eine Zahl wie `100px`, `1.5rem` oder ohne Einheit.
            if (char.IsAsciiDigit(a) || (a == '.' && char.IsAsciiDigit(b)) ||
                (a == '-' && (char.IsAsciiDigit(b) || b == '.')))
            {
                i = Zahl(z, i);
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Zahl));
                continue;
            }

            // Ein Wort, das innerhalb einer Regel vor einem Doppelpunkt eine Eigenschaft, sonst einen
            // Wert oder Selektor bezeichnet — vorausblickend, ob ein Doppelpunkt folgt.
            if (WortCss(a))
            {
                while (i < z.Length && WortCss(z[i])) i++;
                var weiter = i;
                while (weiter < z.Length && char.IsWhiteSpace(z[weiter])) weiter++;
                var eigenschaft = tiefe > 0 && weiter < z.Length && z[weiter] == ':';
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, eigenschaft ? CodeArt.Typ : CodeArt.Bezeichner));
                continue;
            }

            // Ein sonstiges Zeichen wie die Klammern, das Komma und der Strichpunkt.
            abschnitte.Add(new CodeAbschnitt(i, 1, CodeArt.Operator));
            i++;
        }

        return tiefe << 8;
    }

    /// <summary>Die Stelle hinter dem Ende des Kommentars, gemessen ab <paramref name="i"/>.</summary>
    private static int BisKommentarEnde(ReadOnlySpan<char> z, int i, out bool zu)
    {
        while (i < z.Length)
        {
            if (z[i] == '*' && i + 1 < z.Length && z[i + 1] == '/') { zu = true; return i + 2; }
            i++;
        }

        zu = false;
        return z.Length;
    }

    /// <summary>
    /// Die Stelle hinter dem Ende einer eingebetteten Zeichenkette mit dem Anführungszeichen
    /// <paramref name="q"/>. Ein Gegenschrägstrich maskiert das folgende Zeichen; ohne Schließer endet
    /// die Zeichenkette am Zeilenende.
    /// </summary>
    private static int BisZeichenkettenEnde(ReadOnlySpan<char> z, int i, char q)
    {
        while (i < z.Length)
        {
            if (z[i] == '\\' && i + 1 < z.Length) { i += 2; continue; }
            if (z[i] == q) return i + 1;
            i++;
        }

        return z.Length;
    }

    /// <summary>
    /// Die Stelle hinter dem Ende einer Zahl: Ziffern, der Dezimalpunkt, ein Exponent mit Vorzeichen,
    /// dann ein Prozentzeichen oder die nachgestellte Einheit.
    /// </summary>
    private static int Zahl(ReadOnlySpan<char> z, int i)
    {
        if (z[i] == '-') i++;
        while (i < z.Length && (char.IsAsciiDigit(z[i]) || z[i] == '.')) i++;
        if (i < z.Length && (z[i] == 'e' || z[i] == 'E') && i + 1 < z.Length &&
            (char.IsAsciiDigit(z[i + 1]) || z[i + 1] == '+' || z[i + 1] == '-'))
        {
            i += 2;
            while (i < z.Length && char.IsAsciiDigit(z[i])) i++;
        }

        if (i < z.Length && z[i] == '%') return i + 1;
        while (i < z.Length && (char.IsLetter(z[i]) || z[i] == '_')) i++;
        return i;
    }

    /// <summary>Wahr, wenn der Zeichenabschnitt nur aus Hexadezimalstellen besteht.</summary>
    private static bool NurHex(ReadOnlySpan<char> z)
    {
        foreach (var c in z)
        {
            if (!char.IsAsciiHexDigit(c)) return false;
        }

        return true;
    }

    /// <summary>Wahr, wenn die Zeichen an <paramref name="i"/> mit <paramref name="s"/> übereinstimmen.</summary>
    private static bool Passt(ReadOnlySpan<char> z, int i, string s)
    {
        if (i + s.Length > z.Length) return false;
        for (var k = 0; k < s.Length; k++)
        {
            if (char.ToLowerInvariant(z[i + k]) != s[k]) return false;
        }

        return true;
    }

    /// <summary>Wahr für die Zeichen eines Wortabschnitts: Buchstaben, Ziffern, Bindestrich und Unterstrich.</summary>
    private static bool WortCss(char c) =>
        char.IsLetterOrDigit(c) || c == '-' || c == '_';

    /// <inheritdoc />
    /// <remarks>Ein Doppelpunkt oder ein At-Zeichen stößt die Vorschläge an.</remarks>
    public bool IstAusloeser(char zeichen) => zeichen == ':' || zeichen == '@';

    /// <inheritdoc />
    /// <remarks>
    /// Bindestrich, Unterstrich und At-Zeichen zählen im CSS mit — `overflow-y` und `@media` sind je ein Wort.
    /// </remarks>
    public bool IstWortzeichen(char zeichen) =>
        char.IsLetterOrDigit(zeichen) || zeichen == '-' || zeichen == '_' || zeichen == '@';

    /// <inheritdoc />
    /// <remarks>
    /// In einer Wertstelle nach dem Doppelpunkt stehen die zur Eigenschaft passenden Werte und die
    /// allgemeinen Werte — nach `display:` etwa `none`, `block`, `inline`. Sonst stehen die Eigenschaften,
    /// At-Regeln und Pseudo-Klassen voran; danach folgen die Wörter des Dokuments.
    /// </remarks>
    public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        ArgumentNullException.ThrowIfNull(ziel);

        var wert = WertKontext(dokument.Text, index);
        if (wert is not null)
        {
            var werte = WerteJeEigenschaft.TryGetValue(wert, out var feste)
                ? feste + ' ' + WerteAllgemein
                : WerteAllgemein;
            Vorschlagshilfe.AusListe(Teile(werte).Distinct(StringComparer.Ordinal),
                CodeVorschlagArt.Text, ziel);
        }
        else
        {
            _auswahl ??= Baue();
            ziel.AddRange(_auswahl);
        }

        Vorschlagshilfe.Dokumentwoerter(dokument, index, IstWortzeichen, ziel, FesteNamen(), 3);
    }

    /// <summary>
    /// Einen Eigenschaftsnamen, falls <paramref name="index"/> in einer Wertstelle liegt; ansonsten
    /// <see langword="null"/>. Hinter `.box { display: fl` liegt eine Wertstelle; außerhalb geschweifter
    /// Klammern gibt es keine.
    /// </summary>
    private static string? WertKontext(string t, int index)
    {
        index = Math.Clamp(index, 0, t.Length);
        var tiefe = 0;
        for (var i = 0; i < index; i++)
        {
            if (t[i] == '{') tiefe++;
            else if (t[i] == '}') tiefe--;
        }

        if (tiefe <= 0) return null;

        // Von der Stelle rückwärts: das angefangene Wort überspringen, dann den Doppelpunkt vor dem Wert suchen.
        var wort = index;
        while (wort > 0 && WortCss(t[wort - 1])) wort--;
        while (wort > 0)
        {
            var c = t[wort - 1];
            if (c == ';' || c == '{' || c == '}') return null;

            if (c == ':')
            {
                var ende = wort - 1;
                while (ende > 0 && (t[ende - 1] == '\t' || t[ende - 1] == ' ')) ende--;
                var anfang = ende;
                while (anfang > 0 && WortCss(t[anfang - 1])) anfang--;
                return ende > anfang ? t[anfang..ende] : "";
            }

            wort--;
        }

        return null;
    }

    /// <summary>Die feste Auswahl — Eigenschaftsnamen, At-Regeln, Pseudo-Klassen, alphabetisch.</summary>
    private static CodeVorschlag[] Baue()
    {
        var s = new List<CodeVorschlag>();
        Vorschlagshilfe.AusListe(Teile(Eigenschaften), CodeVorschlagArt.Typ, s);
        Vorschlagshilfe.AusListe(Teile(AtRegeln), CodeVorschlagArt.Schluesselwort, s);
        Vorschlagshilfe.AusListe(Teile(PseudoKlassen), CodeVorschlagArt.Funktion, s);
        return s.DistinctBy(v => v.Text, StringComparer.Ordinal)
            .OrderBy(v => v.Text, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Die festen Wörter über alle Listen — damit ein Dokument sie nicht nachträglich als eigene Wörter
    /// nennt.
    /// </summary>
    private static HashSet<string> FesteNamen() =>
        _namen ??= ((Func<HashSet<string>>)(() =>
        {
            var menge = new HashSet<string>(StringComparer.Ordinal);
            menge.UnionWith(Teile(Eigenschaften));
            menge.UnionWith(Teile(AtRegeln));
            menge.UnionWith(Teile(PseudoKlassen));
            menge.UnionWith(Teile(WerteAllgemein));
            menge.UnionWith(Teile(Farben));
            foreach (var werte in WerteJeEigenschaft.Values) menge.UnionWith(Teile(werte));
            return menge;
        }))();

    /// <summary>Die durch Leerzeichen geteilten Wörter.</summary>
    private static string[] Teile(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

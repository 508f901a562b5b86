namespace Wellavik.UI.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Die C#-Sprache: Zerlegung und Schlagwortvorschläge. Zeichen ohne Abschnitt erhalten ihre Farbe
/// von der Schrift.
/// </summary>
public sealed class CSharpSprache : ICodeSprache, ICodeVorschlaege
{
    /// <summary>Der Zustand außerhalb jeder offenen Merkmalsart.</summary>
    private const int Kein = 0;
    /// <summary>Ein nicht geschlossener <c>/* */</c>-Kommentar.</summary>
    private const int Blockkommentar = 1;
    /// <summary>Eine nicht geschlossene <c>@"..."</c>-Zeichenkette.</summary>
    private const int Woertlich = 2;
    /// <summary>Eine nicht geschlossene rohe Zeichenkette <c>"""..."""</c>.</summary>
    private const int Roh = 3;

    /// <summary>Die festen Vorschläge aus Schlüsselwörtern und Typen, nach Text geordnet.</summary>
    private CodeVorschlag[]? _feste;

    /// <summary>Die C#-Sprache.</summary>
    public static CSharpSprache CSharp { get; } = new();

    /// <summary>Die kennzeichnenden Wörter: Schlüsselwörter, eingebaute Typen, <c>true</c> und <c>false</c>.</summary>
    private static readonly HashSet<string> Schluessel = Menge(
        "abstract as async await base break case catch checked class const continue default delegate " +
        "do else enum event explicit extern false finally fixed for foreach goto if implicit in init " +
        "interface internal is lock namespace new null operator out override params private protected " +
        "public readonly record ref required return sealed sizeof stackalloc static struct switch this " +
        "throw true try typeof unchecked unsafe using virtual volatile while yield when nameof where " +
        "global partial get set value add remove and or not with scoped file");

    private static readonly HashSet<string> Typen = Menge(
        "bool byte char decimal double dynamic float int long nint nuint object sbyte short string uint " +
        "ulong ushort var void");

    /// <summary>Die C#-Sprache privat, damit es nur diese eine gibt.</summary>
    private CSharpSprache() { }

    /// <inheritdoc />
    public string Name => "C#";

    /// <inheritdoc />
    public int Zerlege(ReadOnlySpan<char> z, int zustand, List<CodeAbschnitt> abschnitte)
    {
        var art = zustand & 0xFF;
        var i = 0;

        // Wie weit unter einem nicht geschlossenen Kommentar oder einer Zeichenkette hinaus das
        // Dokument geht: kommt hier die Schließmarke, endet die Art und die Zerlegung macht wieder
        // bei null weiter.
        if (art == Blockkommentar)
        {
            var ende1 = BisBlockEnde(z, 0, out var zu1);
            if (ende1 > 0) abschnitte.Add(new CodeAbschnitt(0, ende1, CodeArt.Kommentar));
            i = ende1;
            if (!zu1) return Blockkommentar;
        }
        else if (art == Woertlich)
        {
            var ende2 = WoertlichEnde(z, 0, out var zu2);
            if (ende2 > 0) abschnitte.Add(new CodeAbschnitt(0, ende2, CodeArt.Zeichenkette));
            i = ende2;
            if (!zu2) return Woertlich;
        }
        else if (art == Roh)
        {
            var anf = zustand >> 8;
            var ende3 = RohEnde(z, 0, anf, out var zu3);
            if (ende3 > 0) abschnitte.Add(new CodeAbschnitt(0, ende3, CodeArt.Zeichenkette));
            i = ende3;
            if (!zu3) return Roh | (anf << 8);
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

            // Eine Präprozessor-Anweisung belegt den Rest der Zeile — auch dahinter kann nichts kommen.
            if (a == '#' && ErstesZeichen(z, i))
            {
                abschnitte.Add(new CodeAbschnitt(i, z.Length - i, CodeArt.Schluesselwort));
                return Kein;
            }

            // Ein Zeilenkommentar belegt den Rest der Zeile.
            if (a == '/' && b == '/')
            {
                abschnitte.Add(new CodeAbschnitt(i, z.Length - i, CodeArt.Kommentar));
                return Kein;
            }

            // Ein Blockkommentar.
            if (a == '/' && b == '*')
            {
                var ende = BisBlockEnde(z, i + 2, out var zu);
                abschnitte.Add(new CodeAbschnitt(anf, ende - anf, CodeArt.Kommentar));
                i = ende;
                if (!zu) return Blockkommentar;
                continue;
            }

            // Eine rohe Zeichenkette (mit drei oder mehr Anführungszeichen, auch interpoliert) und ihre Schließmarke.
            var roh = a == '$' ? i + 1 : i;
            if (roh + 2 < z.Length && z[roh] == '"' && z[roh + 1] == '"' && z[roh + 2] == '"')
            {
                var n = 0;
                while (roh + n < z.Length && z[roh + n] == '"') n++;
                var ende = RohEnde(z, roh + n, n, out var zu);
                abschnitte.Add(new CodeAbschnitt(anf, ende - anf, CodeArt.Zeichenkette));
                i = ende;
                if (!zu) return Roh | (n << 8);
                continue;
            }

            // Eine wörtliche Zeichenkette, auch interpoliert als $@"..." oder @$"...".
            if ((a == '@' && b == '"') ||
                (a == '$' && b == '@' && i + 2 < z.Length && z[i + 2] == '"') ||
                (a == '@' && b == '$' && i + 2 < z.Length && z[i + 2] == '"'))
            {
                var kopf = a == '@' && b == '"' ? 2 : 3;
                var ende = WoertlichEnde(z, i + kopf, out var zu);
                abschnitte.Add(new CodeAbschnitt(anf, ende - anf, CodeArt.Zeichenkette));
                i = ende;
                if (!zu) return Woertlich;
                continue;
            }

            // Eine herkömmliche und eine interpolierte Zeichenkette.
            if (a == '"' || (a == '$' && b == '"'))
            {
                var beginn = a == '"' ? 1 : 2;
                i = StringEnde(z, i + beginn);
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Zeichenkette));
                continue;
            }

            // Ein Zeichen.
            if (a == '\'')
            {
                i = ZeichenEnde(z, i + 1);
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Zeichenkette));
                continue;
            }

            // Eine Zahl, auch mit Dezimalpunkt, Hexadezimalziffern, Zifferntrennern und Nachsilben.
            if (char.IsAsciiDigit(a) || (a == '.' && char.IsAsciiDigit(b)))
            {
                i = Zahl(z, i);
                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Zahl));
                continue;
            }

            // Ein Bezeichner oder ein Schlüsselwort.
            if (char.IsLetter(a) || a == '_')
            {
                while (i < z.Length && (char.IsLetterOrDigit(z[i]) || z[i] == '_')) i++;
                var wort = z[anf..i];
                CodeArt wortArt;
                if (Enthaelt(Schluessel, wort)) wortArt = CodeArt.Schluesselwort;
                else if (Enthaelt(Typen, wort)) wortArt = CodeArt.Typ;
                else
                {
                    var weiter = i;
                    while (weiter < z.Length && char.IsWhiteSpace(z[weiter])) weiter++;
                    wortArt = weiter < z.Length && z[weiter] == '(' ? CodeArt.Funktion : CodeArt.Bezeichner;
                }

                abschnitte.Add(new CodeAbschnitt(anf, i - anf, wortArt));
                continue;
            }

            // Ein Betriebszeichen, das zusammengehörige Gruppen bildet.
            if (IstOperator(a))
            {
                while (i < z.Length && IstOperator(z[i]) &&
                       (z[i] != '/' || i + 1 >= z.Length || (z[i + 1] != '/' && z[i + 1] != '*')))
                {
                    i++;
                }

                abschnitte.Add(new CodeAbschnitt(anf, i - anf, CodeArt.Operator));
                continue;
            }

            // Jedes sonstige Zeichen bleibt ohne Abschnitt.
            i++;
        }

        return Kein;
    }

    /// <summary>
    /// Die Stelle hinter dem Block-Kommentarende, gemessen ab <paramref name="i"/>. Findet sich keines,
    /// endet der Abschnitt am Textende — der Kommentar setzt sich in den nächsten Zeilen fort; <paramref name="zu"/>
    /// sagt, ob die Schließmarke gefunden wurde.
    /// </summary>
    private static int BisBlockEnde(ReadOnlySpan<char> z, int i, out bool zu)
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
    /// Die Stelle hinter dem Ende der wörtlichen Zeichenkette, gemessen ab <paramref name="i"/>. Doppelte
    /// Anführungszeichen gehören zum Inhalt; findet sich kein Schließer, setzt sich die Zeichenkette in
    /// den nächsten Zeilen fort.
    /// </summary>
    private static int WoertlichEnde(ReadOnlySpan<char> z, int i, out bool zu)
    {
        while (i < z.Length)
        {
            if (z[i] == '"')
            {
                if (i + 1 < z.Length && z[i + 1] == '"') { i += 2; continue; }
                zu = true;
                return i + 1;
            }

            i++;
        }

        zu = false;
        return z.Length;
    }

    /// <summary>
    /// Die Stelle hinter dem Ende der rohen Zeichenkette, deren Schließer aus
    /// <paramref name="anfuehrung"/> nebeneinanderstehenden Anführungszeichen besteht; gibt es keinen,
    /// setzt sie sich in den nächsten Zeilen fort.
    /// </summary>
    private static int RohEnde(ReadOnlySpan<char> z, int i, int anfuehrung, out bool zu)
    {
        while (i < z.Length)
        {
            if (z[i] == '"')
            {
                var n = 0;
                while (i + n < z.Length && z[i + n] == '"') n++;
                if (n >= anfuehrung)
                {
                    zu = true;
                    return i + n;
                }

                i += n;
                continue;
            }

            i++;
        }

        zu = false;
        return z.Length;
    }

    /// <summary>Die Stelle hinter dem Ende einer herkömmlichen Zeichenkette, anders als oben beendet ein Zeilenende sie.</summary>
    private static int StringEnde(ReadOnlySpan<char> z, int i)
    {
        while (i < z.Length)
        {
            if (z[i] == '\\' && i + 1 < z.Length) { i += 2; continue; }
            if (z[i] == '"') return i + 1;
            i++;
        }

        return z.Length;
    }

    /// <summary>Die Stelle hinter dem Ende eines Zeichens.</summary>
    private static int ZeichenEnde(ReadOnlySpan<char> z, int i)
    {
        while (i < z.Length)
        {
            if (z[i] == '\\' && i + 1 < z.Length) { i += 2; continue; }
            if (z[i] == '\'') return i + 1;
            i++;
        }

        return z.Length;
    }

    /// <summary>
    /// Die Stelle hinter dem Ende einer Zahl. Hexadezimal- oder Binärzahlen, der
    /// Dezimalpunkt, Zifferntrenner, ein Exponent und Nachsilben sind mit eingeschlossen.
    /// </summary>
    private static int Zahl(ReadOnlySpan<char> z, int i)
    {
        var anf = z[i] == '0' && i + 1 < z.Length && (z[i + 1] == 'x' || z[i + 1] == 'X' ||
            z[i + 1] == 'b' || z[i + 1] == 'B');
        if (anf)
        {
            i += 2;
            while (i < z.Length && (char.IsAsciiHexDigit(z[i]) || z[i] == '_')) i++;
            while (i < z.Length && "uUlLfFdDmM".IndexOf(z[i]) >= 0) i++;
            return i;
        }

        while (i < z.Length && (char.IsAsciiDigit(z[i]) || z[i] == '_')) i++;
        if (i < z.Length && z[i] == '.' && i + 1 < z.Length && char.IsAsciiDigit(z[i + 1]))
        {
            i++;
            while (i < z.Length && (char.IsAsciiDigit(z[i]) || z[i] == '_')) i++;
        }

        if (i < z.Length && (z[i] == 'e' || z[i] == 'E'))
        {
            i++;
            if (i < z.Length && (z[i] == '+' || z[i] == '-')) i++;
            while (i < z.Length && char.IsAsciiDigit(z[i])) i++;
        }

        while (i < z.Length && "uUlLfFdDmM".IndexOf(z[i]) >= 0) i++;
        return i;
    }

    /// <summary>Wahr, wenn bis hierher nur Leerraum stand — das Zeichen ist also das erste der Zeile.</summary>
    private static bool ErstesZeichen(ReadOnlySpan<char> z, int i)
    {
        for (var k = 0; k < i; k++)
        {
            if (!char.IsWhiteSpace(z[k])) return false;
        }

        return true;
    }

    /// <summary>Wahr für die Zeichen, aus denen sich die Betriebszeichen zusammensetzen.</summary>
    private static bool IstOperator(char c) => "+-*/%=<>!&|^~?:.,;".IndexOf(c) >= 0;

    /// <summary>
    /// Wahr, wenn die Menge das Wort enthält — ohne es vorher als Zeichenkette anlegen zu müssen, denn
    /// das Prüfen kommt bei jeder Zerlegung einmal je Wort vor.
    /// </summary>
    private static bool Enthaelt(HashSet<string> menge, ReadOnlySpan<char> wort) =>
        menge.GetAlternateLookup<ReadOnlySpan<char>>().Contains(wort);

    /// <summary>Die Menge, die ein durch Leerzeichen geteiltes Verzeichnis bildet.</summary>
    private static HashSet<string> Menge(string woerter)
    {
        var menge = new HashSet<string>(StringComparer.Ordinal);
        foreach (var wort in woerter.Split(' ', StringSplitOptions.RemoveEmptyEntries)) menge.Add(wort);
        return menge;
    }

    /// <inheritdoc />
    /// <remarks>Die C#-Sprache bietet kein Zeichen, das mitten im Schreiben einen Artikel vorschlägt.</remarks>
    public bool IstAusloeser(char zeichen) => false;

    /// <inheritdoc />
    /// <remarks>
    /// Der feste Schlüsselwort- und Typenvorrat steht vorn, alphabetisch geordnet, danach die Wörter
    /// des Dokuments.
    /// </remarks>
    public void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);

        _feste ??= Schluessel.Select(w => new CodeVorschlag(w, CodeVorschlagArt.Schluesselwort))
                             .Concat(Typen.Select(w => new CodeVorschlag(w, CodeVorschlagArt.Typ)))
                             .OrderBy(v => v.Text, StringComparer.Ordinal)
                             .ToArray();
        ziel.AddRange(_feste);
        Vorschlagshilfe.Dokumentwoerter(dokument, index, c => char.IsLetterOrDigit(c) || c == '_', ziel,
            Fest(), 3);
    }

    /// <summary>Die Menge aller Schlüsselwörter und Typen, einmal gebaut.</summary>
    private static HashSet<string> Fest()
    {
        if (_alle is not null) return _alle;
        var s = new HashSet<string>(Schluessel);
        foreach (var t in Typen) s.Add(t);
        _alle = s;
        return s;
    }

    /// <summary>
    /// Die Wörter, die der feste Vorrat bereits belegt — Schlüsselwörter und Typen, damit ein Dokument sie
    /// nicht nachträglich zu Bezeichnern macht.
    /// </summary>
    private static HashSet<string>? _alle;
}

using System;
using System.Globalization;
using System.Text;

namespace Wellavik.UI.Controls.Text;

/// <summary>
/// Word and grapheme boundaries for word-wise navigation and selection in text editing. A backward search collects
/// the grapheme starts in a bounded window before the position (from the last line break at most), so its cost does
/// not grow with the string length. The counter tallies the graphemes measured.
/// </summary>
internal static class Wortgrenzen
{
    /// <summary>Size of the backward search window in UTF-16 code units.</summary>
    public const int Suchfenster = 1024;

    // A grapheme cluster per StringInfo: combining sequences and emoji with ZWJ stay together.
    public static int NaechsteGrenze(ReadOnlySpan<char> text, int index)
    {
        index = Math.Clamp(index, 0, text.Length);
        if (index >= text.Length)
        {
            return text.Length;
        }

        // ≥ 1: an unpaired high surrogate is a cluster of its own and already moves on.
        return index + Math.Max(1, StringInfo.GetNextTextElementLength(text[index..]));
    }

    public static int VorigeGrenze(ReadOnlySpan<char> text, int index, ref long zaehler)
    {
        index = Math.Clamp(index, 0, text.Length);
        if (index == 0)
        {
            return 0;
        }

        // The window covers at most Suchfenster + 1 units, plus one more for the '\r' of a CRLF
        // pair; each grapheme is at least one unit wide, so the buffer cannot overflow.
        Span<int> grenzen = stackalloc int[Suchfenster + 2];
        // The last collected start is the grapheme just before index; there is always at least one
        // because index > 0.
        return grenzen[Sammle(text, index, grenzen, ref zaehler) - 1];
    }

    // A run is whitespace, a word run, a run of other characters or a line break.
    public static int NaechstesWort(ReadOnlySpan<char> text, int index, ref long zaehler)
    {
        int laenge = text.Length;
        int k = Math.Clamp(index, 0, laenge);
        if (k >= laenge)
        {
            return laenge;
        }

        Zeichenart art = Art(text, k);
        // A line break is a step of its own; CRLF counts as one cluster and moves two units.
        if (art == Zeichenart.Umbruch)
        {
            return k + GraphemBreite(text, k, ref zaehler);
        }
        while (k < laenge && Art(text, k) == art)
        {
            k += GraphemBreite(text, k, ref zaehler);
        }

        // Trailing whitespace belongs to the run.
        while (k < laenge && Art(text, k) == Zeichenart.Leer)
        {
            k += GraphemBreite(text, k, ref zaehler);
        }

        return k;
    }

    public static int VorigesWort(ReadOnlySpan<char> text, int index, ref long zaehler)
    {
        int k = Math.Clamp(index, 0, text.Length);
        // Whitespace before the position is skipped first.
        int ende = ZurueckSolange(text, k, Zeichenart.Leer, ref zaehler);
        if (ende == 0)
        {
            return 0;
        }

        int zeichen = VorigeGrenze(text, ende, ref zaehler);
        Zeichenart art = Art(text, zeichen);
        if (art == Zeichenart.Umbruch)
        {
            // If no whitespace was skipped, the step goes over the break; otherwise it stops at
            // the end of the break.
            return ende == k ? zeichen : ende;
        }

        return ZurueckSolange(text, ende, art, ref zaehler);
    }

    // The run around a position for double clicks; unlike NaechstesWort, trailing whitespace is not included.
    public static (int Start, int Ende) WortBei(ReadOnlySpan<char> text, int index, ref long zaehler)
    {
        int laenge = text.Length;
        int k = Math.Clamp(index, 0, laenge);
        if (laenge == 0)
        {
            return (0, 0);
        }

        // At the end of the text, the last grapheme is taken.
        if (k == laenge)
        {
            k = VorigeGrenze(text, k, ref zaehler);
        }
        else
        {
            // k + 1 gives the start of the grapheme holding k; if that is a break, the grapheme
            // before it is preferred, so a click at a line end takes the word before it.
            k = VorigeGrenze(text, k + 1, ref zaehler);
            if (Art(text, k) == Zeichenart.Umbruch)
            {
                k = VorigeGrenze(text, k, ref zaehler);
            }
        }

        Zeichenart art = Art(text, k);
        if (art == Zeichenart.Umbruch)
        {
            // A break yields an empty range at its position.
            return (k, k);
        }

        int start = ZurueckSolange(text, k, art, ref zaehler);
        int ende = k;
        while (ende < laenge && Art(text, ende) == art)
        {
            ende += GraphemBreite(text, ende, ref zaehler);
        }

        return (start, ende);
    }

    // Sorted grapheme start indices before index, from the last line break or the start of the search window.
    private static int Sammle(ReadOnlySpan<char> text, int index, Span<int> grenzen, ref long zaehler)
    {
        int start = Math.Max(0, index - Suchfenster - 1);

        int anzahl;
        // A found break becomes the start, so graphemes are never measured across it.
        int n = System.MemoryExtensions.LastIndexOfAny(text[start..index], '\n', '\r');
        if (n >= 0)
        {
            start += n;
            // StringInfo treats CRLF as one cluster, so the scan starts at the '\r' to measure the
            // pair together.
            if (text[start] == '\n' && start > 0 && text[start - 1] == '\r')
            {
                start--;
            }
        }
        else if (start > 0 && char.IsLowSurrogate(text[start]))
        {
            // The window starts inside a surrogate pair: skip its low half.
            start++;
        }

        anzahl = 0;
        for (int i = start; i < index; i += GraphemBreite(text, i, ref zaehler))
        {
            grenzen[anzahl++] = i;
        }

        return anzahl;
    }

    // Moves back over graphemes of the given kind before k; returns the start of that run.
    private static int ZurueckSolange(ReadOnlySpan<char> text, int k, Zeichenart art, ref long zaehler)
    {
        Span<int> grenzen = stackalloc int[Suchfenster + 2];
        // When a whole window is of the same kind, the next window is searched, so the cost grows
        // with the length of the run.
        while (k > 0)
        {
            int n = Sammle(text, k, grenzen, ref zaehler);
            for (int i = n - 1; i >= 0; i--)
            {
                if (Art(text, grenzen[i]) != art)
                {
                    // k is the start of the last matching grapheme, i.e. the start of the run.
                    return k;
                }

                k = grenzen[i];
            }
        }

        return k;
    }

    private static Zeichenart Art(ReadOnlySpan<char> text, int index)
    {
        // An unpaired surrogate decodes as the replacement character and so counts as Zeichen.
        Rune.DecodeFromUtf16(text[index..], out Rune r, out _);
        return Von(r);
    }

    // Grapheme width in UTF-16, at least one (line breaks and unpaired surrogates are clusters of their own).
    private static int GraphemBreite(ReadOnlySpan<char> text, int index, ref long zaehler)
    {
        // Every measured grapheme is counted, including those measured again in overlapping
        // searches.
        zaehler++;
        return Math.Max(1, StringInfo.GetNextTextElementLength(text[index..]));
    }

    private static Zeichenart Von(Rune r)
    {
        int wert = r.Value;
        if (wert is '\n' or '\r')
        {
            return Zeichenart.Umbruch;
        }

        if (Rune.IsWhiteSpace(r))
        {
            return Zeichenart.Leer;
        }

        // Letters, marks, digits, format characters and connector punctuation count as word characters.
        return Rune.GetUnicodeCategory(r) switch
        {
            UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter
                or UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark
                or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.LetterNumber
                or UnicodeCategory.OtherNumber
                or UnicodeCategory.Format
                or UnicodeCategory.ConnectorPunctuation
                => Zeichenart.Wort,
            _ => Zeichenart.Zeichen,
        };
    }

    private enum Zeichenart : byte
    {
        Leer,

        // Letters, digits, marks, ZWJ and '_'.
        Wort,

        // Punctuation, symbols and other characters.
        Zeichen,

        // Line break as a run of its own.
        Umbruch,
    }
}

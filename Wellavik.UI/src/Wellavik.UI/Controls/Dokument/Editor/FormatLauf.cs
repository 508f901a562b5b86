/*
 * Keeps one editable paragraph as text plus a list of format runs whose lengths together cover the
 * text, and edits both in step. Inserting, deleting, splitting, appending and restyling each
 * adjust the runs alongside the StringBuilder, then call Verdichte to merge neighbouring runs with
 * equal format and drop empty ones. An empty paragraph keeps a single zero-length run, so the
 * format at the caret survives. Klone copies text and runs into a separate paragraph for undo.
 */
using Wellavik.UI.Threading;
using System.Text;
using System.Collections.Generic;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Zusammenhängender Abschnitt eines Absatzes mit derselben Zeichenauszeichnung.
/// </summary>
internal record struct FormatLauf(int Laenge, ZeichenFormat Format);

/// <summary>
/// Absatz des Bearbeitungsdokuments aus Text und den Abschnitten seiner Zeichenauszeichnung.
/// </summary>
internal sealed class EditAbsatz
{
    public StringBuilder Text { get; } = new();
    /// <summary>
    /// Starts with one empty run in the default format, so Formatiere can read index 0 of an empty
    /// paragraph.
    /// </summary>
    public List<FormatLauf> Laeufe { get; } = [new(0, default)];
    public TextAusrichtung? Ausrichtung { get; set; }
    public TextMarkerStyle Liste { get; set; } = TextMarkerStyle.None;
    public int Ebene { get; set; }

    public int Laenge => Text.Length;

    /// <summary>Eine Kopie des Absatzes (Rückgängig-Schnappschuss).</summary>
    public EditAbsatz Klone()
    {
        var kopie = new EditAbsatz { Ausrichtung = Ausrichtung, Liste = Liste, Ebene = Ebene };
        kopie.Text.Append(Text);
        kopie.Laeufe.Clear();
        kopie.Laeufe.AddRange(Laeufe);
        return kopie;
    }

    /// <summary>Die Zeichenauszeichnung am Text-Index i. Am Absatzende jene des letzten Abschnitts.</summary>
    public ZeichenFormat FormatBei(int i)
    {
        int p = 0;
        foreach (var lauf in Laeufe)
        {
            // A boundary index belongs to the run on its left: with runs [3 A, 2 B], i=3 gives A
            // and i=4 gives B, while i=0 falls to the first run through p == 0.
            if (i <= p + lauf.Laenge && (i > p || lauf.Laenge == 0 || p == 0)) return lauf.Format;
            p += lauf.Laenge;
        }
        // Only reached when i lies past the end of all runs.
        return Laeufe.Count > 0 ? Laeufe[^1].Format : default;
    }

    /// <summary>Fügt Text an der Stelle i mit der Auszeichnung ein.</summary>
    public void Einfuegen(int i, string text, ZeichenFormat format)
    {
        if (text.Length == 0) return;
        Text.Insert(i, text);
        int p = 0;
        for (int k = 0; k < Laeufe.Count; k++)
        {
            var lauf = Laeufe[k];
            // The first run whose end reaches i takes the text, so at a boundary between runs the
            // insert joins the left run.
            if (i <= p + lauf.Laenge)
            {
                if (lauf.Format == format)
                {
                    Laeufe[k] = lauf with { Laenge = lauf.Laenge + text.Length };
                }
                else
                {
                    // j is the offset inside the run: a run of 5 in A with 2 characters in B
                    // inserted at offset 2 becomes [2 A, 2 B, 3 A].
                    int j = i - p;
                    Laeufe.RemoveAt(k);
                    int m = k;
                    if (j > 0) Laeufe.Insert(m++, lauf with { Laenge = j });
                    Laeufe.Insert(m++, new FormatLauf(text.Length, format));
                    if (lauf.Laenge - j > 0) Laeufe.Insert(m, lauf with { Laenge = lauf.Laenge - j });
                }
                Verdichte();
                return;
            }
            p += lauf.Laenge;
        }
        // Runs when i lies beyond the sum of all run lengths.
        Laeufe.Add(new FormatLauf(text.Length, format));
        Verdichte();
    }

    /// <summary>Löscht den Text-Bereich [von, bis) samt Auszeichnung.</summary>
    public void Loesche(int von, int bis)
    {
        if (bis <= von) return;
        // Taken before removal, this is the format of the first deleted character, which is kept
        // if the paragraph ends up empty.
        var format = FormatBei(von + 1);
        Text.Remove(von, bis - von);
        int p = 0;
        for (int k = 0; k < Laeufe.Count; k++)
        {
            var lauf = Laeufe[k];
            // Overlap of [von, bis) with this run; p advances by the run's old length, so later
            // runs are measured against the old positions.
            int a = Math.Max(von, p), e = Math.Min(bis, p + lauf.Laenge);
            if (e > a) Laeufe[k] = lauf with { Laenge = lauf.Laenge - (e - a) };
            p += lauf.Laenge;
        }
        if (Text.Length == 0)
        {
            Laeufe.Clear();
            Laeufe.Add(new FormatLauf(0, format));
        }
        Verdichte();
    }

    /// <summary>Teilt den Absatz an der Stelle i. Der Rest wird als neuer Absatz zurückgegeben.</summary>
    public EditAbsatz Teile(int i)
    {
        var rest = new EditAbsatz { Ausrichtung = Ausrichtung, Liste = Liste, Ebene = Ebene };
        var formatAnStelle = FormatBei(i);
        rest.Text.Append(Text, i, Text.Length - i);
        rest.Laeufe.Clear();
        int p = 0;
        var links = new List<FormatLauf>();
        foreach (var lauf in Laeufe)
        {
            // Part of this run left of i, clamped to 0..Laenge: runs [3 A, 4 B] split at 5 give [3
            // A, 2 B] and [2 B].
            var links_ = Math.Clamp(i - p, 0, lauf.Laenge);
            if (links_ > 0) links.Add(lauf with { Laenge = links_ });
            if (lauf.Laenge - links_ > 0) rest.Laeufe.Add(lauf with { Laenge = lauf.Laenge - links_ });
            p += lauf.Laenge;
        }
        Text.Length = i;
        Laeufe.Clear();
        Laeufe.AddRange(links);
        // A side left without text still gets a zero-length run carrying the format at the split
        // point.
        if (Laeufe.Count == 0) Laeufe.Add(new FormatLauf(0, formatAnStelle));
        if (rest.Laeufe.Count == 0) rest.Laeufe.Add(new FormatLauf(0, formatAnStelle));
        return rest;
    }

    /// <summary>Hängt einen anderen Absatz an.</summary>
    public void Haenge(EditAbsatz b)
    {
        if (b.Text.Length == 0) return;
        // Drops this paragraph's zero-length run, so only runs of b that hold text follow.
        if (Text.Length == 0) Laeufe.Clear();
        Text.Append(b.Text);
        foreach (var lauf in b.Laeufe) if (lauf.Laenge > 0) Laeufe.Add(lauf);
        Verdichte();
    }

    /// <summary>Wendet eine Änderung der Zeichenauszeichnung auf den Text-Bereich [von, bis) an.</summary>
    public void Formatiere(int von, int bis, Func<ZeichenFormat, ZeichenFormat> aendern)
    {
        // In an empty paragraph the change goes to the placeholder run, so text typed later uses
        // it.
        if (Text.Length == 0)
        {
            Laeufe[0] = Laeufe[0] with { Format = aendern(Laeufe[0].Format) };
            return;
        }
        var neu = new List<FormatLauf>();
        int p = 0;
        foreach (var lauf in Laeufe)
        {
            // a and e are the range bounds relative to this run; each run splits into up to three
            // pieces, with only the middle one changed.
            int a = Math.Clamp(von - p, 0, lauf.Laenge), e = Math.Clamp(bis - p, 0, lauf.Laenge);
            if (a > 0) neu.Add(lauf with { Laenge = a });
            if (e > a) neu.Add(new FormatLauf(e - a, aendern(lauf.Format)));
            if (lauf.Laenge > e) neu.Add(lauf with { Laenge = lauf.Laenge - e });
            p += lauf.Laenge;
        }
        Laeufe.Clear();
        Laeufe.AddRange(neu);
        Verdichte();
    }

    /// <summary>Verdichtet gleiche Läufe und entfernt leere.</summary>
    private void Verdichte()
    {
        // Walks backwards, so RemoveAt shifts only entries already visited; equal runs merge into
        // their predecessor.
        for (int k = Laeufe.Count - 1; k >= 0; k--)
        {
            var lauf = Laeufe[k];
            // Zero-length runs are kept only while the text is empty.
            if (lauf.Laenge == 0 && Text.Length > 0) Laeufe.RemoveAt(k);
            else if (k > 0 && lauf.Format == Laeufe[k - 1].Format)
            {
                Laeufe[k - 1] = Laeufe[k - 1] with { Laenge = Laeufe[k - 1].Laenge + Laeufe[k].Laenge };
                Laeufe.RemoveAt(k);
            }
        }
        if (Laeufe.Count == 0) Laeufe.Add(new FormatLauf(0, default));
    }
}

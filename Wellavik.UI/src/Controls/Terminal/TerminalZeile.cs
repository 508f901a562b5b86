/*
 * Holds one terminal row as a cell array whose length is the row width, and Kombiniert maps column
 * indices to extra text appended after that column's character. Resizing, clearing and text
 * extraction clamp their column arguments. They treat a cell whose Zeichen equals Fortsetzung as
 * the trailing half of the cell before it, so a cut point does not keep one half of such a pair
 * without the other.
 */
namespace Wellavik.UI.Controls;

public sealed class TerminalZeile
{
    public TerminalZeile(int breite)
    {
        Zellen = new TerminalZelle[Math.Max(0, breite)];
    }

    public TerminalZelle[] Zellen { get; private set; }

    public int Breite => Zellen.Length;

    public bool Umgebrochen { get; set; }

    public byte Groesse { get; set; }

    public Dictionary<int, string>? Kombiniert { get; set; }

    public long Stand { get; internal set; }

    public void SetzeBreite(int breite)
    {
        breite = Math.Max(0, breite);
        if (breite == Zellen.Length)
            return;
        var alt = Zellen;
        var neu = new TerminalZelle[breite];
        Array.Copy(alt, neu, Math.Min(breite, alt.Length));
        // If truncation separates a cell from its continuation, the leading cell at breite - 1 is
        // blanked but keeps its background. For example, shrinking from 10 to 5 with alt[5] a
        // continuation clears column 4.
        if (breite > 0 && breite < alt.Length && alt[breite].IstFortsetzung)
            neu[breite - 1] = TerminalZelle.Leer(neu[breite - 1].Hintergrund);
        Zellen = neu;
        if (Kombiniert is not null)
            foreach (var s in Kombiniert.Keys.Where(k => k >= breite).ToList())
                Kombiniert.Remove(s);
    }

    public void Loesche(int von, int bis, TerminalFarbe hintergrund, bool geschuetzteBehalten = false)
    {
        von = Math.Clamp(von, 0, Zellen.Length);
        bis = Math.Clamp(bis, von, Zellen.Length);
        // A range that starts on a continuation moves left by one to take in its leading cell. One
        // whose exclusive end lands on a continuation grows right by one: von 3 and bis 6, with
        // cell 6 a continuation, clears cells 3 through 6.
        if (von < bis && von > 0 && Zellen[von].IstFortsetzung)
            von--;
        if (bis > von && bis < Zellen.Length && Zellen[bis].IstFortsetzung)
            bis++;
        // Protected cells survive only when geschuetzteBehalten is set, and each cleared cell also
        // loses its Kombiniert entry.
        for (var i = von; i < bis; i++)
            if (!geschuetzteBehalten || (Zellen[i].Merkmale & TerminalMerkmal.Geschuetzt) == 0)
            {
                Zellen[i] = TerminalZelle.Leer(hintergrund);
                Kombiniert?.Remove(i);
            }
    }

    public string Text(int von = 0, int bis = int.MaxValue, bool kuerzen = true)
    {
        von = Math.Clamp(von, 0, Zellen.Length);
        bis = Math.Clamp(bis, von, Zellen.Length);
        var s = new System.Text.StringBuilder(bis - von);
        for (var i = von; i < bis; i++)
        {
            var z = Zellen[i].Zeichen;
            if (z == TerminalZelle.Fortsetzung)
                continue;
            // Continuation cells add nothing, and zero or invalid code points become spaces, so
            // blank cells at the end are removed when kuerzen is true.
            s.Append(z == 0 || !System.Text.Rune.IsValid(z) ? ' ' : char.ConvertFromUtf32(z));
            if (Kombiniert is not null && Kombiniert.TryGetValue(i, out var add))
                s.Append(add);
        }
        return kuerzen ? s.ToString().TrimEnd(' ') : s.ToString();
    }

    public TerminalZeile Kopie()
    {
        // Cells are struct values copied into a new array and Kombiniert gets its own dictionary,
        // but Stand is not carried over.
        var z = new TerminalZeile(Zellen.Length) { Umgebrochen = Umgebrochen, Groesse = Groesse };
        Array.Copy(Zellen, z.Zellen, Zellen.Length);
        if (Kombiniert is not null)
            z.Kombiniert = new Dictionary<int, string>(Kombiniert);
        return z;
    }
}

/*
 * Keeps the ordered child inlines of one owner and guards the tree they form: an inline may sit in
 * only one collection, may not contain its own ancestor, and nesting may not exceed MaxTiefe
 * levels. Insert checks access and these rules before touching the list, then sets the inline's
 * Eltern to the owner. Every change then calls Geaendert, which notifies the owner according to
 * its runtime type.
 */
namespace Wellavik.UI.Controls;

/// <summary>
/// Die Zeilenliste einer <see cref="TextBlock"/> oder eines <see cref="Dokumente.Paragraph"/>. Nur im Besitzerthread veränderbar. Die
/// Elementreihenfolge im Auszeichnungsdokument entspricht der Textreihenfolge.
/// </summary>
public sealed class InlineCollection : IEnumerable<Inline>
{
    public const int MaxTiefe = 64;
    public const int MaxInlines = 100_000;

    private readonly WellavikObject _besitzer;
    private readonly List<Inline> _liste = [];

    internal InlineCollection(WellavikObject besitzer) => _besitzer = besitzer;

    public int Count => _liste.Count;
    public Inline this[int index] => _liste[index];

    public void Add(Inline inline) => Insert(_liste.Count, inline);

    public void Insert(int index, Inline inline)
    {
        ArgumentNullException.ThrowIfNull(inline);
        _besitzer.PruefeZugriff();
        inline.PruefeZugriff();
        // The uint cast rejects a negative index and any index above Count in one test; index ==
        // Count appends, which is how Add works.
        if ((uint)index > (uint)_liste.Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (inline.Eltern is not null) throw new InvalidOperationException("Das Inline steckt schon in einer Sammlung.");
        // Zyklus: das Element einzusetzen hieße, den eigenen Vorfahren aufzunehmen; zählt dabei die Ebenen bis zur Wurzel
        int tief = 0;
        // Example: for a Span sitting directly in a TextBlock, tief ends at 2; inserting a Span
        // that holds a Run gives Tiefe 2, and 2 + 2 = 4 ≤ 65 passes.
        for (WellavikObject? v = _besitzer; v is not null && tief <= MaxTiefe; v = (v as Inline)?.Eltern, tief++)
            if (ReferenceEquals(v, inline))
                throw new InvalidOperationException("Ein Span kann nicht sich selbst oder einen Vorfahren enthalten.");
        // geprüft vor dem Einsetzen
        if (tief + Tiefe(inline, 1) > MaxTiefe + 1)
            throw new InvalidOperationException($"Die Inlines wären tiefer als {MaxTiefe} Ebenen verschachtelt.");
        _liste.Insert(index, inline);
        inline.Eltern = _besitzer;
        Geaendert();
    }

    public bool Remove(Inline inline)
    {
        _besitzer.PruefeZugriff();
        if (!_liste.Remove(inline)) return false;
        inline.Eltern = null;
        Geaendert();
        return true;
    }

    public void Clear()
    {
        _besitzer.PruefeZugriff();
        // Each child is detached before the list is emptied so it can be inserted elsewhere; the
        // owner is notified even when nothing was removed.
        foreach (Inline inline in _liste) inline.Eltern = null;
        _liste.Clear();
        Geaendert();
    }

    public bool Contains(Inline inline) => _liste.Contains(inline);

    public List<Inline>.Enumerator GetEnumerator() => _liste.GetEnumerator();
    IEnumerator<Inline> IEnumerable<Inline>.GetEnumerator() => GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private void Geaendert()
    {
        switch (_besitzer)
        {
            case TextBlock textBlock: textBlock.InlinesGeaendert(); break;
            case Dokumente.Paragraph paragraph: paragraph.InlinesGeaendert(); break;
            case Inline inline: inline.MeldeGeaendert(); break;
        }
    }

    private static int Tiefe(Inline inline, int ebene)
    {
        // Non-Span inlines are leaves, and recursion stops once ebene passes MaxTiefe, so the
        // result never exceeds MaxTiefe + 1; a Span holding a Span holding a Run yields 3.
        if (inline is not Span span || ebene > MaxTiefe) return ebene;
        int tiefste = ebene;
        foreach (Inline kind in span.Inlines) tiefste = Math.Max(tiefste, Tiefe(kind, ebene + 1));
        return tiefste;
    }
}

/*
 * Presents the rows of a base row source in filtered and sorted order through two index arrays,
 * display to base and base to display. At construction and on every base change, Sortiere reads
 * all base rows, keeps those the filter accepts, and sorts their base indices by row value. A
 * change from the base is forwarded through a weakly held subscription and re-announced as a full
 * reset. While that reset is being announced, the previous mapping stays readable so handlers can
 * relate old display rows to base rows. If the base is too large, or sorting fails, both mappings
 * are null and every call passes straight through to the base.
 */
using System;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine lokal sortierbare und filterbare <see cref="Zeilenquelle"/>: die sichtbare Reihenfolge ist eine Abbildung über der Basis.
/// </summary>
public sealed class SortierteQuelle : Zeilenquelle
{
    private readonly Zeilenquelle _basis;
    private readonly Comparison<object?> _vergleich;
    private readonly Func<object?, bool>? _filter;
    private readonly Comparison<int> _indexVergleich;
    private Weiterleitung? _abo;
    /// <summary>
    /// Null means no own mapping, so display indices equal base indices.
    /// </summary>
    private int[]? _anzeigeZuBasis;                  // Anzeige → Basis
    private int[]? _basisZuAnzeige;                  // Basis → Anzeige, −1 für ausgefilterte Zeilen
    private object?[]? _werte;                       // Zeilenwerte während eines Sortierlaufs
    private readonly Sortierlauf? _lauf;
    private System.Exception? _vergleichsFehler;
    /// <summary>
    /// Read by handlers through MeldetUmordnung and VorherBasisIndex.
    /// </summary>
    private int[]? _vorher;                          // Abbildung vor der letzten Basisänderung, nur während der Meldung gesetzt
    private ZeilenAenderung _basisAenderung;

    /// <summary>Sortierbare Ansicht über <paramref name="basis"/>.</summary>
    /// <exception cref="System.ArgumentNullException"/>
    /// <exception cref="System.ArgumentException"/>
    internal SortierteQuelle(Zeilenquelle basis, Comparison<object?> vergleich, Sortierlauf? lauf = null) : this(basis, vergleich, null, lauf)
    {
        ArgumentNullException.ThrowIfNull(vergleich);
    }

    /// <summary>
    /// Sortierbare Ansicht über <paramref name="basis"/> mit optionalem <paramref name="filter"/>. Die Basis muss lokal
    /// sortierbar sein.
    /// </summary>
    internal SortierteQuelle(Zeilenquelle basis, Comparison<object?> vergleich, Func<object?, bool>? filter, Sortierlauf? lauf)
    {
        _lauf = lauf;

        ArgumentNullException.ThrowIfNull(basis);
        _filter = filter;
        if (!basis.LokalSortierbar)
            throw new System.ArgumentException("Die Basis ist nicht lokal sortierbar (ihre Zeilen sind nicht sofort lesbar).", nameof(basis));
        (_basis, _vergleich) = (basis, vergleich);
        _indexVergleich = VergleicheIndizes;
        Sortiere();
        _abo = new Weiterleitung(this, basis);
    }

    /// <summary>Die zugrunde liegende Zeilenquelle.</summary>
    public Zeilenquelle Basis => _basis;

    /// <summary>Ob die Anzeige über eine eigene Abbildung auf die Basis läuft.</summary>
    public bool IstSortiert => _anzeigeZuBasis is not null;

    /// <summary>
    /// Anzahl der sichtbaren Zeilen; ohne Abbildung die Anzahl der Basis.
    /// </summary>
    public override int Anzahl => _anzeigeZuBasis?.Length ?? _basis.Anzahl;

    public override bool LokalSortierbar => true;

    public override ZeilenZustand Zustand(int index, out object? zeile)
    {
        var abbildung = _anzeigeZuBasis;
        if (abbildung is null) return _basis.Zustand(index, out zeile);
        // The uint cast also rejects negative indices.
        if ((uint)index >= (uint)abbildung.Length) { zeile = null; return ZeilenZustand.Fehlt; }
        return _basis.Zustand(abbildung[index], out zeile);
    }

    public override void Fordere(int von, int bis)
    {
        // With a mapping, the base is already fully read, so page requests are only passed on in
        // pass-through mode.
        if (_anzeigeZuBasis is null) _basis.Fordere(von, bis);
    }

    public override void Wiederhole(int index)
    {
        int basis = BasisIndex(index);
        if (basis >= 0) _basis.Wiederhole(basis);
    }

    /// <summary>Basisindex der Anzeigezeile <paramref name="anzeige"/>; −1 außerhalb des Bereichs.</summary>
    public int BasisIndex(int anzeige) => Bilde(_anzeigeZuBasis, anzeige);

    /// <summary>Anzeigeindex der Basiszeile <paramref name="basis"/>; −1 außerhalb des Bereichs oder für eine
    /// ausgefilterte Zeile.</summary>
    public int AnzeigeIndex(int basis) => Bilde(_basisZuAnzeige, basis);

    private int Bilde(int[]? abbildung, int index)
    {
        // Without a mapping the lookup is the identity within the base range; for example, index 5
        // of a 10-row base gives 5, and index 12 gives −1.
        if (abbildung is null) return (uint)index >= (uint)_basis.Anzahl ? -1 : index;
        return (uint)index >= (uint)abbildung.Length ? -1 : abbildung[index];
    }

    internal bool MeldetUmordnung => _vorher is not null;
    internal ZeilenAenderung BasisAenderung => _basisAenderung;
    internal int VorherBasisIndex(int anzeige)
    {
        var vorher = _vorher;
        return vorher is null || (uint)anzeige >= (uint)vorher.Length ? -1 : vorher[anzeige];
    }

    public override void Trenne()
    {
        _abo?.Loese();
        _abo = null;
    }

    private void BasisGeaendert(ZeilenAenderung aenderung)
    {
        var alt = _anzeigeZuBasis;
        Sortiere();
        // After a full reset the old display rows have no meaning, so no previous mapping is
        // offered.
        _vorher = aenderung.Art == ZeilenAenderungsArt.Neu ? null : alt;
        _basisAenderung = aenderung;
        // The finally block makes sure the previous mapping is visible only for the length of this
        // announcement, even if a handler throws.
        try { MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0)); }
        finally { _vorher = null; }
    }

    private void Sortiere()
    {
        // Clearing first means any early return or failure below leaves the view in pass-through
        // mode.
        _anzeigeZuBasis = _basisZuAnzeige = null;
        int n = _basis.Anzahl;
        // Above this row limit no mapping is built, and the view passes everything through to the
        // base.
        if (n > Zeilenquelle.MaxLokalSortieren) return;
        var werte = new object?[n];
        var zeilen = new int[n];
        int anzeige = 0;
        int naechste;
        for (naechste = 0; naechste < n; naechste++)
        {
            _basis.Zustand(naechste, out werte[naechste]);
            if (_filter is null || Passt(werte[naechste])) zeilen[anzeige++] = naechste;
        }
        // For example, four base rows with row 2 filtered out give zeilen [0,1,3], and
        // abbildungVorhalten[2] stays −1.
        if (anzeige < n) System.Array.Resize(ref zeilen, anzeige);
        var abbildungVorhalten = new int[n];
        System.Array.Fill(abbildungVorhalten, -1);
        if (_vergleich is null) // ohne Vergleich: Basisreihenfolge
        {
            // With no comparison, the kept rows stay in base order, and the inverse map is filled
            // from their display positions.
            for (naechste = 0; naechste < anzeige; naechste++) abbildungVorhalten[zeilen[naechste]] = naechste;
            _anzeigeZuBasis = zeilen; _basisZuAnzeige = abbildungVorhalten;
            return;
        }
        _werte = werte; _vergleichsFehler = null; _lauf?.Beginne();
        try
        {
            // Sorting base indices rather than values lets both mappings come from one result; for
            // example, values [c,a,b] sort to [1,2,0], and the inverse is [2,0,1].
            System.Array.Sort(zeilen, _indexVergleich);
            for (naechste = 0; naechste < anzeige; naechste++) abbildungVorhalten[zeilen[naechste]] = naechste;
            _anzeigeZuBasis = zeilen; _basisZuAnzeige = abbildungVorhalten;
        }
        catch (System.Exception e)
        {
            // An Abbruch means the Sortierlauf has already reported its own error, so only other
            // failures are reported here.
            if (_vergleichsFehler is not Abbruch) MeldeSicher(_vergleichsFehler ?? e);
        }
        finally
        {
            // The value array is released so the sorted rows are not held after the run.
            _werte = null; _vergleichsFehler = null;
        }
    }

    private bool Passt(object? wert)
    {
        try { return _filter!(wert); } catch (Exception e) { MeldeSicher(e); return false; }
    }

    // Vergleicht zwei Basiszeilen über ihre Werte; ist der Sortierlauf gescheitert, bricht der Vergleich die Sortierung ab.
    private int VergleicheIndizes(int a, int b)
    {
        if (a == b) return 0;
        int r;
        // The comparer's exception is stored because Array.Sort wraps it in an
        // InvalidOperationException, and the catch reports the stored original.
        try { r = _vergleich!(_werte![a], _werte[b]); } catch (System.Exception e) { _vergleichsFehler = e; throw; }
        var lauf = _lauf;
        // Once the shared run has failed, throwing ends the sort instead of letting it go on with
        // meaningless zero results.
        if (lauf is not null && lauf.Gescheitert) { _vergleichsFehler = new Abbruch(); throw _vergleichsFehler; }
        // Array.Sort is not stable, so equal values are ordered by base index to keep a fixed
        // order.
        return r == 0 ? a.CompareTo(b) : r; // gleiche Werte: Basisreihenfolge
    }

    private sealed class Abbruch : System.Exception { }

    private sealed class Weiterleitung
    {
        private readonly WeakReference<SortierteQuelle> _ziel;
        private Zeilenquelle? _basis;
        public Weiterleitung(SortierteQuelle ziel, Zeilenquelle basis)
        {
            _ziel = new WeakReference<SortierteQuelle>(ziel);
            _basis = basis;
            basis.Geaendert += Rufe;
        }
        public void Loese() { if (_basis != null) _basis.Geaendert -= Rufe; _basis = null; }
        /// <summary>
        /// If the view has been collected, the handler unsubscribes itself instead of calling it.
        /// </summary>
        private void Rufe(ZeilenAenderung aenderung) { if (_ziel.TryGetTarget(out var ziel)) ziel.BasisGeaendert(aenderung); else Loese(); }
    }
}

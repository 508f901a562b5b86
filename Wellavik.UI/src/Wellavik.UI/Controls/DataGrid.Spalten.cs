using System.Collections.Specialized;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

// Die Spalten des Gitters: Reihenfolge auf dem Bildschirm, Breiten, Lagen, eingefrorene Spalten.
public partial class DataGrid
{
    // Spaltenindex je Bildschirmstelle und Bildschirmstelle je Spaltenindex.
    private readonly List<int> _anStelle = [];
    private int[] _stelleVon = [];
    private double[] _breiten = [];
    private double[] _lagen = [];
    private bool[] _autoFest = [];
    private int _kopfStand = -1;

    /// <summary>Die Breite aller Spalten.</summary>
    internal double GesamtBreite { get; private set; }

    /// <summary>Die Breite der eingefrorenen Spalten.</summary>
    internal double FrostBreite { get; private set; }

    /// <summary>Zählt jede Änderung der verteilten Breiten; eine Zeile misst sich neu, wo ihr Stand abweicht.</summary>
    internal int BreitenStand { get; private set; }

    /// <summary>Die verteilte Breite der Spalte am Index; 0 für verborgene.</summary>
    internal double SpaltenBreite(int index) => (uint)index < (uint)_breiten.Length ? _breiten[index] : 0d;

    /// <summary>Die linke Kante der Spalte am Index im Inhalt; hinter der letzten Spalte die Gesamtbreite.</summary>
    internal double SpaltenLage(int index) => (uint)index < (uint)_lagen.Length ? _lagen[index] : GesamtBreite;

    /// <summary>Ob die Spalte am Index eingefroren ist.</summary>
    internal bool IstEingefroren(int index) => (uint)index < (uint)_stelleVon.Length && _stelleVon[index] < FrozenColumnCount;

    /// <summary>Ob die automatische Breite der Spalte schon feststeht.</summary>
    internal bool AutoFest(int index) => (uint)index < (uint)_autoFest.Length && _autoFest[index];

    /// <summary>Die automatischen Breiten werden beim nächsten Messen neu bestimmt.</summary>
    internal void AutoZuruecksetzen() => Array.Clear(_autoFest);

    /// <summary>Der Spaltenindex an der Bildschirmstelle; <c>-1</c> außerhalb.</summary>
    internal int SpalteAnStelle(int stelle) => (uint)stelle < (uint)_anStelle.Count ? _anStelle[stelle] : -1;

    /// <summary>Die Bildschirmstelle der Spalte; <c>-1</c>, wo sie nicht im Gitter steht.</summary>
    internal int StelleVon(DataGridColumn spalte)
    {
        var index = Columns.IndexOf(spalte);
        return (uint)index < (uint)_stelleVon.Length ? _stelleVon[index] : -1;
    }

    /// <summary>Die Zahl der sichtbaren Spalten.</summary>
    internal int SichtbareSpaltenZahl()
    {
        var anzahl = 0;
        foreach (var spalte in Columns)
            if (spalte.Visibility == Visibility.Visible) anzahl++;
        return anzahl;
    }

    /// <summary>Die sichtbare Spalte an der Position unter den sichtbaren; <see langword="null"/> außerhalb.</summary>
    internal DataGridColumn? SichtbareSpalte(int position)
    {
        for (var stelle = 0; stelle < _anStelle.Count; stelle++)
        {
            var spalte = Columns[_anStelle[stelle]];
            if (spalte.Visibility != Visibility.Visible) continue;
            if (position-- == 0) return spalte;
        }
        return null;
    }

    /// <summary>Die Position der Spalte unter den sichtbaren; <c>-1</c> für verborgene.</summary>
    internal int SichtbarePosition(DataGridColumn spalte)
    {
        var position = 0;
        for (var stelle = 0; stelle < _anStelle.Count; stelle++)
        {
            var s = Columns[_anStelle[stelle]];
            if (s.Visibility != Visibility.Visible) continue;
            if (ReferenceEquals(s, spalte)) return position;
            position++;
        }
        return -1;
    }

    /// <summary>Die erste sichtbare Spalte, die ihren Wert als Text zeigt.</summary>
    internal DataGridColumn? ErsteTextspalte()
    {
        for (var stelle = 0; stelle < _anStelle.Count; stelle++)
            if (Columns[_anStelle[stelle]] is DataGridBoundColumn { IstSofortSchalter: false, Binding: not null, Visibility: Visibility.Visible } spalte)
                return spalte;
        return null;
    }

    /// <summary>Die Spalten sind hinzugekommen, weggefallen, ersetzt oder anders sichtbar (<paramref name="e"/> leer).</summary>
    internal void SpaltenStrukturGeaendert(NotifyCollectionChangedEventArgs? e)
    {
        BearbeitenErzwungenBeenden();
        var sichtNeu = false;
        switch (e?.Action)
        {
            case NotifyCollectionChangedAction.Add:
                var neu = e.NewStartingIndex;
                for (var k = 0; k < _anStelle.Count; k++)
                    if (_anStelle[k] >= neu) _anStelle[k]++;
                _anStelle.Insert(Math.Min(neu, _anStelle.Count), neu);
                break;
            case NotifyCollectionChangedAction.Remove:
                var weg = e.OldStartingIndex;
                _anStelle.Remove(weg);
                for (var k = 0; k < _anStelle.Count; k++)
                    if (_anStelle[k] > weg) _anStelle[k]--;
                sichtNeu = Vergiss((DataGridColumn)e.OldItems![0]!);
                break;
            case NotifyCollectionChangedAction.Replace:
                sichtNeu = Vergiss((DataGridColumn)e.OldItems![0]!);
                break;
            case NotifyCollectionChangedAction.Reset:
                _anStelle.Clear();
                sichtNeu = _sortierung.Count > 0 || _gruppenSpalten.Count > 0 || _filter.Count > 0;
                _sortierung.Clear();
                _gruppenSpalten.Clear();
                break;
        }
        Stellen();
        _zellen.Clear();
        if (AktuelleSpalte is { } aktuell && !ReferenceEquals(aktuell.Besitzer, this)) AktuelleSpalte = null;
        _kopfzeile?.Verbinde(this);
        Zeilenbereich.SpaltenNeuAufbauen();
        BreitenGeaendert();
        if (sichtNeu) SichtNeu();
    }

    /// <summary>Eine weggefallene Spalte verlässt Sortierung und Gruppierung; ob die Sicht neu entstehen muss.</summary>
    private bool Vergiss(DataGridColumn spalte)
    {
        var war = _sortierung.Remove(spalte) | _gruppenSpalten.Remove(spalte);
        return war || !string.IsNullOrWhiteSpace(spalte.FilterText);
    }

    /// <summary>Gleicht die Stellen mit der Spaltenzahl ab und rechnet die Stelle je Spalte.</summary>
    private void Stellen()
    {
        var n = Columns.Count;
        _anStelle.RemoveAll(i => i >= n);
        for (var i = 0; i < n; i++)
            if (!_anStelle.Contains(i)) _anStelle.Add(i);
        if (_stelleVon.Length != n)
        {
            _stelleVon = new int[n];
            Array.Resize(ref _breiten, n);
            Array.Resize(ref _lagen, n);
            Array.Resize(ref _autoFest, n);
        }
        for (var stelle = 0; stelle < n; stelle++)
            _stelleVon[_anStelle[stelle]] = stelle;
    }

    /// <summary>Die Zellen einer Spalte müssen neu gebildet werden.</summary>
    internal void SpalteGeaendert(DataGridColumn spalte)
    {
        if (!ReferenceEquals(spalte.Besitzer, this)) return;
        Zeilenbereich.SpaltenNeuAufbauen();
        BreitenGeaendert();
    }

    /// <summary>Breiten oder Köpfe haben sich geändert: beim nächsten Messen wird neu verteilt.</summary>
    internal void BreitenGeaendert()
    {
        AutoZuruecksetzen();
        _kopfzeile?.InvalidateMeasure();
        Zeilenbereich.InvalidateMeasure();
        Zeilenbereich.InvalidateVisual();
    }

    /// <summary>Verteilt die Breiten: feste nach Angabe, automatische nach Kopf und gebildeten Zellen, anteilige
    /// teilen den Rest von <paramref name="verfuegbar"/>.</summary>
    internal void VerteileBreiten(double verfuegbar, List<DataGridRow> zeilen)
    {
        Stellen();
        var n = Columns.Count;
        var neu = new double[n];
        double fest = 0d, sterne = 0d;
        for (var i = 0; i < n; i++)
        {
            var spalte = Columns[i];
            if (spalte.Visibility != Visibility.Visible) continue;
            var breite = spalte.Width;
            switch (breite.GridUnitType)
            {
                case GridUnitType.Pixel:
                    neu[i] = Math.Max(breite.Value, spalte.MinWidth);
                    fest += neu[i];
                    break;
                case GridUnitType.Auto:
                    if (_autoFest[i] && _breiten[i] > 0d) neu[i] = _breiten[i];
                    else
                    {
                        neu[i] = Math.Max(Natuerlich(i, zeilen), spalte.MinWidth);
                        _autoFest[i] = zeilen.Count > 0;
                    }
                    fest += neu[i];
                    break;
                default:
                    sterne += breite.Value;
                    break;
            }
        }
        if (sterne > 0d)
        {
            var rest = double.IsFinite(verfuegbar) ? Math.Max(verfuegbar - fest, 0d) : 0d;
            for (var i = 0; i < n; i++)
            {
                var spalte = Columns[i];
                if (spalte.Visibility != Visibility.Visible || spalte.Width.GridUnitType != GridUnitType.Star) continue;
                neu[i] = double.IsFinite(verfuegbar)
                    ? Math.Max(rest * spalte.Width.Value / sterne, spalte.MinWidth)
                    : Math.Max(Natuerlich(i, zeilen), spalte.MinWidth);
            }
        }
        var geaendert = false;
        for (var i = 0; i < n; i++)
        {
            if (neu[i] != _breiten[i]) geaendert = true;
            Columns[i].ActualWidth = neu[i];
        }
        _breiten = neu;
        Lagen();
        if (geaendert)
        {
            BreitenStand++;
            _kopfzeile?.InvalidateMeasure();
        }
    }

    /// <summary>Die Breite, die Kopf und gebildete Zellen der Spalte verlangen.</summary>
    private double Natuerlich(int index, IReadOnlyList<DataGridRow> zeilen)
    {
        var breite = _kopfzeile?.NatuerlicheBreite(index) ?? 0d;
        foreach (var zeile in zeilen)
            breite = Math.Max(breite, zeile.NatuerlicheBreite(index));
        return Math.Ceiling(breite);
    }

    /// <summary>Rechnet die Lagen in der Reihenfolge der Stellen und die Breite der eingefrorenen Spalten.</summary>
    private void Lagen()
    {
        double x = 0d, frost = 0d;
        var eingefroren = FrozenColumnCount;
        for (var stelle = 0; stelle < _anStelle.Count; stelle++)
        {
            var i = _anStelle[stelle];
            _lagen[i] = x;
            x += _breiten[i];
            if (stelle < eingefroren) frost = x;
        }
        GesamtBreite = x;
        FrostBreite = frost;
    }

    /// <summary>Nach dem Anordnen der Zeilen folgt die Kopfzeile neuen Breiten.</summary>
    internal void NachZeilenAnordnen()
    {
        if (_kopfStand == BreitenStand) return;
        _kopfStand = BreitenStand;
        _kopfzeile?.InvalidateArrange();
    }

    /// <summary>Ein Doppelklick auf die Kante: die Spalte wird so breit, wie Kopf und sichtbare Zellen verlangen.</summary>
    internal void MesseSpalteNeu(int index)
    {
        if ((uint)index >= (uint)Columns.Count) return;
        var spalte = Columns[index];
        spalte.Width = GridLength.Pixel(Math.Max(Natuerlich(index, Zeilenbereich.Zeilen), spalte.MinWidth));
    }

    /// <summary>Die Breite wird an der Kante gezogen.</summary>
    internal void ZieheBreite(int index, double breite)
    {
        if ((uint)index >= (uint)Columns.Count || !double.IsFinite(breite)) return;
        var spalte = Columns[index];
        spalte.Width = GridLength.Pixel(Math.Max(breite, spalte.MinWidth));
    }

    /// <summary>Stellt die Spalte an die Bildschirmstelle <paramref name="ziel"/> und meldet <see cref="ColumnReordered"/>.</summary>
    internal void VerschiebeSpalte(DataGridColumn spalte, int ziel)
    {
        var index = Columns.IndexOf(spalte);
        if (index < 0) return;
        Stellen();
        var alt = _stelleVon[index];
        ziel = Math.Clamp(ziel, 0, _anStelle.Count - 1);
        if (ziel == alt) return;
        BeendeBearbeitung(DataGridEditAction.Commit);
        _anStelle.RemoveAt(alt);
        _anStelle.Insert(ziel, index);
        Stellen();
        Lagen();
        _zellen.Clear();
        BreitenStand++;
        _kopfzeile?.InvalidateArrange();
        Zeilenbereich.InvalidateMeasure();
        Zeilenbereich.InvalidateVisual();
        RaiseEvent(new DataGridColumnEventArgs(spalte));
    }
}

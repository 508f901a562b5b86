using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Controls;

/// <summary>Ereignisdaten von <see cref="DataGrid.BeginningEdit"/>.</summary>
public sealed class DataGridBeginningEditEventArgs : RoutedEventArgs
{
    /// <summary>Erstellt Ereignisdaten zur geplanten Bearbeitung der Zelle in <paramref name="zeile"/>.</summary>
    public DataGridBeginningEditEventArgs(DataGridColumn column, int zeile) : base(DataGrid.BeginningEditEvent)
    {
        ArgumentNullException.ThrowIfNull(column);
        Column = column;
        Zeile = zeile;
    }
    /// <summary>Spalte der betroffenen Zelle.</summary>
    public DataGridColumn Column { get; }
    /// <summary>Anzeigezeile der betroffenen Zelle.</summary>
    public int Zeile { get; }
    /// <summary>Wird die Bearbeitung abgebrochen.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Ereignisdaten zum Ende der Bearbeitung einer Zelle.</summary>
public sealed class DataGridCellEditEndingEventArgs : RoutedEventArgs
{
    /// <summary>Erstellt Ereignisdaten zu <paramref name="column"/> und <paramref name="zeile"/>.</summary>
    public DataGridCellEditEndingEventArgs(DataGridColumn column, int zeile, DataGridEditAction aktion)
        : this(DataGrid.CellEditEndingEvent, column, zeile, aktion) { }

    internal DataGridCellEditEndingEventArgs(RoutedEvent e, DataGridColumn column, int zeile, DataGridEditAction aktion) : base(e)
    {
        ArgumentNullException.ThrowIfNull(column);
        Column = column;
        Zeile = zeile;
        EditAction = aktion;
    }

    /// <summary>Spalte der bearbeiteten Zelle.</summary>
    public DataGridColumn Column { get; }
    /// <summary>Anzeigezeile der bearbeiteten Zelle.</summary>
    public int Zeile { get; }
    /// <summary>Bereits feststehende bzw. geplante Bearbeitungsaktion.</summary>
    public DataGridEditAction EditAction { get; }
    /// <summary>Hebt das Übernehmen (<see cref="DataGridEditAction.Commit"/>) auf.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Die Zeilenwelt über einer beliebigen <see cref="IList"/>. Zeilen sind sofort lesbar, daher ist die
/// Quelle lokal sortierbar.</summary>
internal sealed class Listenquelle : Zeilenquelle
{
    private readonly IList _liste;
    private Weiterleitung? _abo;
    // Zuletzt gelesene Anzahl, Rückfallwert bei Fehlern der Liste.
    private int _letzteAnzahl;

    public Listenquelle(IList liste)
    {
        ArgumentNullException.ThrowIfNull(liste);
        _liste = liste;
        if (liste is INotifyCollectionChanged sammlung)
        {
            _abo = new Weiterleitung(this, sammlung);
        }
    }

    public override int Anzahl
    {
        get
        {
            try { return _letzteAnzahl = Math.Max(_liste.Count, 0); }
            catch (Exception e) { MeldeSicher(e); return _letzteAnzahl; }
        }
    }

    public override bool LokalSortierbar => true;

    internal override void Neugelesen()
    {
        if (_abo == null) MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0));
    }

    public override ZeilenZustand Zustand(int index, out object? zeile)
    {
        zeile = null;
        if ((uint)index >= (uint)Anzahl) return ZeilenZustand.Fehlt;
        try { zeile = _liste[index]; return ZeilenZustand.Geladen; }
        catch (Exception e) { MeldeSicher(e); return ZeilenZustand.Fehler; }
    }

    public override void Trenne()
    {
        _abo?.Loese();
        _abo = null;
    }

    private void ListeGeaendert(NotifyCollectionChangedEventArgs e)
    {
        if (!ItemCollection.Passt(e)) { MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0)); return; }
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Eingefuegt, e.NewStartingIndex, e.NewItems!.Count)); break;
            case NotifyCollectionChangedAction.Remove:
                MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Entfernt, e.OldStartingIndex, e.OldItems!.Count)); break;
            case NotifyCollectionChangedAction.Replace:
                MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Ersetzt, e.NewStartingIndex, e.NewItems!.Count)); break;
            default:
                MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Entfernt, e.OldStartingIndex, 1));
                MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Eingefuegt, e.NewStartingIndex, 1)); break;
        }
    }

    // Hält die Listenquelle nur schwach, damit das Abonnement sie nicht am Leben hält.
    private sealed class Weiterleitung
    {
        private readonly WeakReference<Listenquelle> _ziel;
        private INotifyCollectionChanged? _liste;
        public Weiterleitung(Listenquelle ziel, INotifyCollectionChanged liste)
        {
            _ziel = new WeakReference<Listenquelle>(ziel);
            _liste = liste;
            liste.CollectionChanged += Rufe;
        }
        public void Loese()
        {
            var liste = _liste; _liste = null; if (liste == null) return;
            try { liste.CollectionChanged -= Rufe; } catch (Exception e) { MeldeSicher(e); }
        }
        private void Rufe(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_ziel.TryGetTarget(out var ziel)) ziel.ListeGeaendert(e); else Loese();
        }
    }
}

/// <summary>Zeilenquelle über einer seitenweise geladenen <see cref="IVirtualDataSource{T}"/>. Geladene Seiten werden
/// als Zeilenbereich gemeldet.</summary>
internal sealed class Seitenquelle<T> : Zeilenquelle, ISortierbareQuelle, IFilterbareQuelle
{
    private readonly IVirtualDataSource<T> _quelle;
    private readonly ISortierbareQuelle? _sortierbar;
    private readonly int _seitenGroesse;
    private readonly int _maxSeiten;
    private readonly Action<int> _seiteGeaendert;
    private Seitenspeicher<T> _speicher;
    private int _letzteAnzahl;
    // Zuletzt gemeldete Zeilenanzahl.
    private int _gemeldeteAnzahl;

    public Seitenquelle(IVirtualDataSource<T> quelle, int seitenGroesse, int maxSeiten)
    {
        _speicher = new Seitenspeicher<T>(quelle, seitenGroesse, maxSeiten);
        (_quelle, _seitenGroesse, _maxSeiten) = (quelle, seitenGroesse, maxSeiten);
        _sortierbar = quelle as ISortierbareQuelle;
        _seiteGeaendert = SeiteGeaendert;
        _speicher.SeiteGeaendert += _seiteGeaendert;
        _gemeldeteAnzahl = Anzahl;
    }

    public override int Anzahl
    {
        get { try { return _letzteAnzahl = _speicher.Anzahl; } catch (Exception e) { MeldeSicher(e); return _letzteAnzahl; } }
    }

    public override ISortierbareQuelle? Sortierbar => _sortierbar != null ? this : null;

    public override IFilterbareQuelle? Filterbar => _quelle is IFilterbareQuelle ? this : null;

    bool IFilterbareQuelle.Filtere(IReadOnlyList<Spaltenfilter> filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        IVirtualDataSource<T> quelle = _quelle;
        return quelle is IFilterbareQuelle filterbar && StelleUm(() => filterbar.Filtere(filter));
    }

    public override ZeilenZustand Zustand(int index, out object? zeile)
    {
        zeile = null;
        try
        {
            var z = _speicher.Zustand(index, out var wert);
            if (z == ZeilenZustand.Geladen) zeile = wert; return z;
        }
        catch (Exception e) { MeldeSicher(e); return ZeilenZustand.Fehlt; }
    }

    public override void Fordere(int von, int bis)
    {
        try { _speicher.Fordere(von, bis); } catch (Exception e) { MeldeSicher(e); }
    }

    public override void Wiederhole(int index)
    {
        try
        {
            // Nur eine zuvor gescheiterte Seite, die jetzt nicht mehr scheitert, wird neu gemeldet.
            bool gescheitert = _speicher.Zustand(index, out _) == ZeilenZustand.Fehler;
            _speicher.Wiederhole(index);
            if (gescheitert && _speicher.Zustand(index, out _) != ZeilenZustand.Fehler)
                MeldeSeite(index / _seitenGroesse);
        }
        catch (Exception e) { MeldeSicher(e); }
    }

    public override void Trenne()
    {
        _speicher.SeiteGeaendert -= _seiteGeaendert;
        Verwirf(_speicher);
    }

    bool ISortierbareQuelle.Sortiere(IReadOnlyList<Sortierung> sortierung)
    {
        ArgumentNullException.ThrowIfNull(sortierung);
        return _sortierbar != null && StelleUm(() => _sortierbar.Sortiere(sortierung));
    }

    // Stellt die Quelle um und ersetzt danach den Seitenspeicher; jeder Fehler bricht still mit false ab.
    private bool StelleUm(Func<bool> umstellen)
    {
        // Anstehende Seitenabnahmen werden verarbeitet, ehe die Quelle umgestellt wird.
        try { _speicher.Verarbeite(); }
        catch (Exception e) { MeldeSicher(e); return false; }
        try { if (!umstellen()) return false; }
        catch (Exception e) { MeldeSicher(e); return false; }
        var neu = new Seitenspeicher<T>(_quelle, _seitenGroesse, _maxSeiten);
        _speicher.SeiteGeaendert -= _seiteGeaendert;
        Verwirf(_speicher);
        _speicher = neu;
        neu.SeiteGeaendert += _seiteGeaendert;
        _gemeldeteAnzahl = Anzahl;
        MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0));
        return true;
    }

    // Gibt die Anforderungen des Speichers frei.
    private static void Verwirf(Seitenspeicher<T> speicher)
    {
        try { speicher.Fordere(0, 0); } catch (Exception e) { MeldeSicher(e); }
    }

    // Hat sich die Anzahl geändert, wird alles neu gemeldet, sonst nur die Zeilen der Seite.
    private void SeiteGeaendert(int nummer)
    {
        var anzahl = Anzahl;
        if (anzahl != _gemeldeteAnzahl) { _gemeldeteAnzahl = anzahl; MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0)); }
        else MeldeSeite(nummer);
    }

    private void MeldeSeite(int nummer)
    {
        var anzahl = Anzahl;
        long von = (long)nummer * _seitenGroesse;
        if (von >= anzahl) return;
        MeldeAenderung(new ZeilenAenderung(ZeilenAenderungsArt.Geladen, Math.Min((int)von, int.MaxValue),
            (int)Math.Min(_seitenGroesse, anzahl - von)));
    }
}

/// <summary>Ein Sortierlauf: nach dem ersten gescheiterten Vergleich liefert er nur noch 0, und der Fehler wird
/// einmal je Lauf gemeldet.</summary>
public sealed class Sortierlauf
{
    /// <summary>Ob ein Vergleich in diesem Lauf gescheitert ist.</summary>
    public bool Gescheitert { get; private set; }

    /// <summary>Setzt den Lauf zurück.</summary>
    public void Beginne()
    {
        Gescheitert = false;
    }

    /// <summary>Vergleicht zwei Werte mit <see cref="Zellbindung.TryVergleiche"/>. Scheitert der Vergleich, gilt der Lauf
    /// als gescheitert, der Fehler wird gemeldet und das Ergebnis ist 0.</summary>
    public int Vergleiche(Zellbindung bindung, object? a, object? b)
    {
        ArgumentNullException.ThrowIfNull(bindung);
        if (Gescheitert) return 0;
        int ergebnis = bindung.TryVergleiche(a, b, out var fehler);
        if (fehler is not null)
        {
            Gescheitert = true;
            try { Anwendung.Melde(fehler); } catch (Exception) { }
            return 0;
        }
        return ergebnis;
    }
}

using System.Collections.Specialized;

using Wellavik.UI;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Anordnungspanel von <see cref="ListView"/>. Je nach Ansicht legt es die Elemente einspaltig als
/// Liste oder vielspaltig als Raster aus. Jeder Abschnitt (Gruppe samt Kopf) hat eine feste Oberkante.
/// Realisiert werden nur die Elemente im sichtbaren Fenster samt Puffer. Verlassene Container gehen
/// in den Vorrat zurück. Gruppenköpfe sind eigene <see cref="ListViewGroupHeader"/>-Elemente und
/// keine Gäste. Nicht gebrauchte Köpfe werden ausgeblendet.
/// </summary>
internal sealed class ListViewPanel : VirtualizingPanel, IScrollInhalt
{
    /// <summary>Kopfh&#246;he einer gezogenen Gruppe – schlank gesetzt, damit viele Gruppen zugleich
    /// in den Blick passen.</summary>
    public const double KopfHoehe = 28;

    /// <summary>Zu jeder Seite der Zeilenlage einpuffernde Container – liegt allein beim Panel.</summary>
    public const int Puffer = 2;

    /// <summary>Harte Obergrenze der aktiven Gast-Container zugleich.</summary>
    public const int MaxContainer = 2000;

    /// <summary>Ein Abschnitt des Plans von oben nach unten.</summary>
    /// <param name="Gruppe">Die Gruppe; <c>-1</c> im gruppenlosen Fall.</param>
    /// <param name="Start">Erster Gesamtindex der Gruppe.</param>
    /// <param name="Anzahl">Anzahl der Elemente der Gruppe.</param>
    /// <param name="Kopf">Ob der Abschnitt einen Kopf tr&#228;gt.</param>
    /// <param name="Zu">Ob die Gruppe zugeklappt ist (mit Kopfstreifen, ohne Zeilen).</param>
    /// <param name="Oben">Oberkante des Abschnitts.</param>
    /// <param name="Zeilen">Zeilenzahl des Gitters (<c>0</c> bei zugeklappt).</param>
    private readonly record struct Abschnitt(int Gruppe, int Start, int Anzahl, bool Kopf, bool Zu,
        double Oben, int Zeilen);

    /// <summary>Ein realisierter Gast mit seiner Lage im Inhalt.</summary>
    private readonly record struct Eintrag(int Index, UIElement Container, Rect Lage);

    private List<Eintrag> _aktiv = [];
    private List<Eintrag> _neu = [];
    private readonly List<Abschnitt> _plan = [];
    private readonly List<ListViewGroupHeader> _koepfe = []; // wächst bei Bedarf mit jedem Lauf
    private readonly List<Rect> _kopfLagen = [];
    private int _kopfAnzahl;
    private double _zeilenH = double.NaN;
    private double _offX, _offY;
    private double _vpB, _vpH, _inhaltB, _gesamtH;
    private int _spalten = 1;
    private int _ziel = -1;

    private ListView? Liste => ItemsOwner as ListView;

    /// <summary>Gr&#246;&#223;e des Inhalts.</summary>
    public Size ExtentSize { get; private set; }

    /// <summary>Die realisierten Gast-Container samt ihrem Index.</summary>
    internal IEnumerable<(int Index, UIElement Container)> Aktive =>
        _aktiv.Select(e => (e.Index, e.Container));

    /// <summary>Ob gerade gerastert wird.</summary>
    internal bool IstRaster => Liste?.View?.Raster == true;

    /// <summary>Spaltenzahl der letzten Messung.</summary>
    internal int Spalten => _spalten;

    /// <summary>Ausrichtung am Inhalt; <c>NaN</c> beh&#228;lt die bisherige, jede Achse wird auf
    /// den Inhalt begrenzt.</summary>
    public Point Offset
    {
        get => new(_offX, _offY);
        set
        {
            PruefeZugriff();
            var neuX = double.IsNaN(value.X) ? _offX : Math.Clamp(value.X, 0, Math.Max(_inhaltB - _vpB, 0));
            var neuY = double.IsNaN(value.Y) ? _offY : Math.Clamp(value.Y, 0, Math.Max(_gesamtH - _vpH, 0));
            if (neuX == _offX && neuY == _offY) return;
            (_offX, _offY) = (neuX, neuY);
            InvalidateMeasure();
        }
    }

    public override UIElement? ContainerFuerIndex(int index)
    {
        var lo = 0;
        var hi = _aktiv.Count - 1;
        while (lo <= hi)
        {
            var mi = (lo + hi) >>> 1;
            var ix = _aktiv[mi].Index;
            if (ix == index) return _aktiv[mi].Container;
            if (ix < index) lo = mi + 1;
            else hi = mi - 1;
        }
        return null;
    }

    public override int IndexVonContainer(UIElement container)
    {
        for (var i = 0; i < _aktiv.Count; i++)
            if (ReferenceEquals(_aktiv[i].Container, container)) return _aktiv[i].Index;
        return -1;
    }

    public override void BringIndexIntoView(int index)
    {
        PruefeZugriff();
        if (index < 0 || index >= ElementAnzahl) return;
        // Ohne Plan ist die Geometrie noch nicht bekannt – der nächste Durchlauf holt es nach.
        if (_plan.Count == 0 || _vpH <= 0) { _ziel = index; InvalidateMeasure(); return; }
        if (Lage(index) is not Rect zelle) return;
        var y = _offY;
        if (zelle.Bottom > y + _vpH) y = zelle.Bottom - _vpH;
        if (zelle.Top < y) y = zelle.Top;
        Offset = new Point(double.NaN, y);
    }

    internal void AnsichtGeaendert()
    {
        _zeilenH = double.NaN; // die Zeilenhöhe wird beim nächsten Durchlauf neu gemessen
        InvalidateMeasure();
        InvalidateArrange();
    }

    protected internal override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        for (var i = 0; i < _aktiv.Count; i++) Gib(_aktiv[i].Container);
        _aktiv.Clear();
        if (e.Action == NotifyCollectionChangedAction.Reset) _zeilenH = double.NaN;
        InvalidateMeasure();
    }

    internal override void HostVerloren()
    {
        _aktiv.Clear();
        _neu.Clear();
        base.HostVerloren();
    }

    // ── Anordnung und Plan ──────────────────────────────────────────────────────

    /// <summary>Ob und wie das Panel in Spalten anordnet: als Raster nach der Zelle der Ansicht,
    /// sonst als einspaltiger Stapel.</summary>
    private (bool Raster, double ZelleB, double ZelleH) Anordnung()
    {
        var ansicht = Liste?.View;
        return ansicht is not null && ansicht.Raster
            ? (true, ansicht.Zelle.Width, ansicht.Zelle.Height)
            : (false, 0, 0);
    }

    /// <summary>Planung: Abschnitte von oben nach unten, jeder mit fester Oberkante.
    /// Die Gesamth&#246;he enthält jeden Kopf.</summary>
    private void Plane(int anzahl, double zeilenH)
    {
        _plan.Clear();
        var liste = Liste;
        var y = 0.0;
        var gruppen = liste?.Gruppen;
        if (gruppen is { Count: > 0 })
        {
            for (var i = 0; i < gruppen.Count; i++)
            {
                var gruppe = gruppen[i];
                var zu = liste!.IstZu(gruppe);
                var zeilen = zu ? 0 : (int)Math.Ceiling(gruppe.Anzahl / (double)_spalten);
                _plan.Add(new Abschnitt(i, gruppe.Start, gruppe.Anzahl, true, zu, y, zeilen));
                y += KopfHoehe + zeilen * zeilenH;
            }
        }
        else if (anzahl > 0)
        {
            var zeilen = (int)Math.Ceiling(anzahl / (double)_spalten);
            _plan.Add(new Abschnitt(-1, 0, anzahl, false, false, 0, zeilen));
            y = zeilen * zeilenH;
        }

        _gesamtH = y;
    }

    /// <summary>Abschnitt, der die Höhe <paramref name="y"/> enthält.</summary>
    private int AbschnittBei(double y)
    {
        int lo = 0, hi = _plan.Count - 1, ix = 0;
        while (lo <= hi)
        {
            int mi = (lo + hi) >>> 1;
            if (_plan[mi].Oben <= y) { ix = mi; lo = mi + 1; }
            else hi = mi - 1;
        }
        return ix;
    }

    /// <summary>Abschnitt mit diesem Gesamtindex, falls er in einem liegt.</summary>
    private int AbschnittVon(int index)
    {
        int lo = 0, hi = _plan.Count - 1;
        while (lo <= hi)
        {
            int mi = (lo + hi) >>> 1;
            var abschnitt = _plan[mi];
            if (index < abschnitt.Start) hi = mi - 1;
            else if (index >= abschnitt.Start + abschnitt.Anzahl) lo = mi + 1;
            else return mi;
        }
        return -1;
    }

    /// <summary>Lage des Elements im Inhalt – <c>null</c>, wenn es in keinem Abschnitt liegt
    /// oder die Gruppe zugeklappt ist.</summary>
    private Rect? Lage(int index)
    {
        var a = AbschnittVon(index);
        if (a < 0 || _plan[a].Zu) return null;

        var abschnitt = _plan[a];
        int rel = index - abschnitt.Start;
        int zeile = rel / _spalten;
        int spalte = rel % _spalten;
        double zeilenH = _zeilenH > 0 ? _zeilenH : 1;
        var oben = abschnitt.Oben + (abschnitt.Kopf ? KopfHoehe : 0) + zeile * zeilenH;
        var (raster, zelleB, _) = Anordnung();
        return raster
            ? new Rect(spalte * zelleB, oben, zelleB, zeilenH)
            : new Rect(0, oben, _inhaltB, zeilenH);
    }

    // ── Rundlauf ────────────────────────────────────────────────────────────────

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var liste = Liste;
        if (liste is null)
        {
            for (var i = 0; i < _aktiv.Count; i++) Gib(_aktiv[i].Container);
            _aktiv.Clear();
            LeereVorrat();
            return ExtentSize = default;
        }

        var anzahl = ElementAnzahl;
        var (raster, zelleB, zelleH) = Anordnung();

        // Breite: im Raster so viele volle Zellen, wie passen, sonst eine Spalte; bei einer
        // GridView mindestens die Gesamtbreite der Spalten. Ohne Begrenzung gilt eine Ersatzbreite.
        _vpB = double.IsFinite(verfuegbar.Width) ? verfuegbar.Width
            : raster ? zelleB * 4 : 400;
        _spalten = raster ? Math.Max(1, (int)Math.Floor(_vpB / zelleB)) : 1;
        _inhaltB = raster ? _vpB
            : liste.View is GridView gv ? Math.Max(_vpB, gv.Gesamtbreite) : _vpB;

        // Zeilenhöhe: im Raster die der Zelle, sonst die Messung des ersten Gastes.
        double zeilenH = raster ? zelleH : ZeilenHoehe(anzahl);
        _zeilenH = zeilenH;
        _vpH = double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : zeilenH * MaxContainer;

        Plane(anzahl, zeilenH);

        // Auf ein vorgemerktes Ziel stellen, sobald die Höhe bekannt ist.
        if (_ziel >= 0)
        {
            var ziel = _ziel;
            _ziel = -1;
            if (Lage(Math.Min(ziel, anzahl - 1)) is Rect lage)
            {
                if (lage.Bottom > _offY + _vpH) _offY = lage.Bottom - _vpH;
                if (lage.Top < _offY) _offY = lage.Top;
            }
        }
        _offY = Math.Clamp(_offY, 0, Math.Max(_gesamtH - _vpH, 0));
        _offX = Math.Clamp(_offX, 0, Math.Max(_inhaltB - _vpB, 0));

        Realisiere(raster, zelleB, zeilenH);

        // Der Vorrat freier Container wird auf einige Zeilen begrenzt.
        BeschneideVorrat(6 * _spalten);

        ExtentSize = new Size(_inhaltB, _gesamtH);
        return new Size(Math.Min(_vpB, _inhaltB), Math.Min(_vpH, _gesamtH));
    }

    private double ZeilenHoehe(int anzahl)
    {
        if (_zeilenH > 0 || anzahl == 0) return _zeilenH > 0 ? _zeilenH : 1;
        var listenBau = ContainerFuerIndex(0) is null;
        var ersterGast = ContainerFuerIndex(0) ?? Realisiere(0);
        ersterGast.Measure(new Size(_inhaltB, double.PositiveInfinity));
        var h = ersterGast.DesiredSize.Height;
        if (listenBau) Gib(ersterGast); // nur ein eigens zum Messen geholter Gast geht zurück
        return double.IsFinite(h) && h > 0 ? h : 1;
    }

    /// <summary>Stellt die Elemente bereit, die im gehaltenen Fenster liegen, und die Köpfe der
    /// sichtbaren Abschnitte.</summary>
    private void Realisiere(bool raster, double zelleB, double h)
    {
        _neu.Clear();
        _kopfAnzahl = 0;
        _kopfLagen.Clear();

        int head = 0;
        var liste = Liste;
        try
        {
            if (_plan.Count == 0) return;
            var lo = _offY - Puffer * h;
            var hi = _offY + _vpH + Puffer * h;
            for (int ab = AbschnittBei(Math.Max(lo, 0)); ab < _plan.Count && _plan[ab].Oben < hi && _neu.Count < MaxContainer; ab++)
            {
                var abschnitt = _plan[ab];
                var oben = abschnitt.Oben;
                if (abschnitt.Kopf)
                {
                    if (oben + KopfHoehe > lo)
                        ZeigeKopf(liste!.Gruppen![abschnitt.Gruppe], abschnitt.Zu, new Rect(0, oben, _vpB, KopfHoehe));
                    oben += KopfHoehe;
                }

                if (abschnitt.Zeilen == 0) continue; // zugeklappt: mit Kopfstreifen, ohne Zeilen
                int erste = Math.Max(0, (int)Math.Floor((lo - oben) / h));
                int letzte = Math.Min(abschnitt.Zeilen - 1, (int)Math.Floor((hi - oben) / h));
                for (int zi = erste; zi <= letzte && _neu.Count < MaxContainer; zi++)
                    for (int spalte = 0; spalte < _spalten; spalte++)
                    {
                        int index = abschnitt.Start + zi * _spalten + spalte;
                        if (index >= abschnitt.Start + abschnitt.Anzahl) break;

                        // Was nicht mehr gebraucht wird, geht zuerst – der Vorrat überlebt den Zyklus.
                        while (head < _aktiv.Count && _aktiv[head].Index < index) Gib(_aktiv[head++].Container);
                        UIElement container = (head < _aktiv.Count && _aktiv[head].Index == index)
                            ? _aktiv[head++].Container
                            : Realisiere(index); // aus dem Vorrat, sonst frisch
                        var lage = raster
                            ? new Rect(spalte * zelleB, oben + zi * h, zelleB, h)
                            : new Rect(0, oben + zi * h, _inhaltB, h);
                        _neu.Add(new Eintrag(index, container, lage));
                        container.Measure(new Size(lage.Width, lage.Height));
                    }
            }
        }
        finally
        {
            // Was im Fenster nicht mehr gebraucht wurde, geht in den Vorrat; ungenutzte Köpfe
            // werden ausgeblendet.
            while (head < _aktiv.Count) Gib(_aktiv[head++].Container);
            (_aktiv, _neu) = (_neu, _aktiv);
            _neu.Clear();
            for (var i = _kopfAnzahl; i < _koepfe.Count; i++)
                if (_koepfe[i].Visibility != Visibility.Collapsed) _koepfe[i].Visibility = Visibility.Collapsed;
        }
    }

    private void ZeigeKopf(ListViewGruppe gruppe, bool zu, Rect lage)
    {
        if (_kopfAnzahl == _koepfe.Count)
        {
            var neu = new ListViewGroupHeader();
            _koepfe.Add(neu);
            Children.Add(neu);
        }

        var kopf = _koepfe[_kopfAnzahl++];
        kopf.Zeige(gruppe, zu); // der Kopf ist kein Gast und gehört nicht zum Vorrat
        if (kopf.Visibility != Visibility.Visible) kopf.Visibility = Visibility.Visible;
        kopf.Measure(new Size(lage.Width, lage.Height));
        _kopfLagen.Add(lage);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        for (var i = 0; i < _aktiv.Count; i++)
        {
            var lage = _aktiv[i].Lage;
            _aktiv[i].Container.Arrange(new Rect(lage.X - _offX, lage.Y - _offY, lage.Width, lage.Height));
        }
        for (var i = 0; i < _kopfAnzahl; i++)
        {
            var lage = _kopfLagen[i];
            _koepfe[i].Arrange(new Rect(0, lage.Y - _offY, endgroesse.Width, lage.Height));
        }

        ExtentSize = new Size(_inhaltB, _gesamtH);
        Liste?.KopfVersatz(_offX);
        return endgroesse;
    }

    private bool Sichtbar(int index)
    {
        var abschnitt = AbschnittVon(index);
        return abschnitt >= 0 && !_plan[abschnitt].Zu;
    }

    /// <summary>Index des ersten sichtbaren Elements, <c>-1</c> ohne eines.</summary>
    internal int Erster() => Weiter(0, +1);

    /// <summary>Index des letzten sichtbaren Elements, <c>-1</c> ohne eines.</summary>
    internal int Letzter() => Weiter(ElementAnzahl - 1, -1);

    /// <summary>Sichtbares Element ab hier in die Richtung – zugeklappte Abschnitte werden
    /// übersprungen.</summary>
    private int Weiter(int index, int richtung)
    {
        var anzahl = ElementAnzahl;
        for (var i = index; i >= 0 && i < anzahl; i += richtung)
        {
            var abschnitt = AbschnittVon(i);
            if (abschnitt < 0) continue;
            if (!_plan[abschnitt].Zu) return i;
            i = richtung > 0 ? _plan[abschnitt].Start + _plan[abschnitt].Anzahl - 1 : _plan[abschnitt].Start;
        }
        return -1;
    }

    /// <summary>Nachbar von <paramref name="index"/> in Pfeilrichtung. Links und rechts ist es das
    /// vorige bzw. nächste sichtbare Element; auf- und abwärts das Element der nächsten Zeile,
    /// dessen Mitte waagrecht am nächsten liegt. <c>-1</c>, wenn es keinen gibt.</summary>
    internal int Nachbar(int index, Key taste)
    {
        if (taste == Key.Left) return Weiter(index - 1, -1);
        if (taste == Key.Right) return Weiter(index + 1, +1);

        // Von einer zugeklappten Stelle aus zählt nur die Reihenfolge.
        if (!Sichtbar(index))
            return Weiter(index, taste == Key.Down ? +1 : -1);

        var von = Lage(index);
        if (von is null) return -1;
        var x = von.Value.X + von.Value.Width / 2;
        int richtung = taste == Key.Down ? +1 : -1;

        int i = Weiter(index + richtung, richtung);
        while (i >= 0 && Lage(i) is { } lage && Math.Abs(lage.Y - von.Value.Y) < 0.5)
            i = Weiter(i + richtung, richtung);
        if (i < 0 || Lage(i) is not { } zeile) return -1;

        int bestes = i;
        double treffer = Math.Abs(zeile.X + zeile.Width / 2 - x);
        int j = Weiter(i + richtung, richtung);
        while (j >= 0 && Lage(j) is { } lage && Math.Abs(lage.Y - zeile.Y) < 0.5)
        {
            double d = Math.Abs(lage.X + lage.Width / 2 - x);
            if (d < treffer) { bestes = j; treffer = d; }
            j = Weiter(j + richtung, richtung);
        }
        return bestes;
    }

    /// <summary>Seitenweiter Schritt um fast die gehaltene H&#246;he.</summary>
    internal int Seitenziel(int index, bool ab)
    {
        int seiten = _zeilenH > 0 ? Math.Max(1, (int)(_vpH / _zeilenH) - 1) : 1;
        int ziel = index;
        for (var k = 0; k < seiten; k++)
        {
            int naechstes = Nachbar(ziel, ab ? Key.Down : Key.Up);
            if (naechstes < 0) break;
            ziel = naechstes;
        }
        return ziel;
    }
}

using System.Globalization;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

// Auswahl, aktuelle Zelle, Zeiger, Tastatur und Zwischenablage des Gitters.
public partial class DataGrid
{
    /// <summary>Höchstzahl der Zeichen einer Kopie in die Zwischenablage.</summary>
    private const long MaxKopie = 64L * 1024 * 1024;
    /// <summary>Höchstzahl der Zeilen einer Kopie in die Zwischenablage.</summary>
    private const int MaxKopieZeilen = 1_000_000;

    // Die gewählten Zellen im Zellmodus, in Bildschirmstellen, und die Ankerzelle.
    private readonly List<Zellbereich> _zellen = [];
    private (int Zeile, int Stelle, bool GanzeZeile) _zellAnker = (-1, -1, false);

    private static void RegistriereEingaben()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DataGrid), PreviewKeyDownEvent,
            static (s, e) => ((DataGrid)s).VorTaste(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DataGrid), KeyDownEvent,
            static (s, e) => ((DataGrid)s).Taste(e), false);
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(DataGrid), TextInputEvent,
            static (s, e) => ((DataGrid)s).Texteingabe(e), false);
    }

    /// <summary>Ob Zellen statt Zeilen gewählt werden.</summary>
    internal bool Zellmodus => SelectionUnit != DataGridSelectionUnit.FullRow;

    /// <summary>Die gewählten Zellen im Zellmodus, als Rechtecke in Bildschirmstellen.</summary>
    public IReadOnlyList<Zellbereich> SelectedCells => _zellen;

    /// <summary>Die Spalte der aktuellen Zelle.</summary>
    internal DataGridColumn? AktuelleSpalte { get; private set; }

    /// <summary>Die aktuelle Zelle: Zeile und Spalte.</summary>
    public DataGridCellInfo CurrentCell => new(Auswahl.Aktuell, AktuelleSpalte!);

    /// <summary>Die erste gewählte Zeile, im Zellmodus die aktuelle; <c>-1</c> ohne. Setzen wählt die Zeile allein.</summary>
    public int SelectedIndex
    {
        get => Zellmodus ? Auswahl.Aktuell : Auswahl.Erste;
        set
        {
            PruefeZugriff();
            if (value < 0)
            {
                Auswahl.Leere();
                ZellenAendern(_zellen.Clear);
                return;
            }
            if (Zellmodus) Bewege(value, AktuelleStelle(), ModifierKeys.None);
            else Auswahl.Waehle(value);
            Zeilenbereich.AktualisiereAuswahl();
        }
    }

    /// <summary>Ob die Zelle an Zeile und Bildschirmstelle gewählt ist.</summary>
    internal bool IstZelleGewaehlt(int zeile, int stelle)
    {
        foreach (var bereich in _zellen)
            if (bereich.Enthaelt(zeile, stelle)) return true;
        return false;
    }

    /// <summary>Ob die Zelle der Spalte in der Zeile gewählt ist.</summary>
    internal bool IstZelleGewaehlt(int zeile, DataGridColumn spalte) => IstZelleGewaehlt(zeile, StelleVon(spalte));

    private void AuswahlGeaendert(AuswahlAenderung aenderung)
    {
        if (!Zellmodus && !_auswahlStill)
            RaiseEvent(new DataGridSelectionChangedEventArgs(aenderung.Hinzugekommen, aenderung.Weggefallen));
        Zeilenbereich.AktualisiereAuswahl();
        if (KannDetails) DetailsNeu();
    }

    /// <summary>Die Zeilen messen sich neu, wo ihre Details erscheinen oder gehen.</summary>
    private void DetailsNeu()
    {
        ZeilenNeuMessen();
        Zeilenbereich.DetailsGeaendert();
    }

    /// <summary>Ob ein Ereignis aus dem Gitter selbst oder aus seinen Zeilen kommt – nicht etwa aus einem Filterfeld.</summary>
    private bool AusDenZeilen(object? quelle)
    {
        for (var v = quelle as Visual; v is not null; v = v.VisualParent)
        {
            if (ReferenceEquals(v, Zeilenbereich) || ReferenceEquals(v, this)) return true;
            if (v is DataGridKopfzeile) return false;
        }
        return false;
    }

    private void AuswahlModusGeaendert(DataGridSelectionMode modus)
    {
        Auswahl.Modus = modus == DataGridSelectionMode.Single ? Wellavik.UI.Controls.SelectionMode.Single : Wellavik.UI.Controls.SelectionMode.Extended;
        if (modus == DataGridSelectionMode.Single && (_zellen.Count > 1 || (_zellen.Count == 1 && _zellen[0].Anzahl > 1)))
            ZellenAendern(() =>
            {
                var erste = _zellen[0];
                _zellen.Clear();
                _zellen.Add(new Zellbereich(erste.VonZeile, erste.VonZeile + 1, erste.VonStelle, erste.VonStelle + 1));
            });
    }

    private void AuswahlEinheitGeaendert()
    {
        BeendeBearbeitung(DataGridEditAction.Cancel);
        Auswahl.Leere();
        ZellenAendern(_zellen.Clear);
        _zellAnker = (-1, -1, false);
        Zeilenbereich.AktualisiereAuswahl();
    }

    /// <summary>Ändert die Zellauswahl und meldet, wie viele Zellen hinzugekommen und weggefallen sind.</summary>
    private void ZellenAendern(Action aendern)
    {
        var vorher = _zellen.ToArray();
        aendern();
        Zeilenbereich.AktualisiereAuswahl();
        var jetzt = _zellen.ToArray();
        if (vorher.AsSpan().SequenceEqual(jetzt)) return;
        if (KannDetails) DetailsNeu();
        RaiseEvent(new DataGridSelectionChangedEventArgs((int)Math.Min(ZellenOhne(jetzt, vorher), int.MaxValue), (int)Math.Min(ZellenOhne(vorher, jetzt), int.MaxValue)));
    }

    /// <summary>Zählt die Zellen in <paramref name="von"/>, die in keinem Rechteck von <paramref name="ohne"/> liegen;
    /// jede Zelle einmal. Die Ränder aller Rechtecke teilen das Gitter in Felder, die ganz drin oder ganz draußen
    /// liegen – so zählt sie Felder, nicht Zellen (alle Zellen einer großen Quelle wären zu viele).</summary>
    private static long ZellenOhne(Zellbereich[] von, Zellbereich[] ohne)
    {
        var zeilen = new SortedSet<int>();
        var stellen = new SortedSet<int>();
        foreach (var liste in new[] { von, ohne })
            foreach (var b in liste)
            {
                zeilen.Add(b.VonZeile); zeilen.Add(b.BisZeile);
                stellen.Add(b.VonStelle); stellen.Add(b.BisStelle);
            }
        var z = zeilen.ToArray();
        var s = stellen.ToArray();
        var drin = new int[s.Length];
        var weg = new int[s.Length];
        long anzahl = 0;
        for (var i = 0; i + 1 < z.Length; i++)
        {
            Array.Clear(drin);
            Array.Clear(weg);
            foreach (var b in von)
                if (b.VonZeile <= z[i] && z[i] < b.BisZeile) { drin[Array.BinarySearch(s, b.VonStelle)]++; drin[Array.BinarySearch(s, b.BisStelle)]--; }
            foreach (var b in ohne)
                if (b.VonZeile <= z[i] && z[i] < b.BisZeile) { weg[Array.BinarySearch(s, b.VonStelle)]++; weg[Array.BinarySearch(s, b.BisStelle)]--; }
            int d = 0, w = 0;
            for (var k = 0; k + 1 < s.Length; k++)
            {
                d += drin[k];
                w += weg[k];
                if (d > 0 && w == 0) anzahl += (long)(z[i + 1] - z[i]) * (s[k + 1] - s[k]);
            }
        }
        return anzahl;
    }

    /// <summary>Wählt im Zellmodus eine Zelle oder, mit <paramref name="ganzeZeile"/>, die Zeile: allein, mit Umschalt
    /// als Rechteck vom Anker aus, mit Strg hinzu oder weg.</summary>
    private void WaehleZellen(int zeile, int stelle, bool umsch, bool strg, bool ganzeZeile = false)
    {
        var stellen = _anStelle.Count;
        if (stellen == 0) return;
        var einzeln = SelectionMode == DataGridSelectionMode.Single;
        ZellenAendern(() =>
        {
            if (umsch && !einzeln && _zellAnker.Zeile >= 0)
            {
                var ganz = ganzeZeile || _zellAnker.GanzeZeile;
                var rechteck = new Zellbereich(Math.Min(_zellAnker.Zeile, zeile), Math.Max(_zellAnker.Zeile, zeile) + 1,
                    ganz ? 0 : Math.Min(_zellAnker.Stelle, stelle), ganz ? stellen : Math.Max(_zellAnker.Stelle, stelle) + 1);
                if (strg && _zellen.Count > 0) _zellen[^1] = rechteck;
                else
                {
                    _zellen.Clear();
                    _zellen.Add(rechteck);
                }
                return;
            }
            var zelle = ganzeZeile ? new Zellbereich(zeile, zeile + 1, 0, stellen) : new Zellbereich(zeile, zeile + 1, stelle, stelle + 1);
            _zellAnker = (zeile, ganzeZeile ? 0 : stelle, ganzeZeile);
            if (strg && !einzeln)
            {
                if (!ganzeZeile && IstZelleGewaehlt(zeile, stelle)) EntferneZelle(zeile, stelle);
                else _zellen.Add(zelle);
                return;
            }
            _zellen.Clear();
            _zellen.Add(zelle);
        });
    }

    /// <summary>Nimmt eine Zelle aus der Auswahl; die Rechtecke, in denen sie liegt, zerfallen in bis zu vier.</summary>
    private void EntferneZelle(int zeile, int stelle)
    {
        for (var i = _zellen.Count - 1; i >= 0; i--)
        {
            var b = _zellen[i];
            if (!b.Enthaelt(zeile, stelle)) continue;
            _zellen.RemoveAt(i);
            if (b.VonZeile < zeile) _zellen.Add(b with { BisZeile = zeile });
            if (zeile + 1 < b.BisZeile) _zellen.Add(b with { VonZeile = zeile + 1 });
            if (b.VonStelle < stelle) _zellen.Add(new Zellbereich(zeile, zeile + 1, b.VonStelle, stelle));
            if (stelle + 1 < b.BisStelle) _zellen.Add(new Zellbereich(zeile, zeile + 1, stelle + 1, b.BisStelle));
        }
    }

    /// <summary>Ein Druck in eine Zelle (<paramref name="spalte"/> ist ihr Index; <c>-1</c> links der Zellen oder in
    /// den Details): fokussiert, wählt und – auf der schon aktuellen Zelle – beginnt die Bearbeitung bzw. schaltet.</summary>
    internal void KlickeZelle(int zeile, int spalte, bool rechts, ModifierKeys mod, bool zelleBearbeiten)
    {
        if ((uint)zeile >= (uint)ZeilenAnzahl) return;
        var spalteObj = (uint)spalte < (uint)Columns.Count ? Columns[spalte] : null;
        if (IsEditing)
        {
            if (zeile == BearbeiteteZeile && ReferenceEquals(spalteObj, BearbeiteteSpalte)) return;
            if (!BeendeBearbeitung(DataGridEditAction.Commit)) return;
        }
        var warAktuell = spalteObj is not null && zeile == Auswahl.Aktuell && ReferenceEquals(spalteObj, AktuelleSpalte);
        if (!IsFocused) Focus();
        if (spalteObj is not null) AktuelleSpalte = spalteObj;
        var umsch = (mod & ModifierKeys.Shift) != 0;
        var strg = (mod & ModifierKeys.Control) != 0;
        if (Zellmodus)
        {
            var stelle = spalteObj is null ? -1 : StelleVon(spalteObj);
            if (stelle < 0)
            {
                if (SelectionUnit == DataGridSelectionUnit.CellOrRowHeader) WaehleZellen(zeile, 0, umsch, strg, ganzeZeile: true);
            }
            else if (!(rechts && IstZelleGewaehlt(zeile, stelle)))
            {
                WaehleZellen(zeile, stelle, umsch, strg);
            }
            Auswahl.SetzeAktuell(zeile);
        }
        else if (rechts && Auswahl.IstAusgewaehlt(zeile))
        {
            Auswahl.SetzeAktuell(zeile);
        }
        else
        {
            Auswahl.Klicke(zeile, mod);
        }
        Zeilenbereich.AktualisiereAuswahl();
        // Eine Zeile, deren Laden scheiterte, wird beim Druck neu angefordert.
        if (Quelle is { } quelle && quelle.Zustand(zeile, out _) == ZeilenZustand.Fehler) quelle.Wiederhole(zeile);
        if (rechts || !zelleBearbeiten || spalteObj is null || mod != ModifierKeys.None) return;
        if (spalteObj.IstSofortSchalter)
        {
            SchalteZelle(zeile, spalteObj);
            return;
        }
        if (warAktuell) BeginneBearbeitung(zeile, spalteObj, null, false);
    }

    /// <summary>Im Zellmodus wird mit gedrückter Taste über Zellen gezogen: das Rechteck reicht vom Anker bis hier.</summary>
    internal void ZieheZelle(int zeile, int spalte)
    {
        if (!Zellmodus || (uint)spalte >= (uint)Columns.Count || (uint)zeile >= (uint)ZeilenAnzahl || _zellAnker.Zeile < 0) return;
        var spalteObj = Columns[spalte];
        var stelle = StelleVon(spalteObj);
        if (stelle < 0 || (zeile == Auswahl.Aktuell && ReferenceEquals(spalteObj, AktuelleSpalte))) return;
        AktuelleSpalte = spalteObj;
        WaehleZellen(zeile, stelle, umsch: true, strg: _zellen.Count > 1);
        Auswahl.SetzeAktuell(zeile);
        ScrollIntoView(zeile, spalteObj);
        Zeilenbereich.AktualisiereAuswahl();
    }

    /// <summary>Die Ecke über den Zeilenköpfen wählt alles.</summary>
    internal void KlickeEcke()
    {
        if (!IsFocused) Focus();
        AlleAuswaehlen();
    }

    /// <summary>Wählt alle Zeilen bzw. Zellen.</summary>
    public void AlleAuswaehlen()
    {
        PruefeZugriff();
        if (!BeendeBearbeitung(DataGridEditAction.Commit)) return;
        if (!Zellmodus)
        {
            Auswahl.AlleAuswaehlen();
            return;
        }
        var zeilen = ZeilenAnzahl;
        if (SelectionMode == DataGridSelectionMode.Single || zeilen == 0 || _anStelle.Count == 0) return;
        ZellenAendern(() =>
        {
            _zellen.Clear();
            _zellen.Add(new Zellbereich(0, zeilen, 0, _anStelle.Count));
        });
    }

    /// <summary>Wählt die Zeile allein.</summary>
    internal void WaehleZeile(int index) => Auswahl.Waehle(index);

    /// <summary>Nimmt die Zeile zur Auswahl hinzu.</summary>
    internal void FuegeZeileZurAuswahl(int index) => Auswahl.Fuege(index, index + 1);

    /// <summary>Nimmt die Zeile aus der Auswahl.</summary>
    internal void EntferneZeileAusAuswahl(int index) => Auswahl.Entferne(index, index + 1);

    /// <summary>Rollt die Zeile ins Bild.</summary>
    public void ScrollIntoView(int zeile) => ScrollIntoView(zeile, null);

    /// <summary>Rollt die Zeile und die Spalte ins Bild.</summary>
    public void ScrollIntoView(int zeile, DataGridColumn? spalte)
    {
        PruefeZugriff();
        Zeilenbereich.RolleInsBild(zeile, spalte is null ? -1 : Columns.IndexOf(spalte));
    }

    /// <summary>Ein Druck auf eine gewählte Zeile einer Mehrfachauswahl wird erst beim Loslassen entschieden – so lässt
    /// sich die Auswahl als Ganzes ziehen.</summary>
    internal bool ZiehtVielleicht(int index)
        => !Zellmodus && !IsEditing && Auswahl.Anzahl > 1 && Auswahl.IstAusgewaehlt(index);

    /// <summary>Zieht die gewählten Zeilen als Text (durch Tabulatoren getrennt) aus dem Gitter.</summary>
    internal void BeginneZeilenZiehen()
    {
        var text = AuswahlAlsText(mitKopf: false);
        if (text.Length == 0) return;
        var daten = new DataObject();
        daten.SetText(text);
        try { DragDrop.DoDragDrop(Zeilenbereich, daten, DragDropEffects.Copy); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { }
    }

    #region Tastatur

    /// <summary>Während der Bearbeitung: Eingabe übernimmt, Escape verwirft, Tab übernimmt und springt weiter.</summary>
    private void VorTaste(KeyEventArgs e)
    {
        if (e.Handled || !IsEditing) return;
        var zeile = BearbeiteteZeile;
        var stelle = BearbeiteteSpalte is { } spalte ? StelleVon(spalte) : AktuelleStelle();
        var umsch = (e.Modifikatoren & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.Enter:
                if (BeendeBearbeitung(DataGridEditAction.Commit)) Bewege(zeile + (umsch ? -1 : 1), stelle, ModifierKeys.None);
                break;
            case Key.Escape:
                BeendeBearbeitung(DataGridEditAction.Cancel);
                break;
            case Key.Tab:
                if (!BeendeBearbeitung(DataGridEditAction.Commit)) break;
                var (z, s) = NaechsteZelle(zeile, stelle, umsch ? -1 : 1);
                Bewege(z, s, ModifierKeys.None);
                if (AktuelleSpalte is { IstSofortSchalter: false } naechste && z == Auswahl.Aktuell)
                    BeginneBearbeitung(z, naechste, null, true);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Bewegt die aktuelle Zelle und die Auswahl, beginnt die Bearbeitung (F2), kopiert und fügt ein.</summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || IsEditing || !AusDenZeilen(e.Source)) return;
        var mod = e.Modifikatoren;
        var strg = (mod & ModifierKeys.Control) != 0;
        var umsch = (mod & ModifierKeys.Shift) != 0;
        var zeile = Auswahl.Aktuell;
        var stelle = AktuelleStelle();
        switch (Schreibrichtung.Waagrecht(this, e.Key))
        {
            case Key.Up:
                Bewege(zeile < 0 ? 0 : zeile - 1, stelle, mod);
                break;
            case Key.Down:
                Bewege(zeile + 1, stelle, mod);
                break;
            case Key.PageUp:
                Bewege(Math.Max(zeile, 0) - Seite(), stelle, mod);
                break;
            case Key.PageDown:
                Bewege(Math.Max(zeile, 0) + Seite(), stelle, mod);
                break;
            case Key.Home:
                Bewege(strg ? 0 : Math.Max(zeile, 0), strg && !Zellmodus ? stelle : NaechsteSichtbare(-1, 1), mod & ~ModifierKeys.Control);
                break;
            case Key.End:
                Bewege(strg ? int.MaxValue : Math.Max(zeile, 0), strg && !Zellmodus ? stelle : NaechsteSichtbare(_anStelle.Count, -1), mod & ~ModifierKeys.Control);
                break;
            case Key.Left:
                Bewege(Math.Max(zeile, 0), NaechsteSichtbare(stelle, -1), mod);
                break;
            case Key.Right:
                Bewege(Math.Max(zeile, 0), NaechsteSichtbare(stelle, 1), mod);
                break;
            case Key.Tab when zeile >= 0 && !strg:
                var (z, s) = NaechsteZelle(zeile, stelle, umsch ? -1 : 1);
                Bewege(z, s, ModifierKeys.None);
                break;
            case Key.Enter when zeile >= 0:
                Bewege(zeile + (umsch ? -1 : 1), stelle, ModifierKeys.None);
                break;
            case Key.Space when zeile >= 0:
                if (AktuelleSpalte is { IstSofortSchalter: true } schalter) SchalteZelle(zeile, schalter);
                else if (!Zellmodus) Auswahl.Leertaste(mod);
                else if (stelle >= 0) WaehleZellen(zeile, stelle, umsch, strg);
                break;
            case Key.F2 when zeile >= 0 && AktuelleSpalte is { } aktuell:
                BeginneBearbeitung(zeile, aktuell, null, true);
                break;
            case Key.A when strg:
                AlleAuswaehlen();
                break;
            case Key.C when strg:
                Kopiere();
                break;
            case Key.V when strg:
                FuegeEin();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Ein getipptes Zeichen beginnt die Bearbeitung der aktuellen Zelle mit diesem Zeichen.</summary>
    private void Texteingabe(TextInputEventArgs e)
    {
        if (e.Handled || !AusDenZeilen(e.Source)) return;
        if (IsEditing)
        {
            // Ein Zeichen, das noch vor dem Fokus des Editors eintrifft, gehört dem Editor.
            if (_editZelle is { FokusAusstehend: true } zelle && ReferenceEquals(e.Source, this))
            {
                zelle.FokusAusstehend = false;
                EditorNachLayoutFokussieren(zelle);
                if (EingabeVerwaltung.Von(this)?.Fokus is { } fokus && !ReferenceEquals(fokus, this))
                {
                    fokus.RaiseEvent(new TextInputEventArgs(TextInputEvent) { Zeichen = e.Zeichen, Modifikatoren = e.Modifikatoren });
                    e.Handled = true;
                }
            }
            return;
        }
        if ((e.Modifikatoren & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;
        if (System.Text.Rune.IsControl(e.Zeichen) || Auswahl.Aktuell < 0 || AktuelleSpalte is not { IstSofortSchalter: false } spalte) return;
        if (BeginneBearbeitung(Auswahl.Aktuell, spalte, e.Zeichen.ToString(), false)) e.Handled = true;
    }

    /// <summary>Die Stelle der aktuellen Spalte, ohne sie die erste sichtbare.</summary>
    private int AktuelleStelle()
    {
        var stelle = AktuelleSpalte is { } spalte ? StelleVon(spalte) : -1;
        return stelle >= 0 ? stelle : NaechsteSichtbare(-1, 1);
    }

    /// <summary>Die nächste Stelle mit sichtbarer Spalte in der Richtung; am Rand die Stelle selbst.</summary>
    private int NaechsteSichtbare(int stelle, int richtung)
    {
        for (var s = stelle + richtung; s >= 0 && s < _anStelle.Count; s += richtung)
            if (Columns[_anStelle[s]].Visibility == Visibility.Visible) return s;
        return Math.Clamp(stelle, -1, _anStelle.Count - 1);
    }

    /// <summary>Die Zelle nach (oder vor) der Zelle, über das Zeilenende hinweg.</summary>
    private (int Zeile, int Stelle) NaechsteZelle(int zeile, int stelle, int richtung)
    {
        var naechste = NaechsteSichtbare(stelle, richtung);
        if (naechste != stelle) return (zeile, naechste);
        var neueZeile = zeile + richtung;
        if (neueZeile < 0 || neueZeile >= ZeilenAnzahl) return (zeile, stelle);
        return (neueZeile, NaechsteSichtbare(richtung > 0 ? -1 : _anStelle.Count, richtung));
    }

    /// <summary>Wie viele Zeilen ein Bild weiter liegen.</summary>
    private int Seite()
    {
        var ganz = Zeilenbereich.GanzSichtbareZeilen();
        if (ganz > 0) return ganz;
        return Math.Max(1, (int)(Zeilenbereich.SichtHoehe / ZeilenHoehe));
    }

    /// <summary>Macht die Zelle zur aktuellen und wählt nach den Tasten: allein, mit Umschalt bis zum Anker, mit Strg nur
    /// die aktuelle Zelle.</summary>
    private void Bewege(int zeile, int stelle, ModifierKeys mod)
    {
        var anzahl = ZeilenAnzahl;
        if (anzahl == 0) return;
        zeile = Math.Clamp(zeile, 0, anzahl - 1);
        var spalte = (uint)stelle < (uint)_anStelle.Count ? Columns[_anStelle[stelle]] : null;
        if (spalte is not null) AktuelleSpalte = spalte;
        var umsch = (mod & ModifierKeys.Shift) != 0;
        var strg = (mod & ModifierKeys.Control) != 0;
        if (Zellmodus)
        {
            if (spalte is not null && !(strg && !umsch)) WaehleZellen(zeile, stelle, umsch, false);
            Auswahl.SetzeAktuell(zeile);
        }
        else
        {
            Auswahl.Navigiere(zeile, mod);
        }
        ScrollIntoView(zeile, spalte);
        Zeilenbereich.AktualisiereAuswahl();
    }

    #endregion

    #region Zwischenablage

    /// <summary>Die gewählten Zeilen bzw. Zellen als Text, Felder durch Tabulatoren getrennt.</summary>
    private string AuswahlAlsText(bool mitKopf)
    {
        var schreiber = new StringWriter(CultureInfo.InvariantCulture);
        var ausgabe = new Tabellenausgabe(this, DataGridExportFormat.Tsv, '\t', CultureInfo.CurrentCulture);
        var zeilen = ausgabe.Schreibe(true, mitKopf, schreiber, MaxKopie, MaxKopieZeilen, out _);
        return zeilen == 0 ? "" : schreiber.ToString();
    }

    /// <summary>Kopiert die Auswahl nach <see cref="ClipboardCopyMode"/> in die Zwischenablage.</summary>
    public bool Kopiere()
    {
        PruefeZugriff();
        if (ClipboardCopyMode == DataGridClipboardCopyMode.None || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } ablage) return false;
        var text = AuswahlAlsText(ClipboardCopyMode == DataGridClipboardCopyMode.IncludeHeader);
        return text.Length > 0 && ablage.SchreibeText(text.AsSpan());
    }

    /// <summary>Fügt Text aus der Zwischenablage ab der aktuellen Zelle ein: Zeilen untereinander, Felder durch
    /// Tabulatoren getrennt nebeneinander. Zellen, die sich nicht bearbeiten lassen, bleiben stehen.</summary>
    private void FuegeEin()
    {
        if (IsReadOnly || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } ablage || ablage.LeseText() is not { Length: > 0 } text) return;
        var zeile0 = Auswahl.Aktuell;
        var stelle0 = AktuelleStelle();
        if (zeile0 < 0 || stelle0 < 0 || Quelle is not { } quelle) return;
        var zeilen = text.Replace("\r\n", "\n").Split('\n');
        var anzahl = zeilen.Length > 1 && zeilen[^1].Length == 0 ? zeilen.Length - 1 : zeilen.Length;
        for (var r = 0; r < anzahl && zeile0 + r < ZeilenAnzahl; r++)
        {
            var z = zeile0 + r;
            if (quelle.Zustand(z, out var item) != ZeilenZustand.Geladen) continue;
            var felder = zeilen[r].Split('\t');
            for (var c = 0; c < felder.Length && stelle0 + c < _anStelle.Count; c++)
            {
                var spalte = Columns[_anStelle[stelle0 + c]];
                if (!KannBearbeiten(spalte, ZeilenZustand.Geladen) || spalte is not DataGridBoundColumn gebunden) continue;
                if (!gebunden.SchreibeEingefuegt(item, felder[c], out var fehler)) BearbeitungsFehler = fehler;
            }
            Zeilenbereich.ZeigeZeileNeu(z);
        }
    }

    #endregion
}

using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

// Das Bearbeiten von Zellen: Beginn, Übernehmen, Verwerfen, Schalten und Schreiben von außen.
public partial class DataGrid
{
    private UIElement? _editor;
    private DataGridCell? _editZelle;
    private bool _markieren;
    private readonly char[] _textPuffer = new char[4096];

    /// <summary>Ob gerade eine Zelle bearbeitet wird.</summary>
    public bool IsEditing { get; private set; }

    /// <summary>Die Zeile der bearbeiteten Zelle; <c>-1</c> ohne Bearbeitung.</summary>
    internal int BearbeiteteZeile { get; private set; } = -1;

    /// <summary>Die Spalte der bearbeiteten Zelle.</summary>
    internal DataGridColumn? BearbeiteteSpalte { get; private set; }

    /// <summary>Warum das letzte Übernehmen, Schalten oder Einfügen scheiterte; <see langword="null"/>, wo es gelang.</summary>
    public string? BearbeitungsFehler { get; private set; }

    /// <summary>Der Puffer, in den eine Textspalte den Wert für den Editor formatiert.</summary>
    internal char[] EditPuffer { get; private set; } = new char[4096];

    /// <summary>Lässt den Editpuffer einmal auf die längste bearbeitbare Länge (plus eins) wachsen; <see langword="false"/>,
    /// wo er schon so groß ist.</summary>
    internal bool WachsePuffer()
    {
        if (EditPuffer.Length > Zellbindung.MaxTextLaenge) return false;
        EditPuffer = new char[Zellbindung.MaxTextLaenge + 1];
        return true;
    }

    /// <summary>Ob die Zelle der Spalte in einer Zeile dieses Zustands bearbeitet werden kann.</summary>
    private bool KannBearbeiten(DataGridColumn spalte, ZeilenZustand zustand)
        => !IsReadOnly && zustand == ZeilenZustand.Geladen && ReferenceEquals(spalte.Besitzer, this) && spalte.IstBearbeitbar;

    /// <summary>Ob die Zelle der Spalte in der Zeile bearbeitet werden kann.</summary>
    internal bool KannZelleBearbeiten(DataGridRow zeile, DataGridColumn spalte) => zeile.Index >= 0 && KannBearbeiten(spalte, zeile.Zustand);

    /// <summary>Beginnt die Bearbeitung der Zelle: <see cref="BeginningEdit"/>, dann der Editor der Spalte in der Zelle.
    /// <paramref name="startText"/> ersetzt den Wert (ein getipptes Zeichen); <paramref name="markieren"/> wählt ihn ganz.</summary>
    public bool BeginneBearbeitung(int zeile, DataGridColumn spalte, string? startText = null, bool markieren = true)
    {
        ArgumentNullException.ThrowIfNull(spalte);
        PruefeZugriff();
        if (IsEditing)
        {
            if (zeile == BearbeiteteZeile && ReferenceEquals(spalte, BearbeiteteSpalte)) return true;
            if (!BeendeBearbeitung(DataGridEditAction.Commit)) return false;
        }
        if (Quelle is not { } quelle || (uint)zeile >= (uint)ZeilenAnzahl) return false;
        object? item;
        try
        {
            if (quelle.Zustand(zeile, out item) != ZeilenZustand.Geladen) return false;
        }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            return false;
        }
        if (!KannBearbeiten(spalte, ZeilenZustand.Geladen))
        {
            BearbeitungsFehler = IsReadOnly ? "Das Gitter ist schreibgeschützt." : "Die Zelle ist schreibgeschützt.";
            return false;
        }
        var e = new DataGridBeginningEditEventArgs(spalte, zeile);
        RaiseEvent(e);
        if (e.Cancel) return false;
        ScrollIntoView(zeile, spalte);
        var zelle = Zeilenbereich.ZelleBei(zeile, spalte);
        if (zelle is null)
        {
            var lage = Zeilenbereich.Bounds;
            Zeilenbereich.Measure(new Size(lage.Width, lage.Height));
            Zeilenbereich.Arrange(lage);
            zelle = Zeilenbereich.ZelleBei(zeile, spalte);
            if (zelle is null) return false;
        }
        UIElement? editor;
        bool gezeigt;
        try
        {
            editor = spalte.ErzeugeEditor();
            gezeigt = editor is not null && spalte.ZeigeImEditor(editor, item, startText);
        }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            return false;
        }
        if (editor is null) return false;
        if (!gezeigt)
        {
            try { spalte.GibEditorFrei(editor); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
            return false;
        }
        IsEditing = true;
        BearbeiteteZeile = zeile;
        BearbeiteteSpalte = spalte;
        BearbeitungsFehler = null;
        AktuelleSpalte = spalte;
        _editor = editor;
        _editZelle = zelle;
        _markieren = markieren;
        zelle.ZeigeEditor(editor);
        zelle.FokusAusstehend = true;
        return true;
    }

    /// <summary>Gibt dem Editor den Fokus, sobald seine Zelle angeordnet ist.</summary>
    internal void EditorNachLayoutFokussieren(DataGridCell zelle)
    {
        if (!ReferenceEquals(zelle, _editZelle) || _editor is not { } editor || BearbeiteteSpalte is not { } spalte) return;
        try { spalte.FokussiereEditor(editor, _markieren); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { }
    }

    /// <summary>Beendet die Bearbeitung mit <see cref="CellEditEnding"/>: übernehmen oder verwerfen. Scheitert das
    /// Übernehmen, bleibt der Editor mit seinem Text offen, der Grund steht in <see cref="BearbeitungsFehler"/>, und das
    /// Ergebnis ist <see langword="false"/>.</summary>
    public bool BeendeBearbeitung(DataGridEditAction aktion)
    {
        if (!IsEditing || BearbeiteteSpalte is not { } spalte || _editor is not { } editor) return true;
        var zeile = BearbeiteteZeile;
        var e = new DataGridCellEditEndingEventArgs(spalte, zeile, aktion);
        RaiseEvent(e);
        if (aktion == DataGridEditAction.Commit)
        {
            if (e.Cancel) return false;
            object? item = null;
            if (_sicht is { } quelle && quelle.Zustand(zeile, out item) == ZeilenZustand.Geladen)
            {
                bool ok;
                string? fehler;
                try { ok = spalte.Uebernimm(editor, item, out fehler); }
                catch (Exception ex) when (Anwendung.Melde(ex))
                {
                    ok = false;
                    fehler = ex.Message;
                }
                if (!ok)
                {
                    BearbeitungsFehler = fehler ?? "Der Wert lässt sich nicht übernehmen.";
                    return false;
                }
                BearbeitungsFehler = null;
            }
        }
        SchliesseEditor();
        return true;
    }

    /// <summary>Nimmt den Editor ohne Ereignis aus der Zelle, etwa wenn sich die Spalten ändern.</summary>
    internal void BearbeitenErzwungenBeenden()
    {
        if (IsEditing) SchliesseEditor();
    }

    /// <summary>Die bearbeitete Zeile rollt aus dem Bild: übernehmen, wo das nicht geht verwerfen.</summary>
    internal void BearbeitenBeimWegrollen()
    {
        if (IsEditing && !BeendeBearbeitung(DataGridEditAction.Commit)) SchliesseEditor();
    }

    /// <summary>Ein Doppelklick beginnt die Bearbeitung der aktuellen Zelle.</summary>
    internal void BeginneDurchDoppelklick()
    {
        if (!IsEditing && Auswahl.Aktuell >= 0 && AktuelleSpalte is { IstSofortSchalter: false } spalte)
            BeginneBearbeitung(Auswahl.Aktuell, spalte, null, false);
    }

    private void SchliesseEditor()
    {
        var spalte = BearbeiteteSpalte;
        var editor = _editor;
        var zelle = _editZelle;
        var zeile = BearbeiteteZeile;
        IsEditing = false;
        BearbeiteteZeile = -1;
        BearbeiteteSpalte = null;
        _editor = null;
        _editZelle = null;
        if (spalte is not null && editor is not null)
        {
            try { spalte.GibEditorFrei(editor); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
        }
        zelle?.EntferneEditor();
        if (zeile >= 0) Zeilenbereich.ZeigeZeileNeu(zeile);
        if (!IsFocused) Focus();
    }

    /// <summary>Schreibt den Text in die Zelle, wie ihn die Bedienhilfe setzt.</summary>
    internal bool SchreibeZellText(int zeile, DataGridColumn spalte, string text, out string? fehler)
    {
        if (Quelle is not { } quelle || (uint)zeile >= (uint)ZeilenAnzahl || quelle.Zustand(zeile, out var item) != ZeilenZustand.Geladen
            || item is null || !KannBearbeiten(spalte, ZeilenZustand.Geladen) || spalte is not DataGridBoundColumn { Binding: { } bindung })
        {
            fehler = "Die Zelle ist schreibgeschützt.";
            return false;
        }
        if (!bindung.SchreibeText(item, text.AsSpan(), CultureInfo.CurrentCulture, out fehler)) return false;
        Zeilenbereich.ZeigeZeileNeu(zeile);
        return true;
    }

    /// <summary>Schaltet das Kästchen der Zelle um.</summary>
    internal bool SchalteZelle(int zeile, DataGridColumn spalte)
    {
        if (!spalte.IstSofortSchalter || Quelle is not { } quelle || (uint)zeile >= (uint)ZeilenAnzahl
            || quelle.Zustand(zeile, out var item) != ZeilenZustand.Geladen)
            return false;
        if (!KannBearbeiten(spalte, ZeilenZustand.Geladen))
        {
            BearbeitungsFehler = IsReadOnly ? "Das Gitter ist schreibgeschützt." : "Die Zelle ist schreibgeschützt.";
            return false;
        }
        bool ok;
        string? fehler;
        try { ok = spalte.Schalte(item, out fehler); }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            ok = false;
            fehler = ex.Message;
        }
        BearbeitungsFehler = ok ? null : fehler;
        Zeilenbereich.ZeigeZeileNeu(zeile);
        return ok;
    }

    /// <summary>Der Schaltzustand des Kästchens einer Zelle für die Bedienhilfe.</summary>
    internal ToggleState KaestchenUmschaltZustand(DataGridColumn spalte, object? item, ZeilenZustand zustand)
    {
        if (zustand != ZeilenZustand.Geladen || item is null || spalte is not DataGridBoundColumn { Binding: { } bindung }) return ToggleState.Off;
        return bindung.LiesKaestchen(item) switch
        {
            KaestchenZustand.Angekreuzt => ToggleState.On,
            KaestchenZustand.Unbestimmt => ToggleState.Indeterminate,
            _ => ToggleState.Off,
        };
    }

    /// <summary>Der Text einer Zelle, wie ihn Kopie und Bedienhilfe lesen.</summary>
    internal string ZellText(DataGridColumn spalte, object? item, ZeilenZustand zustand)
    {
        if (zustand != ZeilenZustand.Geladen) return "";
        int laenge;
        try { laenge = Math.Clamp(spalte.FormatiereKopie(item, _textPuffer, CultureInfo.CurrentCulture), 0, _textPuffer.Length); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { return ""; }
        return new string(_textPuffer, 0, laenge);
    }
}

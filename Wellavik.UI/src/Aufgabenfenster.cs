using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>Das Fenster, das eine <see cref="TaskDialogPage"/> anzeigt.</summary>
internal sealed class Aufgabenfenster : Dialogfenster
{
    private readonly Meldungsflaeche _flaeche;
    private TaskDialogPage _seite;
    private Aufgabenkarte _karte;
    private TaskDialogButton? _ergebnis;
    private bool _beendet;
    private bool _wechselt;
    private bool _erzwungen;
    private bool _imAbbruchKlick;

    public Aufgabenfenster(TaskDialogPage seite)
    {
        IstMeldung = true;
        _seite = seite;
        seite.Binde(this);
        _karte = Neue(seite);
        Content = _flaeche = new Meldungsflaeche(_karte);
        Title = Meldungsfenster.Kuerze(seite.Caption);
        KeyDown += TasteRunter;
    }

    /// <summary>Der Knopf, der das Fenster geschlossen hat; ohne einen solchen <see cref="TaskDialogButton.Cancel"/>.</summary>
    public TaskDialogButton Ergebnis => _ergebnis ?? TaskDialogButton.Cancel;

    private Aufgabenkarte Neue(TaskDialogPage seite)
    {
        var karte = new Aufgabenkarte(seite, this);
        seite.Karte = karte;
        FlowDirection = seite.RightToLeftLayout
            ? Wellavik.UI.FlowDirection.RightToLeft
            : Wellavik.UI.FlowDirection.MatchParent;
        return karte;
    }

    /// <summary>Die Überschrift ist während der Anzeige setzbar, neu gemessen wird davon nichts.</summary>
    public void TitelGeaendert()
    {
        Title = Meldungsfenster.Kuerze(_seite.Caption);
    }

    /// <summary>Setzt den Hilfetext für die Bedienungshilfen.</summary>
    public void SetzeBeschreibung(string? text)
    {
        Automation.Hilfetext = text;
    }

    /// <summary>Misst das Fenster neu, solange es offen und nicht beendet ist.</summary>
    public void Neuvermessen()
    {
        if (!IstOffen || _beendet) return;
        Vermiss();
    }

    /// <summary>Nach der Anzeige: fokussiert den Standardknopf und meldet <see cref="TaskDialogPage.Created"/>.</summary>
    public void Gezeigt()
    {
        _karte.StandardKnopf?.Focus();

        ExceptionDispatchInfo? fehler = null;
        _seite.RaiseCreated(ref fehler);
        fehler?.Throw();
    }

    /// <summary>Schließt das Fenster ohne Antwort und ohne Rückfrage bei der Seite.</summary>
    public void Abbrechen()
    {
        _erzwungen = true;
        try { Owner = null; }
        catch (InvalidOperationException) { }
        Close();
    }

    /// <summary>Baut den Inhalt für die aktuelle Seite neu auf, ohne <see cref="TaskDialogPage.Created"/> erneut zu melden.</summary>
    public void Neuaufbau()
    {
        if (_beendet) return;

        _karte = Neue(_seite);
        _flaeche.Tausche(_karte);
        Neuvermessen();
        _karte.StandardKnopf?.Focus();
    }

    /// <summary>Zeigt eine neue Seite im selben Fenster. Die alte meldet <see cref="TaskDialogPage.Destroyed"/>, die neue danach <see cref="TaskDialogPage.Created"/>.</summary>
    public void Navigiere(TaskDialogPage neu)
    {
        if (_beendet || SchliesstGerade && !_imAbbruchKlick || _ergebnis != null)
            throw new InvalidOperationException("Während des Schliessens ist keine Navigation möglich.");
        if (_wechselt)
            throw new InvalidOperationException("Es läuft schon eine Navigation.");

        // Die neue Seite prüfen, bevor die alte aus dem Fenster ausgebunden wird.
        neu.PruefeBereit();
        TaskDialogPage alt = _seite;
        ExceptionDispatchInfo? fehler = null;

        _wechselt = true;
        try
        {
            alt.RaiseDestroyed(ref fehler);
            alt.Entbinde();

            neu.Binde(this);
            _seite = neu;
            _karte = Neue(neu);
            _flaeche.Tausche(_karte);
            Title = Meldungsfenster.Kuerze(neu.Caption);
            Vermiss();
        }
        finally
        {
            _wechselt = false;
        }

        _karte.StandardKnopf?.Focus();
        neu.RaiseCreated(ref fehler);

        fehler?.Throw();
    }

    /// <summary>Ein angeklickter Knopf. Darf er das Fenster schließen, wird er zum Ergebnis.</summary>
    public void Klick(TaskDialogButton knopf)
    {
        if (_beendet || _ergebnis is not null || !IstOffen || !knopf.Enabled || !_seite.GehoertZurSeite(knopf)) return;

        TaskDialogPage seite = _seite;
        ExceptionDispatchInfo? fehler = null;

        knopf.RaiseClick(ref fehler);

        if (knopf.Result == TaskDialogResult.Help)
        {
            // Die Seite ist noch da, das Fenster bleibt offen.
            seite.RaiseHelp(ref fehler);
        }
        else if (ReferenceEquals(seite, _seite) && IstOffen && _ergebnis is null && knopf.AllowCloseDialog)
        {
            _ergebnis = knopf;
            // Wird das Schließen abgelehnt, bleibt das Fenster ohne Ergebnis.
            if (!Close())
                _ergebnis = null;
        }

        fehler?.Throw();
    }

    /// <summary>Schließen ohne Knopf fragt den Abbruchknopf der Seite; ohne ihn entscheidet <see cref="TaskDialogPage.AllowCancel"/>.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _ergebnis is not null || _erzwungen) return;
        if (Owner is { SchliesstGerade: true }) return;

        TaskDialogPage seite = _seite;
        TaskDialogButton? abbruch = seite.Abbruchknopf();

        if (abbruch is not null)
        {
            ExceptionDispatchInfo? fehler = null;
            _imAbbruchKlick = true;
            try
            {
                abbruch.RaiseClick(ref fehler);
            }
            finally
            {
                _imAbbruchKlick = false;
            }

            // Navigation im Klick: die neue Seite entscheidet für sich.
            if (abbruch.AllowCloseDialog && ReferenceEquals(seite, _seite))
                _ergebnis = abbruch;
            else
                e.Cancel = true;

            fehler?.Throw();
        }
        else if (!seite.AllowCancel)
        {
            e.Cancel = true;
        }
    }

    /// <summary>Ein abgebrochenes Schließen nimmt das Ergebnis zurück.</summary>
    internal override void SchliessenAbgebrochen()
    {
        _ergebnis = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            base.OnClosed(e);
        }
        finally
        {
            _beendet = true;
            TaskDialogPage seite = _seite;
            ExceptionDispatchInfo? destroyed = null;
            seite.RaiseDestroyed(ref destroyed);
            seite.Entbinde();
            destroyed?.Throw();
        }
    }

    private void TasteRunter(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Modifikatoren != ModifierKeys.None || _beendet) return;

        if (e.Key == Key.F1)
        {
            e.Handled = true;
            ExceptionDispatchInfo? fehler = null;
            _seite.RaiseHelp(ref fehler);
            fehler?.Throw();
        }
        else if (e.Key == Key.Escape)
        {
            TaskDialogButton? abbruch = _seite.Abbruchknopf();
            if (abbruch is not null)
            {
                e.Handled = true;
                Klick(abbruch);
            }
            else if (_seite.AllowCancel)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}

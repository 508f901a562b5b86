/*
 * Holds the content of one task dialog page and guards its structure. While a dialog holds the
 * page (Fenster is set and Gebunden is true), structure changes throw through PruefeAufbau. Texts,
 * icons and flags can still change, and the page pushes them to the window or the card.
 * PruefeBereit rejects a page that is already held or whose default button is not in Buttons.
 * Binde sets the hold; Entbinde clears it and also drops the card and every part's element. An
 * empty button list is shown as one implicit OK button, and Ausloesung raises the events so that
 * every handler runs and failures are collected.
 */
namespace Wellavik.UI.Controls;

using System.Runtime.ExceptionServices;

/// <summary>
/// Eine Seite eines Aufgabendialogs. <c>Gebunden</c> ist wahr, solange ein Dialog die Seite hält,
/// und danach lässt sich die Seite erneut binden.
/// </summary>
public class TaskDialogPage
{
    /// <summary>
    /// These caps are checked by the collections on insert only.
    /// </summary>
    public const int MaxSchaltflaechen = 64;
    public const int MaxOptionen = 64;

    public const int MaxVerweise = 256;

    private string? _caption;
    private string? _heading;
    private string? _text;
    private TaskDialogIcon _symbol;
    private TaskDialogButton? _standard;
    private TaskDialogVerificationCheckBox? _pruefung;
    private TaskDialogExpander? _details;
    private TaskDialogFootnote? _fusszeile;
    private TaskDialogProgressBar? _fortschritt;
    private bool _abbrechen;
    private bool _minimieren;
    private bool _anpassen;
    private bool _links;
    private bool _rechtsNachLinks;
    /// <summary>
    /// Created on first use by WirksameKnoepfe and kept afterwards, so the implicit OK stays the
    /// same instance across calls.
    /// </summary>
    private TaskDialogButton? _implizit;

    /// <summary>Besetzt, solange ein Dialog die Seite hält.</summary>
    internal Aufgabenfenster? Fenster;
    /// <summary>Die Karte, die diese Seite darstellt; <c>null</c> ohne Darstellungsfläche.</summary>
    internal Aufgabenkarte? Karte;

    public TaskDialogPage()
    {
        Buttons = new TaskDialogButtonCollection(this);
        RadioButtons = new TaskDialogRadioButtonCollection(this);
    }

    /// <summary>Ein Dialog hält die Seite.</summary>
    internal bool Gebunden => Fenster is not null;

    public string? Caption
    {
        get => _caption;
        set
        {
            if (_caption == value) return;
            _caption = value;
            // The caption goes to the window title rather than the card, and only while a dialog
            // holds the page.
            Fenster?.TitelGeaendert();
        }
    }

    public string? Heading
    {
        get => _heading;
        set
        {
            if (_heading == value) return;
            _heading = value;
            TexteGeaendert();
        }
    }

    public string? Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            TexteGeaendert();
        }
    }

    public TaskDialogIcon Icon
    {
        get => _symbol;
        set
        {
            // A value whose byte form is above 9 is rejected before the equality check.
            if ((byte)value > 9) throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekanntes Symbol.");
            if (_symbol == value) return;
            _symbol = value;
            // A new icon makes the window rebuild instead of sending a card update.
            Fenster?.Neuaufbau();
        }
    }

    public TaskDialogButtonCollection Buttons { get; }

    /// <summary>Bei gebundener Seite fest.</summary>
    public TaskDialogButton? DefaultButton
    {
        get => _standard;
        set
        {
            // The value is not checked against Buttons here. PruefeBereit enforces that pairing
            // when a dialog takes the page.
            PruefeAufbau();
            _standard = value;
        }
    }

    public TaskDialogRadioButtonCollection RadioButtons { get; }

    public TaskDialogVerificationCheckBox? Verification
    {
        get => _pruefung;
        // Tausche handles ownership for each single-part slot.
        set => Tausche(ref _pruefung, value);
    }

    public TaskDialogExpander? Expander
    {
        get => _details;
        set => Tausche(ref _details, value);
    }

    public TaskDialogFootnote? Footnote
    {
        get => _fusszeile;
        set => Tausche(ref _fusszeile, value);
    }

    public TaskDialogProgressBar? ProgressBar
    {
        get => _fortschritt;
        set => Tausche(ref _fortschritt, value);
    }

    public bool AllowCancel
    {
        get => _abbrechen;
        set => _abbrechen = value;
    }

    public bool AllowMinimize
    {
        get => _minimieren;
        set => _minimieren = value;
    }

    public bool SizeToContent
    {
        get => _anpassen;
        set
        {
            if (_anpassen == value) return;
            _anpassen = value;
            // Only asks the card to measure again; no texts are sent.
            Karte?.Neuvermessen();
        }
    }

    public bool EnableLinks
    {
        get => _links;
        set
        {
            if (_links == value) return;
            _links = value;
            TexteGeaendert();
        }
    }

    public bool RightToLeftLayout
    {
        get => _rechtsNachLinks;
        set => _rechtsNachLinks = value;
    }

    public event EventHandler? Created;
    public event EventHandler? Destroyed;
    public event EventHandler? HelpRequest;
    public event EventHandler<TaskDialogLinkClickedEventArgs>? LinkClicked;

    /// <summary>Wechselt im offenen Dialog von dieser Seite auf <paramref name="neueSeite"/>.</summary>
    public void Navigate(TaskDialogPage neueSeite)
    {
        ArgumentNullException.ThrowIfNull(neueSeite);
        var fenster = Fenster;
        // Only the page currently shown can navigate; the window performs the switch.
        if (fenster is null) throw new InvalidOperationException("Navigate gilt nur, solange die Seite in einem offenen Dialog gezeigt wird.");
        if (ReferenceEquals(neueSeite, this)) throw new InvalidOperationException("Eine Seite kann nicht auf sich selbst navigieren.");
        // The target must be free, since a page belongs to at most one dialog.
        if (neueSeite.Gebunden) throw new InvalidOperationException("Die neue Seite wird schon in einem offenen Dialog gezeigt.");
        fenster.Navigiere(neueSeite);
    }

    /// <summary>Die Knöpfe, die die Fläche tatsächlich zeigt; ohne Knopf gilt ein impliziter OK-Knopf.</summary>
    internal IReadOnlyList<TaskDialogButton> WirksameKnoepfe => Buttons.Count > 0 ? Buttons : new[] { _implizit ??= TaskDialogButton.OK };

    /// <summary>
    /// An explicit default wins. Otherwise the first effective button is used, which on an empty
    /// page is the implicit OK, because the effective list always holds at least one button.
    /// </summary>
    internal TaskDialogButton? WirksamerStandard
        => _standard ?? (WirksameKnoepfe.Count > 0 ? WirksameKnoepfe[0] : null);

    /// <summary>Der sichtbare und aktive Abbruchknopf.</summary>
    internal TaskDialogButton? Abbruchknopf()
    {
        // Scans the effective list in order and returns the first Cancel button that is enabled
        // and visible. It returns null if there is none, for example on a page with only the
        // implicit OK.
        foreach (var knopf in WirksameKnoepfe)
        {
            if (knopf.Result == TaskDialogResult.Cancel && knopf.Enabled && knopf.Visible) return knopf;
        }
        return null;
    }

    internal bool GehoertZurSeite(TaskDialogButton knopf)
    {
        // Compares by reference over the effective list, so the implicit OK counts as belonging to
        // the page when Buttons is empty.
        foreach (var k in WirksameKnoepfe)
        {
            if (ReferenceEquals(k, knopf)) return true;
        }
        return false;
    }

    internal void VergissStandardknopf() => _standard = null;

    /// <summary>Der Aufbau (Knöpfe, Optionen, Kontrollkästchen, Details, Fusszeile, Fortschritt, Standardknopf) ist bei gebundener Seite fest.</summary>
    internal void PruefeAufbau()
    {
        if (Gebunden) throw new InvalidOperationException("Der Aufbau einer Seite lässt sich im offenen Dialog nicht ändern (Knöpfe, Optionen, Kontrollkästchen, Details, Fusszeile, Fortschritt, Standardknopf); mit Navigate wechselt man die Seite.");
    }

    /// <summary>
    /// The order matters. The new part is claimed first, so if Besitze throws because another page
    /// owns it, the old part and the field stay unchanged.
    /// </summary>
    private void Tausche<T>(ref T? feld, T? neu) where T : TaskDialogControl
    {
        PruefeAufbau();
        if (ReferenceEquals(feld, neu)) return;
        if (neu is not null) neu.Besitze(this);
        // Releasing the old part lets it be placed on another page.
        if (feld is not null) feld.Seite = null;
        feld = neu;
    }

    internal void TexteGeaendert()
    {
        Karte?.UebertrageTexte();
    }

    internal void OptionenAbwaehlen(TaskDialogRadioButton behalten)
    {
        // Works on a snapshot because each Checked = false runs handlers. Only options that are
        // still checked are touched, so each one fires at most once per call.
        foreach (var o in RadioButtons.ToArray())
        {
            if (!ReferenceEquals(o, behalten) && o.Checked) o.Checked = false;
        }
    }

    internal void PruefeBereit()
    {
        if (Gebunden) throw new InvalidOperationException("Die Seite wird schon in einem offenen Dialog gezeigt; eine Seite gehört höchstens einem Dialog.");
        // DefaultButton can be set before its button is added, because the setter does not check.
        // This is where a default outside Buttons is refused.
        if (_standard is not null && !Buttons.Contains(_standard)) throw new InvalidOperationException("Der Standardknopf (DefaultButton) muss in Buttons stehen.");
    }

    internal void Binde(Aufgabenfenster fenster)
    {
        Fenster = fenster;
    }

    internal void Entbinde()
    {
        Fenster = null;
        Karte = null;
        // Elements are cleared on the listed buttons, the implicit OK and every slot part, so none
        // of them stays linked to the released display.
        foreach (var k in Buttons) k.Element = null;
        if (_implizit is not null) _implizit.Element = null;
        foreach (var o in RadioButtons) o.Element = null;
        if (_pruefung is not null) _pruefung.Element = null;
        if (_details is not null) _details.Element = null;
        if (_fusszeile is not null) _fusszeile.Element = null;
        if (_fortschritt is not null) _fortschritt.Element = null;
    }

    /// <summary>
    /// These Raise methods only collect handler failures in fehler; rethrowing is left to the
    /// caller.
    /// </summary>
    internal void RaiseCreated(ref ExceptionDispatchInfo? fehler)
        => Ausloesung.Feuer(Created, this, EventArgs.Empty, ref fehler);
    internal void RaiseDestroyed(ref ExceptionDispatchInfo? fehler)
        => Ausloesung.Feuer(Destroyed, this, EventArgs.Empty, ref fehler);
    internal void RaiseHelp(ref ExceptionDispatchInfo? fehler)
        => Ausloesung.Feuer(HelpRequest, this, EventArgs.Empty, ref fehler);
    internal void RaiseLinkClicked(string? href, ref ExceptionDispatchInfo? fehler)
        => Ausloesung.Feuer(LinkClicked, this, new TaskDialogLinkClickedEventArgs(href), ref fehler);
}

public sealed class TaskDialogLinkClickedEventArgs : EventArgs
{
    public TaskDialogLinkClickedEventArgs(string? linkHref)
    {
        // Although the property type is nullable, a null href throws here, so LinkHref is not null
        // on a constructed instance.
        LinkHref = linkHref ?? throw new ArgumentNullException(nameof(linkHref));
    }

    public string? LinkHref { get; }
}

/// <summary>Auslösung der Ereignisse: jeder Handler kommt dran, Ausnahmen werden gemerkt statt geworfen.</summary>
internal static class Ausloesung
{
    /// <summary>
    /// Handlers are invoked one at a time from the invocation list, so a throwing handler does not
    /// stop the rest. Hyperlink.Merke records each exception in fehler.
    /// </summary>
    public static void Feuer(EventHandler? ereignis, object sender, EventArgs args, ref ExceptionDispatchInfo? fehler)
    {
        if (ereignis is null) return;
        foreach (var handler in ereignis.GetInvocationList())
        {
            try
            {
                ((EventHandler)handler).Invoke(sender, args);
            }
            catch (Exception ausnahme)
            {
                Hyperlink.Merke(ausnahme, ref fehler);
            }
        }
    }

    /// <summary>
    /// The generic counterpart for events with their own argument type, such as LinkClicked.
    /// </summary>
    public static void Feuer<T>(EventHandler<T>? ereignis, object sender, T args, ref ExceptionDispatchInfo? fehler)
    {
        if (ereignis is null) return;
        foreach (var handler in ereignis.GetInvocationList())
        {
            try
            {
                ((EventHandler<T>)handler).Invoke(sender, args);
            }
            catch (Exception ausnahme)
            {
                Hyperlink.Merke(ausnahme, ref fehler);
            }
        }
    }

    /// <summary>Wie <see cref="Feuer(EventHandler?, object, EventArgs, ref ExceptionDispatchInfo?)"/>, danach fliegt die gemerkte Ausnahme weiter.</summary>
    public static void FeuerUndWirf(EventHandler? ereignis, object sender)
    {
        ExceptionDispatchInfo? fehler = null;
        Feuer(ereignis, sender, EventArgs.Empty, ref fehler);
        // Rethrows through ExceptionDispatchInfo only after all handlers have run, which keeps the
        // recorded exception's original stack trace.
        fehler?.Throw();
    }
}

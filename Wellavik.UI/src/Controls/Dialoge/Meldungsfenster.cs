/*
 * Shows a modal message box with text, icon and a button set, and records which button closed it.
 * The constructor shortens title and text, works out the buttons, the default button and the close
 * result, then builds a Meldungskarte inside a Meldungsflaeche. The card's Gewaehlt event goes to
 * Waehle, which stores the result and closes the window. OnClosing fills in the close result when
 * the window closes without a button. Meldungsflaeche centres the card and dims the space around
 * it. Ctrl+C copies title, text and button labels in the order they are shown.
 */
using System.ComponentModel;
using System.Text;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das gemeinsame Fenster der mitgelieferten Meldungsfelder: Meldungstext, Symbol und eine
/// Folge von Knöpfen. Strg+C kopiert die Meldung als Text in die Zwischenablage.
/// </summary>
internal sealed class Meldungsfenster : Dialogfenster
{
    /// <summary>
    /// The card is kept so Gezeigt can focus its default button and the copy handler can read its
    /// visible button order.
    /// </summary>
    private readonly Meldungskarte _karte;
    /// <summary>
    /// The result used when the window closes without a button; None means such a close is refused.
    /// </summary>
    private readonly MessageBoxResult _abbruch;
    /// <summary>
    /// Stays None until a button is chosen or OnClosing fills in the close result.
    /// </summary>
    private MessageBoxResult _ergebnis;

    public Meldungsfenster(string text, string titel, MessageBoxButton satz, MessageBoxImage symbol, MessageBoxResult standard)
    {
        IstMeldung = true;
        // Both strings go through Kuerze, so null becomes an empty string and anything over 65 536
        // characters is shortened before it reaches the card.
        text = Kuerze(text);
        titel = Kuerze(titel);
        MessageBoxResult[] knoepfe = Knoepfe(satz);
        _abbruch = Abbruchknopf(satz);
        // A default that is not in the set falls back to the first button, e.g. YesNo with Cancel
        // as default focuses Yes.
        MessageBoxResult vorschlag = Array.IndexOf(knoepfe, standard) >= 0 ? standard : knoepfe[0];
        _karte = new(titel, text, symbol, knoepfe, vorschlag, _abbruch);
        _karte.Gewaehlt += Waehle;
        // An empty title leaves the window's existing Title as it is.
        if (titel.Length > 0) Title = titel;
        // The message text is kept here, and the Ctrl+C handler reads it back from this property.
        Automation.Hilfetext = text;
        Content = new Meldungsflaeche(_karte);
        KeyDown += TasteRunter;
    }

    /// <summary>
    /// Das Ergebnis des gewählten Knopfes, sonst <see cref="MessageBoxResult.None"/>.
    /// </summary>
    public MessageBoxResult Ergebnis => _ergebnis;

    /// <summary>
    /// Kürzt einen Text über 65 536 Zeichen und hängt „…“ an, ohne ein Ersatzzeichenpaar zu trennen.
    /// </summary>
    internal static string Kuerze(string? s)
    {
        if (s is null) return "";
        if (s.Length <= 65536) return s;
        // For a 70 000-character string this keeps 65 535 characters, and the appended "…" brings
        // the result to 65 536.
        int ende = 65535;
        // If the last kept character is a high surrogate, it is dropped as well, so its low
        // surrogate is not left behind without it.
        if (char.IsHighSurrogate(s[ende - 1])) ende--;
        return s[..ende] + "…";
    }

    /// <summary>
    /// Die Knöpfe eines Satzes von <see cref="MessageBoxButton"/> in ihrer Reihenfolge.
    /// </summary>
    private static MessageBoxResult[] Knoepfe(MessageBoxButton satz)
    {
        // Any value not matched here, including OK, gets the single OK button.
        if (satz == MessageBoxButton.OKCancel) return [MessageBoxResult.OK, MessageBoxResult.Cancel];
        if (satz == MessageBoxButton.AbortRetryIgnore) return [MessageBoxResult.Abort, MessageBoxResult.Retry, MessageBoxResult.Ignore];
        if (satz == MessageBoxButton.YesNoCancel) return [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel];
        if (satz == MessageBoxButton.YesNo) return [MessageBoxResult.Yes, MessageBoxResult.No];
        if (satz == MessageBoxButton.RetryCancel) return [MessageBoxResult.Retry, MessageBoxResult.Cancel];
        if (satz == MessageBoxButton.CancelTryContinue) return [MessageBoxResult.Cancel, MessageBoxResult.TryAgain, MessageBoxResult.Continue];
        return [MessageBoxResult.OK];
    }

    /// <summary>
    /// Das Ergebnis beim Schließen ohne Knopfwahl; bei <see cref="MessageBoxResult.None"/>
    /// lässt sich das Fenster so nicht schließen.
    /// </summary>
    private static MessageBoxResult Abbruchknopf(MessageBoxButton satz)
    {
        if (satz == MessageBoxButton.OK) return MessageBoxResult.OK;
        // These sets have no neutral choice, so closing them needs a button press.
        if (satz == MessageBoxButton.AbortRetryIgnore || satz == MessageBoxButton.YesNo) return MessageBoxResult.None;
        // Every set not named above, including OKCancel, YesNoCancel, RetryCancel and
        // CancelTryContinue, closes as Cancel.
        return MessageBoxResult.Cancel;
    }

    public void Gezeigt()
    {
        AktualisiereStandard();
        // The default-button state is refreshed first; StandardKnopf may still be null, in which
        // case nothing gets focus.
        _karte.StandardKnopf?.Focus();
    }

    private void Waehle(MessageBoxResult r)
    {
        // Once a result is recorded, or the window is no longer open, later presses are ignored,
        // so a double click closes only once.
        if (_ergebnis != MessageBoxResult.None || !IstOffen) return;
        _ergebnis = r;
        // If the close is refused, the result goes back to None so the user can choose again.
        if (!Close()) _ergebnis = MessageBoxResult.None;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // A cancel set by the base class or a result that is already chosen is left untouched.
        if (e.Cancel || _ergebnis != MessageBoxResult.None) return;
        // While the owner itself is closing, the window closes with its result left at None.
        if (Owner is { SchliesstGerade: true }) return;
        if (_abbruch == MessageBoxResult.None)
        {
            // Sets without a close result (AbortRetryIgnore, YesNo) stay open until a button is
            // pressed.
            e.Cancel = true;
            return;
        }
        _ergebnis = _abbruch;
    }

    /// <summary>
    /// A close that was abandoned after OnClosing ran clears the result, so the window again
    /// reports None until the next choice.
    /// </summary>
    internal override void SchliessenAbgebrochen() => _ergebnis = MessageBoxResult.None;

    private void TasteRunter(object? sender, Eingabe.KeyEventArgs e)
    {
        // Only Ctrl alone with C counts; Ctrl+Shift+C or an event already handled is passed on.
        if (e.Handled || e.Key != Eingabe.Key.C || e.Modifikatoren != Eingabe.ModifierKeys.Control) return;
        // The key press is marked handled before the clipboard check, so Ctrl+C is consumed even
        // when no clipboard is available.
        e.Handled = true;
        if (EingabeVerwaltung.Von(this)?.Zwischenablage is not { } cb) return;
        var s = new StringBuilder();
        s.Append("---------------------------").Append("\r\n")
         .Append(Title).Append("\r\n")
         .Append("---------------------------").Append("\r\n")
         .Append(Automation.Hilfetext).Append("\r\n")
         .Append("---------------------------").Append("\r\n");
        // The button labels follow the order on screen and are separated by three spaces.
        foreach (MessageBoxResult b in _karte.SichtbareFolge())
            s.Append(Meldungskarte.Beschriftung(b)).Append("   ");
        s.Append("\r\n").Append("---------------------------").Append("\r\n");
        // An exception from the clipboard is swallowed only when Anwendung.MeldeAusnahme returns
        // true; otherwise it propagates.
        try { cb.SchreibeText(s.ToString().AsSpan()); }
        catch (Exception o) when (Anwendung.MeldeAusnahme(o)) { }
    }
}

/// <summary>
/// Die Fläche des Meldungsfensters: zentriert die Karte und dunkelt den Hintergrund ab,
/// sobald mehr Raum da ist, als die Karte braucht.
/// </summary>
internal sealed class Meldungsflaeche : FrameworkElement
{
    /// <summary>
    /// Extra space of up to two units is treated as a snug fit, so rounding does not switch on the
    /// dimming.
    /// </summary>
    private const double Toleranz = 2.0;
    private Dialogkarte _karte;
    private bool _schwebt;

    public Meldungsflaeche(Dialogkarte karte)
    {
        _karte = karte;
        AddVisualChild(karte);
        // The dimming brush comes from the theme, so a theme change redraws the surface.
        Abonniere(ThemeProperty, InvalidateVisual);
    }

    public void Tausche(Dialogkarte neu)
    {
        Dialogkarte alt = _karte;
        if (ReferenceEquals(alt, neu)) return;
        _karte = neu;
        // The new card takes over the current floating state at once, because ArrangeOverride only
        // passes it on when it changes.
        neu.Schwebend = _schwebt;
        RemoveVisualChild(alt);
        AddVisualChild(neu);
        InvalidateMeasure();
    }

    protected override Media.Size MeasureOverride(Media.Size verfuegbar)
    {
        _karte.Measure(verfuegbar);
        return _karte.DesiredSize;
    }

    protected override Media.Size ArrangeOverride(Media.Size endgroesse)
    {
        Media.Size natur = _karte.DesiredSize;
        double x = Math.Min(natur.Width, endgroesse.Width);
        double y = Math.Min(natur.Height, endgroesse.Height);
        // With a final size of 800×600 and a card of 400×200, the card is placed at (200, 200) and
        // the surface counts as floating.
        bool schwebt = endgroesse.Width > x + Toleranz || endgroesse.Height > y + Toleranz;
        _karte.Arrange(new Media.Rect((endgroesse.Width - x) / 2.0, (endgroesse.Height - y) / 2.0, x, y));
        if (schwebt != _schwebt)
        {
            _schwebt = schwebt;
            _karte.Schwebend = schwebt;
            // The dimming is drawn only in OnRender, so a change in the floating state needs a
            // redraw.
            InvalidateVisual();
        }
        return endgroesse;
    }

    protected override void OnRender(Media.DrawingContext dc)
    {
        if (!_schwebt) return;
        // Without a dimming brush in the theme, nothing is drawn.
        Media.Brush? abdunklung = this.FindResource<Media.Brush>(Wellavik.UI.Themes.ThemeFarben.DialogAbdunklung, null);
        if (abdunklung is not null)
            dc.DrawRectangle(abdunklung, null, new Media.Rect(0.0, 0.0, Bounds.Width, Bounds.Height));
    }
}

/// <summary>
/// Die Karte einer Meldung: Titel, Text, Symbol und die Knöpfe, dargestellt über die Fluent-Vorlage.
/// </summary>
internal sealed class Meldungskarte : Dialogkarte
{
    static Meldungskarte()
    {
        // The card itself takes no focus and is skipped by Tab, so focus lands on its buttons.
        FocusableProperty.OverrideMetadata(typeof(Meldungskarte), false);
        IsTabStopProperty.OverrideMetadata(typeof(Meldungskarte), false);
    }

    public Meldungskarte(string titel, string text, MessageBoxImage symbol, MessageBoxResult[] knoepfe, MessageBoxResult standard,
        MessageBoxResult abbruch)
    {
        Titel = titel;
        Text = text;
        Symbol = symbol;
        Knoepfe = knoepfe;
        Standard = standard;
        Abbruch = abbruch;
    }

    public string Titel { get; }

    public string Text { get; }

    public MessageBoxImage Symbol { get; }

    public MessageBoxResult[] Knoepfe { get; }

    public MessageBoxResult Standard { get; }

    /// <summary>
    /// Das Ergebnis beim Schließen ohne Knopfwahl.
    /// </summary>
    public MessageBoxResult Abbruch { get; }

    /// <summary>
    /// Der Knopf, der beim Zeigen der Meldung den Fokus erhält.
    /// </summary>
    public Button? StandardKnopf { get; set; }

    public event Action<MessageBoxResult>? Gewaehlt;

    public void Waehle(MessageBoxResult ergebnis) => Gewaehlt?.Invoke(ergebnis);

    protected override ControlTemplate StandardVorlage => Wellavik.UI.Themes.FluentVorlagen.MeldungskarteVorlage;

    /// <summary>
    /// Die Knöpfe in sichtbarer Folge; verlangt das Thema mit
    /// <see cref="Wellavik.UI.Themes.ThemeMasse.DialogBestaetigenZuletzt"/> die Bestätigung zuletzt,
    /// in umgekehrter Reihenfolge.
    /// </summary>
    public MessageBoxResult[] SichtbareFolge()
    {
        // Without the theme setting, the stored array itself is returned, and callers must not
        // change it.
        if (!this.FindResource(Wellavik.UI.Themes.ThemeMasse.DialogBestaetigenZuletzt, false)) return Knoepfe;
        // The array is cloned before reversing so Knoepfe keeps its order; YesNoCancel is then
        // shown as Cancel, No, Yes.
        MessageBoxResult[] folge = (MessageBoxResult[])Knoepfe.Clone();
        Array.Reverse(folge);
        return folge;
    }

    /// <summary>
    /// Die Beschriftung eines Knopfes aus den Standardtexten.
    /// </summary>
    public static string Beschriftung(MessageBoxResult ergebnis)
    {
        Standardtext text = ergebnis switch
        {
            MessageBoxResult.OK => Standardtext.Ok,
            MessageBoxResult.Cancel => Standardtext.Abbrechen,
            MessageBoxResult.Yes => Standardtext.Ja,
            MessageBoxResult.No => Standardtext.Nein,
            MessageBoxResult.Retry => Standardtext.Wiederholen,
            MessageBoxResult.Ignore => Standardtext.Ignorieren,
            MessageBoxResult.Abort => Standardtext.Beenden,
            MessageBoxResult.TryAgain => Standardtext.Erneut,
            _ => Standardtext.Weiter
        };
        return Standardtexte.Text(text);
    }
}

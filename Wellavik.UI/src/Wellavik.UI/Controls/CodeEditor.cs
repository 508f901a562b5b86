using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;


/// <summary>
/// Textfeld für Quelltext mit Hervorhebung, Suche, Faltung, Diagnosen,
/// Vorschlägen und Funktionshilfe.
/// </summary>
[ContentProperty(nameof(Text))]
[AblageVorgabe("Height=\"200\"")]
public class CodeEditor : Control
{
    /// <summary>Verhindert Änderungen durch den Benutzer.</summary>
    public static readonly WellavikProperty<bool> IsReadOnlyProperty =
        WellavikProperty.Register<CodeEditor, bool>(nameof(IsReadOnly));

    /// <summary>Fügt Leerzeichen statt Tabulatoren ein.</summary>
    public static readonly WellavikProperty<bool> InsertSpacesProperty =
        WellavikProperty.Register<CodeEditor, bool>(nameof(InsertSpaces));

    /// <summary>Überschreibt beim Tippen die Zeichen statt sie einzufügen.</summary>
    public static readonly WellavikProperty<bool> IsOverwriteModeProperty =
        WellavikProperty.Register<CodeEditor, bool>(nameof(IsOverwriteMode));
    // Eine laufende Tastaturkomposition wird nicht in den Verlauf geschrieben,
    // weil jeder ihrer Zwischenschritte den Text geändert hätte.
    private bool _komponiert;
    private int _kompAnfang, _kompLaenge;
    private long _kompVersion;
    // Der Text, den die Komposition ersetzt hat.
    private string _ersetzt = "";

    /// <summary>Farbe des Klammerpaars unter dem Cursor.</summary>
    public static readonly RessourcenSchluessel<Brush> KlammerFarbe = new("CodeEditor.Klammer");

    /// <summary>Farbe der Textauswahl.</summary>
    public static readonly RessourcenSchluessel<Brush> AuswahlFarbe = new("CodeEditor.Auswahl");

    /// <summary>
    /// Weiter als so viele Zeilen sucht der Editor keine Partnerklammer.
    /// </summary>
    private const int KlammerReichweite = 2000;

    // Zweite Taste des Tastaturakkords; None, wenn kein Akkord läuft.
    private Key _akkord;
    // Das Zeigergerät, das gerade den Text auswählt.
    private uint? _zeiger;

    // Art der laufenden Zeigerauswahl: wort- oder zeilenweise zieht die Auswahl
    // ihre Grenze mit dem Zeiger jeweils um ganze Wörter oder Zeilen.
    private bool _wortweise, _zeilenweise;
    private int _zugAnker;

    // Der letzte Klick, für Doppel- und Dreifachklick.
    private long _letzterKlick = long.MinValue;
    private Point _letzteKlickLage;
    private int _klicks;

    // Die gewünschte waagerechte Lage beim senkrechten Bewegen; NaN, wenn keine gemerkt ist.
    private double _wunschX = double.NaN;
    /// <summary>Größe eines Tabulators in Leerzeichen.</summary>
    public static readonly WellavikProperty<int> TabSizeProperty =
        WellavikProperty.Register<CodeEditor, int>(nameof(TabSize),
            new PropertyMetadata<int>(4)
            {
                Begrenzung = (_, w) => Math.Clamp(w, 1, 16),
                Geaendert = (o, _, _) => ((CodeEditor)o).DarstellungGeaendert()
            });
    // Beginn des Blinkens; -1, solange es neu beginnen soll.
    private long _blinkStart = -1L;
    private CodeEditor.Taktgeber? _takt;

    // Reicht den Takt an den Editor weiter.
    private sealed class Taktgeber(CodeEditor besitzer) : ITaktTeilnehmer
    {
        public bool Takt(long zeit) => besitzer.Schritt(zeit);
    }

    // Reicht den Takt an die Verzögerung der Kurzinfo weiter.
    private sealed class SchwebTakt(CodeEditor besitzer) : ITaktTeilnehmer
    {
        public bool Takt(long zeit) => besitzer.SchwebSchritt(zeit);
    }
    /// <summary>Setzt die Sprache für Hervorhebung, Vorschläge und Hilfe unmittelbar.</summary>
    public static readonly WellavikProperty<ICodeSprache?> LanguageProperty =
        WellavikProperty.Register<CodeEditor, ICodeSprache?>(nameof(Language),
            new PropertyMetadata<ICodeSprache?>(null)
            {
                Geaendert = (o, _, _) => ((CodeEditor)o).SpracheGeaendert()
            });
    /// <summary>Zeilennummern im Rand?</summary>
    public static readonly WellavikProperty<bool> ShowLineNumbersProperty =
        WellavikProperty.Register<CodeEditor, bool>(nameof(ShowLineNumbers),
            new PropertyMetadata<bool>(true)
            {
                Geaendert = (o, _, _) => ((CodeEditor)o).DarstellungGeaendert()
            });

    private readonly CodeHervorhebung _hervorhebung = new();
    // Der zuletzt gesuchte Begriff.
    private string _letzterBegriff = "";

    private CodeDokument _dokument;
    private CodeAnsicht? _ansicht;
    private ScrollViewer? _bildlauf;

    // Die Tastenbehandlungen laufen in dieser Reihenfolge: Hilfsfenster, Blockauswahl,
    // Befehle, Bewegung, Bearbeitung.
    static CodeEditor()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CodeEditor), UIElement.KeyDownEvent,
            (s, e) => ((CodeEditor)s).HilfsTaste(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CodeEditor), UIElement.KeyDownEvent,
            (s, e) => ((CodeEditor)s).BlockTaste(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CodeEditor), UIElement.KeyDownEvent,
            (s, e) => ((CodeEditor)s).Befehlstaste(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CodeEditor), UIElement.KeyDownEvent,
            (s, e) => ((CodeEditor)s).TasteRunter(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CodeEditor), UIElement.KeyDownEvent,
            (s, e) => ((CodeEditor)s).Bearbeitungstaste(e), false);
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(CodeEditor), UIElement.TextInputEvent,
            (s, e) => ((CodeEditor)s).Zeichen(e), false);
        EventManager.RegisterClassHandler<TextCompositionEventArgs>(typeof(CodeEditor), UIElement.TextCompositionEvent,
            (s, e) => ((CodeEditor)s).Komposition(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerPressedEvent,
            (s, e) => ((CodeEditor)s).Gedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerMovedEvent,
            (s, e) => ((CodeEditor)s).Bewegt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerMovedEvent,
            (s, e) => ((CodeEditor)s).Schwebt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerExitedEvent,
            (s, _) => ((CodeEditor)s).Verlassen(), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerReleasedEvent,
            (s, e) => ((CodeEditor)s).Losgelassen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CodeEditor), UIElement.PointerCaptureLostEvent,
            (s, _) => ((CodeEditor)s)._zeiger = null, false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(CodeEditor), UIElement.GotFocusEvent,
            (s, _) => ((CodeEditor)s).FokusGeaendert(), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(CodeEditor), UIElement.LostFocusEvent,
            (s, _) => ((CodeEditor)s).FokusGeaendert(), false);
    }

    /// <summary>
    /// Erstellt einen leeren Editor.
    /// </summary>
    public CodeEditor()
    {
        EigeneRichtung();

        _dokument = new CodeDokument(null);
        _dokument.Geaendert += DokumentGeaendert;
        _hervorhebung.Setze(null, 1);

        BorderThickness = new Thickness(1);
    }

    /// <summary>Verhindert Änderungen durch den Benutzer.</summary>
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>Fügt Leerzeichen statt Tabulatoren ein.</summary>
    public bool InsertSpaces
    {
        get => GetValue(InsertSpacesProperty);
        set => SetValue(InsertSpacesProperty, value);
    }

    /// <summary>Überschreibt beim Tippen die Zeichen statt sie einzufügen.</summary>
    public bool IsOverwriteMode
    {
        get => GetValue(IsOverwriteModeProperty);
        set => SetValue(IsOverwriteModeProperty, value);
    }

    /// <summary>Lässt sich ein Schritt rückgängig machen?</summary>
    public bool CanUndo => !IsReadOnly && _dokument.KannRueckgaengig;

    /// <summary>Lässt sich ein rückgängig gemachter Schritt wiederholen?</summary>
    public bool CanRedo => !IsReadOnly && _dokument.KannWiederholen;

    /// <summary>Macht den letzten Schritt rückgängig.</summary>
    public bool Undo() => Bearbeite(() => _dokument.Rueckgaengig());

    /// <summary>Wiederholt den zuletzt rückgängig gemachten Schritt.</summary>
    public bool Redo() => Bearbeite(() => _dokument.Wiederholen());

    /// <summary>Ersetzt die Auswahl durch den Text; Zeilenumbrüche folgen dem Dokument.</summary>
    public bool ReplaceSelection(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Bearbeite(() => _dokument.Puffer.Ersetze(Angeglichen(text).AsSpan(), AenderungsArt.Einfuegen));
    }

    /// <summary>Kopiert die Auswahl in die Zwischenablage, ohne Auswahl die ganze Zeile.</summary>
    public bool Copy()
    {
        PruefeZugriff();
        if (EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage) return false;

        TextPuffer puffer = _dokument.Puffer;
        var (von, bis) = puffer.HatAuswahl ? (puffer.AuswahlAnfang, puffer.AuswahlEnde) : ZeileBei(puffer.Caret);
        try { return zwischenablage.SchreibeText(puffer.Text.Slice(von, bis - von)); }
        catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { return false; }
    }

    /// <summary>Schneidet die Auswahl aus, ohne Auswahl die ganze Zeile.</summary>
    public bool Cut()
    {
        if (IsReadOnly || !Copy()) return false;

        return Bearbeite(() =>
        {
            TextPuffer puffer = _dokument.Puffer;
            if (!puffer.HatAuswahl)
            {
                var (von, bis) = ZeileBei(puffer.Caret);
                puffer.Waehle(von, bis);
            }
            return puffer.Ersetze(ReadOnlySpan<char>.Empty, AenderungsArt.Einfuegen);
        });
    }

    /// <summary>Fügt den Text der Zwischenablage an der Auswahl ein.</summary>
    public bool Paste()
    {
        PruefeZugriff();
        if (IsReadOnly || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage) return false;

        string? text;
        try { text = zwischenablage.LeseText(); }
        catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { return false; }
        return text is not null && ReplaceSelection(text);
    }

    // Gleicht die Zeilenumbrüche eines Textes an die des Dokuments an.
    private string Angeglichen(string text)
    {
        if (text.IndexOfAny(['\r', '\n']) < 0) return text;

        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Replace("\n", _dokument.Zeilenende, StringComparison.Ordinal);
    }

    // Führt eine Änderung als Schritt aus und bringt danach Cursor und Hilfen nach.
    private bool Bearbeite(Func<bool> aenderung)
    {
        PruefeZugriff();
        if (IsReadOnly) return false;

        UebernimmKomposition();
        TextPuffer puffer = _dokument.Puffer;
        int anker = puffer.Anker, caret = puffer.Caret;
        if (!aenderung()) return false;

        NachAenderung(anker, caret);
        return true;
    }

    private void NachAenderung(int altA, int altC)
    {
        TextPuffer puffer = _dokument.Puffer;
        _wunschX = double.NaN;
        _blinkStart = -1L;
        FordereTakt();
        _ansicht?.CaretGeaendert();
        BringeCaretInsBild();
        MeldeTexteingabe();
        HilfenNachfuehren();
        // Eine Änderung, die nicht vom Block selbst kommt, beendet ihn.
        if (!_blockSetzt && _block is not null)
        {
            _block = null;
            _ansicht?.CaretGeaendert();
        }
        if (puffer.Anker != altA || puffer.Caret != altC)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Zeichen(TextInputEventArgs e)
    {
        if (e.Handled || IsReadOnly || AusLeiste(e)) return;

        e.Handled = true;
        Span<char> zeichen = stackalloc char[2];
        string text = new(zeichen[..e.Zeichen.EncodeToUtf16(zeichen)]);
        if (_block is not null)
        {
            BlockErsetze(_ => text);
            return;
        }

        if (Bearbeite(() =>
            {
                TextPuffer p = _dokument.Puffer;
                // Im Überschreibmodus ersetzt das Zeichen das folgende, nicht aber das Zeilenende.
                if (IsOverwriteMode && !p.HatAuswahl && p.Caret < _dokument.ZeilenEnde(_dokument.ZeileVon(p.Caret)))
                    p.Waehle(p.Caret, p.NaechsteGrenze(p.Caret));
                return p.Ersetze(text.AsSpan(), AenderungsArt.Tippen);
            }))
            NachZeichen(text);
    }

    private void Bearbeitungstaste(KeyEventArgs e)
    {
        if (e.Handled || (e.Modifikatoren & ModifierKeys.Alt) != 0 || AusLeiste(e)) return;

        bool strg = (e.Modifikatoren & ModifierKeys.Control) != 0;
        bool umschalt = (e.Modifikatoren & ModifierKeys.Shift) != 0;
        TextPuffer p = _dokument.Puffer;
        bool behandelt = true;
        switch (e.Key)
        {
            case Key.C or Key.Insert when strg && !umschalt:
                Copy();
                break;
            case Key.Insert when !strg && umschalt:
                Paste();
                break;
            case Key.Insert when !strg:
                Umschalten();
                break;
            case Key.X when strg && !umschalt:
            case Key.Delete when !strg && umschalt:
                Cut();
                break;
            case Key.V when strg && !umschalt:
                Paste();
                break;
            case Key.Z when strg && !umschalt:
                Undo();
                break;
            case Key.Z when strg:
            case Key.Y when strg && !umschalt:
                Redo();
                break;
            case Key.Back when !umschalt:
                Bearbeite(() => p.LoescheRueckwaerts(strg));
                break;
            case Key.Delete when !(strg && umschalt):
                Bearbeite(() => p.LoescheVorwaerts(strg));
                break;
            case Key.Enter when !strg:
                NeueZeile();
                break;
            case Key.Tab when !strg:
                Einruecken(umschalt);
                break;
            default:
                behandelt = false;
                break;
        }
        if (behandelt) e.Handled = true;
    }

    private bool Umschalten()
    {
        IsOverwriteMode = !IsOverwriteMode;
        return true;
    }

    // Neue Zeile mit dem Einzug der aktuellen; Leerraum hinter der Auswahl fällt weg.
    private bool NeueZeile() => Bearbeite(() =>
    {
        TextPuffer p = _dokument.Puffer;
        int zeile = _dokument.ZeileVon(p.AuswahlAnfang);
        int anfang = _dokument.ZeilenAnfang(zeile);
        ReadOnlySpan<char> text = _dokument.Zeile(zeile);
        int einzug = 0, grenze = Math.Min(text.Length, p.AuswahlAnfang - anfang);
        while (einzug < grenze && text[einzug] is '\t' or ' ') einzug++;

        string einfuegen = _dokument.Zeilenende + text[..einzug].ToString();
        int ende = p.AuswahlEnde, zeilenEnde = _dokument.ZeilenEnde(_dokument.ZeileVon(ende));
        while (ende < zeilenEnde && p.Text[ende] is '\t' or ' ') ende++;
        p.Waehle(p.AuswahlAnfang, ende);
        return p.Ersetze(einfuegen.AsSpan(), AenderungsArt.Einfuegen);
    });

    // Tab und Umschalt+Tab: rückt die Zeilen der Auswahl ein oder aus; ohne
    // mehrzeilige Auswahl fügt Tab einen Tabulator ein.
    private bool Einruecken(bool aus)
    {
        TextPuffer p = _dokument.Puffer;
        bool block = _dokument.ZeileVon(p.AuswahlAnfang) != _dokument.ZeileVon(p.AuswahlEnde);
        var (erste, letzte) = AuswahlZeilen();
        if (!block && !aus)
        {
            // Mit Leerzeichen bis zum nächsten Tabstopp aufgefüllt.
            string einfuegen = "\t";
            if (InsertSpaces)
            {
                int spalte = _dokument.SichtSpalte(erste, p.AuswahlAnfang - _dokument.ZeilenAnfang(erste), TabSize);
                einfuegen = new string(' ', TabSize - spalte % TabSize);
            }
            return Bearbeite(() => p.Ersetze(einfuegen.AsSpan(), AenderungsArt.Einfuegen));
        }

        int von = _dokument.ZeilenAnfang(erste), bis = _dokument.ZeilenEnde(letzte);
        StringBuilder neu = new();
        int vorCaret = 0;
        for (int z = erste; z <= letzte; z++)
        {
            ReadOnlySpan<char> zeile = _dokument.Zeile(z);
            if (aus)
            {
                // Ein Tabulator oder bis zu TabSize Leerzeichen fallen weg.
                int weg = zeile.Length > 0 && zeile[0] == '\t' ? 1 : 0;
                if (weg == 0)
                    while (weg < TabSize && weg < zeile.Length && zeile[weg] == ' ') weg++;
                neu.Append(zeile[weg..]);
                if (!block) vorCaret = -Math.Min(weg, p.Caret - von);
            }
            else
            {
                if (zeile.Length > 0) neu.Append(InsertSpaces ? new string(' ', TabSize) : "\t");
                neu.Append(zeile);
            }
            if (z < letzte)
            {
                int ende = _dokument.ZeilenEnde(z);
                neu.Append(p.Text.Slice(ende, _dokument.ZeilenAnfang(z + 1) - ende));
            }
        }

        string text = neu.ToString();
        if (text.AsSpan().SequenceEqual(p.Text.Slice(von, bis - von))) return false;

        int caret = p.Caret;
        return Bearbeite(() =>
        {
            _dokument.Ersetze(von, bis, text, AenderungsArt.Einfuegen);
            if (block) p.Waehle(von, von + text.Length);
            else p.Waehle(caret + vorCaret, caret + vorCaret);
            return true;
        });
    }

    private void Komposition(TextCompositionEventArgs e)
    {
        if (e.Handled || IsReadOnly) return;

        e.Handled = true;
        if (_block is not null)
        {
            _block = null;
            _ansicht?.CaretGeaendert();
        }

        TextPuffer p = _dokument.Puffer;
        // Hat sich der Text seither anders geändert, gilt die Komposition als verloren.
        if (_komponiert && p.Version != _kompVersion) _komponiert = false;

        int anker = p.Anker, caret = p.Caret;
        switch (e.Art)
        {
            case KompositionsArt.Beginn:
                UebernimmKomposition();
                Beginne();
                break;
            case KompositionsArt.Aenderung:
                if (!_komponiert) Beginne();
                _kompLaenge = p.ErsetzeOhneProtokoll(_kompAnfang, _kompAnfang + _kompLaenge, e.Text.AsSpan());
                int cursor = _kompAnfang + Math.Min(e.Cursor, _kompLaenge);
                p.Waehle(cursor, cursor);
                _kompVersion = p.Version;
                break;
            case KompositionsArt.Ende:
                if (!_komponiert) Beginne();
                _komponiert = false;
                p.ErsetzeOhneProtokoll(_kompAnfang, _kompAnfang + _kompLaenge, _ersetzt.AsSpan());
                p.Waehle(_kompAnfang, _kompAnfang + _ersetzt.Length);
                _ersetzt = "";
                if (e.Text.Length > 0) p.Ersetze(e.Text.AsSpan(), AenderungsArt.Komposition);
                break;
        }
        NachAenderung(anker, caret);
    }

    // Beginnt eine Komposition über der Auswahl und merkt sich deren Text.
    private void Beginne()
    {
        TextPuffer p = _dokument.Puffer;
        _ersetzt = new string(p.Text.Slice(p.AuswahlAnfang, p.AuswahlEnde - p.AuswahlAnfang));
        (_komponiert, _kompAnfang, _kompLaenge, _kompVersion) = (true, p.AuswahlAnfang, _ersetzt.Length, p.Version);
    }

    // Schließt eine offene Komposition ab: ihr Text geht als ein Schritt in den Verlauf.
    private void UebernimmKomposition()
    {
        if (!_komponiert) return;

        TextPuffer p = _dokument.Puffer;
        _komponiert = false;
        if (p.Version != _kompVersion) return;

        string text = new(p.Text.Slice(_kompAnfang, _kompLaenge));
        p.ErsetzeOhneProtokoll(_kompAnfang, _kompAnfang + _kompLaenge, _ersetzt.AsSpan());
        p.Waehle(_kompAnfang, _kompAnfang + _ersetzt.Length);
        _ersetzt = "";
        if (text.Length > 0) p.Ersetze(text.AsSpan(), AenderungsArt.Komposition);
    }

    // Meldet dem Eingabeverfahren Lage des Cursors und Art der Eingabe.
    private void MeldeTexteingabe()
    {
        if (!IsFocused || _ansicht is null || EingabeVerwaltung.Von(this) is not { } eingabe) return;

        Rect caret = _ansicht.CaretBereich();
        if (!LokalZuWurzel.TryInvert(out var um)) return;

        Point lage = um.Transform(_ansicht.LokalZuWurzel.Transform(new Point(caret.X, caret.Y)));
        eingabe.MeldeTexteingabe(this, !IsReadOnly, new Rect(lage.X, lage.Y, caret.Width, caret.Height),
            IsReadOnly ? Tastaturart.Keine : Tastaturart.Text, Eingabeaktion.Standard, true, false);
    }

    /// <summary>
    /// Das Klammerpaar an der Klammer vor oder hinter dem Cursor; null, wenn dort
    /// keine Klammer steht oder sie keinen Partner hat.
    /// </summary>
    public (int, int)? MatchingBrackets
    {
        get
        {
            int caret = CaretIndex;
            ReadOnlySpan<char> text = _dokument.Puffer.Text;
            foreach (int i in new[] { caret - 1, caret })
            {
                if (i >= 0 && i < text.Length && IstKlammer(text[i]) && ZaehltAlsKlammer(i))
                {
                    int partner = Partner(i);
                    if (partner < 0) return null;
                    return i < partner ? (i, partner) : (partner, i);
                }
            }
            return null;
        }
    }

    private static bool IstKlammer(char c) => c is '(' or ')' or '[' or ']' or '{' or '}';

    // Klammern in Zeichenketten, Zeichen und Kommentaren zählen nicht.
    private bool ZaehltAlsKlammer(int index)
    {
        var (zeile, spalte) = _dokument.Position(index);
        foreach (CodeAbschnitt a in GetLineTokens(zeile))
            if (a.Anfang <= spalte && spalte < a.Anfang + a.Laenge)
                return a.Art is not (CodeArt.Zeichenkette or CodeArt.Zeichen or CodeArt.Kommentar);
        return true;
    }

    // Index der Partnerklammer oder -1.
    private int Partner(int index)
    {
        ReadOnlySpan<char> text = _dokument.Puffer.Text;
        var (auf, zu, schritt) = text[index] switch
        {
            '(' => ('(', ')', 1),
            ')' => ('(', ')', -1),
            '[' => ('[', ']', 1),
            ']' => ('[', ']', -1),
            '{' => ('{', '}', 1),
            _ => ('{', '}', -1),
        };
        int tiefe = 0, zeile = _dokument.ZeileVon(index);
        for (int i = index; i >= 0 && i < text.Length; i += schritt)
        {
            if (Math.Abs(_dokument.ZeileVon(i) - zeile) > KlammerReichweite) return -1;

            if ((text[i] == auf || text[i] == zu) && ZaehltAlsKlammer(i))
            {
                tiefe += text[i] == (schritt > 0 ? auf : zu) ? 1 : -1;
                if (tiefe == 0) return i;
            }
        }
        return -1;
    }

    // Befehle: Suche, Zeilensprung, Diagnosen, Akkorde (Strg+K, Strg+M),
    // Kommentieren, Verdoppeln und Verschieben von Zeilen.
    private void Befehlstaste(KeyEventArgs e)
    {
        if (e.Handled) return;

        ModifierKeys taste = e.Modifikatoren;
        switch (e.Key)
        {
            case Key.F or Key.H when taste == ModifierKeys.Control:
                e.Handled = true;
                OpenFindBar(e.Key == Key.H);
                return;
            case Key.G when taste == ModifierKeys.Control:
                e.Handled = true;
                OpenGoToLine();
                return;
            case Key.F8 when taste is ModifierKeys.None or ModifierKeys.Shift:
                e.Handled = true;
                GoToNextDiagnostic(taste == ModifierKeys.Shift);
                return;
            case Key.F3 when taste is ModifierKeys.None or ModifierKeys.Shift:
                e.Handled = true;
                if (_letzterBegriff.Length > 0) FindNext(_letzterBegriff, _letzteOptionen, taste == ModifierKeys.Shift);
                return;
        }

        // Die übrigen Befehle gelten nur im Text, nicht in Suchleiste oder Zeilensprung.
        if (AusLeiste(e)) return;

        if (_akkord != Key.None)
        {
            Key erste = _akkord;
            _akkord = Key.None;
            if (erste == Key.K && taste == ModifierKeys.Control && e.Key == Key.I)
            {
                e.Handled = true;
                ShowQuickInfo(CaretIndex);
                return;
            }
            if (erste == Key.K && taste == ModifierKeys.Control && e.Key is Key.C or Key.U)
            {
                e.Handled = true;
                Kommentiere(e.Key == Key.C);
                return;
            }
            if (erste == Key.M && taste == ModifierKeys.Control && e.Key is Key.L or Key.M)
            {
                e.Handled = true;
                if (e.Key == Key.M) FalteAmCaret();
                else ToggleAllFolds();
                return;
            }
        }

        switch (e.Key)
        {
            case Key.K or Key.M when taste == ModifierKeys.Control:
                e.Handled = true;
                _akkord = e.Key;
                return;
            case Key.Divide or Key.OemQuestion when taste == ModifierKeys.Control:
                e.Handled = true;
                Kommentiere(null);
                return;
            case Key.D when taste == ModifierKeys.Control:
                e.Handled = true;
                Verdopple();
                return;
            case Key.Up or Key.Down when taste == ModifierKeys.Alt:
                e.Handled = true;
                Verschiebe(e.Key == Key.Up ? -1 : 1);
                return;
        }
    }

    // Erste und letzte Zeile der Auswahl; endet sie am Anfang einer Zeile, zählt diese nicht mit.
    private (int Erste, int Letzte) AuswahlZeilen()
    {
        TextPuffer p = _dokument.Puffer;
        int erste = _dokument.ZeileVon(p.AuswahlAnfang);
        int letzte = _dokument.ZeileVon(p.AuswahlEnde);
        if (letzte > erste && p.AuswahlEnde == _dokument.ZeilenAnfang(letzte)) letzte--;
        return (erste, letzte);
    }

    // Setzt oder entfernt Zeilenkommentare in den Zeilen der Auswahl; null schaltet um.
    private void Kommentiere(bool? setzen)
    {
        if (IsReadOnly || Language is not ICodeKommentar { Zeilenkommentar: { Length: > 0 } kommentar }) return;

        TextPuffer p = _dokument.Puffer;
        bool block = p.HatAuswahl;
        var (erste, letzte) = AuswahlZeilen();

        // Kleinster Einzug der nicht leeren Zeilen und ob sie alle schon kommentiert sind.
        int einzug = int.MaxValue;
        bool alleKommentiert = true;
        for (int z = erste; z <= letzte; z++)
        {
            ReadOnlySpan<char> zeile = _dokument.Zeile(z);
            int i = 0;
            while (i < zeile.Length && zeile[i] is '\t' or ' ') i++;
            if (i == zeile.Length) continue;

            einzug = Math.Min(einzug, i);
            if (!zeile[i..].StartsWith(kommentar.AsSpan())) alleKommentiert = false;
        }
        if (einzug == int.MaxValue) return;

        bool kommentieren = setzen ?? !alleKommentiert;
        int von = _dokument.ZeilenAnfang(erste), bis = _dokument.ZeilenEnde(letzte);
        StringBuilder neu = new();
        int caretVerschub = 0;
        int caretZeile = _dokument.ZeileVon(p.Caret);
        int caretSpalte = p.Caret - _dokument.ZeilenAnfang(caretZeile);
        for (int z = erste; z <= letzte; z++)
        {
            ReadOnlySpan<char> zeile = _dokument.Zeile(z);
            int i = 0;
            while (i < zeile.Length && zeile[i] is '\t' or ' ') i++;
            if (i == zeile.Length)
                neu.Append(zeile);
            else if (kommentieren)
            {
                neu.Append(zeile[..einzug]).Append(kommentar).Append(zeile[einzug..]);
                if (z == caretZeile && caretSpalte >= einzug) caretVerschub = kommentar.Length;
            }
            else if (zeile[i..].StartsWith(kommentar.AsSpan()))
            {
                neu.Append(zeile[..i]).Append(zeile[(i + kommentar.Length)..]);
                if (z == caretZeile && caretSpalte >= i) caretVerschub = -Math.Min(kommentar.Length, caretSpalte - i);
            }
            else
                neu.Append(zeile);

            if (z < letzte)
            {
                int ende = _dokument.ZeilenEnde(z);
                neu.Append(p.Text.Slice(ende, _dokument.ZeilenAnfang(z + 1) - ende));
            }
        }

        string text = neu.ToString();
        if (text.AsSpan().SequenceEqual(p.Text.Slice(von, bis - von))) return;

        int caret = p.Caret;
        Bearbeite(() =>
        {
            _dokument.Ersetze(von, bis, text, AenderungsArt.Einfuegen);
            if (block) p.Waehle(von, von + text.Length);
            else p.Waehle(caret + caretVerschub, caret + caretVerschub);
            return true;
        });
    }

    // Verdoppelt die Auswahl oder, ohne Auswahl, die Zeile des Cursors.
    private void Verdopple()
    {
        if (IsReadOnly) return;

        TextPuffer p = _dokument.Puffer;
        if (p.HatAuswahl)
        {
            int bis = p.AuswahlEnde;
            string kopie = new(p.Text.Slice(p.AuswahlAnfang, bis - p.AuswahlAnfang));
            Bearbeite(() =>
            {
                _dokument.Ersetze(bis, bis, kopie, AenderungsArt.Einfuegen);
                p.Waehle(bis, bis + kopie.Length);
                return true;
            });
            return;
        }

        int zeile = _dokument.ZeileVon(p.Caret);
        int spalte = p.Caret - _dokument.ZeilenAnfang(zeile);
        int ende = _dokument.ZeilenEnde(zeile);
        string einfuegen = _dokument.Zeilenende + new string(_dokument.Zeile(zeile));
        Bearbeite(() =>
        {
            _dokument.Ersetze(ende, ende, einfuegen, AenderungsArt.Einfuegen);
            int caret = _dokument.ZeilenAnfang(zeile + 1) + spalte;
            p.Waehle(caret, caret);
            return true;
        });
    }

    // Verschiebt die Zeilen der Auswahl um eine Zeile nach oben (-1) oder unten (1).
    private void Verschiebe(int richtung)
    {
        if (IsReadOnly) return;

        TextPuffer p = _dokument.Puffer;
        var (erste, letzte) = AuswahlZeilen();
        if (richtung < 0 && erste == 0 || richtung > 0 && letzte >= _dokument.ZeilenAnzahl - 1) return;

        int von = _dokument.ZeilenAnfang(richtung < 0 ? erste - 1 : erste);
        int bis = _dokument.ZeilenEnde(richtung < 0 ? letzte : letzte + 1);
        List<string> zeilen = Enumerable.Range(erste, letzte - erste + 1).Select(z => new string(_dokument.Zeile(z))).ToList();
        string nachbar = new(_dokument.Zeile(richtung < 0 ? erste - 1 : letzte + 1));
        List<string> neu = richtung < 0 ? [.. zeilen, nachbar] : [nachbar, .. zeilen];
        string text = string.Join(_dokument.Zeilenende, neu);
        int ankerAbstand = p.Anker - _dokument.ZeilenAnfang(erste);
        int caretAbstand = p.Caret - _dokument.ZeilenAnfang(erste);
        Bearbeite(() =>
        {
            _dokument.Ersetze(von, bis, text, AenderungsArt.Einfuegen);
            int anfang = _dokument.ZeilenAnfang(erste + richtung);
            p.Waehle(anfang + ankerAbstand, anfang + caretAbstand);
            return true;
        });
    }

    /// <summary>Lage des Cursors im Text.</summary>
    public int CaretIndex
    {
        get => _dokument.Puffer.Caret;
        set => Waehle(value, value);
    }

    /// <summary>Anfang der Auswahl.</summary>
    public int SelectionStart => _dokument.Puffer.AuswahlAnfang;

    /// <summary>Länge der Auswahl.</summary>
    public int SelectionLength => _dokument.Puffer.AuswahlEnde - _dokument.Puffer.AuswahlAnfang;

    /// <summary>Ausgewählter Text; bei einer Blockauswahl die Blockzeilen.</summary>
    public string SelectedText =>
        _block is null ? new string(_dokument.Puffer.Text.Slice(SelectionStart, SelectionLength)) : BlockText();

    /// <summary>Zeile des Cursors (0-basiert).</summary>
    public int CaretLine => _dokument.Position(CaretIndex).Item1;

    /// <summary>Spalte des Cursors (0-basiert).</summary>
    public int CaretColumn => _dokument.Position(CaretIndex).Item2;

    /// <summary>Ist der blinkende Cursor gerade zu sehen?</summary>
    public bool CaretSichtbar => _ansicht?.CaretSichtbar ?? false;

    /// <summary>Wird ausgelöst, wenn sich Cursor oder Auswahl ändern.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Wählt einen Bereich aus; zu große Werte werden auf den Text begrenzt.</summary>
    public void Select(int anfang, int laenge)
    {
        anfang = Math.Clamp(anfang, 0, _dokument.Laenge);
        Waehle(anfang, (int)Math.Clamp((long)anfang + laenge, anfang, _dokument.Laenge));
    }

    /// <summary>Wählt den ganzen Text aus.</summary>
    public void SelectAll() => Waehle(0, _dokument.Laenge);

    private void Waehle(int anker, int caret, bool insBild = true)
    {
        PruefeZugriff();
        UebernimmKomposition();
        if (!_blockSetzt) _block = null;

        TextPuffer p = _dokument.Puffer;
        int altAnker = p.Anker, altCaret = p.Caret;
        p.Waehle(Math.Clamp(anker, 0, p.Laenge), Math.Clamp(caret, 0, p.Laenge));
        KlappeAufUm(p.Caret);
        _blinkStart = -1L;
        FordereTakt();
        _ansicht?.CaretGeaendert();
        if (insBild) BringeCaretInsBild();
        MeldeTexteingabe();
        HilfenNachfuehren();
        if (p.Anker != altAnker || p.Caret != altCaret)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rollt, bis der Cursor im Bild steht.</summary>
    public void BringeCaretInsBild()
    {
        if (_ansicht is null) return;

        var (zeile, spalte) = _dokument.Position(CaretIndex);
        _ansicht.BringeInsBild(zeile, spalte);
    }

    // Bewegung des Cursors mit Pfeilen, Bild-, Pos1- und Ende-Taste; Umschalt erweitert die Auswahl.
    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled || AusLeiste(e)) return;

        TextPuffer p = _dokument.Puffer;
        bool umschalt = (e.Modifikatoren & ModifierKeys.Shift) != 0;
        bool strg = (e.Modifikatoren & ModifierKeys.Control) != 0;
        if ((e.Modifikatoren & ~(ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;

        int caret = p.Caret;
        int ziel;
        bool vergisstSpalte = true;
        switch (e.Key)
        {
            case Key.Left:
                ziel = !umschalt && p.HatAuswahl ? p.AuswahlAnfang : strg ? p.VorigesWort(caret) : p.VorigeGrenze(caret);
                break;
            case Key.Right:
                ziel = !umschalt && p.HatAuswahl ? p.AuswahlEnde : strg ? p.NaechstesWort(caret) : p.NaechsteGrenze(caret);
                break;
            case Key.Up or Key.Down when !strg:
                ziel = Senkrecht(e.Key == Key.Up ? -1 : 1);
                vergisstSpalte = false;
                break;
            case Key.PageUp or Key.PageDown when !strg:
                ziel = Senkrecht((e.Key == Key.PageUp ? -1 : 1) * Math.Max(1, LastVisibleLine - FirstVisibleLine));
                vergisstSpalte = false;
                break;
            case Key.Home:
                ziel = strg ? 0 : KlugerAnfang(caret);
                break;
            case Key.End:
                ziel = strg ? _dokument.Laenge : _dokument.ZeilenEnde(_dokument.ZeileVon(caret));
                break;
            case Key.A when strg && !umschalt:
                e.Handled = true;
                SelectAll();
                return;
            default:
                return;
        }

        e.Handled = true;
        // Nur senkrechte Bewegungen behalten die gewünschte Spalte.
        if (vergisstSpalte) _wunschX = double.NaN;
        if (e.Key is Key.Left or Key.Right) ziel = UeberspringeVerborgenes(ziel, e.Key == Key.Right);
        Waehle(umschalt ? p.Anker : ziel, ziel);
    }

    // Pos1 springt erst an den Einzug, von dort an den Zeilenanfang.
    private int KlugerAnfang(int caret)
    {
        int zeile = _dokument.ZeileVon(caret);
        int anfang = _dokument.ZeilenAnfang(zeile);
        ReadOnlySpan<char> text = _dokument.Zeile(zeile);
        int einzug = 0;
        while (einzug < text.Length && text[einzug] is '\t' or ' ') einzug++;
        return caret != anfang + einzug ? anfang + einzug : anfang;
    }

    // Ziel einer senkrechten Bewegung um sichtbare Zeilen, an der gemerkten waagerechten Lage.
    private int Senkrecht(int zeilen)
    {
        var (zeile, spalte) = _dokument.Position(CaretIndex);
        CodeVerborgen v = Verborgen;
        int reihe = v.ReiheVon(zeile) + zeilen;
        if (reihe < 0) return 0;
        if (reihe >= v.Reihen(_dokument.ZeilenAnzahl)) return _dokument.Laenge;

        int ziel = v.ZeileVon(reihe);
        if (_ansicht is null) return _dokument.Index(ziel, spalte);

        if (double.IsNaN(_wunschX)) _wunschX = _ansicht.Satz(zeile).CaretX(spalte);
        return _dokument.Index(ziel, _ansicht.Satz(ziel).SpalteBei(_wunschX));
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _ansicht is null) return;

        e.Handled = true;
        Focus();
        Point lage = e.PositionIn(_ansicht);
        int faltung = _ansicht.FaltmarkeBei(lage);
        if (faltung >= 0)
        {
            SetzeFaltung(faltung, !IsFolded(faltung));
            return;
        }

        // Mit Alt zieht der Zeiger eine Blockauswahl auf.
        if ((e.Modifikatoren & ModifierKeys.Alt) != 0)
        {
            BlockZugBeginnt(lage);
            if (CapturePointer(e.ZeigerId)) _zeiger = e.ZeigerId;
            return;
        }

        // Doppel- und Dreifachklick: innerhalb von 500 ms und 4 Punkten um den letzten Klick.
        Point punkt = e.Position;
        bool nah = Math.Abs(punkt.X - _letzteKlickLage.X) <= 4 && Math.Abs(punkt.Y - _letzteKlickLage.Y) <= 4;
        long abstand = e.Zeit - _letzterKlick;
        _klicks = abstand >= 0 && abstand <= 500 && nah ? _klicks + 1 : 1;
        (_letzterKlick, _letzteKlickLage) = (e.Zeit, punkt);

        var (index, imRand) = _ansicht.IndexBei(lage);
        _wunschX = double.NaN;
        _wortweise = _klicks == 2;
        _zeilenweise = _klicks >= 3 || imRand;
        if (_zeilenweise)
        {
            var (von, bis) = ZeileBei(index);
            _zugAnker = von;
            Waehle(von, bis);
        }
        else if (_wortweise)
        {
            var (von, bis) = _dokument.Puffer.WortBei(index);
            _zugAnker = von;
            Waehle(von, bis);
        }
        else
            Waehle((e.Modifikatoren & ModifierKeys.Shift) != 0 ? _dokument.Puffer.Anker : index, index);

        if (CapturePointer(e.ZeigerId)) _zeiger = e.ZeigerId;
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || _ansicht is null) return;

        e.Handled = true;
        if (_blockZug)
        {
            BlockZug(e.PositionIn(_ansicht));
            return;
        }

        int index = _ansicht.IndexBei(e.PositionIn(_ansicht)).Item1;
        if (!_wortweise && !_zeilenweise)
        {
            Waehle(_dokument.Puffer.Anker, index);
            return;
        }

        // Wort- oder zeilenweise: die Auswahl umfasst das Stück am Anker und das unter dem Zeiger ganz.
        var (von, bis) = _zeilenweise ? ZeileBei(index) : _dokument.Puffer.WortBei(index);
        var (ankerVon, ankerBis) = _zeilenweise ? ZeileBei(_zugAnker) : _dokument.Puffer.WortBei(_zugAnker);
        Waehle(index < _zugAnker ? ankerBis : ankerVon, index < _zugAnker ? von : bis);
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId) return;

        e.Handled = true;
        _zeiger = null;
        _blockZug = false;
        ReleasePointerCapture(e.ZeigerId);
    }

    // Die Zeile am Index samt ihrem Zeilenumbruch.
    private (int Von, int Bis) ZeileBei(int index)
    {
        int zeile = _dokument.ZeileVon(index);
        return (_dokument.ZeilenAnfang(zeile),
            zeile + 1 < _dokument.ZeilenAnzahl ? _dokument.ZeilenAnfang(zeile + 1) : _dokument.Laenge);
    }

    private void FokusGeaendert()
    {
        _blinkStart = -1L;
        _ansicht?.SetzeCaretSichtbar(IsFocused);
        FordereTakt();
        if (IsFocused)
        {
            MeldeTexteingabe();
            return;
        }

        // Wandert der Fokus in die Vorschlagsliste, bleibt sie offen.
        if (!FokusInListe()) CloseCompletion();
        CloseParameterHelp();
        UebernimmKomposition();
        EingabeVerwaltung.Von(this)?.BeendeTexteingabe(this);
    }

    private void FordereTakt()
    {
        _takt ??= new CodeEditor.Taktgeber(this);
        if (IsFocused) EingabeVerwaltung.Von(this)?.MeldeAnimation(_takt);
    }

    // Der Cursor blinkt alle 530 ms; nach 5 s oder bei einer Auswahl steht er still.
    private bool Schritt(long zeit)
    {
        if (_ansicht is null) return false;

        if (!IsFocused)
        {
            _ansicht.SetzeCaretSichtbar(false);
            return false;
        }

        if (_blinkStart < 0) _blinkStart = zeit;
        long vergangen = zeit - _blinkStart;
        bool ruhig = vergangen >= 5000 || _dokument.Puffer.HatAuswahl;
        _ansicht.SetzeCaretSichtbar(ruhig || vergangen / 530 % 2 == 0);
        return !ruhig;
    }

    /// <summary>
    /// Geladenes Dokument. Beim Wechsel wandern Auswahl und Rückgängigverlauf
    /// zum neuen Dokument; der Editor muss nicht neu aufgebaut werden.
    /// </summary>
    public CodeDokument Document
    {
        get => _dokument;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            PruefeZugriff();
            if (ReferenceEquals(value, _dokument)) return;

            _dokument.Geaendert -= DokumentGeaendert;
            _dokument = value;
            _dokument.Geaendert += DokumentGeaendert;
            _hervorhebung.Setze(Language, _dokument.ZeilenAnzahl);
            DarstellungGeaendert();
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Darzustellender Text.</summary>
    public string Text
    {
        get => _dokument.Text;
        set => _dokument.Text = value ?? "";
    }

    /// <summary>Wird nach jeder Textänderung ausgelöst.</summary>
    public event EventHandler? TextChanged;

    /// <summary>
    /// Sprache für Hervorhebung, automatische Vorschläge und Funktionshilfe.
    /// </summary>
    public ICodeSprache? Language
    {
        get => GetValue(LanguageProperty);
        set => SetValue(LanguageProperty, value);
    }

    /// <summary>Hervorhebung der Zeilen, die der Editor gerade anzeigt.</summary>
    internal CodeHervorhebung Hervorhebung => _hervorhebung;

    /// <summary>
    /// Abschnitte einer Zeile, von ihrem Anfang an geordnet. Eine Zeilennummer
    /// außerhalb des Textes wird auf den gültigen Bereich begrenzt.
    /// </summary>
    public IReadOnlyList<CodeAbschnitt> GetLineTokens(int zeile)
    {
        List<CodeAbschnitt> abschnitte = new();
        _hervorhebung.Abschnitte(_dokument, Math.Clamp(zeile, 0, _dokument.ZeilenAnzahl - 1), abschnitte);
        return abschnitte;
    }

    /// <summary>Größe eines Tabulators in Leerzeichen (1 bis 16).</summary>
    public int TabSize
    {
        get => GetValue(TabSizeProperty);
        set => SetValue(TabSizeProperty, value);
    }

    /// <summary>Zeigt die Zeilennummern an.</summary>
    public bool ShowLineNumbers
    {
        get => GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    /// <summary>Höhe einer Textzeile.</summary>
    public double LineHeight => _ansicht?.ZeilenHoehe ?? 0;

    /// <summary>Breite des Zeilennummern-Rands in dp.</summary>
    public double GutterWidth => _ansicht?.AktuelleRandbreite() ?? 0;

    /// <summary>Gesamthöhe des Inhalts.</summary>
    public double ExtentHeight => _ansicht?.ExtentSize.Height ?? 0;

    /// <summary>Erste im Bild sichtbare Zeile (0-basiert).</summary>
    public int FirstVisibleLine => _ansicht?.ErsteSichtbare ?? 0;

    /// <summary>Letzte im Bild sichtbare Zeile (0-basiert).</summary>
    public int LastVisibleLine => _ansicht?.LetzteSichtbare ?? 0;

    /// <summary>Anzahl der derzeit erzeugten Zeilenfelder.</summary>
    public int GesetzteZeilen => _ansicht?.Gesetzt ?? 0;

    /// <summary>Standardgestaltung.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<CodeEditor>((editor, k) =>
        {
            CodeAnsicht ansicht = k.Teil("PART_Ansicht", new CodeAnsicht(editor));
            ScrollViewer bildlauf = k.Teil("PART_Bildlauf",
                new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                   VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                   Content = ansicht });
            Border rahmen = new() { Child = bildlauf };
            k.Binde(rahmen, Border.BackgroundProperty,
                c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche), null, [Control.BackgroundProperty]);
            k.Binde(rahmen, Border.BorderBrushProperty,
                c => c.BorderBrush ?? c.FindResource<Brush>(ThemeFarben.Rand), null, [Control.BorderBrushProperty]);
            k.Binde(rahmen, Border.BorderThicknessProperty,
                c => c.BorderThickness, null, [Control.BorderThicknessProperty]);
            CodeSuchleiste suchleiste = k.Teil("PART_Suchleiste",
                new CodeSuchleiste(editor) { Visibility = Visibility.Collapsed });
            CodeZeilensprung sprung = k.Teil("PART_Zeilensprung",
                new CodeZeilensprung(editor) { Visibility = Visibility.Collapsed });
            var (vorschlagPopup, hilfePopup) = Hilfsfenster(editor, k);
            return new Grid
            {
                Children =
                {
                    rahmen,
                    suchleiste,
                    sprung,
                    vorschlagPopup,
                    hilfePopup,
                    Kurzinfo(k)
                }
            };
        });

    protected override AutomationPeer? OnCreateAutomationPeer() =>
        new CodeEditorAutomationPeer(this);

    /// <summary>
    /// Rechteck des Zeichens unter einem Index, bezogen auf den Editor.
    /// </summary>
    internal Rect ZeichenRechteck(int index)
    {
        if (_ansicht is null || !LokalZuWurzel.TryInvert(out var um)) return default;

        var (zeile, spalte) = _dokument.Position(Math.Clamp(index, 0, _dokument.Laenge));
        if (Verborgen.IstVerborgen(zeile)) return default;
        double x = _ansicht.ZeichenX(zeile, spalte);
        double x1 = _ansicht.ZeichenX(zeile, Math.Min(spalte + 1, _dokument.ZeilenLaenge(zeile)));
        double y = _ansicht.ZeilenY(zeile) - _ansicht.Offset.Y;
        Point links = um.Transform(_ansicht.LokalZuWurzel.Transform(new Point(x, y)));
        Point rechts = um.Transform(_ansicht.LokalZuWurzel.Transform(new Point(Math.Max(x1, x), y + _ansicht.ZeilenHoehe)));
        return new Rect(links.X, links.Y, rechts.X - links.X, rechts.Y - links.Y);
    }


    protected override void OnApplyTemplate()
    {
        _ansicht = GetTemplateChild<CodeAnsicht>("PART_Ansicht");
        _bildlauf = GetTemplateChild<ScrollViewer>("PART_Bildlauf");
        _suchleiste = GetTemplateChild<CodeSuchleiste>("PART_Suchleiste");
        _sprung = GetTemplateChild<CodeZeilensprung>("PART_Zeilensprung");
        HilfsfensterAnwenden();
        KurzinfoAnwenden();
    }
    // Suchleiste und Zeilensprung sind Teile der Standardgestaltung; ein
    // Ersatz, der sie weglässt, verliert schlicht diese Fenster.
    private CodeSuchleiste? _suchleiste;

    private CodeZeilensprung? _sprung;

    /// <summary>Die Suchleiste, sofern die Gestaltung sie hat.</summary>
    public CodeSuchleiste? FindBar => _suchleiste;

    /// <summary>Ist die Suchleiste gerade zu sehen?</summary>
    public bool IsFindBarOpen => _suchleiste is { Visibility: Visibility.Visible };

    /// <summary>Ist das Feld für die Zeilennummer gerade zu sehen?</summary>
    public bool IsGoToLineOpen => _sprung is { Visibility: Visibility.Visible };

    /// <summary>
    /// Zeigt die Suchleiste; eine einzeilige Auswahl wird zum Suchbegriff.
    /// <paramref name="ersetzen"/> klappt zugleich das Feld zum Ersetzen auf.
    /// </summary>
    public void OpenFindBar(bool ersetzen = false)
    {
        PruefeZugriff();
        if (_suchleiste is null) return;

        CloseGoToLine(fokus: false);

        string? auswahl = SelectionLength > 0 && !SelectedText.AsSpan().ContainsAny('\r', '\n')
            ? SelectedText : null;
        _suchleiste.Visibility = Visibility.Visible;
        _suchleiste.Oeffne(ersetzen, auswahl);
    }

    /// <summary>Schließt die Suchleiste.</summary>
    public void CloseFindBar()
    {
        if (_suchleiste is null || _suchleiste.Visibility != Visibility.Visible) return;

        _suchleiste.Visibility = Visibility.Collapsed;
        TrefferGeaendert();
    }

    /// <summary>Zeigt das Feld für die Zeilennummer.</summary>
    public void OpenGoToLine()
    {
        PruefeZugriff();
        if (_sprung is null) return;

        CloseFindBar();
        _sprung.Visibility = Visibility.Visible;
        _sprung.Oeffne();
    }

    /// <summary>Schließt das Feld für die Zeilennummer.</summary>
    public void CloseGoToLine() => CloseGoToLine(fokus: true);

    private void CloseGoToLine(bool fokus)
    {
        if (_sprung is null || _sprung.Visibility != Visibility.Visible) return;

        _sprung.Visibility = Visibility.Collapsed;
        if (fokus) Focus();
    }

    /// <summary>Zeichnet die Trefferumrandung neu, nachdem sich Suchtext oder Optionen geändert haben.</summary>
    internal void TrefferGeaendert() => _ansicht?.InvalidateVisual();

    /// <summary>Stammt das Ereignis aus der Suchleiste oder dem Zeilensprung?</summary>
    private bool AusLeiste(RoutedEventArgs e)
    {
        for (Visual? v = e.Source as Visual; v is not null && !ReferenceEquals(v, this); v = v.VisualParent)
            if (ReferenceEquals(v, _suchleiste) || ReferenceEquals(v, _sprung)) return true;
        return false;
    }

    /// <summary>Rollt so, dass die Zeile am oberen Rand des Bildes beginnt.</summary>
    public void ScrollToLine(int zeile)
    {
        PruefeZugriff();
        if (_ansicht is not { } a) return;

        a.Offset = a.Offset with { Y = a.ZeilenY(Math.Clamp(zeile, 0, _dokument.ZeilenAnzahl - 1)) };
    }

    /// <summary>
    /// Waagerechte Lage einer Spalte in einer Zeile; ohne Ansicht 0.
    /// </summary>
    public double GetCharacterX(int zeile, int spalte) => _ansicht?.ZeichenX(zeile, spalte) ?? 0;

    private ICodeSprache? _bereicheSprache;

    private void SpracheGeaendert()
    {
        _hervorhebung.Setze(Language, _dokument.ZeilenAnzahl);
        CloseCompletion();
        CloseParameterHelp();
        DarstellungGeaendert();
    }

    private void DokumentGeaendert(object? sender, CodeAenderung a)
    {
        _hervorhebung.Geaendert(_dokument, a);
        // Zugeklappte Zeilen und Diagnosen wandern mit dem Text.
        VerschiebeFaltung(a);
        VerschiebeDiagnosen(a);

        _ansicht?.Geaendert(a);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DarstellungGeaendert() => _ansicht?.AllesNeu();

    private static readonly Dictionary<uint, SolidColorBrush> Farben = new();

    // Ein Pinsel je Farbwert, geteilt von allen Editoren.
    internal static SolidColorBrush Farbe(uint argb)
    {
        lock (Farben)
        {
            if (!Farben.TryGetValue(argb, out SolidColorBrush? brush))
                Farben[argb] = brush =
                    new SolidColorBrush(Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            return brush;
        }
    }

    /// <summary>Bekannte Festbreitenschriften in der Vorzugsreihenfolge für Quelltext.</summary>
    public static IReadOnlyList<string> Festbreitenschriften { get; } =
    [
        "Cascadia Mono",
        "Consolas",
        "SF Mono",
        "Menlo",
        "JetBrains Mono",
        "DejaVu Sans Mono",
        "Noto Sans Mono",
        "Liberation Mono",
        "Courier New",
    ];

    // Schrift des Quelltextes: die gesetzte Familie, sonst die erste vorhandene Festbreitenschrift.
    internal Schrift CodeSchrift()
    {
        string gewaehlt = GetValue(TextElement.FontFamilyProperty);
        if (!string.IsNullOrEmpty(gewaehlt))
            return TextElement.LoeseSchrift(this, gewaehlt, GetValue(TextElement.FontWeightProperty), FontStyle.Normal);

        Schriftbibliothek aus = TextElement.WirksameBibliothek(this);
        foreach (string familie in Festbreitenschriften)
        {
            Schrift? s = aus.Finde(familie, GetValue(TextElement.FontWeightProperty), 5, false);
            if (s is not null) return s;
        }
        return TextElement.LoeseSchrift(this, "monospace", GetValue(TextElement.FontWeightProperty), FontStyle.Normal);
    }

    /// <summary>Höchstzahl angenommener Diagnosen.</summary>
    public const int MaxDiagnosen = 10000;

    /// <summary>Verweildauer des Zeigers in ms, bevor die Kurzinfo erscheint.</summary>
    public const int KurzinfoVerzoegerung = 400;

    private readonly List<CodeDiagnose> _diagnosen = new();

    /// <summary>
    /// Von einem Dienst gemeldete Diagnosen, nach Lage geordnet und auf den Text
    /// begrenzt. Ein neuer Wert ersetzt alle bisherigen.
    /// </summary>
    public IReadOnlyList<CodeDiagnose> Diagnostics
    {
        get => _diagnosen;
        set
        {
            PruefeZugriff();
            _diagnosen.Clear();
            int laenge = _dokument.Laenge;
            foreach (var entwurf in value ?? Array.Empty<CodeDiagnose>())
            {
                if (_diagnosen.Count >= MaxDiagnosen) break;

                int anfang = Math.Clamp(entwurf.Anfang, 0, laenge);
                int ende = (int)Math.Clamp((long)entwurf.Anfang + Math.Max(0, entwurf.Laenge), anfang, laenge);
                _diagnosen.Add(entwurf with
                {
                    Anfang = anfang,
                    Laenge = ende - anfang,
                    Meldung = entwurf.Meldung ?? "",
                });
            }
            _diagnosen.Sort((a, b) => a.Anfang.CompareTo(b.Anfang));

            CloseQuickInfo();
            _ansicht?.InvalidateVisual();
        }
    }

    /// <summary>
    /// Diagnosen, die das Zeichen an diesem Index abdecken.
    /// </summary>
    public IReadOnlyList<CodeDiagnose> GetDiagnosticsAt(int index)
    {
        List<CodeDiagnose> treffer = new();
        foreach (CodeDiagnose d in _diagnosen)
        {
            if (d.Anfang > index) break;

            // Eine leere Diagnose gilt an ihrem Anfang.
            if (index < d.Anfang + d.Laenge || d.Laenge == 0 && index == d.Anfang)
                treffer.Add(d);
        }
        return treffer;
    }

    private Popup? _kurzinfo;
    private TextBlock? _kurzinfoText;

    /// <summary>Ist die Kurzinfo gerade offen?</summary>
    public bool IsQuickInfoOpen => _kurzinfo is { IsOpen: true };

    /// <summary>Meldungen in der Kurzinfo, solange die offen steht.</summary>
    public string? QuickInfoText => IsQuickInfoOpen ? _kurzinfoText?.Text : null;

    /// <summary>
    /// Zeigt die Diagnosen am Zeichen unter einem Index in einer Kurzinfo an, die
    /// schwersten zuerst. Liegt dort keine Meldung, schließt die Kurzinfo sich.
    /// </summary>
    public void ShowQuickInfo(int index)
    {
        PruefeZugriff();
        IReadOnlyList<CodeDiagnose> treffer = GetDiagnosticsAt(index);
        if (treffer.Count == 0 || _kurzinfo is null || _kurzinfoText is null)
        {
            CloseQuickInfo();
            return;
        }

        _kurzinfoText.Text = string.Join("\n", treffer.OrderByDescending(d => d.Schwere).Select(d => d.Meldung));
        _kurzinfoIndex = treffer[0].Anfang;
        _kurzinfo.IsOpen = true;
        Positioniere(_kurzinfo, _kurzinfoIndex, oben: false);
    }

    /// <summary>Schließt eine offene Kurzinfo.</summary>
    public void CloseQuickInfo()
    {
        _kurzinfoVomZeiger = false;
        if (_kurzinfo is null || !_kurzinfo.IsOpen) return;

        _kurzinfo.IsOpen = false;
        _kurzinfoIndex = -1;
    }

    /// <summary>
    /// Springt zur nächsten oder vorigen Diagnose, vom Cursor aus gezählt —
    /// läuft hinter der letzten wieder an den Anfang.
    /// </summary>
    public bool GoToNextDiagnostic(bool rueckwaerts = false)
    {
        PruefeZugriff();
        if (_diagnosen.Count == 0) return false;

        int caret = _dokument.Puffer.AuswahlAnfang;
        CodeDiagnose ziel;
        if (rueckwaerts)
        {
            int i = _diagnosen.FindLastIndex(d => d.Anfang < caret);
            ziel = _diagnosen[i >= 0 ? i : _diagnosen.Count - 1];
        }
        else
        {
            int i = _diagnosen.FindIndex(d => d.Anfang > caret);
            ziel = _diagnosen[i >= 0 ? i : 0];
        }

        Waehle(ziel.Anfang, ziel.Anfang + ziel.Laenge);
        ShowQuickInfo(ziel.Anfang);
        return true;
    }

    private static Popup Kurzinfo(VorlagenKontext k)
    {
        Border rahmen = new()
        {
            Child = k.Teil("PART_KurzinfoText",
                new TextBlock { Margin = new Thickness(6, 3, 6, 3), MaxWidth = 600, TextWrapping = TextWrapping.Wrap }),
            BorderThickness = new Thickness(1)
        };
        k.Binde(rahmen, Border.BackgroundProperty,
            c => c.FindResource<Brush>(ThemeFarben.Flaeche), null, [Control.BackgroundProperty]);
        k.Binde(rahmen, Border.BorderBrushProperty,
            c => c.FindResource<Brush>(ThemeFarben.Rand), null, [Control.BorderBrushProperty]);
        return k.Teil("PART_Kurzinfo", new Popup
        {
            Placement = PlacementMode.Absolute,
            Child = rahmen,
            IsHitTestVisible = false
        });
    }

    private void KurzinfoAnwenden()
    {
        _kurzinfo = GetTemplateChild<Popup>("PART_Kurzinfo");
        _kurzinfoText = GetTemplateChild<TextBlock>("PART_KurzinfoText");
    }

    private void VerschiebeDiagnosen(CodeAenderung a)
    {
        if (_diagnosen.Count == 0) return;

        // Diagnosen vor der Änderung bleiben, dahinter wandern sie mit; eine, die am
        // Anfang der Änderung endet, wächst nicht mit.
        int ende = a.Von + a.AltLaenge, delta = a.NeuLaenge - a.AltLaenge;
        for (int i = 0; i < _diagnosen.Count; i++)
        {
            CodeDiagnose d = _diagnosen[i];
            int von = d.Anfang, bis = d.Anfang + d.Laenge;
            if (bis < a.Von || bis == a.Von && d.Laenge > 0) continue;

            int v = von < a.Von ? von : von >= ende ? von + delta : a.Von;
            int b = bis >= ende ? bis + delta : a.Von + a.NeuLaenge;
            _diagnosen[i] = d with { Anfang = v, Laenge = Math.Max(0, b - v) };
        }

        CloseQuickInfo();
    }

    private int _schwebIndex = -1, _kurzinfoIndex = -1;
    private long _schwebSeit = -1;
    private CodeEditor.SchwebTakt? _schwebTakt;
    private bool _kurzinfoVomZeiger;

    private void Schwebt(PointerEventArgs e)
    {
        if (_zeiger is not null || _ansicht is null || _diagnosen.Count == 0) return;

        var (index, imRand) = _ansicht.IndexBei(e.PositionIn(_ansicht));
        IReadOnlyList<CodeDiagnose> treffer = imRand ? Array.Empty<CodeDiagnose>() : GetDiagnosticsAt(index);
        int ziel = treffer.Count == 0 ? -1 : treffer[0].Anfang;
        if (ziel == _schwebIndex) return;

        _schwebIndex = ziel;
        // Die Kurzinfo des Zeigers schließt, sobald der Zeiger wandert; die der Tastatur nicht.
        if (_kurzinfoVomZeiger && ziel != _kurzinfoIndex) CloseQuickInfo();
        if (ziel < 0) return;

        _schwebSeit = -1;
        _schwebTakt ??= new CodeEditor.SchwebTakt(this);
        EingabeVerwaltung.Von(this)?.MeldeAnimation(_schwebTakt);
    }

    private void Verlassen()
    {
        _schwebIndex = -1;
        if (_kurzinfoVomZeiger) CloseQuickInfo();
    }

    /// <summary>
    /// Zeigt die Kurzinfo, wenn der Zeiger lange genug über einer Diagnose verweilt.
    /// </summary>
    private bool SchwebSchritt(long zeit)
    {
        if (_schwebIndex < 0) return false;

        if (_schwebSeit < 0) _schwebSeit = zeit;
        if (zeit - _schwebSeit < KurzinfoVerzoegerung) return true;

        ShowQuickInfo(_schwebIndex);
        _kurzinfoVomZeiger = IsQuickInfoOpen;
        return false;
    }

    private readonly List<CodeFaltbereich> _bereiche = new();
    private readonly HashSet<int> _anfaenge = new();
    private readonly HashSet<int> _gefaltet = new();
    private readonly CodeVerborgen _verborgen = new();
    private long _bereicheVersion = -1L;

    /// <summary>
    /// Von der Sprache erkannte Faltbereiche, wie die Sprache sie zuletzt lieferte.
    /// </summary>
    public IReadOnlyList<CodeFaltbereich> FoldingRegions
    {
        get { Bereiche(); return _bereiche; }
    }

    /// <summary>Ist die Zeile derzeit zugeklappt?</summary>
    public bool IsFolded(int zeile)
    {
        Bereiche();
        return _gefaltet.Contains(zeile);
    }

    /// <summary>Ist die Zeile durch eine zugeklappte Zeile darüber verborgen?</summary>
    public bool IsLineHidden(int zeile) => Verborgen.IstVerborgen(zeile);

    /// <summary>Klappt den Bereich zu, der in der Zeile beginnt (siehe <see cref="FoldingRegions"/>).</summary>
    public void Fold(int zeile) => SetzeFaltung(zeile, true);

    /// <summary>Klappt die Zeile auf.</summary>
    public void Unfold(int zeile) => SetzeFaltung(zeile, false);

    /// <summary>Klappt alles auf, wenn alles zugeklappt ist, andernfalls alles zu.</summary>
    public void ToggleAllFolds()
    {
        PruefeZugriff();
        Bereiche();
        bool alleZu = _bereiche.Count > 0 && _gefaltet.Count == _anfaenge.Count;

        _gefaltet.Clear();
        if (!alleZu) _gefaltet.UnionWith(_anfaenge);

        FaltungGeaendert();
    }

    // Die durch Faltungen verborgenen Zeilen.
    internal CodeVerborgen Verborgen { get { Bereiche(); return _verborgen; } }

    internal bool BeginntBereich(int zeile)
    {
        Bereiche();
        return _anfaenge.Contains(zeile);
    }

    private void SetzeFaltung(int zeile, bool zu)
    {
        PruefeZugriff();
        Bereiche();
        if (!_anfaenge.Contains(zeile)) return;
        if (zu ? !_gefaltet.Add(zeile) : !_gefaltet.Remove(zeile)) return;
        FaltungGeaendert();
    }

    // Klappt die Zeile am Cursor auf, wenn sie zugeklappt ist, sonst den engsten offenen Bereich um den Cursor zu.
    private void FalteAmCaret()
    {
        Bereiche();
        int caret = CaretLine;
        if (_gefaltet.Contains(caret)) { SetzeFaltung(caret, false); return; }

        // Der engste Bereich, der die Zeile umfasst und noch offen ist, liegt zuletzt in den nach Lage sortierten Bereichen.
        int ziel = -1;
        foreach (CodeFaltbereich b in _bereiche)
            if (b.ErsteZeile <= caret && caret <= b.LetzteZeile && !_gefaltet.Contains(b.ErsteZeile))
                ziel = b.ErsteZeile;
        if (ziel >= 0) SetzeFaltung(ziel, true);
    }

    private void FaltungGeaendert()
    {
        _verborgen.Setze(_bereiche.Where(b => _gefaltet.Contains(b.ErsteZeile)));
        _ansicht?.FaltungGeaendert();

        // Steht der Cursor in einer verborgenen Zeile, wandert er an deren zugeklappte Zeile.
        int caret = CaretLine;
        if (_verborgen.IstVerborgen(caret))
        {
            int seite = _verborgen.ZeileVon(_verborgen.ReiheVon(caret));
            Waehle(_dokument.ZeilenAnfang(seite), _dokument.ZeilenAnfang(seite));
        }
    }

    // Klappt alle Bereiche um den Cursor auf, damit seine Zeile sichtbar wird.
    private void KlappeAufUm(int caret)
    {
        if (_gefaltet.Count == 0) return;

        int zeile = _dokument.ZeileVon(caret);
        if (!Verborgen.IstVerborgen(zeile)) return;
        foreach (CodeFaltbereich b in _bereiche)
            if (b.ErsteZeile < zeile && zeile <= b.LetzteZeile) _gefaltet.Remove(b.ErsteZeile);
        _verborgen.Setze(_bereiche.Where(b => _gefaltet.Contains(b.ErsteZeile)));
        _ansicht?.FaltungGeaendert();
    }

    // Ein Ziel in verborgenen Zeilen wandert ans Ende der zugeklappten Zeile oder,
    // vorwärts, an den Anfang der nächsten sichtbaren.
    private int UeberspringeVerborgenes(int ziel, bool vorwaerts)
    {
        CodeVerborgen v = Verborgen;
        int zeile = _dokument.ZeileVon(ziel);
        if (!v.IstVerborgen(zeile)) return ziel;

        int reihe = v.ReiheVon(zeile);
        if (!vorwaerts) return _dokument.ZeilenEnde(v.ZeileVon(reihe));
        return reihe + 1 >= v.Reihen(_dokument.ZeilenAnzahl) ? _dokument.ZeilenEnde(v.ZeileVon(reihe)) : _dokument.ZeilenAnfang(v.ZeileVon(reihe + 1));
    }

    // Ein Einschub oder eine Löschung verschiebt die zugeklappten Zeilen.
    private void VerschiebeFaltung(CodeAenderung a)
    {
        if (_gefaltet.Count == 0 || a.ZeilenDelta == 0) return;

        int[] alte = _gefaltet.ToArray();
        _gefaltet.Clear();
        foreach (int k in alte)
        {
            if (k <= a.ErsteZeile) _gefaltet.Add(k);
            else if (k + a.ZeilenDelta > a.ErsteZeile) _gefaltet.Add(k + a.ZeilenDelta);
        }
    }

    private void Bereiche()
    {
        if (_bereicheVersion == _dokument.Version && ReferenceEquals(_bereicheSprache, Language)) return;
        _bereicheVersion = _dokument.Version;
        _bereicheSprache = Language;

        _bereiche.Clear();
        _anfaenge.Clear();
        if (Language is ICodeFaltung faltung)
        {
            try { faltung.Faltbereiche(_dokument, _bereiche); }
            catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { _bereiche.Clear(); }
            // Bereiche ohne gültige Zeilenspanne räumt der Editor weg.
            _bereiche.RemoveAll(b => b.ErsteZeile < 0 || b.LetzteZeile <= b.ErsteZeile || b.LetzteZeile >= _dokument.ZeilenAnzahl);
            _bereiche.Sort((a, b) =>
                a.ErsteZeile != b.ErsteZeile ? a.ErsteZeile.CompareTo(b.ErsteZeile) : b.LetzteZeile.CompareTo(a.LetzteZeile));
            // Je Zeile nur der äußere Bereich — der längste mit demselben Anfang steht zuerst.
            for (int i = _bereiche.Count - 1; i > 0; i--)
                if (_bereiche[i].ErsteZeile == _bereiche[i - 1].ErsteZeile) _bereiche.RemoveAt(i);
            foreach (CodeFaltbereich b in _bereiche) _anfaenge.Add(b.ErsteZeile);
        }

        // Zugeklapptes bleibt zu, soweit dort noch ein Bereich beginnt.
        _gefaltet.IntersectWith(_anfaenge);
        _verborgen.Setze(_bereiche.Where(b => _gefaltet.Contains(b.ErsteZeile)));
    }

    /// <summary>Größte Sichtspalte einer Blockauswahl.</summary>
    public const int MaxSpalte = 10000;

    // Auswahl im Block: Anker- und Cursorzeile und -sichtspalte.
    private (int, int, int, int)? _block;
    private bool _blockSetzt;
    private bool _blockZug;

    /// <summary>
    /// Grenzen der Blockauswahl: erste und letzte Zeile, erste und letzte
    /// Sichtspalte; null ohne Blockauswahl.
    /// </summary>
    public (int ErsteZeile, int LetzteZeile, int ErsteSpalte, int LetzteSpalte)? ColumnSelection
    {
        get => _block is var (a, b, c, d)
            ? (Math.Min(a, c), Math.Max(a, c), Math.Min(b, d), Math.Max(b, d)) : null;
    }

    /// <summary>
    /// Setzt eine Blockauswahl zwischen Anker und Cursor, je als Zeile und Sichtspalte.
    /// </summary>
    public void SelectColumn(int ankerZeile, int ankerSpalte, int caretZeile, int caretSpalte)
    {
        PruefeZugriff();
        int letzte = _dokument.ZeilenAnzahl - 1;
        SetzeBlock((Math.Clamp(ankerZeile, 0, letzte), Math.Clamp(ankerSpalte, 0, MaxSpalte),
            Math.Clamp(caretZeile, 0, letzte), Math.Clamp(caretSpalte, 0, MaxSpalte)));
    }

    /// <summary>
    /// Grenzen der Blockauswahl und die Lage ihres Cursors.
    /// </summary>
    internal (int ErsteZeile, int LetzteZeile, int ErsteSpalte, int LetzteSpalte, int CaretZeile, int CaretSpalte)? Block
    {
        get => _block is var (a, b, c, d)
            ? (Math.Min(a, c), Math.Max(a, c), Math.Min(b, d), Math.Max(b, d), c, d) : null;
    }

    private void SetzeBlock((int, int, int, int)? block)
    {
        _block = block;
        if (block is var (_, _, caretZeile, caretSpalte))
        {
            // Der Textcursor folgt dem Cursor des Blocks.
            int index = _dokument.ZeilenAnfang(caretZeile) + _dokument.ZeichenBeiSichtSpalte(caretZeile, caretSpalte, TabSize);
            _blockSetzt = true;
            try { Waehle(index, index); }
            finally { _blockSetzt = false; }
        }
        _ansicht?.CaretGeaendert();
    }

    // Alle Zeichen der Blockzeilen zwischen zwei Sichtspalten.
    private string BlockText()
    {
        var (z0, z1, s0, s1) = ColumnSelection!.Value;
        StringBuilder text = new();
        for (int z = z0; z <= z1; z++)
        {
            if (z > z0) text.Append(_dokument.Zeilenende);
            int i = _dokument.ZeichenBeiSichtSpalte(z, s0, TabSize), j = _dokument.ZeichenBeiSichtSpalte(z, s1, TabSize);
            text.Append(_dokument.Zeile(z).Slice(i, Math.Max(i, j) - i));
        }
        return text.ToString();
    }

    // Ersetzt den Block: neuFuer liefert den Einsatz je Zeile; zurück bleibt ein schmaler Block hinter dem Einsatz.
    private bool BlockErsetze(Func<int, string> neuFuer)
    {
        if (Block is not var (z0, z1, s0, s1, caretZeile, _)) return false;
        StringBuilder neu = new();
        int caretSpalte = s0;
        for (int z = z0; z <= z1; z++)
        {
            if (z > z0) neu.Append(_dokument.Zeilenende);
            ReadOnlySpan<char> zeile = _dokument.Zeile(z);
            int i = _dokument.ZeichenBeiSichtSpalte(z, s0, TabSize), j = Math.Max(i, _dokument.ZeichenBeiSichtSpalte(z, s1, TabSize));
            string einsatz = neuFuer(z);
            neu.Append(zeile.Slice(0, i));
            // Eine zu kurze Zeile wird bis zur Blockspalte mit Leerzeichen aufgefüllt.
            int vorne = _dokument.SichtSpalte(z, i, TabSize);
            if (einsatz.Length > 0 && vorne < s0) neu.Append(' ', s0 - vorne);
            neu.Append(einsatz).Append(zeile.Slice(j));
            if (z == caretZeile) caretSpalte = s0 + SichtBreite(einsatz, s0);
            if (neu.Length > 16_777_216) return false;
        }
        int anfang = _dokument.ZeilenAnfang(z0), ende = _dokument.ZeilenEnde(z1);
        if (_dokument.Laenge - (long)(ende - anfang) + neu.Length > 16_777_216) return false;
        var (za, _, _, _) = _block!.Value;

        bool ok = Bearbeite(() =>
        {
            _dokument.Ersetze(anfang, ende, neu.ToString(), AenderungsArt.Einfuegen);
            return true;
        });
        if (ok) SetzeBlock((za, caretSpalte, caretZeile, caretSpalte));
        return ok;
    }

    // Sichtbreite eines Textes ab einer Sichtspalte, Tabulatoren eingerechnet.
    private int SichtBreite(string text, int ab)
    {
        int spalte = ab;
        foreach (char zeichen in text)
            spalte = zeichen == '\t' ? (spalte / TabSize + 1) * TabSize : spalte + 1;
        return spalte - ab;
    }

    private bool BlockLoesche(bool rueckwaerts)
    {
        if (IsReadOnly || Block is not var (z0, z1, s0, s1, caretZeile, _)) return false;
        // Ein Block mit Breite verliert seinen Inhalt; ein schmaler löscht je Zeile ein Zeichen.
        if (s1 > s0) return BlockErsetze(_ => "");
        StringBuilder neu = new();
        int caretSpalte = s0;
        for (int z = z0; z <= z1; z++)
        {
            if (z > z0) neu.Append(_dokument.Zeilenende);
            ReadOnlySpan<char> zeile = _dokument.Zeile(z);
            int i = _dokument.ZeichenBeiSichtSpalte(z, s0, TabSize);
            // Gelöscht wird nur in Zeilen, die die Blockspalte genau erreichen:
            // rückwärts das Zeichen davor, vorwärts das dahinter.
            int stelle = _dokument.SichtSpalte(z, i, TabSize) != s0 ? -1 : rueckwaerts ? i - 1 : (i < zeile.Length ? i : -1);
            if (stelle < 0) { neu.Append(zeile); continue; }

            neu.Append(zeile.Slice(0, stelle)).Append(zeile.Slice(stelle + 1));
            if (rueckwaerts && z == caretZeile) caretSpalte = _dokument.SichtSpalte(z, stelle, TabSize);
        }
        int anfang = _dokument.ZeilenAnfang(z0), ende = _dokument.ZeilenEnde(z1);
        // Nichts zu löschen: der Block bleibt, wie er ist.
        if (neu.Length == ende - anfang && neu.ToString() == _dokument.Puffer.Text[anfang..ende].ToString())
            return true;
        var (za, _, _, _) = _block!.Value;
        if (rueckwaerts && caretSpalte == s0) caretSpalte = Math.Max(0, s0 - 1);

        bool ok = Bearbeite(() =>
        {
            _dokument.Ersetze(anfang, ende, neu.ToString(), AenderungsArt.Einfuegen);
            return true;
        });
        // Der Anker bleibt in seiner Zeile, beide Spalten stehen da, wo gelöscht wurde.
        if (ok) SetzeBlock((za, caretSpalte, caretZeile, caretSpalte));
        return ok;
    }

    // Fügt die Zwischenablage in den Block ein: so viele Zeilen wie der Block hat je eine
    // pro Zeile, eine einzelne Zeile in jede; alles andere als gewöhnlicher Text.
    private bool BlockEinfuegen()
    {
        if (IsReadOnly || ColumnSelection is not var (erste, letzte, _, _)) return false;
        if (EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage) return false;

        string? text;
        try { text = zwischenablage.LeseText(); }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { return false; }
        if (text is null) return false;

        string[] zeilen = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Ein abschließender Zeilenumbruch ergibt keine eigene Zeile.
        if (zeilen.Length > 1 && zeilen[^1].Length == 0) zeilen = zeilen[..^1];

        if (zeilen.Length == letzte - erste + 1)
            return BlockErsetze(z => zeilen[z - erste]);
        if (zeilen.Length == 1)
            return BlockErsetze(_ => zeilen[0]);
        SetzeBlock(null);
        return ReplaceSelection(text);
    }

    // Tasten der Blockauswahl: Umschalt+Alt mit Pfeil zieht den Block auf; bei bestehendem
    // Block kopieren, ausschneiden, einfügen und löschen die üblichen Tasten blockweise.
    private void BlockTaste(KeyEventArgs e)
    {
        if (e.Handled || AusLeiste(e)) return;

        ModifierKeys taste = e.Modifikatoren;
        bool grund = taste == ModifierKeys.None;

        if (taste == (ModifierKeys.Shift | ModifierKeys.Alt) && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            e.Handled = true;
            var (z, s) = _dokument.Position(CaretIndex);
            var (ankerZeile, ankerSpalte, caretZeile, caretSpalte) =
                _block ?? (z, _dokument.SichtSpalte(z, s, TabSize), z, _dokument.SichtSpalte(z, s, TabSize));
            switch (e.Key)
            {
                case Key.Left: caretSpalte = Math.Max(0, caretSpalte - 1); break;
                case Key.Right: caretSpalte = Math.Min(MaxSpalte, caretSpalte + 1); break;
                case Key.Up: caretZeile = Math.Max(0, caretZeile - 1); break;
                default: caretZeile = Math.Min(_dokument.ZeilenAnzahl - 1, caretZeile + 1); break;
            }
            SetzeBlock((ankerZeile, ankerSpalte, caretZeile, caretSpalte));
            return;
        }

        if (_block is null) return;

        bool strg = taste == ModifierKeys.Control, umsch = taste == ModifierKeys.Shift;
        bool behandelt = true;
        if (e.Key == Key.Escape && grund)
            SetzeBlock(null);
        else if (e.Key == Key.C && strg || e.Key == Key.Insert && strg)
            KopiereBlock();
        else if (e.Key == Key.X && strg || e.Key == Key.Delete && umsch)
            { if (!IsReadOnly && KopiereBlock()) BlockErsetze(_ => ""); }
        else if (e.Key == Key.V && strg || e.Key == Key.Insert && umsch)
            BlockEinfuegen();
        else if (e.Key is Key.Back or Key.Delete && grund)
            BlockLoesche(e.Key == Key.Back);
        else
            behandelt = false;
        if (behandelt) e.Handled = true;
    }

    // Die Blockzeilen in die Zwischenablage, ohne den Block anzufassen.
    private bool KopiereBlock()
    {
        if (EingabeVerwaltung.Von(this)?.Zwischenablage is not { } zwischenablage) return false;
        try { return zwischenablage.SchreibeText(BlockText()); }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { return false; }
    }

    // Blockauswahl beginnt am angeklickten Zeichen, zieht mit dem Zeiger.
    private void BlockZugBeginnt(Point lage)
    {
        var (z, s) = _ansicht!.SpalteBei(lage);
        _blockZug = true;
        SetzeBlock((z, s, z, s));
    }

    // Der Cursor des Blocks folgt dem Zeiger, der Anker bleibt.
    private void BlockZug(Point lage)
    {
        if (_block is not var (z, s, _, _)) return;
        var (cz, cs) = _ansicht!.SpalteBei(lage);
        SetzeBlock((z, s, cz, Math.Min(MaxSpalte, cs)));
    }

    /// <summary>Farbe der Suchtreffer.</summary>
    public static readonly RessourcenSchluessel<Brush> TrefferFarbe = new("CodeEditor.Treffer");

    /// <summary>
    /// Zuletzt gesuchter Begriff.
    /// </summary>
    public string LastSearchText => _letzterBegriff;

    /// <summary>
    /// Optionen der zuletzt ausgeführten Suche.
    /// </summary>
    public CodeSuchOptionen LastSearchOptions => _letzteOptionen;
    // Die Optionen, mit denen der zuletzt gesuchte Begriff gesucht wurde.
    private CodeSuchOptionen _letzteOptionen;

    /// <summary>
    /// Wählt den nächsten (oder vorigen) Treffer von <paramref name="begriff"/>, mit
    /// Umlauf am Textende. Liefert, ob es einen Treffer gab.
    /// </summary>
    public bool FindNext(string begriff, CodeSuchOptionen optionen, bool rueckwaerts = false)
    {
        ArgumentNullException.ThrowIfNull(begriff);

        PruefeZugriff();
        if (begriff.Length == 0) return false;

        _letzterBegriff = begriff;
        _letzteOptionen = optionen;
        TextPuffer puffer = _dokument.Puffer;
        var treffer = Suche(_dokument.Text, begriff, optionen,
            rueckwaerts ? puffer.AuswahlAnfang : puffer.AuswahlEnde, rueckwaerts);
        if (treffer is null) return false;

        var (index, laenge) = treffer.Value;
        Waehle(index, index + laenge);
        return true;
    }

    /// <summary>Anzahl aller Treffer des Begriffs nach den Optionen.</summary>
    public int CountMatches(string begriff, CodeSuchOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(begriff);
        if (begriff.Length == 0) return 0;

        return AlleTreffer(_dokument.Text, begriff, optionen).Count;
    }

    /// <summary>
    /// Ersetzt die aktuelle Auswahl, sofern sie ein Treffer des Begriffs ist,
    /// und springt dann zum nächsten Treffer. Bei regulären Ausdrücken werden
    /// Ersetzungsmuster entfaltet (<c>$1</c>, <c>$&amp;</c>, ...).
    /// </summary>
    public bool ReplaceNext(string begriff, string ersatz, CodeSuchOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(begriff);
        ArgumentNullException.ThrowIfNull(ersatz);

        PruefeZugriff();
        if (begriff.Length == 0) return false;

        TextPuffer puffer = _dokument.Puffer;
        string text = _dokument.Text;
        if (puffer.HatAuswahl && !IsReadOnly)
        {
            var treffer = Treffer(text, begriff, optionen, puffer.AuswahlAnfang);
            if (treffer is var (index, laenge, m) && index == puffer.AuswahlAnfang
                && laenge == puffer.AuswahlEnde - puffer.AuswahlAnfang)
            {
                string neu = m is null ? ersatz : Ersetzt(m, ersatz);
                Bearbeite(() => puffer.Ersetze(neu.AsSpan(), AenderungsArt.Einfuegen));
                FindNext(begriff, optionen);
                return true;
            }
        }

        return FindNext(begriff, optionen);
    }

    /// <summary>Ersetzt alle Treffer des Begriffs in einem Rückgängigschritt. Gibt die Anzahl an.</summary>
    public int ReplaceAll(string begriff, string ersatz, CodeSuchOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(begriff);
        ArgumentNullException.ThrowIfNull(ersatz);

        PruefeZugriff();
        if (begriff.Length == 0 || IsReadOnly) return 0;

        string text = _dokument.Text;
        var treffer = AlleTreffer(text, begriff, optionen);
        if (treffer.Count == 0) return 0;

        int von = treffer[0].Index, bis = treffer[^1].Index + treffer[^1].Laenge;
        int caret = Math.Min(CaretIndex, von);
        int anfang = von;
        StringBuilder t = new();
        foreach (var (index, laenge, m) in treffer)
        {
            t.Append(text, anfang, index - anfang).Append(m is null ? ersatz : Ersetzt(m, ersatz));
            anfang = index + laenge;
        }

        Bearbeite(() =>
        {
            _dokument.Ersetze(von, bis, t.ToString(), AenderungsArt.Einfuegen);
            _dokument.Puffer.Waehle(caret, caret);
            return true;
        });
        return treffer.Count;
    }

    /// <summary>Setzt den Cursor an den Anfang der Zeile und rollt sie in die Mitte des Bildes.</summary>
    public void GoToLine(int zeile)
    {
        PruefeZugriff();
        Waehle(_dokument.ZeilenAnfang(zeile), _dokument.ZeilenAnfang(zeile), insBild: false);
        // Die Zeile sitzt in der Mitte des Bildes, sofern Platz ist.
        ScrollToLine(Math.Max(0, zeile - Math.Max(0, LastVisibleLine - FirstVisibleLine) / 2));
        BringeCaretInsBild();
    }

    /// <summary>Höchstdauer eines Suchlaufs mit regulärem Ausdruck in ms.</summary>
    public const int RegexZeitMs = 250;

    // Nächster oder voriger Treffer ab start, mit Umlauf.
    private static (int Index, int Laenge)? Suche(string text, string begriff, CodeSuchOptionen o, int start, bool rueckwaerts)
    {
        if (!rueckwaerts)
        {
            // Vom Cursor an, mit Umlauf an den Anfang.
            if (Treffer(text, begriff, o, start) is var (vor, vorLaenge, _)) return (vor, vorLaenge);
            if (Treffer(text, begriff, o, 0) is var (nach, nachLaenge, _) && nach < start) return (nach, nachLaenge);
            return null;
        }

        // Rückwärts: der letzte Treffer vor start, sonst der letzte überhaupt.
        var alle = AlleTreffer(text, begriff, o);
        if (alle.Count == 0) return null;

        for (int i = alle.Count - 1; i >= 0; i--)
            if (alle[i].Index < start) return (alle[i].Index, alle[i].Laenge);
        return (alle[^1].Index, alle[^1].Laenge);
    }

    // Der erste Treffer ab start; leere Treffer eines Musters zählen nicht.
    private static (int Index, int Laenge, Match? Match)? Treffer(string text, string begriff, CodeSuchOptionen o, int start)
    {
        start = Math.Clamp(start, 0, text.Length);
        if (o.Regex)
        {
            Regex? muster = Muster(begriff, o);
            if (muster is null) return null;

            try
            {
                for (Match m = muster.Match(text, start); m.Success; m = m.NextMatch())
                    if (m.Length > 0) return (m.Index, m.Length, m);
            }
            catch (RegexMatchTimeoutException) { }
            return null;
        }

        StringComparison vergleich = o.GrossKlein ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int i = text.IndexOf(begriff, start, vergleich); i >= 0; i = i + 1 < text.Length ? text.IndexOf(begriff, i + 1, vergleich) : -1)
            if (!o.GanzesWort || GanzesWort(text, i, begriff.Length)) return (i, begriff.Length, null);
        return null;
    }

    // Alle Treffer des Begriffs nach den Optionen, je (Index, Länge, Match). Die Suche
    // rückt nach jedem Treffer um mindestens ein Zeichen weiter.
    private static List<(int Index, int Laenge, Match? Match)> AlleTreffer(string text, string begriff, CodeSuchOptionen o)
    {
        List<(int, int, Match?)> treffer = new();
        for (int start = 0; start <= text.Length; )
        {
            if (Treffer(text, begriff, o, start) is not var (index, laenge, m)) break;

            treffer.Add((index, laenge, m));
            start = index + Math.Max(1, laenge);
        }
        return treffer;
    }

    private static bool GanzesWort(string text, int von, int laenge)
    {
        static bool Wort(char c) => char.IsLetterOrDigit(c) || c == '_';
        return (von == 0 || !Wort(text[von - 1])) && (von + laenge >= text.Length || !Wort(text[von + laenge]));
    }

    // Das Suchmuster zu den Optionen; ein ungültiges liefert kein Muster.
    private static Regex? Muster(string begriff, CodeSuchOptionen o)
    {
        RegexOptions optionen = RegexOptions.Multiline | RegexOptions.CultureInvariant
            | (o.GrossKlein ? RegexOptions.None : RegexOptions.IgnoreCase);
        try { return new Regex(o.GanzesWort ? $@"\b(?:{begriff})\b" : begriff, optionen,
                 TimeSpan.FromMilliseconds(RegexZeitMs)); }
        catch (ArgumentException) { return null; }
    }

    // Entfaltung des Ersatzmusters zum Treffer; ein ungültiges Muster
    // bleibt wörtlich stehen, wie es geschrieben ist.
    private static string Ersetzt(Match m, string ersatz)
    {
        try { return m.Result(ersatz); }
        catch (Exception x) when (x is ArgumentException or NotSupportedException or RegexMatchTimeoutException) { return ersatz; }
    }

    // Treffer des Suchbegriffs in der Zeile, höchstens 1000.
    internal void TrefferInZeile(int zeile, List<(int Von, int Laenge)> ziel)
    {
        ziel.Clear();
        if (_letzterBegriff.Length == 0) return;

        string text = new(_dokument.Zeile(zeile));
        for (int start = 0; start <= text.Length; )
        {
            if (Treffer(text, _letzterBegriff, _letzteOptionen, start) is not var (index, laenge, _)) break;

            if (ziel.Count >= 1000) break;
            ziel.Add((index, laenge));
            start = index + Math.Max(1, laenge);
        }
    }

    // Anzeige der Suchleiste: Nummer des gewählten Treffers und Anzahl aller Treffer.
    internal string SuchStatus()
    {
        if (_letzterBegriff.Length == 0) return "";

        var treffer = AlleTreffer(_dokument.Text, _letzterBegriff, _letzteOptionen);
        if (treffer.Count == 0) return Standardtexte.Text(Standardtext.KeineTreffer);

        int i = treffer.FindIndex(t => t.Index == SelectionStart && t.Laenge == SelectionLength);
        return i >= 0 ? string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.TrefferVon), i + 1, treffer.Count)
                      : string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.TrefferVon), "–", treffer.Count);
    }

    // Setzt den Suchbegriff von innen, ohne zu suchen und ohne die Auswahl anzufassen.
    internal void SetzeBegriff(string begriff, CodeSuchOptionen optionen)
    {
        _letzterBegriff = begriff;
        _letzteOptionen = optionen;
    }


    private readonly List<CodeVorschlag> _alle = new();
    private readonly List<CodeVorschlag> _gefiltert = new();
    private readonly List<CodeSignatur> _signaturen = new();
    private readonly List<CodeAbschnitt> _aufrufAbschnitte = new();
    private Popup? _vorschlagPopup;
    private Popup? _hilfePopup;
    private ListBox? _vorschlagListe;
    private TextBlock? _hilfeText;
    private int _wortAnfang = -1;
    private int _signatur, _parameter, _klammer = -1;
    private bool _listeSetzt;

    // So weit sucht die Funktionshilfe rückwärts nach dem offenen Aufruf.
    private const int AufrufZeichen = 4000;
    private const int AufrufZeilen = 50;

    /// <summary>
    /// Fester Dienst der automatischen Vorschläge; hat Vorrang vor <see cref="Language"/>.
    /// Ohne beides bleibt die Liste zu.
    /// </summary>
    public static readonly WellavikProperty<ICodeVorschlaege?> CompletionProviderProperty =
        WellavikProperty.Register<CodeEditor, ICodeVorschlaege?>(nameof(CompletionProvider),
            new PropertyMetadata<ICodeVorschlaege?>(null)
            {
                Geaendert = (o, _, _) => ((CodeEditor)o).CloseCompletion()
            });

    /// <summary>Fester Dienst der Funktionshilfe.</summary>
    public static readonly WellavikProperty<ICodeParameterhilfe?> SignatureProviderProperty =
        WellavikProperty.Register<CodeEditor, ICodeParameterhilfe?>(nameof(SignatureProvider),
            new PropertyMetadata<ICodeParameterhilfe?>(null)
            {
                Geaendert = (o, _, _) => ((CodeEditor)o).CloseParameterHelp()
            });

    /// <summary>Öffnet die Vorschlagsliste selbst, sobald ein Wort begonnen wird.</summary>
    public static readonly WellavikProperty<bool> IsCompletionOnTypingProperty =
        WellavikProperty.Register<CodeEditor, bool>(nameof(IsCompletionOnTyping),
            new PropertyMetadata<bool>(true));

    /// <summary>Fester Dienst; ohne ihn wirkt, was die gesetzte Sprache liefert.</summary>
    public ICodeVorschlaege? CompletionProvider
    {
        get => GetValue(CompletionProviderProperty);
        set => SetValue(CompletionProviderProperty, value);
    }

    /// <summary>Fester Dienst der Funktionshilfe; sonst die der gesetzten Sprache.</summary>
    public ICodeParameterhilfe? SignatureProvider
    {
        get => GetValue(SignatureProviderProperty);
        set => SetValue(SignatureProviderProperty, value);
    }

    /// <summary>
    /// Ob der Editor die Vorschlagsliste selbst öffnet, sobald ein Wort begonnen wird.
    /// </summary>
    public bool IsCompletionOnTyping
    {
        get => GetValue(IsCompletionOnTypingProperty);
        set => SetValue(IsCompletionOnTypingProperty, value);
    }

    // --- Automatische Vorschläge -----------------------------------------

    private ICodeVorschlaege? WirksameVorschlaege => CompletionProvider ?? Language as ICodeVorschlaege;

    private ICodeParameterhilfe? WirksameHilfe => SignatureProvider ?? Language as ICodeParameterhilfe;

    /// <summary>
    /// Ist die Vorschlagsliste gerade geöffnet?
    /// </summary>
    public bool IsCompletionOpen => _vorschlagPopup is { IsOpen: true };

    /// <summary>Zur Anzeige vorgemerkte Vorschläge.</summary>
    public IReadOnlyList<CodeVorschlag> CompletionItems => _gefiltert;

    /// <summary>Gewählter Eintrag der Liste oder -1.</summary>
    public int SelectedCompletionIndex => IsCompletionOpen ? _vorschlagListe?.SelectedIndex ?? -1 : -1;

    // --- Funktionshilfe --------------------------------------------------

    /// <summary>Ist eine Funktionshilfe gerade geöffnet?</summary>
    public bool IsParameterHelpOpen => _hilfePopup is { IsOpen: true };

    /// <summary>Angezeigte Überladung.</summary>
    public CodeSignatur? CurrentSignature => IsParameterHelpOpen ? _signaturen[_signatur] : null;

    /// <summary>Derzeit hervorgehobener Parameter oder -1.</summary>
    public int CurrentParameter => IsParameterHelpOpen ? _parameter : -1;

    /// <summary>
    /// Öffnet die Vorschlagsliste für das Wort vor dem Cursor; passt genau ein
    /// Vorschlag, wird er gleich eingefügt.
    /// </summary>
    /// <exception cref="InvalidOperationException">Aufruf von einem fremden Thread.</exception>
    public void ShowCompletion()
    {
        PruefeZugriff();

        OeffneVorschlaege();
        if (IsCompletionOpen && _gefiltert.Count == 1 && CaretIndex > _wortAnfang)
            CommitCompletion();
    }

    /// <summary>Schließt die Liste, ohne etwas einzufügen.</summary>
    public void CloseCompletion()
    {
        if (_vorschlagPopup is not { IsOpen: true }) return;

        _vorschlagPopup.IsOpen = false;
        _wortAnfang = -1;
    }

    /// <summary>
    /// Fügt den gewählten Vorschlag ein, in einem Rückgängigschritt. Liefert, ob es einen gab.
    /// </summary>
    public bool CommitCompletion()
    {
        PruefeZugriff();

        int i = SelectedCompletionIndex;
        if (i < 0 || i >= _gefiltert.Count) return false;

        CodeVorschlag vorschlag = _gefiltert[i];
        int anfang = _wortAnfang, ende = WortEnde(CaretIndex);
        CloseCompletion();

        // Ersetzt das ganze Wort am Cursor, auch den Teil hinter ihm.
        return Bearbeite(() =>
        {
            TextPuffer puffer = _dokument.Puffer;
            puffer.Waehle(anfang, ende);
            return puffer.Ersetze(vorschlag.Text.AsSpan(), AenderungsArt.Einfuegen);
        });
    }

    /// <summary>Öffnet die Funktionshilfe für den Aufruf, in dem der Cursor steht.</summary>
    /// <exception cref="InvalidOperationException">Aufruf von einem fremden Thread.</exception>
    public void ShowParameterHelp()
    {
        PruefeZugriff();

        if (WirksameHilfe is not { } hilfe || Aufruf(CaretIndex) is not var (klammer, name, parameter))
        {
            CloseParameterHelp();
            return;
        }

        // Dieselbe geöffnete Klammer: derselbe Aufruf, die gewählte Überladung bleibt.
        if (klammer != _klammer || !IsParameterHelpOpen)
        {
            _signaturen.Clear();
            try { hilfe.Signaturen(name, _signaturen); }
            catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { _signaturen.Clear(); }
            // Leere Einträge des Dienstes fallen weg.
            _signaturen.RemoveAll(s => s is null);
            if (_signaturen.Count == 0)
            {
                CloseParameterHelp();
                return;
            }

            _signatur = 0;
            _klammer = klammer;
        }
        _parameter = parameter;
        ZeigeHilfe();
    }

    /// <summary>Schließt die Funktionshilfe.</summary>
    public void CloseParameterHelp()
    {
        if (_hilfePopup is not { IsOpen: true }) return;

        _hilfePopup.IsOpen = false;
        _klammer = -1;
    }

    private static (Popup Vorschlaege, Popup Hilfe) Hilfsfenster(CodeEditor editor, VorlagenKontext k)
    {
        Border Flaeche(UIElement inhalt)
        {
            Border rahmen = new() { Child = inhalt, BorderThickness = new Thickness(1), Padding = new Thickness(1) };
            k.Binde(rahmen, Border.BackgroundProperty,
                c => c.FindResource<Brush>(ThemeFarben.Flaeche), null, [Control.BackgroundProperty]);
            k.Binde(rahmen, Border.BorderBrushProperty,
                c => c.FindResource<Brush>(ThemeFarben.Rand), null, [Control.BorderBrushProperty]);
            return rahmen;
        }

        ListBox liste = k.Teil("PART_Vorschlagsliste",
            new ListBox { Background = null, BorderThickness = default, Focusable = false, MaxHeight = 220, MinWidth = 180 });
        TextBlock hilfe = k.Teil("PART_Parameterhilfe",
            new TextBlock { Margin = new Thickness(4, 2, 4, 2), MaxWidth = 600, TextWrapping = TextWrapping.Wrap });

        return (k.Teil("PART_Vorschlaege", new Popup { Placement = PlacementMode.Absolute, Child = Flaeche(liste) }),
                k.Teil("PART_Hilfe", new Popup { Placement = PlacementMode.Absolute, Child = Flaeche(hilfe), IsHitTestVisible = false }));
    }

    // Nach einem Gestaltungswechsel: das Ereignis von der alten Liste lösen und an die neue hängen.
    private void HilfsfensterAnwenden()
    {
        if (_vorschlagListe is not null) _vorschlagListe.SelectionChanged -= ListeGewaehlt;

        _vorschlagPopup = GetTemplateChild<Popup>("PART_Vorschlaege");
        _hilfePopup = GetTemplateChild<Popup>("PART_Hilfe");
        _vorschlagListe = GetTemplateChild<ListBox>("PART_Vorschlagsliste");
        _hilfeText = GetTemplateChild<TextBlock>("PART_Parameterhilfe");

        if (_vorschlagListe is not null) _vorschlagListe.SelectionChanged += ListeGewaehlt;
    }

    // Liegt der Fokus in der Vorschlagsliste? Sie lebt in einem Popup außerhalb des Editors.
    private bool FokusInListe()
    {
        UIElement? liste = _vorschlagPopup?.Child;
        if (liste is null) return false;

        UIElement? fokus = EingabeVerwaltung.Von(this)?.Fokus;
        if (fokus is null) return true;

        int z = 0;
        for (Visual? v = fokus; v is not null && z++ < 256; v = v.VisualParent)
            if (ReferenceEquals(v, liste)) return true;
        return false;
    }

    // Eine Wahl in der Liste fügt den Vorschlag ein und gibt den Fokus an den Text zurück.
    private void ListeGewaehlt(object? sender, SelectionChangedEventArgs e)
    {
        if (_listeSetzt || !IsCompletionOpen || _vorschlagListe is not { SelectedIndex: >= 0 }) return;
        CommitCompletion();
        Focus();
    }

    // Tasten für Vorschlagsliste, Kurzinfo und Funktionshilfe; sie kommen vor den
    // übrigen Tastenbehandlungen an die Reihe.
    private void HilfsTaste(KeyEventArgs e)
    {
        if (e.Handled || AusLeiste(e)) return;

        var taste = e.Modifikatoren;

        if (e.Key == Key.Space && taste == ModifierKeys.Control)
        {
            e.Handled = true;
            ShowCompletion();
            return;
        }

        if (e.Key == Key.Space && taste == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            ShowParameterHelp();
            return;
        }

        // Während die Liste offen ist.
        if (IsCompletionOpen && taste == ModifierKeys.None && _vorschlagListe is { } liste)
        {
            int vorrat = _gefiltert.Count, gewaehlt = liste.SelectedIndex;
            switch (e.Key)
            {
                case Key.PageUp or Key.PageDown or Key.Up or Key.Down:
                    e.Handled = true;
                    int schritt = e.Key switch { Key.Up => -1, Key.PageDown => 8, Key.Down => 1, _ => -8 };
                    WaehleEintrag(Math.Clamp(gewaehlt < 0 ? 0 : gewaehlt + schritt, 0, vorrat - 1));
                    return;

                // Steht der gewählte Vorschlag schon ganz da, schließt Enter nur die Liste
                // und bricht danach wie gewohnt die Zeile um.
                case Key.Enter when gewaehlt >= 0 && _gefiltert[gewaehlt].Text.Equals(Wort(), StringComparison.Ordinal):
                    CloseCompletion();
                    return;
                case Key.Enter or Key.Tab when gewaehlt >= 0:
                    e.Handled = true;
                    CommitCompletion();
                    return;

                case Key.Escape:
                    e.Handled = true;
                    CloseCompletion();
                    return;
            }
        }

        // Escape schließt eine offene Kurzinfo.
        if (IsQuickInfoOpen && taste == ModifierKeys.None && e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseQuickInfo();
            return;
        }

        // Während die Funktionshilfe offen ist.
        if (IsParameterHelpOpen && taste == ModifierKeys.None && e.Key is Key.Up or Key.Down or Key.Escape)
        {
            // Pfeile blättern durch die Überladungen, sofern es mehrere gibt.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseParameterHelp();
            }
            else if (_signaturen.Count > 1)
            {
                e.Handled = true;
                _signatur = (_signatur + (e.Key == Key.Down ? 1 : _signaturen.Count - 1)) % _signaturen.Count;
                ZeigeHilfe();
            }
        }
    }

    // Nach einem getippten Zeichen: Vorschlagsliste und Funktionshilfe öffnen, wo es passt.
    private void NachZeichen(string text)
    {
        if (text.Length == 0) return;

        char zeichen = text[0];

        // Eine offene Liste bleibt offen und filtert weiter.
        if (!IsCompletionOpen && WirksameVorschlaege is { } vorschlaege)
        {
            bool ausloeser;
            try { ausloeser = vorschlaege.IstAusloeser(zeichen); }
            catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { ausloeser = false; }
            // Beim Tippen öffnet erst das erste Zeichen eines Wortes die Liste, eine Ziffer nicht.
            if (ausloeser || IsCompletionOnTyping && Wortzeichen(zeichen) && !char.IsDigit(zeichen)
                && CaretIndex - WortAnfang(CaretIndex) == 1)
                OeffneVorschlaege();
        }

        if (zeichen == '(') ShowParameterHelp();
    }

    // Nach jeder Änderung der Auswahl: die Hilfen bleiben am Wort, oder sie gehen.
    private void HilfenNachfuehren()
    {
        CloseQuickInfo();

        if (IsCompletionOpen)
        {
            int caret = CaretIndex;
            if (_dokument.Puffer.HatAuswahl || caret < _wortAnfang || WortAnfang(caret) != _wortAnfang)
                CloseCompletion();
            else
                Filtere();
        }

        if (IsParameterHelpOpen)
        {
            if (Aufruf(CaretIndex) is not var (klammer, _, parameter)) { CloseParameterHelp(); return; }
            if (klammer != _klammer) { ShowParameterHelp(); return; }

            if (parameter != _parameter)
            {
                _parameter = parameter;
                ZeigeHilfe();
            }
        }
    }

    // Fragt den Dienst, zeigt die Treffer und wählt den vordersten.
    private void OeffneVorschlaege()
    {
        if (WirksameVorschlaege is not { } dienst || _vorschlagPopup is null || IsReadOnly) return;
        if (_dokument.Puffer.HatAuswahl) return;

        int caret = CaretIndex;
        _alle.Clear();
        try { dienst.Vorschlaege(_dokument, caret, _alle); }
        catch (Exception x) when (Anwendung.MeldeAusnahme(x)) { _alle.Clear(); }
        _alle.RemoveAll(v => string.IsNullOrEmpty(v.Text));
        _wortAnfang = WortAnfang(caret);
        _vorschlagPopup.IsOpen = true;
        Filtere();
    }

    private void Filtere()
    {
        string wort = Wort();

        // Zuerst alle, die mit dem Wort beginnen, dann die, die es enthalten.
        _gefiltert.Clear();
        foreach (CodeVorschlag v in _alle)
            if (v.Text.StartsWith(wort, StringComparison.OrdinalIgnoreCase)) _gefiltert.Add(v);
        if (wort.Length > 0)
            foreach (CodeVorschlag v in _alle)
                if (!v.Text.StartsWith(wort, StringComparison.OrdinalIgnoreCase) && v.Text.Contains(wort, StringComparison.OrdinalIgnoreCase))
                    _gefiltert.Add(v);

        if (_gefiltert.Count == 0)
        {
            CloseCompletion();
            return;
        }

        if (_vorschlagListe is { } liste)
        {
            _listeSetzt = true;
            try
            {
                liste.ItemsSource = _gefiltert.Select(v => v.Text).ToList();
                liste.SelectedIndex = 0;
            }
            finally { _listeSetzt = false; }
        }
        if (_vorschlagPopup is { } p) Positioniere(p, _wortAnfang, oben: false);
    }

    private void WaehleEintrag(int i)
    {
        if (_vorschlagListe is not { } liste) return;

        _listeSetzt = true;
        try
        {
            liste.SelectedIndex = i;
            liste.ScrollIntoView(liste.SelectedItem);
        }
        finally { _listeSetzt = false; }
    }

    // Die gerade gewählte Überladung mit hervorgehobenem Parameter.
    private void ZeigeHilfe()
    {
        if (_hilfePopup is null || _hilfeText is null) return;

        CodeSignatur s = _signaturen[_signatur];
        InlineCollection run = _hilfeText.Inlines;
        run.Clear();
        if (_signaturen.Count > 1) run.Add(new Run(string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.TrefferVon), _signatur + 1, _signaturen.Count) + "  "));
        run.Add(new Run(s.Name + "("));
        for (int i = 0; i < s.Parameter.Count; i++)
        {
            if (i > 0) run.Add(new Run(", "));
            run.Add(i == _parameter
                ? new Bold { Inlines = { new Run(s.Parameter[i]) } }
                : new Run(s.Parameter[i]));
        }
        run.Add(new Run(")"));
        if (!string.IsNullOrEmpty(s.Beschreibung)) run.Add(new Run("\n" + s.Beschreibung));

        _hilfePopup.IsOpen = true;
        // Über der Zeile des Aufrufs, nicht darunter: die Liste bedeckt die Zeilen nach dem Cursor.
        Positioniere(_hilfePopup, _klammer + 1, oben: true);
    }

    // Stellt das Popup unter oder über die Zeile des Index, an dessen Lage.
    private void Positioniere(Popup popup, int index, bool oben)
    {
        if (_ansicht is null) return;

        var (zeile, spalte) = _dokument.Position(Math.Clamp(index, 0, _dokument.Laenge));
        double x = _ansicht.ZeichenX(zeile, spalte);
        double y = _ansicht.ZeilenY(zeile) - _ansicht.Offset.Y;

        // Lage im Fenster: aus der Ansicht in Wurzelkoordinaten, senkrecht um den Bildlauf verschoben.
        Point p = _ansicht.LokalZuWurzel.Transform(new Point(x, oben ? y : y + _ansicht.ZeilenHoehe));
        if (oben && popup.Child is { } inhalt)
        {
            inhalt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            p = new Point(p.X, p.Y - inhalt.DesiredSize.Height);
        }

        popup.HorizontalOffset = p.X;
        popup.VerticalOffset = p.Y;
    }

    // Der offene Aufruf um den Index: Lage seiner Klammer, Name der Funktion und Nummer
    // des Parameters am Index. Zeichen in Zeichenketten, Zeichen und Kommentaren zählen
    // nicht; ein Semikolon beendet die Suche. Höchstens AufrufZeilen Zeilen und
    // AufrufZeichen Zeichen weit zurück.
    private (int Anfang, string Name, int Parameter)? Aufruf(int index)
    {
        int zeile = _dokument.ZeileVon(index);
        int klammern = 0;
        int gesehen = 0, parameter = 0;
        for (int z = zeile; z >= 0 && z > zeile - AufrufZeilen; z--)
        {
            ReadOnlySpan<char> text = _dokument.Zeile(z);

            int wert = z == zeile ? index - _dokument.ZeilenAnfang(z) : text.Length;
            _aufrufAbschnitte.Clear();
            _hervorhebung.Abschnitte(_dokument, z, _aufrufAbschnitte);
            // Rückwärts durch die Zeile; _aufrufAbschnitte ist nach vorn geordnet.
            int vorn = _aufrufAbschnitte.Count - 1;
            for (int i = wert - 1; i >= 0; i--)
            {
                if (++gesehen > AufrufZeichen) return null;
                while (vorn >= 0 && _aufrufAbschnitte[vorn].Anfang > i) vorn--;
                if (vorn >= 0 && i < _aufrufAbschnitte[vorn].Anfang + _aufrufAbschnitte[vorn].Laenge
                    && _aufrufAbschnitte[vorn].Art is
                        CodeArt.Zeichenkette or CodeArt.Zeichen or CodeArt.Kommentar)
                    continue;

                switch (text[i])
                {
                    case ')':
                        klammern++;
                        break;
                    case '(':
                        if (klammern > 0) { klammern--; break; }

                        // Der Name steht vor der Klammer; Leerraum dazwischen zählt nicht.
                        int ende = i;
                        while (ende > 0 && text[ende - 1] is '\t' or ' ') ende--;

                        int anfang = ende;
                        while (anfang > 0 && IstWortzeichen(text[anfang - 1])) anfang--;
                        if (anfang == ende) { parameter = 0; break; }

                        return (_dokument.ZeilenAnfang(z) + i, text[anfang..ende].ToString(), parameter);
                    case ',':
                        if (klammern == 0) parameter++;
                        break;
                    case ';':
                        return null;
                }
            }
        }
        return null;
    }

    private static bool IstWortzeichen(char c) => ICodeVorschlaege.IstStandardWortzeichen(c);

    private bool Wortzeichen(char c) => CompletionProvider?.IstWortzeichen(c) ?? ICodeVorschlaege.IstStandardWortzeichen(c);

    // Anfang und Ende des Wortes am Index.
    private int WortAnfang(int index)
    {
        int zeile = _dokument.ZeileVon(index);
        int zeilenAnfang = _dokument.ZeilenAnfang(zeile);
        ReadOnlySpan<char> text = _dokument.Zeile(zeile);
        int spalte = index - zeilenAnfang;
        while (spalte > 0 && Wortzeichen(text[spalte - 1])) spalte--;
        return zeilenAnfang + spalte;
    }

    private int WortEnde(int index)
    {
        int zeile = _dokument.ZeileVon(index);
        int zeilenAnfang = _dokument.ZeilenAnfang(zeile);
        ReadOnlySpan<char> text = _dokument.Zeile(zeile);
        int spalte = index - zeilenAnfang;
        while (spalte < text.Length && Wortzeichen(text[spalte])) spalte++;
        return zeilenAnfang + spalte;
    }

    // Was zwischen angefangenem Wort und Cursor steht; danach wird gefiltert.
    private string Wort()
    {
        int caret = CaretIndex;
        if (_wortAnfang < 0 || caret <= _wortAnfang) return "";

        var (zeile, spalte) = _dokument.Position(_wortAnfang);
        return new string(_dokument.Zeile(zeile).Slice(spalte, caret - _wortAnfang));
    }
}

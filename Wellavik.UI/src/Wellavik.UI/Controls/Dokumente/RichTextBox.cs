/*
 * Implements a multi-line rich text editor that stores its text in a FlowDocument but edits a
 * RichTextModell copy of it. Most edits run through Aendere: it snapshots the model for undo,
 * applies the step, writes the model back with Schreibe and then re-selects through Waehle. Undo
 * and redo swap whole model snapshots between two stacks. Keyboard, text input, IME composition
 * and pointer events reach the control through class handlers registered in the static
 * constructor, and these become caret moves or edits. The nested surface RtbFlaeche supplies the
 * layouts used for caret geometry, hit testing and line navigation, and it paints the selection
 * and the caret.
 */
using System.Text;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Controls.Text;
using Keys = Wellavik.UI.Eingabe.Key;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
///     Ein mehrzeiliges Bearbeitungsfeld mit Formatierung.
/// </summary>
/// <remarks>
///     <para>
///         Der Text sitzt als <see cref="FlowDocument" />; bearbeitet wird er als
///         <see cref="RichTextModell" />, das nach jeder Änderung zurückgeschrieben wird.
///         Bearbeitungen ergeben Einträge im Rückgängigspeicher (<see cref="UndoLimit" />,
///         Standard 100); aufeinanderfolgendes Tippen wird zusammengefasst.
///     </para>
///     <para>
///         Ein neues Dokument leert den Rückgängigspeicher; Änderungen am Dokument von außen
///         laden den Text neu und melden ebenfalls <see cref="TextChanged" />.
///     </para>
///     <para>
///         Neu gegenüber <see cref="TextBox" /> sind Formateingaben: <c>FontWeight</c>,
///         <c>FontStyle</c> und Unterstreichung wirken auf die Auswahl bzw. das Tippformat.
///         <c>Ctrl+B</c>, <c>Ctrl+I</c>, <c>Ctrl+U</c> schalten um.
///     </para>
/// </remarks>
public class RichTextBox : Control
{
    /// <summary>Abhängigkeitseigenschaft für <see cref="Document" />.</summary>
    public static readonly WellavikProperty<FlowDocument> DocumentProperty =
        WellavikProperty.Register<RichTextBox, FlowDocument>(
            nameof(Document), new PropertyMetadata<FlowDocument>(null)
            {
                Begrenzung = (_, d) => d ?? new FlowDocument(),
                Geaendert = (o, alt, neu) =>
                    ((RichTextBox)o).DokumentGewechselt(alt, neu)
            });

    /// <summary>Abhängigkeitseigenschaft für <see cref="IsReadOnly" />.</summary>
    public static readonly WellavikProperty<bool> IsReadOnlyProperty =
        WellavikProperty.Register<RichTextBox, bool>(nameof(IsReadOnly));

    /// <summary>Abhängigkeitseigenschaft für <see cref="AcceptsTab" />.</summary>
    public static readonly WellavikProperty<bool> AcceptsTabProperty =
        WellavikProperty.Register<RichTextBox, bool>(nameof(AcceptsTab));

    /// <summary>Abhängigkeitseigenschaft für <see cref="UndoLimit" />.</summary>
    public static readonly WellavikProperty<int> UndoLimitProperty =
        WellavikProperty.Register<RichTextBox, int>(
            nameof(UndoLimit),
            new PropertyMetadata<int>(100) { Validierung = n => n is >= 0 and <= 100_000 });

    /// <summary>Routed-Ereignis für <see cref="TextChanged" />.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> TextChangedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(TextChanged), RoutingStrategy.Bubble, typeof(RichTextBox));

    /// <summary>Routed-Ereignis für <see cref="SelectionChanged" />.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> SelectionChangedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(RichTextBox));

    /// <summary>
    /// Fill for selected text. The alpha of 102 out of 255 makes it partly transparent, and since
    /// OnRender paints it before the document, the text drawn on top stays readable.
    /// </summary>
    private static readonly SolidColorBrush Auswahlfarbe =
        new(Color.FromArgb(102, 0, 120, 212));

    /// <summary>Standardvorlage: Rahmen (<c>Border</c>) und Rollbereich (<c>PART_Rollbereich</c>).</summary>
    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<RichTextBox>((c, k) => c.Aufbau(k));

    /// <summary>
    /// Remembers the last successful Copy on this thread as the clipboard object, the plain text
    /// written and a model snapshot. Paste uses it to restore the exact formatting without going
    /// through RTF or HTML.
    /// </summary>
    [ThreadStatic]
    private static (IZwischenablage, string, RichTextModell)? s_eigeneKopie;

    /// <summary>
    /// Working copy of the document. Every offset below indexes into this model, not into the
    /// FlowDocument.
    /// </summary>
    private RichTextModell _modell = new();
    /// <summary>
    /// Anchor and caret are global character offsets. The anchor is the fixed end of a selection
    /// and the caret the moving end, so the anchor may be greater than the caret; code that needs
    /// an ordered range takes Min and Max.
    /// </summary>
    private int _anker;
    private int _caret;
    /// <summary>
    /// Set only while Schreibe pushes the model into the document, so VonAussen ignores the change
    /// notice caused by that write.
    /// </summary>
    private bool _schreibt;

    /// <summary>
    /// Each undo or redo entry holds a full model clone, the anchor and caret before the step, and
    /// the step kind. The kind "Tippen" decides whether later typing merges into the same entry.
    /// </summary>
    private readonly List<(RichTextModell Modell, int Anker, int Caret, string Art)> _rueckgaengig = [];
    private readonly List<(RichTextModell Modell, int Anker, int Caret, string Art)> _wiederholen = [];
    /// <summary>
    /// Caret position after the last typing step, or -1 when the last step was not typing. The next
    /// typed character merges into the previous entry only if it starts exactly here.
    /// </summary>
    private int _letzteTippStelle = -1;

    // Umschaltfenster: gilt nur für die nächste Eingabe
    private ZeichenFormat? _tippformat;
    /// <summary>
    /// Horizontal caret position remembered across Up and Down presses, so vertical moves keep
    /// their column through short lines. Horizontal moves, clicks and Home or End reset it to null.
    /// </summary>
    private double? _caretX;
    /// <summary>
    /// Surface and scroll viewer exist only after the template is built. Until then they are null,
    /// and every method that uses them checks for that first.
    /// </summary>
    private RtbFlaeche _flaeche;
    private ScrollViewer _rollen;
    /// <summary>
    /// Id of the pointer dragging a selection, or null when no drag is running. Set on press for
    /// non-touch pointers and cleared on release.
    /// </summary>
    private uint? _zieht;

    // Zusammengesetztes Zeichen (IME): der Zwischenstand sitzt schon als Text im
    // Modell, endgültig erst bei KompositionsArt.Ende.
    private string _komposition;
    /// <summary>
    /// Start offset of the in-progress composition text. Together with the length of _komposition
    /// it marks the span that is removed before each update.
    /// </summary>
    private int _kompositionStart;

    /// <summary>
    /// Runs once for the type. It makes the control focusable by default and routes input events to
    /// instance methods.
    /// </summary>
    static RichTextBox()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(RichTextBox), true);

        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(RichTextBox), KeyDownEvent,
            new RoutedEventHandler<KeyEventArgs>((s, e) => ((RichTextBox)s).Taste(e)));
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(RichTextBox), TextInputEvent,
            new RoutedEventHandler<TextInputEventArgs>((s, e) => ((RichTextBox)s).Zeichen(e)));
        EventManager.RegisterClassHandler<TextCompositionEventArgs>(
            typeof(RichTextBox), TextCompositionEvent,
            new RoutedEventHandler<TextCompositionEventArgs>(
                (s, e) => ((RichTextBox)s).Komposition(e)));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RichTextBox), PointerPressedEvent,
            new RoutedEventHandler<PointerEventArgs>((s, e) => ((RichTextBox)s).Druecken(e)));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RichTextBox), PointerMovedEvent,
            new RoutedEventHandler<PointerEventArgs>((s, e) => ((RichTextBox)s).Bewegen(e)));
        // On release only the drag marker is cleared, which ends selection extension in Bewegen.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RichTextBox), PointerReleasedEvent,
            new RoutedEventHandler<PointerEventArgs>((s, _) => ((RichTextBox)s)._zieht = null));
        EventManager.RegisterClassHandler<TappedEventArgs>(typeof(RichTextBox), DoubleTappedEvent,
            new RoutedEventHandler<TappedEventArgs>((s, e) => ((RichTextBox)s).Doppelt(e)));
        // On focus the caret rectangle is reported to the input manager so an on-screen keyboard
        // or IME can be placed.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(RichTextBox), GotFocusEvent,
            new RoutedEventHandler<RoutedEventArgs>((s, _) => ((RichTextBox)s).Meldung()));
        // Losing focus only repaints, because OnRender draws the caret only while the control has
        // focus.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(RichTextBox), LostFocusEvent,
            new RoutedEventHandler<RoutedEventArgs>((s, _) => ((RichTextBox)s)._flaeche?.InvalidateVisual()));
    }

    /// <summary>
    /// Marks the control for automation as a multi-line input field and starts with an empty
    /// document. Setting the document runs DokumentGewechselt, which builds the model and
    /// subscribes to outside changes.
    /// </summary>
    public RichTextBox()
    {
        Automation.Rolle = AutomationRolle.Eingabefeld;
        Automation.Zustand |= AutomationZustand.Mehrzeilig;
        SetValue(DocumentProperty, new FlowDocument());
    }

    /// <summary>Das gezeigte und bearbeitete Dokument.</summary>
    public FlowDocument Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    internal DokumentAnsicht Flaeche => _flaeche;
    protected override AutomationPeer OnCreateAutomationPeer() => new RichTextBoxAutomationPeer(this);

    /// <summary>Keine Änderungen aus der Oberfläche.</summary>
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>
    ///     Ob die Tabulatortaste ein Zeichen einfügt statt zum nächsten Bedienelement
    ///     zu gehen. In einem Listeneintrag rückt sie den Eintrag stets ein.
    /// </summary>
    public bool AcceptsTab
    {
        get => GetValue(AcceptsTabProperty);
        set => SetValue(AcceptsTabProperty, value);
    }

    /// <summary>Zahl der gespeicherten Schritte; 0 schaltet den Rückgängigspeicher ab.</summary>
    public int UndoLimit
    {
        get => GetValue(UndoLimitProperty);
        set => SetValue(UndoLimitProperty, value);
    }

    /// <summary>Position der Einfügemarke; Setzen hebt die Markierung auf.</summary>
    public int CaretPosition
    {
        get => _caret;
        // Setting the caret collapses the selection to one point. Waehle clamps the value, so for
        // example 500 on a 20-character text becomes 20.
        set => Waehle(value, value, erzwingen: false);
    }

    /// <summary>Die aktuelle Markierung als <see cref="TextRange" />.</summary>
    public TextRange Selection => new(this, _anker, _caret);

    /// <summary>Länge des Textes in Zeichen.</summary>
    public int Laenge => _modell.Laenge;

    /// <summary>Der ganze Text ohne Formatierung.</summary>
    public string Klartext => _modell.GanzerText;

    /// <summary>
    ///     Format für das nächste getippte Zeichen: das der vorigen Zeichenstelle, bis die
    ///     Einfügemarke bewegt oder der Text geändert wird.
    /// </summary>
    public ZeichenFormat Tippformat =>
        _tippformat ?? _modell.FormatBei(Math.Min(_anker, _caret));

    /// <summary>Ob <see cref="Undo" /> etwas zurücknimmt.</summary>
    public bool CanUndo => _rueckgaengig.Count > 0 && !IsReadOnly;

    /// <summary>Ob <see cref="Redo" /> etwas wiederherstellt.</summary>
    public bool CanRedo => _wiederholen.Count > 0 && !IsReadOnly;

    /// <summary>
    /// Both this property and the internal Flaeche return the same surface; it is null before the
    /// template has been applied.
    /// </summary>
    public DokumentAnsicht Ansicht => _flaeche;
    internal RichTextModell Modell => _modell;

    /// <inheritdoc cref="TextChangedEvent" />
    public event RoutedEventHandler<RoutedEventArgs> TextChanged
    {
        add => AddHandler(TextChangedEvent, value);
        remove => RemoveHandler(TextChangedEvent, value);
    }

    /// <inheritdoc cref="SelectionChangedEvent" />
    public event RoutedEventHandler<RoutedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>Die Standardvorlage des Steuerelements.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Builds the visual tree: the editing surface inside a scroll viewer inside a border. It also
    /// stores the surface and viewer in fields, which caret, hit-test and scroll code depend on.
    /// </summary>
    private UIElement Aufbau(VorlagenKontext k)
    {
        _flaeche = new RtbFlaeche(this) { Document = Document };
        // Takes the template part named PART_Rollbereich, with a new viewer holding the surface as
        // fallback. Horizontal scrolling is switched off.
        _rollen = k.Teil<ScrollViewer>("PART_Rollbereich", new ScrollViewer
        {
            Content = _flaeche, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        // The border forwards the control's background, border brush, border thickness and padding
        // through template bindings.
        var rand = new Border { Child = _rollen };
        // Farben, Rand und Innenabstand folgen dem Steuerelement.
        k.Binde(rand, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rand, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rand, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(rand, Border.PaddingProperty, PaddingProperty);
        return rand;
    }

    // ---------------------------------------------- Auswahl und Tippen

    /// <summary>Markiert den ganzen Inhalt; die Einfügemarke bleibt am Ende.</summary>
    public void SelectAll() => Waehle(0, Laenge);

    /// <summary>Markiert das Stück ab <paramref name="start" /> über <paramref name="laenge" /> Zeichen.</summary>
    public void Select(int start, int laenge) => Waehle(start, start + laenge);

    /// <summary>
    ///     Ersetzt die Markierung durch <paramref name="text" /> im aktuellen Tippformat.
    /// </summary>
    public void InsertText(string text)
    {
        // A null text throws even when the control is read-only; an empty string is allowed and
        // simply deletes the selection.
        ArgumentNullException.ThrowIfNull(text);
        if (IsReadOnly)
        {
            return;
        }

        // All inserted text shares one format, the typing format taken before deletion. Example:
        // anchor 7, caret 3 and text "xy" delete 3..7, insert at 3 and leave the caret at 5.
        Aendere("Einfuegen", () =>
        {
            int von = Math.Min(_anker, _caret), bis = Math.Max(_anker, _caret);
            // Read before Loesche, because Tippformat looks at the model at the selection start
            // and deleting first could change that result.
            ZeichenFormat fmt = Tippformat;
            _modell.Loesche(von, bis);
            int e = _modell.Einfuegen(von, text, fmt);
            (_anker, _caret) = (e, e);
        });
    }

    // ---------------------------------------- Zwischenablage und Rückgängig

    /// <summary>
    ///     Schreibt die Auswahl in die Zwischenablage (RTF, HTML, Text). Nichts
    ///     geschieht ohne Markierung oder ohne Zwischenablage.
    /// </summary>
    public bool Copy()
    {
        // Copy checks thread access but not IsReadOnly, so text can be copied out of a read-only
        // box.
        PruefeZugriff();
        // Returns false when there is no selection, no input manager or no clipboard.
        if (_anker == _caret || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } uhr)
        {
            return false;
        }

        // Ausschnitt takes anchor and caret as given, in either order.
        RichTextModell stueck = _modell.Ausschnitt(_anker, _caret);
        string text = stueck.GanzerText;
        try
        {
            // Clipboards that support several formats get plain text plus RTF and HTML built from
            // the copied piece. Others get plain text only.
            bool ok = uhr is IZwischenablageFormate formate
                ? schreibe(formate, text, stueck)
                : uhr.SchreibeText(text.AsSpan());
            if (ok)
            {
                // Only a successful write updates the remembered copy, so a failed Copy never
                // makes Paste trust stale data.
                s_eigeneKopie = (uhr, text, stueck);
            }

            return ok;
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return false;
        }

        // Renders the copied piece into a temporary FlowDocument, because the RTF and HTML writers
        // work on documents rather than on the model.
        static bool schreibe(
            IZwischenablageFormate formate, string text, RichTextModell stueck)
        {
            var dokument = new FlowDocument();
            stueck.In(dokument);
            return formate.SchreibeFormate(text.AsSpan(), [
                ("text/rtf", DokumentRtf.Schreibe(dokument)),
                ("text/html", DokumentHtml.Schreibe(dokument))
            ]);
        }
    }

    /// <summary>Kopiert die Auswahl und entfernt sie.</summary>
    public bool Cut()
    {
        // Cutting needs a successful copy first, so without a selection, without a clipboard or in
        // read-only mode nothing is removed and false is returned.
        if (IsReadOnly || !Copy())
        {
            return false;
        }

        // Deletion is its own undo step of kind "Ausschneiden", and afterwards both ends sit at
        // the former selection start.
        Aendere("Ausschneiden", () =>
        {
            int von = Math.Min(_anker, _caret), bis = Math.Max(_anker, _caret);
            _modell.Loesche(von, bis);
            (_anker, _caret) = (_anker = von, _caret = von);
        });
        return true;
    }

    /// <summary>Ersetzt die Auswahl durch den Zwischenablageinhalt.</summary>
    public bool Paste()
    {
        PruefeZugriff();
        // Returns false in read-only mode or when no clipboard is reachable.
        if (IsReadOnly || EingabeVerwaltung.Von(this)?.Zwischenablage is not { } uhr)
        {
            return false;
        }

        RichTextModell stueck = null;
        string text;
        try
        {
            text = uhr.LeseText();
            // When the clipboard object is the one last written by Copy and its text still
            // matches, the remembered model is cloned and inserted with all formatting. The clone
            // keeps later edits from changing the stored snapshot.
            if (s_eigeneKopie is (var k, var kText, var kStueck) && ReferenceEquals(k, uhr) && text == kText)
            {
                stueck = kStueck.Klone();
            }
            else if (uhr is IZwischenablageFormate formate)
            {
                // Otherwise RTF is preferred over HTML. If neither format is present, stueck stays
                // null and plain text is used.
                if (formate.LeseFormat("text/rtf") is { } rtf)
                {
                    stueck = RichTextModell.Aus(DokumentRtf.Lies(rtf));
                }
                else if (formate.LeseFormat("text/html") is { } html)
                {
                    stueck = RichTextModell.Aus(DokumentHtml.Lies(html));
                }
            }
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return false;
        }

        // Pasting fails only when no formatted piece was found and no plain text was read either.
        if (stueck is null && text is null)
        {
            return false;
        }

        Aendere("Einfuegen", () =>
        {
            int von = Math.Min(_anker, _caret), bis = Math.Max(_anker, _caret);
            // The typing format is read before deletion. It is used only for plain text; a
            // formatted piece keeps its own formats.
            ZeichenFormat fmt = Tippformat;
            _modell.Loesche(von, bis);
            // ohne Formattext gilt das Tippformat der Stelle
            int e = stueck is not null
                ? _modell.Einfuegen(von, stueck)
                : _modell.Einfuegen(von, text, fmt);
            (_anker, _caret) = (_anker = e, _caret = e);
        });
        // A paste of an empty string still counts as a successful edit and records an undo step.
        return true;
    }

    /// <summary>Nimmt den letzten Eintrag des Rückgängigspeichers zurück.</summary>
    public bool Undo() => Wechsle(_rueckgaengig, _wiederholen);

    /// <summary>Holt den letzten Eintrag des Wiederholenspeichers zurück.</summary>
    public bool Redo() => Wechsle(_wiederholen, _rueckgaengig);

    /// <summary>Schaltet die Fettschrift um: ist das erste Zeichen der Markierung fett, fällt sie weg.</summary>
    public void ToggleBold() => Umschalten(f => f.Fett, f => f with { Gewicht = f.Fett ? 400 : 700 });

    /// <summary>Schaltet die Schrägschrift um.</summary>
    public void ToggleItalic() => Umschalten(f => f.Kursiv,
        f => f with { Stil = f.Kursiv ? FontStyle.Normal : FontStyle.Italic });

    /// <summary>Schaltet die Unterstreichung um.</summary>
    public void ToggleUnderline() => Umschalten(f => f.Linien.HasFlag(TextDecorations.Underline),
        f => f with { Linien = f.Linien ^ TextDecorations.Underline });

    /// <summary>Richtet die betroffenen Absätze aus.</summary>
    public void Ausrichten(Wellavik.UI.Text.TextAusrichtung ausrichtung) => Absatz("Ausrichten",
        a => a.Ausrichtung = ausrichtung);

    /// <summary>
    ///     Schaltet bei allen Absätzen der Auswahl die Aufzählung mit dieser
    ///     Markierung ein; hat der erste Absatz sie bereits, fällt sie weg.
    /// </summary>
    public void ToggleListe(TextMarkerStyle marke)
    {
        // The paragraph holding the selection start decides the new state for every paragraph in
        // the selection.
        int ab = _modell.Lage(Math.Min(_anker, _caret)).Absatz;
        // Example: if the first paragraph already has Disc bullets and Disc is requested, all
        // selected paragraphs lose their list; otherwise all get Disc.
        bool aus = _modell.Absaetze[ab].Liste == marke;   // Vor dem Eintrag angesehen
        Absatz("Liste", a => a.Liste = aus ? TextMarkerStyle.None : marke);
    }

    /// <summary>
    ///     Rückt die Absätze der Auswahl um einen ganzen Schritt ein (oder,
    ///     bei negativer Zahl, aus) — zwischen Ebene 0 und 8.
    /// </summary>
    public void Einruecken(int schritte) => Absatz("Einzug",
        a => a.Ebene = Math.Clamp(a.Ebene + schritte, 0, 8));

    // --------------------------------------------------------- von außen

    private void DokumentGewechselt(FlowDocument alt, FlowDocument neu)
    {
        // Only the old document is unsubscribed. The coercion in the property metadata replaces
        // null with a new FlowDocument, so neu is never null here.
        if (alt is not null)
        {
            alt.Geaendert -= VonAussen;
        }

        neu.Geaendert += VonAussen;
        if (_flaeche is not null)
        {
            _flaeche.Document = neu;
        }

        // A new document rebuilds the model and clears both history stacks, because their
        // snapshots belong to the old text.
        _modell = RichTextModell.Aus(neu);
        _rueckgaengig.Clear();
        _wiederholen.Clear();
        // The caret moves to the start, and SelectionChanged is raised only if anchor or caret
        // actually changed.
        Waehle(0, 0);
    }

    private void VonAussen(object sender, EventArgs e)
    {
        // Change notices raised while Schreibe writes the model are ignored, so the box does not
        // re-read its own edit.
        if (_schreibt)
        {
            return;
        }

        // The model is rebuilt from the document. The undo stacks are left as they are.
        _modell = RichTextModell.Aus(Document);
        // The old selection is clamped to the new length. Example: caret 50 after the text shrinks
        // to 30 characters becomes 30.
        Waehle(Math.Min(_anker, Laenge), Math.Min(_caret, Laenge));
        RaiseEvent(new RoutedEventArgs(TextChangedEvent));
    }

    // --------------------------------------------------------- Bearbeiten

    private void Aendere(string art, Action schritt)
    {
        (RichTextModell, int, int, string) vor = (_modell.Klone(), _anker, _caret, art);
        // The snapshot was taken before the step runs, so undo restores the state before the step,
        // including the old selection.
        schritt();
        // Typing merges into the last entry only when that entry is also typing, no redo is
        // pending, and the caret before this step equals the caret after the last typing step.
        // Example: "a" typed at 5 leaves _letzteTippStelle at 6; "b" typed at 6 merges, but a
        // click elsewhere first starts a new entry.
        bool fortsetzung = art == "Tippen" && _rueckgaengig.Count > 0 &&
                           _rueckgaengig[^1].Art == "Tippen" && _wiederholen.Count == 0 &&
                           _letzteTippStelle == vor.Item3;
        if (!fortsetzung)
        {
            Merke(_rueckgaengig, vor);
        }

        // Any non-typing step sets the marker to -1, so typing after a deletion or format change
        // begins a new undo entry.
        _letzteTippStelle = art == "Tippen" ? _caret : -1;
        // Any new edit makes the redo history invalid.
        _wiederholen.Clear();
        // A pending one-shot typing format is consumed by any edit.
        _tippformat = null;
        // The model is written to the document before TextChanged is raised, so handlers already
        // see the new document.
        Schreibe();
        RaiseEvent(new RoutedEventArgs(TextChangedEvent));
        // Forced so SelectionChanged is raised after every edit, even when the offsets stay the
        // same, for example after a format change.
        Waehle(_anker, _caret, erzwingen: true);
    }

    /// <summary>
    /// Appends an entry and drops the oldest when the stack grows past UndoLimit. Example: with a
    /// limit of 100, the 101st entry removes index 0.
    /// </summary>
    private void Merke(List<(RichTextModell, int, int, string)> stapel, (RichTextModell, int, int, string) eintrag)
    {
        // A limit of 0 records nothing, which turns undo off.
        if (UndoLimit == 0)
        {
            return;
        }

        stapel.Add(eintrag);
        if (stapel.Count > UndoLimit)
        {
            stapel.RemoveAt(0);
        }
    }

    /// <summary>
    /// Moves one step from one stack to the other: it pops the newest entry and pushes a clone of
    /// the current state under the same step kind, then makes the popped model the live one. The
    /// push uses Add directly, without the limit check in Merke.
    /// </summary>
    private bool Wechsle(List<(RichTextModell, int, int, string)> von,
        List<(RichTextModell, int, int, string)> nach)
    {
        // Undo and redo are both blocked in read-only mode.
        if (von.Count == 0 || IsReadOnly)
        {
            return false;
        }

        (RichTextModell Modell, int Anker, int Caret, string Art) geholt = von[^1];
        von.RemoveAt(von.Count - 1);
        nach.Add((_modell.Klone(), _anker, _caret, geholt.Art));
        // The stored clone becomes the working model itself. This is why snapshots are always
        // cloned before they are stored.
        _modell = geholt.Modell;
        (_anker, _caret) = (geholt.Anker, geholt.Caret);
        // After undo or redo, the next typed character always starts a fresh entry.
        _letzteTippStelle = -1;
        Schreibe();
        RaiseEvent(new RoutedEventArgs(TextChangedEvent));
        Waehle(_anker, _caret, erzwingen: true);
        return true;
    }

    /// <summary>Schreibt das Modell ins Dokument und meldet die Änderung.</summary>
    private void Schreibe()
    {
        // The flag is reset in finally, so an exception during writing cannot leave the box
        // ignoring outside changes.
        _schreibt = true;
        try
        {
            // The whole model is written into the document, then the document is told it changed.
            _modell.In(Document);
            Document.Melde();
        }
        finally
        {
            _schreibt = false;
        }
    }

    /// <summary>
    /// Applies a paragraph-level change to every paragraph touched by the selection, as one
    /// undoable step of the given kind.
    /// </summary>
    private void Absatz(string art, Action<EditAbsatz> aendern)
    {
        if (IsReadOnly)
        {
            return;
        }

        Aendere(art, () => _modell.Absatzformat(_anker, _caret, aendern));
    }

    /// <summary>
    /// Toggles one character attribute. ist tests the attribute and umschalten flips it.
    /// </summary>
    private void Umschalten(Func<ZeichenFormat, bool> ist, Func<ZeichenFormat, ZeichenFormat> umschalten)
    {
        if (IsReadOnly)
        {
            return;
        }

        // Without a selection only the typing format changes. There is no undo entry, and the
        // change is dropped by the next caret move or edit.
        if (_anker == _caret)
        {
            _tippformat = umschalten(Tippformat);
            return;
        }

        // The first selected character decides the direction: FormatBei(start + 1) is the format
        // of the character at the start. If it lacks the attribute, an is true and the whole range
        // gets it; otherwise the whole range loses it.
        bool an = !ist(_modell.FormatBei(Math.Min(_anker, _caret) + 1));
        // Characters already in the target state are left unchanged. Example: for "ab" with only b
        // bold, a is not bold, so a becomes bold and b stays bold instead of flipping.
        Aendere("Format", () => _modell.Formatiere(_anker, _caret,
            f => ist(f) == an ? f : umschalten(f)));
    }

    // ---------------------------------------------- Formateigenschaften

    /// <summary>Wirkt von außen: Auswahl, Tippformat oder (bei Ausrichtung) die Absätze.</summary>
    internal bool Wende(int von, int bis, WellavikProperty eigenschaft, object wert)
    {
        Func<ZeichenFormat, ZeichenFormat> aendern;
        if (eigenschaft == TextElement.FontFamilyProperty && wert is string familie)
        {
            aendern = f => f with { Familie = familie };
        }
        else if (eigenschaft == TextElement.FontSizeProperty && wert is double groesse && groesse > 0 && groesse <= 10000)
        {
            aendern = f => f with { Groesse = groesse };
        }
        else if (eigenschaft == TextElement.FontWeightProperty && wert is int gewicht)
        {
            aendern = f => f with { Gewicht = gewicht };
        }
        else if (eigenschaft == TextElement.FontStyleProperty && wert is FontStyle stil)
        {
            aendern = f => f with { Stil = stil };
        }
        else if (eigenschaft == TextElement.ForegroundProperty)
        {
            // Any value is accepted for the foreground. A value that is not a Brush becomes null
            // in the format.
            aendern = f => f with { Farbe = wert as Brush };
        }
        else if (eigenschaft == Inline.TextDecorationsProperty && wert is TextDecorations linien)
        {
            aendern = f => f with { Linien = linien };
        }
        else if (eigenschaft == Inline.BackgroundProperty)
        {
            aendern = f => f with { Hintergrund = wert as Brush };
        }
        else if (eigenschaft == Inline.BaselineAlignmentProperty && wert is BaselineAlignment lage)
        {
            aendern = f => f with { Lage = lage };
        }
        else
        {
            aendern = null;
        }

        // Read-only returns false even for valid properties, before anything is changed.
        if (IsReadOnly)
        {
            return false;
        }

        // Text alignment is a paragraph property, so it goes to the paragraphs of the range rather
        // than to the character formats.
        if (eigenschaft == Block.TextAlignmentProperty && wert is Wellavik.UI.Text.TextAusrichtung ausrichtung)
        {
            Aendere("Ausrichten", () => _modell.Absatzformat(von, bis, a => a.Ausrichtung = ausrichtung));
            return true;
        }

        if (aendern is null)
        {
            return false;
        }

        // An empty range changes only the typing format, as in Umschalten.
        if (von == bis)
        {
            _tippformat = aendern(Tippformat);
        }
        else
        {
            Aendere("Format", () => _modell.Formatiere(von, bis, aendern));
        }

        return true;
    }

    /// <summary>Liest das Format der Markierung (oder des Tippformats); verschiedene Werte melden nichts.</summary>
    internal object Lies(int von, int bis, WellavikProperty eigenschaft)
    {
        Func<ZeichenFormat, object> nimm;
        if (eigenschaft == TextElement.FontFamilyProperty) nimm = f => f.Familie;
        else if (eigenschaft == TextElement.FontSizeProperty) nimm = f => f.Groesse;
        else if (eigenschaft == TextElement.FontWeightProperty) nimm = f => f.Gewicht;
        else if (eigenschaft == TextElement.FontStyleProperty) nimm = f => f.Stil;
        else if (eigenschaft == TextElement.ForegroundProperty) nimm = f => f.Farbe;
        else if (eigenschaft == Inline.TextDecorationsProperty) nimm = f => f.Linien;
        else if (eigenschaft == Inline.BackgroundProperty) nimm = f => f.Hintergrund;
        else if (eigenschaft == Inline.BaselineAlignmentProperty) nimm = f => f.Lage;
        else nimm = _ => null;

        // An empty range reports the format at that point, which is the format of the preceding
        // character.
        if (von == bis)
        {
            // An der Einfügemarke gilt das Format des vorigen Zeichens, damit
            // das Werkzeug die Wirkung des nächsten Tippens zeigt.
            return nimm(_modell.FormatBei(von));
        }

        // einheitlich here means that no character has been seen yet. The first real character
        // fills erst, and any later differing value returns null at once.
        object erst = null;
        bool einheitlich = true;
        for (int i = von; i < bis; i++)
        {
            int m = _modell.Lage(i).Absatz;
            // Offsets at a paragraph's end are the boundary to the next paragraph. They carry no
            // character format and are skipped. Example: in "ab" followed by "cd", the boundary
            // after b is skipped and a, b, c and d are compared.
            if (_modell.Lage(i).Stelle >= _modell.Absaetze[m].Laenge)
            {
                continue;   // Grenze am Absatzende: betrifft keines seiner Zeichen
            }

            // FormatBei(i + 1) is the format of the character at offset i.
            object wert = nimm(_modell.FormatBei(i + 1));
            if (einheitlich)
            {
                erst = wert;
                einheitlich = false;
            }
            else if (!Equals(erst, wert))
            {
                return null;
            }
        }

        return erst;
    }

    // ---------------------------------------------- Markierung und Sicht

    private void Waehle(int anker, int caret, bool erzwingen = false)
    {
        anker = Math.Clamp(anker, 0, Laenge);
        caret = Math.Clamp(caret, 0, Laenge);
        bool neu = anker != _anker || caret != _caret;
        (_anker, _caret) = (anker, caret);
        if (neu)
        {
            // Any actual move drops the one-shot typing format, so Ctrl+B with no selection
            // applies only until the caret moves.
            _tippformat = null;
        }

        _flaeche?.InvalidateVisual();
        BringeCaretInSicht();
        Meldung();
        // erzwingen raises SelectionChanged even without movement; edits and undo use it.
        if (neu || erzwingen)
        {
            RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
        }
    }

    /// <summary>Rechteck des Caret relativ zur Bearbeitungsfläche.</summary>
    public Rect CaretRechteck() => _flaeche?.CaretBei(_caret) ?? default;

    /// <summary>
    /// Scrolls the viewer so the caret rectangle is visible.
    /// </summary>
    private void BringeCaretInSicht()
    {
        if (_flaeche is null || _rollen is null)
        {
            return;
        }

        Rect o = _flaeche.CaretBei(_caret);
        // A zero height means the surface has no layout for the caret yet, and scrolling is
        // skipped.
        if (o.Height > 0)
        {
            _rollen.ScrollIntoView(o);
        }
    }

    /// <summary>
    /// Tells the input manager where text input happens and which keyboard type to use. This only
    /// works while the control is focused and its surface exists.
    /// </summary>
    private void Meldung()
    {
        if (!IsFocused || EingabeVerwaltung.Von(this) is not { } verw || _flaeche is null)
        {
            return;
        }

        Rect caret = _flaeche.CaretBei(_caret);
        Matrix m = Matrix.Identity;
        int tiefe = 0;
        // Builds the transform from surface coordinates to this control by multiplying each
        // parent's local transform while walking up the visual tree. MaxBaumTiefe bounds the walk.
        for (Visual v = _flaeche; v is not null && !ReferenceEquals(v, this) && tiefe < MaxBaumTiefe;
             v = v.VisualParent, tiefe++)
        {
            m *= v.LokalZuEltern;
        }

        // Only the caret's origin is transformed. Width and height are passed unchanged.
        Point an = m.Transform(new Point(caret.X, caret.Y));
        // A read-only box asks for no keyboard; otherwise a text keyboard is requested.
        verw.MeldeTexteingabe(this, true,
            new Rect(an.X, an.Y, caret.Width, caret.Height),
            IsReadOnly ? Tastaturart.Keine : Tastaturart.Text,
            Eingabeaktion.Standard, true, false);
    }

    // ------------------------------------------- Tasten, Zeichen, Zeigen

    private void Zeichen(TextInputEventArgs e)
    {
        if (e.Handled || IsReadOnly)
        {
            return;
        }

        System.Text.Rune r = e.Zeichen;
        // Control characters other than tab are ignored here; keys such as Enter and Backspace are
        // handled in Taste.
        if (System.Text.Rune.IsControl(r) && r.Value != '\t')
        {
            return;   // Steuerzeichen kommen über die Tasten
        }

        e.Handled = true;
        // A Rune outside the Basic Multilingual Plane becomes two UTF-16 units here, and both are
        // inserted together.
        string s = r.ToString();
        // Replacing a selection is kind "Ersetzen", which never merges. The next typed character
        // also starts a new entry, because it follows a non-typing entry.
        Aendere(_anker == _caret ? "Tippen" : "Ersetzen", () =>
        {
            int von = Math.Min(_anker, _caret), bis = Math.Max(_anker, _caret);
            ZeichenFormat fmt = Tippformat;
            _modell.Loesche(von, bis);
            int ende = _modell.Einfuegen(von, s, fmt);
            (_anker, _caret) = (ende, ende);
        });
    }

    /// <summary>
    /// Handles IME composition. Intermediate text is kept in the model underlined, and only the
    /// final text becomes an undoable edit.
    /// </summary>
    private void Komposition(TextCompositionEventArgs e)
    {
        if (e.Handled || IsReadOnly)
        {
            return;
        }

        e.Handled = true;
        if (e.Art == KompositionsArt.Beginn)
        {
            // An existing selection is first deleted through InsertText as its own undo step.
            if (_anker != _caret)
            {
                InsertText("");   // Auswahl durch nichts ersetzen, neuer Schritt
            }

            _kompositionStart = _caret;
            _komposition = "";
        }

        // Updates or an end without a preceding start are consumed but ignored.
        if (_komposition is null)
        {
            return;   // Aktualisierung ohne Beginn: nichts angefangen
        }

        // The format is read before the previous intermediate text is removed.
        ZeichenFormat fmt = Tippformat;
        // Removes the current intermediate text. On the first pass it is empty, so nothing is
        // removed.
        _modell.Loesche(_kompositionStart, _kompositionStart + _komposition.Length);
        // At the end the intermediate text is already gone from the model. InsertText then
        // snapshots that model, so undo returns to the text before composition.
        if (e.Art == KompositionsArt.Ende)
        {
            _komposition = null;
            Waehle(_kompositionStart, _kompositionStart);
            if (e.Text.Length > 0)
            {
                InsertText(e.Text);   // trägt Rückgängigschritt und Schreiben
            }
            else
            {
                // An empty result only has to remove the intermediate text from the document; no
                // undo entry and no TextChanged follow.
                Schreibe();           // Löschung: Dokument nachführen
            }

            return;
        }

        // Spätere Aktualisierungen ersetzen nur den Zwischenstand,
        // ein eigener Rückgängigschritt entsteht nicht.
        _komposition = e.Text;
        // Intermediate text is shown with an added underline on top of the typing format.
        ZeichenFormat mitLinie = fmt with { Linien = fmt.Linien | TextDecorations.Underline };
        // The intermediate text is written straight to the model, bypassing Aendere. No undo entry
        // and no TextChanged are produced, and the caret ends after the text.
        int caret = _modell.Einfuegen(_kompositionStart, e.Text, mitLinie);
        Schreibe();
        Waehle(caret, caret);
    }

    /// <summary>
    /// Maps keys to actions. A matched case marks the event handled even if its action had no
    /// effect, for example Undo with an empty stack.
    /// </summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        ModifierKeys mod = e.Modifikatoren;
        bool strg = (mod & ModifierKeys.Control) != 0;
        bool umsch = (mod & ModifierKeys.Shift) != 0;
        bool behandelt = true;
        switch (e.Key)
        {
            case Keys.Left or Keys.Right:
            {
                // In einer Zeile von rechts nach links kehren die Pfeiltasten die Richtung um.
                bool nachRechts = e.Key == Keys.Right == !ZeileVonRechts(_caret);
                // Right moves to higher offsets in a left-to-right line and to lower offsets in a
                // right-to-left line; Left does the opposite. Ctrl moves by words, and Shift keeps
                // the anchor to extend the selection.
                Bewege(nachRechts ? strg ? WortRechts(_caret) : Rechts(_caret)
                                  : strg ? WortLinks(_caret) : Links(_caret), umsch);
                break;
            }
            // Vertical moves keep the remembered column, and Senkrecht sets it on the first press.
            case Keys.Up:
                Bewege(Senkrecht(-1), umsch, merkeX: false);
                break;
            case Keys.Down:
                Bewege(Senkrecht(+1), umsch, merkeX: false);
                break;
            case Keys.Home:
                // Ctrl+Home and Ctrl+End go to the ends of the whole text. Without Ctrl they go to
                // the ends of the visual line.
                Bewege(strg ? 0 : ZeilenRand(anfang: true), umsch);
                break;
            case Keys.End:
                Bewege(strg ? Laenge : ZeilenRand(anfang: false), umsch);
                break;
            case Keys.A when strg && !umsch:
                SelectAll();
                break;
            case Keys.Z when strg && !umsch:
                Undo();
                break;
            case Keys.Y when strg && !umsch:
            case Keys.Z when strg && umsch:
                Redo();
                break;
            case Keys.B when strg && !umsch:
                ToggleBold();
                break;
            case Keys.I when strg && !umsch:
                ToggleItalic();
                break;
            case Keys.U when strg && !umsch:
                ToggleUnderline();
                break;
            // This case must stay before the plain Ctrl+L case, because that one also matches when
            // Shift is held.
            case Keys.L when strg && umsch:
                ToggleListe(TextMarkerStyle.Disc);
                break;
            case Keys.L when strg:
                Ausrichten(Wellavik.UI.Text.TextAusrichtung.Links);
                break;
            // The alignment shortcuts do not test Shift, so Ctrl+Shift+E, R and J align as well.
            case Keys.E when strg:
                Ausrichten(Wellavik.UI.Text.TextAusrichtung.Zentriert);
                break;
            case Keys.R when strg:
                Ausrichten(Wellavik.UI.Text.TextAusrichtung.Rechts);
                break;
            case Keys.J when strg:
                Ausrichten(Wellavik.UI.Text.TextAusrichtung.Blocksatz);
                break;
            case Keys.C when strg && !umsch:
            case Keys.Insert when strg && !umsch:
                Copy();
                break;
            case Keys.X when strg && !umsch:
            // Shift+Delete cuts and Shift+Insert pastes. These cases come before the plain Delete
            // case, so Shift+Delete never deletes a single character.
            case Keys.Delete when umsch && !strg:
                Cut();
                break;
            case Keys.V when strg && !umsch:
            case Keys.Insert when umsch && !strg:
                Paste();
                break;
            // In read-only mode Backspace, Delete, Enter and Tab fall through to default and stay
            // unhandled.
            case Keys.Back when !IsReadOnly:
                Loesche(rueckwaerts: true, wort: strg);
                break;
            case Keys.Delete when !IsReadOnly:
                Loesche(rueckwaerts: false, wort: strg);
                break;
            // Enter inserts a line feed through InsertText; Ctrl+Enter is left unhandled.
            case Keys.Enter when !IsReadOnly && !strg:
                InsertText("\n");
                break;
            // Tab is taken only when AcceptsTab is set or the caret is in a list item. In a list
            // it indents, and Shift+Tab outdents; otherwise it inserts a tab character.
            case Keys.Tab when !IsReadOnly && !strg && (AcceptsTab || ImListeneintrag()):
                if (ImListeneintrag())
                {
                    Einruecken(umsch ? -1 : +1);
                }
                else
                {
                    InsertText("\t");
                }

                break;
            default:
                behandelt = false;
                break;
        }

        if (behandelt)
        {
            e.Handled = true;
        }
    }

    /// <summary>Ob der Absatz der Einfügemarke ein Listeneintrag ist.</summary>
    private bool ImListeneintrag() => _modell.Absaetze[_modell.Lage(_caret).Absatz].Liste != TextMarkerStyle.None;

    /// <param name="merkeX">
    ///     Ob die gemerkte Spalte verworfen wird; senkrechte Bewegungen behalten sie.
    /// </param>
    private void Bewege(int ziel, bool erweitern, bool merkeX = true)
    {
        // Horizontal moves reset the remembered column. Up and Down pass false to keep it.
        if (merkeX)
        {
            _caretX = null;
        }

        // When extending, the anchor stays and only the caret moves.
        Waehle(erweitern ? _anker : ziel, ziel);
    }

    /// <summary>
    /// Handles Backspace and Delete, including list and indent removal at paragraph starts.
    /// </summary>
    private void Loesche(bool rueckwaerts, bool wort)
    {
        // With a selection, either key simply deletes the selection.
        if (_anker != _caret)
        {
            InsertText("");
            return;
        }

        // The target is one step or one word away, in the chosen direction.
        int ziel = rueckwaerts ? wort ? WortLinks(_caret) : Links(_caret)
                               : wort ? WortRechts(_caret) : Rechts(_caret);
        // The target equals the caret only at the very start of the text for Backspace, or at the
        // very end for Delete.
        if (ziel == _caret)
        {
            // Am Textrand: Rückwärts hebt die Liste auf oder rückt aus
            if (rueckwaerts && _modell.Absaetze[_modell.Lage(_caret).Absatz] is var ab &&
                (ab.Liste != TextMarkerStyle.None || ab.Ebene > 0))
            {
                // At the start of the text, Backspace first removes a list marker. Without a list
                // it lowers the indent level by one, so repeated presses step back to level 0.
                Absatz("Liste", a =>
                {
                    if (a.Liste != TextMarkerStyle.None)
                    {
                        a.Liste = TextMarkerStyle.None;
                    }
                    else
                    {
                        a.Ebene--;
                    }
                });
            }

            return;
        }

        // Backspace at the start of a list paragraph removes the list instead of joining the
        // paragraph with the one before it.
        if (rueckwaerts && _modell.Lage(_caret).Stelle == 0 &&
            _modell.Absaetze[_modell.Lage(_caret).Absatz] is { Liste: var listeM} && listeM != TextMarkerStyle.None)
        {
            Absatz("Liste", a => a.Liste = TextMarkerStyle.None);
            return;
        }

        // Deletes between caret and target in either direction and collapses the selection at the
        // lower end.
        Aendere("Loeschen", () =>
        {
            _modell.Loesche(Math.Min(ziel, _caret), Math.Max(ziel, _caret));
            _anker = _caret = Math.Min(ziel, _caret);
        });
    }

    /// <summary>Ob die Zeile an dieser Stelle von rechts nach links läuft (Arabisch, Hebräisch).</summary>
    private bool ZeileVonRechts(int p)
    {
        (int absatz, int offset) = _modell.Lage(p);
        // Without a surface or layout the line counts as left-to-right.
        Wellavik.UI.Text.TextLayout lage = _flaeche?.LayoutVon(absatz);
        return lage?.Zeilen is { Count: > 0 } && lage.Zeilen[lage.ZeileVon(offset)].RechtsNachLinks;
    }

    private int Links(int p)
    {
        (int absatz, int offset) = _modell.Lage(p);
        // At a paragraph start one step back crosses into the previous paragraph.
        if (offset == 0)
        {
            return Math.Max(0, p - 1);
        }

        Wellavik.UI.Text.TextLayout lage = _flaeche?.LayoutVon(absatz);
        // Inside a paragraph the layout supplies the previous caret stop. Without a layout the
        // caret moves by one UTF-16 unit.
        return lage is null ? p - 1 : _modell.Global(absatz, lage.VorigeGrenze(offset));
    }

    private int Rechts(int p)
    {
        (int absatz, int offset) = _modell.Lage(p);
        // At a paragraph end one step forward crosses the boundary, but never past the text
        // length.
        if (offset >= _modell.Absaetze[absatz].Laenge)
        {
            return Math.Min(Laenge, p + 1);
        }

        Wellavik.UI.Text.TextLayout lage = _flaeche?.LayoutVon(absatz);
        return lage is null ? p + 1 : _modell.Global(absatz, lage.NaechsteGrenze(offset));
    }

    private int WortLinks(int p)
    {
        (int absatz, int offset) = _modell.Lage(p);
        // At a paragraph start a word step only crosses the boundary, like a single step.
        if (offset == 0)
        {
            return Math.Max(0, p - 1);
        }

        string t = _modell.Absaetze[absatz].Text.ToString();
        long z = 0;
        // Word boundaries are searched in the paragraph's plain text. z starts at 0 for each call
        // and is passed by reference to Wortgrenzen.
        return _modell.Global(absatz, Wortgrenzen.VorigesWort(t.AsSpan(), offset, ref z));
    }

    private int WortRechts(int p)
    {
        (int absatz, int offset) = _modell.Lage(p);
        // At a paragraph end a word step only crosses the boundary.
        if (offset >= _modell.Absaetze[absatz].Laenge)
        {
            return Math.Min(Laenge, p + 1);
        }

        string t = _modell.Absaetze[absatz].Text.ToString();
        long z = 0;
        return _modell.Global(absatz, Wortgrenzen.NaechstesWort(t.AsSpan(), offset, ref z));
    }

    /// <summary>
    /// Finds the start or end of the visual line holding the caret. Without a layout it uses the
    /// paragraph's ends.
    /// </summary>
    private int ZeilenRand(bool anfang)
    {
        (int absatz, int offset) = _modell.Lage(_caret);
        Wellavik.UI.Text.TextLayout lage = _flaeche?.LayoutVon(absatz);
        if (lage is null || lage.Zeilen.Count == 0)
        {
            return _modell.Global(absatz, anfang ? 0 : _modell.Absaetze[absatz].Laenge);
        }

        Wellavik.UI.Text.TextZeile zeile = lage.Zeilen[lage.ZeileVon(offset)];
        int ende = zeile.Anfang + zeile.Laenge;
        // At a wrapped line end a trailing whitespace character is excluded, so End keeps the
        // caret on the same visual line. Example: for line "foo " at offsets 0 to 4 in an
        // 8-character paragraph, ende is 4 and becomes 3. The last line keeps its full end.
        if (!anfang && ende < _modell.Absaetze[absatz].Laenge && ende > zeile.Anfang &&
            char.IsWhiteSpace(_modell.Absaetze[absatz].Text[ende - 1]))
        {
            ende--;   // Umbruchleerzeichen am Zeilenende nicht mitnehmen
        }

        return _modell.Global(absatz, anfang ? zeile.Anfang : ende);
    }

    /// <summary>
    /// Returns the offset one visual line up for -1 or down for +1, at the remembered column.
    /// </summary>
    private int Senkrecht(int richtung)
    {
        if (_flaeche is null)
        {
            return _caret;
        }

        Rect o = _flaeche.CaretBei(_caret);
        // The first vertical move stores the current caret X, and later moves reuse it.
        double x = (_caretX ?? (_caretX = o.X)).Value;
        (int absatz, int offset) = _modell.Lage(_caret);
        Wellavik.UI.Text.TextLayout lage = _flaeche.LayoutVon(absatz);
        if (lage is null || lage.Zeilen.Count == 0)
        {
            return _caret;
        }

        int neu = lage.ZeileVon(offset) + richtung;
        // Moving above the first line of a paragraph goes to the last line of the previous
        // paragraph. int.MaxValue is clamped to that last line in PositionInZeile, and above the
        // first paragraph the result is offset 0.
        if (neu < 0)
        {
            if (absatz == 0)
            {
                return 0;
            }

            absatz--;
            neu = int.MaxValue;
        }
        else if (neu >= lage.Zeilen.Count)
        {
            // Moving below the last line of the last paragraph goes to the end of the text;
            // otherwise it goes to the first line of the next paragraph.
            if (absatz >= _modell.Absaetze.Count - 1)
            {
                return Laenge;
            }

            absatz++;
            neu = 0;
        }

        return _flaeche.PositionInZeile(absatz, neu, x);
    }

    private void Druecken(PointerEventArgs e)
    {
        // Only a left-button press that is not yet handled and arrives after the surface exists
        // starts a selection.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _flaeche is null)
        {
            return;
        }

        Focus();
        // Converts the pointer position to surface coordinates and then to a text offset.
        int p = _flaeche.PositionBei(e.PositionIn(_flaeche));
        _caretX = null;
        // Shift+click extends from the existing anchor; a plain click collapses at the hit offset.
        Waehle(e.Modifikatoren.HasFlag(ModifierKeys.Shift) ? _anker : p, p);
        // Only mouse and pen presses capture the pointer and start drag selection. Touch presses
        // just place the caret.
        if (e.ZeigerArt != ZeigerArt.Touch)
        {
            _zieht = e.ZeigerId;
            CapturePointer(e.ZeigerId);
        }

        e.Handled = true;
    }

    private void Bewegen(PointerEventArgs e)
    {
        // Movement counts only for the pointer that started the drag; all other pointers are
        // ignored.
        if (_zieht != e.ZeigerId || _flaeche is null)
        {
            return;
        }

        // Dragging keeps the anchor and moves only the caret.
        Waehle(_anker, _flaeche.PositionBei(e.PositionIn(_flaeche)));
    }

    /// <summary>
    /// Double tap selects the word under the pointer, with anchor at its start and caret at its
    /// end.
    /// </summary>
    private void Doppelt(TappedEventArgs e)
    {
        if (_flaeche is null)
        {
            return;
        }

        (int absatz, int offset) = _modell.Lage(_flaeche.PositionBei(e.PositionIn(_flaeche)));
        string t = _modell.Absaetze[absatz].Text.ToString();
        long z = 0;
        (int a, int b) = Wortgrenzen.WortBei(t.AsSpan(), offset, ref z);
        Waehle(_modell.Global(absatz, a), _modell.Global(absatz, b));
    }

    // ---------------------------------------------- Anzeige und Messung

    private sealed class RtbFlaeche : DokumentAnsicht
    {
        /// <summary>
        /// Editing surface drawn inside the scroll viewer. It reads the box's model, anchor and
        /// caret directly to map offsets to layout positions and to paint selection and caret.
        /// </summary>
        private readonly RichTextBox box;

        public RtbFlaeche(RichTextBox box)
        {
            this.box = box;
            // Die Bearbeitungsfläche ist kein eigenständiger Automationsknoten.
            Automation.Rolle = AutomationRolle.Keine;
        }

        /// <summary>
        /// Returns the layout of one laid-out paragraph, or null before layout or when the index is
        /// beyond the laid-out paragraphs.
        /// </summary>
        public Wellavik.UI.Text.TextLayout LayoutVon(int absatz) =>
            Satz is { } satz && absatz < satz.Absaetze.Count ? satz.Absaetze[absatz].Layout : null;

        /// <summary>
        /// Caret rectangle in surface coordinates. It is an empty default rectangle when no layout
        /// exists, which callers detect through a zero height.
        /// </summary>
        public Rect CaretBei(int position)
        {
            DokumentSatz satz = Satz;
            if (satz is null)
            {
                return default;
            }

            (int absatz, int offset) = box._modell.Lage(position);
            if (absatz >= satz.Absaetze.Count)
            {
                return default;
            }

            SatzAbsatz a = satz.Absaetze[absatz];
            // The offset is clamped to the layout's length, so a paragraph-end offset lands after
            // the last laid-out character.
            Rect c = a.Layout.Caret(Math.Min(offset, a.Layout.Laenge));
            // Paragraph origin plus caret offset inside the layout. The width is at least 1 so a
            // zero-width caret still paints.
            return new Rect(a.Ursprung.X + c.X, a.Ursprung.Y + c.Y, Math.Max(1, c.Width), c.Height);
        }

        /// <summary>
        /// Returns the offset in the given line of a paragraph nearest to x. Without layout it
        /// returns the paragraph start.
        /// </summary>
        public int PositionInZeile(int absatz, int zeile, double x)
        {
            DokumentSatz satz = Satz;
            if (satz is null || absatz >= satz.Absaetze.Count)
            {
                return box._modell.Global(absatz, 0);
            }

            SatzAbsatz a = satz.Absaetze[absatz];
            if (a.Layout.Zeilen.Count == 0)
            {
                return box._modell.Global(absatz, 0);
            }

            // Out-of-range line numbers clamp to the last line, which lets Senkrecht pass
            // int.MaxValue to mean the last line.
            Wellavik.UI.Text.TextZeile z = a.Layout.Zeilen[Math.Min(zeile, a.Layout.Zeilen.Count - 1)];
            // Hit-tests at the vertical middle of the line, so the result stays on that line.
            int offset = a.Layout.IndexBei(new Point(x - a.Ursprung.X, z.Oben + z.Hoehe / 2));
            return box._modell.Global(absatz, Math.Clamp(offset, 0, box._modell.Absaetze[absatz].Laenge));
        }

        /// <summary>
        /// Returns the text offset under a point in surface coordinates. Without any laid-out
        /// paragraph it returns 0.
        /// </summary>
        public int PositionBei(Point p)
        {
            DokumentSatz satz = Satz;
            if (satz is null || satz.Absaetze.Count == 0)
            {
                return 0;
            }

            // Absatzblöcke liegen geordnet: der erste, dessen Untergrenze unter dem
            // Zeiger liegt, enthält ihn; sonst gilt der letzte Absatz.
            int absatz = satz.Absaetze.Count - 1;
            for (int i = 0; i < satz.Absaetze.Count; i++)
            {
                SatzAbsatz a = satz.Absaetze[i];
                // Points below every paragraph fall to the last one, and points above the first
                // paragraph hit the first one.
                if (p.Y < a.Ursprung.Y + a.Layout.Hoehe)
                {
                    absatz = i;
                    break;
                }
            }

            SatzAbsatz s = satz.Absaetze[absatz];
            // The y value is clamped into the paragraph's height minus half a unit, so points
            // above or below still hit its first or last line.
            int offset = s.Layout.IndexBei(new Point(p.X - s.Ursprung.X,
                Math.Clamp(p.Y - s.Ursprung.Y, 0, Math.Max(0, s.Layout.Hoehe - 0.5))));
            return box._modell.Global(absatz, Math.Clamp(offset, 0, box._modell.Absaetze[absatz].Laenge));
        }

        /// <summary>
        /// Paints the selection under the text, lets the base draw the document, then paints the
        /// caret on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            DokumentSatz satz = Satz;
            // The selection is painted only when anchor and caret differ.
            if (satz is not null && box._anker != box._caret)
            {
                int v = Math.Min(box._anker, box._caret), b = Math.Max(box._anker, box._caret);
                (int a0, int o0) = box._modell.Lage(v);
                (int a1, int o1) = box._modell.Lage(b);
                List<Rect> teile = [];
                // Each paragraph from the one holding the selection start to the one holding its
                // end contributes rectangles. The loop stops at the last laid-out paragraph.
                for (int i = a0; i <= a1 && i < satz.Absaetze.Count; i++)
                {
                    SatzAbsatz a = satz.Absaetze[i];
                    teile.Clear();
                    // The first paragraph starts at the selection offset and the last ends at its
                    // offset. Paragraphs in between cover their full layout length.
                    int von = i == a0 ? o0 : 0, bis = i == a1 ? o1 : a.Layout.Laenge;
                    a.Layout.Auswahl(von, bis, teile);
                    foreach (Rect tl in teile)
                    {
                        // Vor dem letzten markierten Absatz ein Breitenminimum: der
                        // Absatzwechsel wird sichtbar mit einbezogen.
                        dc.DrawRectangle(Auswahlfarbe, null, new Rect(a.Ursprung.X + tl.X, a.Ursprung.Y + tl.Y,
                            Math.Max(tl.Width, i < a1 ? 4 : 0), tl.Height));
                    }
                }
            }

            // The document is drawn after the selection so the text lies over the selection fill.
            base.OnRender(dc);

            // The caret is drawn only while the box has focus, has no selection and is editable,
            // in the effective foreground brush.
            if (box.IsFocused && box._anker == box._caret && !box.IsReadOnly)
            {
                dc.DrawRectangle(TextElement.WirksamerVordergrund(box), null, CaretBei(box._caret));
            }
        }
    }
}

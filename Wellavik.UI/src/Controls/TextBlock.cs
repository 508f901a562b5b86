/*
 * TextBlock lays out either its plain Text or the runs gathered from its Inlines into one
 * TextLayout, and draws it with one brush per run. Both measure and arrange call Setze, which
 * takes the plain path (with optional character-ellipsis trimming by bisection) or the inline path
 * (one TextAbschnitt per run). Each path reuses its cached layout while every input it was built
 * from still matches. After arrange, each hyperlink range becomes a nested Verweisflaeche child
 * that carries hit areas, underlines, focus rectangles, pointer and Enter handling, and automation
 * data. _stuecke maps character ranges to their source Inline and is shared by hit testing,
 * painting and link building.
 */
using System;
using System.Collections.Generic;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;
using Brush = Wellavik.UI.Media.Brush;
using Point = Wellavik.UI.Media.Point;
using Rect = Wellavik.UI.Media.Rect;
using Size = Wellavik.UI.Media.Size;

namespace Wellavik.UI.Controls;

/// <summary>
/// Formatierter Text in einer Schrift und einer Farbe. Mit dem <see cref="Inlines"/> können
/// Schriftschnitt, Größe, Farbe und Verweise innerhalb eines Absatzes wechseln; sonst genügen
/// <see cref="FontFamily"/>, <see cref="FontWeight"/>, <see cref="FontSize"/>
/// und <see cref="Foreground"/>.
/// </summary>
[ContentProperty(nameof(Inlines))]
public class TextBlock : FrameworkElement
{
    /// <summary>Höchstzahl der Halbierungsschritte beim Kürzen mit Auslassung.</summary>
    public const int MaxKuerzungsSchritte = 32;

    /// <summary>
    /// Kuerze appends this to the kept prefix; the ellipsis alone is the shortest result trimming
    /// can produce.
    /// </summary>
    private const string Auslassung = "…";

    /// <summary>
    /// The layout last built by Setze or SetzeInlines; null while no font resolves.
    /// </summary>
    private TextLayout _layout;
    /// <summary>
    /// _gesetzt is the string actually laid out, which may be a trimmed prefix plus ellipsis or the
    /// concatenated inline text. _quelle is the Text it came from on the plain path, and is cleared
    /// on the inline path so the plain cache cannot match after a switch.
    /// </summary>
    private string _gesetzt, _quelle;
    private Schrift _schrift;
    /// <summary>
    /// Cache keys for the font size and width of the current layout; width is compared with Equals,
    /// so an infinite width matches an infinite width.
    /// </summary>
    private double _groesse, _breite = double.NaN;
    /// <summary>
    /// Alignment, wrapping and trimming recorded with the cached layout; a change in any of them
    /// forces a new format.
    /// </summary>
    private TextAusrichtung _ausrichtung;
    private TextWrapping _umbruch;
    private TextTrimming _kuerzung;
    /// <summary>
    /// Font library of the inline layout; FormatGleich compares it by reference.
    /// </summary>
    private Schriftbibliothek _bibliothek;

    /// <summary>
    /// One entry per run from Inline.Sammle: its start and length in the concatenated text and its
    /// source Inline. InlineBei binary-searches by Start, so it expects ascending starts.
    /// </summary>
    private readonly List<(int Start, int Länge, Inline Quelle)> _stuecke = [];
    /// <summary>
    /// _inlineStand counts inline changes and only increases from 0; _gesetzterStand is the count
    /// the inline layout was built for, and -1 means no valid inline layout.
    /// </summary>
    private int _inlineStand, _gesetzterStand = -1;
    /// <summary>
    /// Reused brush buffer for OnRender; it only grows, and just the first _stuecke.Count slots are
    /// used.
    /// </summary>
    private Media.Brush[] _pinsel = [];
    /// <summary>
    /// Sections handed to the formatter, kept so FormatGleich can compare each run's font and size.
    /// </summary>
    private TextAbschnitt[] _abschnitte = [];

    /// <summary>
    /// Current link surfaces in visual-child order: BaueVerweise inserts surface i as visual child
    /// i.
    /// </summary>
    private readonly List<Verweisflaeche> _verweise = [];
    /// <summary>
    /// Scratch list of the surfaces of the current pass; Bereit uses its Count as the position to
    /// try reusing first.
    /// </summary>
    private readonly List<Verweisflaeche> _neu = [];
    /// <summary>
    /// Scratch list of selection rectangles, shared by every surface's Berechne.
    /// </summary>
    private readonly List<Rect> _roh = [];
    /// <summary>
    /// Layout and arranged size the surfaces were last built for; AktualisiereVerweise skips the
    /// rebuild while both match.
    /// </summary>
    private TextLayout _verweisLayout;
    private Size _verweisGroesse;
    /// <summary>
    /// Pass counter; a surface whose _marke differs from the current pass is stale.
    /// </summary>
    private int _verweisMarke;
    public const int MaxVerweise = 1000;
    /// <summary>
    /// Keeps the too-many-links report to once until InlinesGeaendert clears it.
    /// </summary>
    private bool _verweiseGemeldet;

    public TextBlock()
    {
        Automation.Rolle = AutomationRolle.Text;
        Inlines = new InlineCollection(this);
    }

    public InlineCollection Inlines { get; }

    protected TextLayout Layout => _layout;

    /// <summary>
    /// Coercion turns null into "", so Text never reads as null. A change updates the automation
    /// name, invalidates measure and visual, and calls the InhaltGeaendert hook.
    /// </summary>
    public static readonly WellavikProperty<string> TextProperty = WellavikProperty.Register<TextBlock, string>(nameof(Text),
        new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? "",
            Geaendert = (o, _, neu) =>
            {
                var b = (TextBlock)o;
                b.Automation.Name = neu;
                b.InvalidateMeasure();
                b.InvalidateVisual();
                b.InhaltGeaendert();
            }
        });

    public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    /// <summary>
    /// Validation accepts values up to Wrap; wrapping changes line breaks, so measure is
    /// invalidated.
    /// </summary>
    public static readonly WellavikProperty<TextWrapping> TextWrappingProperty = WellavikProperty.Register<TextBlock, TextWrapping>(
        nameof(TextWrapping),
        new PropertyMetadata<TextWrapping>(TextWrapping.NoWrap) { Validierung = w => w <= TextWrapping.Wrap, Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    public TextWrapping TextWrapping { get => GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }

    /// <summary>
    /// Validation accepts values up to CharacterEllipsis; Setze trims only when wrapping is NoWrap.
    /// </summary>
    public static readonly WellavikProperty<TextTrimming> TextTrimmingProperty = WellavikProperty.Register<TextBlock, TextTrimming>(
        nameof(TextTrimming),
        new PropertyMetadata<TextTrimming>(TextTrimming.None) { Validierung = w => w <= TextTrimming.CharacterEllipsis, Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure() });

    /// <summary>Ob ein Text, der nicht in die Breite will, das Ende der Zeile mit einer Auslassung endet.</summary>
    public TextTrimming TextTrimming { get => GetValue(TextTrimmingProperty); set => SetValue(TextTrimmingProperty, value); }

    /// <summary>
    /// Only arrange is invalidated, because ArrangeOverride formats at the final width whenever
    /// alignment is not left, and the cache keys include alignment.
    /// </summary>
    public static readonly WellavikProperty<TextAusrichtung> TextAlignmentProperty = WellavikProperty.Register<TextBlock, TextAusrichtung>(
        nameof(TextAlignment),
        new PropertyMetadata<TextAusrichtung>(TextAusrichtung.Leading) { Validierung = w => w <= TextAusrichtung.Trailing, Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange() });

    /// <summary>Die waagerechte Ausrichtung der Zeilen.</summary>
    public TextAusrichtung TextAlignment { get => GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

    /// <summary>Die Farbe des ganzen Textes; ein <see cref="Inline"/> kann sie überschreiben.</summary>
    public Brush Foreground { get => GetValue(TextElement.ForegroundProperty); set => SetValue(TextElement.ForegroundProperty, value); }

    /// <summary>Der Blockwert des Schriftschnitts, den ein <see cref="Inline"/> nicht setzt.</summary>
    public string FontFamily { get => GetValue(TextElement.FontFamilyProperty); set => SetValue(TextElement.FontFamilyProperty, value); }

    /// <summary>Die Schriftgröße; ein <see cref="Inline"/> setzt eine eigene.</summary>
    public double FontSize { get => GetValue(TextElement.FontSizeProperty); set => SetValue(TextElement.FontSizeProperty, value); }

    /// <summary>Die Strichstärkeklasse der Schrift.</summary>
    public int FontWeight { get => GetValue(TextElement.FontWeightProperty); set => SetValue(TextElement.FontWeightProperty, value); }

    /// <summary>Die Laufbreite der Schrift.</summary>
    public int FontStretch { get => GetValue(TextElement.FontStretchProperty); set => SetValue(TextElement.FontStretchProperty, value); }

    /// <summary>Einstellbare Achsen der Schrift.</summary>
    public string FontVariations { get => GetValue(TextElement.FontVariationsProperty); set => SetValue(TextElement.FontVariationsProperty, value); }

    /// <summary>Zeichenstelle unter einem Punkt (für die Textauswahl); 0 ohne Layout.</summary>
    public int IndexBei(Point lokal) => _layout?.IndexBei(lokal) ?? 0;

    /// <summary>Das <see cref="Inline"/> unter einem Punkt, sonst <c>null</c>.</summary>
    public Inline InlineBei(Point lokal)
    {
        // Without a layout, inlines or runs there is nothing to map a point to.
        if (_layout is null || Inlines.Count == 0 || _stuecke.Count == 0) return null;
        // A negative index means no character lies under the point.
        int zeichen = _layout.ZeichenBei(lokal);
        if (zeichen < 0) return null;
        // Finds the last run whose Start is at most the character. Upper midpoint keeps progress
        // when von takes mitte. Example: starts 0, 5, 9 and character 7: mitte 1 (5 ≤ 7) sets von
        // 1; mitte 2 (9 > 7) sets bis 1; result run 1.
        int von = 0, bis = _stuecke.Count - 1;
        while (von < bis)
        {
            int mitte = (von + bis + 1) / 2;
            if (_stuecke[mitte].Start <= zeichen) von = mitte; else bis = mitte - 1;
        }
        var (anlauf, länge, quelle) = _stuecke[von];
        // The character can lie past the found run's end, in text no run covers, and then no
        // Inline is returned.
        return zeichen >= anlauf && zeichen < anlauf + länge ? quelle : null;
    }

    /// <summary>Der zuletzt gesetzte Text, sonst <see cref="Text"/>.</summary>
    public string AngezeigterText => _gesetzt ?? Text;

    /// <summary>
    /// Only wrapping or trimming needs the available width; otherwise text is formatted at infinite
    /// width so the desired width is its natural width.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        var l = Setze(TextWrapping == TextWrapping.Wrap || TextTrimming != TextTrimming.None ? verfuegbar.Width : double.PositiveInfinity);
        // No resolvable font measures as zero size; the width reported never exceeds the available
        // width.
        return l is null ? default : new(Math.Min(l.Breite, verfuegbar.Width), l.Hoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Non-left alignment also needs the real width to place lines; a width differing from
        // measure's misses the cache and reformats.
        bool brauchtBreite = TextWrapping == TextWrapping.Wrap || TextTrimming != TextTrimming.None || !LinksBuendig(TextAlignment);
        Setze(brauchtBreite ? endgroesse.Width : double.PositiveInfinity);
        // Link surfaces are built after Setze so they follow the final layout.
        AktualisiereVerweise(endgroesse);
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var l = _layout;
        if (l is null) return;
        // Plain text draws with the one effective foreground brush.
        if (_stuecke.Count == 0)
        {
            TextZeichner.DrawTextLayout(dc, TextElement.WirksamerVordergrund(this), l, default);
            return;
        }
        if (_pinsel.Length < _stuecke.Count) _pinsel = new Brush[_stuecke.Count];
        // Brushes are resolved on every paint, so hover, pressed and visited colour changes need
        // no relayout.
        for (int j = 0; j < _stuecke.Count; j++) _pinsel[j] = Zeichenfarbe(_stuecke[j].Quelle);
        TextZeichner.DrawTextLayout(dc, _pinsel.AsSpan(0, _stuecke.Count), l, default);
        // Underlines are drawn over the text, from the link surfaces of the last arrange.
        ZeichneUnterstreichungen(dc);
    }

    /// <summary>Neuaufbau des Textes nach dem Ändern, Einsetzen oder Entfernen eines <see cref="Inline"/>.</summary>
    internal void InlinesGeaendert()
    {
        // Raising the counter invalidates the cached inline layout and Inhalt's cached string.
        _inlineStand++;
        _verweiseGemeldet = false;
        InvalidateMeasure();
        InvalidateVisual();
        InhaltGeaendert();
    }

    /// <summary>
    /// Hook for derived classes, called after Text or Inlines change.
    /// </summary>
    private protected virtual void InhaltGeaendert() { }

    private protected string Inhalt()
    {
        // Without inlines, the laid-out string (possibly trimmed with an ellipsis) is returned
        // only if the current layout came from the plain path and from the current Text; otherwise
        // Text itself.
        if (Inlines.Count == 0) return _layout is not null && _stuecke.Count == 0 && _gesetzt is not null && string.Equals(_quelle, Text, StringComparison.Ordinal) ? _gesetzt : Text;
        // With inlines, the concatenated text is reused while the layout matches the current
        // inline count.
        if (_layout is not null && _gesetzt is not null && _gesetzterStand == _inlineStand) return _gesetzt;
        // Otherwise the text is concatenated afresh into local buffers, leaving _stuecke and the
        // layout untouched.
        var sb = new System.Text.StringBuilder();
        var stuecke = new List<(int Start, int Länge, Inline Quelle)>();
        int zaehler = 0;
        foreach (var i in Inlines)
        {
            // The same counter is passed by ref into Sammle, so the bound of 100000 applies to one
            // shared budget.
            if (++zaehler > 100000) break; // Schranke gegen eine zyklische Struktur.
            i.Sammle(sb, stuecke, ref zaehler);
        }
        return sb.ToString();
    }

    private T Wert<T>(Inline inline, WellavikProperty<T> eigenschaft)
    {
        // Ein selbst gesetzter Wert am Inline, sonst erbt es von den Eltern und am Ende vom TextBlock.
        int n = 0;
        WellavikObject o = inline;
        // At most MaxTiefe + 1 Inline levels are checked; after that, or on reaching a non-Inline
        // parent, the TextBlock's own value applies.
        while (o is Inline i && n++ <= InlineCollection.MaxTiefe)
        {
            if (i.TryReadLocalValue(eigenschaft, out var v)) return v;
            o = i.Eltern;
        }
        return GetValue(eigenschaft);
    }

    /// <summary>Setzt den Text aus den Inlines: eine Schrift je Abschnitt, ein Layout für alles.</summary>
    private TextLayout SetzeInlines(double breite)
    {
        var ausrichtung = TextAlignment;
        var umbruch = TextWrapping;
        // The cache hit needs the same inline count, width, alignment, wrapping and fonts;
        // trimming is no key because this path never trims.
        if (_layout is not null && _gesetzterStand == _inlineStand && breite.Equals(_breite)
            && ausrichtung == _ausrichtung && umbruch == _umbruch && FormatGleich()) return _layout;

        var roh = new System.Text.StringBuilder();
        // _stuecke is refilled here; hit testing, painting and link building all read it.
        _stuecke.Clear();
        int zaehler = 0;
        foreach (var i in Inlines)
        {
            if (++zaehler > 100000) break; // Schranke gegen eine zyklische Struktur.
            i.Sammle(roh, _stuecke, ref zaehler);
        }
        // At least one section exists, so empty inline content still gets a font and a line
        // height.
        var abschnitte = new TextAbschnitt[Math.Max(1, _stuecke.Count)];
        for (int j = 0; j < _stuecke.Count; j++)
        {
            var quelle = _stuecke[j].Quelle;
            var schrift = TextElement.LoeseSchrift(this, Wert(quelle, TextElement.FontFamilyProperty),
                Wert(quelle, TextElement.FontWeightProperty), Wert(quelle, TextElement.FontStyleProperty),
                Wert(quelle, TextElement.FontStretchProperty), Wert(quelle, TextElement.FontVariationsProperty));
            // One run without a resolvable font drops the whole layout through Leer.
            if (schrift is null) return Leer();
            // The last argument is the run index, the same index OnRender uses for _pinsel.
            abschnitte[j] = new(_stuecke[j].Länge, schrift, TextElement.WirksameGroesse(this, Wert(quelle, TextElement.FontSizeProperty)), j);
        }
        if (_stuecke.Count == 0)
        {
            var schrift = TextElement.LoeseSchrift(this);
            if (schrift is null) return Leer();
            // No runs: one zero-length section in the block's own font.
            abschnitte[0] = new(0, schrift, TextElement.WirksameGroesse(this), 0);
        }

        // Only Wrap limits line breaking; NoWrap and other values format at infinite width.
        double breiteFuerUmbruch = umbruch == TextWrapping.Wrap ? breite : double.PositiveInfinity;
        string roherText = roh.ToString();
        var formatierer = Formatierer();
        var nachUmbruch = formatierer.Formatiere(roherText, abschnitte, breiteFuerUmbruch, ausrichtung);
        // NoWrap text that fits a finite width and is not left-aligned is reformatted at that
        // width so alignment can place it. Example: width 200, text 120 wide, right-aligned:
        // reformatted at 200. Wider text keeps its natural width.
        if (umbruch == TextWrapping.NoWrap && !LinksBuendig(ausrichtung) && double.IsFinite(breite) && nachUmbruch.Breite <= breite)
            nachUmbruch = formatierer.Formatiere(roherText, abschnitte, breite, ausrichtung);
        // Records all cache keys; _quelle and _schrift are cleared so the plain-path cache cannot
        // match after switching.
        _layout = nachUmbruch; _gesetzt = roherText; _quelle = null; _schrift = null; _breite = breite; _gesetzterStand = _inlineStand;
        _ausrichtung = ausrichtung; _umbruch = umbruch; _abschnitte = abschnitte; _bibliothek = TextElement.WirksameBibliothek(this);
        Automation.Name = roherText;
        InvalidateVisual();
        return nachUmbruch;
    }

    /// <summary>Stimmt die Formatierung eines Inline-Textes noch mit dem aufgebauten Text überein?</summary>
    private bool FormatGleich()
    {
        // A different font library invalidates every resolved font.
        if (!ReferenceEquals(_bibliothek, TextElement.WirksameBibliothek(this))) return false;
        // With no runs, only the single default section is compared.
        if (_stuecke.Count == 0)
        {
            var schrift = TextElement.LoeseSchrift(this);
            return schrift is not null && schrift == _abschnitte[0].Schrift && TextElement.WirksameGroesse(this) == _abschnitte[0].Groesse;
        }
        // Each run's font and size are resolved again through the inheritance walk and compared
        // with its section.
        for (int j = 0; j < _stuecke.Count; j++)
        {
            var quelle = _stuecke[j].Quelle;
            if (TextElement.LoeseSchrift(this, Wert(quelle, TextElement.FontFamilyProperty), Wert(quelle, TextElement.FontWeightProperty),
                    Wert(quelle, TextElement.FontStyleProperty), Wert(quelle, TextElement.FontStretchProperty), Wert(quelle, TextElement.FontVariationsProperty)) != _abschnitte[j].Schrift ||
                TextElement.WirksameGroesse(this, Wert(quelle, TextElement.FontSizeProperty)) != _abschnitte[j].Groesse) return false;
        }
        return true;
    }

    /// <inheritdoc />
    internal override bool BleibtUngespiegelt => true;

    /// <summary>
    /// Left means explicit Links, or Leading in a left-to-right flow; Leading in right-to-left
    /// counts as not left.
    /// </summary>
    private bool LinksBuendig(TextAusrichtung ausrichtung) =>
        ausrichtung == TextAusrichtung.Links || ausrichtung == TextAusrichtung.Leading && FlowDirection == FlowDirection.LeftToRight;

    /// <summary>
    /// A new formatter on each call, with paragraph direction taken from FlowDirection.
    /// </summary>
    private TextFormatierer Formatierer() => new(TextElement.WirksameBibliothek(this)) { AbsatzRechtsNachLinks = FlowDirection == FlowDirection.RightToLeft };

    /// <summary>
    /// Direction affects LinksBuendig and the formatter, so a new measure is needed.
    /// </summary>
    private protected override void SchreibrichtungGeaendert()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Clears the layout and sets the inline stamp to -1, which no inline count matches, so the
    /// next call rebuilds.
    /// </summary>
    private TextLayout Leer()
    {
        _layout = null;
        _gesetzt = null;
        _gesetzterStand = -1;
        return null;
    }

    private TextLayout Setze(double breite)
    {
        if (Inlines.Count > 0) return SetzeInlines(breite);
        // After switching from inlines to plain text, stale runs and the old layout are dropped,
        // so painting and hit testing stop using them.
        if (_stuecke.Count > 0) { _stuecke.Clear(); _layout = null; }
        var schrift = TextElement.LoeseSchrift(this);
        // With no font, nothing is drawn and measure returns zero size.
        if (schrift is null) { _layout = null; _gesetzt = null; return null; }

        double groesse = TextElement.WirksameGroesse(this);
        var ausrichtung = TextAlignment;
        var umbruch = TextWrapping;
        var kuerzung = TextTrimming;
        var text = Text;

        // The cache hit compares the font by reference and every other key by value.
        if (_layout is not null && string.Equals(text, _quelle, StringComparison.Ordinal)
            && ReferenceEquals(schrift, _schrift) && groesse == _groesse && breite.Equals(_breite)
            && ausrichtung == _ausrichtung && umbruch == _umbruch && kuerzung == _kuerzung) return _layout;

        bool nichtLinks = !LinksBuendig(ausrichtung);
        double breiteFuerUmbruch = umbruch == TextWrapping.Wrap ? breite : double.PositiveInfinity;
        var formatierer = Formatierer();
        var nachUmbruch = formatierer.Formatiere(text, schrift, groesse, breiteFuerUmbruch, ausrichtung);
        string gesetzt = text;

        // Trimming happens only without wrapping, when a finite width is exceeded and
        // CharacterEllipsis is chosen.
        if (umbruch == TextWrapping.NoWrap)
        {
            bool zuBreit = double.IsFinite(breite) && nachUmbruch.Breite > breite;
            if (zuBreit && kuerzung == TextTrimming.CharacterEllipsis)
            {
                (nachUmbruch, gesetzt) = Kuerze(formatierer, text, schrift, groesse, breite);
                // Kuerze formats leading-aligned at infinite width, so non-left text is
                // reformatted at the real width.
                if (nichtLinks) nachUmbruch = formatierer.Formatiere(gesetzt, schrift, groesse, breite, ausrichtung);
            }
            else if (nichtLinks && double.IsFinite(breite) && !zuBreit)
            {
                // Text that fits is reformatted at the width so right or centred alignment can
                // place it.
                nachUmbruch = formatierer.Formatiere(text, schrift, groesse, breite, ausrichtung);
            }
        }

        // _gesetzt may now differ from Text by a dropped tail plus ellipsis; AngezeigterText and
        // the link names read it.
        _layout = nachUmbruch; _gesetzt = gesetzt; _quelle = text; _schrift = schrift; _groesse = groesse; _breite = breite;
        _ausrichtung = ausrichtung; _umbruch = umbruch; _kuerzung = kuerzung;
        InvalidateVisual();
        return nachUmbruch;
    }

    /// <summary>Den Schluss des Textes bis unter die Breite abbauen und die Auslassung daran hängen.</summary>
    private static (TextLayout Layout, string Text) Kuerze(TextFormatierer formatierer, string text, Schrift schrift, double groesse, double breite)
    {
        // Bisection over prefix length: ablauf is the longest prefix known to fit and ziel the
        // largest still possible. The ellipsis alone is the fallback, even if it is wider than
        // breite.
        int ablauf = 0, ziel = text.Length;
        var bester = formatierer.Formatiere(Auslassung, schrift, groesse, double.PositiveInfinity, TextAusrichtung.Leading);
        string gesetzt = Auslassung;
        // The step cap bounds the number of formatting calls.
        for (int versuche = 0; versuche < MaxKuerzungsSchritte && ablauf < ziel; versuche++)
        {
            // Example: 10 chars where 6 plus ellipsis fit but 7 do not: mitte 5 fits (ablauf 5), 8
            // fails (ziel 7), 6 fits (ablauf 6), 7 fails (ziel 6); result keeps 6.
            int mitte = (ablauf + ziel + 1) / 2;
            // Kein Ersatzzeichenpaar auseinanderreißen.
            if (mitte < text.Length && char.IsLowSurrogate(text[mitte])) mitte--;
            // If stepping back left no progress, the search stops with the best result so far.
            if (mitte <= ablauf) break;
            // Trailing whitespace of the prefix is dropped before the ellipsis.
            string versuch = string.Concat(text.AsSpan(0, mitte).TrimEnd(), Auslassung);
            var schritt = formatierer.Formatiere(versuch, schrift, groesse, double.PositiveInfinity, TextAusrichtung.Leading);
            if (schritt.Breite <= breite) (ablauf, bester, gesetzt) = (mitte, schritt, versuch); else ziel = mitte - 1;
        }
        return (bester, gesetzt);
    }

    /// <summary>Die Verweisflächen nach dem Anordnen an Layout und Größe anpassen.</summary>
    private void AktualisiereVerweise(Size groesse)
    {
        // Plain text or no layout: every surface is removed and the recorded layout forgotten, so
        // a later inline layout always rebuilds.
        if (Inlines.Count == 0 || _layout is null) { if (_verweise.Count > 0) EntferneVerweise(0); _verweisLayout = null; return; }
        // Same layout object and same size leave the surfaces as they are.
        if (ReferenceEquals(_layout, _verweisLayout) && groesse == _verweisGroesse) return;
        var layout = _layout;
        _verweisLayout = layout; _verweisGroesse = groesse;
        BaueVerweise(layout, groesse);
    }

    private void BaueVerweise(TextLayout layout, Size groesse)
    {
        // New pass mark; surfaces stamped with it in this pass count as current.
        int marke = ++_verweisMarke;
        _neu.Clear();
        bool zuVielen = false;
        Hyperlink link = null;
        int start = 0, ende = 0;
        // The loop runs one step past the last run to close the final open range.
        for (int i = 0; i <= _stuecke.Count; i++)
        {
            Hyperlink dieser = null;
            int von = 0, bis = 0;
            if (i < _stuecke.Count)
            {
                var stueck = _stuecke[i];
                von = stueck.Start; bis = stueck.Start + stueck.Länge;
                dieser = NaechsterLink(stueck.Quelle);
            }
            // Adjacent runs under the same hyperlink merge into one range. Example: runs [0,4) and
            // [4,9) of one link give one surface for 0..9; a gap or another run between gives
            // separate surfaces.
            if (dieser is not null && ReferenceEquals(dieser, link) && von == ende) { ende = bis; continue; }
            // The previous range is closed; empty ranges get no surface.
            if (link is not null && ende > start)
            {
                // Beyond MaxVerweise, further ranges stay plain text without a surface.
                if (_neu.Count >= MaxVerweise) zuVielen = true;
                else _neu.Add(Verweisflaeche.Bereit(this, link, start, ende, layout, groesse, marke));
            }
            link = dieser; start = von; ende = bis;
        }
        // Stale surfaces are removed from the end so indices stay valid; focus is moved off first.
        for (int i = _verweise.Count - 1; i >= 0; i--)
            if (_verweise[i]._marke != marke) { FokusWeiter(marke); EntferneVerweis(i); }
        // Brings _verweise and the visual children into the order of _neu; a reused surface in the
        // wrong place is detached from its old index and inserted at i. Detaching runs Aufraeumen,
        // which clears its hover and pressed state.
        for (int i = 0; i < _neu.Count; i++)
        {
            var vf = _neu[i];
            if (i < _verweise.Count && ReferenceEquals(_verweise[i], vf)) continue;
            if (vf.VisualParent is not null) EntferneVerweis(_verweise.IndexOf(vf));
            _verweise.Insert(i, vf);
            InsertVisualChild(i, vf);
        }
        _neu.Clear();
        // Each surface is arranged at its union rectangle.
        foreach (var vf in _verweise) vf.Ordne();
        if (zuVielen && !_verweiseGemeldet)
        {
            _verweiseGemeldet = true;
            Anwendung.Melde(new InvalidOperationException($"Der TextBlock hat mehr als {MaxVerweise} Links; die weiteren sind Text ohne Verweisfläche."));
        }
    }

    /// <summary>
    /// Mark -1 never equals a pass mark, which starts at 1, so focus on any surface of this block
    /// is moved away before removal.
    /// </summary>
    private void EntferneVerweise(int ab)
    {
        for (int i = _verweise.Count - 1; i >= ab; i--) { FokusWeiter(-1); EntferneVerweis(i); }
    }

    private void EntferneVerweis(int stelle)
    {
        // Aufraeumen runs before detaching so a captured pointer is released and link state reset;
        // the visual child is removed only if still parented here.
        var vf = _verweise[stelle];
        _verweise.RemoveAt(stelle);
        vf.Aufraeumen();
        if (ReferenceEquals(vf.VisualParent, this)) RemoveVisualChild(vf);
    }

    /// <summary>Liegt der Tastaturfokus auf einem Verweis, der nicht mehr in der Reihe steht, weicht er aus.</summary>
    private void FokusWeiter(int marke)
    {
        var v = EingabeVerwaltung.Von(this);
        if (v is null) return;
        // Each move may land on another stale surface of this block, so it repeats, at most once
        // per surface plus one. It stops when focus leaves these surfaces, reaches one of the
        // given mark, or cannot move.
        for (int i = 0; i <= _verweise.Count; i++)
        {
            if (v.Fokus is not Verweisflaeche vf || vf._textBlock != this || vf._marke == marke) return;
            if (!v.BewegeFokus(false, true)) return;
        }
    }

    /// <summary>Der nächste <see cref="Hyperlink"/> am Inline selbst oder einem seiner Eltern.</summary>
    private static Hyperlink NaechsterLink(Inline inline)
    {
        // Same depth bound as Wert; the innermost hyperlink wins.
        int n = 0;
        WellavikObject o = inline;
        while (o is Inline i && n++ <= InlineCollection.MaxTiefe)
        {
            if (i is Hyperlink link) return link;
            o = i.Eltern;
        }
        return null;
    }

    /// <summary>Ein Verweis hat sich geändert: seine Flächen aktualisieren und neu zeichnen.</summary>
    internal void VerweisGeaendert(Hyperlink link)
    {
        // A link can own several surfaces when its runs are not contiguous, so every matching one
        // is refreshed; the repaint picks up colour changes.
        for (int i = 0; i < _verweise.Count; i++)
            if (ReferenceEquals(_verweise[i].Link, link)) _verweise[i].Aktualisiere();
        InvalidateVisual();
    }

    /// <summary>Die wirksame Farbe eines Verweises aus seinem Zustand und der Schrift.</summary>
    private Brush VerweisFarbe(Hyperlink link)
    {
        // Ein vom Verweis selbst gesetzter Pinsel liegt über allem.
        if (link.TryReadLocalValue(TextElement.ForegroundProperty, out var eigen) && eigen is not null) return eigen;
        // Disabled or ineffective link: its own disabled colour, then the theme's, then the
        // effective foreground.
        if (!link.Wirksam || !IsEnabled) return link.FarbeAus ?? FindResource<Brush>(ThemeFarben.TextAus, null) ?? TextElement.WirksamerVordergrund(this);
        // Priority is pressed, visited, hover, then rest; pressed and hover fall back to FarbeRuhe
        // before their theme colours.
        var farbe = link.Gedrueckt ? (link.FarbeGedrueckt ?? link.FarbeRuhe ?? FindResource<Brush>(ThemeFarben.VerweisGedrueckt, null))
            : link.Besucht ? (link.FarbeBesucht ?? FindResource<Brush>(ThemeFarben.VerweisBesucht, null))
            : link.Ueber ? (link.FarbeRuhe ?? FindResource<Brush>(ThemeFarben.VerweisUeber, null))
            : (link.FarbeRuhe ?? FindResource<Brush>(ThemeFarben.Verweis, null));
        return farbe ?? TextElement.WirksamerVordergrund(this);
    }

    /// <summary>Die Farbe einer Stelle: eigener Vordergrund, sonst Verweis, sonst der der Eltern und am Ende der des TextBlock.</summary>
    private Brush Zeichenfarbe(Inline quelle)
    {
        // Walking up, a local foreground on the run or an ancestor wins, a local null falling back
        // to the effective foreground. The first hyperlink reached uses its link colour, so a
        // foreground set above a hyperlink does not override it.
        int n = 0;
        WellavikObject o = quelle;
        while (o is Inline i && n++ <= InlineCollection.MaxTiefe)
        {
            if (i.TryReadLocalValue(TextElement.ForegroundProperty, out var v)) return v ?? TextElement.WirksamerVordergrund(this);
            if (i is Hyperlink link) return VerweisFarbe(link);
            o = i.Eltern;
        }
        // No run level decided: the TextBlock's foreground, else the effective one.
        return GetValue(TextElement.ForegroundProperty) ?? TextElement.WirksamerVordergrund(this);
    }

    /// <summary>Die Unterstreichungen der Verweise, als Linien unter ihrem Text, in der Farbe ihres Verweises.</summary>
    private void ZeichneUnterstreichungen(DrawingContext dc)
    {
        for (int i = 0; i < _verweise.Count; i++)
        {
            var vf = _verweise[i];
            // Skips surfaces without lines, links that never underline, and hover-only underlines
            // while not hovered.
            if (vf.Linien.Count == 0 || vf.Link.Unterstreichung == LinkBehavior.NeverUnderline ||
                vf.Link.Unterstreichung == LinkBehavior.HoverUnderline && !vf.Link.Ueber) continue;
            var farbe = VerweisFarbe(vf.Link);
            // Each underline is a filled rectangle in the link's current colour.
            for (int j = 0; j < vf.Linien.Count; j++) dc.DrawRectangle(farbe, null, vf.Linien[j]);
        }
    }

    /// <summary>Eine Stelle im Text mit einem <see cref="Hyperlink"/>: die Trefferbereiche, die Zeichnung und die Zeiger- und Tastatureingabe.</summary>
    private sealed class Verweisflaeche : FrameworkElement
    {
        /// <summary>
        /// Owning TextBlock; Lebt checks that it is still the visual parent.
        /// </summary>
        internal TextBlock _textBlock;
        /// <summary>
        /// Id of the pointer captured by a press; null when none is captured.
        /// </summary>
        private uint? _zeiger;
        /// <summary>
        /// Whether the keyboard focus outline is shown.
        /// </summary>
        private bool _fokusSichtbar;
        /// <summary>
        /// Bounding box of the hit rectangles in TextBlock coordinates; also the arrange rectangle.
        /// </summary>
        private Rect _vereinigung;
        /// <summary>
        /// Character range of the link in the laid-out text.
        /// </summary>
        private int _von, _bis;
        /// <summary>
        /// Mark of the last pass that used this surface.
        /// </summary>
        internal int _marke;

        /// <summary>
        /// Hit rectangles clipped to the arranged size, in TextBlock coordinates.
        /// </summary>
        public List<Rect> Rechtecke { get; } = [];

        public Hyperlink Link { get; private set; }

        /// <summary>
        /// Underline rectangles, one per visible hit rectangle where the clipped line is not empty.
        /// </summary>
        public List<Rect> Linien { get; } = [];

        /// <summary>
        /// Surfaces are focusable. Enter, exit and focus handlers also run for handled events so
        /// hover and outline state stay correct.
        /// </summary>
        static Verweisflaeche()
        {
            UIElement.FocusableProperty.OverrideMetadata(typeof(Verweisflaeche), true);
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerPressedEvent, (s, e) => ((Verweisflaeche)s).Gedrueckt(e));
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerMovedEvent, (s, e) => ((Verweisflaeche)s).Bewegt(e));
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerReleasedEvent, (s, e) => ((Verweisflaeche)s).Losgelassen(e));
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerCaptureLostEvent, (s, e) => ((Verweisflaeche)s).FangVerloren(e));
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerEnteredEvent, (s, _) => ((Verweisflaeche)s).Ueber(true), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(Verweisflaeche), UIElement.PointerExitedEvent, (s, _) => ((Verweisflaeche)s).Ueber(false), handledEventsToo: true);
            EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Verweisflaeche), UIElement.KeyDownEvent, (s, e) => ((Verweisflaeche)s).TasteRunter(e));
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Verweisflaeche), UIElement.GotFocusEvent, (s, e) => ((Verweisflaeche)s).FokusGewechselt(e), handledEventsToo: true);
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Verweisflaeche), UIElement.LostFocusEvent, (s, e) => ((Verweisflaeche)s).FokusGewechselt(e), handledEventsToo: true);
        }

        private Verweisflaeche()
        {
            Automation.Rolle = AutomationRolle.Verweis;
            Automation.Aktionen = AutomationAktionen.Ausloesen;
            // The automation invoke action takes the same path as a click or Enter.
            Automation.Ausfuehrer = aktion => { if (aktion == AutomationAktionen.Ausloesen) Ausloesen(); };
        }

        /// <summary>Gehört die Fläche noch zu ihrem Verweis und hängt sie noch an ihrem TextBlock?</summary>
        private bool Lebt => Link is not null && ReferenceEquals(Link.TextBlock, _textBlock) && ReferenceEquals(VisualParent, _textBlock);

        private void Ausloesen()
        {
            // Only a surface still attached to its link and TextBlock activates.
            if (Lebt) Link.Loese();
        }

        /// <summary>
        /// Enabled follows the link's Wirksam; a surface without a link counts as enabled.
        /// </summary>
        protected override bool IsEnabledCore => Link?.Wirksam ?? true;

        /// <summary>Eine Fläche je Verweis; eine in diesem Umbruch noch unverbrauchte vorhandene Fläche desselben Verweises wird wiederverwendet.</summary>
        public static TextBlock.Verweisflaeche Bereit(TextBlock textBlock, Hyperlink link, int von, int bis, TextLayout layout, Size groesse, int marke)
        {
            var vorhandene = textBlock._verweise;
            int stelle = textBlock._neu.Count;
            Verweisflaeche vf = null;
            // First tries the surface at the same position, if it belongs to this link and is
            // unused in this pass; then any unused surface of the link; else a new one.
            if (stelle < vorhandene.Count && vorhandene[stelle]._marke != marke && ReferenceEquals(vorhandene[stelle].Link, link)) vf = vorhandene[stelle];
            for (int i = 0; vf is null && i < vorhandene.Count; i++)
                if (vorhandene[i]._marke != marke && ReferenceEquals(vorhandene[i].Link, link)) vf = vorhandene[i];
            vf ??= new();
            // Stamping with the pass mark keeps this surface from being reused twice or removed as
            // stale.
            vf._marke = marke; vf._textBlock = textBlock; vf.Link = link; vf._von = von; vf._bis = bis;
            vf.Berechne(layout, groesse);
            vf.Aktualisiere();
            return vf;
        }

        private void Berechne(TextLayout layout, Size groesse)
        {
            Rechtecke.Clear();
            Linien.Clear();
            var roh = _textBlock._roh;
            roh.Clear();
            // Selection rectangles for the character range, one or more per line.
            layout.Auswahl(_von, _bis, roh);
            // Size comes from the link's own FontSize through the inheritance walk.
            double schrift = TextElement.WirksameGroesse(_textBlock, _textBlock.Wert(Link, TextElement.FontSizeProperty));
            // Stroke is size/14 but at least 1, and the offset below the baseline is size/10.
            // Example: size 28 gives stroke 2 and offset 2.8.
            double strichdicke = Math.Max(1, schrift / 14);
            double basis = schrift / 10;
            // Everything is clipped to the arranged size of the TextBlock.
            var fläche = new Rect(0, 0, groesse.Width, groesse.Height);
            int zeilenstelle = 0;
            double links = double.PositiveInfinity, oben = double.PositiveInfinity, rechts = double.NegativeInfinity, unten = double.NegativeInfinity;
            for (int i = 0; i < roh.Count; i++)
            {
                var r = roh[i];
                while (zeilenstelle < layout.Zeilen.Count - 1 && layout.Zeilen[zeilenstelle].Oben + layout.Zeilen[zeilenstelle].Hoehe <= r.Y + 1e-6) zeilenstelle++;
                var zeile = layout.Zeilen[zeilenstelle];
                var richtig = Schneide(r, fläche);
                // Fully clipped rectangles, such as text past the arranged height, get neither hit
                // area nor underline.
                if (richtig.Width <= 0 || richtig.Height <= 0) continue;
                Rechtecke.Add(richtig);
                // The underline spans the rectangle's width below the line's baseline.
                var strich = Schneide(new(r.X, zeile.Grundlinie + basis, r.Width, strichdicke), fläche);
                if (strich.Width > 0 && strich.Height > 0) Linien.Add(strich);
                links = Math.Min(links, richtig.X); oben = Math.Min(oben, richtig.Y);
                rechts = Math.Max(rechts, richtig.Right); unten = Math.Max(unten, richtig.Bottom);
            }
            // Union of the kept rectangles; default when none remain.
            _vereinigung = Rechtecke.Count == 0 ? default : new(links, oben, rechts - links, unten - oben);
        }

        private static Rect Schneide(Rect a, Rect b)
        {
            // Intersection of two rectangles; touching or disjoint ones give default.
            double x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
            double rechts = Math.Min(a.Right, b.Right), unten = Math.Min(a.Bottom, b.Bottom);
            return rechts > x && unten > y ? new(x, y, rechts - x, unten - y) : default;
        }

        public void Aktualisiere()
        {
            var link = Link;
            var angezeigt = _textBlock.AngezeigterText;
            // The range is clamped into the shown text, so a range past a trimmed end yields a
            // shorter or empty name instead of throwing.
            int von = Math.Clamp(_von, 0, angezeigt.Length), bis = Math.Clamp(_bis, von, angezeigt.Length);
            var text = angezeigt.Substring(von, bis - von);
            // Automation name, tooltip and help text are written only when they change.
            if (!string.Equals(Automation.Name, text, StringComparison.Ordinal)) Automation.Name = text;
            var kopf = link.ToolTip;
            if (!Equals(ToolTipService.GetToolTip(this), kopf)) ToolTipService.SetToolTip(this, kopf);
            // Only an absolute NavigateUri supplies a target; otherwise it is empty.
            var ziel = link.NavigateUri is { IsAbsoluteUri: true } uri ? Hyperlink.Zieladresse(uri) : "";
            // A non-empty string tooltip is followed by the target in parentheses, else either one
            // alone; a non-string tooltip is left out.
            var hilfetext = kopf is string knopfText && knopfText.Length > 0 ? ziel.Length > 0 ? $"{knopfText} ({ziel})" : knopfText : ziel;
            if (!string.Equals(Automation.Hilfetext, hilfetext, StringComparison.Ordinal)) Automation.Hilfetext = hilfetext;
            // Hand cursor only while the link is effective.
            Cursor = link.Wirksam ? Cursors.Hand : null;
            AktualisiereIsEnabled();
            // Collapsed when no part is visible.
            var sichtbar = Rechtecke.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (Visibility != sichtbar) Visibility = sichtbar;
        }

        public void Ordne()
        {
            // No visible part: the surface keeps its previous arrangement.
            if (Rechtecke.Count == 0) return;
            Measure(new(_vereinigung.Width, _vereinigung.Height));
            Arrange(_vereinigung);
        }

        /// <summary>Setzt Zeiger- und Druckzustand des Verweises zurück und gibt einen gefangenen Zeiger frei.</summary>
        public void Aufraeumen()
        {
            if (Link is null) return;
            // Only if hover or pressed was on does the TextBlock need a repaint.
            bool aufhalten = Link.Ueber || Link.Gedrueckt;
            Link.Ueber = Link.Gedrueckt = false;
            if (_zeiger is { } zeiger)
            {
                _zeiger = default;
                // Release may throw InvalidOperationException, which is swallowed so cleanup
                // continues.
                try { ReleasePointerCapture(zeiger); } catch (InvalidOperationException) { }
            }
            if (aufhalten) _textBlock.InvalidateVisual();
        }

        /// <summary>
        /// Desired size is the union size; Ordne arranges at the union rectangle.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar) => new(_vereinigung.Width, _vereinigung.Height);

        protected override bool HitTestCore(Point lokal)
        {
            // Local points are shifted by the Bounds offset into TextBlock coordinates, then
            // tested against the single rectangles, so gaps inside the union of a multi-line link
            // do not hit.
            return Trifft(new Point(lokal.X + Bounds.X, lokal.Y + Bounds.Y));
        }

        /// <summary>Liegt ein Punkt in Koordinaten des TextBlock in einer der Flächen?</summary>
        private bool Trifft(Point imTextBlock)
        {
            for (int i = 0; i < Rechtecke.Count; i++) if (Rechtecke[i].Contains(imTextBlock)) return true;
            return false;
        }

        /// <summary>Liegt der Zeiger eines Ereignisses in einer der Flächen?</summary>
        private bool Enthaelt(PointerEventArgs e)
        {
            // Same conversion as HitTestCore, for a pointer event position.
            Point lokal = e.PositionIn(this);
            return Trifft(new(lokal.X + Bounds.X, lokal.Y + Bounds.Y));
        }

        private void Setze(bool gedrueckt)
        {
            // Repaints only when the pressed state actually changes.
            if (Link.Gedrueckt == gedrueckt) return;
            Link.Gedrueckt = gedrueckt;
            _textBlock.InvalidateVisual();
        }

        private void Ueber(bool ueber)
        {
            // Ignores surfaces that no longer have a link.
            if (Link is null || Link.Ueber == ueber) return;
            Link.Ueber = ueber;
            _textBlock.InvalidateVisual();
        }

        private void Gedrueckt(PointerEventArgs e)
        {
            // Left button only and one pointer at a time; the event is handled even if capture
            // fails.
            if (e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null) return;
            e.Handled = true;
            if (!CapturePointer(e.ZeigerId)) return;
            _zeiger = e.ZeigerId;
            // A pointer press hides the keyboard focus outline.
            if (_fokusSichtbar) { _fokusSichtbar = false; InvalidateVisual(); }
            Setze(true);
        }

        private void Bewegt(PointerEventArgs e)
        {
            if (_zeiger != e.ZeigerId) return;
            // While captured, the pressed look follows whether the pointer is over the link, so
            // dragging out un-presses.
            Setze(Enthaelt(e));
            e.Handled = true;
        }

        private void Losgelassen(PointerEventArgs e)
        {
            if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links) return;
            e.Handled = true;
            // Activates only if still pressed and released over the link.
            bool im = Link.Gedrueckt && Enthaelt(e);
            // _zeiger is cleared before release, so a capture-lost event raised by the release
            // finds no match in FangVerloren.
            _zeiger = null;
            Setze(false);
            ReleasePointerCapture(e.ZeigerId);
            if (im) Ausloesen();
        }

        private void FangVerloren(PointerEventArgs e)
        {
            // Capture lost elsewhere clears pressed without activating.
            if (_zeiger != e.ZeigerId) return;
            _zeiger = null;
            if (Link is not null) Setze(false);
        }

        /// <summary>Die Eingabetaste ohne Umschalttasten löst den Verweis aus.</summary>
        private void TasteRunter(KeyEventArgs e)
        {
            // Only Enter without modifiers, and only when this surface is the source and nothing
            // handled it yet.
            if (e.Handled || e.Source != this || e.Key != Key.Enter || e.Modifikatoren != ModifierKeys.None) return;
            e.Handled = true;
            Ausloesen();
        }

        /// <summary>Die Fokusumrandung zeigt sich nur bei einem mit der Tastatur gesetzten Fokus.</summary>
        private void FokusGewechselt(RoutedEventArgs e)
        {
            // Events bubbling from other sources are ignored; the outline shows only for focus set
            // by keyboard.
            if (e.Source != this) return;
            var eingabe = EingabeVerwaltung.Von(this);
            bool sichtbar = IsFocused && eingabe is not null && eingabe.FokusDurchTastatur;
            if (sichtbar == _fokusSichtbar) return;
            _fokusSichtbar = sichtbar;
            InvalidateVisual();
        }

        /// <summary>Die Umrandung um jede Fläche, solange der Fokus sichtbar ist.</summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (!_fokusSichtbar) return;
            var farbe = FindResource<Brush>(ThemeFarben.FokusAussen, null) ?? TextElement.WirksamerVordergrund(_textBlock);
            // Thickness from the theme, clamped to 1..2; a non-finite value gives 1.
            var z = FindResource<double>(ThemeMasse.FokusDicke, 1d);
            double strichDicke = double.IsFinite(z) ? Math.Clamp(z, 1, 2) : 1;
            // Rectangles are in TextBlock coordinates, so the Bounds origin is subtracted.
            double x0 = Bounds.X, y0 = Bounds.Y;
            foreach (var feld in Rechtecke)
            {
                var p = new Rect(feld.X - x0, feld.Y - y0, feld.Width, feld.Height);
                // Rectangles no larger than twice the thickness use 1. Example: thickness 2,
                // height 4 gives 1.
                double d = p.Width <= 2 * strichDicke || p.Height <= 2 * strichDicke ? 1 : strichDicke;
                dc.DrawRectangle(farbe, null, new(p.X, p.Y, p.Width, d));
                dc.DrawRectangle(farbe, null, new(p.X, p.Bottom - d, p.Width, d));
                // Side edges run between the top and bottom edges so corners are not drawn twice.
                dc.DrawRectangle(farbe, null, new(p.X, p.Y + d, d, Math.Max(0, p.Height - 2 * d)));
                dc.DrawRectangle(farbe, null, new(p.Right - d, p.Y + d, d, Math.Max(0, p.Height - 2 * d)));
            }
        }
    }
}

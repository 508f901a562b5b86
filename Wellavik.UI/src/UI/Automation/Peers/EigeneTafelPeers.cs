using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Optionsfelder: melden sich als wählbares Element statt mit der <see cref="TogglePattern"/> des
/// eingebauten Häkchens.
/// </summary>
public class RadioButtonAutomationPeer(RadioButton owner) : ToggleButtonAutomationPeer(owner), ISelectionItemProvider
{
    /// <summary>Gewählt, wenn ausgewählt.</summary>
    public bool IsSelected => ((RadioButton)Owner).IsChecked == true;

    /// <summary>Nicht verfügbar.</summary>
    public UIElement? SelectionContainer => null;

    /// <summary>
    /// Das Muster dieses Optionsfelds: die Auswahl. Das ererbte Häkchen-Muster gehört hier nicht
    /// dazu – ein Optionsfeld lässt sich nur wählen, nicht wahlweise schalten.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.SelectionItem => this,
        PatternInterface.Toggle => null,
        _ => base.GetPattern(patternInterface),
    };

    /// <summary>Wählt dieses Optionsfeld.</summary>
    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        ((RadioButton)Owner).IsChecked = true;
    }

    /// <summary>In die Auswahl aufnehmen: ohne Wirkung, wenn das Feld bereits gewählt ist.</summary>
    public void AddToSelection()
    {
        if (IsSelected) return;
        throw new InvalidOperationException("Ein Optionsfeld lässt sich nur wählen, nicht zur Auswahl hinzufügen.");
    }

    /// <summary>Aus der Auswahl entfernen: scheitert, wenn das Feld gewählt ist.</summary>
    public void RemoveFromSelection()
    {
        if (!IsSelected) return;
        throw new InvalidOperationException("Ein gewähltes Optionsfeld lässt sich nicht abwählen; ein anderes wählen.");
    }
}

/// <summary>Der aufklappbare Abschnitt: lässt sich über die Auskunft auf- und zuklappen.</summary>
public class ExpanderAutomationPeer(Expander owner) : UIElementAutomationPeer(owner), IExpandCollapseProvider
{
    /// <summary>Der Kopfname, sofern nicht hinterlegt.</summary>
    public override string GetName()
    {
        string vorhanden = base.GetName();
        return vorhanden.Length > 0 ? vorhanden : Listenhilfe.Kopfname(((Expander)Owner).Header);
    }

    /// <summary>Auf- oder zugeklappt.</summary>
    public ExpandCollapseState ExpandCollapseState => ((Expander)Owner).IsExpanded
        ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <summary>Übrige auf die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);

    /// <summary>Klappt den Abschnitt auf.</summary>
    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        ((Expander)Owner).IsExpanded = true;
    }

    /// <summary>Klappt den Abschnitt zu.</summary>
    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        ((Expander)Owner).IsExpanded = false;
    }
}

/// <summary>
/// Der verschiebbare Teiler einer Spaltentafel. Ohne Spuren zu verschieben ist er nur lesbar;
/// verschoben wird er über <see cref="IRangeValueProvider"/> und <see cref="ITransformProvider"/>.
/// </summary>
public class GridSplitterAutomationPeer(GridSplitter owner) : UIElementAutomationPeer(owner),
    IRangeValueProvider,
    ITransformProvider
{
    private GridSplitter Teiler => (GridSplitter)Owner;

    /// <summary>Der Name aus den Standardtexten, sofern nicht hinterlegt.</summary>
    public override string GetName()
    {
        string vorhanden = base.GetName();
        return vorhanden is not { Length: > 0 } ? Standardtexte.Text(Standardtext.Teiler) : vorhanden;
    }

    /// <summary>Die Grösse der Spur vor sich, in Pixeln.</summary>
    public double Value => Teiler.LiesBereich(out double wert, out _, out _) ? wert : 0;

    /// <summary>Die kleinste erlaubte Grösse dieser Spur.</summary>
    public double Minimum => Teiler.LiesBereich(out _, out double min, out _) ? min : 0;

    /// <summary>Die grösste erlaubte Grösse dieser Spur.</summary>
    public double Maximum => Teiler.LiesBereich(out _, out _, out double max) ? max : 0;

    /// <summary>Die kleinste Änderung: der <see cref="GridSplitter.KeyboardIncrement"/>.</summary>
    public double SmallChange => Teiler.KeyboardIncrement;

    /// <summary>Die grösste Änderung: ebenfalls dieser Schritt – ein Teiler hat keine Stufen.</summary>
    public double LargeChange => Teiler.KeyboardIncrement;

    /// <summary>Nur lesbar, wenn abgeschaltet oder ohne Spuren zu verschieben.</summary>
    public bool IsReadOnly => !Owner.IsEnabled || !Teiler.LiesBereich(out _, out _, out _);

    /// <summary>Das Bereichs- und das Verschiebemuster.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.RangeValue or PatternInterface.Transform ? this : base.GetPattern(patternInterface);

    /// <summary>Vertikal für einen Spaltenteiler, sonst horizontal.</summary>
    public override AutomationOrientation GetOrientation() => Teiler.IstSpaltenTeiler
        ? AutomationOrientation.Vertical
        : AutomationOrientation.Horizontal;

    /// <summary>Versetzbar nur, wenn eingeschaltet und mit Spuren zu verschieben.</summary>
    public bool CanMove => Owner.IsEnabled && Teiler.LiesBereich(out _, out _, out _);

    /// <summary>Ein Teiler wird nicht dimensioniert, nur versetzt.</summary>
    public bool CanResize => false;

    /// <summary>Ein Teiler dreht nicht.</summary>
    public bool CanRotate => false;

    /// <summary>
    /// Versetzt den Teiler an das Ziel, gemessen von der Baumwurzel her; nur der Versatz quer zum
    /// Teiler wirkt, und die neue Grösse wird auf die erlaubten Grenzen geklemmt.
    /// </summary>
    /// <exception cref="ElementNotEnabledException">Der Teiler hat keine Spuren zu verschieben.</exception>
    public void Move(double x, double y)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Verschieben");
        if (!Teiler.LiesBereich(out double aktuell, out double min, out double max))
            throw new ElementNotEnabledException("Verschieben ist nicht möglich: Der Teiler hat keine Spuren zu verschieben.");
        if (!double.IsFinite(x)) throw new ArgumentOutOfRangeException(nameof(x), x, "Die Lage muss endlich sein.");
        if (!double.IsFinite(y)) throw new ArgumentOutOfRangeException(nameof(y), y, "Die Lage muss endlich sein.");

        // Bei einem Spaltenteiler zählt der waagrechte, sonst der senkrechte Versatz.
        Rect eigener = Visual.Transformiere(new Rect(0, 0, Owner.Bounds.Width, Owner.Bounds.Height), Owner.LokalZuWurzel);
        double versatz = Teiler.IstSpaltenTeiler ? x - eigener.X : y - eigener.Y;
        if (!double.IsFinite(versatz)) return;
        Teiler.SetzeBereich(Math.Clamp(aktuell + versatz, min, max));
    }

    /// <summary>Nicht verfügbar: der Teiler wird versetzt, nicht dimensioniert.</summary>
    public void Resize(double width, double height)
        => throw new InvalidOperationException("Ein Teiler lässt sich nicht in der Grösse ändern.");

    /// <summary>Nicht verfügbar: der Teiler dreht nicht.</summary>
    public void Rotate(double degrees)
        => throw new InvalidOperationException("Ein Teiler lässt sich nicht drehen.");

    /// <summary>Setzt die Grösse der Spur vor dem Teiler.</summary>
    /// <exception cref="ElementNotEnabledException">Der Teiler hat keine Spuren zu verschieben.</exception>
    public void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (!Teiler.LiesBereich(out _, out double min, out double max))
            throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Der Teiler hat keine Spuren zu verschieben.");
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Erlaubt ist {min} bis {max}.");
        Teiler.SetzeBereich(value);
    }
}

/// <summary>
/// Der verschiebbare Teiler einer zweispaltigen Tafel: Name aus den Standardtexten, Grösse aus <see cref="Splitter.SplitPosition"/>.
/// Ohne Nachbarn nur lesbar und ohne Bereich.
/// </summary>
public class SplitterAutomationPeer(Splitter owner) : UIElementAutomationPeer(owner), IRangeValueProvider
{
    private Splitter Teiler => (Splitter)Owner;

    /// <summary>Der Name aus den Standardtexten, sofern nicht hinterlegt.</summary>
    public override string GetName()
    {
        string vorhanden = base.GetName();
        return vorhanden is not { Length: > 0 } ? Standardtexte.Text(Standardtext.Teiler) : vorhanden;
    }

    /// <summary>Die Grösse des Nachbarn, in Pixeln.</summary>
    public double Value => Teiler.Nachbar() is null ? 0 : Teiler.SplitPosition;

    /// <summary>Die kleinste erlaubte Grösse des Nachbarn.</summary>
    public double Minimum => Teiler.Nachbar() is { } nachbar ? Teiler.Grenzen(nachbar).Min : 0;

    /// <summary>Die grösste erlaubte Grösse des Nachbarn.</summary>
    public double Maximum => Teiler.Nachbar() is { } nachbar ? Teiler.Grenzen(nachbar).Max : 0;

    /// <summary>Die kleinste Änderung: der <see cref="Splitter.KeyboardIncrement"/>.</summary>
    public double SmallChange => Teiler.KeyboardIncrement;

    /// <summary>Die grösste Änderung: ebenfalls dieser Schritt – ein Teiler hat keine Stufen.</summary>
    public double LargeChange => Teiler.KeyboardIncrement;

    /// <summary>Nur lesbar, wenn abgeschaltet oder ohne Nachbarn.</summary>
    public bool IsReadOnly => !Owner.IsEnabled || Teiler.Nachbar() is null;

    /// <summary>Übrige auf die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

    /// <summary>Vertikal für einen senkrechten Teiler, sonst horizontal.</summary>
    public override AutomationOrientation GetOrientation() => Teiler.IsVertical
        ? AutomationOrientation.Vertical
        : AutomationOrientation.Horizontal;

    /// <summary>Setzt die Grösse des Nachbarn.</summary>
    /// <exception cref="ElementNotEnabledException">Der Teiler hat keinen Nachbarn.</exception>
    public void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (Teiler.Nachbar() is not { } nachbar)
            throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Der Teiler hat keinen Nachbarn.");
        (double min, double max) = Teiler.Grenzen(nachbar);
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Erlaubt ist {min} bis {max}.");
        Teiler.SplitPosition = value;
    }
}

/// <summary>
/// Der verschiebbare Trenner einer aufgeteilten Tafel: Name aus den Standardtexten, Grösse über
/// die Tafel des <see cref="DockSplitter"/>. Ohne Nachbarn nur lesbar und ohne Bereich.
/// </summary>
public class DockSplitterAutomationPeer(DockSplitter owner) : UIElementAutomationPeer(owner), IRangeValueProvider
{
    private DockSplitter Teiler => (DockSplitter)Owner;

    /// <summary>Der Name aus den Standardtexten, sofern nicht hinterlegt.</summary>
    public override string GetName()
    {
        string vorhanden = base.GetName();
        return vorhanden is not { Length: > 0 } ? Standardtexte.Text(Standardtext.Teiler) : vorhanden;
    }

    /// <summary>Die Grösse des Nachbarn des Trenners, in Pixeln.</summary>
    public double Value => Teiler.Panel.LiesTrenner(Teiler.Index, out double wert, out _, out _) ? wert : 0;

    /// <summary>Die kleinste erlaubte Grösse des Nachbarn.</summary>
    public double Minimum => Teiler.Panel.LiesTrenner(Teiler.Index, out _, out double min, out _) ? min : 0;

    /// <summary>Die grösste erlaubte Grösse des Nachbarn.</summary>
    public double Maximum => Teiler.Panel.LiesTrenner(Teiler.Index, out _, out _, out double max) ? max : 0;

    /// <summary>Die kleinste Änderung, in Pixeln.</summary>
    public double SmallChange => 10;

    /// <summary>Die grösste Änderung: ebenfalls dieser Schritt – ein Trenner hat keine Stufen.</summary>
    public double LargeChange => 10;

    /// <summary>Nur lesbar, wenn abgeschaltet oder ohne Nachbarn.</summary>
    public bool IsReadOnly => !Owner.IsEnabled || !Teiler.Panel.LiesTrenner(Teiler.Index, out _, out _, out _);

    /// <summary>Übrige auf die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

    /// <summary>Vertikal für einen senkrechten Trenner, sonst horizontal.</summary>
    public override AutomationOrientation GetOrientation() => Teiler.IsVertical
        ? AutomationOrientation.Vertical
        : AutomationOrientation.Horizontal;

    /// <summary>Setzt die Grösse des Nachbarn.</summary>
    /// <exception cref="ElementNotEnabledException">Der Trenner hat keine Nachbarn.</exception>
    public void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (!Teiler.Panel.LiesTrenner(Teiler.Index, out _, out double min, out double max))
            throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Der Trenner hat keine Nachbarn.");
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Erlaubt ist {min} bis {max}.");
        Teiler.Panel.SetzeTrenner(Teiler.Index, value);
    }
}

/// <summary>
/// Das barrierefreie Textfeld einer Endtafel: meldet den Puffer als Inhalt über
/// <see cref="ITextProvider"/>, mit Auswahl und Caret.
/// </summary>
public class TerminalViewAutomationPeer(TerminalView owner) : UIElementAutomationPeer(owner), ITextProvider
{
    private TerminalView Terminal => (TerminalView)Owner;

    /// <summary>Ein Eingabefeld.</summary>
    public override AutomationRolle GetRolle() => AutomationRolle.Eingabefeld;

    /// <summary>Mehrzeilig kommt mit dazu.</summary>
    public override AutomationZustand GetZustand() => base.GetZustand() | AutomationZustand.Mehrzeilig;

    /// <summary>Kennt <see cref="ITextProvider"/> und gibt sonst die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.Text
        ? this
        : base.GetPattern(patternInterface);

    /// <summary>Die Länge des Pufferinhalts, in Zeichen.</summary>
    public int TextLength => Terminal.Barrieretext().Text.Length;

    /// <summary>Der Teilinhalt von <paramref name="start"/> über <paramref name="length"/> Zeichen, auf beiden Seiten am Bereich begrenzt; an beiden Enden wird eine angeschnittene Ersatzpaarung vervollständigt.</summary>
    public string GetText(int start, int length)
    {
        string text = Terminal.Barrieretext().Text;
        if (length <= 0 || text.Length == 0) return "";
        int anfang = Math.Clamp(start, 0, text.Length);
        int ende = (int)Math.Min((long)anfang + length, text.Length);
        if (anfang > 0 && anfang < text.Length && char.IsLowSurrogate(text[anfang]) && char.IsHighSurrogate(text[anfang - 1])) anfang--;
        if (ende > anfang && ende < text.Length && char.IsHighSurrogate(text[ende - 1]) && char.IsLowSurrogate(text[ende])) ende++;
        return text[anfang..ende];
    }

    /// <summary>Der Beginn der Auswahl.</summary>
    public int SelectionStart => Terminal.BarriereAuswahl().Start;

    /// <summary>Die Länge der Auswahl, in Zeichen; leer für einen Nur-Caret.</summary>
    public int SelectionLength => Terminal.BarriereAuswahl().Laenge;

    /// <summary>Die Caret-Lage im Puffer.</summary>
    public int CaretIndex => Terminal.BarriereCaret();

    /// <summary>Wählt <paramref name="length"/> Zeichen ab <paramref name="start"/>.</summary>
    public void Select(int start, int length)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auswählen");
        Terminal.WaehleBarriere(start, length);
    }

    /// <summary>Das Rechteck um Zeichen <paramref name="index"/> des Puffers.</summary>
    public Rect GetCharacterBounds(int index) => Terminal.BarriereRechteck(index);
}

/// <summary>
/// Der barrierefreie auswählbare Textblock: die <see cref="ITextProvider"/>-Auskunft
/// (Teilen, Auswählen, Messen) über den Inhalt des Blocks.
/// </summary>
public class SelectableTextBlockAutomationPeer : UIElementAutomationPeer, ITextProvider
{
    public SelectableTextBlockAutomationPeer(SelectableTextBlock owner) : base(owner)
    {
    }

    private SelectableTextBlock Block => (SelectableTextBlock)Owner;

    /// <summary>Die Länge des Inhalts.</summary>
    public int TextLength => Block.InhaltIntern.Length;

    /// <summary>Der Beginn der Auswahl, unabhängig von ihrer Richtung.</summary>
    public int SelectionStart => Math.Min(Block.SelectionStart, Block.SelectionEnd);

    /// <summary>Die Länge der Auswahl.</summary>
    public int SelectionLength => Math.Abs(Block.SelectionEnd - Block.SelectionStart);

    /// <summary>Die Lage des Carets.</summary>
    public int CaretIndex => Block.SelectionEnd;

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Text ? this : base.GetPattern(patternInterface);

    /// <summary>Der Teil des Inhalts von <paramref name="start"/> über <paramref name="length"/> Zeichen.</summary>
    public string GetText(int start, int length)
    {
        ReadOnlySpan<char> text = Block.InhaltIntern;
        if (length <= 0) return "";
        int anfang = Math.Clamp(start, 0, text.Length);
        int ende = (int)Math.Min((long)anfang + length, text.Length);
        if (anfang > 0 && anfang < text.Length && char.IsLowSurrogate(text[anfang]) && char.IsHighSurrogate(text[anfang - 1])) anfang--;
        if (ende > anfang && ende < text.Length && char.IsHighSurrogate(text[ende - 1]) && char.IsLowSurrogate(text[ende])) ende++;
        return new string(text[anfang..ende]);
    }

    /// <summary>Wählt <paramref name="length"/> Zeichen ab dem Beginn <paramref name="start"/>.</summary>
    public void Select(int start, int length)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auswählen");
        Block.Select(start, length);
    }

    /// <summary>Das Rechteck des Zeichens <paramref name="index"/>.</summary>
    public Rect GetCharacterBounds(int index) => Block.ZeichenRechteck(index);
}

/// <summary>
/// Das Vorschlagsfeld: Muster <see cref="IExpandCollapseProvider"/> für Aufklappen und
/// Zuklappen der Vorschläge sowie <see cref="IValueProvider"/> für den geschriebenen Text.
/// </summary>
public class AutoCompleteBoxAutomationPeer(AutoCompleteBox owner) : UIElementAutomationPeer(owner),
    IExpandCollapseProvider,
    IValueProvider
{
    private AutoCompleteBox Box => (AutoCompleteBox)Owner;

    /// <summary>Aufgeklappt, wenn das Anbot gezeigt wird.</summary>
    public ExpandCollapseState ExpandCollapseState => Box.IsDropDownOpen
        ? ExpandCollapseState.Expanded
        : ExpandCollapseState.Collapsed;

    /// <summary>Der geschriebene Text.</summary>
    public string Value => Box.Text;

    /// <summary>Nur lesbar, wenn das Feld abgeschaltet ist.</summary>
    public bool IsReadOnly => !Box.IsEnabled;

    /// <summary>Wert und Aufklappen neben der Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.Value or PatternInterface.ExpandCollapse
            ? this
            : base.GetPattern(patternInterface);

    /// <summary>Fokussiert das innere Textfeld, sofern vorhanden, sonst das Feld selbst.</summary>
    public override bool SetFocus() => Box.Textfeld?.Focus() ?? base.SetFocus();

    /// <summary>Zeigt das Anbot.</summary>
    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        Box.IsDropDownOpen = true;
    }

    /// <summary>Zeigt das Anbot nicht.</summary>
    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        Box.IsDropDownOpen = false;
    }

    /// <summary>Schreibt den Text.</summary>
    /// <exception cref="ElementNotEnabledException">Das Feld ist abgeschaltet.</exception>
    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        Box.Text = value;
    }
}

/// <summary>
/// Die <see cref="SearchBox"/>: dieselbe Auskunft wie der <see cref="AutoCompleteBoxAutomationPeer"/>,
/// aber ohne das Muster <see cref="IExpandCollapseProvider"/>, solange keine Vorschläge da sind.
/// </summary>
public class SearchBoxAutomationPeer : AutoCompleteBoxAutomationPeer
{
    public SearchBoxAutomationPeer(SearchBox owner) : base(owner)
    {
    }

    private SearchBox Box => (SearchBox)Owner;

    /// <summary>Aufklappen nur, wo Vorschläge da sind.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.ExpandCollapse && !Box.HatVorschlaege
            ? null
            : base.GetPattern(patternInterface);

    /// <summary>Ohne Vorschläge entfallen die Klappzustände; mit Vorschlägen ist das Feld editierbar und hat ein Popup.</summary>
    public override AutomationZustand GetZustand()
    {
        AutomationZustand vorhanden = base.GetZustand();
        return Box.HatVorschlaege
            ? vorhanden | AutomationZustand.Editierbar | AutomationZustand.HatPopup
            : vorhanden & ~(AutomationZustand.Geschlossen | AutomationZustand.Aufgeklappt);
    }
}

/// <summary>
/// Das Wertekästchen aus den <see cref="RangeBase"/>-Eigenschaften: Wert, Mindest, Höchst und
/// Schrittweiten; gesetzt wird nur ein Wert innerhalb der Grenzen.
/// </summary>
public class RangeBaseAutomationPeer : UIElementAutomationPeer, IRangeValueProvider
{
    public RangeBaseAutomationPeer(RangeBase owner) : base(owner)
    {
    }

    private RangeBase Bereich => (RangeBase)Owner;

    /// <summary>Der Wert.</summary>
    public double Value => Bereich.Value;

    /// <summary>Der Mindestwert.</summary>
    public double Minimum => Bereich.Minimum;

    /// <summary>Der Höchstwert.</summary>
    public double Maximum => Bereich.Maximum;

    /// <summary>Die kleinste Änderung auf einen Schritt.</summary>
    public double SmallChange => Bereich.SmallChange;

    /// <summary>Die grösste Änderung auf ein Blättern.</summary>
    public double LargeChange => Bereich.LargeChange;

    /// <summary>Nur lesbar, wenn das Element abgeschaltet ist.</summary>
    public virtual bool IsReadOnly => !Owner.IsEnabled;

    /// <summary>Kennt <see cref="IRangeValueProvider"/> und gibt sonst die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.RangeValue
            ? this
            : base.GetPattern(patternInterface);

    /// <summary>Setzt den Wert; Werte ausserhalb der Grenzen werden abgewiesen statt geklemmt.</summary>
    /// <exception cref="ElementNotEnabledException">Das Element ist abgeschaltet.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Der Wert liegt ausserhalb Mindest und Höchst.</exception>
    public virtual void SetValue(double value)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (!double.IsFinite(value) || value < Minimum || value > Maximum)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Erlaubt ist {Minimum} bis {Maximum}.");
        Bereich.Value = value;
    }
}

/// <summary>
/// Der barrierefreie Balken: die <see cref="RangeBase"/>-Eigenschaften, aber nur lesbar; unbestimmt
/// führt der Balken kein Bereichsmuster, weil ein unbestimmter Fortschritt keinen Wert hat.
/// </summary>
public class ProgressBarAutomationPeer : RangeBaseAutomationPeer
{
    public ProgressBarAutomationPeer(ProgressBar owner) : base(owner)
    {
    }

    /// <summary>Nur lesbar.</summary>
    public override bool IsReadOnly => true;

    /// <summary>Unbestimmt führt der Balken keinen Wert und kein Muster.</summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.RangeValue
        && ((ProgressBar)Owner).IsIndeterminate
            ? null
            : base.GetPattern(patternInterface);

    /// <summary>Der Balken lässt sich nicht setzen.</summary>
    public override void SetValue(double value)
    {
        throw new InvalidOperationException("Ein Fortschrittsbalken lässt sich nicht setzen.");
    }
}

/// <summary>
/// Der barrierefreie Ring: die <see cref="RangeBase"/>-Eigenschaften, aber nur lesbar – wie der
/// Balken – und unbestimmt ohne Wert.
/// </summary>
public class ProgressRingAutomationPeer : RangeBaseAutomationPeer
{
    public ProgressRingAutomationPeer(ProgressRing owner) : base(owner)
    {
    }

    /// <summary>Nur lesbar.</summary>
    public override bool IsReadOnly => true;

    /// <summary>Unbestimmt führt der Ring keinen Wert und kein Muster.</summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.RangeValue
        && ((ProgressRing)Owner).IsIndeterminate
            ? null
            : base.GetPattern(patternInterface);

    /// <summary>Der Ring lässt sich nicht setzen.</summary>
    public override void SetValue(double value)
    {
        throw new InvalidOperationException("Ein Fortschrittsring lässt sich nicht setzen.");
    }
}

/// <summary>
/// Das Zahlenfeld: die <see cref="RangeBase"/>-Eigenschaften plus der formatierte Wert als
/// <see cref="IValueProvider"/>, der sich auch als Text setzen lässt.
/// </summary>
public class NumericUpDownAutomationPeer : RangeBaseAutomationPeer, IValueProvider
{
    public NumericUpDownAutomationPeer(NumericUpDown owner) : base(owner)
    {
    }

    /// <summary>Der Wert, formatiert durch das Zahlenfeld.</summary>
    string IValueProvider.Value => ((NumericUpDown)Owner).Formatiert(Value);

    /// <summary>Kennt <see cref="IValueProvider"/> und gibt sonst die Auskunft des Bereichs.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Value
            ? this
            : base.GetPattern(patternInterface);

    /// <summary>
    /// Setzt den Wert aus Text, gelesen in der Kultur des Feldes und auf die Grenzen geklemmt.
    /// Ein Nichtwert wirft <see cref="FormatException"/>.
    /// </summary>
    /// <exception cref="ElementNotEnabledException">Das Element ist abgeschaltet.</exception>
    /// <exception cref="FormatException">Der Text ist keine Zahl.</exception>
    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        NumericUpDown box = ((NumericUpDown)Owner);
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, box.Kultur, out double zahl) || !double.IsFinite(zahl))
            throw new FormatException("„" + value + "“ ist keine Zahl.");
        box.Value = Math.Clamp(zahl, box.Minimum, box.Maximum);
    }
}

/// <summary>
/// Das barrierefreie Textfeld: Auskunft mit <see cref="IValueProvider"/> und <see cref="ITextProvider"/>
/// aus dem Inhalt – Caret, Auswahl und Zeichenrechtecke.
/// </summary>
public class TextBoxAutomationPeer : UIElementAutomationPeer, IValueProvider, ITextProvider
{
    public TextBoxAutomationPeer(TextBox owner) : base(owner)
    {
    }

    private TextBox Feld => (TextBox)Owner;

    /// <summary>Der Wert, wie ihn das Feld für die Auskunft bereitstellt.</summary>
    public string Value => Feld.WertFuerPeer;

    /// <summary>Nur lesbar, wenn schreibgeschützt oder abgeschaltet.</summary>
    public bool IsReadOnly => Feld.IsReadOnly || !Feld.IsEnabled;

    /// <summary>Die Länge des Inhalts.</summary>
    public int TextLength => Feld.TextIntern.Length;

    /// <summary>Der Anfang der Auswahl.</summary>
    public int SelectionStart => Feld.SelectionStart;

    /// <summary>Die Länge der Auswahl.</summary>
    public int SelectionLength => Feld.SelectionLength;

    /// <summary>Die Position des Carets.</summary>
    public int CaretIndex => Feld.CaretIndex;

    /// <summary>Der Platzhaltertext, sofern kein Hilfetext hinterlegt ist.</summary>
    public override string GetHelpText()
    {
        string vorhanden = base.GetHelpText();
        return vorhanden is not { Length: > 0 } ? Feld.PlaceholderText ?? "" : vorhanden;
    }

    /// <summary>Mehrzeilig, sofern das Feld mehrere Zeilen hält.</summary>
    public override AutomationZustand GetZustand() =>
        Feld.IstMehrzeilig ? base.GetZustand() | AutomationZustand.Mehrzeilig : base.GetZustand();

    /// <summary>Kennt <see cref="IValueProvider"/> und <see cref="ITextProvider"/> und gibt sonst die Grundauskunft.</summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.Value or PatternInterface.Text
            ? this
            : base.GetPattern(patternInterface);

    /// <summary>Setzt den Inhalt, sofern das Feld den Wert annimmt.</summary>
    /// <exception cref="ElementNotEnabledException">Das Feld ist nicht schreibbar.</exception>
    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (IsReadOnly) throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Das Feld ist schreibgeschützt.");
        if (Feld.PruefeWert(value)) Feld.Text = value;
    }

    /// <summary>Das Teilstück von <paramref name="start"/> über <paramref name="length"/> Zeichen, an beiden Seiten am Bereich begrenzt; an beiden Enden wird eine angeschnittene Ersatzpaarung vervollständigt.</summary>
    public string GetText(int start, int length)
    {
        if (length <= 0) return "";
        ReadOnlySpan<char> text = Feld.TextIntern;
        int anfang = Math.Clamp(start, 0, text.Length);
        int ende = (int)Math.Min((long)anfang + Math.Clamp(length, 0, text.Length - anfang), text.Length);
        if (anfang > 0 && anfang < text.Length && char.IsLowSurrogate(text[anfang]) && char.IsHighSurrogate(text[anfang - 1])) anfang--;
        if (ende > anfang && ende < text.Length && char.IsHighSurrogate(text[ende - 1]) && char.IsLowSurrogate(text[ende])) ende++;
        return new string(text[anfang..ende]);
    }

    /// <summary>Wählt <paramref name="length"/> Zeichen ab <paramref name="start"/>.</summary>
    public void Select(int start, int length)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auswählen");
        Feld.Select(start, length);
    }

    /// <summary>Das Rechteck um das Zeichen <paramref name="index"/>.</summary>
    public Rect GetCharacterBounds(int index) => Feld.ZeichenRechteck(index);
}

/// <summary>
/// Das barrierefreie Kennwortfeld: Auskunft mit <see cref="IValueProvider"/>, der den Inhalt
/// nie preisgibt, sich aber setzen lässt.
/// </summary>
public class PasswordBoxAutomationPeer : UIElementAutomationPeer, IValueProvider
{
    public PasswordBoxAutomationPeer(PasswordBox owner) : base(owner)
    {
    }

    /// <summary>Der Kennwortinhalt wird nicht gemeldet; die Auskunft ist immer leer.</summary>
    public string Value => "";

    /// <summary>Nur lesbar, wenn schreibgeschützt oder abgeschaltet.</summary>
    public bool IsReadOnly => ((PasswordBox)Owner).IsReadOnly || !Owner.IsEnabled;

    /// <summary>Ein Kennwortfeld.</summary>
    public override bool IsPassword() => true;

    /// <summary>Der Platzhaltertext, sofern kein Hilfetext hinterlegt ist.</summary>
    public override string GetHelpText()
    {
        string vorhanden = base.GetHelpText();
        return vorhanden is not { Length: > 0 } ? ((PasswordBox)Owner).PlaceholderText ?? "" : vorhanden;
    }

    /// <summary>Neben der Grundauskunft der <see cref="IValueProvider"/>.</summary>
    public override object? GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.Value
        ? this
        : base.GetPattern(patternInterface);

    /// <summary>Setzt das Kennwort, sofern das Feld den Wert annimmt.</summary>
    /// <exception cref="ElementNotEnabledException">Das Feld ist nicht schreibbar.</exception>
    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (IsReadOnly) throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Das Feld ist schreibgeschützt.");
        if (((PasswordBox)Owner).PruefeWert(value)) ((PasswordBox)Owner).Password = value;
    }
}

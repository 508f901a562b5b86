/*
 * Defines the page's expander, footnote and progress bar. Each stores its state and notifies the
 * display through Geaendert, except the footnote text, which goes through the page's text update.
 * Setters return early on unchanged values, and the enum setters reject out-of-range values. The
 * progress bar keeps Minimum below Maximum and Value between them. The expander raises
 * ExpandedChanged through Ausloesung, so a failing handler's exception is rethrown after all
 * handlers have run.
 */
namespace Wellavik.UI.Controls;

/// <summary>Ein aufklappbarer Teilbereich der Aufgabenseite; das <see cref="ExpandedChanged"/>-Ereignis
/// meldet den Wechsel des Zustands und wirft eine Ausnahme eines Handlers weiter.</summary>
public sealed class TaskDialogExpander : TaskDialogControl
{
    private string? _text;
    private string? _auf;
    private string? _zu;
    private bool _aufgeklappt;
    private TaskDialogExpanderPosition _lage;

    public TaskDialogExpander() { }

    public TaskDialogExpander(string? text) { _text = text; }

    public string? Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            Geaendert();
        }
    }

    /// <summary>Der Knopf im aufgeklappten Zustand; <c>null</c> nimmt die Vorgabe (Standardtexte).</summary>
    public string? ExpandedButtonText
    {
        get => _auf;
        set
        {
            if (_auf == value) return;
            _auf = value;
            Geaendert();
        }
    }

    public string? CollapsedButtonText
    {
        get => _zu;
        set
        {
            if (_zu == value) return;
            _zu = value;
            Geaendert();
        }
    }

    public bool Expanded
    {
        get => _aufgeklappt;
        set
        {
            if (_aufgeklappt == value) return;
            _aufgeklappt = value;
            Geaendert();
            // The new state is stored and sent before the handlers run, so a throwing handler does
            // not undo the change.
            Ausloesung.FeuerUndWirf(ExpandedChanged, this);
        }
    }

    /// <summary>Bei gebundener Seite fest.</summary>
    public TaskDialogExpanderPosition Position
    {
        get => _lage;
        set
        {
            // Only the values 0 and 1 pass this range check.
            if ((byte)value > 1) throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekannte Lage der Details.");
            if (_lage == value) return;
            // The bound check comes after the equality test, so assigning the current value on a
            // bound page is allowed.
            if (Seite is { Gebunden: true }) throw new InvalidOperationException("Die Lage der Details lässt sich im offenen Dialog nicht ändern.");
            _lage = value;
        }
    }

    public event EventHandler? ExpandedChanged;

    /// <summary>
    /// Picks the toggle text by state: ExpandedButtonText when expanded, CollapsedButtonText when
    /// collapsed, each falling back to Standardtexte when null.
    /// </summary>
    internal string Kopf => _aufgeklappt ? _auf ?? Standardtexte.Text(Standardtext.DetailsAus) : _zu ?? Standardtexte.Text(Standardtext.DetailsEin);
}

/// <summary>Die Fußnote der Seite mit eigenem <see cref="Icon"/>.</summary>
public sealed class TaskDialogFootnote : TaskDialogControl
{
    private string? _text;
    private TaskDialogIcon _symbol;

    public TaskDialogFootnote() { }

    public TaskDialogFootnote(string? text) { _text = text; }

    public string? Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            // The footnote text goes through the page's text transfer rather than Geaendert, and
            // is only stored while the footnote is on no page.
            Seite?.TexteGeaendert();
        }
    }

    public TaskDialogIcon Icon
    {
        get => _symbol;
        set
        {
            if ((byte)value > 9) throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekanntes Symbol.");
            if (_symbol == value) return;
            _symbol = value;
            Geaendert();
        }
    }
}

/// <summary>Der Fortschrittsbalken der Seite: Minimum kleiner Maximum, Wert dazwischen.</summary>
public sealed class TaskDialogProgressBar : TaskDialogControl
{
    private int _min;
    /// <summary>
    /// The defaults give a range of 0 to 100 with a value of 0.
    /// </summary>
    private int _max = 100;
    private int _wert;
    private TaskDialogProgressBarState _zustand;

    public TaskDialogProgressBar() { }

    /// <summary>
    /// Assigning through State applies its range check.
    /// </summary>
    public TaskDialogProgressBar(TaskDialogProgressBarState state) => State = state;

    public TaskDialogProgressBarState State
    {
        get => _zustand;
        set
        {
            if ((byte)value > 4) throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekannter Zustand des Fortschrittsbalkens.");
            if (_zustand == value) return;
            _zustand = value;
            Geaendert();
        }
    }

    public int Minimum
    {
        get => _min;
        set
        {
            // Example: moving from 0..100 with value 0 to 200..300 with value 250 needs Maximum =
            // 300 first, then Value = 250, then Minimum = 200. Setting Minimum first fails because
            // 200 is above the value.
            if (value >= _max || value > _wert) throw new ArgumentOutOfRangeException(nameof(value), value, "Das Minimum muss unter dem Maximum und höchstens beim Wert liegen.");
            _min = value;
            Geaendert();
        }
    }

    public int Maximum
    {
        get => _max;
        set
        {
            if (value <= _min || value < _wert) throw new ArgumentOutOfRangeException(nameof(value), value, "Das Maximum muss über dem Minimum und mindestens beim Wert liegen.");
            // Minimum and Maximum have no equality shortcut, so every valid assignment notifies
            // the card.
            _max = value;
            Geaendert();
        }
    }

    public int Value
    {
        get => _wert;
        set
        {
            // Both bounds are inclusive, so Value may equal Minimum or Maximum.
            if (value < _min || value > _max) throw new ArgumentOutOfRangeException(nameof(value), value, "Der Wert muss zwischen Minimum und Maximum liegen.");
            if (_wert == value) return;
            _wert = value;
            Geaendert();
        }
    }
}

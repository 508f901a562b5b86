/*
 * Defines the parts a task dialog page is built from: buttons with a standard or own text, command
 * links, mutually exclusive options, a verification check box, and the common base that links each
 * part to its page. Setters return early on an unchanged value. Otherwise they call Geaendert,
 * which passes the part to the page's Karte when there is one, so a part without a page or card
 * only stores the values. Ownership goes through Besitze, which the page's collections and slot
 * setters call. The check-state setters raise CheckedChanged through Ausloesung, which runs every
 * handler and then rethrows a recorded handler failure.
 */
namespace Wellavik.UI.Controls;

using System.Runtime.ExceptionServices;

/// <summary>
/// Grundklasse für alle Teile einer Aufgabenseite.
/// </summary>
public abstract class TaskDialogControl
{
    /// <summary>
    /// The owning page, or null while the part sits on no page. The collections and the page's
    /// Tausche clear it when the part leaves.
    /// </summary>
    internal TaskDialogPage? Seite;
    /// <summary>
    /// The page's Entbinde resets this to null when the dialog releases the page.
    /// </summary>
    internal UIElement? Element;

    /// <summary>
    /// Because the constructor is private protected, no type outside this assembly can derive from
    /// the base directly.
    /// </summary>
    private protected TaskDialogControl() { }

    /// <summary>Ein Feld des Aufrufers; die Seite rührt es nicht an.</summary>
    public object? Tag { get; set; }

    internal void Geaendert()
    {
        // Both links are null-conditional, so a change to a part without a page, or on a page
        // without a card, is only stored.
        Seite?.Karte?.Uebertrage(this);
    }

    internal void Besitze(TaskDialogPage seite)
    {
        // Being claimed again by the same page is allowed and changes nothing. Only a different
        // owner throws.
        if (Seite is not null && !ReferenceEquals(Seite, seite)) throw new InvalidOperationException("Das Teil gehört schon zu einer anderen Seite.");
        Seite = seite;
    }
}

/// <summary>Ein Knopf der Aufgabenseite.</summary>
public class TaskDialogButton : TaskDialogControl
{
    /// <summary>Bei einem Standardknopf entspricht das Ergebnis dem Knopf; beim eigenen Knopf ist es <see cref="TaskDialogResult.None"/>.</summary>
    private readonly TaskDialogResult _ergebnis;
    private string? _text;
    private bool _enabled = true;
    private bool _visible = true;
    private bool _schild;
    /// <summary>
    /// AllowCloseDialog writes this field without calling Geaendert, so the card is not told about
    /// the change.
    /// </summary>
    private bool _schliesst = true;

    public TaskDialogButton() { }

    public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
    {
        _text = text;
        _enabled = enabled;
        _schliesst = allowCloseDialog;
    }

    /// <summary>
    /// Standard buttons come only from this constructor. A result other than None fixes the text
    /// and makes the Text setter throw.
    /// </summary>
    internal TaskDialogButton(TaskDialogResult standard) { _ergebnis = standard; }

    /// <summary>
    /// Each access builds a new instance, so reading TaskDialogButton.OK twice gives two distinct
    /// buttons, and each of them can join only one page.
    /// </summary>
    public static TaskDialogButton OK => new(TaskDialogResult.OK);
    public static TaskDialogButton Cancel => new(TaskDialogResult.Cancel);
    public static TaskDialogButton Abort => new(TaskDialogResult.Abort);
    public static TaskDialogButton Retry => new(TaskDialogResult.Retry);
    public static TaskDialogButton Ignore => new(TaskDialogResult.Ignore);
    public static TaskDialogButton Yes => new(TaskDialogResult.Yes);
    public static TaskDialogButton No => new(TaskDialogResult.No);
    public static TaskDialogButton Close => new(TaskDialogResult.Close);
    public static TaskDialogButton Help => new(TaskDialogResult.Help);
    public static TaskDialogButton TryAgain => new(TaskDialogResult.TryAgain);
    public static TaskDialogButton Continue => new(TaskDialogResult.Continue);

    public TaskDialogResult Result => _ergebnis;

    public virtual string? Text
    {
        // A standard button's text is looked up each time through Schluessel; for example, Yes
        // maps to Standardtext.Ja. An own button returns its stored text.
        get => _ergebnis != TaskDialogResult.None ? Standardtexte.Text(Schluessel(_ergebnis)) : _text;
        set
        {
            if (_ergebnis != TaskDialogResult.None) throw new InvalidOperationException("Der Text eines Standardknopfs ist fest.");
            if (_text == value) return;
            _text = value;
            Geaendert();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            Geaendert();
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Geaendert();
        }
    }

    public bool ShowShieldIcon
    {
        get => _schild;
        set
        {
            if (_schild == value) return;
            _schild = value;
            Geaendert();
        }
    }

    public bool AllowCloseDialog
    {
        get => _schliesst;
        set => _schliesst = value;
    }

    public event EventHandler? Click;

    internal void RaiseClick(ref ExceptionDispatchInfo? fehler)
    {
        // A handler failure is recorded in fehler instead of being thrown, so the caller decides
        // when to rethrow it.
        Ausloesung.Feuer(Click, this, EventArgs.Empty, ref fehler);
    }

    /// <summary>
    /// Maps results to text keys. Every value that is not listed, including None, falls to
    /// Standardtext.Weiter, the same key that Continue uses.
    /// </summary>
    internal static Standardtext Schluessel(TaskDialogResult r) => r switch
    {
        TaskDialogResult.OK => Standardtext.Ok,
        TaskDialogResult.Cancel => Standardtext.Abbrechen,
        TaskDialogResult.Abort => Standardtext.Beenden,
        TaskDialogResult.Retry => Standardtext.Wiederholen,
        TaskDialogResult.Ignore => Standardtext.Ignorieren,
        TaskDialogResult.Yes => Standardtext.Ja,
        TaskDialogResult.No => Standardtext.Nein,
        TaskDialogResult.Close => Standardtext.Schliessen,
        TaskDialogResult.Help => Standardtext.Hilfe,
        TaskDialogResult.TryAgain => Standardtext.Erneut,
        _ => Standardtext.Weiter,
    };
}

/// <summary>Ein Knopf mit Titel und eigener Beschreibung, im Kommandolink-Stil.</summary>
public sealed class TaskDialogCommandLinkButton : TaskDialogButton
{
    private string? _beschreibung;

    public TaskDialogCommandLinkButton() { }

    public TaskDialogCommandLinkButton(string? text, string? descriptionText = null, bool enabled = true, bool allowCloseDialog = true)
        : base(text, enabled, allowCloseDialog)
    {
        _beschreibung = descriptionText;
    }

    public string? DescriptionText
    {
        get => _beschreibung;
        set
        {
            if (_beschreibung == value) return;
            _beschreibung = value;
            Geaendert();
        }
    }
}

/// <summary>Eine wechselseitig ausschließende Option der Seite.</summary>
public sealed class TaskDialogRadioButton : TaskDialogControl
{
    private string? _text;
    private bool _aktiv = true;
    private bool _gewaehlt;

    /// <summary>
    /// Counts the CheckedChanged dispatches running on the current thread. Because it is
    /// ThreadStatic and static, the count is shared by all options on that thread.
    /// </summary>
    [ThreadStatic] private static int _handlerTiefe;

    public TaskDialogRadioButton() { }

    public TaskDialogRadioButton(string? text) { _text = text; }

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

    /// <summary>Wer die Option wählt, hebt die Wahl der anderen Optionen der Seite auf.</summary>
    public bool Checked
    {
        get => _gewaehlt;
        set
        {
            if (_gewaehlt == value) return;
            // While any option's handler runs on this thread, setting Checked on any option
            // throws. This keeps handlers from setting option states from inside the event.
            if (_handlerTiefe > 0) throw new InvalidOperationException("Checked lässt sich nicht innerhalb eines CheckedChanged-Handlers setzen.");
            // The other options are unchecked first, each raising its own CheckedChanged, before
            // this option's state changes.
            if (value) Seite?.OptionenAbwaehlen(this);
            _gewaehlt = value;
            Geaendert();
            // The depth rises only around this option's own event, and the finally restores it
            // even when a handler throws.
            _handlerTiefe++;
            try
            {
                Ausloesung.FeuerUndWirf(CheckedChanged, this);
            }
            finally
            {
                _handlerTiefe--;
            }
        }
    }

    public bool Enabled
    {
        get => _aktiv;
        set
        {
            if (_aktiv == value) return;
            _aktiv = value;
            Geaendert();
        }
    }

    public event EventHandler? CheckedChanged;
}

/// <summary>Das Kontrollkästchen der Seite mit einem Ja/Nein-Wert für den Aufrufer.</summary>
public sealed class TaskDialogVerificationCheckBox : TaskDialogControl
{
    private string? _text;
    private bool _gewaehlt;

    public TaskDialogVerificationCheckBox() { }

    public TaskDialogVerificationCheckBox(string? text, bool isChecked = false)
    {
        _text = text;
        _gewaehlt = isChecked;
    }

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

    public bool Checked
    {
        get => _gewaehlt;
        set
        {
            if (_gewaehlt == value) return;
            _gewaehlt = value;
            Geaendert();
            // The state is stored and sent to the card before the handlers run, so a handler that
            // throws does not undo the change.
            Ausloesung.FeuerUndWirf(CheckedChanged, this);
        }
    }

    public event EventHandler? CheckedChanged;
}

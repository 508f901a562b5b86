namespace Wellavik.UI.Automation.Peers;

using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

/// <summary>
/// Stellt einen Tag des Kalenders bereit.
/// </summary>
public class CalendarDayButtonAutomationPeer : ButtonBaseAutomationPeer,
    IGridItemProvider, ITableItemProvider, ISelectionItemProvider, IInvokeProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Tag des Kalenders.
    /// </summary>
    /// <param name="owner">Der Tag des Kalenders.</param>
    public CalendarDayButtonAutomationPeer(CalendarDayButton owner) : base(owner) { }

    /// <summary>
    /// The constructor only accepts a CalendarDayButton, so this cast holds as long as Owner is not
    /// replaced.
    /// </summary>
    private CalendarDayButton Tag => (CalendarDayButton)Owner;

    private Calendar? Kalender => Tag.Besitzer;

    /// <inheritdoc />
    public override AutomationRolle GetRolle() => AutomationRolle.Tabellenzelle;

    /// <inheritdoc />
    public override string GetName()
    {
        Calendar? k = Kalender;
        // A button that is not attached to a calendar, or that shows no date, gets an empty name.
        // Otherwise the name is the date in the calendar's long date pattern.
        return k is null || !Tag.HatDatum ? "" : k.Format.Formatiere(Tag.Datum, k.Format.LangesDatum);
    }

    /// <inheritdoc />
    public override string GetHelpText()
    {
        Calendar? k = Kalender;
        if (k is null || !Tag.HatDatum)
        {
            // Without a calendar or a date, only the base text is returned, with no today,
            // unavailable or week notes.
            return base.GetHelpText();
        }
        string text = base.GetHelpText();
        if (Tag.IsToday)
        {
            // The notes are appended in a fixed order: today, then unavailable, then week number.
            text = Anhaengen(text, Standardtexte.Text(Standardtext.Heute));
        }
        if (Tag.IsBlackedOut)
        {
            text = Anhaengen(text, Standardtexte.Text(Standardtext.NichtVerfuegbar));
        }

        // Die Kalenderwoche steht in der ersten Spalte jeder Zeile.
        if (k.ShowWeekNumbers && Column == 0)
        {
            // Only the first column carries the week number, so each row's week is announced once
            // and not seven times.
            text = Anhaengen(
                text,
                Standardtexte.Text(Standardtext.Kalenderwoche)
                + " "
                + k.Wochennummer(Tag.Block, Row));
        }
        return text;
    }

    /// <summary>
    /// The separator is left out while the text is still empty. For example, "" and "X" give "X",
    /// and "A" and "B" give "A; B".
    /// </summary>
    private static string Anhaengen(string text, string zusatz)
        => text.Length == 0 ? zusatz : text + "; " + zusatz;

    /// <inheritdoc />
    public override AutomationZustand GetZustand()
    {
        // Versteckt is always cleared, so a day is never reported as hidden, whatever the base
        // reports.
        AutomationZustand zustand = base.GetZustand()
            & ~AutomationZustand.Versteckt;
        if (Tag.IsBlackedOut)
        {
            // A blacked-out day loses Verfuegbar but still appears in the tree.
            zustand &= ~AutomationZustand.Verfuegbar;
        }
        if (Tag.IsSelected)
        {
            zustand |= AutomationZustand.Ausgewaehlt;
        }
        return zustand;
    }

    /// <summary>
    /// Die Zeile; die Monatsansicht hat sechs.
    /// </summary>
    public int Row => Tag.Zelle / 7;

    /// <summary>
    /// Die Spalte, der Wochentag.
    /// </summary>
    public int Column => Tag.Zelle % 7;

    /// <summary>
    /// Eine Zeile breit.
    /// </summary>
    public int RowSpan => 1;

    /// <summary>
    /// Eine Spalte breit.
    /// </summary>
    public int ColumnSpan => 1;

    /// <summary>
    /// Das Monatsgitter, das den Tag zeigt.
    /// </summary>
    public UIElement? ContainingGrid => Kalender?.Monatsgitter(Tag.Block);

    /// <inheritdoc />
    public override int GetPositionInSet() => Column + 1;

    /// <inheritdoc />
    public override int GetSizeOfSet() => 7;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.GridItem
            or PatternInterface.SelectionItem or PatternInterface.Invoke
            or PatternInterface.TableItem
            ? this
            : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public IReadOnlyList<UIElement> GetColumnHeaderItems()
    {
        // Returns an empty list, never null, when there is no calendar or no header for this block
        // and column.
        UIElement? kopf = Kalender?.Kopf(Tag.Block, Column);
        return kopf is null ? Array.Empty<UIElement>() : new[] { kopf };
    }

    /// <summary>
    /// Der Tag gehört zu den markierten.
    /// </summary>
    public bool IsSelected => Tag.HatDatum && Tag.IsSelected;

    /// <summary>
    /// Die markierte Auswahl gehört zum Kalender.
    /// </summary>
    public UIElement? SelectionContainer => Kalender;

    void IInvokeProvider.Invoke()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Auslösen");
        // On a detached or blacked-out day, Invoke silently does nothing. Select throws for a
        // blacked-out day instead.
        if (Kalender is not null && !Tag.IsBlackedOut)
        {
            Tag.KlickeDurchAutomation();
        }
    }

    /// <summary>
    /// Macht den Tag zum einzigen markierten Tag.
    /// </summary>
    public void Select()
    {
        Calendar? k = Kalender;
        // Pruefe may throw. A cell without a date is skipped without an error.
        if (k is not null && Pruefe("Auswählen"))
        {
            k.PeerWaehle(Tag.Datum);
        }
    }

    /// <summary>
    /// Nimmt den Tag zu den markierten Tagen auf.
    /// </summary>
    public void AddToSelection()
    {
        Calendar? k = Kalender;
        if (k is not null && Pruefe("Zur Auswahl hinzufügen"))
        {
            k.PeerFuegeHinzu(Tag.Datum);
        }
    }

    /// <summary>
    /// Nimmt den Tag aus den markierten Tagen.
    /// </summary>
    public void RemoveFromSelection()
    {
        Calendar? k = Kalender;
        if (k is not null && Pruefe("Aus der Auswahl entfernen"))
        {
            k.PeerEntferne(Tag.Datum);
        }
    }

    /// <summary>
    /// Returns false for a cell without a date and true for a usable day. It throws for a
    /// blacked-out day. The inactive check runs first, so that error comes before the blackout
    /// error.
    /// </summary>
    private bool Pruefe(string aktion)
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, aktion);
        if (!Tag.HatDatum)
        {
            return false;
        }
        return !Tag.IsBlackedOut
            ? true
            : throw new ElementNotEnabledException(
                aktion + " ist nicht möglich: "
                + Standardtexte.Text(Standardtext.NichtVerfuegbar) + ".");
    }
}

/// <summary>
/// Stellt ein Ziel des Kalenders bereit — einen Monat, ein Jahr.
/// </summary>
public class CalendarButtonAutomationPeer : ButtonBaseAutomationPeer, IGridItemProvider, ITableItemProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Ziel des Kalenders.
    /// </summary>
    /// <param name="owner">Das Ziel des Kalenders.</param>
    public CalendarButtonAutomationPeer(CalendarButton owner) : base(owner) { }

    /// <summary>
    /// The constructor only accepts a CalendarButton, so this cast holds.
    /// </summary>
    private CalendarButton Knopf => (CalendarButton)Owner;

    private Calendar? Kalender => Knopf.Besitzer;

    /// <inheritdoc />
    public override AutomationRolle GetRolle() => AutomationRolle.Tabellenzelle;

    /// <inheritdoc />
    public override string GetName()
    {
        Calendar? k = Kalender;
        // In Year mode each button stands for a month and is named by month and year. In any other
        // mode it stands for a year and is named with "yyyy".
        return k is null || !Knopf.HatDatum
            ? ""
            : k.DisplayMode == CalendarMode.Year
                ? k.Format.Formatiere(Knopf.Datum, k.Format.MonatJahr)
                : k.Format.Formatiere(Knopf.Datum, "yyyy");
    }

    /// <inheritdoc />
    public override AutomationZustand GetZustand()
    {
        AutomationZustand zustand = base.GetZustand()
            & ~AutomationZustand.Versteckt;
        // The button is reported as selected when it has selected days.
        return Knopf.HasSelectedDays
            ? zustand | AutomationZustand.Ausgewaehlt
            : zustand;
    }

    /// <summary>
    /// Die Zeile; das Jahrzehnt hat drei.
    /// </summary>
    public int Row => Knopf.Zelle / 4;

    /// <summary>
    /// Die Spalte; ein Jahrzehnt hat vier.
    /// </summary>
    public int Column => Knopf.Zelle % 4;

    /// <summary>
    /// Eine Zeile breit.
    /// </summary>
    public int RowSpan => 1;

    /// <summary>
    /// Eine Spalte breit.
    /// </summary>
    public int ColumnSpan => 1;

    /// <summary>
    /// Die Tabelle des Kalenders.
    /// </summary>
    public UIElement? ContainingGrid => Kalender?.Tabelle;

    /// <inheritdoc />
    public override int GetPositionInSet() => Column + 1;

    /// <inheritdoc />
    public override int GetSizeOfSet() => 4;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.GridItem or PatternInterface.TableItem
            ? this
            : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public IReadOnlyList<UIElement> GetColumnHeaderItems() => Array.Empty<UIElement>();
}

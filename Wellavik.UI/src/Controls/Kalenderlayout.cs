/*
 * Wraps a Calendar in a Border inside a Popup and forwards each confirmed day and each closing of
 * the popup to the owner's callbacks. The remaining types are small template elements and a holder
 * for one month's parts. Kalenderklappe is created only through Baue, which also registers the
 * popup as a template part. Oeffne and Folge push the owner's selection into the calendar, and
 * UebernimmSperren copies blackout ranges. Loese detaches the wrapper for good: Oeffne, Folge and
 * UebernimmSperren then return at once, and neither callback fires again. Each element type sets
 * its automation role and creates a matching peer.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Aufklappbarer Kalender, der einen gewählten Tag und das Schließen an seinen Besitzer meldet.</summary>
internal sealed class Kalenderklappe
{
    private readonly Action _geschlossen;
    private readonly Action<DateTime> _bestaetigt;
    /// <summary>
    /// Set only by Loese and never reset; the public methods and both event handlers check it so
    /// the owner gets no calls after detaching.
    /// </summary>
    private bool _tot;

    private Kalenderklappe(Action geschlossen, Action<DateTime> bestaetigt, Border flaeche)
    {
        _geschlossen = geschlossen;
        _bestaetigt = bestaetigt;

        // The background is left to the surrounding border, whose brush Baue may bind to the
        // owner's.
        Kalender = new Calendar { SelectionMode = CalendarSelectionMode.SingleDate, Margin = new Thickness(0), Background = null };
        Kalender.TagBestaetigt += KalenderBestaetigt;

        flaeche.Child = Kalender;

        Popup = new Popup { StaysOpen = false, Child = flaeche };
        // Closed is handled rather than Schliesse, so every way the popup closes reaches the owner
        // through _geschlossen.
        Popup.Closed += PopupZu;
    }

    public Popup Popup { get; }
    public Calendar Kalender { get; }
    public bool IstGeloest => _tot;

    /// <summary>Legt Klappe und Kalender an und hängt die Klappe als <c>PART_Klappe</c> an den Besitzer der Vorlage.</summary>
    /// <remarks>
    /// Ohne <paramref name="flaeche"/> kommt ein eigener Rahmen, dessen Hintergrund, Rand und Randstärke
    /// an die des Besitzers gebunden sind.
    /// </remarks>
    public static Kalenderklappe Baue(VorlagenKontext k, IKlappenbesitzer besitzer, Border? flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(besitzer);

        if (flaeche is null)
        {
            flaeche = new Border();
            k.Binde(flaeche, Border.BackgroundProperty, Control.BackgroundProperty);
            k.Binde(flaeche, Border.BorderBrushProperty, Control.BorderBrushProperty);
            k.Binde(flaeche, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        }
        // The theme is bound in both cases, so a border the caller supplies also follows the
        // owner's theme.
        k.Binde(flaeche, FrameworkElement.ThemeProperty, FrameworkElement.ThemeProperty);

        // The owner's KlappeZu and TagGewaehlt become the close and confirm callbacks.
        var klappe = new Kalenderklappe(besitzer.KlappeZu, besitzer.TagGewaehlt, flaeche);
        // Registers the popup under the template name PART_Klappe and anchors its placement to the
        // template's owner.
        k.Teil<Popup>("PART_Klappe", klappe.Popup).PlacementTarget = k.Besitzer;

        return klappe;
    }

    /// <summary>
    /// Syncs the selection, focuses a day and opens the popup; it does nothing once detached.
    /// </summary>
    public void Oeffne(DateTime anzeige, DateTime? gewaehlt)
    {
        if (_tot) { return; }
        try
        {
            // Compares first so an unchanged date is not assigned again. Assigning a date that has
            // just been blacked out throws, and the catch then clears the selection instead.
            if (Kalender.SelectedDate != gewaehlt) { Kalender.SelectedDate = gewaehlt; }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Das alte Datum fällt in eine eben erst gesetzte Sperre – eine Markierung, die ohnehin
            // niemand sehen darf.
            Kalender.SelectedDates.Clear();
        }
        // With no selected date the focus falls back to anzeige, for example the month currently
        // shown.
        Kalender.FokussiereTag(gewaehlt ?? anzeige);
        Popup.IsOpen = true;
    }

    /// <summary>Übernimmt die Sperrliste; sind beide Listen leer, bleibt der Kalender unberührt.</summary>
    /// <remarks>Eine Auswahl, die nach dem Tausch nicht gesperrt ist, wird wiederhergestellt.</remarks>
    public void UebernimmSperren(CalendarBlackoutDatesCollection quelle)
    {
        if (_tot) { return; }
        CalendarBlackoutDatesCollection sperren = Kalender.BlackoutDates;
        // When both lists are empty there is nothing to swap, so the selection is not touched.
        if (sperren.Count == 0 && quelle.Count == 0) { return; }

        DateTime? gewaehlt = Kalender.SelectedDate;
        // The old selection is kept in gewaehlt and cleared, so the blackout list is rebuilt
        // against an empty selection.
        Kalender.SelectedDates.Clear();
        sperren.Clear();
        for (int i = 0; i < quelle.Count; i++)
        {
            CalendarDateRange tag = quelle[i];
            // Each range is copied into a new CalendarDateRange. The first range that throws stops
            // the loop: ranges added before it stay, and later ones are dropped.
            try { sperren.Add(new CalendarDateRange(tag.Start, tag.End)); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { break; }
        }
        // The old day is restored only if no new blackout covers it; otherwise the selection stays
        // empty.
        if (gewaehlt is { } alt) { if (!sperren.Contains(alt)) { Kalender.SelectedDate = alt; } }
    }

    /// <summary>
    /// Same selection sync as Oeffne, but it moves DisplayDate instead of focusing a day and does
    /// not open the popup.
    /// </summary>
    public void Folge(DateTime anzeige, DateTime? gewaehlt)
    {
        if (_tot) { return; }
        try
        {
            if (Kalender.SelectedDate != gewaehlt) { Kalender.SelectedDate = gewaehlt; }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Kalender.SelectedDates.Clear();
        }
        Kalender.DisplayDate = gewaehlt ?? anzeige;
    }

    public void Schliesse()
    {
        // Not guarded by _tot; while still attached, closing raises Closed, which reaches the
        // owner through PopupZu.
        if (Popup.IsOpen) { Popup.IsOpen = false; }
    }

    /// <summary>
    /// Calling it twice is harmless. Both handlers are removed before the popup is closed, so this
    /// final close is not reported to the owner.
    /// </summary>
    public void Loese()
    {
        if (_tot) { return; }
        _tot = true;
        Kalender.TagBestaetigt -= KalenderBestaetigt;
        Popup.Closed -= PopupZu;
        if (Popup.IsOpen) { Popup.IsOpen = false; }
    }

    private void KalenderBestaetigt(DateTime tag)
    {
        if (!_tot) { _bestaetigt(tag); }
    }
    private void PopupZu(object? sender, EventArgs e)
    {
        if (!_tot) { _geschlossen(); }
    }
}

/// <summary>Tabelle eines Monats im Wochengang.</summary>
internal sealed class Kalendergitter : StackPanel, IKalendertabelle
{
    /// <summary>
    /// Both table types share KalendergitterPeer; IstMonatsgitter and Block let the peer tell this
    /// month grid apart from Kalenderraster.
    /// </summary>
    public Kalendergitter() => Automation.Rolle = AutomationRolle.Tabelle;

    public Calendar? Besitzer { get; internal set; }
    public bool IstMonatsgitter => true;
    public int Block { get; internal set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new KalendergitterPeer(this);
}

/// <summary>
/// Raster variant that reports IstMonatsgitter false and a fixed Block of 0.
/// </summary>
internal sealed class Kalenderraster : UniformGrid, IKalendertabelle
{
    public Kalenderraster() => Automation.Rolle = AutomationRolle.Tabelle;

    public Calendar? Besitzer { get; internal set; }
    public bool IstMonatsgitter => false;
    public int Block => 0;

    protected override AutomationPeer OnCreateAutomationPeer() => new KalendergitterPeer(this);
}

/// <summary>Zeile der Monatsansicht. Außer Peer und Rolle hat sie keine Zuständigkeit.</summary>
internal sealed class Kalenderzeile : UniformGrid
{
    internal Kalenderzeile(int zeile)
    {
        Zeile = zeile;
        // A single row, so all of this row's cells sit side by side; Zeile keeps the row index for
        // the peer.
        Rows = 1;
        Automation.Rolle = AutomationRolle.Tabellenzeile;
    }

    public int Zeile { get; }

    protected override AutomationPeer OnCreateAutomationPeer() => new KalenderzeilePeer(this);
}

/// <summary>Spaltenkopf der Monatsansicht.</summary>
internal sealed class Kalenderkopf : Border
{
    /// <summary>
    /// Wraps the header text; Loese later clears Besitzer so the header no longer refers to its
    /// calendar.
    /// </summary>
    internal Kalenderkopf(Calendar besitzer, int spalte, Zelltext text)
    {
        Besitzer = besitzer;
        Spalte = spalte;
        Child = text;
        Automation.Rolle = AutomationRolle.Spaltenkopf;
    }

    public Calendar? Besitzer { get; private set; }
    public int Spalte { get; }

    /// <summary>Trennt den Kopf von seinem Kalender.</summary>
    internal void Loese() => Besitzer = null;

    protected override AutomationPeer OnCreateAutomationPeer() => new KalenderkopfPeer(this);
}

/// <summary>
/// Besitzer, Art and Block are set by the code that creates the button, for use by its peer.
/// </summary>
internal sealed class Kalenderknopf : Button
{
    public Calendar? Besitzer { get; internal set; }
    public Knopfart Art { get; internal set; }
    public int Block { get; internal set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new KalenderknopfPeer(this);
}

/// <summary>Ein Monat des Wochengangs; meldet das Anwenden seiner Vorlage an den <see cref="Calendar"/>.</summary>
internal sealed class Kalendermonat : Control
{
    internal Kalendermonat(Calendar besitzer, int block)
    {
        Besitzer = besitzer;
        Block = block;
        // Takes no keyboard focus and is skipped by Tab; only its template content is meant to be
        // interactive.
        Focusable = false;
        IsTabStop = false;
    }

    public Calendar? Besitzer { get; private set; }
    public int Block { get; }

    /// <summary>Trennt den Monat von seinem Kalender.</summary>
    internal void Loese() => Besitzer = null;

    internal T? Teil<T>(string name) where T : UIElement => GetTemplateChild<T>(name, false);

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Reports the applied template to the owning calendar; after Loese, Besitzer is null and
        // nothing is reported.
        Besitzer?.MonatsvorlageAngewendet(this);
    }
}

/// <summary>Die Teile eines Monats im Wochengang.</summary>
internal sealed class Monatsblock
{
    /// <summary>
    /// The part references start as null! and must be filled in before anything reads them.
    /// </summary>
    public CalendarDayButton[] Tage = null!;
    public Kalenderzeile[] Zeilen = null!;
    public Zelltext[] Nummern = null!;
    public Zelltext NummernKopf = null!;
    public Kalenderkopf[] Koepfe = null!;
    public Zelltext[] Wochentage = null!;
    public Zelltext Titel = null!;
    public Kalendergitter Gitter = null!;
    public Button TitelKnopf = null!;
    public Button? Zurueck;
    public Button? Vor;
    /// <summary>
    /// Fixed at 42 flags whatever month is shown, indexed like the day cells.
    /// </summary>
    public readonly bool[] Gesperrt = new bool[42];
    public DateTime Monat;
    public bool HatMonat;

    public Monatsblock(int index) => Index = index;

    public int Index { get; }
    public Kalendermonat? Host { get; init; }
}

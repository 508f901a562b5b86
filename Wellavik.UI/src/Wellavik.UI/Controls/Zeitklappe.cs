using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Die gemeinsame Zeitklappe von <see cref="DatePicker"/> und <see cref="TimePicker"/>: wahlweise ein Kalender, die Zeitwalzen und die
/// Knöpfe zum Übernehmen und Abbrechen in einem <see cref="Popup"/>.</summary>
internal sealed class Zeitklappe
{
    private readonly IZeitklappenbesitzer _besitzer;

    /// <summary>Die Walzenfläche (gefüllt beim ersten <see cref="Stelle"/>).</summary>
    private readonly Grid _walzen;

    /// <summary>Die Knopfleiste mit Übernehmen und Abbrechen.</summary>
    private readonly Grid _leiste;
    /// <summary>
    /// Set once by Loese and never reset.
    /// </summary>
    private bool _tot;
    private bool _gebaut;
    private bool _zwoelf;
    private bool _sekunden;
    private bool _zeigeKalender;
    private bool _zeigeZeit = true;
    private int    _schritt = 1;
    private string _vormittag = "AM";
    private string _nachmittag = "PM";

    /// <summary>Die Zeitklappe anlegen — der Aufrufer baut die Flächen-Vorlage auf.</summary>
    private Zeitklappe(IZeitklappenbesitzer besitzer, Border flaeche, bool mitKalender)
    {
        _besitzer   = besitzer;
        _walzen     = new Grid { Margin = new Thickness(4) };
        Uebernehmen = new Button { Content = new PathIcon { Data = Symbole.Haken, Width = 16, Height = 16 }, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4) };
        Abbrechen   = new Button { Content = new PathIcon { Data = Symbole.Schliessen, Width = 16, Height = 16 }, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4) };
        Uebernehmen.Automation.Name = Standardtexte.Text(Standardtext.Uebernehmen);
        Abbrechen.Automation.Name   = Standardtexte.Text(Standardtext.Abbrechen);
        Uebernehmen.Click += UebernehmenGeklickt;
        Abbrechen.Click   += AbbrechenGeklickt;
        _leiste = new Grid();
        _leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
        _leiste.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
        // Uebernehmen stays in column 0 and Abbrechen goes to column 1. Both columns share the
        // width equally.
        Grid.SetColumn(Abbrechen, 1);
        _leiste.Children.Add(Uebernehmen);
        _leiste.Children.Add(Abbrechen);
        var stapel = new DockPanel();
        // The button bar is docked first to the bottom and the calendar to the top. The walzen
        // come last and take the remaining space.
        DockPanel.SetDock(_leiste, Dock.Bottom);
        stapel.Children.Add(_leiste);
        if (mitKalender)
        {
            Kalender = new Calendar { SelectionMode = CalendarSelectionMode.SingleDate, Margin = new Thickness(0), Background = null };
            Kalender.TagBestaetigt += KalenderBestaetigt;
            DockPanel.SetDock(Kalender, Dock.Top);
            stapel.Children.Add(Kalender);
            _zeigeKalender = true;
        }
        stapel.Children.Add(_walzen);
        flaeche.Child = stapel;
        flaeche.AddHandler<KeyEventArgs>(Control.KeyDownEvent, FlaecheTaste, false);
        Flaeche = flaeche;
        Popup   = new Popup { StaysOpen = false, Child = flaeche };
        Popup.Closed += PopupZu;
    }

    /// <summary>Die Klappe.</summary>
    public Popup Popup { get; }

    /// <summary>Die Fläche in der Klappe.</summary>
    public Border Flaeche { get; }

    /// <summary>Der Kalender (oben, wenn gewünscht); <c>null</c> ohne Kalender.</summary>
    public Calendar Kalender { get; }

    /// <summary>Der Knopf zum Übernehmen.</summary>
    public Button Uebernehmen { get; }

    /// <summary>Der Knopf zum Abbrechen.</summary>
    public Button Abbrechen { get; }

    /// <summary>Die Stundenwalze (nach dem ersten Stellen).</summary>
    public Walze Stunden { get; private set; }

    /// <summary>Die Minutenwalze (nach dem ersten Stellen).</summary>
    public Walze Minuten { get; private set; }

    /// <summary>Die Sekundenwalze — <c>null</c> ohne Sekundenanzeige.</summary>
    public Walze Sekunden { get; private set; }

    /// <summary>Die AM/PM-Walze — <c>null</c> im 24-Stunden-Format.</summary>
    public Walze Tageszeit { get; private set; }
    public bool IstOffen => Popup.IsOpen;
    public bool IstGeloest => _tot;

    /// <summary>Ob der Kalender angezeigt wird.</summary>
    public bool ZeigtKalender => _zeigeKalender && Kalender is not null;

    /// <summary>Ob die Walzen angezeigt werden.</summary>
    public bool ZeigtZeit => _zeigeZeit;

    /// <summary>Die an den Walzen gestellte Uhrzeit — im 12-Stunden-Format mit der Tageszeitwalze auf den 24-Stunden-Tag umgerechnet.</summary>
    public TimeSpan Zeit
    {
        get
        {
            var stunde = Stunden?.Zahl ?? 0;
            // Example: the hour walze shows 12 with AM → 0, 12 with PM → 12, and 3 with PM → 15.
            if (_zwoelf) stunde = (stunde % 12) + (Tageszeit?.Gewaehlt == 1 ? 12 : 0);
            // Capped at 59 so the minute stays within the hour.
            var minute = Math.Min(Minuten?.Zahl ?? 0, 59);
            return new TimeSpan(stunde, minute, Sekunden?.Zahl ?? 0);
        }
    }

    /// <summary>Die Zeitklappe bauen und als Vorlagenteil <c>PART_Klappe</c> am Besitzer der Vorlage platzieren.</summary>
    /// <param name="flaeche">Die Fläche der Klappe; bei <c>null</c> wird ein Rahmen mit den Farben des Besitzers angelegt.</param>
    /// <param name="mitKalender">Den Kalender oben mitbauen (am <c>DatePicker</c>).</param>
    public static Zeitklappe Baue(VorlagenKontext k, IZeitklappenbesitzer besitzer, Border? flaeche = null, bool mitKalender = false)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(besitzer);
        if (flaeche is null)
        {
            flaeche = new Border();
            k.Binde(flaeche,
                Border.BackgroundProperty,      Control.BackgroundProperty);
            k.Binde(flaeche,
                Border.BorderBrushProperty,     Control.BorderBrushProperty);
            k.Binde(flaeche,
                Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        }
        // The theme is bound even for a surface the caller supplies.
        k.Binde(flaeche, FrameworkElement.ThemeProperty, FrameworkElement.ThemeProperty);
        var zk = new Zeitklappe(besitzer, flaeche, mitKalender);
        // The popup is registered as template part PART_Klappe and placed at the template's owner.
        k.Teil<Popup>("PART_Klappe", zk.Popup).PlacementTarget = k.Besitzer;
        return zk;
    }

    /// <summary>Festlegen, ob Kalender und Walzen angezeigt werden; ohne Kalender bleibt die Zeit immer sichtbar.</summary>
    public void Teile(bool kalender, bool zeit)
    {
        if (_tot) return;
        _zeigeKalender = kalender && Kalender is not null;
        // Without a shown calendar the walzen stay visible, so the popup is never empty.
        _zeigeZeit     = zeit || !_zeigeKalender;
        if (Kalender is { } kal) kal.Visibility = _zeigeKalender ? Visibility.Visible : Visibility.Collapsed;
        _walzen.Visibility = _zeigeZeit ? Visibility.Visible : Visibility.Collapsed;
        StelleLeiste();
    }

    /// <summary>Die Knopfleiste nur mit Zeitanzeige und wenn das Thema sie vorsieht (<see cref="ThemeMasse.ZeitklappeKnopfleiste"/>).</summary>
    private void StelleLeiste()
        => _leiste.Visibility = _zeigeZeit && Flaeche.FindResource(ThemeMasse.ZeitklappeKnopfleiste, true)
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Die Walzen für das Zeitformat (neu) aufbauen — Stunden und Minuten (im Abstand von <paramref name="schritt"/>), Sekunden nur mit
    /// <paramref name="sekunden"/>, die Tageszeitwalze im 12-Stunden-Format. Ohne Änderung am Format bleibt alles stehen; die gestellte Zeit bleibt erhalten.</summary>
    public void Stelle(bool zwoelf, bool sekunden, int schritt, string vormittag, string nachmittag)
    {
        // Eine gelöste Zeitklappe bleibt außer Dienst.
        if (_tot) return;
        // Clamped so the divisions here and in Zeige never see zero. A step of 60 or more would
        // leave only the 0 entry.
        schritt = Math.Clamp(schritt, 1, 59);
        // An unchanged format keeps the existing walzen, their selection and their focus.
        if (_gebaut && zwoelf == _zwoelf && sekunden == _sekunden && schritt == _schritt
            && vormittag == _vormittag && nachmittag == _nachmittag) return;
        // The time is read from the old walzen before they are replaced and is restored by Zeige
        // below. The first build starts at midnight.
        var zeit = _gebaut ? Zeit : TimeSpan.Zero;
        // The rebuild removes the focused walze, so when the popup is open with time shown, focus
        // moves to the new hour walze.
        var offenMitZeit = _gebaut && IstOffen && _zeigeZeit;
        _zwoelf = zwoelf; _sekunden = sekunden; _schritt = schritt;
        _vormittag = vormittag; _nachmittag = nachmittag;
        _gebaut = true;
        _walzen.Children.Clear();
        _walzen.ColumnDefinitions.Clear();
        Stunden = zwoelf ? new Walze(12, true, 1, 1, false) : new Walze(24, true, 0, 1, true);
        // One entry per step from 0 to 59. Step 15 gives 59/15 + 1 = 4 entries (0, 15, 30, 45);
        // step 7 gives 9 entries ending at 56.
        Minuten = new Walze(59 / schritt + 1, true, 0, schritt, true);
        Sekunden = sekunden ? new Walze(60, true, 0, 1, true) : null;
        Tageszeit = zwoelf ? new Walze(2, false, 0, 1, true, new[] { vormittag, nachmittag }) : null;
        Stunden.Automation.Name = Standardtexte.Text(Standardtext.Stunde);
        Minuten.Automation.Name = Standardtexte.Text(Standardtext.Minute);
        Spalte(Stunden);
        Spalte(Minuten);
        if (Sekunden is { } sek) { sek.Automation.Name = Standardtexte.Text(Standardtext.Sekunde); Spalte(sek); }
        if (Tageszeit is { } tz) { tz.Automation.Name = Standardtexte.Text(Standardtext.Tageszeit); Spalte(tz); }
        Zeige(zeit);
        if (offenMitZeit) Stunden.Focus();
    }

    /// <summary>Eine Walze als neue, gleich breite Spalte anfügen.</summary>
    private void Spalte(Walze walze)
    {
        _walzen.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(1) });
        Grid.SetColumn(walze, _walzen.ColumnDefinitions.Count - 1);
        _walzen.Children.Add(walze);
    }

    /// <summary>Die Walzen auf die Zeit stellen; vor dem ersten Stellen ohne Wirkung.</summary>
    public void Zeige(TimeSpan zeit)
    {
        // No walzen exist before the first Stelle, so there is nothing to set.
        if (_tot || !_gebaut) return;
        int stunde = zeit.Hours;
        // Im 12-Stunden-Format faltet die Tageszeitwalze auf den Rest der Stunde aus 12; Mitternacht und Mittag liegen bei 12.
        if (Stunden is not null) Stunden.Gewaehlt = _zwoelf ? (stunde % 12 == 0 ? 11 : stunde % 12 - 1) : stunde;
        if (Tageszeit is not null) Tageszeit.Gewaehlt = stunde >= 12 ? 1 : 0;
        // Minutes round to the nearest step, halves away from zero, and are capped at the last
        // entry. With step 15, 53 min gives 3.53 → 4, capped to 3, i.e. 45; 38 min gives 2.53 → 3,
        // also 45.
        if (Minuten is { } min) min.Gewaehlt = Math.Min((int)Math.Round((double)zeit.Minutes / _schritt,
            MidpointRounding.AwayFromZero), min.Anzahl - 1);
        if (Sekunden is { } sek) sek.Gewaehlt = zeit.Seconds;
    }

    /// <summary>Die Zeitklappe öffnen — Kalender auf den Tag, Walzen auf die Zeit; ohne Kalender bekommt die Stundenwalze den Fokus.</summary>
    public void Oeffne(DateTime? tag, TimeSpan zeit)
    {
        if (_tot) return;
        Zeige(zeit);
        StelleLeiste();
        if (ZeigtKalender && Kalender is { } kal)
        {
            // Nur schreiben, was sich wirklich ändert.
            try
            {
                if (kal.SelectedDate != tag) kal.SelectedDate = tag;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                // Den Tag nimmt der Kalender nicht an: die Auswahl räumen.
                kal.SelectedDates.Clear();
            }
            // Without a day, the calendar focuses today.
            kal.FokussiereTag(tag ?? Kalenderdienst.Heute);
            Popup.IsOpen = true;
        }
        else
        {
            Popup.IsOpen = true;
            Stunden?.Focus();
        }
    }

    /// <summary>Schließen mit der Übernahme des gestellten Wertes übergibt an den Besitzer.</summary>
    public void Uebernimm()
    {
        if (_tot || !IstOffen) return;
        // Values are taken before closing. With the walzen hidden the time is zero; without a
        // shown calendar the day is null.
        var zeit = _zeigeZeit ? Zeit : TimeSpan.Zero;
        var tag = ZeigtKalender ? Kalender.SelectedDate : null;
        Popup.IsOpen = false;
        if (!_tot) _besitzer.ZeitUebernommen(tag, zeit);   // das Schließen kann die Zeitklappe schon gelöst haben
    }

    /// <summary>Die Zeitklappe ohne Übernahme schließen.</summary>
    public void Schliesse()
    {
        if (Popup.IsOpen) Popup.IsOpen = false;
    }

    /// <summary>Die Zeitklappe lösen: Ereignisse abmelden und die Klappe schließen; danach bleibt sie außer Dienst.</summary>
    public void Loese()
    {
        // Runs at most once. _tot is set first, so everything reached from the closing below
        // returns early, and the owner's ZeitklappeZu is no longer called.
        if (_tot) return;
        _tot = true;
        Popup.Closed -= PopupZu;
        Uebernehmen.Click -= UebernehmenGeklickt;
        Abbrechen.Click   -= AbbrechenGeklickt;
        if (Kalender is { } kal) kal.TagBestaetigt -= KalenderBestaetigt;
        if (Popup.IsOpen) Popup.IsOpen = false;
    }

    private void KalenderBestaetigt(DateTime tag)
    {
        if (_tot || _zeigeZeit) return;   // mit Zeitanzeige übernimmt erst der Knopf
        Uebernimm();
    }

    /// <summary>Enter ohne Modifikatoren übernimmt bei angezeigter Zeit den gestellten Wert.</summary>
    private void FlaecheTaste(object? sender, KeyEventArgs e)
    {
        // Enter is left alone when only the calendar is shown.
        if (e.Handled || e.Key != Key.Enter || e.Modifikatoren != ModifierKeys.None || !_zeigeZeit) return;
        e.Handled = true;
        Uebernimm();
    }

    private void UebernehmenGeklickt(object? sender, RoutedEventArgs e) => Uebernimm();
    private void AbbrechenGeklickt(object? sender, RoutedEventArgs e) => Schliesse();

    private void PopupZu(object? sender, EventArgs e)
    {
        // After Loese the owner hears nothing more.
        if (!_tot) _besitzer.ZeitklappeZu();
    }
}

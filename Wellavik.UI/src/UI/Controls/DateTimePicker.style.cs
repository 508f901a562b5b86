using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Ein Datumsfeld als Standardvorlage: Haken, Segmente, Knopf, Dreh-Knöpfe und Klappe.</summary>
public partial class DateTimePicker
{
    #region Felder
    private Segmentfeld _segmente;
    private Button _knopf;
    private RepeatButton _hoch;
    private RepeatButton _runter;
    private CheckBox _haken;
    private Zeitklappe _klappe;
    private bool _offen;
    private bool _fokusNachBau;
    private int _intern;
    /// <summary>Die Verschachtelungstiefe der ausgehenden Meldungen.</summary>
    private int _tiefe;
    #endregion

    #region Standard-Vorlage
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DateTimePicker>((_, k) =>
    {
        Border rand = new();
        k.Binde<Media.Brush>(rand, Border.BackgroundProperty, BackgroundProperty);
        k.Binde<Media.Brush>(rand, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde<Thickness>(rand, Border.BorderThicknessProperty, BorderThicknessProperty);

        CheckBox haken = k.Teil<CheckBox>("PART_Haken", new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 0, 0) });
        DockPanel.SetDock(haken, Dock.Left);

        Button knopf = k.Teil<Button>("PART_Knopf", new()
        {
            Focusable = false,
            Width = 28,
            Content = new PathIcon { Data = Symbole.Kalender, Width = 16, Height = 16 }
        });
        RepeatButton hoch = k.Teil<RepeatButton>("PART_Hoch", new() { Focusable = false, Width = 22, Content = "▲" });
        RepeatButton runter = k.Teil<RepeatButton>("PART_Runter", new() { Focusable = false, Width = 22, Content = "▼" });
        DockPanel.SetDock(knopf, Dock.Right);
        DockPanel.SetDock(runter, Dock.Right);
        DockPanel.SetDock(hoch, Dock.Right);

        Segmentfeld segmente = k.Teil<Segmentfeld>("PART_Segmente", new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(6, 0, 6, 0)
        });

        DockPanel innen = new();
        innen.Children.Add(haken);
        innen.Children.Add(knopf);
        innen.Children.Add(runter);
        innen.Children.Add(hoch);
        innen.Children.Add(segmente);
        innen.Children.Add(Klappe(k));

        rand.Child = innen;
        return rand;
    });
    #endregion

    #region Öffentliches Anmeldefeld
    /// <inheritdoc />
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new DateTimePickerAutomationPeer(this);

    /// <summary>Baut die Klappe des Datumsfeldes in die Vorlage.</summary>
    /// <param name="k">Der Baukontext der Vorlage.</param>
    /// <param name="flaeche">Der Rand der Anzeige; <see langword="null"/> für einen eigenen.</param>
    /// <returns>Die eingehängte Klappe.</returns>
    public static Popup Klappe(VorlagenKontext k, Border flaeche = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        DateTimePicker besitzer = k.Besitzer as DateTimePicker ?? throw new InvalidOperationException("Die Klappe baut sich nur in der Vorlage eines DateTimePicker.");
        Zeitklappe klappe = Zeitklappe.Baue(k, besitzer, flaeche, true);
        besitzer.KlappeGebaut(klappe);
        return klappe.Popup;
    }

    /// <summary>Zieht die Vorlage neu und holt die Teile.</summary>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_knopf != null) _knopf.Click -= KnopfGeklickt;
        if (_hoch != null) _hoch.Click -= HochGeklickt;
        if (_runter != null) _runter.Click -= RunterGeklickt;
        if (_haken != null)
        {
            _haken.Checked -= HakenGeklickt;
            _haken.Unchecked -= HakenGeklickt;
        }
        if (_segmente != null) _segmente.WertGeaendert -= SegmentWertGeaendert;

        bool fokus = _fokusNachBau;
        _fokusNachBau = false;

        _segmente = GetTemplateChild<Segmentfeld>("PART_Segmente", true);
        _knopf = GetTemplateChild<Button>("PART_Knopf", false);
        _hoch = GetTemplateChild<RepeatButton>("PART_Hoch", false);
        _runter = GetTemplateChild<RepeatButton>("PART_Runter", false);
        _haken = GetTemplateChild<CheckBox>("PART_Haken", false);

        if (_knopf != null)
        {
            _knopf.Click += KnopfGeklickt;
            _knopf.Automation.Zustand |= AutomationZustand.HatPopup;
            _knopf.Automation.Name = Standardtexte.Text(Standardtext.KalenderOeffnen);
        }
        if (_hoch != null)
        {
            _hoch.Click += HochGeklickt;
            _hoch.Automation.Name = "+";
        }
        if (_runter != null)
        {
            _runter.Click += RunterGeklickt;
            _runter.Automation.Name = "−";
        }
        if (_haken != null)
        {
            _haken.IsChecked = Checked;
            _haken.Automation.Name = Automation.Name;
            _haken.Checked += HakenGeklickt;
            _haken.Unchecked += HakenGeklickt;
        }

        if (_segmente != null)
        {
            _segmente.WertGeaendert += SegmentWertGeaendert;
            Anzeigen();
            if (fokus) _segmente.Focus();
        }

        TeileZeigen();
        Sperre();

        // Eine geöffnete Klappe lebt weiter, falls die Vorlage getauscht wird.
        if (_offen) OeffneKlappe();
    }

    /// <summary>Übernimmt die Klappe aus der Vorlage.</summary>
    /// <param name="klappe">Die neue Klappe.</param>
    internal void KlappeGebaut(Zeitklappe klappe)
    {
        _klappe?.Loese();
        _klappe = klappe;
    }
    #endregion

    #region Wert, Grenzen und Format
    /// <summary>Liefert die Zeit der Welt, auf Werte im Bereich geklemmt.</summary>
    private static DateTime Jetzt()
    {
        DateTime jetzt;
        try { jetzt = Kalenderdienst.Zeit.GetLocalNow().DateTime; }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { jetzt = DateTime.Now; }

        if (jetzt < MinimumDateTime) return MinimumDateTime;
        return jetzt > MaximumDateTime ? MaximumDateTime : jetzt;
    }

    /// <summary>Hält eine Zeit in den Grenzen des Feldes fest.</summary>
    /// <param name="w">Die neue Zeit.</param>
    /// <returns>Die geklemmte Zeit.</returns>
    private DateTime Begrenze(DateTime w)
    {
        DateTime en = MinDate;
        DateTime gross = MaxDate;
        if (w < en) return en;
        return w > gross ? gross : w;
    }

    /// <summary>Der Wert hat sich geändert.</summary>
    private void WertGeaendert()
    {
        Anzeigen();
        if (_intern > 0) return;
        Melde(ValueChanged);
    }

    /// <summary>Ruft eine Meldung auf, ohne die Verschachtelung wach zu machen.</summary>
    /// <remarks>Ohne diese Sperre ließe sich die Ausgabe durch eine Meldung an denselben Zuhörer ins Unvordenkliche treiben.</remarks>
    /// <param name="handler">Die Meldung.</param>
    private void Melde(EventHandler handler)
    {
        if (handler == null || _tiefe >= MaxTiefe) return;
        _tiefe++;
        try
        {
            if (handler.HasSingleTarget) Rufe(handler);
            else foreach (Delegate d in handler.GetInvocationList()) Rufe((EventHandler)d);
        }
        finally { _tiefe--; }
    }

    /// <summary>Ruft einen Zuhörer; ein Fehler reißt die Meldung an die übrigen nicht mit.</summary>
    /// <param name="handler">Der Zuhörer.</param>
    private void Rufe(EventHandler handler)
    {
        try { handler(this, EventArgs.Empty); }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { }
    }

    /// <summary>Eine Grenze hat sich geändert.</summary>
    private void GrenzeGeaendert()
    {
        CoerceValue<DateTime>(ValueProperty);
        Anzeigen();
    }

    /// <summary>Das Format hat sich geändert.</summary>
    private void FormatGeaendert()
    {
        Anzeigen();
        if (_offen) StelleKlappe();
        Melde(FormatChanged);
    }

    /// <summary>Zeigt den Wert in den Segmenten.</summary>
    private void Anzeigen()
    {
        Segmentfeld segmente = _segmente; if (segmente == null) return;

        _intern++;
        try
        {
            segmente.Kalenderformat = SegmentFormat;
            segmente.Muster = Muster;
            segmente.Minimum = MinDate;
            segmente.Maximum = MaxDate;
            if (segmente.Wert != Value) segmente.Wert = Value;
        }
        finally { _intern--; }
    }

    /// <summary>Die Sprache der Anwendung hat gewechselt.</summary>
    /// <param name="sender">Der Auslöser.</param>
    /// <param name="e">Die Angaben.</param>
    private void SprachFormatGeaendert(object sender, EventArgs e)
    {
        try { if (Kalenderformat == null) Anzeigen(); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Die Segmente haben einen neuen Wert.</summary>
    /// <param name="feld">Die Segmente.</param>
    private void SegmentWertGeaendert(Segmentfeld feld)
    {
        if (_intern > 0 || feld != _segmente) return;
        SetValue(ValueProperty, feld.Wert);
    }
    #endregion

    #region Untereinfügung
    /// <summary>Der Haken wird umgelegt.</summary>
    /// <param name="sender">Der Auslöser.</param>
    /// <param name="e">Die Angaben.</param>
    private void HakenGeklickt(object sender, RoutedEventArgs e)
    {
        if (sender != _haken || _intern > 0) return;
        Checked = _haken.IsChecked ?? false;
    }

    /// <summary>Der Haken bekommt den Zustand zurück, falls ein Zwang nicht ankam.</summary>
    private void HakenGeaendertIntern()
    {
        if (_haken != null && _haken.IsChecked != Checked)
        {
            _intern++;
            try { _haken.IsChecked = Checked; } finally { _intern--; }
        }
        Sperre();
    }

    /// <summary>Der Haken hat sich geändert.</summary>
    private void HakenGeaendert()
    {
        HakenGeaendertIntern();
        Melde(ValueChanged);
    }

    /// <summary>Schließt die Teile, je nachdem ob das Feld aufgenommen wird.</summary>
    private void Sperre()
    {
        bool offen = IsEnabled && (!ShowCheckBox || Checked);
        if (_segmente != null) _segmente.IsEnabled = offen;
        if (_knopf != null) _knopf.IsEnabled = offen;
        if (_hoch != null) _hoch.IsEnabled = offen;
        if (_runter != null) _runter.IsEnabled = offen;
    }

    /// <summary>Zeigt die richtigen Teile.</summary>
    private void TeileZeigen()
    {
        if (_haken != null) _haken.Visibility = ShowCheckBox ? Visibility.Visible : Visibility.Collapsed;

        bool drehen = ShowUpDown;
        if (_knopf != null) _knopf.Visibility = drehen ? Visibility.Collapsed : Visibility.Visible;
        if (_hoch != null) _hoch.Visibility = drehen ? Visibility.Visible : Visibility.Collapsed;
        if (_runter != null) _runter.Visibility = drehen ? Visibility.Visible : Visibility.Collapsed;
        Sperre();

        // Mit Dreh-Knöpfen gibt es nichts aufzuklappen.
        AutomationAktionen verblieben = Automation.Aktionen & ~AutomationAktionen.AufZuklappen;
        Automation.Aktionen = drehen
            ? verblieben
            : verblieben | AutomationAktionen.AufZuklappen;
    }

    /// <summary>Die Drehung wird umgeschaltet.</summary>
    private void DrehknoepfeGeaendert()
    {
        if (ShowUpDown && _offen) Schliesse();
        TeileZeigen();
    }

    /// <summary>Der obere Dreh-Knopf wird geklickt.</summary>
    /// <param name="sender">Der Auslöser.</param>
    /// <param name="e">Die Angaben.</param>
    private void HochGeklickt(object sender, RoutedEventArgs e)
    {
        if (sender == _hoch) Drehe(1);
    }

    /// <summary>Der untere Dreh-Knopf wird geklickt.</summary>
    /// <param name="sender">Der Auslöser.</param>
    /// <param name="e">Die Angaben.</param>
    private void RunterGeklickt(object sender, RoutedEventArgs e)
    {
        if (sender == _runter) Drehe(-1);
    }

    /// <summary>Dreht das Segment mit dem Fokus.</summary>
    /// <remarks>Fehlt der Fokus im Feld, bekommt ihn das Segment erst, dann wird es gedreht.</remarks>
    /// <param name="richtung">Die Richtung.</param>
    private void Drehe(int richtung)
    {
        Segmentfeld segmente = _segmente; if (segmente == null) return;
        if (!segmente.IsFocused) segmente.Focus();
        segmente.Drehe(richtung);
    }

    /// <summary>Der Fokus ist innerhalb des Feldes gewechselt.</summary>
    /// <param name="quelle">Das, wohin oder von wo.</param>
    /// <param name="erhalten">Wahr, wenn das Element den Fokus bekam.</param>
    private void FokusWechsel(object quelle, bool erhalten)
    {
        if (_segmente != null && ReferenceEquals(quelle, _segmente))
            SetValue(SegmentFokusKey, erhalten);
    }

    /// <summary>Der Knopf wird geklickt.</summary>
    /// <param name="sender">Der Auslöser.</param>
    /// <param name="e">Die Angaben.</param>
    private void KnopfGeklickt(object sender, RoutedEventArgs e)
    {
        if (sender != _knopf) return;
        if (_offen) Schliesse(); else Oeffne();
    }
    #endregion

    #region Klappe
    /// <summary>Klappt den Kalender auf.</summary>
    internal void Oeffne()
    {
        if (_offen || ShowUpDown || !IsEnabled || (ShowCheckBox && !Checked)) return;
        _offen = true;
        Automation.Zustand |= AutomationZustand.Aufgeklappt;
        OeffneKlappe();
        if (_offen) Melde(DropDown);
    }

    /// <summary>Klappt den Kalender zu.</summary>
    internal void Schliesse()
    {
        if (!_offen) return;
        _klappe?.Schliesse();
        if (_offen) Zu();
    }

    /// <summary>Bringt die Teile der Klappe auf das aktuelle Format.</summary>
    private void StelleKlappe()
    {
        Zeitklappe klappe = _klappe; if (klappe == null) return;
        Segmentfeld segmente = _segmente; if (segmente == null) return;

        bool kalender = false, uhr = false, vormittag = false, zehntel = false;
        for (int i = 0; i < segmente.AnzahlTeile; i++)
        {
            switch (segmente.ArtVon(i))
            {
                case Segmentart.Tag: case Segmentart.Monat: case Segmentart.MonatName:
                case Segmentart.Jahr2: case Segmentart.Jahr4:
                    kalender = true;
                    break;
                case Segmentart.Stunde12:
                case Segmentart.Tageszeit:
                    uhr = vormittag = true;
                    break;
                case Segmentart.Stunde24:
                case Segmentart.Minute:
                    uhr = true;
                    break;
                case Segmentart.Sekunde:
                    uhr = zehntel = true;
                    break;
            }
        }

        Kalenderformat format = SegmentFormat;
        klappe.Teile(kalender, uhr);
        klappe.Stelle(vormittag, zehntel, 1,
            format.Vormittag.Length > 0 ? format.Vormittag : "AM",
            format.Nachmittag.Length > 0 ? format.Nachmittag : "PM");

        Calendar kal = klappe.Kalender;
        if (kal != null)
        {
            kal.Kalenderformat = Kalenderformat;
            kal.DisplayDateStart = MinDate.Date;
            kal.DisplayDateEnd = MaxDate.Date;
        }
    }

    /// <summary>Richtet die Klappe an den Wert und klappt sie auf.</summary>
    private void OeffneKlappe()
    {
        Zeitklappe klappe = _klappe; if (klappe == null || klappe.IstGeloest) return;

        StelleKlappe();

        if (DropDownAlign == LeftRightAlignment.Right)
        {
            klappe.Flaeche.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            klappe.Popup.HorizontalOffset = Math.Max(0, Bounds.Width - klappe.Flaeche.DesiredSize.Width);
        }
        else klappe.Popup.HorizontalOffset = 0;

        klappe.Oeffne(Value.Date, Value.TimeOfDay);
    }

    /// <summary>Setzt den Fokus zurück ins Feld, wenn diese Klappe zugeklappt ist und der Fokus in der Klappe war oder nirgends liegt.</summary>
    private void Zu()
    {
        _offen = false;
        Automation.Zustand &= ~AutomationZustand.Aufgeklappt;

        UIElement fokus = Eingabe.EingabeVerwaltung.Von(this)?.Fokus;
        if (fokus == null || (_klappe?.Popup.Child is { } klappe && IstIn(fokus, klappe)))
            if (_segmente == null || !_segmente.Focus()) _fokusNachBau = true;

        Melde(CloseUp);
    }

    /// <summary>Prüft, ob ein Element unter einem anderen liegt.</summary>
    /// <param name="kind">Das Kind.</param>
    /// <param name="vorfahr">Das Oberteil.</param>
    /// <returns>Wahr, wenn das Kind unter dem Oberteil liegt.</returns>
    private static bool IstIn(Visual kind, Visual vorfahr)
    {
        int z = 0;
        for (Visual v = kind; v != null && z < MaxBaumTiefe; v = v.VisualParent, z++)
            if (ReferenceEquals(v, vorfahr)) return true;
        return false;
    }

    /// <inheritdoc />
    void IZeitklappenbesitzer.ZeitklappeZu()
    {
        if (_offen) Zu();
    }

    /// <inheritdoc />
    void IZeitklappenbesitzer.ZeitUebernommen(DateTime? tag, TimeSpan zeit)
    {
        Zeitklappe klappe = _klappe; if (klappe == null) return;
        DateTime wert = Value;
        DateTime datum = klappe.ZeigtKalender && tag.HasValue ? tag.Value.Date : wert.Date;
        TimeSpan uhr = klappe.ZeigtZeit ? zeit : wert.TimeOfDay;
        SetValue(ValueProperty, datum + uhr);
    }
    #endregion

    #region Tasten
    /// <summary>Behandelt einen Tastendruck am Feld.</summary>
    /// <param name="e">Der Tastendruck.</param>
    private void TasteRunter(Eingabe.KeyEventArgs e)
    {
        if (e.Handled) return;

        bool alt = (e.Modifikatoren & Eingabe.ModifierKeys.Alt) != 0;
        if (e.Key == Eingabe.Key.F4 || (alt && (e.Key == Eingabe.Key.Up || e.Key == Eingabe.Key.Down)))
        {
            if (ShowUpDown) return;
            if (_offen) Schliesse(); else Oeffne();
            e.Handled = true;
        }
    }
    #endregion

    #region Text aufnehmen
    /// <summary>Liest Text ein; ein ungültiger Text lässt den Wert unverändert.</summary>
    /// <remarks>Eine Uhrzeit behält dabei den Tag des Wertes.</remarks>
    /// <param name="text">Der Text.</param>
    /// <returns>Wahr, wenn der Text aufgenommen wurde.</returns>
    internal bool LiesText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Leer getippt nimmt die Zeit der Welt auf.
            SetValue(ValueProperty, Jetzt());
            return true;
        }

        DateTime ergebnis;
        if (Format == DateTimePickerFormat.Time)
        {
            if (!Datumsleser.LiesZeit(text, SegmentFormat, out TimeSpan zeit).Gelungen
                || zeit < TimeSpan.Zero || zeit >= TimeSpan.FromDays(1)) return false;
            ergebnis = Value.Date + zeit;
        }
        else
        {
            if (!Datumsleser.LiesDatum(text, WirksamesFormat, Kalenderdienst.Heute, out DateTime tag).Gelungen) return false;
            ergebnis = tag.Date;
        }

        if (ergebnis < MinDate || ergebnis > MaxDate) return false;
        SetValue(ValueProperty, ergebnis);
        return true;
    }
    #endregion
}

namespace Wellavik.UI.Controls;

using Wellavik.UI.Animation;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

/// <summary>Platzhalter für eine Systemansicht, die an der Stelle des Elements gezeigt wird.</summary>
public abstract class NativeControlHost : FrameworkElement
{
    /// <summary>
    /// This is the last position passed to the native view. SetzeLage is called only when the
    /// position changes, and Trenne resets the value so a new view receives its position again.
    /// </summary>
    private (Rect Bildschirm, Rect Beschnitt, bool Sichtbar) _zuletzt = (Rect.Empty, Rect.Empty, false);

    /// <summary>Welche Systemansicht der Platzhalter zeigt.</summary>
    protected abstract Systemansichtsart Art { get; }

    /// <summary>Bezeichnung des Platzhalters.</summary>
    protected virtual string Platzhaltertext => Art.ToString();

    /// <summary>Geteilte Systemansicht, oder <c>null</c> bevor sie erzeugt wird.</summary>
    protected ISystemansicht? Ansicht => _ansicht;

    /// <summary>Liegt die Systemansicht vor.</summary>
    public bool IstVerbunden => Ansicht is not null;

    private ISystemansicht? _ansicht;
    private EingabeVerwaltung? _verwaltung;
    /// <summary>
    /// Creation is attempted once per registration, so a failed or null result is not retried on
    /// every update. ArrangeOverride clears the flag when it registers.
    /// </summary>
    private bool _versucht;
    private TextLayout? _platzhalter;

    /// <summary>Wird gerufen, sobald die Systemansicht erzeugt ist.</summary>
    protected virtual void Verbunden(ISystemansicht ansicht) { }
    protected virtual void Getrennt(ISystemansicht ansicht) { }

    /// <summary>
    /// Takes all finite available space and falls back to 320 by 240 for an infinite axis.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) =>
        new(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 320, double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 240);

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // If no manager is found, registration is tried again on the next arrange.
        if (_verwaltung is null && EingabeVerwaltung.Von(this) is { } verwaltung)
        {
            _verwaltung = verwaltung;
            _versucht = false;
            verwaltung.MeldeSystemansicht(this);
        }
        return endgroesse;
    }

    /// <summary>Führt die Lage der Systemansicht nach; liefert <c>false</c>, wenn der Platzhalter nicht mehr zu <paramref name="verwaltung"/> gehört.</summary>
    internal bool Nachfuehren(EingabeVerwaltung verwaltung)
    {
        // If the manager has changed or is gone, the view is released and false is returned.
        if (EingabeVerwaltung.Von(this) != verwaltung)
        {
            Trenne();
            return false;
        }
        if (Ansicht is null && !_versucht)
        {
            _versucht = true;
            // If Systemansichten is null, no view is created. An exception not accepted by
            // MeldeAusnahme propagates, but the flag is already set, so creation is not tried
            // again.
            try { _ansicht = verwaltung.Systemansichten?.Erzeuge(Art); }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) { _ansicht = null; }
            if (_ansicht is { } ansicht)
            {
                Verbunden(ansicht);
                // Redraws so that the placeholder stops drawing.
                InvalidateVisual();
            }
        }
        if (Ansicht is null)
            return true;

        var (bildschirm, beschnitt, sichtbar) = Lage();
        if ((bildschirm, beschnitt, sichtbar) != _zuletzt)
        {
            // Stored before calling SetzeLage, so a throwing call is only repeated once the
            // position changes.
            _zuletzt = (bildschirm, beschnitt, sichtbar);
            try { Ansicht.SetzeLage(bildschirm, beschnitt, sichtbar); }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) { }
        }
        return true;
    }

    /// <summary>Lage auf dem Bildschirm: der Platzhalter selbst und was die Rahmen über ihn wegnehmen.</summary>
    private (Rect Bildschirm, Rect Beschnitt, bool Sichtbar) Lage()
    {
        var wurzelkarte = LokalZuWurzel;
        var bildschirm = Umschliessend(wurzelkarte, new Rect(0, 0, Bounds.Width, Bounds.Height));
        var beschnitt = bildschirm;
        bool sichtbar = true;

        int tiefe = 0;
        // The element itself counts toward visibility, but only ancestors clip it. The walk stops
        // after MaxBaumTiefe levels.
        for (Visual? visual = this; visual is not null && tiefe < MaxBaumTiefe; visual = visual.VisualParent, tiefe++)
        {
            if (visual is UIElement { Visibility: not Visibility.Visible })
                sichtbar = false;

            if (ReferenceEquals(visual, this))
                continue;

            if (visual.ClipToBounds)
                beschnitt = Schnitt(beschnitt, Umschliessend(visual.LokalZuWurzel, new Rect(0, 0, visual.Bounds.Width, visual.Bounds.Height)));
            if (visual.Clip is { } clip)
                beschnitt = Schnitt(beschnitt, Umschliessend(visual.LokalZuWurzel, clip.Bounds));
        }

        if (beschnitt.IsEmpty)
            sichtbar = false;
        return (bildschirm, beschnitt, sichtbar);
    }

    private static Rect Umschliessend(Matrix m, Rect r)
    {
        // Example with X mirrored: (0,0,10,5) maps its corners to (0,0) and (-10,5), which gives
        // (-10,0,10,5).
        var e = m.Transform(new Point(r.Left, r.Top));
        var g = m.Transform(new Point(r.Right, r.Bottom));
        // Dreht sich die Karte um, vertauschen sich die Ecken.
        return new(Math.Min(e.X, g.X), Math.Min(e.Y, g.Y), Math.Abs(g.X - e.X), Math.Abs(g.Y - e.Y));
    }

    private static Rect Schnitt(Rect a, Rect b)
    {
        // Example: (0,0,100,50) and (80,40,50,50) give (80,40,20,10). For disjoint rectangles, the
        // size is clamped to 0 instead of becoming negative.
        double l = Math.Max(a.Left, b.Left), t = Math.Max(a.Top, b.Top);
        double r = Math.Min(a.Right, b.Right), u = Math.Min(a.Bottom, b.Bottom);
        return new(l, t, Math.Max(0, r - l), Math.Max(0, u - t));
    }

    /// <summary>Löst den Platzhalter von der Verwaltung und gibt die Systemansicht frei.</summary>
    internal void Trenne()
    {
        _verwaltung = null;
        // Die nächste Anordnung meldet den Platzhalter erneut an.
        InvalidateArrange();
        _zuletzt = (Rect.Empty, Rect.Empty, false);
        if (Ansicht is not { } ansicht)
            return;

        // Cleared before Getrennt, so Ansicht is already null inside the override. Dispose runs
        // even if Getrennt throws.
        _ansicht = null;
        try { Getrennt(ansicht); }
        finally
        {
            try { ansicht.Dispose(); }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) { }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Liegt die Systemansicht vor, zeichnet der Platzhalter nichts.
        if (Ansicht is not null)
            return;

        var flaeche = new Rect(0, 0, Bounds.Width, Bounds.Height);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x18, 0x80, 0x80, 0x80)),
            new Pen(new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)), 1), flaeche);

        // Der Platzhalter darf fehlen, etwa ohne Schriftvorgabe; die Fläche allein genügt dann.
        if (_platzhalter is null && TextElement.LoeseSchrift(this) is { } schrift)
            _platzhalter = new TextFormatierer(TextElement.WirksameBibliothek(this)).Formatiere(Platzhaltertext, schrift, TextElement.WirksameGroesse(this), double.PositiveInfinity, TextAusrichtung.Mitte);
        if (_platzhalter is not null)
            TextZeichner.DrawTextLayout(dc, TextElement.WirksamerVordergrund(this), _platzhalter, new Point((Bounds.Width - _platzhalter.Breite) / 2, (Bounds.Height - _platzhalter.Hoehe) / 2));
    }
}

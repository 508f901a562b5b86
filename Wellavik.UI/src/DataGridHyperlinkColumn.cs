namespace Wellavik.UI.Controls;

using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

/// <summary>
/// Eine Spalte, deren Zellen ein Verweis sind: Das Ziel liefert
/// <see cref="DataGridBoundColumn.Binding"/>, den angezeigten Text <see cref="ContentBinding"/>
/// oder, ohne sie, der Wert der Zelle wie in einer Textspalte. Ein Auslösen öffnet das Ziel
/// wie ein freistehender <see cref="Hyperlink"/>.
/// </summary>
public class DataGridHyperlinkColumn : DataGridTextColumn
{
    /// <summary>
    /// Der Pfad des angezeigten Textes; ohne Angabe zeigt die Zelle den Wert von
    /// <see cref="DataGridBoundColumn.Binding"/>.
    /// </summary>
    public static readonly WellavikProperty<Zellbindung> ContentBindingProperty
            = WellavikProperty.Register<DataGridHyperlinkColumn, Zellbindung>("ContentBinding",
                new PropertyMetadata<Zellbindung>(null)
                {
                        Geaendert = (o, alt, neu) => ((DataGridHyperlinkColumn)(object)o).InhaltGeaendert()
                });

    char[] _puffer;

    /// <summary>Der Pfad, der den angezeigten Text liefert.</summary>
    public Zellbindung ContentBinding
    {
        get => GetValue<Zellbindung>(ContentBindingProperty);
        set => SetValue(ContentBindingProperty, value);
    }

    protected internal override UIElement ErzeugeElement()
            => new DataGridVerweis();

    protected internal override void ZeigeWert(UIElement element, object zeile, ZeilenZustand zustand)
    {
        if (element is not DataGridVerweis hülle)
            return;

        var ziel = default(object);
        // The target is read only for loaded rows; otherwise it stays null, which leaves the link
        // inactive.
        if (zustand == ZeilenZustand.Geladen)
        {
            var bindung = Binding;
            if (bindung != null && bindung.Lies(zeile, out var wert))
                ziel = wert;
        }
        hülle.Ziel = ziel;

        if (zustand == ZeilenZustand.Geladen && ContentBinding is Zellbindung inhalt)
        {
            // One 4096-character buffer per column, reused for every cell; longer text is cut at
            // the buffer length.
            var anzeigt = _puffer ?? (_puffer = new char[4096]);
            var laenge = inhalt.Formatiere(zeile, anzeigt, null, CultureInfo.CurrentCulture);
            // The clamp keeps a negative or oversized result from Formatiere inside the buffer.
            hülle.Inhalt.SetzeText(anzeigt.AsSpan(0, Math.Clamp(laenge, 0, anzeigt.Length)));
        }
        else
        {
            // Without ContentBinding, or for rows that are not loaded, the text column fills the
            // content, including its error text.
            base.ZeigeWert(hülle.Inhalt, zeile, zustand);
        }

        if (hülle.Inhalt.TextAlignment != TextAlignment)
            hülle.Inhalt.TextAlignment = TextAlignment;
        // The underline in OnRender depends on the text and its bounds, so the cell is redrawn
        // after every update.
        hülle.InvalidateVisual();
    }
}

/// <summary>Die Hülle einer Verweis-Zelle: der Inhalt, der gefärbte Link und sein Ziel.</summary>
internal sealed class DataGridVerweis : FrameworkElement
{
    /// <summary>Die Verweis-Farbe, wenn das Thema keine liefert.</summary>
    static readonly SolidColorBrush Vorgabe = new(Color.FromRgb(0x00, 0x66, 0xCC));

    /// <summary>Der Inhalt der Zelle, derselbe wie in einer reinen Textzelle.</summary>
    public Zelltext Inhalt { get; } = new();

    public DataGridVerweis()
    {
        AddVisualChild(Inhalt);
        // Die Färbung liegt als lokaler Wert im Inhalt; `NimmFarbe` erneuert sie bei
        // Ressourcen- und Themawechsel.
        Inhalt.SetValue<Brush>(TextElement.ForegroundProperty, Vorgabe, Vorrang.Lokal);
        // Zum Anklicken, nicht zum Wählen.
        Inhalt.Cursor = Cursors.Hand;
    }

    /// <summary>Das Ziel der Zelle; <c>null</c> und leerer Text machen den Link inaktiv.</summary>
    public object Ziel { get; set; }

    protected override void OnRessourcenGeaendert()
    {
        base.OnRessourcenGeaendert();
        NimmFarbe();
    }

    protected override void OnThemeChanged(Theme alt, Theme neu)
    {
        base.OnThemeChanged(alt, neu);
        NimmFarbe();
    }

    /// <summary>
    /// Legt die Verweis-Farbe des Themas, ersatzweise die Vorgabe, lokal in den Inhalt.
    /// </summary>
    void NimmFarbe()
        => Inhalt.SetValue<Brush>(TextElement.ForegroundProperty,
                FindResource<Brush>(ThemeFarben.Verweis) ?? Vorgabe, Vorrang.Lokal);

    protected override Size MeasureOverride(Size verfuegbar)
    {
        Inhalt.Measure(verfuegbar);
        return Inhalt.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        var bedarf = Inhalt.DesiredSize;
        // The content is never arranged larger than the cell, which clips overlong text.
        var breite = Math.Min(bedarf.Width, endgroesse.Width);
        var hoehe = Math.Min(bedarf.Height, endgroesse.Height);
        // Die Ausrichtung hält der Link wie der Text darunter: Mitte, links, rechts — wo der
        // Inhalt liegt, liegt der Verweis.
        var x = Inhalt.TextAlignment switch
        {
                TextAusrichtung.Rechts or TextAusrichtung.Blocksatz => endgroesse.Width - breite,
                TextAusrichtung.Mitte => (endgroesse.Width - breite) / 2d,
                _ => 0d,
        };
        // Centred vertically: cell 20 high, text 14 → y = 3.
        Inhalt.Arrange(new Rect(x, (endgroesse.Height - hoehe) / 2d, breite, hoehe));
        return endgroesse;
    }

    /// <summary>Trifft die Lage den Text selbst?</summary>
    /// <param name="lokal">Die Lage in den Koordinaten der Zelle.</param>
    public bool TrifftText(Point lokal)
            => Inhalt.Text.Length > 0 && Inhalt.Bounds.Contains(lokal);

    protected override void OnRender(DrawingContext dc)
    {
        if (Inhalt.Text.Length == 0)
            return;
        var grund = Inhalt.Bounds;
        // The negated comparison also stops on a NaN width.
        if (!(grund.Width > 0))
            return;
        var farbe = Inhalt.GetValue<Brush>(TextElement.ForegroundProperty) ?? Vorgabe;
        // A 1-pixel underline two units above the text's bottom; with Bottom 15 it lies at y = 13,
        // and it never goes above 0.
        dc.DrawRectangle(farbe, null,
                new Rect(grund.X, Math.Max(0, grund.Bottom - 2), grund.Width, 1));
    }

    /// <summary>
    /// Öffnet das Ziel wie ein freistehender <see cref="Hyperlink"/>: schickt
    /// <c>RequestNavigate</c>, öffnet dann und wirft einen aufgefangenen Fehler danach erneut.
    /// </summary>
    public void Loese()
    {
        // A Uri is used as is; a string is trimmed and parsed as relative or absolute. Empty,
        // whitespace or unparsable targets do nothing.
        var ziel = Ziel switch
        {
                Uri uri => uri,
                string text when !string.IsNullOrWhiteSpace(text)
                        && Uri.TryCreate(text.Trim(), UriKind.RelativeOrAbsolute, out var erzeugt) => erzeugt,
                _ => null,
        };
        if (ziel is null)
            return;
        var arg = new RequestNavigateEventArgs(Hyperlink.RequestNavigateEvent, ziel);
        var fehler = default(ExceptionDispatchInfo);
        // An exception from a RequestNavigate handler is kept so that opening still runs.
        try
        {
            RaiseEvent(arg);
        }
        catch (Exception e)
        {
            Hyperlink.Merke(e, ref fehler);
        }
        Hyperlink.Oeffne(arg, ref fehler);
        // The kept exception is rethrown afterwards with its original stack trace.
        fehler?.Throw();
    }
}

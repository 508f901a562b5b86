using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Verbunden mit einem <see cref="Selector"/>, gibt sich diese Reihe als dessen Punkte-Blick aus — Zahl der Seiten und
/// gewählte Seite kommen vom Ziel, nicht von Hand an den einzelnen Kacheln gepflegt. Auch ohne Ziel zeigt sie
/// <see cref="NumberOfPages"/> Punkte an, lässt den Gewählten wählen und zeichnet die Punkte in der Vordergrundfarbe.
/// </summary>
public class PipsPager : Control
{
    /// <summary>Durchmesser des gewöhnlichen Lichtbalken-Punktes in DIP(ten).</summary>
    public const double Punkt = 6;

    /// <summary>Ausdehnung des gewählten Lichtbalken-Punktes in DIP(ten).</summary>
    public const double GrosserPunkt = 10;

    /// <summary>Abstand der Mitten zweier unmittelbar folgender Lichtbalken-Punkte in DIP(ten).</summary>
    public const double Abstand = 12;

    /// <summary>
    /// Abhängigkeitseigenschaft — NumberOfPages. Zahl der Lichtbalken-Punkte; gebunden an ein <see cref="Selector"/> macht nur dessen
    /// <see cref="Selector.Items"/>-Anzahl das aus, von Hand gesetzte fällt ihr beim nächsten Abgleich.
    /// </summary>
    public static readonly WellavikProperty<int> NumberOfPagesProperty = WellavikProperty.Register<PipsPager, int>(
        nameof(NumberOfPages), new PropertyMetadata<int>(0)
        {
            Validierung = n => n >= 0,
            Geaendert = (o, _, _) => ((PipsPager)o).Neu(),
        });

    /// <summary>
    /// Abhängigkeitseigenschaft — SelectedPageIndex. Der Gewählte; gebunden an ein <see cref="Selector"/> trägt allein dessen
    /// <see cref="Selector.SelectedIndex"/>, hier gesetzt folgt es dorthin.
    /// </summary>
    public static readonly WellavikProperty<int> SelectedPageIndexProperty = WellavikProperty.Register<PipsPager, int>(
        nameof(SelectedPageIndex), new PropertyMetadata<int>(0)
        {
            Geaendert = (o, _, neu) => ((PipsPager)o).Gewaehlt(neu),
        });

    /// <summary>
    /// Abhängigkeitseigenschaft — MaxVisiblePips. Wie viele Lichtbalken-Punkte zugleich sichtbar bleiben; übersteigt
    /// die Zahl der Seiten das, rückt das Band mit dem Gewählten statt zugleich Anfang und Ende.
    /// </summary>
    public static readonly WellavikProperty<int> MaxVisiblePipsProperty = WellavikProperty.Register<PipsPager, int>(
        nameof(MaxVisiblePips), new PropertyMetadata<int>(5)
        {
            Validierung = n => n >= 1,
            Geaendert = (o, _, _) => ((PipsPager)o).InvalidateVisual(),
        });

    private Selector? _ziel;
    private SolidColorBrush? _blass;

    static PipsPager()
    {
        // Focusable so the key handler receives arrow keys.
        UIElement.FocusableProperty.OverrideMetadata(typeof(PipsPager), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(PipsPager), UIElement.KeyDownEvent,
            (object s, KeyEventArgs e) =>
            {
                var p = (PipsPager)s;
                // Any modifier skips paging so modified arrow keys stay free for other handlers.
                if (e.Handled || e.Modifikatoren != 0)
                {
                    return;
                }

                int i = Schreibrichtung.Waagrecht(p, e.Key) switch
                {
                    Key.Left => p.SelectedPageIndex - 1,
                    Key.Right => p.SelectedPageIndex + 1,
                    _ => -1,
                };
                // Stepping past the first or last page leaves the key unhandled, so it can still
                // bubble. Other keys also map to −1 here.
                if (i >= 0 && i < p.NumberOfPages)
                {
                    p.SelectedPageIndex = i;
                    e.Handled = true;
                }
            });
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PipsPager), UIElement.PointerPressedEvent,
            (object s, PointerEventArgs e) =>
            {
                var p = (PipsPager)s;
                if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
                {
                    return;
                }

                var i = p.PunktBei(e.PositionIn(p).X);
                if (i >= 0)
                {
                    p.SelectedPageIndex = i;
                    e.Handled = true;
                }
            });
    }

    /// <summary>
    /// Initialisiert eine neue <see cref="PipsPager"/>-Instanz.
    /// </summary>
    public PipsPager()
    {
        Automation.Rolle = AutomationRolle.Schieberegler;
        Height = 18;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>Gibt oder setzt die Zahl der Lichtbalken-Punkte; bei gebundenem Ziel maßgeblich dessen Zahl der Elemente.</summary>
    public int NumberOfPages
    {
        get => GetValue(NumberOfPagesProperty);
        set => SetValue(NumberOfPagesProperty, value);
    }

    /// <summary>Gibt oder setzt die gewählte Seite; Null ist ihre erste.</summary>
    public int SelectedPageIndex
    {
        get => GetValue(SelectedPageIndexProperty);
        set => SetValue(SelectedPageIndexProperty, value);
    }

    /// <summary>Gibt oder setzt die Zahl der zugleich sichtbaren Lichtbalken-Punkte.</summary>
    public int MaxVisiblePips
    {
        get => GetValue(MaxVisiblePipsProperty);
        set => SetValue(MaxVisiblePipsProperty, value);
    }

    /// <summary>
    /// Die verbundene <see cref="Selector"/>-Reihe; Seitenzahl und Auswahl folgen ihr, und eine hier gewählte Seite wird
    /// dort gewählt.
    /// </summary>
    public Selector? Ziel
    {
        get => _ziel;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(_ziel, value))
            {
                return;
            }

            // The old target is unhooked before switching; otherwise it would keep driving this
            // pager.
            if (_ziel is not null)
            {
                _ziel.SelectionChanged -= ZielGewaehlt;
                _ziel.Items.CollectionChanged -= ZielElemente;
            }

            _ziel = value;
            // With no target, the count and selection stay at the last values taken from it.
            if (_ziel is null)
            {
                return;
            }

            _ziel.SelectionChanged += ZielGewaehlt;
            _ziel.Items.CollectionChanged += ZielElemente;
            Uebernimm();
        }
    }

    /// <summary>Nummer des ersten Lichtbalken-Punktes im gerückten Band, Null waren Anfang und Ende zugleich da.</summary>
    public int ErsterSichtbarer
    {
        get
        {
            var n = NumberOfPages;
            var sichtbar = MaxVisiblePips;
            // Keeps the selected pip near the middle of the band without running past either end.
            // With 10 pages and 5 visible: page 7 gives 7 − 2 = 5, page 9 gives 7 but is clamped
            // to 5, and page 1 gives −1 but is clamped to 0.
            return n <= sichtbar ? 0 : Math.Clamp(SelectedPageIndex - sichtbar / 2, 0, n - sichtbar);
        }
    }

    private int Sichtbar => Math.Min(NumberOfPages, MaxVisiblePips);

    /// <summary>
    /// 12 DIP per visible pip plus 4 on each side, e.g. 5 pips give 68 × 18.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) =>
        new(Sichtbar * Abstand + 2 * 4, 18);

    protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

    protected override bool HitTestCore(Point lokal) =>
        lokal.X is >= 0 && lokal.Y is >= 0 &&
        lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    /// <summary>Die Nummer der Seite, deren Punkt an der Stelle <paramref name="x"/> liegt; fern aller ist es −1.</summary>
    internal int PunktBei(double x)
    {
        // Must match the band origin in OnRender, or clicks land on a neighbouring pip.
        var links = (Bounds.Width - Sichtbar * Abstand) / 2;
        // Math.Floor rather than a cast, so a point just left of the band yields −1 instead of
        // being truncated to slot 0.
        var n = (int)Math.Floor((x - links) / Abstand);
        return n < 0 || n >= Sichtbar ? -1 : ErsterSichtbarer + n;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Without a foreground nothing is drawn, but clicks and keys still change the page.
        if (Foreground is not { } pinsel)
        {
            return;
        }

        var links = (Bounds.Width - Sichtbar * Abstand) / 2;
        var mitte = Bounds.Height / 2;
        for (var k = 0; k < Sichtbar; k++)
        {
            var gewaehlt = ErsterSichtbarer + k == SelectedPageIndex;
            var d = gewaehlt ? GrosserPunkt : Punkt;
            // The centre of slot k: with the band at 0, slot 2 sits at 24 + 6 = 30.
            var x = links + k * Abstand + Abstand / 2;
            dc.DrawEllipse(gewaehlt ? pinsel : Blass(pinsel), null, new Point(x, mitte), d / 2, d / 2);
        }
    }

    private Brush Blass(Brush pinsel)
    {
        // Non-solid brushes fall back to grey. The cached brush is rebuilt only when the colour
        // changes, so it is not reallocated for every pip on each render.
        var farbe = pinsel is SolidColorBrush s ? s.Color with { A = 102 } : Color.FromArgb(102, 128, 128, 128);
        if (_blass is null || _blass.Color != farbe)
        {
            _blass = new SolidColorBrush(farbe);
        }

        return _blass;
    }

    private void Neu()
    {
        // Shrinking the page count pulls the selection onto the last page. With zero pages the
        // index is left as it is.
        if (SelectedPageIndex >= NumberOfPages && NumberOfPages > 0)
        {
            SelectedPageIndex = NumberOfPages - 1;
        }

        InvalidateMeasure();
        InvalidateVisual();
    }

    private void Gewaehlt(int neu)
    {
        // The automation name is one-based, so page index 0 is read as the first page.
        Automation.Name = NumberOfPages > 0
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                Standardtexte.Text(Standardtext.SeiteVon), neu + 1, NumberOfPages)
            : "";
        InvalidateVisual();
        // The equality check stops a loop. Setting the target raises SelectionChanged, which calls
        // Uebernimm, which writes the same index back here. The range check keeps indices the
        // target cannot hold away from it.
        if (_ziel is not null && _ziel.SelectedIndex != neu && neu is >= 0 && neu < _ziel.Items.Count)
        {
            _ziel.SelectedIndex = neu;
        }
    }

    private void ZielGewaehlt(object? s, SelectionChangedEventArgs e) => Uebernimm();

    private void ZielElemente(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Uebernimm();

    private void Uebernimm()
    {
        if (_ziel is null)
        {
            return;
        }

        // The count is set before the index. Neu then clamps the old selection first, and Gewaehlt
        // formats the automation name with the new count. If the target has no selection (−1), the
        // previous page stays, clamped to the new count.
        NumberOfPages = _ziel.Items.Count;
        if (_ziel.SelectedIndex >= 0)
        {
            SelectedPageIndex = _ziel.SelectedIndex;
        }
    }
}

using System.Globalization;
using System.Threading.Tasks;

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Zeigt ein <see cref="FixedDocument"/> seitenweise untereinander in einem Rollbereich.
/// Seiten werden erst beim Sichtbarwerden gebaut und mit Abstand wieder abgebaut, damit
/// auch sehr große Dokumente aus wenig Elementen bestehen.
/// </summary>
/// <remarks>
/// Struktur: <c>Rahmen › Rollbereich › Stapel › LayoutTransformControl(Seite)</c>.
/// Der Stapel bestimmt aus Seitengröße × Zoom die Gesamtgröße des Rollbereichs.
/// Sichtwechsel werden über <see cref="ScrollViewer.ScrollChanged"/>-Ereignisse erkannt
/// und dort gebaut bzw. entfernt.
/// </remarks>
public class DocumentViewer : Control
{
    /// <summary>Kleinste zulässige Vergrößerung.</summary>
    public const double MinZoom = 0.05;

    /// <summary>Größte zulässige Vergrößerung.</summary>
    public const double MaxZoom = 50;

    /// <summary>Abstand zwischen den Seiten in px.</summary>
    public const double Abstand = 10;

    /// <summary>Abhängige Eigenschaft <c>Document</c>.</summary>
    public static readonly WellavikProperty<FixedDocument?> DocumentProperty =
        WellavikProperty.Register<DocumentViewer, FixedDocument?>("Document",
            new PropertyMetadata<FixedDocument?>(null)
            {
                Geaendert = static (o, _, _) => ((DocumentViewer)o)._stapel?.Neu(),
            });

    /// <summary>Abhängige Eigenschaft <c>Zoom</c> (1.0 = 100 %).</summary>
    public static readonly WellavikProperty<double> ZoomProperty =
        WellavikProperty.Register<DocumentViewer, double>("Zoom",
            new PropertyMetadata<double>(1.0)
            {
                Begrenzung = static (_, z) => double.IsFinite(z) ? Math.Clamp(z, MinZoom, MaxZoom) : 1.0,
                Geaendert = static (o, _, _) => ((DocumentViewer)o)._stapel?.Neu(),
            });

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DocumentViewer>(
        static (c, k) => c.Aufbau(k));

    private ScrollViewer? _rollen;
    private SeitenStapel? _stapel;

    static DocumentViewer()
    {
        // Der Viewer nimmt den Fokus selbst; Tasten werden in der Vorschau abgefangen.
        UIElement.FocusableProperty.OverrideMetadata(typeof(DocumentViewer), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DocumentViewer),
            UIElement.PreviewKeyDownEvent,
            static (s, e) => ((DocumentViewer)s).Taste(e));
    }

    /// <summary>Initialisiert einen neuen Viewer.</summary>
    public DocumentViewer()
    {
        Automation.Rolle = AutomationRolle.Bildlaufbereich;
    }

    /// <summary>Das angezeigte Dokument.</summary>
    public FixedDocument? Document
    {
        get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value);
    }

    /// <summary>Vergrößerung; 1.0 = 100 %.</summary>
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }

    /// <summary>Anzahl der Seiten des Dokuments.</summary>
    public int PageCount => Document?.Pages.Count ?? 0;

    /// <summary>Seitennummer (1-basiert) der Seite, die den größten Anteil des Fensters einnimmt.</summary>
    public int MasterPageNumber
    {
        get
        {
            if (PageCount == 0) return 0;
            var seitenSchritt = Document!.Seitengroesse.Height * Zoom + Abstand;
            var top = _rollen?.VerticalOffset ?? 0;
            var bottom = top + Math.Max(_rollen?.ViewportHeight ?? 0, 1);
            var nummer = Math.Clamp((int)Math.Floor(top / seitenSchritt) + 1, 1, PageCount);
            var bestDeckung = -1.0;
            for (var i = nummer; i <= PageCount; i++)
            {
                var oben = Abstand + (i - 1) * seitenSchritt;
                if (oben >= bottom) break;
                var deckung = Math.Min(bottom, oben + Document.Seitengroesse.Height * Zoom) - Math.Max(top, oben);
                if (deckung > bestDeckung + 0.5) (nummer, bestDeckung) = (i, deckung);
            }
            return nummer;
        }
    }

    /// <summary>Gibt an, ob eine folgende Seite existiert.</summary>
    public bool CanGoToNextPage => MasterPageNumber < PageCount;

    /// <summary>Gibt an, ob eine vorhergehende Seite existiert.</summary>
    public bool CanGoToPreviousPage => MasterPageNumber > 1;

    /// <summary>Der Rollbereich (nach dem Aufbau der Vorlage).</summary>
    public ScrollViewer? Rollbereich => _rollen;

    /// <summary>Standard-Vorlage: Rahmen mit Rollbereich.</summary>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>Blättert zu Seite <paramref name="nummer"/> (1-basiert, mit Klemmung).</summary>
    public void GoToPage(int nummer)
    {
        if (PageCount == 0 || _rollen is null) return;
        nummer = Math.Clamp(nummer, 1, PageCount);
        _rollen.ScrollToVerticalOffset((nummer - 1) * (Document!.Seitengroesse.Height * Zoom + Abstand));
    }

    /// <summary>Blättert zur folgenden Seite.</summary>
    public void NextPage() => GoToPage(MasterPageNumber + 1);

    /// <summary>Blättert zur vorhergehenden Seite.</summary>
    public void PreviousPage() => GoToPage(MasterPageNumber - 1);

    /// <summary>Blättert zur ersten Seite.</summary>
    public void FirstPage() => GoToPage(1);

    /// <summary>Blättert zur letzten Seite.</summary>
    public void LastPage() => GoToPage(PageCount);

    /// <summary>Vergrößert um 25 %.</summary>
    public void IncreaseZoom() => Zoom *= 1.25;

    /// <summary>Verkleinert um 20 % (Kehrwert des Vergrößerungsschritts).</summary>
    public void DecreaseZoom() => Zoom /= 1.25;

    /// <summary>Zoomt <i>einmalig</i> auf die Viewport-Breite.</summary>
    public void FitToWidth()
    {
        if (_rollen is not { ViewportWidth: > 0 } r) return;
        if (Document is { } d) Zoom = (r.ViewportWidth - 2 * Abstand) / d.Seitengroesse.Width;
    }

    /// <summary>Zoomt <i>einmalig</i> auf die Viewport-Höhe.</summary>
    public void FitToHeight()
    {
        if (_rollen is not { ViewportHeight: > 0 } r) return;
        if (Document is { } d) Zoom = (r.ViewportHeight - 2 * Abstand) / d.Seitengroesse.Height;
    }

    /// <summary>Druckt das Dokument über den Druckdienst; <c>false</c> ohne Seiten
    /// oder ohne druckfähigen Dienst.</summary>
    public Task<bool> PrintAsync()
    {
        var auftrag = Document?.Druckauftrag();
        var dienst = auftrag is null ? null : EingabeVerwaltung.Von(this)?.Druckdienst;
        return dienst is { KannDrucken: true }
            ? dienst.DruckeAsync(auftrag)
            : Task.FromResult(false);
    }

    private UIElement Aufbau(VorlagenKontext k)
    {
        _stapel = new SeitenStapel(this);
        _rollen = k.Teil<ScrollViewer>("PART_Rollbereich",
            new ScrollViewer { Content = _stapel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        _rollen.ScrollChanged += (_, _) =>
        {
            _stapel.Baue();
            Automation.Name = PageCount > 0
                ? string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.SeiteVon), MasterPageNumber, PageCount)
                : "";
        };
        var rand = new Border { Child = _rollen };
        k.Binde<Brush>(rand, Border.BackgroundProperty, BackgroundProperty);
        k.Binde<Brush>(rand, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde<Thickness>(rand, Border.BorderThicknessProperty, BorderThicknessProperty);
        return rand;
    }

    /// <summary>Tastenbelegung: Bild hoch/runter,
    /// Strg+Pos1/Ende zum Anfang/Ende, Strg+±/0 für den Zoom.</summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled) return;
        switch (e.Key)
        {
            case Key.PageDown when e.Modifikatoren == ModifierKeys.None: NextPage(); break;
            case Key.PageUp when e.Modifikatoren == ModifierKeys.None: PreviousPage(); break;
            case Key.Home when e.Modifikatoren == ModifierKeys.Control: FirstPage(); break;
            case Key.End when e.Modifikatoren == ModifierKeys.Control: LastPage(); break;
            case Key.Add or Key.OemPlus when e.Modifikatoren == ModifierKeys.Control: IncreaseZoom(); break;
            case Key.Subtract or Key.OemMinus when e.Modifikatoren == ModifierKeys.Control: DecreaseZoom(); break;
            case Key.D0 or Key.NumPad0 when e.Modifikatoren == ModifierKeys.Control: Zoom = 1; break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Der innere Stapel: vertikale Folge der Seiten, jede als <see cref="LayoutTransformControl"/>
    /// mit Skalentransformation. Nur der Bereich um den Ausschnitt ist tatsächlich gebaut.
    /// </summary>
    private sealed class SeitenStapel : Panel
    {
        private readonly DocumentViewer viewer;
        private readonly Dictionary<int, LayoutTransformControl> _gebaut = new();

        public SeitenStapel(DocumentViewer viewer) => this.viewer = viewer;

        private Size Seite => viewer.Document?.Seitengroesse ?? default;

        public void Neu()
        {
            Children.Clear();
            _gebaut.Clear();
            InvalidateMeasure();
            Baue();
        }

        public void Baue()
        {
            var anzahl = viewer.PageCount;
            if (anzahl == 0 || viewer._rollen is not { } r) return;
            var zoom = viewer.Zoom;
            var seitenSchritt = Seite.Height * zoom + Abstand;
            var von = Math.Max(0, (int)Math.Floor(r.VerticalOffset / seitenSchritt) - 1);
            var bis = Math.Min(anzahl - 1, (int)Math.Floor((r.VerticalOffset + Math.Max(r.ViewportHeight, seitenSchritt)) / seitenSchritt));

            foreach (var fern in _gebaut.Keys.Where(i => i < von || i > bis).ToList())
            {
                Children.Remove(_gebaut[fern]);
                _gebaut.Remove(fern);
            }
            using var _ = Lizenzierung.Lizenzwaechter.Innen();
            for (var i = von; i <= bis; i++)
            {
                if (_gebaut.ContainsKey(i)) continue;
                var control = new LayoutTransformControl
                {
                    LayoutTransform = Matrix.CreateScale(zoom, zoom),
                    Child = viewer.Document!.Pages[i].GetPageRoot(),
                };
                control.Automation.Name = string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.SeiteVon), i + 1, anzahl);
                _gebaut[i] = control;
                Children.Add(control);
            }
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            // Gebaute Seiten werden ungebunden gemessen.
            foreach (var control in _gebaut.Values) control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var anzahl = viewer.PageCount;
            if (anzahl == 0) return default;
            var zoom = viewer.Zoom;
            // Breite mit Außenrand, Höhe aller Seiten samt Abständen.
            return new Size(Seite.Width * zoom + 2 * Abstand,
                anzahl * (Seite.Height * zoom + Abstand) + Abstand);
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            // Seiten zentriert untereinander, mindestens um den Abstand eingerückt.
            var zoom = viewer.Zoom;
            var breite = Seite.Width * zoom;
            var hoehe = Seite.Height * zoom;
            var x0 = Math.Max(Abstand, (endgroesse.Width - breite) / 2);
            foreach (var (i, control) in _gebaut)
                control.Arrange(new Rect(x0, Abstand + i * (hoehe + Abstand), breite, hoehe));
            return endgroesse;
        }
    }
}

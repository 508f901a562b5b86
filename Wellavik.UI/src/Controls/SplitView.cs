using System;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Inhaltsfl\u00e4che mit einem Bereich neben sich
/// (vergleiche WinUI 3 <c>SplitView</c>).
/// </summary>
/// <remarks>
/// \u00d6ffnen und Schlie\u00dfen sind ein Takt-Übergang
/// einer Anzeigezahl im Rücken (<see cref="ITaktTeilnehmer"/>): das Bauteil folgt dieser Zahl nur durch eine
/// Neugestaltung.
/// </remarks>
[ContentProperty(nameof(Content))]
public class SplitView : Control, ITaktTeilnehmer
{
    // -- Eigenschaften --------------------------------------------------------

    /// <summary>Der Inhalt der Flächen.</summary>
    public static readonly WellavikProperty<object?> ContentProperty =
        WellavikProperty.Register<SplitView, object?>(nameof(Content), null);

    /// <summary>Der Bereich neben dem Inhalt.</summary>
    public static readonly WellavikProperty<object?> PaneProperty =
        WellavikProperty.Register<SplitView, object?>(nameof(Pane), null);

    /// <summary>Ob der Bereich ge\u00f6ffnet ist. Das Schlie\u00dfen kann \u00fcber das Ereignisargument <see cref="System.ComponentModel.CancelEventArgs">(e)</see> von <see cref="PaneClosing"/> abgelehnt werden.</summary>
    public static readonly WellavikProperty<bool> IsPaneOpenProperty =
        WellavikProperty.Register<SplitView, bool>(nameof(IsPaneOpen), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, alt, neu) => ((SplitView)o).OffenGeaendert(alt, neu),
        });

    /// <summary>Wie der Bereich erscheint.</summary>
    public static readonly WellavikProperty<SplitViewDisplayMode> DisplayModeProperty =
        WellavikProperty.Register<SplitView, SplitViewDisplayMode>(nameof(DisplayMode),
            new PropertyMetadata<SplitViewDisplayMode>(SplitViewDisplayMode.Overlay)
            {
                Validierung = static m => m <= SplitViewDisplayMode.CompactInline,
                Geaendert = static (o, _, _) => ((SplitView)o).Neu(),
            });

    /// <summary>Die Seite des Bereichs.</summary>
    public static readonly WellavikProperty<SplitViewPanePlacement> PanePlacementProperty =
        WellavikProperty.Register<SplitView, SplitViewPanePlacement>(nameof(PanePlacement),
            new PropertyMetadata<SplitViewPanePlacement>(SplitViewPanePlacement.Left)
            {
                Validierung = static p => p <= SplitViewPanePlacement.Right,
                Geaendert = static (o, _, _) => ((SplitView)o).Neu(),
            });

    /// <summary>Die Breite des Bereichs im ge\u00f6ffneten Zustand.</summary>
    public static readonly WellavikProperty<double> OpenPaneLengthProperty =
        WellavikProperty.Register<SplitView, double>(nameof(OpenPaneLength), new PropertyMetadata<double>(320)
        {
            Validierung = static l => double.IsFinite(l) && l >= 0,
            Geaendert = static (o, _, _) => ((SplitView)o).Neu(),
        });

    /// <summary>Die Breite des schmalen, eingezogenen Bereichs. <c>0</c> verbirgt ihn.</summary>
    public static readonly WellavikProperty<double> CompactPaneLengthProperty =
        WellavikProperty.Register<SplitView, double>(nameof(CompactPaneLength), new PropertyMetadata<double>(48)
        {
            Validierung = static l => double.IsFinite(l) && l >= 0,
            Geaendert = static (o, _, _) => ((SplitView)o).Neu(),
        });

    /// <summary>Der Grund des Bereichs.</summary>
    public static readonly WellavikProperty<Brush?> PaneBackgroundProperty =
        WellavikProperty.Register<SplitView, Brush?>(nameof(PaneBackground), null);

    /// <summary>Die Farbe des Schleiers, der Inhalt und Bereich im Overlay-Modus trennt.</summary>
    public static readonly WellavikProperty<Brush?> LightDismissOverlayBrushProperty =
        WellavikProperty.Register<SplitView, Brush?>(nameof(LightDismissOverlayBrush),
            new PropertyMetadata<Brush?>(new SolidColorBrush(Color.FromArgb(82, 0, 0, 0))));

    /// <summary>Die Breite des Randes, an dem ein Wisch den geschlossenen Bereich \u00f6ffnet.</summary>
    public const double RandBreite = 20;

    /// <summary>Die Dauer von \u00d6ffnen und Schlie\u00dfen.</summary>
    public static readonly TimeSpan Dauer = TimeSpan.FromMilliseconds(200);

    // -- Vorlage --------------------------------------------------------------

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SplitView>(
        static (_, k) => Aufbau(k));

    static SplitView()
    {
        FocusableProperty.OverrideMetadata(typeof(SplitView), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(SplitView), KeyDownEvent,
            static (s, e) =>
            {
                var sv = (SplitView)s;
                if (!e.Handled && e.Key == Key.Escape && e.Modifikatoren == 0 && sv.SchliesstLeicht)
                    e.Handled = sv.Schliesse();
            }, false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(SplitView), ZurueckEvent,
            static (s, e) =>
            {
                var sv = (SplitView)s;
                if (!e.Handled && sv.SchliesstLeicht) e.Handled = sv.Schliesse();
            }, false);
        EventManager.RegisterClassHandler<GewischtEventArgs>(typeof(SplitView), GewischtEvent,
            static (s, e) => ((SplitView)s).Wisch(e), false);
    }

    /// <summary>Erzeugt einen <see cref="SplitView"/>.</summary>
    public SplitView()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <summary>Der Inhalt der Flächen.</summary>
    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    /// <summary>Der Bereich neben dem Inhalt.</summary>
    public object? Pane
    {
        get => GetValue(PaneProperty);
        set => SetValue(PaneProperty, value);
    }

    /// <summary>Ob der Bereich ge\u00f6ffnet ist. Das Schlie\u00dfen kann \u00fcber <see cref="PaneClosing"/> abgelehnt werden.</summary>
    public bool IsPaneOpen
    {
        get => GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    /// <summary>Wie der Bereich erscheint.</summary>
    public SplitViewDisplayMode DisplayMode
    {
        get => GetValue(DisplayModeProperty);
        set => SetValue(DisplayModeProperty, value);
    }

    /// <summary>Die Seite des Bereichs.</summary>
    public SplitViewPanePlacement PanePlacement
    {
        get => GetValue(PanePlacementProperty);
        set => SetValue(PanePlacementProperty, value);
    }

    /// <summary>Die Breite des Bereichs im ge\u00f6ffneten Zustand.</summary>
    public double OpenPaneLength
    {
        get => GetValue(OpenPaneLengthProperty);
        set => SetValue(OpenPaneLengthProperty, value);
    }

    /// <summary>Die Breite des schmalen, eingezogenen Bereichs. <c>0</c> verbirgt ihn.</summary>
    public double CompactPaneLength
    {
        get => GetValue(CompactPaneLengthProperty);
        set => SetValue(CompactPaneLengthProperty, value);
    }

    /// <summary>Der Grund des Bereichs.</summary>
    public Brush? PaneBackground
    {
        get => GetValue(PaneBackgroundProperty);
        set => SetValue(PaneBackgroundProperty, value);
    }

    /// <summary>Die Farbe des Schleiers im Overlay-Modus.</summary>
    public Brush? LightDismissOverlayBrush
    {
        get => GetValue(LightDismissOverlayBrushProperty);
        set => SetValue(LightDismissOverlayBrushProperty, value);
    }

    /// <summary>Die Offenheit des Bereichs von <c>0</c> (zu, soweit er eingezogen bleibt) bis <c>1</c> (ge\u00f6ffnet).</summary>
    public double Offenheit => _anteil;

    /// <summary>Die Breite, die der Bereich gerade belegt.</summary>
    public double SichtbareBreite => Geschlossen + (Math.Max(OpenPaneLength, Geschlossen) - Geschlossen) * _anteil;

    /// <summary>Wird ausgelöst, bevor der Bereich öffnet.</summary>
    public event EventHandler? PaneOpening;

    /// <summary>Wird ausgelöst, nachdem der Bereich geöffnet ist.</summary>
    public event EventHandler? PaneOpened;

    /// <summary>Wird ausgelöst, bevor der Bereich schließt; <see cref="System.ComponentModel.CancelEventArgs.Cancel"/> verweigert das Schließen.</summary>
    public event EventHandler<System.ComponentModel.CancelEventArgs>? PaneClosing;

    /// <summary>Wird ausgelöst, nachdem der Bereich geschlossen ist.</summary>
    public event EventHandler? PaneClosed;

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Ob eine Geste den Bereich im ge\u00f6ffneten Zustand \u00fcberhaupt schlie\u00dft.</summary>
    private bool SchliesstLeicht => IsPaneOpen
        && (DisplayMode is SplitViewDisplayMode.Overlay or SplitViewDisplayMode.CompactOverlay);

    /// <summary>Die Breite, an die der Bereich eingezogen steht.</summary>
    private double Geschlossen => DisplayMode is SplitViewDisplayMode.Overlay or SplitViewDisplayMode.Inline
        ? 0 : CompactPaneLength;

    // -- Laufzeitstand --------------------------------------------------------

    /// <summary>Die Fl\u00e4che mit Inhalt, Schleier und Bereich.</summary>
    private Flaeche? _flaeche;

    /// <summary>Die Offenheit, mit der gerade gerechnet wird.</summary>
    private double _anteil;

    /// <summary>Die Offenheit, bei der der Takt losging.</summary>
    private double _vonAnteil;

    /// <summary>Die Offenheit, auf die der Takt zielt.</summary>
    private double _zuAnteil;

    /// <summary>Der Zeitpunkt des ersten Schritts der Animation. <c>null</c> wartet auf den ersten Takt.</summary>
    private long? _beginn;

    /// <summary>Wie viele Takte in Folge keine vergangene Zeit gebracht haben.</summary>
    private int _leereTakte;

    /// <summary>Ob gerade eine Animation l\u00e4uft.</summary>
    private bool _laeuft;

    /// <summary>Ob gerade eine Zustandsumkehr \u00fcber das Ereignis l\u00e4uft.</summary>
    private bool _zurueckgesetzt;

    /// <summary>Die Fensterverwaltung, die den Takt der Animation schl\u00e4gt, solange sie l\u00e4uft.</summary>
    private EingabeVerwaltung? _verwaltung;

    // -- Takt -----------------------------------------------------------------

    /// <inheritdoc/>
    bool ITaktTeilnehmer.Takt(long zeit)
    {
        if (!_laeuft) return false;
        if (EingabeVerwaltung.Von(this) != _verwaltung) { _anteil = _zuAnteil; Halte(); Neu(); Fertig(); return false; }
        if (_beginn is not { } beginn) { _beginn = zeit; return true; }
        if (zeit <= beginn) { if (++_leereTakte <= 16) return true; zeit = long.MaxValue / 2; }
        _leereTakte = 0;
        var spanne = Math.Abs(_zuAnteil - _vonAnteil);
        double f = spanne <= 0 ? 1 : System.Math.Clamp((zeit - beginn) / (Dauer.TotalMilliseconds * spanne), 0, 1);
        _anteil = _vonAnteil + (_zuAnteil - _vonAnteil) * Beschleunigungen.Ausrollen(f);
        Neu();
        if (f < 1) return true;
        _anteil = _zuAnteil; Halte(); Fertig();
        return false;
    }

    /// <summary>Stoppt die Animation, ohne den Endwert anzunehmen.</summary>
    private void Halte()
    {
        if (_laeuft) _verwaltung?.EntferneTaktTeilnehmer(this);
        _laeuft = false;
        _verwaltung = null;
    }

    // -- \u00d6ffnen und Schlie\u00dfen ---------------------------------------------------

    /// <summary>Schlie\u00dft den Bereich und liefert, ob er zu ist.</summary>
    private bool Schliesse() { IsPaneOpen = false; return !IsPaneOpen; }

    private void OffenGeaendert(bool alt, bool neu)
    {
        if (_zurueckgesetzt) return;
        if (!neu)
        {
            var args = new System.ComponentModel.CancelEventArgs();
            PaneClosing?.Invoke(this, args);
            if (args.Cancel) { _zurueckgesetzt = true; try { IsPaneOpen = true; } finally { _zurueckgesetzt = false; } return; }
        }
        else PaneOpening?.Invoke(this, EventArgs.Empty);
        Bewege(neu ? 1 : 0);
    }

    private void Bewege(double ziel)
    {
        var vw = EingabeVerwaltung.Von(this);
        if (vw is null || Bewegung.GetReduziert(this) || _flaeche is null)
        {
            Halte();
            _anteil = ziel;
            Neu();
            Fertig();
            return;
        }
        (_vonAnteil, _zuAnteil, _beginn, _leereTakte, _laeuft, _verwaltung) = (_anteil, ziel, null, 0, true, vw);
        vw.MeldeAnimation(this);
    }

    private void Fertig()
    {
        if (_anteil >= 1) PaneOpened?.Invoke(this, EventArgs.Empty);
        else if (_anteil <= 0) PaneClosed?.Invoke(this, EventArgs.Empty);
    }

    private void Neu() => _flaeche?.Stelle();

    // -- Gesten ---------------------------------------------------------------

    private void Wisch(GewischtEventArgs e)
    {
        if (e.Handled || DisplayMode is SplitViewDisplayMode.Inline or SplitViewDisplayMode.CompactInline) return;
        var links = PanePlacement == SplitViewPanePlacement.Left;
        var start = Gesten.InElement(e.Start, this);
        var wisch = e.Richtung is WischRichtung.Links or WischRichtung.Rechts && AufSchirmGespiegelt
            ? e.Richtung == WischRichtung.Rechts ? WischRichtung.Links : WischRichtung.Rechts
            : e.Richtung;
        if (!IsPaneOpen)
        {
            if ((links ? start.X <= Geschlossen + RandBreite : start.X >= Bounds.Width - Geschlossen - RandBreite)
                && wisch == (links ? WischRichtung.Rechts : WischRichtung.Links))
            { IsPaneOpen = true; e.Handled = true; }
        }
        else if (wisch == (links ? WischRichtung.Links : WischRichtung.Rechts))
            e.Handled = Schliesse();
    }

    #region Flächen

    /// <summary>Die vom <see cref="SplitView"/> selbst geordnete Flächenvorlage: Inhalt, Schleier und Bereichsausschnitt, der Inhalt immer zuunterst.</summary>
    private sealed class Flaeche : Wellavik.UI.Layout.Panel
    {
        /// <summary>Der <see cref="SplitView"/>, zu dem diese Fläche gehört.</summary>
        public SplitView? Besitzer;

        /// <summary>Stellt Inhalt, Schleier und Ausschnitt nach dem gerade gültigen Zustand ein.</summary>
        public void Stelle()
        {
            if (Besitzer is not { } sv || Children.Count < 3) return;
            bool fliegt = sv.DisplayMode is SplitViewDisplayMode.Overlay or SplitViewDisplayMode.CompactOverlay
                && sv._anteil > 0;
            Children[1].Visibility = fliegt ? Visibility.Visible : Visibility.Collapsed;
            Children[1].Opacity = sv._anteil;
            Children[2].Visibility = sv.SichtbareBreite > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (Children[2] is Ausschnitt bereich)
            {
                bereich.Breite = Math.Max(sv.OpenPaneLength, sv.Geschlossen);
                bereich.Schiebt = sv.Geschlossen == 0;
                bereich.Links = sv.PanePlacement == SplitViewPanePlacement.Left;
                bereich.InvalidateMeasure();
                bereich.InvalidateArrange();
            }
            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            if (Besitzer is not { } sv || Children.Count < 3) return default;
            var breit = Math.Max(sv.OpenPaneLength, sv.Geschlossen);
            var breite = Platz(sv);
            Children[0].Measure(new Size(Math.Max(0, verfuegbar.Width - breite), verfuegbar.Height));
            Children[1].Measure(verfuegbar);
            Children[2].Measure(new Size(breit, verfuegbar.Height));
            var k = Children[0].DesiredSize;
            return new Size(k.Width + breite, Math.Max(k.Height, Children[2].DesiredSize.Height));
        }

        /// <inheritdoc/>
        protected override Size ArrangeOverride(Size endgroesse)
        {
            if (Besitzer is not { } sv || Children.Count < 3) return endgroesse;
            var links = sv.PanePlacement == SplitViewPanePlacement.Left;
            var breite = Math.Min(Platz(sv), endgroesse.Width);
            var sichtbar = Math.Min(sv.SichtbareBreite, endgroesse.Width);
            var rest = endgroesse.Width - breite;
            Children[0].Arrange(new Rect(links ? breite : 0, 0, rest, endgroesse.Height));
            Children[1].Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
            Children[2].Arrange(new Rect(links ? 0 : endgroesse.Width - sichtbar, 0, sichtbar, endgroesse.Height));
            return endgroesse;
        }

        private static double Platz(SplitView sv) => sv.DisplayMode switch
        {
            SplitViewDisplayMode.Inline or SplitViewDisplayMode.CompactInline => sv.SichtbareBreite,
            SplitViewDisplayMode.CompactOverlay => sv.CompactPaneLength,
            _ => 0,
        };
    }

    /// <summary>Der Ausschnitt, in dem der Bereich schiebt oder fliegt, beschnitten auf eben diesen Raum.</summary>
    private sealed class Ausschnitt : Wellavik.UI.Layout.Panel
    {
        /// <summary>Seine Breite.</summary>
        public double Breite;

        /// <summary>Ob er den Inhalt zur Seite schiebt.</summary>
        public bool Schiebt;

        /// <summary>Ob er am linken Rande sitzt.</summary>
        public bool Links;

        /// <summary>Erzeugt einen Ausschnitt.</summary>
        public Ausschnitt() => ClipToBounds = true;

        /// <inheritdoc/>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            if (Children.Count == 0) return default;
            Children[0].Measure(new Size(Breite, verfuegbar.Height));
            return new Size(0, Children[0].DesiredSize.Height);
        }

        /// <inheritdoc/>
        protected override Size ArrangeOverride(Size endgroesse)
        {
            if (Children.Count == 0) return endgroesse;
            var x = Schiebt && Links ? endgroesse.Width - Breite : 0;
            Children[0].Arrange(new Rect(x, 0, Breite, endgroesse.Height));
            return endgroesse;
        }
    }

    #endregion

    /// <summary>Baut die Flächenvorlage: Inhalt, \u00dcberdecker und Bereichsausschnitt.</summary>
    public static UIElement Aufbau(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        var inhalt = k.Teil<ContentPresenter>("PART_Inhalt", new ContentPresenter());
        k.Binde(inhalt, ContentPresenter.ContentProperty, ContentProperty);
        var schleier = k.Teil<Border>("PART_Schleier", new Border());
        k.Binde(schleier, Border.BackgroundProperty, LightDismissOverlayBrushProperty);
        var bereich = new ContentPresenter();
        k.Binde(bereich, ContentPresenter.ContentProperty, PaneProperty);
        var fach = k.Teil<Border>("PART_Bereich", new Border { Child = bereich });
        k.Binde(fach, Border.BackgroundProperty, PaneBackgroundProperty);
        return new Flaeche
        {
            Children = { inhalt, schleier, new Ausschnitt { Children = { fach } } },
        };
    }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _flaeche = Vorlagenwurzel as Flaeche;
        if (_flaeche is not null) _flaeche.Besitzer = this;
        if (GetTemplateChild<Border>("PART_Schleier", false) is { } schleier)
            schleier.PointerPressed += (_, e) => e.Handled = Schliesse();
        _anteil = IsPaneOpen ? 1 : 0;
        Neu();
    }
}

/// <summary>Die Ereignisdaten, die <c>TabView.TabCloseRequested</c> bei einem Schließversuch meldet.</summary>
public sealed class TabCloseRequestedEventArgs : System.EventArgs
{
    /// <summary>Erzeugt die Ereignisdaten.</summary>
    public TabCloseRequestedEventArgs(object item, TabStripItem reiter)
    {
        Item = item;
        Reiter = reiter;
    }

    /// <summary>Der Inhalt des zu schließenden Reiters aus der Elementliste.</summary>
    public object Item { get; }

    /// <summary>Der Reiter selbst.</summary>
    public TabStripItem Reiter { get; }
}

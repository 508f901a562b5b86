/*
 * A range control whose value moves by arrow buttons, by the page buttons on either side of the
 * track, and by dragging the track's thumb. The static constructor registers class handlers for
 * click and drag events that bubble up from the template. The handlers identify the source by
 * reference against the parts captured in OnApplyTemplate, so they do nothing until a template has
 * been applied. The default template builds a DockPanel that is 16 units thick, holding both arrow
 * buttons and the track. Its dock sides and sizes are bound to Orientation. Bahn and Schaltflaeche
 * are public so that other templates can reuse the same track and buttons.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Eigenständige Bildlaufleiste: Spur mit verschiebbarem Griff und Pfeil-Schaltflächen.</summary>
public class ScrollBar : RangeBase
{
    /// <summary>
    /// Only the two orientation values pass validation. A change invalidates measure because the
    /// template's dock and size bindings switch with it.
    /// </summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty = WellavikProperty.Register<ScrollBar, Orientation>(
        nameof(Orientation),
        new PropertyMetadata<Orientation>(Orientation.Vertical)
        {
            Validierung = static o => o is Orientation.Vertical or Orientation.Horizontal,
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateMeasure(),
        });

    /// <summary>
    /// Must be finite and at least zero. The value is forwarded unchanged to the track's
    /// ViewportSize by the binding in Bahn.
    /// </summary>
    public static readonly WellavikProperty<double> ViewportSizeProperty = WellavikProperty.Register<ScrollBar, double>(
        nameof(ViewportSize),
        new PropertyMetadata<double>(0) { Validierung = static w => double.IsFinite(w) && w >= 0 });

    /// <summary>Flächige Vorlage: Rahmen mit dem Hintergrund des Steuerelements.</summary>
    public static readonly ControlTemplate Flaechenvorlage = ControlTemplate.Fuer<Control>((_, k) =>
    {
        // The border's background follows the control's Background, so the transparent brush set
        // in Schaltflaeche makes the buttons invisible while still hit-testable as a filled area.
        var rahmen = new Border();
        k.Binde(rahmen, Border.BackgroundProperty, Control.BackgroundProperty);
        return rahmen;
    });
    private static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 0, 0, 0));
    private static readonly SolidColorBrush Griffgrau = new(Color.FromRgb(138, 138, 138));

    /// <summary>
    /// The track is created first but is added to the panel after both buttons, so the buttons
    /// claim their docked edges before the track takes the rest.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ScrollBar>((_, k) =>
    {
        var bahn = Bahn(k);
        var zurueck = k.Teil("PART_ZeileZurueck", Schaltflaeche());
        var vor = k.Teil("PART_ZeileVor", Schaltflaeche());
        // The listed OrientationProperty makes the dock side re-evaluate when Orientation changes:
        // top and bottom when vertical, left and right when horizontal.
        k.Binde(zurueck, DockPanel.DockProperty,
            c => ((ScrollBar)c).Orientation == Orientation.Vertical ? Dock.Top : Dock.Left, null, OrientationProperty);
        k.Binde(vor, DockPanel.DockProperty,
            c => ((ScrollBar)c).Orientation == Orientation.Vertical ? Dock.Bottom : Dock.Right, null, OrientationProperty);
        foreach (var s in new RepeatButton[] { zurueck, vor })
        {
            // Each button is 16 units along the bar and automatic (NaN) across it. For example, in
            // a vertical bar each button gets Height 16 and a free Width, which the 16-wide panel
            // then limits.
            k.Binde(s, FrameworkElement.WidthProperty,
                c => ((ScrollBar)c).Orientation == Orientation.Vertical ? double.NaN : 16d, null, OrientationProperty);
            k.Binde(s, FrameworkElement.HeightProperty,
                c => ((ScrollBar)c).Orientation == Orientation.Vertical ? 16d : double.NaN, null, OrientationProperty);
        }
        var rand = new DockPanel();
        k.Binde(rand, FrameworkElement.WidthProperty,
            c => ((ScrollBar)c).Orientation == Orientation.Vertical ? 16d : double.NaN, null, OrientationProperty);
        k.Binde(rand, FrameworkElement.HeightProperty,
            c => ((ScrollBar)c).Orientation == Orientation.Vertical ? double.NaN : 16d, null, OrientationProperty);
        rand.Children.Add(zurueck);
        rand.Children.Add(vor);
        rand.Children.Add(bahn);
        k.Binde(rand, Panel.BackgroundProperty, Control.BackgroundProperty);
        return rand;
    });

    /// <summary>
    /// Captured in OnApplyTemplate. They stay null until then, and the event handlers return early
    /// while they are null.
    /// </summary>
    private Track? _bahn;
    private RepeatButton? _zurueck;
    private RepeatButton? _vor;
    /// <summary>
    /// Value at the start of the current thumb drag. Gezogen adds each drag offset to this value.
    /// </summary>
    private double _startWert;

    static ScrollBar()
    {
        // Nicht fokussierbar: hält keine Tastatureingabe fest.
        UIElement.FocusableProperty.OverrideMetadata(typeof(ScrollBar), false);
        // With handledEventsToo false, a click that an inner element has already marked handled is
        // ignored here.
        Ereignisse.EventManager.RegisterClassHandler<Ereignisse.RoutedEventArgs>(
            typeof(ScrollBar), ButtonBase.ClickEvent, (s, e) => ((ScrollBar)s).Geklickt(e), handledEventsToo: false);
        Ereignisse.EventManager.RegisterClassHandler<ZiehArgs>(
            typeof(ScrollBar), Thumb.DragStartedEvent, (s, e) => ((ScrollBar)s).ZiehenBeginnt(e));
        Ereignisse.EventManager.RegisterClassHandler<ZiehArgs>(
            typeof(ScrollBar), Thumb.DragDeltaEvent, (s, e) => ((ScrollBar)s).Gezogen(e));
    }

    public ScrollBar()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Bildlaufleiste;
        Automation.Aktionen = Wellavik.UI.Automation.AutomationAktionen.WertSetzen | Wellavik.UI.Automation.AutomationAktionen.Blaettern;
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Sichtfenstergröße in Wertgröße des Inhalts (zerfällt die Spur zum Griff).</summary>
    public double ViewportSize
    {
        get => GetValue(ViewportSizeProperty);
        set => SetValue(ViewportSizeProperty, value);
    }

    public Track? Track => _bahn;

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Spur als wählbarer Baustein: PART_Track mit Griff und zwei Schaltflächen (Gegenstück zu WPF Track).</summary>
    public static Track Bahn(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        var griff = new Thumb();
        // The thumb is coloured by Foreground, falling back to grey when Foreground is null.
        // ForegroundProperty is listed so that the fallback re-evaluates when it changes.
        k.Binde(griff, Control.BackgroundProperty, c => c.Foreground ?? Griffgrau, null, TextElement.ForegroundProperty);
        k.Binde(griff, Control.CornerRadiusProperty, Control.CornerRadiusProperty);
        // OnApplyTemplate looks the track up under this name, so a custom template that uses Bahn
        // gets working drag and page clicks.
        var bahn = k.Teil("PART_Track", new Track { Thumb = griff, DecreaseRepeatButton = Schaltflaeche(), IncreaseRepeatButton = Schaltflaeche() });
        k.Binde(bahn, Track.OrientationProperty, OrientationProperty);
        k.Binde(bahn, Track.MinimumProperty, MinimumProperty);
        k.Binde(bahn, Track.MaximumProperty, MaximumProperty);
        k.Binde(bahn, Track.ValueProperty, ValueProperty);
        k.Binde(bahn, Track.ViewportSizeProperty, ViewportSizeProperty);
        return bahn;
    }

    /// <summary>Unsichtbare Pfeil-Schaltfläche wie die der Bildlaufleiste: fokuslos, Keim ohne Padding und ohne MinWidth.</summary>
    public static RepeatButton Schaltflaeche()
    {
        return new RepeatButton
        {
            Template = Flaechenvorlage,
            Background = Durchsichtig,
            Focusable = false,
            MinHeight = 0,
            MinWidth = 0,
            Padding = default,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
    }

    protected override void OnApplyTemplate()
    {
        _bahn = GetTemplateChild<Track>("PART_Track", true);
        _zurueck = GetTemplateChild<RepeatButton>("PART_ZeileZurueck", false);
        _vor = GetTemplateChild<RepeatButton>("PART_ZeileVor", false);
    }

    private void Geklickt(Ereignisse.RoutedEventArgs e)
    {
        if (e.Source is null)
            return;
        double schritt;
        // Arrow buttons step by SmallChange and the track's page buttons by LargeChange. Any other
        // source returns without setting Handled, so the event keeps routing.
        if (ReferenceEquals(e.Source, _zurueck))
            schritt = -SmallChange;
        else if (ReferenceEquals(e.Source, _vor))
            schritt = SmallChange;
        else if (_bahn is not null && ReferenceEquals(e.Source, _bahn.DecreaseRepeatButton))
            schritt = -LargeChange;
        else if (_bahn is not null && ReferenceEquals(e.Source, _bahn.IncreaseRepeatButton))
            schritt = LargeChange;
        else
            return;
        e.Handled = true;
        // Clamped to the range. For example, with Value 8, Minimum 0 and LargeChange 10, a
        // decrease page click gives 8 − 10 = −2, which becomes 0.
        Value = Math.Clamp(Value + schritt, Minimum, Maximum);
    }

    private void ZiehenBeginnt(ZiehArgs e)
    {
        if (_bahn is null || !ReferenceEquals(e.Source, _bahn.Thumb))
            return;
        // Wert vor Ziehbeginn einmalig festgehalten, aus dem Verschiebungsgesamtbild je Versatz errechnet.
        e.Handled = true;
        _startWert = Value;
    }

    private void Gezogen(ZiehArgs e)
    {
        if (_bahn is null || !ReferenceEquals(e.Source, _bahn.Thumb))
            return;
        e.Handled = true;
        // Adding the offset to the start value instead of the current Value treats DeltaX/DeltaY
        // as the total offset since the drag began. If the track maps successive events to +5 and
        // then +7 from a start of 20, Value becomes 25 and then 27, not 32.
        Value = Math.Clamp(_startWert + _bahn.WertFuerVerschiebung(e.DeltaX, e.DeltaY), Minimum, Maximum);
    }
}

/*
 * Lets the user set a value between Minimum and Maximum. The default template docks two TickBars
 * around a Track, and the Track's rail buttons draw a Schiene. Keys move the value by SmallChange
 * or LargeChange. Pressing the rail jumps to the pressed point and captures the pointer, so later
 * moves keep setting the value until release. Clicks on the rail buttons step by LargeChange, and
 * thumb drags add an offset to the value held at drag start. Every handler does nothing until
 * OnApplyTemplate has found the Track in _bahn.
 */
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Stufenlos oder in Tick-Schritten verstellbarer Wert (WPF/WinUI: <c>Slider</c>).</summary>
public class Slider : RangeBase
{
    /// <summary>
    /// Validation allows only Horizontal and Vertical.
    /// </summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty = WellavikProperty.Register<Slider, Orientation>("Orientation",
        new PropertyMetadata<Orientation>(Wellavik.UI.Layout.Orientation.Horizontal) { Validierung = w => w is Wellavik.UI.Layout.Orientation.Horizontal or Wellavik.UI.Layout.Orientation.Vertical });

    public static readonly WellavikProperty<bool> IsDirectionReversedProperty = WellavikProperty.Register<Slider, bool>("IsDirectionReversed", null);

    /// <summary>Abstand eingeblendeter Teilstriche in Einheiten (WPF/WinUI: <c>TickFrequency</c>).</summary>
    public static readonly WellavikProperty<double> TickFrequencyProperty = WellavikProperty.Register<Slider, double>("TickFrequency",
        new PropertyMetadata<double>(1d) { Validierung = w => double.IsFinite(w) && w >= 0 });

    /// <summary>
    /// Validation allows only the four named placements.
    /// </summary>
    public static readonly WellavikProperty<TickPlacement> TickPlacementProperty = WellavikProperty.Register<Slider, TickPlacement>("TickPlacement",
        new PropertyMetadata<TickPlacement>(TickPlacement.None) { Validierung = w => w is TickPlacement.None or TickPlacement.BottomRight or TickPlacement.TopLeft or TickPlacement.Both });

    /// <summary>Rastet den Wert auf ganze Vielfache von <see cref="TickFrequencyProperty"/> (WPF/WinUI: <c>IsSnapToTickEnabled</c>).</summary>
    public static readonly WellavikProperty<bool> IsSnapToTickEnabledProperty = WellavikProperty.Register<Slider, bool>("IsSnapToTickEnabled", null);

    /// <summary>Wohin der Griff springt, wenn auf die Schiene gedrückt wird: an die gedrückte Stelle (WPF/WinUI: <c>IsMoveToPointEnabled</c>).</summary>
    public static readonly WellavikProperty<bool> IsMoveToPointEnabledProperty = WellavikProperty.Register<Slider, bool>("IsMoveToPointEnabled", new PropertyMetadata<bool>(true));

    /// <summary>Fußbreite des Griffs und Schienenstärke (geteilt mit <see cref="Slider.Bahn"/> und <see cref="Slider.Teilstriche"/>).</summary>
    public const double Griff = 12, StrichDicke = 4;

    /// <summary>
    /// Semi-transparent grey, used for the empty part of the rail when Background is null.
    /// </summary>
    private static readonly SolidColorBrush Grau = new SolidColorBrush(Color.FromArgb(0x72, 0x80, 0x80, 0x80));

    /// <summary>Schablone der Schienenknöpfe: eine <see cref="Schiene"/> in der Hintergrundfarbe des Knopfs (WPF/WinUI: <c>RepeatButton.Template</c>).</summary>
    public static readonly ControlTemplate Schienenvorlage = ControlTemplate.Fuer<Control>((_, k) =>
    {
        Schiene b = new Schiene();
        // The strip takes the templated button's Background, so the brushes bound in Bahn show up
        // here.
        k.Binde(b, Schiene.FuellungProperty, Control.BackgroundProperty);
        return b;
    });

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Slider>((s, k) =>
    {
        Track b = Bahn(k);
        TickBar tOben = Teilstriche(k, Wellavik.UI.Controls.TickPlacement.TopLeft);
        TickBar tUnten = Teilstriche(k, Wellavik.UI.Controls.TickPlacement.BottomRight);
        DockPanel dp = new DockPanel();
        // Vertical sliders dock the tick bars left and right, others top and bottom. Listing
        // OrientationProperty recomputes this when Orientation changes.
        k.Binde(tOben, DockPanel.DockProperty, c => ((Slider)c).Orientation == Wellavik.UI.Layout.Orientation.Vertical ? Wellavik.UI.Layout.Dock.Left : Wellavik.UI.Layout.Dock.Top, null, OrientationProperty);
        k.Binde(tUnten, DockPanel.DockProperty, c => ((Slider)c).Orientation == Wellavik.UI.Layout.Orientation.Vertical ? Wellavik.UI.Layout.Dock.Right : Wellavik.UI.Layout.Dock.Bottom, null, OrientationProperty);
        dp.Children.Add(tOben);
        dp.Children.Add(tUnten);
        dp.Children.Add(b);
        return dp;
    });

    static Slider()
    {
        // For Slider the default Maximum is 10.
        RangeBase.MaximumProperty.OverrideMetadata(typeof(Slider), 10d);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Slider), KeyDownEvent, (s, e) => ((Slider)s).Taste(e));
        // Presses come from the preview event, and AufSchiene marks them handled when it jumps to
        // the point.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Slider), PreviewPointerPressedEvent, (s, e) => ((Slider)s).AufSchiene(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Slider), PointerMovedEvent, (s, e) => ((Slider)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Slider), PointerReleasedEvent, (s, e) => ((Slider)s).Losgelassen(e));
        // Losing capture clears _zeiger, so later moves are ignored.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Slider), PointerCaptureLostEvent, (s, _) => ((Slider)s)._zeiger = null);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Slider), ButtonBase.ClickEvent, (s, e) => ((Slider)s).Geklickt(e));
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(Slider), Thumb.DragStartedEvent, (s, e) => ((Slider)s).ZiehenBeginnt(e));
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(Slider), Thumb.DragDeltaEvent, (s, e) => ((Slider)s).Gezogen(e));
    }

    public Slider()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Schieberegler;
        Automation.Aktionen = Wellavik.UI.Automation.AutomationAktionen.WertSetzen;
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public bool IsDirectionReversed
    {
        get => GetValue(IsDirectionReversedProperty);
        set => SetValue(IsDirectionReversedProperty, value);
    }

    public double TickFrequency
    {
        get => GetValue(TickFrequencyProperty);
        set => SetValue(TickFrequencyProperty, value);
    }

    public TickPlacement TickPlacement
    {
        get => GetValue(TickPlacementProperty);
        set => SetValue(TickPlacementProperty, value);
    }

    public bool IsSnapToTickEnabled
    {
        get => GetValue(IsSnapToTickEnabledProperty);
        set => SetValue(IsSnapToTickEnabledProperty, value);
    }

    public bool IsMoveToPointEnabled
    {
        get => GetValue(IsMoveToPointEnabledProperty);
        set => SetValue(IsMoveToPointEnabledProperty, value);
    }

    /// <summary>
    /// Uses the null-forgiving operator without a check, so it yields null until OnApplyTemplate
    /// has run.
    /// </summary>
    public Track Track => _bahn!;

    /// <summary>Träger der Schablone mit Griff und Schienenknöpfen (WPF/WinUI: <c>Track</c>).</summary>
    public static Track Bahn(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        // A 12×12 thumb with corner radius 6 is drawn as a circle.
        Thumb griff = new Thumb { Width = Slider.Griff, Height = Slider.Griff, CornerRadius = new CornerRadius(6) };
        k.Binde(griff, Control.BackgroundProperty, c => c.WirksamerVordergrund(), null, TextElement.ForegroundProperty);
        // The decrease button is the filled part of the rail and shares the foreground colour with
        // the thumb.
        RepeatButton schGefuellt = Schienenknopf();
        k.Binde(schGefuellt, Control.BackgroundProperty, c => c.WirksamerVordergrund(), null, TextElement.ForegroundProperty);
        RepeatButton schLeer = Schienenknopf();
        // The empty part uses Background, or Grau when Background is null.
        k.Binde(schLeer, Control.BackgroundProperty, c => c.Background ?? Grau, null, Control.BackgroundProperty);
        // Registered as PART_Track, the name that OnApplyTemplate looks up.
        Track t = k.Teil("PART_Track", new Track { Thumb = griff, DecreaseRepeatButton = schGefuellt, IncreaseRepeatButton = schLeer });
        k.Binde(t, Track.OrientationProperty, OrientationProperty);
        k.Binde(t, Track.MinimumProperty, MinimumProperty);
        k.Binde(t, Track.MaximumProperty, MaximumProperty);
        k.Binde(t, Track.ValueProperty, ValueProperty);
        k.Binde(t, Track.IsDirectionReversedProperty, c => Umgekehrt((Slider)c), null, OrientationProperty, IsDirectionReversedProperty);
        return t;
    }

    /// <summary>Markierungsstriche unter (oder neben) der Schiene (WPF/WinUI: <c>TickBar</c>).</summary>
    public static TickBar Teilstriche(VorlagenKontext k, TickPlacement seite, System.Func<Control, Brush>? farbe = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        // ReservedSpace is set to the thumb size so that the ticks line up with the thumb's
        // travel.
        TickBar bar = new TickBar { ReservedSpace = Slider.Griff, Margin = default };
        k.Binde(bar, TickBar.MinimumProperty, MinimumProperty);
        k.Binde(bar, TickBar.MaximumProperty, MaximumProperty);
        k.Binde(bar, TickBar.TickFrequencyProperty, TickFrequencyProperty);
        k.Binde(bar, TickBar.OrientationProperty, OrientationProperty);
        k.Binde(bar, TickBar.IsDirectionReversedProperty, c => Umgekehrt((Slider)c), null, OrientationProperty, IsDirectionReversedProperty);
        // Without farbe, the ticks use the effective foreground colour.
        k.Binde(bar, TickBar.FillProperty, farbe ?? (p => p.WirksamerVordergrund()), null, TextElement.ForegroundProperty);
        // Shown when TickPlacement names this side or Both, otherwise Collapsed.
        k.Binde(bar, Visual.VisibilityProperty, c => ((Slider)c).TickPlacement == seite || ((Slider)c).TickPlacement == Wellavik.UI.Controls.TickPlacement.Both ? Wellavik.UI.Visibility.Visible : Wellavik.UI.Visibility.Collapsed, null, TickPlacementProperty);
        // The bar is StrichDicke thick across the slider and NaN along it. For a vertical slider
        // that is the width, and for a horizontal one the height.
        k.Binde(bar, FrameworkElement.WidthProperty, c => ((Slider)c).Orientation == Wellavik.UI.Layout.Orientation.Vertical ? Slider.StrichDicke : double.NaN, null, OrientationProperty);
        k.Binde(bar, FrameworkElement.HeightProperty, c => ((Slider)c).Orientation == Wellavik.UI.Layout.Orientation.Vertical ? double.NaN : Slider.StrichDicke, null, OrientationProperty);
        return bar;
    }

    /// <summary>Auf die nächste Tick-Stelle einrasten (falls eingeschaltet) und auf den Wertebereich begrenzen.</summary>
    public double Eingerastet(double wert)
    {
        // Example: Minimum 0, TickFrequency 2.5, wert 6 gives round(2.4)=2, so the result is 5.
        // With Maximum 10 and frequency 3, 9.8 snaps to 9. Results are always clamped to the
        // range, and a non-finite input becomes Minimum.
        double min = Minimum, max = Maximum, f = TickFrequency;
        if (IsSnapToTickEnabled && f > 0 && double.IsFinite(wert))
            wert = min + System.Math.Round((wert - min) / f) * f;
        return System.Math.Clamp(double.IsFinite(wert) ? wert : min, min, max);
    }

    protected override ControlTemplate StandardVorlage => Standard;

    protected override void OnApplyTemplate() => _bahn = GetTemplateChild<Track>("PART_Track", true);

    /// <summary>
    /// Vertical XOR IsDirectionReversed: a vertical slider is flipped unless IsDirectionReversed
    /// flips it back.
    /// </summary>
    private static bool Umgekehrt(Slider s) => (s.Orientation == Wellavik.UI.Layout.Orientation.Vertical) != s.IsDirectionReversed;

    /// <summary>
    /// Not focusable and with zero minimum sizes, so a rail part can shrink to nothing at either
    /// end.
    /// </summary>
    private static RepeatButton Schienenknopf() => new RepeatButton { Template = Schienenvorlage, Focusable = false, MinHeight = 0, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

    private void Taste(KeyEventArgs e)
    {
        // The switch below tests the key as returned by Schreibrichtung.Waagrecht, not e.Key.
        Key k = Schreibrichtung.Waagrecht(this, e.Key);
        // Any modifier key leaves the event to other handlers.
        if (e.Handled || e.Modifikatoren != Wellavik.UI.Eingabe.ModifierKeys.None) return;
        double schritt;
        switch (k)
        {
            case Key.Up or Key.Right: schritt = SmallChange; break;
            case Key.Down or Key.Left: schritt = -SmallChange; break;
            case Key.PageUp: schritt = LargeChange; break;
            case Key.PageDown: schritt = -LargeChange; break;
            case Key.Home or Key.End:
                e.Handled = true;
                // Home and End set the limits directly, without snapping.
                Value = k == Key.Home ? Minimum : Maximum;
                return;
            default:
                return;
        }
        e.Handled = true;
        // Pfeiltasten wirken bei IsDirectionReversed verkehrt.
        if (IsDirectionReversed && k is Key.Up or Key.Down or Key.Left or Key.Right)
            schritt = -schritt;
        double wert = Value + schritt;
        // If snapping rounds back to the current value, the value moves one whole tick in the
        // step's direction. Example: Value 5, SmallChange 1, frequency 5: 6 snaps to 5, so
        // Eingerastet(10) gives 10.
        if (IsSnapToTickEnabled && TickFrequency > 0)
        {
            double ziel = Eingerastet(wert);
            if (ziel == Value && schritt != 0) ziel = Eingerastet(Value + System.Math.Sign(schritt) * TickFrequency);
            wert = ziel;
        }
        Value = System.Math.Clamp(wert, Minimum, Maximum);
    }

    private void AufSchiene(PointerEventArgs e)
    {
        // Reacts only to a left-button press, with move-to-point enabled and a template applied.
        if (e.Handled || !IsMoveToPointEnabled || e.GeaenderteTaste != ZeigerTasten.Links || _bahn == null) return;
        // Auf dem Griff beginnt ein Zug, nicht ein Klicksprung.
        if (!IstIn(e.Source as Visual, _bahn.DecreaseRepeatButton) && !IstIn(e.Source as Visual, _bahn.IncreaseRepeatButton)) return;
        e.Handled = true;
        // The press position in Track coordinates is turned into a value by the Track, then
        // snapped.
        Value = Eingerastet(_bahn.WertBei(e.PositionIn(_bahn)));
        // _zeiger is set only when capture succeeds, and Bewegt follows only that pointer.
        if (CapturePointer(e.ZeigerId)) _zeiger = e.ZeigerId;
    }

    private void Bewegt(PointerEventArgs e)
    {
        // Moves of other pointers, or moves with no captured press, are ignored.
        if (_zeiger != e.ZeigerId || _bahn == null) return;
        e.Handled = true;
        Value = Eingerastet(_bahn.WertBei(e.PositionIn(_bahn)));
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId) return;
        e.Handled = true;
        // Clears the pointer before releasing capture, so the capture-lost handler finds nothing
        // left to do.
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    private void Geklickt(RoutedEventArgs e)
    {
        // Maßgeblich ist der Ursprung, nicht der Absender.
        if (_bahn == null || e.Source == null) return;
        double s;
        // A decrease-button click lowers the value by LargeChange, an increase-button click raises
        // it, and other sources return.
        if (e.Source == _bahn.DecreaseRepeatButton) s = -LargeChange;
        else if (e.Source == _bahn.IncreaseRepeatButton) s = LargeChange;
        else return;
        e.Handled = true;
        // Clamped before snapping, and Eingerastet then clamps again.
        Value = Eingerastet(System.Math.Clamp(Value + s, Minimum, Maximum));
    }

    private void ZiehenBeginnt(ZiehArgs e)
    {
        // Only drags of the Track's own thumb are handled, and the drag's start value is kept.
        if (_bahn == null || e.Source != _bahn.Thumb) return;
        e.Handled = true;
        _startWert = Value;
    }

    private void Gezogen(ZiehArgs e)
    {
        if (_bahn == null || e.Source != _bahn.Thumb) return;
        e.Handled = true;
        // Each delta is turned into a value offset by the Track and added to the start value, not
        // to the current Value.
        Value = Eingerastet(_startWert + _bahn.WertFuerVerschiebung(e.DeltaX, e.DeltaY));
    }

    private static bool IstIn(Visual? v, Visual? vorfahr)
    {
        // A null ancestor never matches. Otherwise the method walks at most MaxBaumTiefe steps up
        // from v, and v itself counts as inside.
        if (vorfahr == null) return false;
        for (int i = 0; v != null && i < MaxBaumTiefe; v = v.VisualParent, i++)
            if (ReferenceEquals(v, vorfahr)) return true;
        return false;
    }

    /// <summary>
    /// Value at the start of a thumb drag, read by Gezogen.
    /// </summary>
    private double _startWert;
    /// <summary>
    /// Id of the pointer captured by a rail press; null when no press is being followed.
    /// </summary>
    private uint? _zeiger;
    /// <summary>
    /// Track found in the applied template; null before OnApplyTemplate.
    /// </summary>
    private Track? _bahn;
}

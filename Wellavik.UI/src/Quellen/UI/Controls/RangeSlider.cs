using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Schieberegler mit zwei Griffen: stellt einen <b>Wertebereich</b> ein.
/// </summary>
/// <remarks>
/// Die beiden Griffe liegen auf derselben Bahn. Sie folgen Zeigereingaben
/// und lassen sich mit der Tastatur verstellen.
/// </remarks>
[DefaultEvent(nameof(ValuesChanged))]
[AblageVorgabe("Width=\"200\" LowerValue=\"20\" UpperValue=\"80\"")]
public class RangeSlider : Control
{
    #region Abhängigkeitseigenschaften

    /// <summary>Kleinster einstellbarer Wert.</summary>
    public static readonly WellavikProperty<double> MinimumProperty =

        WellavikProperty.Register<RangeSlider, double>(
            nameof(Minimum), new PropertyMetadata<double>(0d)
            {
                Validierung = double.IsFinite,
                Geaendert = (o, _, _) => ((RangeSlider)o).GrenzenGeaendert(minimum: true),
            });

    /// <summary>Größter einstellbarer Wert.</summary>
    public static readonly WellavikProperty<double> MaximumProperty =

        WellavikProperty.Register<RangeSlider, double>(
            nameof(Maximum), new PropertyMetadata<double>(100d)
            {
                Validierung = double.IsFinite,
                Begrenzung = (o, w) =>
                    Math.Max(w, ((RangeSlider)o).Minimum),
                Geaendert = (o, _, _) =>
                    ((RangeSlider)o).GrenzenGeaendert(minimum: false),
            });

    /// <summary>Unterer Wert des Bereichs.</summary>
    public static readonly WellavikProperty<double> LowerValueProperty =

        WellavikProperty.Register<RangeSlider, double>(
            nameof(LowerValue), new PropertyMetadata<double>(0d)
            {
                Begrenzung = (o, w) => ((RangeSlider)o).BegrenzeUnten(w),
                Geaendert = (o, _, _) => ((RangeSlider)o).WertGeaendert(),
            });

    /// <summary>Oberer Wert des Bereichs.</summary>
    public static readonly WellavikProperty<double> UpperValueProperty =

        WellavikProperty.Register<RangeSlider, double>(
            nameof(UpperValue), new PropertyMetadata<double>(100d)
            {
                Begrenzung = (o, w) => ((RangeSlider)o).BegrenzeOben(w),
                Geaendert = (o, _, _) => ((RangeSlider)o).WertGeaendert(),
            });

    /// <summary>Kleinster zulässiger Abstand der beiden Griffe.</summary>
    public static readonly WellavikProperty<double> MinSeparationProperty =

        WellavikProperty.Register<RangeSlider, double>(
            nameof(MinSeparation), new PropertyMetadata<double>(0d)
            {
                Begrenzung = (_, w) =>
                    double.IsFinite(w) && w > 0d ? w : 0d,
                Geaendert = (o, _, _) =>
                    ((RangeSlider)o).GrenzenGeaendert(minimum: false),
            });

    /// <summary>Wertsprung für die Pfeiltasten.</summary>
    public static readonly WellavikProperty<double> SmallChangeProperty =
        WellavikProperty.Register<RangeSlider, double>(
            nameof(SmallChange), new PropertyMetadata<double>(1d)
            { Validierung = w => double.IsFinite(w) && w >= 0d });

    /// <summary>Wertsprung für Bild-auf/ab.</summary>
    public static readonly WellavikProperty<double> LargeChangeProperty =
        WellavikProperty.Register<RangeSlider, double>(
            nameof(LargeChange), new PropertyMetadata<double>(10d)
            { Validierung = w => double.IsFinite(w) && w >= 0d });

    /// <summary>Abstand der Teilstriche. Steuert die Teilstrichleiste mit.</summary>
    public static readonly WellavikProperty<double> TickFrequencyProperty =
        WellavikProperty.Register<RangeSlider, double>(
            nameof(TickFrequency), new PropertyMetadata<double>(1d)
            { Validierung = w => double.IsFinite(w) && w >= 0d });

    /// <summary>Seite der Teilstriche.</summary>
    public static readonly WellavikProperty<TickPlacement> TickPlacementProperty =
        WellavikProperty.Register<RangeSlider, TickPlacement>(
            nameof(TickPlacement), new PropertyMetadata<TickPlacement>(TickPlacement.None)
            { Validierung = w => w <= TickPlacement.Both });

    /// <summary>
    /// Rastet der Wert beim Ziehen und beim Drücken der Pfeiltasten auf den
    /// Teilstrichabstand ein.
    /// </summary>
    public static readonly WellavikProperty<bool> IsSnapToTickEnabledProperty =
        WellavikProperty.Register<RangeSlider, bool>(
            nameof(IsSnapToTickEnabled), null);

    /// <summary>Waagrecht oder senkrecht.</summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty =
        WellavikProperty.Register<RangeSlider, Orientation>(
            nameof(Orientation), new PropertyMetadata<Orientation>(Orientation.Horizontal)
            {
                Validierung = o => o <= Orientation.Vertical,
                Geaendert = (o, _, _) => ((RangeSlider)o)._bahn?.InvalidateMeasure(),
            });

    /// <summary>
    /// Kehrt die Wachstumsrichtung um: senkrecht nach unten, waagrecht nach links.
    /// </summary>
    public static readonly WellavikProperty<bool> IsDirectionReversedProperty =
        WellavikProperty.Register<RangeSlider, bool>(
            nameof(IsDirectionReversed), new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, _) => ((RangeSlider)o)._bahn?.InvalidateArrange(),
            });
    #endregion

    private double _altOben = 100d;
    private Doppelbahn _bahn;
    private Thumb _unten;
    private Thumb _oben;
    private RangeSliderValuesChangedEventArgs _args;
    private bool _meldet;
    private int _sammeln;
    private double _altUnten;

    /// <summary>Wert beim Drag-Start, Grundlage der Verschiebung.</summary>
    private double _startWert;

    /// <summary>
    /// Griff, der zuletzt bewegt wurde oder den Fokus erhielt. Erhält der
    /// Regler selbst den Fokus, geht dieser an diesen Griff weiter.
    /// </summary>
    private bool _zuletztOben;

    /// <summary>
    /// Zeiger, den ein Druck auf die Bahn gefangen hat.
    /// <see langword="null"/>, solange keiner gefangen ist.
    /// </summary>
    private uint? _zeiger;

    /// <summary>Welcher Griff dem gefangenen Zeiger gehört.</summary>
    private bool _zeigerOben;

    static RangeSlider()
    {
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(RangeSlider), Thumb.DragStartedEvent,
            (s, e) => ((RangeSlider)s).ZiehenBeginnt(e), false);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(RangeSlider), Thumb.DragDeltaEvent,
            (s, e) => ((RangeSlider)s).Gezogen(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(RangeSlider), UIElement.KeyDownEvent,
            (s, e) => ((RangeSlider)s).Taste(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RangeSlider), UIElement.PointerPressedEvent,
            (s, e) => ((RangeSlider)s).AufBahn(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RangeSlider), UIElement.PointerMovedEvent,
            (s, e) => ((RangeSlider)s).Bewegt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RangeSlider), UIElement.PointerReleasedEvent,
            (s, e) => ((RangeSlider)s).Losgelassen(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RangeSlider), UIElement.PointerCaptureLostEvent,
            (s, e) => ((RangeSlider)s).FangVerloren(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(RangeSlider), UIElement.GotFocusEvent,
            (s, e) => ((RangeSlider)s).FokusGesehen(e), true);
    }

    public RangeSlider()
    {
        Focusable = true;
        IsTabStop = false;
        Automation.Rolle = AutomationRolle.Gruppe;
        SetValue(MaximumProperty, 100d, Vorrang.Stil);
        SetValue(LowerValueProperty, 0d, Vorrang.Stil);
        SetValue(UpperValueProperty, 100d, Vorrang.Stil);
    }

    #region Eigenschaften

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double LowerValue
    {
        get => GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    public double UpperValue
    {
        get => GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    public double MinSeparation
    {
        get => GetValue(MinSeparationProperty);
        set => SetValue(MinSeparationProperty, value);
    }

    public double SmallChange
    {
        get => GetValue(SmallChangeProperty);
        set => SetValue(SmallChangeProperty, value);
    }

    public double LargeChange
    {
        get => GetValue(LargeChangeProperty);
        set => SetValue(LargeChangeProperty, value);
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

    /// <summary>Der untere Griff aus der Vorlage.</summary>
    public Thumb UntererGriff => _unten;

    /// <summary>Der obere Griff aus der Vorlage.</summary>
    public Thumb ObererGriff => _oben;

    /// <summary>Tritt ein, wenn sich der untere oder obere Wert geändert hat.</summary>
    public event EventHandler<RangeSliderValuesChangedEventArgs> ValuesChanged;

    #endregion

    #region Sicht

    /// <summary>Die eine Vorlage: <see cref="Baue"/>.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<RangeSlider>(
        (_, k) => Baue(k));

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new RangeSliderAutomationPeer(this);

    /// <summary>
    /// Baut den Schieberegler in die Standardvorlage: die ruhende Spur, darüber
    /// die gefüllte Bahn vom unteren bis zum oberen Griff, beide als Teile, und
    /// je unterer und oberer Griff seine Teilstriche.
    /// </summary>
    public static DockPanel Baue(VorlagenKontext k, ControlTemplate griffVorlage = null)
    {
        ArgumentNullException.ThrowIfNull(k);
        var regler = (RangeSlider)k.Besitzer;
        var lowerThumb = k.Teil<Thumb>("PART_LowerThumb", new BereichsGriff(regler, unten: true));
        var upperThumb = k.Teil<Thumb>("PART_UpperThumb", new BereichsGriff(regler, unten: false));
        foreach (var g in new[] { lowerThumb, upperThumb })
        {
            if (griffVorlage is not null) g.Template = griffVorlage;
            k.Binde(g, WidthProperty,
                c => c.FindResource(ThemeMasse.BereichsreglerGriffGroesse, 12d));
            k.Binde(g, HeightProperty,
                c => c.FindResource(ThemeMasse.BereichsreglerGriffGroesse, 12d));
        }

        var outBrush = new Border();
        k.Binde(outBrush, Border.BackgroundProperty,
            c => c.IsEnabled ? c.Background : c.FindResource<Brush>(ThemeFarben.BereichsreglerSpurAus, null),
            zustände: [IsEnabledProperty, BackgroundProperty]);
        var inBrush = new Border();
        k.Binde(inBrush, Border.BackgroundProperty,
            c => c.IsEnabled ? TextElement.WirksamerVordergrund(c)
                             : c.FindResource<Brush>(ThemeFarben.BereichsreglerSpurAus, null),
            zustände: [IsEnabledProperty, TextElement.ForegroundProperty]);

        var track = k.Teil<Doppelbahn>(
            "PART_Track", new Doppelbahn(regler, outBrush, inBrush,
                lowerThumb, upperThumb));
        var lowerTick = Teilstriche(k, TickPlacement.TopLeft);
        var upperTick = Teilstriche(k, TickPlacement.BottomRight);
        k.Binde(lowerTick, DockPanel.DockProperty,
            c => ((RangeSlider)c).Orientation == Orientation.Vertical ? Dock.Left : Dock.Top,
            zustände: OrientationProperty);
        k.Binde(upperTick, DockPanel.DockProperty,
            c => ((RangeSlider)c).Orientation == Orientation.Vertical ? Dock.Right : Dock.Bottom,
            zustände: OrientationProperty);
        return new DockPanel { Children = { lowerTick, upperTick, track } };
    }

    /// <summary>
    /// Eine Teilstrichleiste für die angegebene Seite. Größe, Andockseite und
    /// Laufrichtung folgen der Orientierung des Reglers.
    /// </summary>
    private static TickBar Teilstriche(VorlagenKontext k, TickPlacement seite)
    {
        var bar = new TickBar { Margin = default };
        k.Binde(bar, TickBar.ReservedSpaceProperty,
            c => c.FindResource(ThemeMasse.BereichsreglerGriffGroesse, 12d));
        k.Binde(bar, TickBar.MinimumProperty, MinimumProperty);
        k.Binde(bar, TickBar.MaximumProperty, MaximumProperty);
        k.Binde(bar, TickBar.TickFrequencyProperty, TickFrequencyProperty);
        k.Binde(bar, TickBar.OrientationProperty, OrientationProperty);
        k.Binde(bar, TickBar.IsDirectionReversedProperty,
            c => Umgekehrt((RangeSlider)c),
            zustände: [OrientationProperty, IsDirectionReversedProperty]);
        k.Binde(bar, TickBar.FillProperty,
            c => c.FindResource<Brush>(ThemeFarben.TextSekundaer, null) ?? TextElement.WirksamerVordergrund(c));
        k.Binde(bar, VisibilityProperty,
            c => ((RangeSlider)c).TickPlacement == seite
                || ((RangeSlider)c).TickPlacement == TickPlacement.Both
                    ? Visibility.Visible : Visibility.Collapsed,
            zustände: TickPlacementProperty);
        k.Binde(bar, WidthProperty,
            c => ((RangeSlider)c).Orientation == Orientation.Vertical ? 4d : double.NaN,
            zustände: OrientationProperty);
        k.Binde(bar, HeightProperty,
            c => ((RangeSlider)c).Orientation == Orientation.Vertical ? double.NaN : 4d,
            zustände: OrientationProperty);
        return bar;
    }

    /// <summary>
    /// Ob die Teilstrichleiste umgekehrt läuft: senkrecht ohne
    /// <see cref="IsDirectionReversed"/>, waagrecht mit.
    /// </summary>
    internal static bool Umgekehrt(RangeSlider r)
        => r.Orientation == Orientation.Vertical != r.IsDirectionReversed;

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _zeiger = null;
        _bahn = GetTemplateChild<Doppelbahn>("PART_Track", required: false);
        _unten = GetTemplateChild<Thumb>("PART_LowerThumb", required: false);
        _oben = GetTemplateChild<Thumb>("PART_UpperThumb", required: false);
        foreach (var g in new[] { _unten, _oben })
            if (g is not null) { g.Focusable = true; g.IsTabStop = true; }

    }


    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        var s = base.ArrangeOverride(endgroesse);
        if (IsFocused)
            (_zuletztOben ? _oben : _unten)?.Focus();
        return s;
    }

    #endregion

    #region Wert und Grenzen

    /// <summary>
    /// Rastet einen Wert am <see cref="TickFrequency"/> ein, wenn
    /// <see cref="IsSnapToTickEnabled"/> an ist, und beschränkt ihn dann auf
    /// den Wertebereich des Reglers.
    /// </summary>
    public double Eingerastet(double wert)
    {
        double schritt = TickFrequency;
        if (IsSnapToTickEnabled && schritt > 0d && double.IsFinite(wert))
            wert = Minimum + Math.Round((wert - Minimum) / schritt) * schritt;
        return Math.Clamp(wert, Minimum, Maximum);
    }

    /// <summary>
    /// Beschränkt <paramref name="wert"/> auf den einstellbaren Bereich des
    /// unteren Griffs: höchstens <c>min(UpperValue, Maximum)</c> abzüglich
    /// <see cref="MinSeparation"/>, und niemals in den Bereich unter
    /// <see cref="Minimum"/> hinein.
    /// </summary>
    private double BegrenzeUnten(double wert)
    {
        if (!double.IsFinite(wert)) return LowerValue;
        double min = Minimum;
        double obergrenze = Math.Min(UpperValue, Maximum) - MinSeparation;
        if (obergrenze < min) obergrenze = min;
        return Math.Clamp(wert, min, obergrenze);
    }

    /// <summary>
    /// Spiegelt <see cref="BegrenzeUnten"/> am oberen Griff: mindestens
    /// <c>max(LowerValue, Minimum)</c> zuzüglich <see cref="MinSeparation"/>,
    /// und niemals über <see cref="Maximum"/> hinaus.
    /// </summary>
    private double BegrenzeOben(double wert)
    {
        if (!double.IsFinite(wert)) return UpperValue;
        double max = Maximum;
        double untergrenze = Math.Max(LowerValue, Minimum) + MinSeparation;
        if (untergrenze > max) untergrenze = max;
        return Math.Clamp(wert, untergrenze, max);
    }

    /// <summary>
    /// Nachlauf einer Änderung von <see cref="Minimum"/>, <see cref="Maximum"/>
    /// oder <see cref="MinSeparation"/>: Bei einer Minimum-Änderung wird zuerst
    /// das <see cref="Maximum"/> nachgezogen, danach werden beide Griffe neu
    /// begrenzt. Das Wertereignis wird erst danach gesammelt ausgelöst, und nur,
    /// wenn sich ein Wert tatsächlich geändert hat.
    /// </summary>
    /// <param name="minimum">
    /// <see langword="true"/> für eine Minimum-, <see langword="false"/> für
    /// eine andere Änderung.
    /// </param>
    private void GrenzenGeaendert(bool minimum)
    {
        _sammeln++;
        try
        {
            if (minimum) CoerceValue(MaximumProperty);
            CoerceValue(LowerValueProperty);
            CoerceValue(UpperValueProperty);
            // Nachzug für die Trennung: das Trennintervall setzt voraus, dass der
            // obere Griff steht; ein erneuter Coerce richtet den unteren erst
            // danach noch einmal am Intervall aus.
            CoerceValue(LowerValueProperty);
        }
        finally { _sammeln--; }
        Melde();
        _bahn?.InvalidateArrange();
    }

    /// <summary>Nachlauf einer Wertänderung: erst ruhig, dann Ereignis.</summary>
    private void WertGeaendert()
    {
        _bahn?.InvalidateArrange();
        if (_sammeln == 0) Melde();
    }

    /// <summary>
    /// Löst <see cref="ValuesChanged"/> aus, wenn sich ein Wert seit der letzten
    /// Meldung geändert hat. Die Ereignisdaten werden wiederverwendet, außer bei
    /// einer Meldung während einer noch laufenden.
    /// </summary>
    private void Melde()
    {
        double unten = LowerValue, oben = UpperValue;
        if (unten == _altUnten && oben == _altOben) return;
        var args = _meldet
            ? new RangeSliderValuesChangedEventArgs()
            : _args ??= new RangeSliderValuesChangedEventArgs();
        args.OldLower = _altUnten;
        args.OldUpper = _altOben;
        args.NewLower = unten;
        args.NewUpper = oben;
        _altUnten = unten;
        _altOben = oben;
        bool schon = _meldet;
        _meldet = true;
        try { ValuesChanged?.Invoke(this, args); }
        finally { _meldet = schon; }
    }

    /// <summary>Setzt einen Griffwert, gerastet und begrenzt, und merkt den Griff.</summary>
    internal void Setze(bool oben, double wert)
    {
        _zuletztOben = oben;
        if (oben) UpperValue = Eingerastet(wert);
        else LowerValue = Eingerastet(wert);
    }

    /// <summary>
    /// Der einstellbare Bereich eines Griffs: Der untere reicht vom
    /// <see cref="Minimum"/> bis zum oberen Wert abzüglich
    /// <see cref="MinSeparation"/>, der obere vom unteren Wert zuzüglich
    /// <see cref="MinSeparation"/> bis zum <see cref="Maximum"/>.
    /// </summary>
    internal (double gewuenscht, double begrenzt) Grenzen(bool oben)
    {
        if (!oben)
            return (Minimum, Math.Max(UpperValue - MinSeparation, Minimum));
        return (Math.Min(LowerValue + MinSeparation, Maximum), Maximum);
    }

    #endregion

    #region Zeiger, Griffe, Fokus

    /// <summary>
    /// Merkt sich, welcher Griff den Fokus erhielt. Erhält der Regler selbst
    /// den Fokus, gibt er ihn an den zuletzt benutzten Griff weiter.
    /// </summary>
    private void FokusGesehen(RoutedEventArgs e)
    {
        if (e.Source == _unten) _zuletztOben = false;
        else if (e.Source == _oben) _zuletztOben = true;
        else if (e.Source == this)
            (_zuletztOben ? _oben : _unten)?.Focus();
    }

    private void ZiehenBeginnt(ZiehArgs e)
    {
        if (e.Source is not { } quelle || (quelle != (object)_unten && quelle != (object)_oben)) return;
        e.Handled = true;
        _zuletztOben = quelle == (object)_oben;
        _startWert = _zuletztOben ? UpperValue : LowerValue;
    }

    private void Gezogen(ZiehArgs e)
    {
        if (_bahn is null || e.Source is not { } quelle
            || (quelle != (object)_unten && quelle != (object)_oben)) return;
        e.Handled = true;
        Setze(quelle == (object)_oben,
            _startWert + _bahn.WertFuerVerschiebung(e.DeltaX, e.DeltaY));
    }

    /// <summary>
    /// Ein Druck mit der linken Taste auf die Bahn springt zum Wert unter dem
    /// Zeiger und fängt den Zeiger. Es folgt der nähere Griff; bei gleicher
    /// Nähe der obere, wenn der Wert über ihm liegt oder zwischen beiden und
    /// er zuletzt benutzt wurde.
    /// </summary>
    private void AufBahn(PointerEventArgs e)
    {
        if (e.Handled || _bahn is null
            || e.GeaenderteTaste != ZeigerTasten.Links) return;
        var zeiger = _zeiger;
        if (zeiger is not null || !IstIn(e.Source as Visual, _bahn)) return;
        e.Handled = true;
        double wert = _bahn.WertBei(e.PositionIn(_bahn));
        double nahAnUnten = Math.Abs(wert - LowerValue);
        double nahAnOben = Math.Abs(wert - UpperValue);
        bool oben = nahAnUnten == nahAnOben
            ? wert > UpperValue || (wert >= LowerValue && _zuletztOben)
            : nahAnOben < nahAnUnten;
        Setze(oben, wert);
        (oben ? _oben : _unten)?.Focus();
        _zeigerOben = oben;
        if (CapturePointer(e.ZeigerId)) _zeiger = e.ZeigerId;
    }

    /// <summary>Zieht den gefangenen Griff mit dem Zeiger über die Bahn.</summary>
    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger is not { } z || z != e.ZeigerId || _bahn is null) return;
        e.Handled = true;
        Setze(_zeigerOben, _bahn.WertBei(e.PositionIn(_bahn)));
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger is not { } z || z != e.ZeigerId) return;
        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    private void FangVerloren(PointerEventArgs e)
    {
        if (_zeiger is { } z && z == e.ZeigerId) _zeiger = null;
    }
    #endregion

    #region Tastatur

    /// <summary>
    /// Tasten verstellen den Griff, der den Fokus hat: die Pfeile um
    /// <see cref="SmallChange"/>, Bild-auf/ab um <see cref="LargeChange"/>;
    /// Pos1 und Ende stellen ihn an den Anfang bzw. das Ende seines
    /// einstellbaren Bereichs. Ist das Einrasten an, springt der Wert
    /// mindestens um einen Teilstrich.
    /// </summary>
    private void Taste(KeyEventArgs e)
    {
        var taste = Schreibrichtung.Waagrecht(this, e.Key);
        if (e.Handled || e.Modifikatoren != ModifierKeys.None || e.Source is null) return;
        bool oben;
        if (e.Source == _oben) oben = true;
        else if (e.Source == _unten) oben = false;
        else return;
        double alt = oben ? UpperValue : LowerValue;
        double schritt;
        switch (taste)
        {
            case Key.Right: case Key.Up: schritt = SmallChange; break;
            case Key.Left: case Key.Down: schritt = -SmallChange; break;
            case Key.PageUp: schritt = LargeChange; break;
            case Key.PageDown: schritt = -LargeChange; break;
            case Key.End: case Key.Home:
                e.Handled = true;
                var (g, h) = Grenzen(oben);
                _zuletztOben = oben;
                if (oben) UpperValue = taste == Key.Home ? g : h;
                else LowerValue = taste == Key.Home ? g : h;
                return;
            default:
                return;
        }
        e.Handled = true;
        // Bei umgekehrter Richtung laufen die Pfeiltasten gegenläufig.
        if (IsDirectionReversed
            && taste is Key.Left or Key.Up or Key.Right or Key.Down)
            schritt = -schritt;
        double ziel = alt + schritt;
        if (IsSnapToTickEnabled && TickFrequency > 0d)
        {
            double eingerastet = Eingerastet(ziel);
            if (eingerastet == alt && schritt != 0d)
                eingerastet = Eingerastet(alt + Math.Sign(schritt) * TickFrequency);
            ziel = eingerastet;
        }
        _zuletztOben = oben;
        if (oben) UpperValue = Math.Clamp(ziel, Minimum, Maximum);
        else LowerValue = Math.Clamp(ziel, Minimum, Maximum);
    }
    #endregion

    #region Hilfen

    private static bool IstIn(Visual v, Visual vorfahr)
    {
        for (int i = 0; v is not null && i < MaxBaumTiefe; i++, v = v.VisualParent)
            if (v == vorfahr) return true;
        return false;
    }
    #endregion
}

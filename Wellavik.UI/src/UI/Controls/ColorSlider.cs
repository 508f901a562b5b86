/*
 * Lets the user set one channel of a color with a slider whose Value mirrors that channel, while
 * Color and HsvColor hold the full color in RGB and HSV form. Any of the three can be set from
 * outside. The change callbacks then update the other two under the _sync flag, so the assignments
 * they make do not feed back. ColorChanged is raised from the Color callback, and by then Color
 * and HsvColor already hold the new values. Farbbahn, the template part beneath the transparent
 * track, paints the channel's gradient from Enden and repaints whenever the color, channel or
 * forcing flags change.
 */
using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine einzelne Farbkomponente stufenlos wählen; die Bahn zeigt den Verlauf des Kanals.
/// </summary>
[DefaultEvent(nameof(ColorChanged))]
public class ColorSlider : Slider
{
    /// <summary>
    /// Defaults to Hue. Validation accepts only values whose byte form is 0 to 6, and each change
    /// resets the range and Value through KanalGeaendert.
    /// </summary>
    public static readonly WellavikProperty<ColorComponent> ColorComponentProperty =
        WellavikProperty.Register<ColorSlider, ColorComponent>(
            nameof(ColorComponent), new PropertyMetadata<ColorComponent>(Controls.ColorComponent.Hue)
            {
                Validierung = static w => (byte)w <= 6,
                Geaendert = static (o, _, _) => ((ColorSlider)o).KanalGeaendert(),
            });

    /// <summary>
    /// Starts as opaque white, and the HSV default (0, 0, 1) describes the same white in standard
    /// HSV terms.
    /// </summary>
    public static readonly WellavikProperty<Color> ColorProperty =
        WellavikProperty.Register<ColorSlider, Color>(
            nameof(Color), new PropertyMetadata<Color>(Color.FromRgb(255, 255, 255))
            {
                Geaendert = static (o, alt, neu) => ((ColorSlider)o).FarbeGeaendert(alt, neu),
            });

    /// <summary>
    /// Coercion passes every assigned value back through HsvColor.FromHsv with all four components,
    /// so stored values follow the same rules as values made by that factory.
    /// </summary>
    public static readonly WellavikProperty<HsvColor> HsvColorProperty =
        WellavikProperty.Register<ColorSlider, HsvColor>(
            nameof(HsvColor), new PropertyMetadata<HsvColor>(HsvColor.FromHsv(0, 0, 1))
            {
                Begrenzung = static (_, w) => HsvColor.FromHsv(w.H, w.S, w.V, w.A),
                Geaendert = static (o, _, neu) => ((ColorSlider)o).HsvGeaendert(neu),
            });

    /// <summary>
    /// Both forcing flags affect only how the band is painted. Changing them just repaints Farbbahn
    /// and leaves the color and Value as they are.
    /// </summary>
    public static readonly WellavikProperty<bool> IsAlphaMaxForcedProperty =
        WellavikProperty.Register<ColorSlider, bool>(
            nameof(IsAlphaMaxForced), new PropertyMetadata<bool>(true)
            {
                Geaendert = static (o, _, _) => ((ColorSlider)o)._bahnFarbe?.InvalidateVisual(),
            });

    /// <summary>
    /// Read by Farbbahn.Pinsel: with Hue selected and this flag set, the band shows the fixed hue
    /// gradient instead of one built from the current saturation and value.
    /// </summary>
    public static readonly WellavikProperty<bool> IsSaturationValueMaxForcedProperty =
        WellavikProperty.Register<ColorSlider, bool>(
            nameof(IsSaturationValueMaxForced), new PropertyMetadata<bool>(true)
            {
                Geaendert = static (o, _, _) => ((ColorSlider)o)._bahnFarbe?.InvalidateVisual(),
            });

    /// <summary>
    /// Sperrt das Zurückschreiben, solange Wert, Farbe und HSV abgeglichen werden.
    /// </summary>
    private bool _sync;

    /// <summary>
    /// Transparent repeat buttons keep the painted band visible through both halves of the track.
    /// </summary>
    private static readonly ControlTemplate Leer = ControlTemplate.Fuer<RepeatButton>(
        (w, _) => new Border { Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))});

    /// <summary>
    /// Draws the thumb as two rings: a 2-pixel white inner ring inside a 1-pixel translucent black
    /// outer ring. The fill is transparent, so the band shows in the middle.
    /// </summary>
    private static readonly ControlTemplate GriffRing = ControlTemplate.Fuer<Thumb>((w, k) =>
    {
        Border inne = new() { BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255)), Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))};
        // The radius is half the width, so the square thumb set up in Standard becomes a circle.
        // With the fallback thickness of 12 the thumb is 20 wide and the radius is 10.
        k.Binde(inne, Border.CornerRadiusProperty, static c => new CornerRadius(c.Bounds.Width / 2),
            null, FrameworkElement.WidthProperty);
        Border aussen = new()
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            Child = inne,
        };
        k.Binde(aussen, Border.CornerRadiusProperty, static c => new CornerRadius(c.Bounds.Width / 2),
            null, FrameworkElement.WidthProperty);
        return aussen;
    });

    /// <summary>
    /// _args is reused for each ColorChanged raised at top level, and _meldet marks that a
    /// ColorChanged handler is running.
    /// </summary>
    private ColorChangedEventArgs? _args;
    private bool _meldet;

    /// <summary>
    /// Builds the track from the base Slider parts and stacks it in a Grid over the Farbbahn, which
    /// comes first among the children and so is drawn underneath.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ColorSlider>((_, k) =>
    {
        var schieberegler = (ColorSlider)k.Besitzer;
        var bahn = Slider.Bahn(k);
        bahn.DecreaseRepeatButton.Template = Leer;
        bahn.IncreaseRepeatButton.Template = Leer;
        var griff = bahn.Thumb;
        griff.Template = GriffRing;
        // Thumb width and height both use the band thickness resource plus 8, with 12 as the
        // fallback, so the thumb stays square and 8 larger than the band is thick.
        k.Binde(griff, FrameworkElement.WidthProperty, static c => c.FindResource<double>(ThemeMasse.FarbreglerHoehe, 12) + 8);
        k.Binde(griff, FrameworkElement.HeightProperty, static c => c.FindResource<double>(ThemeMasse.FarbreglerHoehe, 12) + 8);
        var farbbahn = k.Teil<Farbbahn>("PART_Farbbahn", new Farbbahn(schieberegler));
        return new Grid { Children = { farbbahn, bahn } };
    });

    private Farbbahn? _bahnFarbe;

    public ColorSlider()
    {
        Automation.Rolle = AutomationRolle.Schieberegler;
        // Sets Minimum, Maximum and Value for the default Hue channel, since no ColorComponent has
        // been assigned yet.
        KanalGeaendert();
    }

    public ColorComponent ColorComponent
    {
        get => GetValue(ColorComponentProperty);
        set => SetValue(ColorComponentProperty, value);
    }

    public Color Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public HsvColor HsvColor
    {
        get => GetValue(HsvColorProperty);
        set => SetValue(HsvColorProperty, value);
    }

    public bool IsAlphaMaxForced
    {
        get => GetValue(IsAlphaMaxForcedProperty);
        set => SetValue(IsAlphaMaxForcedProperty, value);
    }

    public bool IsSaturationValueMaxForced
    {
        get => GetValue(IsSaturationValueMaxForcedProperty);
        set => SetValue(IsSaturationValueMaxForcedProperty, value);
    }

    public event System.EventHandler<ColorChangedEventArgs>? ColorChanged;

    protected override ControlTemplate? StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer()
        => new ColorSliderAutomationPeer(this);

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // _bahnFarbe can stay null here, which is why every repaint goes through a
        // null-conditional call.
        _bahnFarbe = GetTemplateChild<Farbbahn>("PART_Farbbahn", false);
    }

    /// <summary>
    /// Der gewählte Kanal ist neu: Bereich und Wert werden neu gesetzt.
    /// </summary>
    private void KanalGeaendert()
    {
        // Minimum and Maximum are set before Value, so Value is placed within the new channel's
        // range. _sync keeps OnValueChanged from turning these Value changes into color changes.
        var (von, bis) = Farbrechnung.Bereich(ColorComponent);
        _sync = true;
        try
        {
            Minimum = von;
            Maximum = bis;
            SmallChange = 1;
            LargeChange = 10;
            Value = Farbrechnung.Lies(Color, HsvColor, ColorComponent);
        }
        finally
        {
            _sync = false;
        }

        // Repainted even when Value is unchanged, because a new channel means a different
        // gradient.
        _bahnFarbe?.InvalidateVisual();
    }

    protected override void OnValueChanged(double alt, double neu)
    {
        base.OnValueChanged(alt, neu);
        // Value changes made by the callbacks themselves stop here, and only changes to Value from
        // elsewhere rewrite the color.
        if (_sync)
        {
            return;
        }

        // Setze returns the RGB and HSV colors with the selected channel replaced by neu. HsvColor
        // is assigned first, so when Color's callback raises ColorChanged, handlers already see
        // the matching HsvColor. With _sync set, neither callback recomputes the other form.
        var (farbe, hsv) = Farbrechnung.Setze(Color, HsvColor, ColorComponent, neu);
        _sync = true;
        try
        {
            HsvColor = hsv;
            Color = farbe;
        }
        finally
        {
            _sync = false;
        }
    }

    private void FarbeGeaendert(Color alt, Color neu)
    {
        // Only an outside assignment to Color reaches this block. It derives HsvColor from the new
        // color and the current HsvColor through Farbrechnung.Mitgenommen, then reads Value back.
        // Under _sync, Color came from Value or HsvColor, which already hold the new state.
        if (!_sync)
        {
            _sync = true;
            try
            {
                HsvColor = Farbrechnung.Mitgenommen(neu, HsvColor);
                Value = Farbrechnung.Lies(neu, HsvColor, ColorComponent);
            }
            finally
            {
                _sync = false;
            }
        }

        // The repaint and ColorChanged happen on every path, including changes that began at Value
        // or HsvColor.
        _bahnFarbe?.InvalidateVisual();

        // Top-level raises reuse one cached args object. A raise from inside a ColorChanged
        // handler gets a fresh one, so the outer handler's OldColor and NewColor are not
        // overwritten. _meldet is restored afterwards, also when a handler throws.
        var arg = _meldet ? new ColorChangedEventArgs() : _args ??= new ColorChangedEventArgs();
        arg.OldColor = alt;
        arg.NewColor = neu;
        var war = _meldet;
        _meldet = true;
        try
        {
            ColorChanged?.Invoke(this, arg);
        }
        finally
        {
            _meldet = war;
        }
    }

    private void HsvGeaendert(HsvColor neu)
    {
        // Repainted before the _sync check, because an HsvColor change can alter the band even
        // when it came from the slider itself.
        _bahnFarbe?.InvalidateVisual();
        if (_sync)
        {
            return;
        }

        _sync = true;
        try
        {
            // Assigning Color raises ColorChanged through FarbeGeaendert, which skips its own sync
            // step here. Value is updated after the event, so handlers may still see the previous
            // Value.
            Color = neu.ToColor();
            Value = Farbrechnung.Lies(Color, neu, ColorComponent);
        }
        finally
        {
            _sync = false;
        }
    }

    /// <summary>
    /// Gives the colors at both ends of the channel's range, which Farbbahn uses as gradient ends
    /// and cache key. When IsAlphaMaxForced is set and the channel is not Alpha, both ends are made
    /// fully opaque, so a half-transparent color still shows its Red band at full opacity.
    /// </summary>
    internal (Color von, Color bis) Enden()
    {
        var farbe = Color;
        var hsv = HsvColor;
        if (IsAlphaMaxForced && ColorComponent != ColorComponent.Alpha)
        {
            farbe = farbe with { A = 255 };
            hsv.A = 1;
        }

        var (von, bis) = Farbrechnung.Bereich(ColorComponent);
        return (Farbrechnung.Setze(farbe, hsv, ColorComponent, von).Item1,
                Farbrechnung.Setze(farbe, hsv, ColorComponent, bis).Item1);
    }

    /// <summary>
    /// Der Wert als Text, mit Einheit je Kanal.
    /// </summary>
    internal string Wertetext()
    {
        // Invariant culture keeps the number format the same in every locale, and only the labels
        // come from Standardtexte.
        var c = CultureInfo.InvariantCulture;
        var wert = Farbrechnung.Lies(Color, HsvColor, ColorComponent);
        // Hue is shown in degrees and Saturation and Value as percent, each rounded to whole
        // numbers. Alpha becomes a percent of 255, so 128 gives about 50.2 and shows as 50 %. Red,
        // Green and the default arm, which covers Blue, print the value with no decimals.
        return ColorComponent switch
        {
            Controls.ColorComponent.Hue => string.Create(c, $"{Standardtexte.Text(Standardtext.Farbton)} {Math.Round(wert):0}°"),
            Controls.ColorComponent.Saturation => string.Create(c, $"{Standardtexte.Text(Standardtext.Saettigung)} {Math.Round(wert):0} %"),
            Controls.ColorComponent.Value => string.Create(c, $"{Standardtexte.Text(Standardtext.Helligkeit)} {Math.Round(wert):0} %"),
            Controls.ColorComponent.Alpha => string.Create(c, $"{Standardtexte.Text(Standardtext.Deckkraft)} {Math.Round(wert / 255 * 100):0} %"),
            Controls.ColorComponent.Red => string.Create(c, $"{Standardtexte.Text(Standardtext.Rot)} {wert:0}"),
            Controls.ColorComponent.Green => string.Create(c, $"{Standardtexte.Text(Standardtext.Gruen)} {wert:0}"),
            _ => string.Create(c, $"{Standardtexte.Text(Standardtext.Blau)} {wert:0}"),
        };
    }
}

/// <summary>
/// Das Bild der Bahn: der Verlauf des Kanals, beim Alphakanal auf einem Schachbrett.
/// </summary>
internal sealed class Farbbahn(ColorSlider regler) : FrameworkElement
{
    /// <summary>
    /// Edge length of one checkerboard cell, passed to Farbvorrat.Schachbrett.
    /// </summary>
    private const double Feld = 4;

    /// <summary>
    /// The gradient is reused while _schluessel (end colors, band size, orientation) stays the
    /// same, and the checkerboard and border pen are cached in the same way.
    /// </summary>
    private LinearGradientBrush? _pinsel;
    private (Color von, Color bis, double breite, double hoehe, bool senkrecht) _schluessel;
    private PathGeometry? _schachbrett;
    private (double breite, double hoehe) _brettGroesse;
    private Pen? _randPen;

    /// <summary>
    /// Never reports a hit, so the band takes no pointer input itself.
    /// </summary>
    protected override bool HitTestCore(Point lokal) => false;

    private Rect Band()
    {
        // Thickness comes from the same resource as the thumb, clamped to 1–200. The band is
        // centered across the control and cut to its size. In a horizontal slider 20 high, a
        // thickness of 12 puts the band at y = 4 and makes it 12 high. In one 8 high, it starts at
        // 0 and is 8 high.
        var dicke = Math.Clamp(regler.FindResource<double>(ThemeMasse.FarbreglerHoehe, 12), 1, 200);
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        return regler.Orientation == Orientation.Vertical
            ? new Rect(Math.Max(0, (breite - dicke) / 2), 0, Math.Min(dicke, breite), hoehe)
            : new Rect(0, Math.Max(0, (hoehe - dicke) / 2), breite, Math.Min(dicke, hoehe));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        var band = Band();
        // Nothing is drawn while the band has no area.
        if (band.Width <= 0 || band.Height <= 0)
        {
            return;
        }

        var ecke = regler.FindResource(ThemeMasse.FarbreglerRadius, default(CornerRadius));
        // The corner radius is at most half the band's shorter side, so a TopLeft of 10 on a
        // 12-high band becomes 6. Only TopLeft is used for all four corners.
        var radius = Math.Min(ecke.TopLeft, Math.Min(band.Width, band.Height) / 2);
        var senkrecht = regler.Orientation == Orientation.Vertical;

        // Unter dem Kanal A ein Schachbrett, auf dem der Verlauf hängt.
        if (regler.ColorComponent == ColorComponent.Alpha)
        {
            // The checkerboard is drawn only for the Alpha channel and only with the brushes the
            // theme provides, and it shows through wherever the gradient above is transparent.
            if (regler.FindResource<Brush>(ThemeFarben.Schachbrett1, null) is { } grau)
            {
                dc.DrawRoundedRectangle(grau, null, band, radius, radius);
            }

            if (regler.FindResource<Brush>(ThemeFarben.Schachbrett2, null) is { } schwarz)
            {
                dc.PushClip(band);
                dc.DrawGeometry(schwarz, null, Schachbrett(band));
                dc.Pop();
            }
        }

        // The gradient is always drawn, over the checkerboard when there is one.
        dc.DrawRoundedRectangle(Pinsel(band, senkrecht), null, band, radius, radius);

        if (regler.FindResource<Brush>(ThemeFarben.FarbflaecheRand, null) is { } rand)
        {
            // The pen is rebuilt only when the theme brush differs from the one it was made with.
            // When the resource is missing, a pen built earlier is still drawn.
            if (_randPen?.Brush != rand)
            {
                _randPen = new Pen(rand, 1, PenLineJoin.Miter, PenLineCap.Flat, 10, null, 0);
            }
        }

        if (_randPen is not null)
        {
            dc.DrawRoundedRectangle(null, _randPen, band, radius, radius);
        }
    }

    private LinearGradientBrush Pinsel(Rect band, bool senkrecht)
    {
        // With Hue selected and saturation and value forced, the band uses the fixed hue gradient
        // from Farbvorrat. Its constant red end colors make the cache key depend only on band size
        // and orientation.
        var sonderverlauf = regler.ColorComponent == ColorComponent.Hue && regler.IsSaturationValueMaxForced;
        Color von, bis;
        if (sonderverlauf)
        {
            von = Color.FromRgb(255, 0, 0);
            bis = von;
        }
        else
        {
            (von, bis) = regler.Enden();
        }

        // A new brush is built only when some part of the key changes, so repeated renders with
        // the same colors and size allocate nothing.
        var schluessel = (von, bis, band.Width, band.Height, senkrecht);
        if (_pinsel is not null && schluessel == _schluessel)
        {
            return _pinsel;
        }

        _schluessel = schluessel;

        // Senkrecht von unten nach oben, sonst von links nach rechts.
        var von2 = senkrecht ? new Point(band.X, band.Bottom) : new Point(band.X, band.Y);
        var bis2 = senkrecht ? new Point(band.X, band.Y) : new Point(band.Right, band.Y);

        if (sonderverlauf)
        {
            ReadOnlySpan<GradientStop> farben = Farbvorrat.FarbtonVerlauf.Stops;
            _pinsel = new LinearGradientBrush(von2, bis2, farben);
        }
        else if (regler.ColorComponent == ColorComponent.Hue)
        {
            // The unforced hue gradient has seven stops at steps of 1/6 with hues 0, 60, …, 300
            // and 0 again at the end, all at the current saturation and value, so it runs from red
            // back to red.
            var hsv = regler.HsvColor;
            Span<GradientStop> stufen = stackalloc GradientStop[7];
            for (var i = 0; i < 7; i++)
            {
                stufen[i] = new GradientStop(i / 6d,
                    HsvColor.FromHsv(i * 60 % 360, hsv.S, hsv.V).ToColor());
            }

            _pinsel = new LinearGradientBrush(von2, bis2, stufen);
        }
        else
        {
            // Every other channel gets a plain two-stop gradient between the end colors from
            // Enden.
            _pinsel = new LinearGradientBrush(von2, bis2, [new GradientStop(0, von), new GradientStop(1, bis)]);
        }

        return _pinsel;
    }

    private PathGeometry Schachbrett(Rect band)
    {
        // The checkerboard geometry is cached by band width and height only.
        if (_schachbrett is not null && _brettGroesse == (band.Width, band.Height))
        {
            return _schachbrett;
        }

        _brettGroesse = (band.Width, band.Height);
        return _schachbrett = Farbvorrat.Schachbrett(band, Feld);
    }
}

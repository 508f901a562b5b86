/*
 * Draws a small badge in one of three forms, chosen by Icon and Value: a bare dot, a path icon or
 * a capped number, coloured by severity. Every property change goes to Geaendert, which asks for a
 * new measure and rebuilds the automation name. The shared template binds its parts to Anzeige and
 * IstPunkt, so they switch between the three forms, and MeasureOverride fixes the outer size for
 * each form. Colours come from theme resources looked up on the control, with built-in brushes
 * when a key is not found.
 */
using System;
using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Kleine Statusanzeige mit Zahl, Pfad oder Punkt als dezenter Farbtupfer in der
/// Ecke eines Elements.
/// </summary>
[Markup.AblageVorgabe("Value=\"3\"")]
public class InfoBadge : Control {
    /// <summary>
    /// Durchmesser des reinen Punkts ohne Symbol.
    /// </summary>
    public const double Punktgroesse = 8;

    /// <summary>
    /// Hoehe der Zahl- und der Pfadanzeige.
    /// </summary>
    public const double Zahlhoehe = 16;

    /// <summary>
    /// Wert. Unter null ohne Symbol ist der reine Punkt, ab null die Zahl, die ueber
    /// <see cref="MaxValue"/> mit einem <c>+</c> abgesetzt wird: gekappt wird die
    /// Anzeige, nicht die gehaltene Zahl.
    /// </summary>
    public static readonly WellavikProperty<int> ValueProperty =
        WellavikProperty.Register<InfoBadge, int>(nameof(Value),
            new PropertyMetadata<int>(-1)
            {
                Geaendert = (o, _, _) => ((InfoBadge)o).Geaendert(),
            });

    /// <summary>
    /// Must be at least 1. Only Anzeige reads it: with MaxValue 99, Value 99 shows "99" and Value
    /// 100 shows "99+".
    /// </summary>
    public static readonly WellavikProperty<int> MaxValueProperty =
        WellavikProperty.Register<InfoBadge, int>(nameof(MaxValue),
            new PropertyMetadata<int>(99)
            {
                Validierung = w => w >= 1,
                Geaendert = (o, _, _) => ((InfoBadge)o).Geaendert(),
            });

    public static readonly WellavikProperty<PathGeometry?> IconProperty =
        WellavikProperty.Register<InfoBadge, PathGeometry?>(nameof(Icon),
            new PropertyMetadata<PathGeometry?>(null)
            {
                Geaendert = (o, _, _) => ((InfoBadge)o).Geaendert(),
            });

    /// <summary>
    /// Validation admits only underlying values 0 to 4. The default Attention has no arm of its own
    /// in the switches below, so it falls to their default arms: the accent brush and the Hinweis
    /// text.
    /// </summary>
    public static readonly WellavikProperty<InfoBadgeSeverity> SeverityProperty =
        WellavikProperty.Register<InfoBadge, InfoBadgeSeverity>(nameof(Severity),
            new PropertyMetadata<InfoBadgeSeverity>(InfoBadgeSeverity.Attention)
            {
                Validierung = s => (int)s is >= 0 and <= 4,
                Geaendert = (o, _, _) => ((InfoBadge)o).Geaendert(),
            });

    /// <summary>
    /// Makes centred the default horizontal and vertical alignment for every InfoBadge.
    /// </summary>
    static InfoBadge() {
        HorizontalAlignmentProperty.OverrideMetadata(typeof(InfoBadge), HorizontalAlignment.Center);
        VerticalAlignmentProperty.OverrideMetadata(typeof(InfoBadge), VerticalAlignment.Center);
    }

    /// <summary>
    /// Runs Geaendert once, so the automation name matches the default state. That state is Value
    /// -1 with no icon, which is the dot, and so it gets the Hinweis text of the default Attention
    /// severity.
    /// </summary>
    public InfoBadge() {
        Automation.Rolle = AutomationRolle.Text;
        Geaendert();
    }

    public int Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int MaxValue { get => GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
    public PathGeometry? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public InfoBadgeSeverity Severity { get => GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }

    /// <summary>Die Anzeige: leer fuer den reinen Punkt und das Symbol, sonst Zahl mit
    /// <see cref="MaxValue"/>+.</summary>
    public string Anzeige =>
        Icon is null && Value >= 0
            ? (Value <= MaxValue
                ? Value.ToString(CultureInfo.InvariantCulture)
                : MaxValue.ToString(CultureInfo.InvariantCulture) + "+")
            : "";

    /// <summary>
    /// True only for the bare dot. An icon takes precedence over any Value, so a badge with an icon
    /// never shows a number or the dot.
    /// </summary>
    private bool IstPunkt => Icon is null && Value < 0;

    /// <summary>
    /// Every property callback ends here, so size and automation name are refreshed together.
    /// </summary>
    private void Geaendert() {
        InvalidateMeasure();
        var anzeige = Anzeige;
        // Automation clients get the shown number when there is one. The dot and the icon show no
        // text, so they are named by severity instead; for example, Critical gives the Fehler
        // text.
        Automation.Name = string.IsNullOrEmpty(anzeige)
            ? Standardtexte.Text(Severity switch
                {
                    InfoBadgeSeverity.Informational => Standardtext.Information,
                    InfoBadgeSeverity.Success => Standardtext.Erfolg,
                    InfoBadgeSeverity.Caution => Standardtext.Warnung,
                    InfoBadgeSeverity.Critical => Standardtext.Fehler,
                    _ => Standardtext.Hinweis,
                })
            : anzeige;
    }

    /// <summary>
    /// Fallback brushes, used only when the theme resource lookup returns null. They are static and
    /// shared by all badges.
    /// </summary>
    private static readonly SolidColorBrush Weiss = new(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush Gruen = new(Color.FromRgb(15, 123, 15));
    private static readonly SolidColorBrush Ocker = new(Color.FromRgb(157, 93, 0));
    private static readonly SolidColorBrush Rot = new(Color.FromRgb(196, 43, 28));
    private static readonly SolidColorBrush Grau = new(Color.FromRgb(96, 96, 96));
    private static readonly SolidColorBrush Blau = new(Color.FromRgb(0, 95, 184));

    /// <summary>
    /// One template builds every badge's tree: a Border whose background and corner radius follow
    /// the badge. It holds a Grid that stacks the number text and the icon in the same cell, and at
    /// most one of them carries content.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<InfoBadge>((_, k) => {
        var zahl = new TextBlock {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        zahl.SetValue(TextElement.FontSizeProperty, 11d);
        zahl.SetValue(TextElement.FontWeightProperty, 600);
        // Re-evaluated when Value, MaxValue or Icon changes, the three inputs of Anzeige. With an
        // icon the text is empty, so the symbol alone fills the cell.
        k.Binde(zahl, TextBlock.TextProperty, c => ((InfoBadge)c).Anzeige, null, ValueProperty, MaxValueProperty, IconProperty);
        var symbol = new PathIcon {
            Width = 10, Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        k.Binde(symbol, PathIcon.DataProperty, IconProperty);
        // Collapsed when there is no icon, so it adds nothing to the measured width of a number
        // badge.
        k.Binde(symbol, Visual.VisibilityProperty,
            c => ((InfoBadge)c).Icon is null ? Visibility.Collapsed : Visibility.Visible, null, IconProperty);

        var fuellung = new Grid();
        fuellung.Children.Add(zahl);
        fuellung.Children.Add(symbol);
        k.Binde(fuellung, TextElement.ForegroundProperty,
            c => c.FindResource<Brush>(ThemeFarben.TextAufAkzent) ?? Weiss);
        // For the dot the whole content collapses, leaving only the coloured border background at
        // the fixed dot size.
        k.Binde(fuellung, Visual.VisibilityProperty,
            c => ((InfoBadge)c).IstPunkt ? Visibility.Collapsed : Visibility.Visible, null, ValueProperty, IconProperty);

        var plakette = new Border {
            Child = fuellung, Padding = new Thickness(4, 0, 4, 0)
        };
        // Re-evaluated only on Severity changes; Farbe picks the brush.
        k.Binde(plakette, Border.BackgroundProperty, c => Farbe(c, ((InfoBadge)c).Severity), null, SeverityProperty);
        // The radius is half the height in both forms. A radius of 4 on the 8-unit dot makes a
        // circle, and a radius of 8 on the 16-unit number gives round ends to a wider pill.
        k.Binde(plakette, Border.CornerRadiusProperty,
            c => new CornerRadius(((InfoBadge)c).IstPunkt ? 4 : 8), null, ValueProperty, IconProperty);
        return plakette;
    });

    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>
    /// The base measure runs first so the template is measured. Its result matters only for a
    /// number, whose width follows the text but never drops below Zahlhoehe.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar) {
        var gemessen = base.MeasureOverride(verfuegbar);
        if (IstPunkt) return new Size(Punktgroesse, Punktgroesse);
        // For example, "3" stays 16 by 16, a round badge, while "99+" plus 4 units of padding on
        // each side comes out wider. Icon badges are always 16 square.
        return new Size(Icon is null ? Math.Max(Zahlhoehe, gemessen.Width) : Zahlhoehe, Zahlhoehe);
    }

    /// <summary>
    /// Maps severity to a theme brush, falling back to the fixed colour when the theme lacks the
    /// key. Informational uses the secondary text colour, so it is the grey badge.
    /// </summary>
    private static Brush Farbe(Control c, InfoBadgeSeverity stufe) => stufe switch {
        InfoBadgeSeverity.Informational => c.FindResource<Brush>(ThemeFarben.TextSekundaer) ?? Grau,
        InfoBadgeSeverity.Success => c.FindResource<Brush>(ThemeFarben.Erfolg) ?? Gruen,
        InfoBadgeSeverity.Caution => c.FindResource<Brush>(ThemeFarben.Warnung) ?? Ocker,
        InfoBadgeSeverity.Critical => c.FindResource<Brush>(ThemeFarben.Kritisch) ?? Rot,
        _ => c.FindResource<Brush>(ThemeFarben.Akzent) ?? Blau,
    };
}

using System;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Schalter <c>&lt;ToggleSwitch/&gt;</c> — ist er an, zeigt die Pille die Schriftfarbe mit dem weißen
/// Knopf rechts; ist er aus, den Hintergrund (sonst Grau) mit dem Knopf links. Der Knopf gleitet
/// zwischen beiden Stellungen; gedrückt wird er größer. Neben der Pille steht die Beschriftung des
/// jeweiligen Zustands.
/// </summary>
public class ToggleSwitch : ToggleButton
{
    public const double PillenBreite = 40d;
    public const double PillenHoehe = 20d;
    public const double Knopf = 12d;
    public const double KnopfGedrueckt = 14d;

    public ToggleSwitch()
    {
        Automation.Rolle = AutomationRolle.Schalter;
    }

    public static readonly WellavikProperty<object?> OnContentProperty =
        WellavikProperty.Register<ToggleSwitch, object?>("OnContent", null);

    public static readonly WellavikProperty<object?> OffContentProperty =
        WellavikProperty.Register<ToggleSwitch, object?>("OffContent", null);

    /// <summary>Die Beschriftung, während der Schalter an ist (fehlt sie, gilt [Content]).</summary>
    public object? OnContent
    {
        get => GetValue(OnContentProperty);
        set => SetValue(OnContentProperty, value);
    }

    /// <summary>Die Beschriftung, während der Schalter aus ist (fehlt sie, gilt [Content]).</summary>
    public object? OffContent
    {
        get => GetValue(OffContentProperty);
        set => SetValue(OffContentProperty, value);
    }

    /// <summary>Der Zustand als <c>bool</c> — [ToggleButton.IsChecked] selbst.</summary>
    public bool IsOn
    {
        get => IsChecked == true;
        set => IsChecked = value;
    }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override void OnToggle() => IsChecked = !(IsChecked == true);

    /// <summary>Die Knopfstellung: rechts in der Pille, wenn an; links, wenn aus.</summary>
    public static Thickness KnopfRand(ToggleSwitch s)
    {
        return new Thickness(s.IsChecked == true ? 24d : 4d, 0d, 0d, 0d);
    }

    /// <summary>Der Durchmesser des Knopfes, gedrückt größer.</summary>
    private static double Durchmesser(Control c)
    {
        return c is ButtonBase { IsPressed: true } ? KnopfGedrueckt : Knopf;
    }

    /// <summary>Ob ein <see cref="ToggleButton"/> eingeschaltet ist.</summary>
    private static bool An(Control c)
    {
        return c is ToggleButton { IsChecked: true };
    }

    /// <summary>Die Beschriftung des Zustands; fehlt sie, gilt <c>Content</c>.</summary>
    private static object? Beschriftung(ToggleSwitch s)
    {
        return (s.IsChecked == true ? s.OnContent : s.OffContent) ?? s.Content;
    }

    /// <summary>Die Dauer, in der der Knopf von einer Stellung zur anderen gleitet.</summary>
    public static readonly TimeSpan Gleitzeit = TimeSpan.FromMilliseconds(167);

    /// <summary>Der Übergang der Knopfstellung ([ToggleSwitch.Gleitzeit]).</summary>
    private static readonly Uebergang<Thickness> Gleiten =
        new(Gleitzeit, Interpolationen.Rand, Beschleunigungen.Ausrollen);

    private static readonly SolidColorBrush Grau = new(Color.FromArgb(0x9e, 0x60, 0x60, 0x60));

    /// <summary>Die Eigenschaften, von denen die Farben der Vorlage abhängen.</summary>
    private static readonly WellavikProperty[] Zustaende =
    [
        IsCheckedProperty, IsEnabledProperty, TextElement.ForegroundProperty, BackgroundProperty
    ];

    /// <summary>Die Standardvorlage: Pille mit Knopf, daneben die Beschriftung.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ToggleSwitch>(
        (_, k) =>
        {
            Border pille = k.Teil("PART_Pille", new Border { Width = PillenBreite, Height = PillenHoehe, CornerRadius = new CornerRadius(PillenHoehe / 2d), BorderThickness = new Thickness(1d), VerticalAlignment = VerticalAlignment.Center });
            k.Binde(pille, Border.BackgroundProperty, c => An(c) ? TextElement.WirksamerVordergrund(c) : null,
                null, Zustaende);
            k.Binde(pille, Border.BorderBrushProperty,
                c => An(c) ? null : c.Background ?? Grau,
                null, Zustaende);
            Border knopf = k.Teil("PART_Knopf", new Border { Width = Knopf, Height = Knopf, CornerRadius = new CornerRadius(Knopf / 2d), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            k.Binde(knopf, FrameworkElement.WidthProperty, c => Durchmesser(c), null, [ButtonBase.IsPressedProperty]);
            k.Binde(knopf, FrameworkElement.HeightProperty, c => Durchmesser(c), null, [ButtonBase.IsPressedProperty]);
            k.Binde(knopf, Border.CornerRadiusProperty, c => new CornerRadius(Durchmesser(c) / 2d),
                null, [ButtonBase.IsPressedProperty]);
            k.Binde(knopf, FrameworkElement.MarginProperty, c => KnopfRand((ToggleSwitch)c), Gleiten, [ToggleButton.IsCheckedProperty]);
            k.Binde(knopf, Border.BackgroundProperty, c => An(c) ? Weiss : c.Background ?? Grau,
                null, Zustaende);
            Grid layout = new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { pille, knopf } };
            ContentPresenter darstellung = k.Teil<ContentPresenter>("PART_Inhalt", new ContentPresenter { Margin = new Thickness(12d, 0d, 0d, 0d), VerticalAlignment = VerticalAlignment.Center });
            k.Binde(darstellung, ContentPresenter.ContentProperty, c => Beschriftung((ToggleSwitch)c),
                null, [IsCheckedProperty, OnContentProperty, OffContentProperty, ContentControl.ContentProperty]);
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { layout, darstellung } };
        });

    private static readonly SolidColorBrush Weiss = new(Color.FromRgb(0xff, 0xff, 0xff));
}

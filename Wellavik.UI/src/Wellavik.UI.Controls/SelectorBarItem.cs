namespace Wellavik.UI.Controls;

using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

/// <summary>
/// Eine Registerkarte einer <see cref="SelectorBar"/>: Symbol und Text. Ein Klick wählt sie; gewählt ist höchstens
/// eine Karte der Leiste.
/// </summary>
public class SelectorBarItem : ButtonBase
{
    public static readonly WellavikProperty<string> TextProperty =
        WellavikProperty.Register<SelectorBarItem, string>(nameof(Text), new PropertyMetadata<string>(""));

    public static readonly WellavikProperty<PathGeometry?> IconProperty =
        WellavikProperty.Register<SelectorBarItem, PathGeometry?>(nameof(Icon));

    public static readonly WellavikProperty<bool> IsSelectedProperty =
        WellavikProperty.Register<SelectorBarItem, bool>(nameof(IsSelected), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, neu) => ((SelectorBarItem)o).AuswahlGeaendert(neu)
        });

    /// <summary>Symbol, Text und darunter ein Strich in der Akzentfarbe, solange die Karte gewählt ist.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SelectorBarItem>((karte, k) =>
    {
        var symbol = new Shapes.Path { Width = 16, Height = 16, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 6, 0) };
        k.Binde(symbol, Shapes.Path.DataProperty, c => ((SelectorBarItem)c).Icon, null, IconProperty);
        k.Binde(symbol, Shapes.Shape.FillProperty, c => c.WirksamerVordergrund(), null, TextElement.ForegroundProperty);
        k.Binde(symbol, VisibilityProperty, c => ((SelectorBarItem)c).Icon is null ? Visibility.Collapsed : Visibility.Visible, null, IconProperty);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        k.Binde(text, TextBlock.TextProperty, TextProperty);
        var strich = new Border { Height = 2, Margin = new Thickness(0, 4, 0, 0) };
        k.Binde(strich, Border.BackgroundProperty,
            c => ((SelectorBarItem)c).IsSelected ? c.FindResource<Brush>(ThemeFarben.Akzent) : null, null, IsSelectedProperty);
        DockPanel.SetDock(strich, Dock.Bottom);
        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Children = { symbol, text } };
        var rahmen = new Border { Padding = new Thickness(12, 6, 12, 4), Child = new DockPanel { Children = { strich, zeile } } };
        k.Binde(rahmen, Border.BackgroundProperty, BackgroundProperty);
        return rahmen;
    });

    public SelectorBarItem()
    {
        Automation.Rolle = AutomationRolle.Registerkarte;
    }

    /// <summary>Die Beschriftung der Karte.</summary>
    public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    /// <summary>Das Symbol vor dem Text; ohne Symbol steht nur der Text.</summary>
    public PathGeometry? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>Ob die Karte gewählt ist; wählen hebt die Wahl der übrigen Karten derselben Leiste auf.</summary>
    public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

    /// <summary>Die Leiste, in der die Karte steht.</summary>
    internal SelectorBar? Besitzer { get; set; }

    protected override ControlTemplate StandardVorlage => Standard;

    protected override void OnClick()
    {
        IsSelected = true;
        base.OnClick();
    }

    private void AuswahlGeaendert(bool gewaehlt)
    {
        if (gewaehlt)
            Besitzer?.Waehle(this);
        else if (Besitzer is { } leiste && ReferenceEquals(leiste.SelectedItem, this))
            leiste.Waehle(null);
    }
}

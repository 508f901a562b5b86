using Wellavik.UI.Automation;
using Wellavik.UI.Lizenzierung;

namespace Wellavik.UI.Controls;

/// <summary>Seite mit Ausklapp-Feld: <see cref="Flyout"/> ist die <i>Klappkarte</i>, <see cref="Detail"/> die Hauptseite.
/// Bei genug Breite (<see cref="FlyoutLayoutBehavior"/>, Vorgabe ab <see cref="BreitAb"/>) liegen beide nebeneinander,
/// sonst legt sich die Karte über die Hauptseite und öffnet sich mit <see cref="IsPresented"/>.</summary>
public class FlyoutPage : Control
{
    /// <summary>Ab dieser Breite gilt <see cref="FlyoutLayoutBehavior.Default"/> als breit.</summary>
    public const double BreitAb = 720;

    /// <summary>
    /// Setting the card only hands it to the splitter's pane. Whether it shows is decided by
    /// IsPresented and by the layout chosen during measuring.
    /// </summary>
    public static readonly WellavikProperty<ContentPage?> FlyoutProperty =
        WellavikProperty.Register<FlyoutPage, ContentPage?>(nameof(Flyout), new PropertyMetadata<ContentPage?>(null)
        {
            Geaendert = (o, _, neu) => ((FlyoutPage)o!)._teiler.Pane = neu
        });

    public static readonly WellavikProperty<UIElement?> DetailProperty =
        WellavikProperty.Register<FlyoutPage, UIElement?>(nameof(Detail), new PropertyMetadata<UIElement?>(null)
        {
            Geaendert = (o, _, neu) => ((FlyoutPage)o!)._teiler.Content = neu
        });

    public static readonly WellavikProperty<bool> IsPresentedProperty =
        WellavikProperty.Register<FlyoutPage, bool>(nameof(IsPresented), new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, neu) => ((FlyoutPage)o!).Gezeigt(neu)
        });

    public static readonly WellavikProperty<FlyoutLayoutBehavior> FlyoutLayoutBehaviorProperty =
        WellavikProperty.Register<FlyoutPage, FlyoutLayoutBehavior>(nameof(FlyoutLayoutBehavior),
            new PropertyMetadata<FlyoutLayoutBehavior>(FlyoutLayoutBehavior.Default)
            {
                Validierung = b => b is >= FlyoutLayoutBehavior.Default and <= FlyoutLayoutBehavior.Split,
                Geaendert = (o, _, _) => ((UIElement)o!).InvalidateMeasure()
            });

    /// <summary>Der Teiler aus Klappkarte und Hauptseite.</summary>
    private readonly SplitView _teiler;

    public FlyoutPage()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        Focusable = false;
        using (Lizenzwaechter.Innen())
        {
            // 280 is the width of the open card.
            _teiler = new SplitView { OpenPaneLength = 280 };
            _teiler.PaneOpened += (_, _) => IsPresented = true;
            // In Inline mode a closing pane does not reset IsPresented, so a request to open the
            // card survives a trip through the wide layout. MeasureOverride sets the new
            // DisplayMode before it changes IsPaneOpen, so this check sees the new mode.
            _teiler.PaneClosed += (_, _) => { if (_teiler.DisplayMode != SplitViewDisplayMode.Inline) IsPresented = false; };
            AddVisualChild(_teiler);
        }
    }

    /// <summary>Die Klappkarte im Feld des <see cref="SplitView"/>.</summary>
    public ContentPage? Flyout { get => GetValue<ContentPage?>(FlyoutProperty); set => SetValue(FlyoutProperty, value); }

    /// <summary>Die Hauptseite.</summary>
    public UIElement? Detail { get => GetValue<UIElement?>(DetailProperty); set => SetValue(DetailProperty, value); }

    public bool IsPresented { get => GetValue(IsPresentedProperty); set => SetValue(IsPresentedProperty, value); }

    public FlyoutLayoutBehavior FlyoutLayoutBehavior { get => GetValue(FlyoutLayoutBehaviorProperty); set => SetValue(FlyoutLayoutBehaviorProperty, value); }

    /// <summary>Ob Klappkarte und Hauptseite nebeneinander liegen.</summary>
    public bool IsSplit => _teiler.DisplayMode == SplitViewDisplayMode.Inline;

    /// <summary>Folgt <see cref="IsPresented"/>: öffnet oder schließt die Klappkarte; liegen Karte und Hauptseite
    /// nebeneinander, wird die Karte nicht geschlossen.</summary>
    private void Gezeigt(bool offen)
    {
        // A false value never closes the card while both parts lie side by side.
        // IsPresentedChanged is raised even when the pane state stays the same.
        if (_teiler.IsPaneOpen != offen)
            if (!IsSplit || offen) _teiler.IsPaneOpen = offen;
        IsPresentedChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Meldet jede Änderung von <see cref="IsPresented"/>.</summary>
    public event System.EventHandler? IsPresentedChanged;

    protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
    {
        // Die Gestalt des Teilers folgt der verfügbaren Breite.
        bool breit = FlyoutLayoutBehavior == FlyoutLayoutBehavior.Split
            || (FlyoutLayoutBehavior == FlyoutLayoutBehavior.Default && verfuegbar.Width >= BreitAb);
        SplitViewDisplayMode gestalt = breit ? SplitViewDisplayMode.Inline : SplitViewDisplayMode.Overlay;
        if (_teiler.DisplayMode != gestalt)
        {
            _teiler.DisplayMode = gestalt;
            // The wide layout always opens the pane. The narrow layout restores what IsPresented
            // asks for, so going narrow with IsPresented false closes the card.
            _teiler.IsPaneOpen = breit || IsPresented;
        }
        _teiler.Measure(verfuegbar);
        return _teiler.DesiredSize;
    }

    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        _teiler.Arrange(new Wellavik.UI.Media.Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }
}

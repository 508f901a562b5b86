using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Zeile eines <see cref="TreeView"/>: zeigt einen sichtbaren Knoten mit Einzug, Klappwinkel und, wo der Baum Haken
/// führt, einem Kontrollkästchen. Die Zeile hält keinen eigenen Zustand; sie zeigt, was der Baum ihr gibt, und meldet
/// Klicks und Fokus an ihn zurück.
/// </summary>
public class TreeViewItem : ContentControl
{
    public static readonly WellavikProperty<bool> IsSelectedProperty =
        WellavikProperty.Register<TreeViewItem, bool>(nameof(IsSelected), new PropertyMetadata<bool>(false));

    public static readonly WellavikProperty<bool> IsExpandedProperty =
        WellavikProperty.Register<TreeViewItem, bool>(nameof(IsExpanded), new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, neu) => ((TreeViewItem)o).Klappe(neu),
        });

    public static readonly WellavikProperty<bool?> IsCheckedProperty =
        WellavikProperty.Register<TreeViewItem, bool?>(nameof(IsChecked), new PropertyMetadata<bool?>(false));

    internal static readonly WellavikProperty<bool> HatKinderProperty =
        WellavikProperty.Register<TreeViewItem, bool>(nameof(HatKinder), new PropertyMetadata<bool>(false));

    internal static readonly WellavikProperty<bool> HatHakenProperty =
        WellavikProperty.Register<TreeViewItem, bool>(nameof(HatHaken), new PropertyMetadata<bool>(false));

    internal static readonly WellavikProperty<double> EinzugProperty =
        WellavikProperty.Register<TreeViewItem, double>(nameof(Einzug), new PropertyMetadata<double>(0d));

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TreeViewItem>((_, k) =>
        Zeile(k, new TextBlock { Text = "›", Width = 12 }, Kaestchen(k, new CheckBox())));

    /// <summary>Meldet Klicks und Fokus der Zeile an ihren Baum.</summary>
    static TreeViewItem()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TreeViewItem), UIElement.PointerPressedEvent, (s, e) =>
        {
            var zeile = (TreeViewItem)s;
            if (e.Handled || e.GeaenderteTaste is not (ZeigerTasten.Links or ZeigerTasten.Rechts) || zeile.Besitzer is not { } baum)
            {
                return;
            }
            baum.Geklickt(zeile, e, Trifft(e, zeile.Vorlagenteil("PART_Aufklapper")), zeile.HatHaken && Trifft(e, zeile.Vorlagenteil("PART_Kaestchen")));
            // Nur der Linksklick endet hier, der Rechtsklick steigt weiter auf.
            if (e.GeaenderteTaste == ZeigerTasten.Links)
            {
                e.Handled = true;
            }
        }, false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TreeViewItem), UIElement.GotFocusEvent, (s, e) =>
        {
            if (ReferenceEquals(s, e.Source))
            {
                ((TreeViewItem)s).Besitzer?.ContainerFokussiert((TreeViewItem)s);
            }
        }, false);
    }

    public TreeViewItem()
    {
        if (Background == null)
        {
            SetValue(BackgroundProperty, ListBoxItem.Durchsichtig, Vorrang.Vorgabe);
        }
        Automation.Rolle = AutomationRolle.Baumeintrag;
    }

    /// <summary>Der Baum, zu dem die Zeile gerade gehört, sonst <c>null</c>.</summary>
    public TreeView? Besitzer { get; private set; }

    /// <summary>Der Knoten, den die Zeile zeigt, sonst <c>null</c>.</summary>
    public object? Knoten { get; private set; }

    /// <summary>Die Klapptiefe des Knotens, 0 für Wurzelknoten.</summary>
    public int Tiefe { get; private set; }

    /// <summary>Ob der Knoten im Baum ausgewählt ist.</summary>
    public bool IsSelected => GetValue(IsSelectedProperty);

    /// <summary>Ob der Knoten aufgeklappt ist; gesetzt klappt der Baum ihn auf oder zu.</summary>
    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>Der Haken des Knotens, <c>null</c> für grau.</summary>
    public bool? IsChecked => GetValue(IsCheckedProperty);

    /// <summary>Ob der Knoten Kinder hat.</summary>
    public bool HatKinder => GetValue(HatKinderProperty);

    /// <summary>Ob die Zeile ein Kontrollkästchen zeigt.</summary>
    public bool HatHaken => GetValue(HatHakenProperty);

    /// <summary>Der Einzug der Zeile in unabhängigen Pixeln.</summary>
    public double Einzug => GetValue(EinzugProperty);

    protected override ControlTemplate StandardVorlage => Standard;

    protected override Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => new Automation.Peers.TreeViewItemAutomationPeer(this);

    /// <summary>Zeigt den Knoten einer sichtbaren Zeile des Baums.</summary>
    internal void Zeige(TreeView baum, object knoten, int tiefe, double einzug, bool hatKinder, bool offen, bool ausgewaehlt)
    {
        Besitzer = baum;
        Knoten = knoten;
        Tiefe = tiefe;
        SetValue(EinzugProperty, einzug);
        SetValue(HatKinderProperty, hatKinder);
        SetValue(IsExpandedProperty, offen);
        SetValue(IsSelectedProperty, ausgewaehlt);
    }

    /// <summary>Zeigt Kontrollkästchen und Sperre des Knotens; ein gesperrter Knoten zeigt seine Begründung als Hinweis.</summary>
    internal void ZeigeHaken(bool hatHaken, bool? haken, string? sperre)
    {
        SetValue(HatHakenProperty, hatHaken);
        SetValue(IsCheckedProperty, haken);
        ToolTipService.SetToolTip(this, sperre);
    }

    internal void SetzeAusgewaehlt(bool ausgewaehlt) => SetValue(IsSelectedProperty, ausgewaehlt);

    /// <summary>Löst die Zeile von ihrem Knoten, wenn der Baum sie nicht mehr braucht.</summary>
    internal void Loese()
    {
        Besitzer = null;
        Knoten = null;
        Tiefe = 0;
        SetValue(IsSelectedProperty, false);
        SetValue(IsExpandedProperty, false);
    }

    /// <summary>Gibt einen gesetzten Aufklappzustand an den Baum weiter, wenn er von dessen Stand abweicht.</summary>
    private void Klappe(bool offen)
    {
        if (Besitzer is { } baum && Knoten is { } knoten && baum.IstAufgeklappt(knoten) != offen)
        {
            baum.SetzeAufgeklappt(knoten, offen);
        }
    }

    /// <summary>Ob der Zeiger auf dem sichtbaren Vorlagenteil liegt.</summary>
    private static bool Trifft(PointerEventArgs e, UIElement? teil)
    {
        if (teil == null || teil.Visibility != Visibility.Visible)
        {
            return false;
        }
        var p = e.PositionIn(teil);
        return new Rect(0, 0, teil.Bounds.Width, teil.Bounds.Height).Contains(p);
    }

    /// <summary>
    /// Das Kontrollkästchen der Zeile in einem Rahmen: es zeigt nur den Haken des Baums und nimmt selbst keine Klicks an,
    /// die gehen über die Zeile an den Baum.
    /// </summary>
    public static Border Kaestchen(VorlagenKontext k, CheckBox haken)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(haken);
        haken.IsThreeState = true;
        haken.IsHitTestVisible = false;
        haken.Focusable = false;
        haken.VerticalAlignment = VerticalAlignment.Center;
        k.Binde(haken, ToggleButton.IsCheckedProperty, IsCheckedProperty);
        var rahmen = k.Teil("PART_Kaestchen", new Border { Child = haken, Margin = new Thickness(0, 0, 4, 0) });
        k.Binde(rahmen, Visual.VisibilityProperty, c => ((TreeViewItem)c).HatHaken ? Visibility.Visible : Visibility.Collapsed, null, HatHakenProperty);
        return rahmen;
    }

    /// <summary>Richtet die Zeile aus Einzug, Klappwinkel, Kontrollkästchen und Inhalt ein.</summary>
    public static Border Zeile(VorlagenKontext k, UIElement aufklapper, UIElement kaestchen)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(aufklapper);
        ArgumentNullException.ThrowIfNull(kaestchen);
        k.Teil("PART_Aufklapper", aufklapper);
        if (aufklapper is FrameworkElement a)
        {
            a.Margin = new Thickness(0, 0, 4, 0);
            a.VerticalAlignment = VerticalAlignment.Center;
        }
        // Ein Blatt behält den Platz des Winkels, damit die Inhalte einer Stufe bündig stehen.
        k.Binde(aufklapper, Visual.VisibilityProperty, c => ((TreeViewItem)c).HatKinder ? Visibility.Visible : Visibility.Hidden, null, HatKinderProperty);
        DockPanel.SetDock(aufklapper, Dock.Left);
        DockPanel.SetDock(kaestchen, Dock.Left);
        var reihe = new DockPanel { Children = { aufklapper, kaestchen, Darsteller(k) } };
        k.Binde(reihe, FrameworkElement.MarginProperty, c => new Thickness(((TreeViewItem)c).Einzug, 0, 0, 0), null, EinzugProperty);
        Border e = new() { Child = reihe };
        k.Binde(e, Border.BackgroundProperty, BackgroundProperty);
        return e;
    }
}

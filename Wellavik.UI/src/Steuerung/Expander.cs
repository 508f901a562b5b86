/*
 * Shows a header with an arrow glyph and a content area that opens and closes through IsExpanded.
 * A left press inside the PART_Kopfzeile header, or Enter or Space with no modifier pressed on the
 * expander itself, flips IsExpanded. Its change callback Gewechselt then updates the automation
 * state, calls OnExpandedChanged and raises Expanded or Collapsed. Aufbau builds the default
 * layout: it docks the header by ExpandDirection and hides the content while collapsed, and
 * Zeichen picks the arrow from direction and state.
 */
using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Steuerelement mit Kopf und ausklappbarem Inhalt. Die Ausklapprichtung wählt
/// <see cref="ExpandDirection"/>; ein Klick auf die Kopfzeile (<c>PART_Kopfzeile</c>)
/// oder Enter/Leertaste schaltet um.
/// </summary>
[DefaultEvent(nameof(Expanded))]
public class Expander : HeaderedContentControl
{
    /// <summary>Wird ausgelöst, wenn der Expander aufgeklappt wird.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> ExpandedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Expanded), RoutingStrategy.Bubble, typeof(Expander));

    /// <summary>Wird ausgelöst, wenn der Expander zugeklappt wird.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> CollapsedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Collapsed), RoutingStrategy.Bubble, typeof(Expander));

    /// <summary><c>false</c>; aufgeklappt oder nicht.</summary>
    public static readonly WellavikProperty<bool> IsExpandedProperty = WellavikProperty.Register<Expander, bool>(
        nameof(IsExpanded), new PropertyMetadata<bool>(false) { Geaendert = (o, _, neu) => ((Expander)o).Gewechselt(neu) });

    /// <summary>Ausklapprichtung; <see cref="ExpandDirection.Down"/> Standard.</summary>
    public static readonly WellavikProperty<ExpandDirection> ExpandDirectionProperty = WellavikProperty.Register<Expander, ExpandDirection>(
        nameof(ExpandDirection),
        new PropertyMetadata<ExpandDirection>(ExpandDirection.Down)
        {
            Validierung = r => r <= ExpandDirection.Right,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure(),
        });

    /// <summary>
    /// These class handlers run for every Expander, so toggling works without subscribing to each
    /// instance.
    /// </summary>
    static Expander()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Expander), PointerPressedEvent, (s, e) =>
        {
            var expander = (Expander)s;
            // A press is ignored if it is already handled, uses a button other than the left one,
            // or lands outside the header, for example in the content.
            if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || !expander.ImKopf(e.Source))
            {
                return;
            }
            // Marking the press handled before toggling means an enclosing Expander, reached as
            // the event bubbles, returns at the check above instead of toggling too.
            e.Handled = true;
            expander.IsExpanded = !expander.IsExpanded;
        }, false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Expander), KeyDownEvent, (s, e) =>
        {
            // Only keys aimed at the expander itself count. The check s == e.Source rejects keys
            // bubbling up from a focused child such as an editor in the content, and a key with
            // any modifier held, e.g. Shift+Space, does not toggle.
            var eigeneTaste = e is { Handled: false } && s == e.Source && e.Modifikatoren == default;
            if (eigeneTaste && e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                ((Expander)s).IsExpanded = !((Expander)s).IsExpanded;
            }
        }, false);
    }

    /// <summary>
    /// A 12 by 12 glyph whose shape Zeichen recomputes when IsExpanded or ExpandDirection changes,
    /// and whose fill follows the text foreground.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Expander>((_, k) =>
    {
        var zeichen = new FluentGlyphe { Width = 12, Height = 12 };
        k.Binde<GlyphenForm>(zeichen, FluentGlyphe.FormProperty, c => Zeichen((Expander)c),
            null, IsExpandedProperty, ExpandDirectionProperty);
        k.Binde<Brush?>(zeichen, FluentGlyphe.FuellungProperty, TextElement.ForegroundProperty);
        return Aufbau(k, zeichen);
    });

    /// <summary>Erzeugt einen neuen, zugeklappten Expander.</summary>
    public Expander()
    {
        // Automation sees a group that supports expand and collapse actions, and Gewechselt keeps
        // the matching state flag in step.
        Automation.Rolle = AutomationRolle.Gruppe;
        Automation.Aktionen = AutomationAktionen.AufZuklappen;
    }

    /// <summary>Wird ausgelöst, wenn der Expander aufgeklappt wird.</summary>
    public event RoutedEventHandler<RoutedEventArgs> Expanded
    {
        add => AddHandler(ExpandedEvent, value, false);
        remove => RemoveHandler(ExpandedEvent, value);
    }

    /// <summary>Wird ausgelöst, wenn der Expander zugeklappt wird.</summary>
    public event RoutedEventHandler<RoutedEventArgs> Collapsed
    {
        add => AddHandler(CollapsedEvent, value, false);
        remove => RemoveHandler(CollapsedEvent, value);
    }

    /// <summary>Aufgeklappt oder nicht; <c>false</c> Standard.</summary>
    public bool IsExpanded { get => GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

    /// <summary>Ausklapprichtung; <see cref="ExpandDirection.Down"/> Standard.</summary>
    public ExpandDirection ExpandDirection { get => GetValue(ExpandDirectionProperty); set => SetValue(ExpandDirectionProperty, value); }

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new ExpanderAutomationPeer(this);

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Baut den Körper des Expanders: eine Kopfzeile mit dem <paramref name="zeichen"/> und dem
    /// Kopf, angedockt je nach Ausklapprichtung, daneben der Inhalt, der nur aufgeklappt sichtbar ist.
    /// </summary>
    public static DockPanel Aufbau(VorlagenKontext k, UIElement zeichen)
    {
        ArgumentNullException.ThrowIfNull(k);
        ArgumentNullException.ThrowIfNull(zeichen);

        var kopfInhalt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        kopfInhalt.Children.Add(zeichen);
        kopfInhalt.Children.Add(Kopfdarsteller(k));

        // The header border is registered as PART_Kopfzeile, the part ImKopf looks for when
        // deciding whether a press toggles.
        Border kopf = k.Teil<Border>("PART_Kopfzeile", new Border { Child = kopfInhalt });
        k.Binde<Brush?>(kopf, Border.BackgroundProperty, c => c.Background ?? ListBoxItem.Durchsichtig, null, Control.BackgroundProperty);
        k.Binde<Thickness>(kopf, Border.PaddingProperty, Control.PaddingProperty);
        // The header docks on the side the content does not open toward, so the content added
        // after it lies in the expansion direction: Up gives Dock.Bottom and Left gives
        // Dock.Right.
        k.Binde<Dock>(kopf, DockPanel.DockProperty, c => ((Expander)c).ExpandDirection switch
        {
            ExpandDirection.Up => Dock.Bottom,
            ExpandDirection.Left => Dock.Right,
            ExpandDirection.Right => Dock.Left,
            _ => Dock.Top, // Down: der Kopf sitzt oben
        }, null, ExpandDirectionProperty);

        ContentPresenter inhalt = ContentControl.Darsteller(k);
        k.Binde<Visibility>(inhalt, Visual.VisibilityProperty,
            c => ((Expander)c).IsExpanded ? Visibility.Visible : Visibility.Collapsed, null, IsExpandedProperty);

        return new DockPanel { Children = { kopf, inhalt } };
    }

    /// <summary>
    /// The arrow points where the next toggle moves the content: Down collapsed gives PfeilUnten
    /// and Down expanded gives PfeilOben. The default arm covers Left expanded and Right collapsed.
    /// </summary>
    private static GlyphenForm Zeichen(Expander e) => (e.ExpandDirection, e.IsExpanded) switch
    {
        (ExpandDirection.Up, false) or (ExpandDirection.Down, true) => GlyphenForm.PfeilOben,
        (ExpandDirection.Up, true) or (ExpandDirection.Down, false) => GlyphenForm.PfeilUnten,
        (ExpandDirection.Left, false) or (ExpandDirection.Right, true) => GlyphenForm.PfeilLinks,
        _ => GlyphenForm.PfeilRechts,
    };

    private void Gewechselt(bool neu)
    {
        // Clearing only the Aufgeklappt flag, then setting it again for true, leaves every other
        // automation state flag as it was.
        AutomationZustand alt = Automation.Zustand & ~AutomationZustand.Aufgeklappt;
        Automation.Zustand = neu ? alt | AutomationZustand.Aufgeklappt : alt;
        // An exception from the overridable hook is swallowed only when Anwendung.MeldeAusnahme
        // returns true. Otherwise it propagates and the routed event below is not raised.
        try
        {
            OnExpandedChanged(neu);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
        }
        // Raised last, so Expanded and Collapsed handlers already see the new automation state and
        // whatever OnExpandedChanged did.
        RaiseEvent(new RoutedEventArgs(neu ? ExpandedEvent : CollapsedEvent));
    }

    /// <summary>Wird nach jedem Auf- oder Zuklappen aufgerufen.</summary>
    protected virtual void OnExpandedChanged(bool aufgeklappt)
    {
    }

    private bool ImKopf(object? quelle)
    {
        UIElement? kopf = GetTemplateChild<UIElement>("PART_Kopfzeile", false);
        if (kopf is null)
        {
            return true; // ohne Kopfzeile in der Vorlage zählt der ganze Expander
        }
        // Walks up the visual parents from the source: reaching the header first means a header
        // press, and reaching the expander first means the press came from elsewhere in it. The
        // walk stops after MaxBaumTiefe steps, and a source that is not a Visual also gives false.
        int tiefe = 0;
        for (Visual? v = quelle as Visual; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
        {
            if (ReferenceEquals(v, kopf))
            {
                return true;
            }
            if (ReferenceEquals(v, this))
            {
                return false;
            }
        }
        return false;
    }
}

/*
 * A step in a wizard's step bar that shows a number and a page title, drawn according to a
 * read-only State that only the owning Wizard sets through Setze. The default template builds a
 * frame holding an optional numbered circle and a title. Bindings that list StateProperty
 * recompute weight, brushes and borders whenever State changes. Beschrifte writes the texts into
 * the parts found in OnApplyTemplate, so it runs after templating and after every Setze. A
 * class-wide pointer handler passes left presses to Wizard.GoBackTo.
 */
using System.Globalization;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Ein Schritt in der Schrittleiste eines Assistenten — Nummer und Titel. Nummer und Zustand setzt der <see cref="Wizard"/>.</summary>
public class WizardStepItem : Control
{
    /// <summary>
    /// The key stays private so only this class can write State; outside code gets the read-only
    /// StateProperty. Until the first Setze the state is Upcoming.
    /// </summary>
    private static readonly WellavikPropertyKey<WizardStepState> StatePropertyKey =
        WellavikProperty.RegisterReadOnly<WizardStepItem, WizardStepState>(
            nameof(State), new PropertyMetadata<WizardStepState>(WizardStepState.Upcoming));

    public static readonly WellavikProperty<WizardStepState> StateProperty = StatePropertyKey.Property;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<WizardStepItem>((_, k) =>
    {
        TextBlock titel = k.Teil("PART_Text", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Only the Current step is bold-ish at weight 600; every other state gets 400.
        k.Binde(titel, TextElement.FontWeightProperty,
            static c => ZustandVon(c) == WizardStepState.Current ? 600 : 400, default, StateProperty);
        // Upcoming steps use the secondary text brush; Current and any other state use the normal
        // text brush.
        k.Binde(titel, TextElement.ForegroundProperty,
            static c => c.FindResource<Brush>(ZustandVon(c) is WizardStepState.Upcoming
                ? ThemeFarben.TextSekundaer : ThemeFarben.Text), default, StateProperty);

        // Mit Kreisen steht die Nummer in einem gefüllten Kreis, der den Zustand trägt; sonst
        // laufen die Nummern nebenher, und der gefüllte Akzent bleibt als Balken links.
        TextBlock nummer = k.Teil("PART_Nummer", new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Steps that are not Upcoming sit on an accent-filled circle, so their number uses the
        // on-accent text brush.
        k.Binde(nummer, TextElement.ForegroundProperty,
            static c => c.FindResource<Brush>(ZustandVon(c) is WizardStepState.Upcoming
                ? ThemeFarben.TextSekundaer : ThemeFarben.TextAufAkzent), default, StateProperty);
        Border kreis = new()
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 10, 0),
            Child = nummer,
        };
        // This binding lists no StateProperty, so the circle's visibility follows only the
        // AssistentKreise theme resource, not the step's state.
        k.Binde(kreis, Visual.VisibilityProperty,
            static c => ZeigtKreise(c) ? Visibility.Visible : Visibility.Collapsed);
        // Upcoming gets no fill and, together with the next binding, a 1-unit outline; other
        // states get an accent fill and no outline.
        k.Binde(kreis, Border.BackgroundProperty,
            static c => ZustandVon(c) is WizardStepState.Upcoming ? null : c.FindResource<Brush>(ThemeFarben.Akzent), default, StateProperty);
        k.Binde(kreis, Border.BorderBrushProperty,
            static c => c.FindResource<Brush>(ThemeFarben.Rand));
        k.Binde(kreis, Border.BorderThicknessProperty,
            static c => ZustandVon(c) is WizardStepState.Upcoming ? new Thickness(1) : default, default, StateProperty);

        // The circle sits in an Auto column, so a collapsed circle takes no width and the title
        // starts at the left edge.
        Grid raster = new()
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            Children = { kreis, titel },
        };
        Grid.SetColumn(titel, 1);

        // The 3-unit left border is the accent bar; its brush is null unless the step is Current
        // and circles are off, which leaves the bar invisible.
        Border rahmen = new()
        {
            Padding = new Thickness(10, 6, 8, 6),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Child = raster,
        };
        k.Binde(rahmen, Border.BorderBrushProperty,
            static c => ZustandVon(c) == WizardStepState.Current && !ZeigtKreise(c)
                ? c.FindResource<Brush>(ThemeFarben.Akzent) : null, default, StateProperty);
        return rahmen;
    });

    private TextBlock? _text;
    private TextBlock? _nummer;

    static WizardStepItem()
        => EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(WizardStepItem), UIElement.PointerPressedEvent,
            static (object s, PointerEventArgs e) => ((WizardStepItem)s).Gedrueckt(e), false);

    /// <summary>
    /// The constructor is internal, so only the wizard creates entries. Focusable is false, so
    /// keyboard focus never stops on a step.
    /// </summary>
    internal WizardStepItem(Wizard wizard, WizardPage page)
    {
        Wizard = wizard;
        Page = page;
        Focusable = false;
        Automation.Rolle = AutomationRolle.Listeneintrag;
    }

    /// <summary>Der besitzende Assistent.</summary>
    public Wizard Wizard { get; }

    /// <summary>Die Seite, die dieser Eintrag vertritt.</summary>
    public WizardPage Page { get; }

    /// <summary>Die Nummer dieses Schritts.</summary>
    public int Number { get; private set; }

    /// <summary>Wo dieser Schritt gerade steht.</summary>
    public WizardStepState State => GetValue(StateProperty);

    protected override ControlTemplate StandardVorlage => Standard;

    protected override AutomationPeer OnCreateAutomationPeer()
        => new WizardStepItemAutomationPeer(this);

    protected override void OnApplyTemplate()
    {
        // Both parts are optional; when one is missing, Beschrifte simply skips it.
        _text = GetTemplateChild<TextBlock>("PART_Text", required: false);
        _nummer = GetTemplateChild<TextBlock>("PART_Nummer", required: false);
        Beschrifte();
    }

    /// <summary>Was der Assistent für diesen Schritt weiß — die Nummer und der Zustand.</summary>
    internal void Setze(int nummer, WizardStepState zustand)
    {
        // Number and state are set before Beschrifte so the texts show the new number.
        Number = nummer;
        SetValue(StatePropertyKey, zustand);
        Beschrifte();
    }

    /// <summary>
    /// Without circles, step 3 titled "Summary" reads "3  Summary" with two spaces; with circles
    /// the title is just "Summary" and the 3 goes into the circle.
    /// </summary>
    private void Beschrifte()
    {
        // Mit Kreisen steht die Nummer schon im Kreis — der Titel ohne sie.
        if (_text is not null)
            _text.Text = FindResource(ThemeFarben.AssistentKreise, false)
                ? Page.Title
                : $"{Number}  {Page.Title}";
        if (_nummer is not null)
            _nummer.Text = Number.ToString(CultureInfo.InvariantCulture);
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Only unhandled presses whose changed button is the left one are acted on.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
        // GoBackTo entscheidet selbst, ob der Sprung geht. Angeschlagen wird nur ein Treffer.
        if (Wizard.GoBackTo(Page))
            e.Handled = true;
    }

    internal static bool ZeigtKreise(Control c) => c.FindResource<bool>(ThemeFarben.AssistentKreise, false);
    /// <summary>
    /// The cast assumes the control is a WizardStepItem, so these helpers fit only this template.
    /// </summary>
    internal static WizardStepState ZustandVon(Control c) => ((WizardStepItem)c).State;
}

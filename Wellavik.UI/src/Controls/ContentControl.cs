/*
 * Holds one content value and shows it through the default template. That template creates a
 * single ContentPresenter part and binds its content, template, margin and alignments to this
 * control's Content, ContentTemplate, Padding and content-alignment properties. Each Content
 * change first updates the read-only HasContent flag and then calls OnContentChanged. By default,
 * OnContentChanged copies string content into the automation name. Label builds on this, is
 * neither focusable nor a tab stop, and reports the Text automation role.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Legt einen einzelnen <see cref="UIElement"/> in das Blatt seiner Vorlage.
/// </summary>
[ContentProperty(nameof(Content))]
public class ContentControl : Control
{
    /// <summary>
    /// The change callback receives the new value, and all follow-up work runs through
    /// ContentGewechselt.
    /// </summary>
    public static readonly WellavikProperty<object?> ContentProperty = WellavikProperty.Register<ContentControl, object?>(
        nameof(Content),
        new PropertyMetadata<object?>(null) { Geaendert = (o, _, neu) => ((ContentControl)o).ContentGewechselt(neu) });

    public static readonly WellavikProperty<DataTemplate?> ContentTemplateProperty =
        WellavikProperty.Register<ContentControl, DataTemplate?>(
            nameof(ContentTemplate), null);

    /// <summary>
    /// One template instance is shared by all ContentControls, and every use builds its tree
    /// through Darsteller.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ContentControl>(
        (_, k) => Darsteller(k));

    private static readonly WellavikPropertyKey<bool> HasContentPropertyKey =
        WellavikProperty.RegisterReadOnly<ContentControl, bool>(nameof(HasContent),
            new PropertyMetadata<bool>(false));

    public static readonly WellavikProperty<bool> HasContentProperty = HasContentPropertyKey.Property;

    /// <summary>Was zwischen den Rändern der Vorlage liegt.</summary>
    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    /// <summary>Wie <see cref="Content"/> dargestellt wird, sonst <see cref="Object.ToString"/>.</summary>
    public DataTemplate? ContentTemplate
    {
        get => GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    public bool HasContent => GetValue(HasContentProperty);

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Das Blatt aus <see cref="Padding"/>, <see cref="HorizontalContentAlignment"/> und <see cref="VerticalContentAlignment"/>.</summary>
    public static ContentPresenter Darsteller(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        // Darsteller is public, so other templates can produce the same named presenter part with
        // the same bindings.
        var darsteller = k.Teil("PART_Inhalt", new ContentPresenter());
        k.Binde(darsteller, ContentPresenter.ContentProperty, ContentProperty);
        k.Binde(darsteller, ContentPresenter.ContentTemplateProperty, ContentTemplateProperty);
        // Padding becomes the presenter's margin, so a Padding of 4 leaves a 4-unit gap between
        // the template edge and the content.
        k.Binde(darsteller, FrameworkElement.MarginProperty, PaddingProperty);
        k.Binde(darsteller, FrameworkElement.HorizontalAlignmentProperty, HorizontalContentAlignmentProperty);
        k.Binde(darsteller, FrameworkElement.VerticalAlignmentProperty, VerticalContentAlignmentProperty);
        return darsteller;
    }

    private void ContentGewechselt(object? neu)
    {
        // Any non-null value counts as content. The flag is set before the virtual call, so
        // overrides already see the updated value.
        SetValue(HasContentPropertyKey, neu is not null);
        OnContentChanged(neu);
    }

    /// <summary>Ein Text als Inhalt wird zum Namen des Automationsknotens.</summary>
    protected virtual void OnContentChanged(object? neu)
    {
        // Content that is not a string leaves the name as it was, so switching from "OK" to an
        // element keeps the name "OK".
        if (neu is string s)
            Automation.Name = s;
    }
}

/// <summary>Die statische Beschriftung; der Text wird nicht anders dargestellt als in einem <see cref="TextBlock"/>.</summary>
public class Label : ContentControl
{
    static Label()
    {
        // These defaults are overridden for Label only, so other ContentControl subclasses keep
        // the inherited values.
        FocusableProperty.OverrideMetadata(typeof(Label), false);
        IsTabStopProperty.OverrideMetadata(typeof(Label), false);
    }

    public Label()
    {
        Automation.Rolle = AutomationRolle.Text;
    }
}

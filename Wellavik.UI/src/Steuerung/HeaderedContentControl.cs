using Wellavik.UI.Animation;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Inhaltssteuerelement mit eigenem Kopf: <see cref="Header"/> wird über einen
/// eigenen <see cref="ContentPresenter"/> dargestellt, optional mit
/// <see cref="HeaderTemplate"/>.
/// </summary>
public class HeaderedContentControl : ContentControl
{
    /// <summary>Der Kopf; <c>null</c> Standard.</summary>
    public static readonly WellavikProperty<object?> HeaderProperty = WellavikProperty.Register<HeaderedContentControl, object?>(
        nameof(Header), new PropertyMetadata<object?>(null)
        {
            Geaendert = (o, _, neu) => ((HeaderedContentControl)o).KopfGewechselt(neu),
        });

    /// <summary>Vorlage, mit der der Kopf dargestellt wird.</summary>
    public static readonly WellavikProperty<DataTemplate?> HeaderTemplateProperty =
        WellavikProperty.Register<HeaderedContentControl, DataTemplate?>(nameof(HeaderTemplate), null);

    /// <summary>
    /// Only the key can write HasHeader, and only KopfGewechselt uses it, so the flag cannot be set
    /// from outside.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> HasHeaderPropertyKey =
        WellavikProperty.RegisterReadOnly<HeaderedContentControl, bool>(nameof(HasHeader), null);

    /// <summary><c>true</c>, wenn ein Kopf vorhanden ist.</summary>
    public static readonly WellavikProperty<bool> HasHeaderProperty = HasHeaderPropertyKey.Property;

    /// <summary>Der Kopf; standardmäßig <c>null</c>.</summary>
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    /// <summary>Vorlage, mit der der Kopf dargestellt wird.</summary>
    public DataTemplate? HeaderTemplate { get => GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }

    /// <summary><c>true</c>, wenn ein Kopf vorhanden ist.</summary>
    public bool HasHeader => GetValue(HasHeaderProperty);

    /// <summary>
    /// Erzeugt den Darsteller für den Kopf (<c>PART_Kopf</c>) und bindet ihn an
    /// <see cref="Header"/> und <see cref="HeaderTemplate"/>.
    /// </summary>
    public static ContentPresenter Kopfdarsteller(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        // The template may supply its own PART_Kopf; a new presenter is used only as the default.
        ContentPresenter kopf = k.Teil<ContentPresenter>("PART_Kopf", new ContentPresenter());
        k.Binde<object?>(kopf, ContentPresenter.ContentProperty, HeaderProperty);
        k.Binde<DataTemplate?>(kopf, ContentPresenter.ContentTemplateProperty, HeaderTemplateProperty);
        return kopf;
    }

    /// <inheritdoc/>
    protected override void OnContentChanged(object? neu)
    {
    }

    private void KopfGewechselt(object? neu)
    {
        // Any non-null header counts, so an empty string still sets HasHeader to true.
        SetValue(HasHeaderPropertyKey, neu is not null);
        // nur, solange der Name nicht von außen gesetzt wurde
        if (Automation.Name.Length != 0 && Automation.Name != _abgeleiteterName)
        {
            return;
        }
        // The derived name is stored so the next header change can tell it apart from a name set
        // elsewhere. A header that is not a string derives an empty name.
        _abgeleiteterName = neu as string ?? "";
        Automation.Name = _abgeleiteterName;
    }

    /// <summary>
    /// This starts empty so that an empty automation name counts as not yet set from outside.
    /// </summary>
    private string _abgeleiteterName = "";
}

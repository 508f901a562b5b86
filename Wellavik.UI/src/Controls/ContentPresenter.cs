using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeichnet den Inhalt eines <see cref="ContentControl"/> in dessen Vorlage.
///
/// Ist er kein <see cref="UIElement"/>, holt er seine Darstellung aus der <see cref="ContentTemplate"/>;
/// gibt es keine, reicht <see cref="object.ToString"/>.
/// </summary>
[ContentProperty(nameof(Content))]
public class ContentPresenter : FrameworkElement
{
    public static readonly WellavikProperty<object?> ContentProperty = WellavikProperty.Register<ContentPresenter, object?>(
        nameof(Content),
        new PropertyMetadata<object?>(null) { Geaendert = (o, _, _) => ((ContentPresenter)o).Ungueltig() });

    public static readonly WellavikProperty<DataTemplate?> ContentTemplateProperty =
        WellavikProperty.Register<ContentPresenter, DataTemplate?>(
            nameof(ContentTemplate),
            new PropertyMetadata<DataTemplate?>(null)
            {
                Geaendert = (o, _, _) => ((ContentPresenter)o).VorlageUngueltig()
            });

    /// <summary>
    /// Starts invalid so the first measure builds the child.
    /// </summary>
    private bool _ungueltig = true;
    private UIElement? _kind;
    private TextBlock? _text;
    private UIElement? _gebaut;

    /// <summary>Der Inhalt: ein <see cref="UIElement"/> zählt als Element, alles andere holt sich die Darstellung über <see cref="ContentTemplate"/>.</summary>
    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public DataTemplate? ContentTemplate
    {
        get => GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    /// <summary>Das einzige Kind dieses Blatts, sofern es eines gibt.</summary>
    public UIElement? Kind => _kind;

    protected override Size MeasureOverride(Size verfuegbar)
    {
        Aktualisiere();
        if (_kind is null)
            return default;
        _kind.Measure(verfuegbar);
        return _kind.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _kind?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    /// <summary>
    /// The presenter's own area never counts as a hit.
    /// </summary>
    protected override bool HitTestCore(Point lokal) => false;

    private void Ungueltig()
    {
        _ungueltig = true;
        InvalidateMeasure();
    }

    private void VorlageUngueltig()
    {
        _gebaut = null;
        Ungueltig();
    }

    private void Aktualisiere()
    {
        if (!_ungueltig)
            return;
        // Cleared before building, so a Content change during the build sets it again and is
        // picked up on the next measure.
        _ungueltig = false;

        UIElement? neu;
        try
        {
            neu = Bestimme(Content);
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
            neu = null;
        }
        catch
        {
            // Any other exception keeps the flag set so the next measure tries again.
            _ungueltig = true;
            throw;
        }
        // Same element as before: nothing to detach or attach.
        if (ReferenceEquals(neu, _kind))
            return;

        var alt = _kind;
        // Cleared before detaching, so a failure never leaves _kind pointing at a removed child.
        _kind = null;
        try
        {
            if (alt is not null)
                RemoveVisualChild(alt);
            // Steht das neue Element noch in einem abgehängten ContentPresenter,
            // gibt dieser es frei.
            if (neu?.VisualParent is ContentPresenter p && p.IstAbgehaengt)
                p.GibFrei(neu);
        }
        catch
        {
            _ungueltig = true;
            throw;
        }
        if (neu is not null)
            Zeige(neu);
    }

    /// <summary>
    /// Nimmt den Inhalt weg, ohne zu bauen.
    /// </summary>
    internal void LeereSofort()
    {
        // Setting Content to null already flags a rebuild; the child is then removed at once
        // instead of waiting for measure.
        Content = null;
        var alt = _kind;
        if (alt is null)
            return;
        _kind = null;
        _ungueltig = true;
        RemoveVisualChild(alt);
    }

    private void Zeige(UIElement neu)
    {
        try
        {
            if (neu.VisualParent is { } vater)
                throw new InvalidOperationException(
                    "Das Element hat schon einen Elternteil (" + vater.GetType().Name +
                    ") und kann nicht zusätzlich im ContentPresenter stehen.");
            AddVisualChild(neu);
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
        }
        finally
        {
            // Die Tochter zählt auch, wenn das Hinzufügen anschließend abbrach –
            // sonst trägt der Presenter sie ohne Rückweg.
            if (ReferenceEquals(neu.VisualParent, this))
                _kind = neu;
        }
    }

    /// <summary>Wird kein Element geliefert, greift die Darstellung durch ToString.</summary>
    private UIElement? Bestimme(object? inhalt)
    {
        if (inhalt is UIElement einElement)
            return einElement;

        var vorlage = ContentTemplate;
        if (vorlage is not null)
        {
            // The built element is reused across content changes; only a new ContentTemplate
            // discards it. DataContext is reassigned each time so that element shows the new data.
            _gebaut ??= vorlage.Baue(inhalt);
            if (_gebaut is FrameworkElement fe)
                fe.DataContext = inhalt;
            return _gebaut;
        }

        // Without a template null shows nothing; with a template null is still passed to it.
        if (inhalt is null)
            return null;
        _text ??= new TextBlock();
        // The TextBlock is reused; a null ToString result gives empty text.
        _text.Text = inhalt.ToString() ?? "";
        return _text;
    }

    /// <summary>Ob die Wurzel dieses Baums ihre Vorlage ersetzt hat.</summary>
    private bool IstAbgehaengt
    {
        get
        {
            Visual e = this;
            var tiefe = 0;
            while (e.VisualParent is { } vater)
            {
                // The walk is bounded by MaxBaumTiefe; a deeper tree counts as not detached, so
                // nothing is released.
                if (tiefe >= MaxBaumTiefe)
                    return false;
                tiefe++;
                e = vater;
            }
            return e.VorlageErsetzt;
        }
    }

    private void GibFrei(UIElement element)
    {
        // Releases only its current child; any other element is left alone.
        if (!ReferenceEquals(_kind, element))
            return;
        _kind = null;
        // Flagged so this presenter rebuilds its content on the next measure.
        _ungueltig = true;
        RemoveVisualChild(element);
        InvalidateMeasure();
    }
}

/*
 * Hosts one child with an AdornerLayer over it and lays both out across the same full area, so
 * adorner boxes and the child share one coordinate space. The decorator's desired size is the
 * child's alone.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

[ContentProperty("Child")]
public class AdornerDecorator : FrameworkElement
{
    private UIElement? _kind;

    public AdornerDecorator()
    {
        AdornerLayer = new AdornerLayer();
        AddVisualChild(AdornerLayer);
    }

    public AdornerLayer AdornerLayer { get; }

    public UIElement? Child
    {
        get => _kind;
        set
        {
            if (ReferenceEquals(_kind, value))
                return;
            if (_kind != null)
                RemoveVisualChild(_kind);
            _kind = value;
            if (value != null)
                InsertVisualChild(0, value);
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _kind?.Measure(verfuegbar);
        AdornerLayer.Measure(verfuegbar);
        // The layer is measured, but its size is ignored. With no child the result is a zero size.
        return _kind?.DesiredSize ?? default;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _kind?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        AdornerLayer.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }
}

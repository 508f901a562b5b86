using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Ein Element, das ein Kind als visuelles Kind trägt und einen Transform führt; vom Treffertest wird es selbst nie getroffen.</summary>
internal sealed class TransformTraeger : FrameworkElement
{
    private UIElement? _kind;

    /// <summary>Das getragene Element, oder <b>null</b>; setzen hängt das neue Element ein und das vorige aus.</summary>
    public UIElement? Kind
    {
        get => _kind;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(value, _kind))
            {
                return;
            }
            UIElement? vorhin = _kind;
            try
            {
                if (value is not null)
                {
                    AddVisualChild(value);   // hängt das neue Kind ein
                }
            }
            finally
            {
                // nur wenn das Einhängen gelang, wird das neue Kind übernommen und das alte ausgehängt
                if (value is null || ReferenceEquals(value.VisualParent, this))
                {
                    _kind = value;
                    try
                    {
                        if (vorhin is not null)
                        {
                            RemoveVisualChild(vorhin);   // hängt das alte Kind aus
                        }
                    }
                    finally
                    {
                        InvalidateMeasure();
                    }
                }
            }
        }
    }

    /// <summary>Misst das getragene Element; der Träger wünscht, was es wünscht.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        _kind?.Measure(verfuegbar);
        return _kind?.DesiredSize ?? default;
    }

    /// <summary>Legt das getragene Element über die ganze Fläche des Trägers; der Transform wirkt darüber.</summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        _kind?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    /// <summary>Das Element selbst wird vom Treffertest nie getroffen.</summary>
    protected override bool HitTestCore(Point lokal) => false;

    /// <summary>Setzt den Transform, wenn er sich ändert.</summary>
    public void SetzeTransform(Matrix m)
    {
        if (RenderTransform != m)
        {
            RenderTransform = m;
        }
    }
}

using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Die Basis aller Layout-Knoten mit Kindern.</summary>
[ContentProperty(nameof(Children))]
public abstract class Panel : FrameworkElement
{
    protected Panel()
    {
        Children = new UIElementCollection(this);
    }

    /// <summary>Die Kinder — verbindlich, im Visual-Baum.</summary>
    public UIElementCollection Children { get; }

    /// <summary>Der Hintergrund. Ohne Pinsel ist der Platz vollständig
    /// transparent.</summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<Panel, Brush?>(
            "Background",
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

    /// <summary>Der Hintergrund.</summary>
    public Brush? Background
    {
        get => this.GetValue(BackgroundProperty);
        set => this.SetValue(BackgroundProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        Brush? hintergrund = Background;
        if (hintergrund is not null)
        {
            dc.DrawRectangle(hintergrund, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        }
    }

    /// <summary>Ein neues Kind an das Ende der Kinder hängen.</summary>
    internal void FuegeHinzu(UIElement kind)
    {
        PruefeNeuesKind(kind);
        try
        {
            AddVisualChild(kind);
        }
        finally
        {
            InvalidateMeasure();
        }
    }

    /// <summary>Prüft ein neues Kind, bevor es eingehängt wird; abgeleitete
    /// Panels können das überschreiben.</summary>
    private protected virtual void PruefeNeuesKind(UIElement kind) { }

    /// <summary>Ein Kind an einer bestimmten Stelle einfügen (Z-Folge).</summary>
    internal void FuegeEin(int index, UIElement kind)
    {
        PruefeNeuesKind(kind);
        try
        {
            InsertVisualChild(index, kind);
        }
        finally
        {
            InvalidateMeasure();
        }
    }

    /// <summary>Ein Kind aussondern.</summary>
    internal void Entferne(UIElement kind)
    {
        try
        {
            RemoveVisualChild(kind);
        }
        finally
        {
            InvalidateMeasure();
        }
    }

    /// <summary>Lässt das Eltern-Panel eines Kindes neu anordnen: ein Canvas
    /// ordnet neu an, ein AnchorPanel misst neu.</summary>
    private protected static void ElternNeuAnordnen(WellavikObject kind)
    {
        Visual? eltern = (kind as Visual)?.VisualParent;
        if (eltern is Canvas canvas)
        {
            canvas.InvalidateArrange();
        }
        else if (eltern is AnchorPanel anker)
        {
            anker.InvalidateMeasure();
        }
    }

    /// <summary>Lässt das Eltern-Panel eines Kindes neu messen, wenn es vom
    /// angegebenen Typ ist.</summary>
    private protected static void ElternNeuMessen<TPanel>(WellavikObject kind) where TPanel : Panel
    {
        ((kind as Visual)?.VisualParent as TPanel)?.InvalidateMeasure();
    }
}

/// <summary>Die Kinder eines Panels als Liste.</summary>
public sealed class UIElementCollection : System.Collections.Generic.IReadOnlyList<UIElement>
{
    /// <summary>Das Panel, dem die Kinder gehören.</summary>
    private readonly Panel _besitzer;

    internal UIElementCollection(Panel besitzer) => _besitzer = besitzer;

    /// <summary>Die Anzahl der Kinder.</summary>
    public int Count => _besitzer.VisualChildrenCount;

    /// <summary>Das Kind an einer Stelle; ein reines Visual dort ist ein Fehler.</summary>
    public UIElement this[int index] => _besitzer.TryGetVisualChild(index, out Visual? visual)
        ? visual as UIElement ?? throw new InvalidOperationException(
            "Das Kind an diesem Index ist ein reines Visual und kein UIElement.")
        : _besitzer.GetVisualChild(index) as UIElement
            ?? throw new InvalidOperationException(
                "Das Kind an diesem Index ist ein reines Visual und kein UIElement.");

    /// <summary>Ein neues Kind an das Ende hängen.</summary>
    public void Add(UIElement kind) => _besitzer.FuegeHinzu(kind);

    /// <summary>Ein Kind an einer Stelle einfügen.</summary>
    public void Insert(int index, UIElement kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        _besitzer.FuegeEin(index, kind);
    }

    /// <summary>Ein Kind aussondern — falls es dieser Besitzer trägt.</summary>
    public bool Remove(UIElement kind)
    {
        if (kind is null || kind.VisualParent != _besitzer)
        {
            return false;
        }

        _besitzer.Entferne(kind);
        return true;
    }

    /// <summary>Das Kind an einer Stelle des Kinder-Stands aussondern.</summary>
    public void RemoveAt(int index)
    {
        if (!_besitzer.TryGetVisualChild(index, out Visual? visual))
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (visual is not UIElement el)
        {
            throw new InvalidOperationException(
                "Das Kind an diesem Index ist ein reines Visual und kein UIElement.");
        }
        _besitzer.Entferne(el);
    }

    /// <summary>Die Stelle eines Kindes im Kinder-Stand, oder -1.</summary>
    public int IndexOf(UIElement kind)
    {
        if (kind is null || kind.VisualParent != _besitzer)
        {
            return -1;
        }
        for (int stelle = _besitzer.VisualChildrenCount - 1; stelle >= 0; stelle--)
        {
            if (_besitzer.TryGetVisualChild(stelle, out Visual? visual) && (object?)visual == kind)
            {
                return stelle;
            }
        }
        return -1;
    }

    /// <summary>Ob das Kind ein Kind dieses Besitzers ist.</summary>
    public bool Contains(UIElement kind) =>
        kind is not null && kind.VisualParent == _besitzer;

    /// <summary>Alle Kinder aussondern.</summary>
    public void Clear()
    {
        using KinderStand stand = _besitzer.NimmKinderStand();
        for (int stelle = stand.Length - 1; stelle >= 0; stelle--)
        {
            if (stand[stelle] is UIElement u)
            {
                _besitzer.Entferne(u);
            }
        }
    }

    /// <summary>Der Aufzähler über den Kinder-Stand des Besitzers.</summary>
    public Enumerator GetEnumerator() => new(_besitzer.NimmKinderStand());

    System.Collections.Generic.IEnumerator<UIElement> System.Collections.Generic.IEnumerable<UIElement>.GetEnumerator() => GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Der Aufzähler über die UIElement-Kinder; reine Visuals werden
    /// übersprungen.</summary>
    public struct Enumerator : System.Collections.Generic.IEnumerator<UIElement>
    {
        private KinderStand _stand;
        private int _index;
        private UIElement? _aktuell;

        internal Enumerator(KinderStand stand)
        {
            _stand = stand;
            _index = -1;
        }

        public readonly UIElement Current => _aktuell!;

        readonly object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            while (++_index < _stand.Length)
            {
                WellavikObject messgang = _stand[_index];
                if (messgang is UIElement element)
                {
                    _aktuell = element;
                    return true;
                }
            }

            _aktuell = null;
            return false;
        }

        public void Reset()
        {
            _index = -1;
            _aktuell = null;
        }

        public void Dispose()
        {
            _stand.Dispose();
            _stand = default;
        }
    }
}

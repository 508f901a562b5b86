using System;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Ein schwebender Eintrag in der <see cref="OverlayEbene"/> eines Fensters, der ein
/// beliebiges <see cref="UIElement"/> (<see cref="Child"/>) über dem übrigen Inhalt hält.
/// </summary>
public class OverlayEintrag : FrameworkElement
{
    private UIElement? _kind;
    private Point _lage;
    private bool _leicht;

    static OverlayEintrag()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(OverlayEintrag),
            PointerPressedEvent,
            (s, e) => ((OverlayEintrag)s).Ausserhalb(e), false);
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(OverlayEintrag),
            PointerWheelChangedEvent,
            (s, e) => ((OverlayEintrag)s).Ausserhalb(e), false);
        // Escape aus dem Inhalt eines leicht schließbaren Eintrags verlangt das Schließen wie ein Druck daneben.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(OverlayEintrag), KeyDownEvent, static (s, e) =>
        {
            if (e.Handled || e.Key != Key.Escape || !((OverlayEintrag)s).LeichtSchliessbar) return;
            e.Handled = true;
            ((OverlayEintrag)s).VerlangeSchliessen();
        }, false);
    }

    /// <summary>Erstellt einen Eintrag, der zu <paramref name="besitzer"/> gehört.</summary>
    public OverlayEintrag(UIElement besitzer)
    {
        ArgumentNullException.ThrowIfNull(besitzer);
        Besitzer = besitzer;
    }

    /// <summary>Das Element, dem der Eintrag gehört.</summary>
    public UIElement Besitzer { get; }

    /// <summary>Das schwebende Element.</summary>
    public UIElement? Child
    {
        get => _kind;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(value, _kind)) return;
            if (value is not null) AddVisualChild(value);
            if (_kind is not null) RemoveVisualChild(_kind);
            _kind = value;
            InvalidateMeasure();
        }
    }

    /// <summary>Ob auch ein Druck außerhalb des Elements den Eintrag schließt; standardmäßig <see langword="false"/>.</summary>
    public bool LeichtSchliessbar
    {
        get => _leicht;
        set
        {
            PruefeZugriff();
            _leicht = value;
        }
    }

    /// <summary>Die Raumkoordinaten der linken oberen Ecke des Inhalts.</summary>
    public Point Lage
    {
        get => _lage;
        set
        {
            PruefeZugriff();
            if (value == _lage) return;
            _lage = value;
            InvalidateArrange();
        }
    }

    /// <summary>Ob der Eintrag in einer <see cref="OverlayEbene"/> steht.</summary>
    public bool IstOffen => VisualParent is OverlayEbene;

    /// <summary>Wird ausgelöst, wenn der Eintrag schließen will, statt ihn unmittelbar aus der Ebene zu nehmen.</summary>
    public event EventHandler? SchliessenVerlangt;

    /// <summary>
    /// Wählt, wo der Inhalt steht; die Rückgabe ist der Ort der oberen linken Ecke des
    /// Inhalts in Raumkoordinaten. Die Voreinstellung legt ihn an <see cref="Lage"/>.
    /// </summary>
    protected virtual Point Platziere(Size fenster, Size kind) => Lage;

    /// <summary>Meldet den Wunsch über <see cref="SchliessenVerlangt"/>; ohne Abonnenten schließt die Ebene den Eintrag.</summary>
    protected virtual void OnSchliessenVerlangt()
    {
        var verlangt = SchliessenVerlangt;
        if (verlangt is not null)
        {
            verlangt(this, EventArgs.Empty);
            return;
        }
        if (VisualParent is OverlayEbene ebene) ebene.Schliesse(this);
    }

    /// <summary>Wird gerufen, wenn der Besitzer aus dem Baum fällt; der Eintrag schließt sich mit.</summary>
    protected virtual void OnBesitzerVerloren()
    {
        if (VisualParent is OverlayEbene ebene) ebene.Schliesse(this);
    }

    internal override Visual? RoutenEltern => Besitzer;
    internal virtual bool FolgtSichtbarkeit => false;
    internal void VerlangeSchliessen() => OnSchliessenVerlangt();
    internal void BesitzerVerloren() => OnBesitzerVerloren();

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _kind?.Measure(verfuegbar);
        return default;
    }

    protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

    protected override bool HitTestCore(Point lokal) => LeichtSchliessbar && !ImDurchlass(lokal);

    /// <summary>Das Element unter dem Eintrag, das im <see cref="LeichtSchliessbar"/> berücksichtigt wird</summary>
    internal UIElement? Durchlass { get; set; }

    private bool ImDurchlass(Point lokal)
    {
        UIElement? durchlass = Durchlass;
        if (durchlass?.VisualParent is null) return false;

        Point r = LokalZuWurzel.Transform(lokal);
        Point a = durchlass.LokalZuWurzel.Transform(new Point(0d, 0d));
        Point b = durchlass.LokalZuWurzel.Transform(new Point(durchlass.Bounds.Width, durchlass.Bounds.Height));
        return r.X >= Math.Min(a.X, b.X) && r.X < Math.Max(a.X, b.X)
            && r.Y >= Math.Min(a.Y, b.Y) && r.Y < Math.Max(a.Y, b.Y);
    }

    /// <summary>Platziert den Inhalt über die <see cref="Platziere"/>-Wahl.</summary>
    internal void PlatziereKind()
    {
        if (_kind is null || VisualParent is null) return;
        var fenster = new Size(Bounds.Width, Bounds.Height);
        var kind = _kind.DesiredSize;
        Point lage;
        try { lage = Platziere(fenster, kind); }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return; }
        double x = double.IsFinite(lage.X) ? Math.Clamp(lage.X, 0d, Math.Max(fenster.Width - kind.Width, 0d)) : 0d;
        double y = double.IsFinite(lage.Y) ? Math.Clamp(lage.Y, 0d, Math.Max(fenster.Height - kind.Height, 0d)) : 0d;
        if (AufSchirmGespiegelt) x = fenster.Width - x - kind.Width;
        _kind.Arrange(new Rect(x, y, kind.Width, kind.Height));
    }

    private void Ausserhalb(PointerEventArgs e)
    {
        if (ReferenceEquals(e.Source, this) && LeichtSchliessbar)
        {
            e.Handled = true;
            OnSchliessenVerlangt();
        }
    }
}

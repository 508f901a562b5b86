/*
 * Lets a content be dragged sideways to uncover rows of action buttons under it, and either snaps
 * open to show them or runs the first action on release. Pointer steps arrive through class
 * handlers on the preview events, so the control sees them before its content does. A press is
 * recorded first. Later moves only become a swipe once they pass Wischschwelle, and then the
 * control captures the pointer. Every position change goes through Setze, which stores _versatz
 * and makes ArrangeOverride place the panels and the content. Baue turns LeftItems and RightItems
 * into buttons and matching context-menu entries, and it runs again whenever either collection
 * changes.
 */
using System;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Inhalt, den Wischen bewegt, und dazu Aktionen, die darunter liegen.
///
/// Die Steuerung sieht jeden Zeigerschritt vor ihrem Inhalt. Sobald ein Wischer die Schwelle
/// überschreitet, fängt sie den Zeiger und verschiebt den Inhalt um den Weg des Fingers.
/// Wischt er nach rechts, deckt er die linken Aktionen auf, nach links die rechten.
/// </summary>
public sealed class SwipeView : ContentControl
{
    /// <summary>Die Breite eines Aktionsknopfs.</summary>
    public const double AktionsBreite = 80d;

    /// <summary>Ab diesem Weg wird aus dem Drücken ein Wischer.</summary>
    public const double Wischschwelle = 8d;

    #region Eigenschaften

    /// <summary>
    /// Both sides use the change callback from Seite, so replacing a collection moves the change
    /// subscription to the new one and rebuilds the buttons.
    /// </summary>
    public static readonly WellavikProperty<SwipeItems> LeftItemsProperty = Seite("LeftItems"), RightItemsProperty = Seite("RightItems");

    /// <summary>Von da aus wird die Aktion fällig. <c>0</c> heißt die halbe Breite der Steuerung.</summary>
    public static readonly WellavikProperty<double> ThresholdProperty = WellavikProperty.Register<SwipeView, double>(
        nameof(Threshold), new(0d) { Validierung = t => double.IsFinite(t) && t >= 0 });

    #endregion

    private readonly StackPanel _links;
    private readonly StackPanel _rechts;
    private readonly ContextMenu _menue;

    static SwipeView()
    {
        // Registered on the preview events so a drag that starts on a button or other child is
        // still seen here before that child handles it.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SwipeView), PreviewPointerPressedEvent,
            (s, e) => ((SwipeView)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SwipeView), PreviewPointerMovedEvent,
            (s, e) => ((SwipeView)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SwipeView), PreviewPointerReleasedEvent,
            (s, e) => ((SwipeView)s).Losgelassen(e));
    }

    public SwipeView()
    {
        Automation.Rolle = AutomationRolle.Gruppe;

        // The content moves by _versatz and the side panels sit at the edges, so clipping keeps
        // anything shifted past the bounds from being drawn outside the control.
        ClipToBounds = true;
        using var _ = Lizenzierung.Lizenzwaechter.Innen();
        // The panels start collapsed and become visible in Setze only while their side is pulled
        // open.
        _links = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _rechts = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _menue = new();
        AddVisualChild(_links); AddVisualChild(_rechts);
        // The context menu holds the same actions as the buttons and is refilled by Baue.
        SetValue(ContextMenuService.ContextMenuProperty, _menue);
    }

    #region Akzessoren

    public SwipeItems? LeftItems { get => GetValue(LeftItemsProperty); set => SetValue(LeftItemsProperty, value); }

    public SwipeItems? RightItems { get => GetValue(RightItemsProperty); set => SetValue(RightItemsProperty, value); }

    public double Threshold { get => GetValue(ThresholdProperty); set => SetValue(ThresholdProperty, value); }

    public SwipeDirection? OpenDirection { get; private set; }

    public double SwipeOffset => _versatz;

    /// <summary>Die Knöpfe der aufgezogenen Seite; geschlossen die der linken.</summary>
    public System.Collections.Generic.IReadOnlyList<UIElement> ItemButtons
    {
        get
        {
            var e = new System.Collections.Generic.List<UIElement>();
            // The side follows the sign of _versatz: if the offset is negative, the right side is
            // open and its buttons are returned; if it is zero or positive, the left buttons are
            // returned.
            e.AddRange((_versatz < 0 ? _rechts : _links).Children.OfType<UIElement>());
            return e.AsReadOnly();
        }
    }

    #endregion
    #region Verlauf

    /// <summary>Der Zeiger hat die Steuerung entführt.</summary>
    public event EventHandler? SwipeStarted;

    public event EventHandler? SwipeEnded;

    #endregion
    #region Methoden

    public void Open(OpenSwipeItem seite)
    {
        // Nothing happens when the requested side has no visible items, because its width would be
        // 0. With two visible right items the content moves to −160.
        if (seite == OpenSwipeItem.RightItems && Breite(RightItems) > 0) Setze(-Breite(RightItems));
        else if (seite == OpenSwipeItem.LeftItems && Breite(LeftItems) > 0) Setze(Breite(LeftItems));
    }

    public void Close() => Setze(0);

    /// <summary>Von der Aktion, nachdem ihr Handler gelaufen ist.</summary>
    internal void NachAktion(SwipeItem aktion)
    {
        // The control also closes when the action has no group.
        if (aktion.Gruppe is not { SwipeBehaviorOnInvoked: SwipeBehaviorOnInvoked.RemainOpen }) Close();
    }

    #endregion
    #region Layout

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var gross = base.MeasureOverride(verfuegbar);
        // Measured with unlimited width at the content's height, so the buttons fill the row
        // height and each panel's width comes from its buttons.
        _links.Measure(new Size(double.PositiveInfinity, gross.Height));
        _rechts.Measure(new Size(double.PositiveInfinity, gross.Height));
        return gross;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        var gross = base.ArrangeOverride(endgroesse);
        // The left panel grows from the left edge as the offset grows. The right panel ends at the
        // right edge: with a width of 300 and an offset of −160 it covers x 140 to 300.
        _links.Arrange(new Rect(0, 0, Math.Max(_versatz, 0), endgroesse.Height));
        _rechts.Arrange(new Rect(endgroesse.Width + Math.Min(_versatz, 0), 0, Math.Max(-_versatz, 0), endgroesse.Height));
        // …und der Inhalt kommt um genau den Versatz versetzt.
        if (VisualChildrenCount > 2 && TryGetVisualChild(VisualChildrenCount - 1, out var obj)
            && obj is UIElement kind && kind != _links && kind != _rechts)
            kind.Arrange(new Rect(_versatz, 0, endgroesse.Width, endgroesse.Height));
        return gross;
    }

    #endregion
    #region Aktionen

    private static WellavikProperty<SwipeItems> Seite(string name) => WellavikProperty.Register<SwipeView, SwipeItems>(
        name, new(null) { Geaendert = (o, alt, neu) =>
        {
            var s = (SwipeView)o;
            if (alt != null) alt.Geaendert -= s.Baue;
            if (neu != null) neu.Geaendert += s.Baue;
            s.Baue();
        } });

    /// <summary>Die Breite einer Seite: für jede sichtbare Aktion eine.</summary>
    private static double Breite(SwipeItems? seite) =>
        seite == null ? 0 : seite.Items.Count(i => i.IsVisible) * AktionsBreite;

    /// <summary>
    /// Rebuilds the buttons and menu entries of both sides from scratch. Items that are not visible
    /// get neither a button nor a menu entry.
    /// </summary>
    private void Baue()
    {
        using var _ = Lizenzierung.Lizenzwaechter.Innen();
        _menue.Items.Clear();
        foreach (var (seite, feld) in new[] { (LeftItems, _links), (RightItems, _rechts) })
        {
            feld.Children.Clear();
            if (seite == null) continue;
            foreach (var aktion in seite.Items.Where(i => i.IsVisible))
            {
                // Each action learns its owner and group here, so that NachAktion can later decide
                // whether to close.
                var ziel = aktion; aktion.Besitzer = this; aktion.Gruppe = seite;
                var knopf = new Button { Content = aktion.Text, Width = AktionsBreite, VerticalAlignment = VerticalAlignment.Stretch, Padding = new(4) };
                if (aktion.BackgroundColor is { } farbe) knopf.Background = farbe;
                // A button click and a menu click both end in the same Invoke.
                knopf.Click += (_, _) => ziel.Invoke();
                feld.Children.Add(knopf);
                // Derselbe Inhalt im Menü, damit die Steuerung auch über die Tastatur geht.
                var menü = new MenuItem { Header = aktion.Text };
                menü.Click += (_, _) => ziel.Invoke();
                _menue.Items.Add(menü);
            }
        }
        InvalidateMeasure();
    }

    #endregion
    #region Geste

    private void Setze(double versatz)
    {
        _versatz = versatz;
        // If the content moves left (negative offset), the right items are uncovered, and the
        // direction is reported as Left; a positive offset is reported as Right, and 0 means
        // closed.
        OpenDirection = versatz < 0 ? SwipeDirection.Left : versatz > 0 ? SwipeDirection.Right : null;
        _links.Visibility = versatz > 0 ? Visibility.Visible : Visibility.Collapsed;
        _rechts.Visibility = versatz < 0 ? Visibility.Visible : Visibility.Collapsed;
        InvalidateArrange();
    }

    private uint? _zeiger;
    private bool _wischt;
    private Point _start;
    private double _startVersatz;
    private double _versatz;

    private void Gedrueckt(PointerEventArgs e)
    {
        // Only a left-button press counts, and only while no other pointer is being tracked.
        if (e.GeaenderteTaste != ZeigerTasten.Links || _zeiger != null) return;
        var punkt = e.PositionIn(this);
        // While the control is open, a press outside the action panels only closes it and is
        // marked handled, so it does not reach the content.
        if (_versatz != 0 && !IstAufAktion(e.Source as Visual)) { Close(); e.Handled = true; return; }
        (_zeiger, _start, _startVersatz, _wischt) = (e.ZeigerId, punkt, _versatz, false);
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId) return;
        var dx = e.PositionIn(this).X - _start.X;
        if (!_wischt)
        {
            // Below 8 units of movement the press stays a possible tap and the content does not
            // move.
            if (Math.Abs(dx) < Wischschwelle) return;
            // If capture fails, _wischt stays false, and the next move tries again.
            if (!CapturePointer(e.ZeigerId)) return;
            _wischt = true;
            SwipeStarted?.Invoke(this, EventArgs.Empty);
        }
        e.Handled = true;
        var neu = _startVersatz + dx;
        var links = Weit(LeftItems);
        var rechts = Weit(RightItems);
        // Example: two visible right items give rechts = 160, and no left items give links = 0. A
        // drag of −200 from a start of 0 is clamped to −160, and a drag to the right stays at 0.
        Setze(Math.Clamp(neu, -rechts, links));
    }

    /// <summary>Wie weit der Finger höchstens ziehen darf: im Ausführungs-Modus die ganze Breite, sonst die Breite der Seite.</summary>
    private double Weit(SwipeItems? seite) =>
        seite == null || Breite(seite) == 0 ? 0 : seite.Mode == SwipeMode.Execute ? Bounds.Width : Breite(seite);

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId) return;
        _zeiger = null;
        // A press that never became a swipe is left alone and reaches the content as a normal tap.
        if (!_wischt) return;
        _wischt = false;
        e.Handled = true;
        ReleasePointerCapture(e.ZeigerId);

        // The side is chosen by the sign of the offset. If the offset is 0, the swipe simply
        // closes.
        var seite = _versatz < 0 ? RightItems : _versatz > 0 ? LeftItems : null;
        if (seite == null) { Close(); SwipeEnded?.Invoke(this, EventArgs.Empty); return; }

        if (seite.Mode == SwipeMode.Execute)
        {
            // Im Ausführungs-Modus löst ab der Schwelle die erste sichtbare Aktion aus.
            var schwelle = Threshold > 0 ? Threshold : Bounds.Width / 2;
            if (Math.Abs(_versatz) >= schwelle && seite.Items.FirstOrDefault(i => i.IsVisible) is { } aktion)
            {
                Close(); aktion.Invoke();
            }
            else Close();
        }
        else if (Math.Abs(_versatz) >= Breite(seite) / 2) Setze(Math.Sign(_versatz) * Breite(seite));
        else Close();
        SwipeEnded?.Invoke(this, EventArgs.Empty);
    }

    private bool IstAufAktion(Visual? quelle)
    {
        // Walks up from the pressed element and stops at this control, so only presses inside the
        // action panels count.
        for (var v = quelle; v != null; v = v.VisualParent)
        {
            if (v == _links || v == _rechts) return true;
            if (v == this) return false;
        }
        return false;
    }

    #endregion
}

/// <summary>Ob der Schalter jetzt eingeschaltet ist.</summary>
public sealed class ToggledEventArgs(bool value) : EventArgs { public bool Value { get; } = value; }

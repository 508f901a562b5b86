/*
 * Wraps one cell element, indents it by tree level and draws a clickable triangle in front of it.
 * Zeige stores the node and its depth and state flags, and asks for new layout and rendering only
 * when one of those visual inputs changed. Measure and arrange reserve Level times the indent plus
 * a 16-unit slot before the content, and OnRender centers the triangle in that slot. A class-wide
 * pointer handler checks for a left press inside the slot, then toggles the stored node on the
 * nearest TreeDataGrid ancestor.
 */
using Wellavik.UI;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

// Die Zelle rückt den Inhalt je Ebene ein und setzt das Klappdreieck davor;
// ohne Kinder zeichnet sie kein Dreieck.

/// <summary>Die Zelle einer <see cref="DataGridExpanderColumn"/>: Einzug und Klapp-Schalter vor dem
/// eingewickelten Inhalt.</summary>
public sealed class DataGridExpanderCell : FrameworkElement
{
    /// <summary>Breite des Bereichs für das Klappdreieck.</summary>
    public const double ZeichenBreite = 16d;

    /// <summary>
    /// Used when the theme provides no Text brush.
    /// </summary>
    private static readonly SolidColorBrush Vorgabe = new(Color.FromRgb(0x50, 0x50, 0x50));
    /// <summary>
    /// Both triangles are drawn around the origin: Offen points down and Geschlossen points right.
    /// OnRender moves the origin to the center of the slot.
    /// </summary>
    private static readonly PathGeometry Offen = new PathBuilder()
        .MoveTo(-4d, -2d).LineTo(4d, -2d).LineTo(0d, 3d).Close().Build();
    private static readonly PathGeometry Geschlossen = new PathBuilder()
        .MoveTo(-2d, -4d).LineTo(3d, 0d).LineTo(-2d, 4d).Close().Build();

    static DataGridExpanderCell()
    {
        // Registered once for the type, so no instance subscribes itself.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DataGridExpanderCell),
            PointerPressedEvent,
            static (s, e) => ((DataGridExpanderCell)s).Gedrueckt(e));
    }

    private object? _knoten;
    /// <summary>
    /// Starts true, matching the default of Zeige.
    /// </summary>
    private bool _zeichen = true;
    private double _einzug;

    internal DataGridExpanderCell(UIElement inhalt)
    {
        Content = inhalt;
        AddVisualChild(inhalt);
    }

    /// <summary>Der eingewickelte Inhalt; <see langword="null"/> nach <see cref="LoeseInhalt"/>.</summary>
    public UIElement? Content { get; private set; }

    /// <summary>Die Ebene im Baum.</summary>
    public int Level { get; private set; }

    /// <summary>Ob der Knoten Kinder hat.</summary>
    public bool HasChildren { get; private set; }

    /// <summary>Ob der Knoten aufgeklappt ist.</summary>
    public bool IsExpanded { get; private set; }

    /// <summary>
    /// Example: Level 2 with an indent of 12 gives 2·12 + 16 = 40 units before the content.
    /// </summary>
    private double Vorne => Level * _einzug + ZeichenBreite;

    /// <remarks>
    /// <paramref name="zeichen"/> legt fest, ob das Dreieck gezeichnet wird und sich anklicken lässt.
    /// </remarks>
    internal void Zeige(object? knoten, int tiefe, bool kinder, bool offen, double einzug, bool zeichen = true)
    {
        // The node is stored even when nothing visual changed, because a cell with the same depth
        // and state can now show a different node.
        _knoten = knoten;
        if (tiefe == Level && kinder == HasChildren && offen == IsExpanded && einzug == _einzug
            && zeichen == _zeichen)
            return;
        Level = tiefe;
        HasChildren = kinder;
        IsExpanded = offen;
        _einzug = einzug;
        _zeichen = zeichen;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Löst den Inhalt aus der Zelle.</summary>
    internal void LoeseInhalt()
    {
        // Safe to call twice; afterwards measure returns only the indent width.
        if (Content is null) return;
        RemoveVisualChild(Content);
        Content = null;
    }

    /// <summary>
    /// Any point inside the cell's rectangle counts as a hit, so presses on the blank indent and
    /// slot reach the pointer handler.
    /// </summary>
    protected override bool HitTestCore(Point lokal)
        => lokal.X >= 0d && lokal.Y >= 0d && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double vorne = Vorne;
        if (Content is null)
            return new Size(vorne, 0d);
        // The content gets the width left after the indent, never less than zero.
        Content.Measure(new Size(System.Math.Max(verfuegbar.Width - vorne, 0d), verfuegbar.Height));
        return new Size(Content.DesiredSize.Width + vorne, Content.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // The indent is capped at the final width, so in a narrow column the content gets zero
        // width instead of a negative one.
        double vorne = System.Math.Min(Vorne, endgroesse.Width);
        Content?.Arrange(new Rect(vorne, 0d, System.Math.Max(endgroesse.Width - vorne, 0d), endgroesse.Height));
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!_zeichen || !HasChildren || !(Bounds.Height > 0d))
            return;
        // Level·einzug + 8 is the middle of the 16-unit slot, and the height is halved to center
        // the triangle vertically.
        dc.PushTransform(Matrix.CreateTranslation(Level * _einzug + 8d, Bounds.Height / 2d));
        dc.DrawGeometry(this.FindResource<Brush>(ThemeFarben.Text) ?? Vorgabe,
            null, IsExpanded ? Offen : Geschlossen);
        dc.Pop();
    }

    protected override void OnRessourcenGeaendert()
    {
        base.OnRessourcenGeaendert();
        InvalidateVisual();
    }

    protected override void OnThemeChanged(Theme alt, Theme neu)
    {
        base.OnThemeChanged(alt, neu);
        InvalidateVisual();
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Ignores handled events, other buttons, cells without a triangle and cells with no node.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || !_zeichen || !HasChildren || _knoten is null)
            return;
        double wo = e.PositionIn(this).X, vorne = Level * _einzug;
        // Example: Level 1 with an indent of 20 accepts X from 20 up to, but not including, 36.
        if (wo < vorne || wo >= vorne + ZeichenBreite)
            return;
        // The press is marked handled only if a TreeDataGrid ancestor is found.
        for (Visual? v = VisualParent; v is not null; v = v.VisualParent)
            if (v is TreeDataGrid grid)
            {
                e.Handled = true;
                grid.Toggle(_knoten);
                break;
            }
    }
}

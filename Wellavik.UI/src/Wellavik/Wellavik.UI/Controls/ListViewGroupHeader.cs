/*
 * Draws a collapsible group header row for a list view: a background, a one-pixel bottom line, a
 * triangle that points down when open and right when collapsed, and the group text placed after
 * the triangle. The list view gives it a group and a collapsed state through Zeige. A left pointer
 * press, caught by a class handler, asks the ListView that owns the parent panel to toggle the
 * group. Text, Key, ItemCount and the press handler read the group, so Zeige must run first.
 */
using System;
using System.Linq;

using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Klappbarer Kopf einer <see cref="ListViewGruppe"/>: ein Dreieck und der Text.
/// </summary>
public sealed class ListViewGroupHeader : FrameworkElement
{
    /// <summary>
    /// Width kept for the triangle: the text starts at x = 20 and the triangle is centred at x =
    /// 10.
    /// </summary>
    private const double EINRUECKUNG = 20;
    /// <summary>
    /// Used only when the height offered is not finite.
    /// </summary>
    private const double HOEHE = 28;

    private static readonly SolidColorBrush Grund
        = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));

    private static readonly SolidColorBrush Linie
        = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));

    private static readonly SolidColorBrush Zeichen
        = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));

    /// <summary>
    /// The triangles are built around the origin so that the render translation can centre them.
    /// This one points down, with its tip at y = 3.
    /// </summary>
    private static readonly PathGeometry Offen = new PathBuilder()
        .MoveTo(-4, -2).LineTo(4, -2).LineTo(0, 3)
        .Close().Build(FillRule.NonZero);

    private static readonly PathGeometry Geschlossen = new PathBuilder()
        .MoveTo(-2, -4).LineTo(3, 0).LineTo(-2, 4)
        .Close().Build(FillRule.NonZero);

    private readonly Zelltext _text = new Zelltext
    {
        TextAlignment = TextAusrichtung.Links
    };

    private ListViewGruppe _gruppe;

    internal ListViewGroupHeader()
    {
        ClipToBounds = true;
        AddVisualChild(_text);

        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <summary>Gruppenname.</summary>
    public string Text => _gruppe!.Text ?? "";

    /// <summary>Gruppenschlüssel.</summary>
    public object? Key => _gruppe!.Schluessel;

    /// <summary>Anzahl der Datensätze in der Gruppe.</summary>
    public int ItemCount => _gruppe!.Anzahl;

    /// <summary>
    /// Ob die Gruppe zugeklappt ist.
    /// </summary>
    public bool IsCollapsed { get; private set; }

    internal void Zeige(ListViewGruppe gruppe, bool zu)
    {
        // Nothing needs to be redrawn when the same group and state are given again.
        if (gruppe == _gruppe && zu == IsCollapsed)
        {
            return;
        }

        _gruppe = gruppe;
        IsCollapsed = zu;
        _text.Text = gruppe.Text;
        Automation.Name = gruppe.Text;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private protected override void SchreibrichtungGeaendert()
    {
        _text.TextAlignment = FlowDirection == FlowDirection.RightToLeft
            ? TextAusrichtung.Rechts
            : TextAusrichtung.Links;
    }

    /// <summary>
    /// The whole rectangle counts as a hit, not just the drawn pixels.
    /// </summary>
    protected override bool HitTestCore(Point lokal)
        => lokal.X >= 0 && lokal.Y >= 0
           && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    /// <summary>Einrücken, dann den Text.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        // For a width of 300 the text gets 280. For an infinite width the text gets 0.
        _text.Measure(new Size(
            Math.Max(0, (double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0) - EINRUECKUNG),
            verfuegbar.Height));

        // For an infinite height the header returns the default height of 28.
        return new Size(
            double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0,
            double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : HOEHE);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _text.Arrange(new Rect(EINRUECKUNG, 0,
            Math.Max(0, endgroesse.Width - EINRUECKUNG), endgroesse.Height));
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double breite = Bounds.Width, hoehe = Bounds.Height;
        // There is nothing to draw until the header has been given a size.
        if (breite <= 0 || hoehe <= 0)
        {
            return;
        }

        // Theme brushes are used first; the static brushes apply only when a resource is missing.
        dc.DrawRectangle(
            FindResource<Brush>(ThemeFarben.GitterKopf) ?? Grund,
            null, new Rect(0, 0, breite, hoehe));
        dc.DrawRectangle(
            FindResource<Brush>(ThemeFarben.GitterLinie) ?? Linie,
            null, new Rect(0, hoehe - 1, breite, 1));

        // Moves the origin to (10, hoehe / 2). The Pop that follows must stay paired with this
        // push.
        dc.PushTransform(Matrix.CreateTranslation(EINRUECKUNG / 2, hoehe / 2));
        dc.DrawGeometry(
            FindResource<Brush>(ThemeFarben.Text) ?? Zeichen,
            null, IsCollapsed ? Geschlossen : Offen);
        dc.Pop();
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Only an unhandled left-button press toggles the group.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }

        // The press is marked handled before the owner lookup, so it is consumed even when no
        // ListView is found.
        e.Handled = true;
        if (VisualParent is Panel p
            && ItemsControl.GetItemsOwner(p) is ListView view)
        {
            view.SchalteGruppe(_gruppe!);
        }
    }

    static ListViewGroupHeader()
    {
        // Registered once for the type, so every instance is covered.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ListViewGroupHeader),
            PointerPressedEvent, (s, e) =>
                ((ListViewGroupHeader)s).Gedrueckt(e));
    }
}

/*
 * Draws a grid group header as a background band with a one-pixel line at its bottom, a triangle
 * indented by nesting level, and the group text beside it. The grid passes the level, row, text,
 * row count and collapsed state through Zeige, which triggers a new layout and render only when
 * one of them changed. Measure, arrange and render all use the same indent: level times Einzug
 * plus Dreieck. A left-button press hands the stored level and row back to the grid's
 * SchalteGruppe.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Der Gruppenkopf eines <see cref="DataGrid"/>: Triangelzeichen, Text, Anzahl der Zeilen.</summary>
/// <remarks>
/// Wird vom <see cref="DataGrid"/> selbst angelegt; ein Druck mit der linken Taste
/// klappt die Gruppe auf oder zu.
/// </remarks>
public sealed class DataGridGroupHeader : FrameworkElement
{
    /// <summary>Der Einzug je Tiefenstufe, plus der des Triangels selbst.</summary>
    private const double Einzug = 16d;
    /// <summary>
    /// Space reserved for the triangle after the level indent; at level 2 the text starts at 2 * 16
    /// + 16 = 48.
    /// </summary>
    private const double Dreieck = 16d;

    /// <summary>
    /// Fallback colours, used only when the theme resource lookup in OnRender returns null.
    /// </summary>
    private static readonly SolidColorBrush Grund =
        new(Color.FromRgb(235, 235, 235));
    private static readonly SolidColorBrush Linie =
        new(Color.FromRgb(200, 200, 200));
    private static readonly SolidColorBrush Zeichen =
        new(Color.FromRgb(80, 80, 80));
    /// <summary>
    /// Both shapes are centred on the origin so OnRender can place them with a single translation:
    /// Offen points down and Zu points right.
    /// </summary>
    private static readonly PathGeometry Offen = new PathBuilder()
        .MoveTo(-4, -2).LineTo(4, -2).LineTo(0, 3).Close().Build(FillRule.NonZero);
    private static readonly PathGeometry Zu = new PathBuilder()
        .MoveTo(-2, -4).LineTo(3, 0).LineTo(-2, 4).Close().Build(FillRule.NonZero);

    static DataGridGroupHeader()
    {
        // Registered once for the type, so every header routes pointer presses to its own
        // Gedrueckt.
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(DataGridGroupHeader), PointerPressedEvent,
            (s, e) => ((DataGridGroupHeader)s).Gedrueckt(e), false);
    }

    private readonly DataGrid _grid;
    private readonly Zelltext _text = new() { TextAlignment = TextAusrichtung.Start };
    /// <summary>
    /// Row passed to Zeige and handed back to the grid with the level when the group is toggled.
    /// </summary>
    private int _zeile;

    /// <summary>Der angezeigte Text.</summary>
    public string Text { get; private set; } = "";

    internal DataGridGroupHeader(DataGrid grid)
    {
        _grid = grid;
        ClipToBounds = true;
        // Registering the text as a visual child lets the header measure and arrange it.
        AddVisualChild(_text);
    }

    /// <summary>Die Verschachtelungstiefe der Gruppe.</summary>
    public int Level { get; private set; }

    /// <summary>Ob die Gruppe — samt Unterzeilen — zugeklappt ist.</summary>
    public bool IsCollapsed { get; private set; }

    /// <summary>Die Anzahl der Zeilen der Gruppe.</summary>
    public int ItemCount { get; private set; }

    /// <summary>Richtet den Text nach der Schreibrichtung aus.</summary>
    private protected override void SchreibrichtungGeaendert()
    {
        _text.TextAlignment = FlowDirection == FlowDirection.RightToLeft
            ? TextAusrichtung.Ende
            : TextAusrichtung.Start;
    }

    internal void Zeige(int ebene, int zeile, string text, int anzahl, bool zu)
    {
        // Returns early when all five values match, so repeated refreshes with unchanged data
        // cause no new layout.
        if (ebene == Level && zeile == _zeile && text == Text && anzahl == ItemCount && zu == IsCollapsed)
            return;
        Level = ebene;
        _zeile = zeile;
        Text = text;
        ItemCount = anzahl;
        IsCollapsed = zu;
        _text.Text = text;
        InvalidateMeasure();
        InvalidateVisual();
    }

    // ----------------------------------------------------------------
    // Trefferprüfung

    protected override bool HitTestCore(Point lokal)
        => lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    // ----------------------------------------------------------------
    // Größe

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double versatz = Level * Einzug + Dreieck;
        // An unbounded width counts as zero; an unbounded height falls back to the grid's row
        // height.
        double breite = double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0;
        _text.Measure(new Size(Math.Max(0, breite - versatz), verfuegbar.Height));
        return new Size(breite, double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : _grid.ZeilenHoehe);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        double versatz = Level * Einzug + Dreieck;
        _text.Arrange(new Rect(versatz, 0, Math.Max(0, endgroesse.Width - versatz), endgroesse.Height));
        return endgroesse;
    }

    // ----------------------------------------------------------------
    // Zeichnung

    protected override void OnRender(DrawingContext zeichner)
    {
        var breite = Bounds.Width;
        var höhe = Bounds.Height;
        // The negated comparison also rejects NaN sizes, not just zero or negative ones.
        if (!(breite > 0) || !(höhe > 0))
            return;

        zeichner.DrawRectangle(FindResource<Brush>(ThemeFarben.GitterKopf, null) ?? Grund, null,
            new Rect(0, 0, breite, höhe));
        zeichner.DrawRectangle(FindResource<Brush>(ThemeFarben.GitterLinie, null) ?? Linie, null,
            new Rect(0, höhe - 1, breite, 1));

        // Moves the origin to the middle of the triangle slot; at level 1 with height 24 that is
        // (16 + 8, 12) = (24, 12).
        zeichner.PushTransform(Matrix.CreateTranslation(Level * Einzug + Dreieck / 2, höhe / 2));
        zeichner.DrawGeometry(FindResource<Brush>(ThemeFarben.Text, null) ?? Zeichen, null,
            IsCollapsed ? Zu : Offen);
        zeichner.Pop();
    }

    // ----------------------------------------------------------------
    // Bedienung

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
            return;
        // Marks the event handled so that later handlers, which check Handled, skip this press.
        e.Handled = true;
        _grid.SchalteGruppe(Level, _zeile);
    }
}

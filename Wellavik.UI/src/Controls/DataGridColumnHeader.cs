using System.ComponentModel;

using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Stellt eine Spalte im Header des <see cref="DataGrid"/>-Widgets dar.
/// </summary>
public sealed class DataGridColumnHeader : ButtonBase
{
    // Höhe des Sortierpfeils in Pixelzeilen
    private const int PfeilHoehe = 4;

    /// <summary>
    /// The arrow is drawn in OnRender, so any change of direction must redraw.
    /// </summary>
    private static readonly WellavikPropertyKey<ListSortDirection?> SortDirectionPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridColumnHeader, ListSortDirection?>(nameof(SortDirection),
            new PropertyMetadata<ListSortDirection?>(null)
            {
                Geaendert = static (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

    /// <summary>Identifiziert die <see cref="SortDirection"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<ListSortDirection?> SortDirectionProperty = SortDirectionPropertyKey.Property;

    static DataGridColumnHeader()
    {
        FocusableProperty.OverrideMetadata(typeof(DataGridColumnHeader), false);
        IsTabStopProperty.OverrideMetadata(typeof(DataGridColumnHeader), false);
    }

    /// <summary>Erstellt einen Kopf für die angegebene Spalte.</summary>
    internal DataGridColumnHeader(DataGridColumn spalte)
    {
        Column = spalte;
        Content = spalte.Header;
        // The direction starts from the column. Later changes come through the internal setter.
        SetValue(SortDirectionPropertyKey, spalte.SortDirection);
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Spaltenkopf;
        // Keeps content and the sort arrow inside the header's bounds.
        ClipToBounds = true;
        SetValue(PaddingProperty, DataGridCell.ThemeAbstand(this), Vorrang.RangObenHoechste);
    }

    protected override void OnThemeChanged(Theme alt, Theme neu)
    {
        base.OnThemeChanged(alt, neu);
        SetValue(PaddingProperty, DataGridCell.ThemeAbstand(this), Vorrang.RangObenHoechste);
    }

    protected override void OnRessourcenGeaendert()
    {
        base.OnRessourcenGeaendert();
        SetValue(PaddingProperty, DataGridCell.ThemeAbstand(this), Vorrang.RangObenHoechste);
    }

    /// <summary>Erzeugt ein automatisches Bedienhilfe-Objekt für dieses Element.</summary>
    /// <returns>Ein neues <see cref="Wellavik.UI.Automation.Peers.DataGridColumnHeaderAutomationPeer"/>.</returns>
    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new Wellavik.UI.Automation.Peers.DataGridColumnHeaderAutomationPeer(this);

    /// <summary>Die Spalte, zu der dieser <see cref="DataGridColumnHeader"/> gehört.</summary>
    public DataGridColumn Column { get; }

    internal bool Umschalt { get; set; }

    internal void Gedrueckt(bool gedrueckt)
    {
        SetzeGedrueckt(gedrueckt);
    }

    protected override void OnClick()
    {
        // The base click runs first. Only a header whose column has an owning grid forwards the
        // click, together with Umschalt.
        base.OnClick();
        if (Column.Besitzer is { } grid)
        {
            grid.KopfGeklickt(Column, Umschalt);
        }
    }

    /// <summary>
    /// Ruft die Sortierrichtung des Spaltenkopfs ab.
    /// </summary>
    /// <value>Die gültigen Werte der <see cref="ListSortDirection"/>-Enumeration.
    /// Der Standardwert ist <see langword="null"/>.</value>
    public ListSortDirection? SortDirection
    {
        get => GetValue(SortDirectionProperty);
        internal set => SetValue(SortDirectionPropertyKey, value);
    }

    /// <summary>Zeichnet den Sortierpfeil, wenn keine Vorlage gesetzt ist.</summary>
    /// <param name="dc">Der Kontext, in dem gezeichnet wird.</param>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The arrow is drawn only without a template, with a sort direction, and at a width of at
        // least 24.
        if (Template != null || SortDirection is not { } richtung
            || Bounds.Width < 24)
        {
            return;
        }
        var vordergrund = TextElement.WirksamerVordergrund(this);
        // The arrow is centred 10 pixels left of the right edge, with its top rounded down to a
        // whole pixel.
        double rechts = Bounds.Width - 10;
        double oben = Math.Floor((Bounds.Height - PfeilHoehe) / 2);
        for (int i = 0; i < PfeilHoehe; i++)
        {
            // aufsteigend steht die kürzeste Zeile oben, absteigend unten
            int breite = 1 + 2 * (richtung == ListSortDirection.Ascending ? i : PfeilHoehe - 1 - i);
            dc.DrawRectangle(vordergrund, null, new Rect(rechts - breite / 2d, oben + i, breite, 1));
        }
    }
}

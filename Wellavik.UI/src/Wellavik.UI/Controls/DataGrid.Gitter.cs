using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Tabelle: die Zeilen einer Quelle in typisierten Spalten, mit Auswahl, Bearbeitung, Sortierung, Filtern,
/// Gruppen, Zeilendetails und Kopie. Die Zeilen leben im <see cref="DataGridZeilenbereich"/>, der nur die
/// sichtbaren bildet; der Kopf in der <see cref="DataGridKopfzeile"/>.
/// </summary>
public partial class DataGrid : Control
{
    /// <summary>Ein Klick in einen Spaltenkopf will sortieren; ein Behandler, der es behandelt, verhindert es.</summary>
    public static readonly RoutedEvent<DataGridSortingEventArgs> SortingEvent =
        EventManager.Register<DataGridSortingEventArgs>(nameof(Sorting), RoutingStrategy.Bubble, typeof(DataGrid));

    /// <summary>Eine Spalte wurde an eine andere Stelle gezogen.</summary>
    public static readonly RoutedEvent<DataGridColumnEventArgs> ColumnReorderedEvent =
        EventManager.Register<DataGridColumnEventArgs>(nameof(ColumnReordered), RoutingStrategy.Bubble, typeof(DataGrid));

    /// <summary>Die Auswahl hat sich geändert.</summary>
    public static readonly RoutedEvent<DataGridSelectionChangedEventArgs> SelectionChangedEvent =
        EventManager.Register<DataGridSelectionChangedEventArgs>(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(DataGrid));

    /// <summary>Eine Zelle soll bearbeitet werden; <see cref="DataGridBeginningEditEventArgs.Cancel"/> verhindert es.</summary>
    public static readonly RoutedEvent<DataGridBeginningEditEventArgs> BeginningEditEvent =
        EventManager.Register<DataGridBeginningEditEventArgs>(nameof(BeginningEdit), RoutingStrategy.Bubble, typeof(DataGrid));

    /// <summary>Die Bearbeitung einer Zelle endet.</summary>
    public static readonly RoutedEvent<DataGridCellEditEndingEventArgs> CellEditEndingEvent =
        EventManager.Register<DataGridCellEditEndingEventArgs>(nameof(CellEditEnding), RoutingStrategy.Bubble, typeof(DataGrid));

    /// <summary>Die Zeilen: eine Liste; eine meldende Liste meldet ihre Änderungen.</summary>
    public static readonly WellavikProperty<IEnumerable?> ItemsSourceProperty =
        WellavikProperty.Register<DataGrid, IEnumerable?>(nameof(ItemsSource), new PropertyMetadata<IEnumerable?>(null)
        {
            Geaendert = static (o, _, neu) => ((DataGrid)o).ItemsSourceGeaendert(neu),
        });

    /// <summary>Ob zu einer neuen Quelle ohne Spalten die Spalten aus den Eigenschaften ihrer Zeilen entstehen.</summary>
    public static readonly WellavikProperty<bool> AutoGenerateColumnsProperty =
        WellavikProperty.Register<DataGrid, bool>(nameof(AutoGenerateColumns), new PropertyMetadata<bool>(true));

    /// <summary>Die Zeilenhöhe; <see cref="double.NaN"/> (Vorgabe) lässt jede Zeile nach ihrem Inhalt hoch werden.</summary>
    public static readonly WellavikProperty<double> RowHeightProperty =
        WellavikProperty.Register<DataGrid, double>(nameof(RowHeight), new PropertyMetadata<double>(double.NaN)
        {
            Validierung = static h => double.IsNaN(h) || (double.IsFinite(h) && h > 0d),
            Geaendert = static (o, _, _) => ((DataGrid)o).ZeilenNeu(),
        });

    /// <summary>Die Höhe der Kopfzeile; <see cref="double.NaN"/> (Vorgabe) nach den Köpfen.</summary>
    public static readonly WellavikProperty<double> ColumnHeaderHeightProperty =
        WellavikProperty.Register<DataGrid, double>(nameof(ColumnHeaderHeight), new PropertyMetadata<double>(double.NaN)
        {
            Validierung = static h => double.IsNaN(h) || (double.IsFinite(h) && h >= 0d),
            Geaendert = static (o, _, _) => ((DataGrid)o)._kopfzeile?.InvalidateMeasure(),
        });

    /// <summary>Welche Köpfe gezeigt werden: Spaltenköpfe (Vorgabe), Zeilenköpfe oder beide.</summary>
    public static readonly WellavikProperty<DataGridHeadersVisibility> HeadersVisibilityProperty =
        WellavikProperty.Register<DataGrid, DataGridHeadersVisibility>(nameof(HeadersVisibility), new PropertyMetadata<DataGridHeadersVisibility>(DataGridHeadersVisibility.Column)
        {
            Validierung = static w => w <= DataGridHeadersVisibility.All,
            Geaendert = static (o, _, _) => ((DataGrid)o).KoepfeGeaendert(),
        });

    /// <summary>Welche Gitterlinien gezeichnet werden.</summary>
    public static readonly WellavikProperty<DataGridGridLinesVisibility> GridLinesVisibilityProperty =
        WellavikProperty.Register<DataGrid, DataGridGridLinesVisibility>(nameof(GridLinesVisibility), new PropertyMetadata<DataGridGridLinesVisibility>(DataGridGridLinesVisibility.Horizontal)
        {
            Validierung = static w => w <= DataGridGridLinesVisibility.All,
            Geaendert = static (o, _, _) => ((DataGrid)o).Zeilenbereich.InvalidateVisual(),
        });

    /// <summary>Der Grund der Zeilen.</summary>
    public static readonly WellavikProperty<Brush?> RowBackgroundProperty =
        WellavikProperty.Register<DataGrid, Brush?>(nameof(RowBackground), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGrid)o).Zeilenbereich.InvalidateVisual(),
        });

    /// <summary>Der Grund jeder zweiten Zeile; ohne ihn gilt der des Themas.</summary>
    public static readonly WellavikProperty<Brush?> AlternatingRowBackgroundProperty =
        WellavikProperty.Register<DataGrid, Brush?>(nameof(AlternatingRowBackground), new PropertyMetadata<Brush?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGrid)o).Zeilenbereich.InvalidateVisual(),
        });

    /// <summary>Ob sich keine Zelle bearbeiten lässt.</summary>
    public static readonly WellavikProperty<bool> IsReadOnlyProperty =
        WellavikProperty.Register<DataGrid, bool>(nameof(IsReadOnly), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, neu) =>
            {
                if (neu) ((DataGrid)o).BeendeBearbeitung(DataGridEditAction.Cancel);
            },
        });

    /// <summary>Eine oder beliebig viele gewählte Zeilen bzw. Zellen.</summary>
    public static readonly WellavikProperty<DataGridSelectionMode> SelectionModeProperty =
        WellavikProperty.Register<DataGrid, DataGridSelectionMode>(nameof(SelectionMode), new PropertyMetadata<DataGridSelectionMode>(DataGridSelectionMode.Extended)
        {
            Validierung = static w => w <= DataGridSelectionMode.Extended,
            Geaendert = static (o, _, neu) => ((DataGrid)o).AuswahlModusGeaendert(neu),
        });

    /// <summary>Ob ganze Zeilen (Vorgabe) oder einzelne Zellen gewählt werden.</summary>
    public static readonly WellavikProperty<DataGridSelectionUnit> SelectionUnitProperty =
        WellavikProperty.Register<DataGrid, DataGridSelectionUnit>(nameof(SelectionUnit), new PropertyMetadata<DataGridSelectionUnit>(DataGridSelectionUnit.FullRow)
        {
            Validierung = static w => w <= DataGridSelectionUnit.CellOrRowHeader,
            Geaendert = static (o, _, _) => ((DataGrid)o).AuswahlEinheitGeaendert(),
        });

    /// <summary>Ob Spaltenbreiten mit der Maus gezogen werden dürfen.</summary>
    public static readonly WellavikProperty<bool> CanUserResizeColumnsProperty =
        WellavikProperty.Register<DataGrid, bool>(nameof(CanUserResizeColumns), new PropertyMetadata<bool>(true));

    /// <summary>Ob Spalten mit der Maus umgestellt werden dürfen.</summary>
    public static readonly WellavikProperty<bool> CanUserReorderColumnsProperty =
        WellavikProperty.Register<DataGrid, bool>(nameof(CanUserReorderColumns), new PropertyMetadata<bool>(true));

    /// <summary>Wie viele Spalten vorne stehen bleiben, wenn waagrecht gerollt wird.</summary>
    public static readonly WellavikProperty<int> FrozenColumnCountProperty =
        WellavikProperty.Register<DataGrid, int>(nameof(FrozenColumnCount), new PropertyMetadata<int>(0)
        {
            Validierung = static n => n >= 0,
            Geaendert = static (o, _, _) => ((DataGrid)o).BreitenGeaendert(),
        });

    /// <summary>Ob unter den Spaltenköpfen eine Zeile mit Filterfeldern steht.</summary>
    public static readonly WellavikProperty<bool> ShowFilterRowProperty =
        WellavikProperty.Register<DataGrid, bool>(nameof(ShowFilterRow), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, _) => ((DataGrid)o)._kopfzeile?.Verbinde((DataGrid)o),
        });

    /// <summary>Die Vorlage der Zeilendetails.</summary>
    public static readonly WellavikProperty<DataTemplate?> RowDetailsTemplateProperty =
        WellavikProperty.Register<DataGrid, DataTemplate?>(nameof(RowDetailsTemplate), new PropertyMetadata<DataTemplate?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGrid)o).ZeilenNeu(),
        });

    /// <summary>Wann die Zeilendetails gezeigt werden.</summary>
    public static readonly WellavikProperty<DataGridRowDetailsVisibilityMode> RowDetailsVisibilityModeProperty =
        WellavikProperty.Register<DataGrid, DataGridRowDetailsVisibilityMode>(nameof(RowDetailsVisibilityMode), new PropertyMetadata<DataGridRowDetailsVisibilityMode>(DataGridRowDetailsVisibilityMode.VisibleWhenSelected)
        {
            Validierung = static w => w <= DataGridRowDetailsVisibilityMode.VisibleWhenSelected,
            Geaendert = static (o, _, _) => ((DataGrid)o).ZeilenNeu(),
        });

    /// <summary>Ob Strg+C kopiert und ob mit der Kopfzeile.</summary>
    public static readonly WellavikProperty<DataGridClipboardCopyMode> ClipboardCopyModeProperty =
        WellavikProperty.Register<DataGrid, DataGridClipboardCopyMode>(nameof(ClipboardCopyMode), new PropertyMetadata<DataGridClipboardCopyMode>(DataGridClipboardCopyMode.ExcludeHeader)
        {
            Validierung = static w => w <= DataGridClipboardCopyMode.IncludeHeader,
        });

    /// <summary>Die Zeilenhöhe ohne Angabe und ohne Thema.</summary>
    private const double StandardZeilenhoehe = 28d;

    private static readonly SolidColorBrush LinienVorgabe = new(Color.FromRgb(0xE0, 0xE0, 0xE0));

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DataGrid>(static (g, k) => g.BaueVorlage(k));

    private readonly Dispatcher? _dispatcher = Dispatcher.Aktuell;
    private DataGridKopfzeile? _kopfzeile;

    // Die Quelle, wie sie gesetzt wurde, und die gezeigte Sicht darüber (sortiert, gefiltert) – oft dieselbe.
    private Zeilenquelle? _basis;
    private bool _eigeneBasis;
    private Zeilenquelle? _sicht;
    private bool _sichtAusstehend;
    // Während die Auswahl einer umgebauten Sicht folgt, meldet sie keine Änderung.
    private bool _auswahlStill;
    private readonly Action<ZeilenAenderung> _sichtGeaendert;

    // Die Sortierstufen in ihrer Reihenfolge, die Gruppierungsspalten und der Vergleichslauf.
    private readonly List<DataGridColumn> _sortierung = [];
    private readonly List<DataGridColumn> _gruppenSpalten = [];
    private readonly List<(DataGridColumn Spalte, bool Absteigend)> _stufen = [];
    private readonly List<(DataGridColumn Spalte, FilterVergleich Vergleich, string Wert)> _filter = [];
    private readonly Sortierlauf _lauf = new();
    private readonly char[] _filterPuffer = new char[4096];

    static DataGrid()
    {
        FocusableProperty.OverrideMetadata(typeof(DataGrid), true);
        RegistriereEingaben();
    }

    /// <summary>Legt ein leeres Gitter an.</summary>
    public DataGrid()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Tabelle;
        _sichtGeaendert = SichtGeaendert;
        Columns = new DataGridColumnCollection(this);
        Auswahl = new Bereichsauswahl(() => ZeilenAnzahl) { Modus = Wellavik.UI.Controls.SelectionMode.Extended };
        Auswahl.Geaendert += AuswahlGeaendert;
        using (Lizenzwaechter.Innen())
        {
            Zeilenbereich = new DataGridZeilenbereich(this);
            TextEditor = new TextBox { MinHeight = 0, Padding = new Thickness(DataGridCell.StandardAbstand - 1, 0, DataGridCell.StandardAbstand - 1, 0) };
        }
    }

    /// <summary>Sortieren über einen Spaltenkopf.</summary>
    public event RoutedEventHandler<DataGridSortingEventArgs> Sorting
    {
        add => AddHandler(SortingEvent, value);
        remove => RemoveHandler(SortingEvent, value);
    }

    /// <summary>Eine Spalte wurde umgestellt.</summary>
    public event RoutedEventHandler<DataGridColumnEventArgs> ColumnReordered
    {
        add => AddHandler(ColumnReorderedEvent, value);
        remove => RemoveHandler(ColumnReorderedEvent, value);
    }

    /// <summary>Die Auswahl hat sich geändert.</summary>
    public event RoutedEventHandler<DataGridSelectionChangedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>Eine Bearbeitung beginnt.</summary>
    public event RoutedEventHandler<DataGridBeginningEditEventArgs> BeginningEdit
    {
        add => AddHandler(BeginningEditEvent, value);
        remove => RemoveHandler(BeginningEditEvent, value);
    }

    /// <summary>Eine Bearbeitung endet.</summary>
    public event RoutedEventHandler<DataGridCellEditEndingEventArgs> CellEditEnding
    {
        add => AddHandler(CellEditEndingEvent, value);
        remove => RemoveHandler(CellEditEndingEvent, value);
    }

    /// <summary>Die Spalten.</summary>
    public DataGridColumnCollection Columns { get; }

    /// <summary>Die Zeilen als Liste.</summary>
    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Der Zeilenbestand selbst, etwa eine seitenweise geladene Quelle aus
    /// <see cref="Zeilenquelle.Aus{T}(IVirtualDataSource{T}, int, int)"/>. <see cref="ItemsSource"/> setzt ihn über eine Liste.</summary>
    public Zeilenquelle? Zeilenquelle
    {
        get => _basis;
        set
        {
            PruefeZugriff();
            SetzeBasis(value, eigen: false);
        }
    }

    /// <summary>Ob Spalten aus den Eigenschaften der Zeilen entstehen.</summary>
    public bool AutoGenerateColumns
    {
        get => GetValue(AutoGenerateColumnsProperty);
        set => SetValue(AutoGenerateColumnsProperty, value);
    }

    /// <summary>Die feste Zeilenhöhe oder <see cref="double.NaN"/>.</summary>
    public double RowHeight
    {
        get => GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    /// <summary>Die feste Höhe der Kopfzeile oder <see cref="double.NaN"/>.</summary>
    public double ColumnHeaderHeight
    {
        get => GetValue(ColumnHeaderHeightProperty);
        set => SetValue(ColumnHeaderHeightProperty, value);
    }

    /// <summary>Welche Köpfe gezeigt werden.</summary>
    public DataGridHeadersVisibility HeadersVisibility
    {
        get => GetValue(HeadersVisibilityProperty);
        set => SetValue(HeadersVisibilityProperty, value);
    }

    /// <summary>Welche Gitterlinien gezeichnet werden.</summary>
    public DataGridGridLinesVisibility GridLinesVisibility
    {
        get => GetValue(GridLinesVisibilityProperty);
        set => SetValue(GridLinesVisibilityProperty, value);
    }

    /// <summary>Der Grund der Zeilen.</summary>
    public Brush? RowBackground
    {
        get => GetValue(RowBackgroundProperty);
        set => SetValue(RowBackgroundProperty, value);
    }

    /// <summary>Der Grund jeder zweiten Zeile.</summary>
    public Brush? AlternatingRowBackground
    {
        get => GetValue(AlternatingRowBackgroundProperty);
        set => SetValue(AlternatingRowBackgroundProperty, value);
    }

    /// <summary>Ob sich keine Zelle bearbeiten lässt.</summary>
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>Eine oder viele gewählte Zeilen bzw. Zellen.</summary>
    public DataGridSelectionMode SelectionMode
    {
        get => GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    /// <summary>Ob Zeilen oder Zellen gewählt werden.</summary>
    public DataGridSelectionUnit SelectionUnit
    {
        get => GetValue(SelectionUnitProperty);
        set => SetValue(SelectionUnitProperty, value);
    }

    /// <summary>Ob Spaltenbreiten gezogen werden dürfen.</summary>
    public bool CanUserResizeColumns
    {
        get => GetValue(CanUserResizeColumnsProperty);
        set => SetValue(CanUserResizeColumnsProperty, value);
    }

    /// <summary>Ob Spalten umgestellt werden dürfen.</summary>
    public bool CanUserReorderColumns
    {
        get => GetValue(CanUserReorderColumnsProperty);
        set => SetValue(CanUserReorderColumnsProperty, value);
    }

    /// <summary>Wie viele Spalten beim waagrechten Rollen stehen bleiben.</summary>
    public int FrozenColumnCount
    {
        get => GetValue(FrozenColumnCountProperty);
        set => SetValue(FrozenColumnCountProperty, value);
    }

    /// <summary>Ob die Filterzeile gezeigt wird.</summary>
    public bool ShowFilterRow
    {
        get => GetValue(ShowFilterRowProperty);
        set => SetValue(ShowFilterRowProperty, value);
    }

    /// <summary>Die Vorlage der Zeilendetails.</summary>
    public DataTemplate? RowDetailsTemplate
    {
        get => GetValue(RowDetailsTemplateProperty);
        set => SetValue(RowDetailsTemplateProperty, value);
    }

    /// <summary>Wann die Zeilendetails gezeigt werden.</summary>
    public DataGridRowDetailsVisibilityMode RowDetailsVisibilityMode
    {
        get => GetValue(RowDetailsVisibilityModeProperty);
        set => SetValue(RowDetailsVisibilityModeProperty, value);
    }

    /// <summary>Ob und wie Strg+C kopiert.</summary>
    public DataGridClipboardCopyMode ClipboardCopyMode
    {
        get => GetValue(ClipboardCopyModeProperty);
        set => SetValue(ClipboardCopyModeProperty, value);
    }

    /// <summary>Die gewählten Zeilen.</summary>
    public Bereichsauswahl Auswahl { get; }

    /// <summary>Der Bereich der Zeilen.</summary>
    internal DataGridZeilenbereich Zeilenbereich { get; }

    /// <summary>Das vorgehaltene Textfeld der Textspalten.</summary>
    internal TextBox TextEditor { get; }

    /// <summary>Die gezeigte Sicht auf die Zeilen: sortiert, gefiltert, in der Reihenfolge des Bildschirms.</summary>
    internal Zeilenquelle? Quelle
    {
        get
        {
            VerarbeiteEingang();
            return _sicht;
        }
    }

    /// <summary>Die Zahl der gezeigten Zeilen.</summary>
    internal int ZeilenAnzahl
    {
        get
        {
            var quelle = Quelle;
            if (quelle is null) return 0;
            try { return Math.Max(quelle.Anzahl, 0); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { return 0; }
        }
    }

    /// <summary>Die wirksame Grundhöhe einer Zeile.</summary>
    internal double ZeilenHoehe
    {
        get
        {
            var h = RowHeight;
            if (!double.IsNaN(h)) return h;
            var thema = FindResource(ThemeMasse.GitterZeileHoehe, StandardZeilenhoehe);
            return double.IsFinite(thema) && thema > 0d ? thema : StandardZeilenhoehe;
        }
    }

    /// <summary>Ob Zeilen Details zeigen können.</summary>
    internal bool KannDetails => RowDetailsTemplate is not null && RowDetailsVisibilityMode != DataGridRowDetailsVisibilityMode.Collapsed;

    /// <summary>Die Gruppen der gezeigten Zeilen; <see langword="null"/> ohne Gruppierung.</summary>
    internal Gruppierung? Gruppen { get; private set; }

    /// <summary>Die Schlüssel der zugeklappten Gruppen.</summary>
    internal HashSet<string> Zugeklappt { get; } = new(StringComparer.Ordinal);

    protected override ControlTemplate StandardVorlage => Standard;

    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new Wellavik.UI.Automation.Peers.DataGridAutomationPeer(this);

    /// <summary>Die Vorlage: Rahmen, darin die Kopfzeile und der rollende Zeilenbereich.</summary>
    private UIElement BaueVorlage(VorlagenKontext k)
    {
        if (Zeilenbereich.VisualParent is ScrollViewer alt) alt.Content = null;
        var kopf = k.Teil("PART_Kopf", new DataGridKopfzeile());
        var scroller = k.Teil("PART_ScrollViewer", new ScrollViewer
        {
            Content = Zeilenbereich,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var anordnung = new Grid();
        anordnung.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        anordnung.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star(1) });
        Grid.SetRow(scroller, 1);
        anordnung.Children.Add(kopf);
        anordnung.Children.Add(scroller);
        var rand = new Border { Child = anordnung };
        k.Binde(rand, Border.BackgroundProperty, Control.BackgroundProperty);
        k.Binde(rand, Border.BorderBrushProperty, Control.BorderBrushProperty);
        k.Binde(rand, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        k.Binde(rand, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
        k.Binde(anordnung, FrameworkElement.MarginProperty, Control.PaddingProperty);
        return rand;
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _kopfzeile = GetTemplateChild<DataGridKopfzeile>("PART_Kopf");
        KoepfeGeaendert();
    }

    /// <summary>Verbindet die Kopfzeile neu und zeigt sie nach <see cref="HeadersVisibility"/>.</summary>
    private void KoepfeGeaendert()
    {
        if (_kopfzeile is { } kopf)
        {
            kopf.Verbinde(this);
            kopf.Visibility = (HeadersVisibility & DataGridHeadersVisibility.Column) != 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        Zeilenbereich.InvalidateMeasure();
        Zeilenbereich.InvalidateVisual();
    }

    /// <summary>Die Kopfzeile übernimmt den waagrechten Versatz der Zeilen.</summary>
    internal void SetzeKopfVersatz(double versatz, double links) => _kopfzeile?.SetzeVersatz(versatz, links);

    /// <summary>Der Pinsel der Gitterlinien.</summary>
    internal Brush LinienPinsel(bool waagrecht) => FindResource<Brush>(ThemeFarben.GitterLinie) ?? LinienVorgabe;

    /// <summary>Schneidet ein Element links um <paramref name="links"/> ab – so verschwindet, was unter eingefrorenen
    /// Spalten läge.</summary>
    internal static void Beschneide(UIElement element, double links, double breite, double hoehe)
    {
        element.Clip = links > 0d
            ? PathGeometry.Rectangle(new Rect(links, 0, Math.Max(breite - links, 0d), Math.Max(hoehe, 0d)))
            : null;
    }

    /// <summary>Stellt eine Arbeit in die Warteschlange des Threads, dem das Gitter gehört.</summary>
    internal void PostAufGrid(Action arbeit)
    {
        if (_dispatcher is { } dispatcher) dispatcher.Post(DispatcherPrioritaet.Normal, arbeit);
    }

    /// <summary>Alle gebildeten Zeilen zeigen sich neu und messen sich neu – Höhe, Gruppenköpfe und Details können
    /// anders sein.</summary>
    private void ZeilenNeu()
    {
        Zeilenbereich.Aendere(new ZeilenAenderung(ZeilenAenderungsArt.Ersetzt, 0, ZeilenAnzahl));
        ZeilenNeuMessen();
    }

    private void ZeilenNeuMessen()
    {
        foreach (var zeile in Zeilenbereich.Zeilen)
            zeile.InvalidateMeasure();
    }

    #region Quelle und Sicht

    private void ItemsSourceGeaendert(IEnumerable? neu)
    {
        Zeilenquelle? basis = neu switch
        {
            null => null,
            IList liste => Zeilenquelle.Aus(liste),
            _ => Zeilenquelle.Aus(neu.Cast<object?>().ToList()),
        };
        SetzeBasis(basis, eigen: true);
        if (neu is not null && AutoGenerateColumns && Columns.Count == 0)
            ErzeugeSpalten(neu);
    }

    private void SetzeBasis(Zeilenquelle? basis, bool eigen)
    {
        BearbeitenErzwungenBeenden();
        var alt = _basis;
        if (ReferenceEquals(alt, basis)) return;
        if (alt is not null && _eigeneBasis) alt.Trenne();
        if (alt is not null && ReferenceEquals(_sicht, alt))
        {
            alt.Geaendert -= _sichtGeaendert;
            _sicht = null;
        }
        _basis = basis;
        _eigeneBasis = eigen && basis is not null;
        Zugeklappt.Clear();
        Auswahl.Leere();
        Auswahl.SetzeAktuell(-1);
        Auswahl.SetzeAnker(-1);
        _zellen.Clear();
        AutoZuruecksetzen();
        BaueSicht();
    }

    /// <summary>Ändert sich ein Filter, wird die Sicht vor dem nächsten Gebrauch neu gebaut – so fasst ein Messlauf die
    /// Tastenanschläge im Filterfeld zusammen.</summary>
    private void SichtNeu()
    {
        _sichtAusstehend = true;
        Zeilenbereich.InvalidateMeasure();
    }

    /// <summary>Baut eine ausstehende Sicht, ehe gemessen oder gelesen wird.</summary>
    internal void VerarbeiteEingang()
    {
        if (_sichtAusstehend) BaueSicht();
    }

    /// <summary>Baut die gezeigte Sicht über der Quelle: lokal sortiert und gefiltert, wo die Quelle es zulässt.</summary>
    private void BaueSicht()
    {
        _sichtAusstehend = false;
        var alt = _sicht;
        var altSortiert = alt as SortierteQuelle;
        var gewaehlt = Gewaehlt(alt);
        if (alt is not null)
        {
            alt.Geaendert -= _sichtGeaendert;
            if (!ReferenceEquals(alt, _basis)) alt.Trenne();
        }
        Gruppen = null;
        StufenSammeln();
        FilterSammeln();
        var basis = _basis;
        Zeilenquelle? sicht = basis;
        if (basis is not null && basis.LokalSortierbar && (_stufen.Count > 0 || _filter.Count > 0))
        {
            try
            {
                sicht = new SortierteQuelle(basis, _stufen.Count > 0 ? VergleicheZeilen : null!, _filter.Count > 0 ? PasstFilter : null, _lauf);
            }
            catch (Exception ex) when (Anwendung.Melde(ex))
            {
                sicht = basis;
            }
        }
        _sicht = sicht;
        if (sicht is not null)
        {
            sicht.Geaendert += _sichtGeaendert;
            BaueGruppen();
        }
        _auswahlStill = true;
        try { UebertrageAuswahl(gewaehlt, altSortiert, sicht as SortierteQuelle, ReferenceEquals(alt, basis) || alt is SortierteQuelle); }
        finally { _auswahlStill = false; }
        Zeilenbereich.Aendere(new ZeilenAenderung(ZeilenAenderungsArt.Neu, 0, 0));
        ZeilenNeuMessen();
    }

    /// <summary>Die gewählten Zeilen der bisherigen Sicht, als Stellen in der Quelle.</summary>
    private List<int>? Gewaehlt(Zeilenquelle? alt)
    {
        if (alt is null || Zellmodus || Auswahl.Anzahl == 0 || Auswahl.Anzahl > 100_000) return null;
        var liste = new List<int>(Auswahl.Anzahl);
        foreach (var bereich in Auswahl.Bereiche)
            for (var i = bereich.Von; i < bereich.Bis; i++)
                liste.Add(alt is SortierteQuelle s ? s.BasisIndex(i) : i);
        return liste;
    }

    /// <summary>Wählt nach einem Umbau der Sicht dieselben Zeilen der Quelle wieder.</summary>
    private void UebertrageAuswahl(List<int>? basisIndizes, SortierteQuelle? alt, SortierteQuelle? neu, bool gleicheBasis)
    {
        var aktuell = Auswahl.Aktuell;
        var aktuellBasis = aktuell < 0 ? -1 : alt?.BasisIndex(aktuell) ?? aktuell;
        Auswahl.Leere();
        if (!gleicheBasis) return;
        int Neu(int basis) => basis < 0 ? -1 : neu?.AnzeigeIndex(basis) ?? (basis < ZeilenAnzahl ? basis : -1);
        if (basisIndizes is not null)
        {
            foreach (var b in basisIndizes)
            {
                var n = Neu(b);
                if (n >= 0) Auswahl.Fuege(n, n + 1);
            }
        }
        var neuAktuell = Neu(aktuellBasis);
        Auswahl.SetzeAktuell(neuAktuell);
        Auswahl.SetzeAnker(neuAktuell);
    }

    /// <summary>Die Vergleichsstufen: erst die Gruppierungsspalten, dann die Sortierung.</summary>
    private void StufenSammeln()
    {
        _stufen.Clear();
        foreach (var spalte in _gruppenSpalten)
            _stufen.Add((spalte, spalte.SortDirection == ListSortDirection.Descending));
        foreach (var spalte in _sortierung)
            if (!_gruppenSpalten.Contains(spalte) && spalte.SortDirection is { } richtung)
                _stufen.Add((spalte, richtung == ListSortDirection.Descending));
    }

    /// <summary>Die Filter der Spalten, die einen Filtertext haben.</summary>
    private void FilterSammeln()
    {
        _filter.Clear();
        foreach (var spalte in Columns)
            if (Spaltenfilter.Zerlege(spalte.FilterText) is var (vergleich, wert))
                _filter.Add((spalte, vergleich, wert));
    }

    /// <summary>Vergleicht zwei Zeilen nach den Stufen; gleiche Werte lassen die Reihenfolge der Quelle stehen.</summary>
    private int VergleicheZeilen(object? a, object? b)
    {
        foreach (var (spalte, absteigend) in _stufen)
        {
            var v = spalte.Vergleiche(_lauf, a, b);
            if (v != 0) return absteigend ? -Math.Sign(v) : Math.Sign(v);
        }
        return 0;
    }

    /// <summary>Ob eine Zeile allen Spaltenfiltern genügt.</summary>
    private bool PasstFilter(object? zeile)
    {
        foreach (var (spalte, vergleich, wert) in _filter)
        {
            var n = Math.Clamp(spalte.FormatiereKopie(zeile, _filterPuffer, CultureInfo.CurrentCulture), 0, _filterPuffer.Length);
            var text = _filterPuffer.AsSpan(0, n);
            if (vergleich == FilterVergleich.Enthaelt)
            {
                if (!text.Contains(wert.AsSpan(), StringComparison.CurrentCultureIgnoreCase)) return false;
                continue;
            }
            var v = VergleicheText(text, wert);
            var passt = vergleich switch
            {
                FilterVergleich.Gleich => v == 0,
                FilterVergleich.Ungleich => v != 0,
                FilterVergleich.Kleiner => v < 0,
                FilterVergleich.KleinerGleich => v <= 0,
                FilterVergleich.Groesser => v > 0,
                _ => v >= 0,
            };
            if (!passt) return false;
        }
        return true;
    }

    /// <summary>Vergleicht den Text einer Zelle mit dem Sollwert: als Zahlen, als Daten oder als Texte.</summary>
    private static int VergleicheText(ReadOnlySpan<char> text, string wert)
    {
        var kultur = CultureInfo.CurrentCulture;
        const NumberStyles zahl = NumberStyles.Float | NumberStyles.AllowThousands;
        if (double.TryParse(text, zahl, kultur, out var a) && double.TryParse(wert, zahl, kultur, out var b))
            return a.CompareTo(b);
        if (DateTime.TryParse(text, kultur, DateTimeStyles.None, out var da) && DateTime.TryParse(wert, kultur, DateTimeStyles.None, out var db))
            return da.CompareTo(db);
        return string.Compare(text.ToString(), wert, kultur, CompareOptions.IgnoreCase);
    }

    /// <summary>Die Gruppen über der sortierten Sicht.</summary>
    private void BaueGruppen()
    {
        Gruppen = null;
        if (_gruppenSpalten.Count == 0 || _sicht is not { LokalSortierbar: true } sicht) return;
        _lauf.Beginne();
        try { Gruppen = Gruppierung.Baue(sicht, _gruppenSpalten, _lauf, CultureInfo.CurrentCulture); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { Gruppen = null; }
    }

    /// <summary>Eine Änderung der Sicht: die Auswahl rückt mit, die Zeilen zeigen sich neu.</summary>
    private void SichtGeaendert(ZeilenAenderung aenderung)
    {
        if (!HatZugriff)
        {
            PostAufGrid(() => SichtGeaendert(aenderung));
            return;
        }
        switch (aenderung.Art)
        {
            case ZeilenAenderungsArt.Eingefuegt:
                Auswahl.Verschiebe(aenderung.Index, aenderung.Anzahl);
                break;
            case ZeilenAenderungsArt.Entfernt:
                Auswahl.Verschiebe(aenderung.Index, -aenderung.Anzahl);
                break;
            case ZeilenAenderungsArt.Neu:
                if (_sicht is SortierteQuelle { MeldetUmordnung: true } sortiert) OrdneAuswahlUm(sortiert);
                else Auswahl.Begrenze();
                break;
        }
        if (IsEditing && (uint)BearbeiteteZeile >= (uint)ZeilenAnzahl) BearbeitenErzwungenBeenden();
        if (aenderung.Art != ZeilenAenderungsArt.Geladen && _gruppenSpalten.Count > 0) BaueGruppen();
        if (aenderung.Art is ZeilenAenderungsArt.Eingefuegt or ZeilenAenderungsArt.Entfernt or ZeilenAenderungsArt.Neu) _zellen.Clear();
        Zeilenbereich.Aendere(aenderung);
        if (Gruppen is not null && aenderung.Art != ZeilenAenderungsArt.Geladen) ZeilenNeuMessen();
    }

    /// <summary>Hat sich unter einer sortierten Sicht die Quelle geändert, folgt die Auswahl ihren Zeilen.</summary>
    private void OrdneAuswahlUm(SortierteQuelle sortiert)
    {
        var basis = sortiert.BasisAenderung;
        int Folge(int anzeige)
        {
            var b = sortiert.VorherBasisIndex(anzeige);
            if (b < 0) return -1;
            switch (basis.Art)
            {
                case ZeilenAenderungsArt.Eingefuegt when b >= basis.Index:
                    b += basis.Anzahl;
                    break;
                case ZeilenAenderungsArt.Entfernt when b >= basis.Index:
                    if (b < basis.Index + basis.Anzahl) return -1;
                    b -= basis.Anzahl;
                    break;
            }
            return sortiert.AnzeigeIndex(b);
        }
        var alt = new List<int>();
        foreach (var bereich in Auswahl.Bereiche)
            for (var i = bereich.Von; i < bereich.Bis && alt.Count < 100_000; i++)
                alt.Add(i);
        var aktuell = Folge(Auswahl.Aktuell);
        var anker = Folge(Auswahl.Anker);
        Auswahl.Leere();
        foreach (var i in alt)
        {
            var n = Folge(i);
            if (n >= 0) Auswahl.Fuege(n, n + 1);
        }
        Auswahl.SetzeAktuell(aktuell);
        Auswahl.SetzeAnker(anker);
    }

    #endregion

    #region Sortieren, Filtern, Gruppieren

    /// <summary>Ein Klick in den Kopf einer Spalte: <see cref="Sorting"/>, dann die Sortierung umschalten. Mit
    /// <paramref name="umschalt"/> kommt die Spalte als weitere Stufe hinzu.</summary>
    internal void KopfGeklickt(DataGridColumn spalte, bool umschalt)
    {
        if (!BeendeBearbeitung(DataGridEditAction.Commit)) return;
        var e = new DataGridSortingEventArgs(spalte);
        RaiseEvent(e);
        if (e.Handled) return;
        if (SortiereSelbst(spalte, umschalt)) return;
        var neu = spalte.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        if (!umschalt)
        {
            foreach (var eine in _sortierung)
                if (!ReferenceEquals(eine, spalte)) eine.SortDirection = null;
            _sortierung.Clear();
        }
        if (!_sortierung.Contains(spalte)) _sortierung.Add(spalte);
        spalte.SortDirection = neu;
        if (_basis is { LokalSortierbar: false, Sortierbar: { } sortierbar })
        {
            var liste = new List<Sortierung>();
            foreach (var s in _sortierung)
                if (s.SortierSchluessel is { Length: > 0 } schluessel && s.SortDirection is { } richtung)
                    liste.Add(new Sortierung(schluessel, richtung));
            try { sortierbar.Sortiere(liste); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
            return;
        }
        BaueSicht();
    }

    /// <summary>Eine Ableitung, die selbst sortiert, übernimmt den Klick und liefert <see langword="true"/>.</summary>
    private protected virtual bool SortiereSelbst(DataGridColumn spalte, bool umschalt) => false;

    /// <summary>Der Filtertext einer Spalte hat sich geändert.</summary>
    internal void FilterGeaendert(DataGridColumn spalte)
    {
        _kopfzeile?.ZeigeFilter(spalte);
        if (_basis is { LokalSortierbar: false, Filterbar: { } filterbar })
        {
            FilterSammeln();
            var liste = new List<Spaltenfilter>();
            foreach (var (s, vergleich, wert) in _filter)
                liste.Add(new Spaltenfilter(s.SortierSchluessel ?? "", vergleich, wert));
            try { filterbar.Filtere(liste); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
            return;
        }
        BeendeBearbeitung(DataGridEditAction.Cancel);
        SichtNeu();
    }

    /// <summary>Gruppiert die Zeilen nach den Werten der Spalten, eine Ebene je Spalte; ohne Spalten ungruppiert.</summary>
    public void GruppiereNach(params DataGridColumn[] spalten)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        PruefeZugriff();
        if (spalten.Length > Gruppierung.MaxEbenen)
            throw new ArgumentException($"Es gibt höchstens {Gruppierung.MaxEbenen} Gruppierungsebenen.", nameof(spalten));
        foreach (var spalte in spalten)
            if (spalte is null || !ReferenceEquals(spalte.Besitzer, this))
                throw new ArgumentException("Gruppiert wird nur nach Spalten dieses Gitters.", nameof(spalten));
        BeendeBearbeitung(DataGridEditAction.Cancel);
        _gruppenSpalten.Clear();
        _gruppenSpalten.AddRange(spalten);
        Zugeklappt.Clear();
        BaueSicht();
    }

    /// <summary>Klappt die Gruppe der Ebene auf oder zu, in der die Zeile liegt.</summary>
    internal void SchalteGruppe(int ebene, int zeile)
    {
        if (Gruppen is not { } gruppen || (uint)ebene >= (uint)gruppen.Ebenen || gruppen.Suche(ebene, zeile) is not { } gruppe) return;
        if (!Zugeklappt.Remove(gruppe.Schluessel)) Zugeklappt.Add(gruppe.Schluessel);
        if (IsEditing && BearbeiteteZeile >= gruppe.Von && BearbeiteteZeile < gruppe.Bis) BeendeBearbeitung(DataGridEditAction.Cancel);
        ZeilenNeu();
    }

    /// <summary>Ob die Zellen der Zeile gezeigt werden – nicht in einer zugeklappten Gruppe.</summary>
    internal bool ZeigtZellen(int index) => Gruppen is not { } gruppen || gruppen.Lage(index, Zugeklappt).Offen;

    /// <summary>Ob die Zeile ihre Details zeigt.</summary>
    internal bool ZeigtDetails(int index) => KannDetails && (RowDetailsVisibilityMode == DataGridRowDetailsVisibilityMode.Visible
        || (Zellmodus ? index == Auswahl.Aktuell : Auswahl.IstAusgewaehlt(index)));

    #endregion

    #region Spalten aus den Zeilen

    /// <summary>Legt je öffentlicher lesbarer Eigenschaft des Zeilentyps eine Spalte an: Wahrheitswerte als Kästchen,
    /// alles andere als Text.</summary>
    private void ErzeugeSpalten(IEnumerable zeilen)
    {
        var typ = ZeilenTyp(zeilen);
        if (typ is null || typ.IsValueType) return;
        foreach (var eigenschaft in typ.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!eigenschaft.CanRead || eigenschaft.GetIndexParameters().Length > 0 || eigenschaft.GetMethod is not { IsPublic: true }
                || eigenschaft.PropertyType.IsByRef || eigenschaft.PropertyType.IsPointer || eigenschaft.PropertyType.IsByRefLike) continue;
            Zellbindung bindung;
            try
            {
                var bau = typeof(DataGrid).GetMethod(nameof(BindungFuer), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .MakeGenericMethod(typ, eigenschaft.PropertyType);
                bindung = (Zellbindung)bau.Invoke(null, [eigenschaft])!;
            }
            catch (Exception ex)
            {
                Anwendung.Melde(ex);
                continue;
            }
            DataGridBoundColumn spalte = eigenschaft.PropertyType == typeof(bool) || eigenschaft.PropertyType == typeof(bool?)
                ? new DataGridCheckBoxColumn { IsThreeState = eigenschaft.PropertyType == typeof(bool?) }
                : new DataGridTextColumn();
            spalte.Header = eigenschaft.Name;
            spalte.SortMemberPath = eigenschaft.Name;
            spalte.Binding = bindung;
            Columns.Add(spalte);
        }
    }

    private static Type? ZeilenTyp(IEnumerable zeilen)
    {
        foreach (var schnittstelle in zeilen.GetType().GetInterfaces())
            if (schnittstelle.IsGenericType && schnittstelle.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                && schnittstelle.GetGenericArguments()[0] != typeof(object))
                return schnittstelle.GetGenericArguments()[0];
        foreach (var zeile in zeilen)
            if (zeile is not null) return zeile.GetType();
        return null;
    }

    private static Zellbindung BindungFuer<TZeile, TWert>(System.Reflection.PropertyInfo eigenschaft) where TZeile : class
    {
        var lesen = (Func<TZeile, TWert>)Delegate.CreateDelegate(typeof(Func<TZeile, TWert>), eigenschaft.GetMethod!);
        Action<TZeile, TWert>? schreiben = eigenschaft.SetMethod is { IsPublic: true } setter
            ? (Action<TZeile, TWert>)Delegate.CreateDelegate(typeof(Action<TZeile, TWert>), setter)
            : null;
        var pfad = Wellavik.UI.Bindung.BindingPath.Stufe(eigenschaft.Name, lesen, schreiben!);
        return Zellbindung.Aus(pfad, schreiben is not null);
    }

    #endregion
}

/// <summary>Ein Rechteck gewählter Zellen: die Zeilen <see cref="VonZeile"/> bis ausschließlich <see cref="BisZeile"/>
/// an den Spaltenstellen <see cref="VonStelle"/> bis ausschließlich <see cref="BisStelle"/>.</summary>
public readonly record struct Zellbereich(int VonZeile, int BisZeile, int VonStelle, int BisStelle)
{
    /// <summary>Ob die Zelle im Rechteck liegt.</summary>
    public bool Enthaelt(int zeile, int stelle) => zeile >= VonZeile && zeile < BisZeile && stelle >= VonStelle && stelle < BisStelle;

    /// <summary>Die Zahl der Zellen.</summary>
    public long Anzahl => (long)(BisZeile - VonZeile) * (BisStelle - VonStelle);
}

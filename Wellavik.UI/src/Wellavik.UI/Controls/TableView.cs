/*
 * Shows a TableRoot as a scrollable vertical stack of section title headers and rows, with the
 * ScrollViewer as the only visual child. Baue discards everything and rebuilds from Root whenever
 * Root changes, the root or a section collection changes, or a section's Title changes. Before
 * each rebuild it unsubscribes the previous root and the sections recorded in _abonniert, so
 * handlers do not pile up. When RowHeight or HasUnevenRows change, existing rows are only
 * refreshed through Hoehen, and each row asks HoeheFuer for its height. Rows use Nachbar to reach
 * the adjacent enabled row.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Wellavik.UI.Controls;

/// <summary>Container, der eine TableRoot als Abschnitte mit Zeilen darstellt.</summary>
public sealed class TableView : Control
{
    public static readonly WellavikProperty<TableRoot?> RootProperty = WellavikProperty.Register<TableView, TableRoot?>(nameof(Root), new PropertyMetadata<TableRoot?>(null)
    {
        Geaendert = static (o, _, _) => ((TableView)o).Baue(),
    });

    public static readonly WellavikProperty<TableIntent> IntentProperty = WellavikProperty.Register<TableView, TableIntent>(nameof(Intent), new PropertyMetadata<TableIntent>(TableIntent.Data));

    /// <summary>
    /// The value −1 means "use the default"; any other value must be finite and greater than zero,
    /// so 0 is rejected.
    /// </summary>
    public static readonly WellavikProperty<double> RowHeightProperty = WellavikProperty.Register<TableView, double>(nameof(RowHeight), new PropertyMetadata<double>(-1)
    {
        Validierung = static h => double.IsFinite(h) && (h > 0 || h == -1),
        Geaendert = static (o, _, _) => ((TableView)o).Hoehen(),
    });

    public static readonly WellavikProperty<bool> HasUnevenRowsProperty = WellavikProperty.Register<TableView, bool>(nameof(HasUnevenRows), new PropertyMetadata<bool>(false)
    {
        Geaendert = static (o, _, _) => ((TableView)o).Hoehen(),
    });

    private readonly StackPanel _inhalt;
    private readonly ScrollViewer _rollen;
    /// <summary>
    /// Root as of the last Baue. It is kept separately because during a rebuild Root already holds
    /// the new value, and the old root still has to be unsubscribed.
    /// </summary>
    private TableRoot? _wurzel;
    private readonly List<TableViewRow> _zeilen = [];
    private readonly List<UIElement> _koepfe = [];
    /// <summary>
    /// Sections carrying both the CollectionChanged and the PropertyChanged handler, so that Baue
    /// can detach exactly those.
    /// </summary>
    private readonly List<TableSection> _abonniert = [];

    public const double StandardZeilenhoehe = 44;

    public TableView()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Liste;
        Focusable = false;
        // The inner elements are created inside a Lizenzwaechter.Innen scope, as the headers and
        // rows are in Baue.
        using (Lizenzwaechter.Innen())
        {
            _inhalt = new StackPanel();
            _rollen = new ScrollViewer { Content = _inhalt };
            AddVisualChild(_rollen);
        }
    }

    public TableRoot? Root
    {
        get => GetValue(RootProperty);
        set => SetValue(RootProperty, value);
    }

    public TableIntent Intent
    {
        get => GetValue(IntentProperty);
        set => SetValue(IntentProperty, value);
    }

    /// <summary>Standard-Zeilenhöhe; –1 = nach Stil (44 geräte-neutral).</summary>
    public double RowHeight
    {
        get => GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    /// <summary>Ungleiche Zeilenhöhen je Zelle (Zelle.Height).</summary>
    public bool HasUnevenRows
    {
        get => GetValue(HasUnevenRowsProperty);
        set => SetValue(HasUnevenRowsProperty, value);
    }

    /// <summary>Aktuell aufgebaute Zeilen.</summary>
    public IReadOnlyList<TableViewRow> Rows => _zeilen;

    /// <summary>Aktuell aufgebaute Abschnittsüberschriften.</summary>
    public IReadOnlyList<UIElement> SectionHeaders => _koepfe;

    /// <summary>
    /// With uniform rows, a positive RowHeight is used, otherwise 44. With uneven rows, the cell's
    /// own Height is used when it is non-negative, otherwise NaN. For example, RowHeight −1 with
    /// HasUnevenRows false gives 44, and a cell Height of −1 with HasUnevenRows true gives NaN.
    /// </summary>
    internal double HoeheFuer(Cell zelle)
    {
        if (!HasUnevenRows)
            return RowHeight > 0 ? RowHeight : StandardZeilenhoehe;
        return zelle.Height >= 0 ? zelle.Height : double.NaN;
    }

    internal TableViewRow? Nachbar(TableViewRow zeile, int richtung)
    {
        // Steps by richtung, skipping disabled rows, and returns null past either end. A row not
        // in the list has index −1, so direction +1 yields the first enabled row while −1 starts
        // at −2 and yields null.
        var i = _zeilen.IndexOf(zeile) + richtung;
        while (i >= 0 && i < _zeilen.Count)
        {
            if (_zeilen[i].IsEnabled)
                return _zeilen[i];
            i += richtung;
        }
        return null;
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _rollen.Measure(verfuegbar);
        return _rollen.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _rollen.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    private void Hoehen()
    {
        foreach (var z in _zeilen)
            z.Aktualisiere();
    }

    private void Geaendert(object? sender, NotifyCollectionChangedEventArgs e) => Baue();

    /// <summary>
    /// Only a Title change rebuilds the view; other section property changes are ignored.
    /// </summary>
    private void TitelGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TableSection.Title))
            Baue();
    }

    /// <summary>
    /// Recurses through visual children, clearing each ContentPresenter immediately instead of
    /// descending into it.
    /// </summary>
    private static void Leere(Visual v)
    {
        for (var i = 0; i < v.VisualChildrenCount; i++)
        {
            var kind = v.GetVisualChild(i);
            if (kind is ContentPresenter cp)
                cp.LeereSofort();
            else
                Leere(kind);
        }
    }

    private void Baue()
    {
        if (_wurzel is not null)
            _wurzel.CollectionChanged -= Geaendert;
        foreach (var s in _abonniert)
        {
            s.CollectionChanged -= Geaendert;
            ((INotifyPropertyChanged)s).PropertyChanged -= TitelGeaendert;
        }
        _abonniert.Clear();
        foreach (var z in _zeilen)
        {
            // The cell's back-link is cleared only if it still points to this row, so a link that
            // has been reassigned elsewhere is kept.
            if (ReferenceEquals(z.Cell.Zeile, z))
                z.Cell.Zeile = null;
            z.Content = null;
            Leere(z);
        }
        _zeilen.Clear();
        _koepfe.Clear();
        _inhalt.Children.Clear();
        _wurzel = Root;
        if (_wurzel is null)
            return;
        _wurzel.CollectionChanged += Geaendert;
        using var _ = Lizenzwaechter.Innen();
        foreach (var abschnitt in _wurzel)
        {
            if (abschnitt is null)
                continue;
            abschnitt.CollectionChanged += Geaendert;
            ((INotifyPropertyChanged)abschnitt).PropertyChanged += TitelGeaendert;
            _abonniert.Add(abschnitt);
            // A section with an empty title gets no header but stays subscribed, so setting a
            // title later triggers a rebuild that adds one.
            if (!string.IsNullOrEmpty(abschnitt.Title))
            {
                var kopf = new TextBlock { Text = abschnitt.Title, Margin = new Thickness(12, 16, 12, 6), Opacity = 0.7 };
                kopf.SetValue(TextElement.FontWeightProperty, 600);
                TextElement.SetFontSize(kopf, 12);
                kopf.Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Text;
                _koepfe.Add(kopf);
                _inhalt.Children.Add(kopf);
            }
            foreach (var z in abschnitt)
            {
                if (z is null)
                    continue;
                // The cell is linked to its row before BaueInhalt runs, and Aktualisiere then
                // applies the height from HoeheFuer.
                var zeile = new TableViewRow(this, z);
                z.Zeile = zeile;
                zeile.Content = z.BaueInhalt();
                zeile.Aktualisiere();
                _zeilen.Add(zeile);
                _inhalt.Children.Add(zeile);
            }
        }
    }
}

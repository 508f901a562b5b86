using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Spalte des <see cref="DataGrid"/>: Kopf, Breite, Sortierung und Filter. Wie die Zelle ihre Zeile zeigt,
/// bearbeitet, vergleicht und kopiert, bestimmen die Ableitungen.
/// </summary>
public abstract class DataGridColumn : WellavikObject
{
    /// <summary>Der Kopf der Spalte; ein Text oder ein Element.</summary>
    public static readonly WellavikProperty<object?> HeaderProperty =
        WellavikProperty.Register<DataGridColumn, object?>(nameof(Header), new PropertyMetadata<object?>(null)
        {
            Geaendert = static (o, _, neu) => ((DataGridColumn)o).KopfGeaendert(neu),
        });

    /// <summary>Die Breite: fest in Pixeln, nach dem Inhalt (Vorgabe) oder als Anteil am übrigen Platz.</summary>
    public static readonly WellavikProperty<GridLength> WidthProperty =
        WellavikProperty.Register<DataGridColumn, GridLength>(nameof(Width), new PropertyMetadata<GridLength>(GridLength.Auto)
        {
            Geaendert = static (o, _, _) => ((DataGridColumn)o).Besitzer?.BreitenGeaendert(),
        });

    /// <summary>Die kleinste Breite der Spalte.</summary>
    public static readonly WellavikProperty<double> MinWidthProperty =
        WellavikProperty.Register<DataGridColumn, double>(nameof(MinWidth), new PropertyMetadata<double>(20d)
        {
            Validierung = static w => double.IsFinite(w) && w >= 0d,
            Geaendert = static (o, _, _) => ((DataGridColumn)o).Besitzer?.BreitenGeaendert(),
        });

    /// <summary>Ob die Spalte gezeigt wird.</summary>
    public static readonly WellavikProperty<Visibility> VisibilityProperty =
        WellavikProperty.Register<DataGridColumn, Visibility>(nameof(Visibility), new PropertyMetadata<Visibility>(Visibility.Visible)
        {
            Geaendert = static (o, _, _) => ((DataGridColumn)o).Besitzer?.SpaltenStrukturGeaendert(null),
        });

    /// <summary>Die Sortierrichtung; <see langword="null"/>, wo nicht nach der Spalte sortiert ist.</summary>
    public static readonly WellavikProperty<ListSortDirection?> SortDirectionProperty =
        WellavikProperty.Register<DataGridColumn, ListSortDirection?>(nameof(SortDirection), new PropertyMetadata<ListSortDirection?>(null)
        {
            Geaendert = static (o, _, neu) =>
            {
                if (((DataGridColumn)o).Kopf is { } kopf) kopf.SortDirection = neu;
            },
        });

    /// <summary>Der Schlüssel, unter dem eine Quelle, die selbst sortiert oder filtert, die Spalte kennt.</summary>
    public static readonly WellavikProperty<string?> SortMemberPathProperty =
        WellavikProperty.Register<DataGridColumn, string?>(nameof(SortMemberPath), new PropertyMetadata<string?>(null));

    /// <summary>Ob die Breite mit der Maus an der Kopfkante gezogen werden darf.</summary>
    public static readonly WellavikProperty<bool> CanUserResizeProperty =
        WellavikProperty.Register<DataGridColumn, bool>(nameof(CanUserResize), new PropertyMetadata<bool>(true));

    /// <summary>Ob die Spalte mit der Maus an eine andere Stelle gezogen werden darf.</summary>
    public static readonly WellavikProperty<bool> CanUserReorderProperty =
        WellavikProperty.Register<DataGridColumn, bool>(nameof(CanUserReorder), new PropertyMetadata<bool>(true));

    /// <summary>Der Filtertext der Spalte, wie ihn <see cref="Spaltenfilter.Zerlege"/> liest; leer filtert nicht.</summary>
    public static readonly WellavikProperty<string?> FilterTextProperty =
        WellavikProperty.Register<DataGridColumn, string?>(nameof(FilterText), new PropertyMetadata<string?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGridColumn)o).Besitzer?.FilterGeaendert((DataGridColumn)o),
        });

    private DataGrid? _besitzer;

    /// <summary>Der Kopf der Spalte.</summary>
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>Die Breite der Spalte.</summary>
    public GridLength Width
    {
        get => GetValue(WidthProperty);
        set => SetValue(WidthProperty, value);
    }

    /// <summary>Die kleinste Breite der Spalte.</summary>
    public double MinWidth
    {
        get => GetValue(MinWidthProperty);
        set => SetValue(MinWidthProperty, value);
    }

    /// <summary>Ob die Spalte gezeigt wird.</summary>
    public Visibility Visibility
    {
        get => GetValue(VisibilityProperty);
        set => SetValue(VisibilityProperty, value);
    }

    /// <summary>Die Sortierrichtung der Spalte.</summary>
    public ListSortDirection? SortDirection
    {
        get => GetValue(SortDirectionProperty);
        set => SetValue(SortDirectionProperty, value);
    }

    /// <summary>Der Schlüssel für eine selbst sortierende oder filternde Quelle.</summary>
    public string? SortMemberPath
    {
        get => GetValue(SortMemberPathProperty);
        set => SetValue(SortMemberPathProperty, value);
    }

    /// <summary>Ob die Breite gezogen werden darf.</summary>
    public bool CanUserResize
    {
        get => GetValue(CanUserResizeProperty);
        set => SetValue(CanUserResizeProperty, value);
    }

    /// <summary>Ob die Spalte umgestellt werden darf.</summary>
    public bool CanUserReorder
    {
        get => GetValue(CanUserReorderProperty);
        set => SetValue(CanUserReorderProperty, value);
    }

    /// <summary>Der Filtertext der Spalte.</summary>
    public string? FilterText
    {
        get => GetValue(FilterTextProperty);
        set => SetValue(FilterTextProperty, value);
    }

    /// <summary>Die zuletzt verteilte Breite.</summary>
    public double ActualWidth { get; internal set; }

    /// <summary>Das Gitter, in dem die Spalte steht; <see langword="null"/> außerhalb.</summary>
    public DataGrid? Besitzer
    {
        get => _besitzer;
        internal set
        {
            if (ReferenceEquals(value, _besitzer)) return;
            _besitzer = value;
            BesitzerGewechselt(value);
        }
    }

    /// <summary>Der Spaltenkopf, solange die Spalte in einem Gitter steht.</summary>
    internal DataGridColumnHeader? Kopf { get; set; }

    /// <summary>Meldet dem Gitter, dass die Zellen der Spalte neu gebildet werden müssen.</summary>
    protected internal void InhaltGeaendert() => Besitzer?.SpalteGeaendert(this);

    private void KopfGeaendert(object? neu)
    {
        if (Kopf is { } kopf) kopf.Content = neu;
        Besitzer?.BreitenGeaendert();
    }

    /// <summary>Nach dem Wechsel des Gitters.</summary>
    internal virtual void BesitzerGewechselt(DataGrid? grid) { }

    /// <summary>Das Element einer Zelle; es zeigt später jede Zeile über <see cref="ZeigeWert"/>.</summary>
    protected internal abstract UIElement ErzeugeElement();

    /// <summary>Zeigt die Zeile im Element der Zelle.</summary>
    protected internal abstract void ZeigeWert(UIElement element, object? zeile, ZeilenZustand zustand);

    /// <summary>Ob sich Zellen der Spalte bearbeiten lassen.</summary>
    protected internal virtual bool IstBearbeitbar => false;

    /// <summary>Ob die Zelle die Höhe einer Zeile freier Höhe mitbestimmt.</summary>
    protected internal virtual bool BestimmtZeilenhoehe => false;

    /// <summary>Der Schlüssel, unter dem eine selbst sortierende Quelle die Spalte sortiert.</summary>
    protected internal virtual string? SortierSchluessel => SortMemberPath;

    /// <summary>Ob ein Druck den Wert sofort schaltet, statt einen Editor zu öffnen.</summary>
    internal virtual bool IstSofortSchalter => false;

    /// <summary>Schaltet den Wert der Zeile; nur für <see cref="IstSofortSchalter"/>-Spalten.</summary>
    internal virtual bool Schalte(object? zeile, out string? fehler)
    {
        fehler = "Die Zelle lässt sich nicht schalten.";
        return false;
    }

    /// <summary>Der Editor der Spalte; <see langword="null"/>, wo sie keinen hat.</summary>
    protected internal virtual UIElement? ErzeugeEditor() => null;

    /// <summary>Legt den Wert der Zeile in den Editor; <paramref name="startText"/> ersetzt ihn, wo die Bearbeitung mit
    /// einem getippten Zeichen beginnt.</summary>
    protected internal virtual bool ZeigeImEditor(UIElement editor, object? zeile, string? startText) => false;

    /// <summary>Gibt den Fokus in den Editor.</summary>
    protected internal virtual void FokussiereEditor(UIElement editor, bool markieren) => editor.Focus();

    /// <summary>Gibt den Editor nach der Bearbeitung frei.</summary>
    protected internal virtual void GibEditorFrei(UIElement editor) { }

    /// <summary>Schreibt den Wert des Editors in die Zeile; <see langword="false"/> mit dem Grund in
    /// <paramref name="fehler"/>.</summary>
    protected internal virtual bool Uebernimm(UIElement editor, object? zeile, out string? fehler)
    {
        fehler = null;
        return true;
    }

    /// <summary>Der Text der Zelle für Kopie und Export; liefert die Zahl der geschriebenen Zeichen.</summary>
    protected internal virtual int FormatiereKopie(object? zeile, Span<char> ziel, IFormatProvider kultur) => 0;

    /// <summary>Vergleicht die Zellen zweier Zeilen für die Sortierung.</summary>
    protected internal virtual int Vergleiche(Sortierlauf lauf, object? a, object? b) => 0;
}

/// <summary>
/// Eine Spalte, deren Zellen einen Wert der Zeile über eine <see cref="Zellbindung"/> lesen und schreiben.
/// </summary>
public abstract class DataGridBoundColumn : DataGridColumn
{
    /// <summary>Der Weg zum Wert der Zeile.</summary>
    public static readonly WellavikProperty<Zellbindung?> BindingProperty =
        WellavikProperty.Register<DataGridBoundColumn, Zellbindung?>(nameof(Binding), new PropertyMetadata<Zellbindung?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGridBoundColumn)o).InhaltGeaendert(),
        });

    /// <summary>Der Weg zum Wert der Zeile.</summary>
    public Zellbindung? Binding
    {
        get => GetValue(BindingProperty);
        set => SetValue(BindingProperty, value);
    }

    /// <summary>Das Gitter der Spalte.</summary>
    public DataGrid? DataGridOwner => Besitzer;

    /// <inheritdoc/>
    protected internal override bool IstBearbeitbar => Binding is { Schreibbar: true };

    /// <inheritdoc/>
    protected internal override int Vergleiche(Sortierlauf lauf, object? a, object? b)
        => Binding is { } bindung ? lauf.Vergleiche(bindung, a, b) : 0;

    /// <inheritdoc/>
    protected internal override int FormatiereKopie(object? zeile, Span<char> ziel, IFormatProvider kultur)
        => Binding is { } bindung && zeile is not null ? bindung.Formatiere(zeile, ziel, null, kultur) : 0;

    /// <summary>Schreibt einen eingefügten Text in die Zelle der Zeile.</summary>
    protected internal virtual bool SchreibeEingefuegt(object? zeile, string text, out string? fehler)
    {
        if (Binding is not { } bindung || zeile is null)
        {
            fehler = "Die Zelle lässt sich nicht bearbeiten.";
            return false;
        }
        return bindung.SchreibeText(zeile, text.AsSpan(), CultureInfo.CurrentCulture, out fehler);
    }
}

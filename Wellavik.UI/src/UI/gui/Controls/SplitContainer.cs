using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using System;
using System.ComponentModel;


namespace Wellavik.UI.Controls;


/// <summary>Ein Behälter mit zwei Bereichen und einem ziehbaren Teiler.</summary>
/// <remarks>
///   <para>
///     Die Bereiche sind zwei <see cref="ContentPresenter"/>-Bereiche im eigenen
///     <see cref="Grid"/>-Vorlagenrumpf, dazwischen liegt ein <see cref="GridSplitter"/>.
///     Die Mindestgrößen (<see cref="Panel1MinSize"/>/<see cref="Panel2MinSize"/>)
///     und der Festpunkt (<see cref="FixedPanel"/>) begrenzen die Verstellung.
///   </para>
///   <para>
///     <b>Zahlen.</b> Die Lage des Teilers gibt der Anwender vor (<see cref="SplitterDistance"/>);
///     beim Anordnen wird sie mit den Grenzen und der Breite des Teilers zu Rasterlängen
///     zusammengesetzt und nach der Anordnung am tatsächlichen Ergebnis nachgezogen.
///   </para>
/// </remarks>
[DefaultEvent(nameof(SplitterMoved))]
[AblageVorgabe("Width=\"200\" Height=\"100\"")]
public class SplitContainer : Control
{
    private bool _ausstehend = true;
    private Grid? _raster;
    private ContentPresenter? _eins;
    private ContentPresenter? _zwei;
    private GridSplitter? _teiler;
    private SplitterCancelEventArgs? _argumente;
    private bool _stumm;
    private double _letzteAchse;


    /// <summary>Der Inhalt des ersten Bereichs (Spalte beziehungsweise Zeile 0).</summary>
    public static readonly WellavikProperty<object?> Panel1Property =
        WellavikProperty.Register<SplitContainer, object?>(nameof(Panel1));

    /// <summary>Der Inhalt des zweiten Bereichs (Spalte beziehungsweise Zeile 2).</summary>
    public static readonly WellavikProperty<object?> Panel2Property =
        WellavikProperty.Register<SplitContainer, object?>(nameof(Panel2));

    /// <summary>Die Schnittrichtung. <see cref="Layout.Orientation.Vertical"/> schneidet links und rechts.</summary>
    public static readonly WellavikProperty<Layout.Orientation> OrientationProperty =
        WellavikProperty.Register<SplitContainer, Layout.Orientation>(
            nameof(Orientation),
            new PropertyMetadata<Layout.Orientation>(Layout.Orientation.Vertical)
            {
                Validierung = static (Layout.Orientation w) => w is Layout.Orientation.Horizontal or Layout.Orientation.Vertical,
                Geaendert = static (WellavikObject o, Layout.Orientation _, Layout.Orientation _) => ((SplitContainer)o).Ungueltig()
            });

    /// <summary>Der Bereichsanteil des ersten Panels; der Anwender steuert ihn über den Teiler.</summary>
    public static readonly WellavikProperty<double> SplitterDistanceProperty =
        Mass(nameof(SplitterDistance), standard: 50);

    /// <summary>Die Breite des Teilers an der Schnittfuge.</summary>
    public static readonly WellavikProperty<double> SplitterWidthProperty =
        Mass(nameof(SplitterWidth), standard: 4);

    /// <summary>Die kleinste Breite des ersten Bereichs.</summary>
    public static readonly WellavikProperty<double> Panel1MinSizeProperty =
        Mass(nameof(Panel1MinSize), standard: 25);

    /// <summary>Die kleinste Breite des zweiten Bereichs.</summary>
    public static readonly WellavikProperty<double> Panel2MinSizeProperty =
        Mass(nameof(Panel2MinSize), standard: 25);

    /// <summary>Welcher Bereich bei einer Größenänderung der Fläche seine Breite behält.</summary>
    /// <remarks>
    ///   <list type="bullet">
    ///     <item><see cref="Controls.FixedPanel.Panel1"/>: Der erste Bereich behält seine Breite.</item>
    ///     <item><see cref="Controls.FixedPanel.Panel2"/>: Der zweite Bereich behält seine Breite.</item>
    ///     <item><see cref="Controls.FixedPanel.None"/>: Beide Bereiche teilen sich die Änderung im Verhältnis ihrer Breite.</item>
    ///   </list>
    /// </remarks>
    public static readonly WellavikProperty<FixedPanel> FixedPanelProperty =
        WellavikProperty.Register<SplitContainer, FixedPanel>(
            nameof(FixedPanel),
            new PropertyMetadata<FixedPanel>(Controls.FixedPanel.None)
            {
                Validierung = static (FixedPanel w) => w is Controls.FixedPanel.None or Controls.FixedPanel.Panel1 or Controls.FixedPanel.Panel2,
                Geaendert = static (WellavikObject o, FixedPanel _, FixedPanel _) => ((SplitContainer)o).Ungueltig()
            });

    /// <summary>Sperrt das Ziehen des Teilers.</summary>
    public static readonly WellavikProperty<bool> IsSplitterFixedProperty =
        Schalter(nameof(IsSplitterFixed));

    /// <summary>Blendet den ersten Bereich aus; das andere nimmt den frei werdenden Platz.</summary>
    public static readonly WellavikProperty<bool> Panel1CollapsedProperty =
        Schalter(nameof(Panel1Collapsed));

    /// <summary>Blendet den zweiten Bereich aus; das andere nimmt den frei werdenden Platz.</summary>
    public static readonly WellavikProperty<bool> Panel2CollapsedProperty =
        Schalter(nameof(Panel2Collapsed));

    /// <summary>Die Standardoberfläche: ein <see cref="Grid"/> mit zwei
    /// <see cref="ContentPresenter"/>-Bereichen und einem zwischengelegten <see cref="GridSplitter"/>.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SplitContainer>(static (_, k) =>
    {
        Grid raster = k.Teil("PART_Raster", new Grid());
        ContentPresenter eins = k.Teil("PART_Bereich1", new ContentPresenter());
        ContentPresenter zwei = k.Teil("PART_Bereich2", new ContentPresenter());
        GridSplitter teiler = k.Teil("PART_Teiler", new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch });
        k.Binde(eins, ContentPresenter.ContentProperty, Panel1Property);
        k.Binde(zwei, ContentPresenter.ContentProperty, Panel2Property);
        raster.Children.Add(eins);
        raster.Children.Add(zwei);
        raster.Children.Add(teiler);
        return raster;
    });


    static SplitContainer()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(SplitContainer), false);
    }


    /// <summary>Der Inhalt des ersten Bereichs.</summary>
    public object? Panel1
    {
        get => GetValue<object?>(Panel1Property);
        set => SetValue<object?>(Panel1Property, value);
    }

    /// <summary>Der Inhalt des zweiten Bereichs.</summary>
    public object? Panel2
    {
        get => GetValue<object?>(Panel2Property);
        set => SetValue<object?>(Panel2Property, value);
    }

    /// <summary>Die Schnittrichtung. <see cref="Layout.Orientation.Vertical"/> schneidet Links-Rechts.</summary>
    public Layout.Orientation Orientation
    {
        get => GetValue<Layout.Orientation>(OrientationProperty);
        set => SetValue<Layout.Orientation>(OrientationProperty, value);
    }

    /// <summary>Der Bereichsanteil des ersten Panels. Der Anwender steuert ihn über den Teiler.</summary>
    public double SplitterDistance
    {
        get => GetValue<double>(SplitterDistanceProperty);
        set => SetValue<double>(SplitterDistanceProperty, value);
    }

    /// <summary>Die Breite des Teilers an der Schnittfuge.</summary>
    public double SplitterWidth
    {
        get => GetValue<double>(SplitterWidthProperty);
        set => SetValue<double>(SplitterWidthProperty, value);
    }

    /// <summary>Die Mindestbreite des ersten Bereichs.</summary>
    public double Panel1MinSize
    {
        get => GetValue<double>(Panel1MinSizeProperty);
        set => SetValue<double>(Panel1MinSizeProperty, value);
    }

    /// <summary>Die Mindestbreite des zweiten Bereichs.</summary>
    public double Panel2MinSize
    {
        get => GetValue<double>(Panel2MinSizeProperty);
        set => SetValue<double>(Panel2MinSizeProperty, value);
    }

    /// <summary>Welcher Bereich bei einer Größenänderung der Fläche seine Breite behält.</summary>
    public FixedPanel FixedPanel
    {
        get => GetValue<FixedPanel>(FixedPanelProperty);
        set => SetValue<FixedPanel>(FixedPanelProperty, value);
    }

    /// <summary>Sperrt das Ziehen des Teilers.</summary>
    public bool IsSplitterFixed
    {
        get => GetValue<bool>(IsSplitterFixedProperty);
        set => SetValue<bool>(IsSplitterFixedProperty, value);
    }

    /// <summary>Blendet den ersten Bereich aus; das andere nimmt den frei werdenden Platz.</summary>
    public bool Panel1Collapsed
    {
        get => GetValue<bool>(Panel1CollapsedProperty);
        set => SetValue<bool>(Panel1CollapsedProperty, value);
    }

    /// <summary>Blendet den zweiten Bereich aus; das andere nimmt den frei werdenden Platz.</summary>
    public bool Panel2Collapsed
    {
        get => GetValue<bool>(Panel2CollapsedProperty);
        set => SetValue<bool>(Panel2CollapsedProperty, value);
    }


    /// <summary>Der Teiler soll bewegt werden; die Bewegung lässt sich abbrechen.</summary>
    public event EventHandler<SplitterCancelEventArgs>? SplitterMoving;

    /// <summary>Die Teilerbewegung ist abgeschlossen.</summary>
    public event EventHandler? SplitterMoved;


    protected override ControlTemplate? StandardVorlage => Standard;


    private static WellavikProperty<double> Mass(string name, double standard) =>
        WellavikProperty.Register<SplitContainer, double>(name,
            new PropertyMetadata<double>(standard)
            {
                Validierung = static (double w) => double.IsFinite(w) && w >= 0d,
                Geaendert = static (WellavikObject o, double _, double _) => ((SplitContainer)o).Ungueltig()
            });


    /// <summary>Ein <see cref="bool"/>-Schalter, bei dessen Änderung die Anordnung neu hergestellt wird.</summary>
    private static WellavikProperty<bool> Schalter(string name) =>
        WellavikProperty.Register<SplitContainer, bool>(name,
            new PropertyMetadata<bool>(false)
            {
                Geaendert = static (WellavikObject o, bool _, bool _) => ((SplitContainer)o).Ungueltig()
            });


    /// <summary>Meldet die Sperre am Teiler an und stellt die Anordnung neu her.</summary>
    private void Ungueltig()
    {
        if (_teiler is { } t)
        {
            t.IsEnabled = !IsSplitterFixed;
        }
        if (_stumm)
        {
            return;
        }
        _ausstehend = true;
        InvalidateMeasure();
    }


    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _raster = GetTemplateChild<Grid>("PART_Raster", false);
        _eins = GetTemplateChild<ContentPresenter>("PART_Bereich1", false);
        _zwei = GetTemplateChild<ContentPresenter>("PART_Bereich2", false);
        _teiler = GetTemplateChild<GridSplitter>("PART_Teiler", false);
        if (_teiler is { } t)
        {
            t.VorBewegung = VorBewegung;
            t.NachBewegung = NachBewegung;
        }
        // Die alte Anordnung gehört dem alten Raster; die nächste Messung stellt sie neu her.
        _ausstehend = true;
    }


    // -----------------------------------------------------------------
    //  Anordnung
    // -----------------------------------------------------------------


    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        ApplyTemplate();
        if (_ausstehend)
        {
            double achse = Orientation == Layout.Orientation.Vertical ? verfuegbar.Width : verfuegbar.Height;
            if (!double.IsFinite(achse))
            {
                achse = _letzteAchse;
            }
            if (achse > 0d)
            {
                WendeAn(achse);
            }
        }
        return base.MeasureOverride(verfuegbar);
    }


    /// <inheritdoc />
    protected override Size ArrangeOverride(Size endgroesse)
    {
        double achse = Orientation == Layout.Orientation.Vertical ? endgroesse.Width : endgroesse.Height;
        _letzteAchse = achse;
        bool neuAngeordnet = false;
        if (_ausstehend && achse > 0d)
        {
            WendeAn(achse);
            neuAngeordnet = true;
        }
        Size gebraucht = base.ArrangeOverride(endgroesse);
        if (!neuAngeordnet && !_ausstehend)
        {
            FuehreNach();
        }
        return gebraucht;
    }


    /// <summary>Stellt aus <see cref="SplitterDistance"/> die Spuren und Grenzen des Rasters auf.</summary>
    private void WendeAn(double gesamt)
    {
        if (_raster is not { } raster || _eins is not { } eins || _zwei is not { } zwei || _teiler is not { } teiler)
        {
            return;
        }
        _ausstehend = false;
        bool spalten = Orientation == Layout.Orientation.Vertical;
        Layout.DefinitionBase spurEins, spurTeiler, spurZwei;
        if (spalten)
        {
            if (raster.RowDefinitions.Count > 0)
            {
                raster.RowDefinitions.Clear();
            }
            while (raster.ColumnDefinitions.Count < 3)
            {
                raster.ColumnDefinitions.Add(new ColumnDefinition());
            }
            (spurEins, spurTeiler, spurZwei) = (raster.ColumnDefinitions[0], raster.ColumnDefinitions[1], raster.ColumnDefinitions[2]);
        }
        else
        {
            if (raster.ColumnDefinitions.Count > 0)
            {
                raster.ColumnDefinitions.Clear();
            }
            while (raster.RowDefinitions.Count < 3)
            {
                raster.RowDefinitions.Add(new RowDefinition());
            }
            (spurEins, spurTeiler, spurZwei) = (raster.RowDefinitions[0], raster.RowDefinitions[1], raster.RowDefinitions[2]);
        }

        PlatziereKind(eins, spalten, 0);
        PlatziereKind(teiler, spalten, 1);
        PlatziereKind(zwei, spalten, 2);
        bool aus1 = Panel1Collapsed;
        bool aus2 = Panel2Collapsed;
        eins.Visibility = aus1 ? Visibility.Collapsed : Visibility.Visible;
        zwei.Visibility = aus2 ? Visibility.Collapsed : Visibility.Visible;
        teiler.Visibility = aus1 || aus2 ? Visibility.Collapsed : Visibility.Visible;
        teiler.ResizeDirection = spalten ? GridResizeDirection.Columns : GridResizeDirection.Rows;
        teiler.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        teiler.IsEnabled = !IsSplitterFixed;

        if (aus1 || aus2)
        {
            // Ein ausgeblendeter Bereich bleibt bei Breite null; der andere füllt als Sternspur alles.
            Setze(spurEins, aus1 ? Layout.GridLength.Pixel(0) : Layout.GridLength.Star(1), min: 0,
                max: aus1 ? 0 : double.PositiveInfinity);
            Setze(spurTeiler, Layout.GridLength.Pixel(0), min: 0, max: double.PositiveInfinity);
            Setze(spurZwei, aus2 ? Layout.GridLength.Pixel(0) : Layout.GridLength.Star(1), min: 0,
                max: aus2 ? 0 : double.PositiveInfinity);
            return;
        }

        double teilerBreite = SplitterWidth;
        double m1 = Panel1MinSize;
        double m2 = Panel2MinSize;
        // Fläche ohne Teilerspur; der wirksame Anteil liegt zwischen den Bereichsgrenzen und nie über der Fläche.
        double fläche = Math.Max(0d, gesamt - teilerBreite);
        double sd = Math.Min(Math.Clamp(SplitterDistance, m1, Math.Max(m1, fläche - m2)), fläche);
        SetzeDistanz(sd);
        double s2 = fläche - sd;

        switch (FixedPanel)
        {
            case Controls.FixedPanel.Panel1:
                Setze(spurEins, Layout.GridLength.Pixel(sd), m1, double.PositiveInfinity);
                Setze(spurZwei, Layout.GridLength.Star(1), m2, double.PositiveInfinity);
                break;
            case Controls.FixedPanel.Panel2:
                Setze(spurEins, Layout.GridLength.Star(1), m1, double.PositiveInfinity);
                Setze(spurZwei, Layout.GridLength.Pixel(s2), m2, double.PositiveInfinity);
                break;
            default:
                bool vorAlle = sd + s2 <= 0d;
                Setze(spurEins, Layout.GridLength.Star(vorAlle ? 1 : sd), m1, double.PositiveInfinity);
                Setze(spurZwei, Layout.GridLength.Star(vorAlle ? 1 : s2), m2, double.PositiveInfinity);
                break;
        }
        Setze(spurTeiler, Layout.GridLength.Pixel(teilerBreite), 0, double.PositiveInfinity);
        SetzeGrenzen(spalten, gesamt);
    }


    /// <summary>Begrenzt den festgehaltenen Bereich so, dass der andere seine Mindestbreite auf der verfügbaren Fläche behält.</summary>
    private void SetzeGrenzen(bool spalten, double gesamt)
    {
        if (_raster is not { } raster || FixedPanel == Controls.FixedPanel.None)
        {
            return;
        }

        if (spalten ? raster.ColumnDefinitions.Count != 3 : raster.RowDefinitions.Count != 3)
        {
            return;
        }
        // Fläche ohne Teilerspur, genau wie bei der Aufstellung.
        double fläche = Math.Max(0d, gesamt - SplitterWidth);
        Layout.DefinitionBase eins = spalten ? raster.ColumnDefinitions[0] : raster.RowDefinitions[0];
        Layout.DefinitionBase zwei = spalten ? raster.ColumnDefinitions[2] : raster.RowDefinitions[2];
        if (FixedPanel == Controls.FixedPanel.Panel1)
        {
            eins.Max = Math.Max(Panel1MinSize, fläche - Panel2MinSize);
        }
        else
        {
            zwei.Max = Math.Max(Panel2MinSize, fläche - Panel1MinSize);
        }
    }


    private static void Setze(Layout.DefinitionBase spur, Layout.GridLength laenge, double min, double max)
    {
        spur.Min = min;
        spur.Max = max;
        spur.Laenge = laenge;
    }


    /// <summary>Hängt ein Kind in Spalte/Zeile <paramref name="index"/> des Behälterrasters.</summary>
    private static void PlatziereKind(UIElement kind, bool spalten, int index)
    {
        Layout.Grid.SetColumn(kind, spalten ? index : 0);
        Layout.Grid.SetRow(kind, spalten ? 0 : index);
    }


    /// <summary>Setzt <see cref="SplitterDistance"/>, ohne über <see cref="Ungueltig"/> eine neue Anordnung anzufordern.</summary>
    private void SetzeDistanz(double wert)
    {
        if (!double.IsFinite(wert) || wert < 0)
        {
            wert = 0;
        }
        if (SplitterDistance == wert)
        {
            return;
        }
        bool stumm = _stumm;
        _stumm = true;
        try
        {
            SplitterDistance = wert;
        }
        finally
        {
            _stumm = stumm;
        }
    }


    /// <summary>Zieht <see cref="SplitterDistance"/> nach der Anordnung an die tatsächliche Breite des ersten Bereichs nach.</summary>
    private void FuehreNach()
    {
        if (_raster is not { } raster || Panel1Collapsed || Panel2Collapsed)
        {
            return;
        }
        bool spalten = Orientation == Layout.Orientation.Vertical;
        SetzeGrenzen(spalten, _letzteAchse);
        double wert;
        if (spalten)
        {
            if (raster.ColumnDefinitions.Count != 3)
            {
                return;
            }
            wert = raster.ColumnDefinitions[0].ActualWidth;
        }
        else
        {
            if (raster.RowDefinitions.Count != 3)
            {
                return;
            }
            wert = raster.RowDefinitions[0].ActualHeight;
        }
        if (double.IsFinite(wert) && Math.Abs(wert - SplitterDistance) > 1e-6)
        {
            SetzeDistanz(wert);
        }
    }


    /// <summary>Meldet <see cref="SplitterMoving"/> und übernimmt den vorgeschlagenen Wert, wenn die Bewegung nicht abgebrochen wird.</summary>
    private bool VorBewegung(double neu)
    {
        SplitterCancelEventArgs args = _argumente ??= new SplitterCancelEventArgs(neu);
        args.SplitterDistance = neu;
        args.Cancel = false;
        try
        {
            SplitterMoving?.Invoke(this, args);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            args.Cancel = false;
        }
        if (args.Cancel)
        {
            return false;
        }
        SetzeDistanz(neu);
        return true;
    }


    /// <summary>Meldet <see cref="SplitterMoved"/> nach einer abgeschlossenen Teilerbewegung.</summary>
    private void NachBewegung()
    {
        try
        {
            SplitterMoved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
        }
    }
}

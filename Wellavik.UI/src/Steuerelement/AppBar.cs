namespace Wellavik.UI.Controls;

using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

/// <summary>Titelzeile mit Zurück-Schaltfläche links, Titel und Aktionen rechts; beim Scrollen kann sie sich einfärben, zusammenklappen oder verbergen.</summary>
public class AppBar : Control
{
    /// <summary>Höhe der kleinen Titelzeile und die vollen der anderen: 64 und 112 für die mittlere, 152 für die große.</summary>
    public const double KleineHoehe = 64;

    private ScrollViewer? _ziel;
    private double _versatz;
    private double _verborgen;
    private ContentPresenter? _titelZeile;
    private ContentPresenter? _titelUnten;
    private ToolBar? _leiste;
    private Border? _rahmen;

    /// <summary>Aktionen rechts, anstelle einer eigenen Werkzeugleiste darin.</summary>
    public System.Collections.ObjectModel.ObservableCollection<UIElement> Actions { get; } = [];

    public AppBar()
    {
        Automation.Rolle = AutomationRolle.Werkzeugleiste;
        ClipToBounds = true;
        Actions.CollectionChanged += (_, e) => AktionenGeaendert(e);
    }

    public static readonly WellavikProperty<object?> TitleProperty =
        WellavikProperty.Register<AppBar, object?>(nameof(Title), null);

    public static readonly WellavikProperty<object?> NavigationIconProperty =
        WellavikProperty.Register<AppBar, object?>(nameof(NavigationIcon), null);

    public static readonly WellavikProperty<AppBarGroesse> GroesseProperty =
        WellavikProperty.Register<AppBar, AppBarGroesse>(nameof(Groesse), new PropertyMetadata<AppBarGroesse>(AppBarGroesse.Klein)
        {
            Validierung = g => g <= AppBarGroesse.Gross,
            Geaendert = (o, _, _) => ((AppBar)o).Stelle(),
        });

    public static readonly WellavikProperty<AppBarVerhalten> VerhaltenProperty =
        WellavikProperty.Register<AppBar, AppBarVerhalten>(nameof(Verhalten), new PropertyMetadata<AppBarVerhalten>(AppBarVerhalten.Einfaerben)
        {
            // Vorgabe ist das Einfärben.
            Validierung = v => v <= AppBarVerhalten.Verbergen,
            Geaendert = (o, _, _) => ((AppBar)o).Stelle(),
        });

    public static readonly WellavikProperty<Brush?> GerolltHintergrundProperty =
        WellavikProperty.Register<AppBar, Brush?>(nameof(GerolltHintergrund), null);

    private static readonly WellavikPropertyKey<bool> IsGerolltPropertyKey =
        WellavikProperty.RegisterReadOnly<AppBar, bool>(nameof(IsGerollt), null);

    public static readonly WellavikProperty<bool> IsGerolltProperty = IsGerolltPropertyKey.Property;

    public static readonly RoutedEvent<RoutedEventArgs> NavigationClickEvent =
        EventManager.Register<RoutedEventArgs>(nameof(NavigationClick), RoutingStrategy.Bubble, typeof(AppBar));

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<AppBar>((c, k) => c.Aufbau(k));

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Inhalt des Titels.</summary>
    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Symbol der Zurück-Schaltfläche links; <c>null</c> blendet die Schaltfläche aus.</summary>
    public object? NavigationIcon
    {
        get => GetValue(NavigationIconProperty);
        set => SetValue(NavigationIconProperty, value);
    }

    /// <summary>Welche Titelzeile dauerhaft steht: die <see cref="AppBarGroesse.Klein"/>e nur eine, die <see cref="AppBarGroesse.Mittel"/>e und die <see cref="AppBarGroesse.Gross"/>e zwei, als Vorgabe klein.</summary>
    public AppBarGroesse Groesse
    {
        get => GetValue(GroesseProperty);
        set => SetValue(GroesseProperty, value);
    }

    /// <summary>Was beim Scrollen mit ihr geschieht: einfärben, zusammenklappen oder verbergen.</summary>
    public AppBarVerhalten Verhalten
    {
        get => GetValue(VerhaltenProperty);
        set => SetValue(VerhaltenProperty, value);
    }

    /// <summary>Hintergrund, sobald etwas gerollt ist; <c>null</c> beläßt den normalen.</summary>
    public Brush? GerolltHintergrund
    {
        get => GetValue(GerolltHintergrundProperty);
        set => SetValue(GerolltHintergrundProperty, value);
    }

    /// <summary>Ist der Inhalt des Scrollziels nach unten gerollt.</summary>
    public bool IsGerollt => GetValue(IsGerolltProperty);

    /// <summary>Die Leiste der Aktionen, oder <c>null</c> vor dem Aufbau.</summary>
    public ToolBar? Aktionsleiste => _leiste;

    /// <summary>Das beobachtete <see cref="ScrollViewer"/>, oder <c>null</c> ohne.</summary>
    public ScrollViewer? ScrollZiel
    {
        get => _ziel;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(_ziel, value))
                return;
            _ziel?.RemoveHandler(ScrollViewer.ScrollChangedEvent, Gerollt);
            _ziel = value;
            _ziel?.AddHandler(ScrollViewer.ScrollChangedEvent, Gerollt, false);
            // Der Versatz beginnt beim aktuellen Stand des neuen Ziels.
            _versatz = _ziel?.Offset.Y ?? 0;
            _verborgen = 0;
            Stelle();
        }
    }

    /// <summary>Anteil, um den die Klappung gerade zu ist.</summary>
    public double Zusammengeklappt { get; private set; }

    /// <summary>Weg, um den die Leiste beim Verhalten <see cref="AppBarVerhalten.Verbergen"/> gerade verborgen ist.</summary>
    public double Verborgen => _verborgen;

    /// <summary>Wird beim Drücken der Zurück-Schaltfläche ausgelöst.</summary>
    public event RoutedEventHandler<RoutedEventArgs> NavigationClick
    {
        add => AddHandler(NavigationClickEvent, value, false);
        remove => RemoveHandler(NavigationClickEvent, value);
    }

    /// <summary>Volle Höhe der Titelzeile.</summary>
    public double VolleHoehe => Groesse switch { AppBarGroesse.Mittel => 112, AppBarGroesse.Gross => 152, _ => KleineHoehe };

    private UIElement Aufbau(VorlagenKontext k)
    {
        var navigation = k.Teil("PART_Navigation", new Button { Width = 48, Height = 48, VerticalAlignment = VerticalAlignment.Center });
        k.Binde(navigation, ContentControl.ContentProperty, NavigationIconProperty);
        k.Binde(navigation, VisibilityProperty, c => ((AppBar)c).NavigationIcon is null ? Visibility.Collapsed : Visibility.Visible, null, NavigationIconProperty);
        navigation.Automation.Name = Standardtexte.Text(Standardtext.Navigation);
        navigation.Click += (_, _) => RaiseEvent(new RoutedEventArgs(NavigationClickEvent));

        _titelZeile = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        k.Binde(_titelZeile, ContentPresenter.ContentProperty, TitleProperty);

        _leiste = k.Teil("PART_Aktionen", new ToolBar { VerticalAlignment = VerticalAlignment.Center, Background = null });
        foreach (var aktion in Actions)
            _leiste.Items.Add(aktion);

        var oben = new DockPanel { Height = KleineHoehe, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(navigation, Dock.Left);
        DockPanel.SetDock(_leiste, Dock.Right);
        oben.Children.Add(navigation);
        oben.Children.Add(_leiste);
        oben.Children.Add(_titelZeile);

        _titelUnten = new ContentPresenter { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 16, 20) };
        k.Binde(_titelUnten, ContentPresenter.ContentProperty, TitleProperty);

        var aufbau = new Grid { Children = { oben, _titelUnten } };

        // Die Außenhülle trägt Hintergrund und Umrandung.
        _rahmen = new Border { Child = aufbau };
        k.Binde(_rahmen, Border.BackgroundProperty,
            c => !((AppBar)c).IsGerollt || ((AppBar)c).Verhalten == AppBarVerhalten.Fest ? ((AppBar)c).Background : ((AppBar)c).GerolltHintergrund ?? ((AppBar)c).Background,
            null, BackgroundProperty, GerolltHintergrundProperty, IsGerolltProperty, VerhaltenProperty);
        k.Binde(_rahmen, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(_rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);

        Stelle();
        return _rahmen;
    }

    private void AktionenGeaendert(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Vor dem Bau gibt es die Leiste noch nicht; die Sammlung schreibt sich dann beim Bau hinein.
        if (_leiste is null) return;
        _leiste.Items.Clear();
        foreach (var aktion in Actions)
            _leiste.Items.Add(aktion);
    }

    private void Gerollt(object? sender, ScrollChangedEventArgs e)
    {
        // Beim Verbergen folgt die Leiste dem Rollweg; nach oben fährt sie wieder aus.
        double versatz = e.VerticalOffset;
        double weg = versatz - _versatz;
        _versatz = versatz;
        if (Verhalten == AppBarVerhalten.Verbergen && double.IsFinite(weg))
            _verborgen = Math.Clamp(_verborgen + weg, 0, VolleHoehe);
        Stelle();
    }

    private void Stelle()
    {
        this.SetValue(IsGerolltPropertyKey, _versatz > 0);
        double spanne = VolleHoehe - KleineHoehe;
        Zusammengeklappt = Verhalten == AppBarVerhalten.Zusammenklappen && spanne > 0
            ? Math.Clamp(_versatz / spanne, 0, 1)
            : 0;

        if (Verhalten != AppBarVerhalten.Verbergen)
            _verborgen = 0;
        Height = VolleHoehe - spanne * Zusammengeklappt - _verborgen;

        if (_titelZeile is null || _titelUnten is null) return;
        bool groß = Groesse != AppBarGroesse.Klein && Zusammengeklappt < 1;
        _titelUnten.Visibility = groß ? Visibility.Visible : Visibility.Collapsed;
        _titelUnten.Opacity = 1 - Zusammengeklappt;
        _titelZeile.Visibility = groß ? Visibility.Hidden : Visibility.Visible;
        _titelUnten.SetValue(TextElement.FontSizeProperty, Groesse == AppBarGroesse.Gross ? 28.0 : 24.0);
        if (_rahmen is { Child: { } aufbau })
            aufbau.RenderTransform = Matrix.CreateTranslation(0, -_verborgen);
    }
}

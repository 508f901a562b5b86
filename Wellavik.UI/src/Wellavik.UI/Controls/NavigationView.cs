using System.Collections.ObjectModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using HorizontalAlignment = Wellavik.UI.HorizontalAlignment;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Panel = Wellavik.UI.Layout.Panel;
using STACK = Wellavik.UI.Layout.StackPanel;
using Visibility = Wellavik.UI.Visibility;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine NavigationView ist ein App-Gerüst mit klappbarer Navigationsleiste:
/// eine <see cref="SplitView"/>, deren Bereich die Einträge trägt (links, ggf.
/// schmal-kompakt, oder oben/unten als Leiste) und deren Hauptteil der Inhalt
/// ist. Die je nach Breite passende Anzeigeform wählt die NavigationView selbst
/// (<see cref="PaneDisplayMode">Auto</see>) — unter der Nutzergrenze 600 px wird
/// unten (Telefonform), bis 840 px kompakt links, sonst voll links. Inhalte
/// wechselt die Anwendung selbst; dazu wertet sie das Ereignis
/// <see cref="ItemInvoked"/> aus. Der Zurück-Schalter folgt einem verknüpften
/// <see cref="ZurueckFrame">Zurück-Frame</see>; ohne ihn wird der Nutzerwunsch
/// über <see cref="BackRequested"/> gemeldet.
/// </summary>
/// <seealso cref="NavigationViewItem"/>
/// <seealso cref="Frame"/>
/// <seealso cref="SplitView"/>
[ContentProperty(nameof(Content))]
public class NavigationView : Control
{
    /// <summary>Grenfläche, unter der Auto die unteren Telefonleiste zeigt, in dip.</summary>
    public const double KompaktGrenze = 600;

    /// <summary>Grenfläche, unter der Auto die kompakte linke Reiterleiste zeigt, in dip.</summary>
    public const double BreitGrenze = 840;

    /// <summary>Inhalt des Hauptteils.</summary>
    public static readonly WellavikProperty<object?> ContentProperty =
        WellavikProperty.Register<NavigationView, object?>(nameof(Content), null);

    /// <summary>Kopfcontent des Hauptteils.</summary>
    public static readonly WellavikProperty<object?> HeaderProperty =
        WellavikProperty.Register<NavigationView, object?>(nameof(Header), null);

    /// <summary>Gewünschte Anzeigeform; <see cref="NavigationViewPaneDisplayMode.Auto">Auto</see> wählt nach Breite.</summary>
    public static readonly WellavikProperty<NavigationViewPaneDisplayMode> PaneDisplayModeProperty =
        WellavikProperty.Register<NavigationView, NavigationViewPaneDisplayMode>(nameof(PaneDisplayMode),
            new PropertyMetadata<NavigationViewPaneDisplayMode>(NavigationViewPaneDisplayMode.Auto)
            {
                Validierung = m => m is >= NavigationViewPaneDisplayMode.Auto and <= NavigationViewPaneDisplayMode.Bottom,
                Geaendert = (o, _, _) => ((NavigationView)o).InvalidateMeasure()
            });


    private static readonly WellavikPropertyKey<NavigationViewPaneDisplayMode> AktiverModusPropertyKey =
        WellavikProperty.RegisterReadOnly<NavigationView, NavigationViewPaneDisplayMode>(nameof(AktiverModus),
            new PropertyMetadata<NavigationViewPaneDisplayMode>(NavigationViewPaneDisplayMode.Left));

    /// <summary>Tatsächlich aktive Anzeigeform nach Auto-Entscheidung der letzten Anordnung.</summary>
    public static readonly WellavikProperty<NavigationViewPaneDisplayMode> AktiverModusProperty =
        AktiverModusPropertyKey.Property;

    /// <summary>Gewählter Eintrag; eine Änderung wird über <see cref="SelectionChanged"/> gemeldet.</summary>
    public static readonly WellavikProperty<NavigationViewItem?> SelectedItemProperty =
        WellavikProperty.Register<NavigationView, NavigationViewItem?>(nameof(SelectedItem),
            new PropertyMetadata<NavigationViewItem?>(null)
            {
                Geaendert = (o, alt, neu) => ((NavigationView)o).WahlGeaendert(alt, neu)
            });

    /// <summary>Ob der Leistenbereich geöffnet ist; in der kompakten Form klappt er bündig.</summary>
    public static readonly WellavikProperty<bool> IsPaneOpenProperty =
        WellavikProperty.Register<NavigationView, bool>(nameof(IsPaneOpen), new PropertyMetadata<bool>(true)
        {
            Geaendert = (o, _, neu) => ((NavigationView)o).Stelle()
        });

    /// <summary>Ob ein Zurück-Schalter angezeigt wird.</summary>
    public static readonly WellavikProperty<bool> IsBackButtonVisibleProperty =
        WellavikProperty.Register<NavigationView, bool>(nameof(IsBackButtonVisible), new PropertyMetadata<bool>(true)
        {
            Geaendert = (o, _, _) => ((NavigationView)o).Stelle()
        });

    /// <summary>Ob der Zurück-Schalter ohne verknüpften Frame wählbar ist; ohne Frame trägt die Anwendung <see cref="BackRequested"/>.</summary>
    public static readonly WellavikProperty<bool> IsBackEnabledProperty =
        WellavikProperty.Register<NavigationView, bool>(nameof(IsBackEnabled), new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, _) => ((NavigationView)o).Stelle()
        });

    /// <summary>Breite des offenen Bereichs.</summary>
    public static readonly WellavikProperty<double> OpenPaneLengthProperty =
        WellavikProperty.Register<NavigationView, double>(nameof(OpenPaneLength),
            new PropertyMetadata<double>(320)
            {
                Validierung = l => double.IsFinite(l) && l >= 0,
                Geaendert = (o, _, _) => ((NavigationView)o).Stelle()
            });

    /// <summary>Breite des zusammengeklappten Bereichs.</summary>
    public static readonly WellavikProperty<double> CompactPaneLengthProperty =
        WellavikProperty.Register<NavigationView, double>(nameof(CompactPaneLength),
            new PropertyMetadata<double>(48)
            {
                Validierung = l => double.IsFinite(l) && l >= 0,
                Geaendert = (o, _, _) => ((NavigationView)o).Stelle()
            });

    /// <summary>Hinterlegung der Eintragsauswahl.</summary>
    public static readonly WellavikProperty<Brush> AuswahlPinselProperty =
        WellavikProperty.Register<NavigationView, Brush>(nameof(AuswahlPinsel),
            new PropertyMetadata<Brush>(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128))));

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<NavigationView>((c, k) => c.Aufbau(k));

    private SplitView? _split;
    private STACK? _eintraege;
    private STACK? _oben;
    private STACK? _unten;
    private DockPanel? _bereichKopf;
    private Button? _zurueck;
    private Button? _umschalter;
    private Button? _umschalterOben;
    private Frame? _frame;

    /// <summary>Einträge des Bereichs, in Reihenfolge ihrer Anzeige.</summary>
    public ObservableCollection<NavigationViewItem> MenuItems { get; } = new();

    /// <summary>Erstellt eine leere NavigationView.</summary>
    public NavigationView()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        MenuItems.CollectionChanged += (_, e) =>
        {
            EintraegeGeaendert(e);
        };
    }

    /// <summary>Inhalt des Hauptteils.</summary>
    public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

    /// <summary>Kopfcontent des Hauptteils.</summary>
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    /// <summary>Gewünschte Anzeigeform.</summary>
    public NavigationViewPaneDisplayMode PaneDisplayMode
    {
        get => GetValue(PaneDisplayModeProperty);
        set => SetValue(PaneDisplayModeProperty, value);
    }

    /// <summary>Tatsächlich aktive Anzeigeform nach Auto-Entscheidung der letzten Anordnung.</summary>
    public NavigationViewPaneDisplayMode AktiverModus => GetValue(AktiverModusProperty);

    /// <summary>Gewählter Eintrag; eine Änderung wird über <see cref="SelectionChanged"/> gemeldet.</summary>
    public NavigationViewItem? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

    /// <summary>Ob der Leistenbereich geöffnet ist; in der kompakten Form klappt er bündig.</summary>
    public bool IsPaneOpen { get => GetValue(IsPaneOpenProperty); set => SetValue(IsPaneOpenProperty, value); }

    /// <summary>Ob ein Zurück-Schalter angezeigt wird.</summary>
    public bool IsBackButtonVisible { get => GetValue(IsBackButtonVisibleProperty); set => SetValue(IsBackButtonVisibleProperty, value); }

    /// <summary>Ob der Zurück-Schalter ohne verknüpften Frame wählbar ist; ohne Frame trägt die Anwendung <see cref="BackRequested"/>.</summary>
    public bool IsBackEnabled { get => GetValue(IsBackEnabledProperty); set => SetValue(IsBackEnabledProperty, value); }

    /// <summary>Breite des offenen Bereichs.</summary>
    public double OpenPaneLength { get => GetValue(OpenPaneLengthProperty); set => SetValue(OpenPaneLengthProperty, value); }

    /// <summary>Breite des zusammengeklappten Bereichs.</summary>
    public double CompactPaneLength { get => GetValue(CompactPaneLengthProperty); set => SetValue(CompactPaneLengthProperty, value); }

    /// <summary>Hinterlegung der Eintragsauswahl.</summary>
    public Brush AuswahlPinsel { get => GetValue(AuswahlPinselProperty); set => SetValue(AuswahlPinselProperty, value); }

    /// <summary>Frame, dem die Zurück-Aktion zugeordnet ist; ist er gesetzt, geht der Zurück-Schalter in ihm zurück.</summary>
    public Frame? ZurueckFrame
    {
        get => _frame;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(_frame, value))
            {
                return;
            }

            if (_frame is not null)
            {
                _frame.Navigated -= FrameNavigiert;
            }

            _frame = value;
            if (_frame is not null)
            {
                _frame.Navigated += FrameNavigiert;
            }

            Stelle();
        }
    }

    /// <summary>Ein Nutzer hat einen Eintrag ausgelöst.</summary>
    public event EventHandler<NavigationViewEventArgs>? ItemInvoked;

    /// <summary>Die Auswahl hat sich geändert.</summary>
    public event EventHandler<NavigationViewEventArgs>? SelectionChanged;

    /// <summary>Der Nutzer wünscht Zurück, ohne dass ein <see cref="ZurueckFrame"/> verknüpft ist; mit Frame geht dieser zurück und das Ereignis entfällt.</summary>
    public event EventHandler? BackRequested;

    // ------------------------------------------------------------------
    // Bauplan.
    // ------------------------------------------------------------------
    /// <inheritdoc />
    protected override ControlTemplate StandardVorlage => Standard;

    private UIElement Aufbau(VorlagenKontext k)
    {

        _eintraege = new STACK();
        KeyboardNavigation.SetDirectionalNavigation(_eintraege, KeyboardNavigationMode.Cycle);
        _eintraege.Automation.Rolle = AutomationRolle.Liste;

        foreach (var eintrag in MenuItems)
        {
            _eintraege.Children.Add(eintrag);
        }


        _zurueck = new Button
        {
            Content = "←",
            Width = 40,
            Height = 40,
            Focusable = true
        };
        _zurueck.Automation.Name = Standardtexte.Text(Standardtext.Zurueck);
        _zurueck.Click += (_, _) =>
        {
            GeheZurueck();
        };

        _umschalter = new Button { Content = "☰", Width = 40, Height = 40 };
        _umschalter.Automation.Name = Standardtexte.Text(Standardtext.Navigation);
        _umschalter.Click += (_, _) =>
        {
            IsPaneOpen = !IsPaneOpen;
        };

        _umschalterOben = new Button { Content = "☰", Width = 40, Height = 40 };
        _umschalterOben.Automation.Name = Standardtexte.Text(Standardtext.Navigation);
        _umschalterOben.Click += (_, _) =>
        {
            IsPaneOpen = !IsPaneOpen;
        };

        _bereichKopf = new DockPanel();
        var bereichAnfang = new STACK { Children = { _zurueck, _umschalter } };
        Wellavik.UI.Layout.DockPanel.SetDock(bereichAnfang, Dock.Top);
        _bereichKopf.Children.Add(bereichAnfang);
        _bereichKopf.Children.Add(new ScrollViewer
        {
            Content = _eintraege,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        var kopfBereich = new ContentPresenter();
        k.Binde(kopfBereich, ContentPresenter.ContentProperty, HeaderProperty);

        _oben = new STACK { Orientation = Orientation.Horizontal };
        _oben.Children.Add(_umschalterOben);
        Wellavik.UI.Layout.DockPanel.SetDock(_oben, Dock.Top);
        _unten = new STACK { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch };
        Wellavik.UI.Layout.DockPanel.SetDock(_unten, Dock.Bottom);
        Wellavik.UI.Layout.DockPanel.SetDock(kopfBereich, Dock.Top);

        var kopf = new ContentPresenter();
        k.Binde(kopf, ContentPresenter.ContentProperty, ContentProperty);

        var hauptteil = new DockPanel { Children = { _oben, _unten, kopfBereich, kopf } };
        _split = new SplitView { Content = hauptteil, Pane = _bereichKopf };
        k.Binde(_split, SplitView.PaneBackgroundProperty, BackgroundProperty);
        _split.PaneClosed += (_, _) =>
        {
            if (IsPaneOpen && _split.DisplayMode is SplitViewDisplayMode.Overlay or SplitViewDisplayMode.CompactOverlay)
            {
                IsPaneOpen = false;
            }
        };
        Stelle();
        return _split;
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        var modus = PaneDisplayMode;
        if (modus == NavigationViewPaneDisplayMode.Auto)
        {
            modus = !double.IsFinite(verfuegbar.Width) || verfuegbar.Width >= BreitGrenze
                ? NavigationViewPaneDisplayMode.Left
                : verfuegbar.Width >= KompaktGrenze ? NavigationViewPaneDisplayMode.LeftCompact : NavigationViewPaneDisplayMode.Bottom;
        }

        if (modus != AktiverModus)
        {
            var alterModusWarOffen = AktiverModus == NavigationViewPaneDisplayMode.Left;
            SetValue(AktiverModusPropertyKey, modus);

            if (modus is NavigationViewPaneDisplayMode.LeftCompact or NavigationViewPaneDisplayMode.LeftMinimal
                && alterModusWarOffen)
            {
                IsPaneOpen = false;
            }
            else if (modus == NavigationViewPaneDisplayMode.Left)
            {
                IsPaneOpen = true;
            }

            Stelle();
        }

        return base.MeasureOverride(verfuegbar);
    }

    // Gemeinsamer Satz: verteilt die Einträge nach dem aktiven Modus auf ihren
    // Bereich und stellt Sichtbarkeit, SplitView und Zurück-Schalter ein.
    private void Stelle()
    {
        if (_split is null || _eintraege is null || _oben is null || _unten is null || _bereichKopf is null)
        {
            return;
        }

        var modus = AktiverModus;
        Panel zielBereich = modus switch
        {
            NavigationViewPaneDisplayMode.Top => _oben,
            NavigationViewPaneDisplayMode.Bottom => _unten,
            _ => _eintraege
        };
        foreach (var eintrag in MenuItems)
        {
            if (!ReferenceEquals(eintrag.VisualParent, zielBereich))
            {
                (eintrag.VisualParent as Panel)?.Children.Remove(eintrag);
                zielBereich.Children.Add(eintrag);
            }
        }

        foreach (var eintrag in MenuItems)
        {
            eintrag.Darstellung = modus switch
            {
                NavigationViewPaneDisplayMode.Top => NavigationViewItem.Art.Oben,
                NavigationViewPaneDisplayMode.Bottom => NavigationViewItem.Art.Unten,
                _ => NavigationViewItem.Art.Leiste
            };
        }

        // Unten genau im Bottom-Modus sichtbar.
        _unten.Visibility = modus == NavigationViewPaneDisplayMode.Bottom ? Visibility.Visible : Visibility.Collapsed;
        _oben.Visibility = modus is NavigationViewPaneDisplayMode.Top or NavigationViewPaneDisplayMode.LeftMinimal
            ? Visibility.Visible
            : Visibility.Collapsed;
        _umschalterOben.Visibility = modus == NavigationViewPaneDisplayMode.LeftMinimal
            ? Visibility.Visible : Visibility.Collapsed;

        var linksWird = modus is NavigationViewPaneDisplayMode.Left
            or NavigationViewPaneDisplayMode.LeftMinimal or NavigationViewPaneDisplayMode.LeftCompact;
        _split.OpenPaneLength = OpenPaneLength;
        _split.CompactPaneLength = CompactPaneLength;
        _split.DisplayMode = modus switch
        {
            NavigationViewPaneDisplayMode.Left => SplitViewDisplayMode.Inline,
            NavigationViewPaneDisplayMode.LeftCompact => SplitViewDisplayMode.CompactOverlay,
            _ => SplitViewDisplayMode.Overlay
        };
        // Der linke Vollmodus zeigt den Leistenbereich stets, die übrigen
        // linken Formen abhängig vom Zustand.
        _split.IsPaneOpen = linksWird && (modus == NavigationViewPaneDisplayMode.Left || IsPaneOpen);

        // Der Umschalter nur außerhalb des Vollmodus.
        _umschalter.Visibility = modus == NavigationViewPaneDisplayMode.Left ? Visibility.Collapsed : Visibility.Visible;

        // Der Zurück-Schalter nur in den linken Formen.
        _zurueck.Visibility = IsBackButtonVisible && linksWird ? Visibility.Visible : Visibility.Collapsed;
        _zurueck.IsEnabled = _frame?.CanGoBack ?? IsBackEnabled;

        // Kompakte Einträge nur im zugeklappten kompakten Modus.
        foreach (var eintrag in MenuItems)
        {
            eintrag.Kompakt = modus == NavigationViewPaneDisplayMode.LeftCompact && !IsPaneOpen;
        }
    }

    // Ein verknüpfter Frame geht zurück; sonst meldet der Bereich den Wunsch.
    private void GeheZurueck()
    {
        if (_frame is not null)
        {
            _frame.GoBack();
            return;
        }

        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void FrameNavigiert(object? sender, NavigationEventArgs e)
    {
        Stelle();
    }

    private void EintraegeGeaendert(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (NavigationViewItem eintrag in e.OldItems)
            {
                eintrag.Besitzer = null;
                (eintrag.VisualParent as Panel)?.Children.Remove(eintrag);
                if (ReferenceEquals(SelectedItem, eintrag))
                {
                    SelectedItem = null;
                }
            }
        }

        if (e.NewItems is not null)
        {
            foreach (NavigationViewItem eintrag in e.NewItems)
            {
                eintrag.Besitzer = this;
            }
        }

        if (e.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Add
            or System.Collections.Specialized.NotifyCollectionChangedAction.Move
            or System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
        {
            // Stelle fügt die Einträge danach in der Reihenfolge der Sammlung wieder an.
            foreach (var eintrag in MenuItems)
            {
                (eintrag.VisualParent as Panel)?.Children.Remove(eintrag);
            }
        }

        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset
            && SelectedItem is not null && !MenuItems.Contains(SelectedItem))
        {
            SelectedItem.Besitzer = null;
            SelectedItem = null;
        }

        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset && _eintraege is not null)
        {
            foreach (var bereich in new Panel?[] { _eintraege, _oben, _unten })
            {
                if (bereich is null)
                {
                    continue;
                }

                foreach (var kind in bereich.Children)
                {
                    if (kind is NavigationViewItem alterEintrag && !MenuItems.Contains(alterEintrag))
                    {
                        alterEintrag.Besitzer = null;
                    }
                }
            }

            _eintraege.Children.Clear();
            _oben?.Children.Clear();
            _oben?.Children.Add(_umschalterOben!);
            _unten?.Children.Clear();
        }

        Stelle();
    }

    // Ein Eintrag mit Unterebene klappt in den linken Formen auf bzw. zu;
    // sonst wird er ggf. gewählt, gemeldet und der Leistenbereich in den
    // schmalen linken Formen geschlossen.
    internal void Ausgeloest(NavigationViewItem eintrag)
    {
        if (eintrag.MenuItems.Count > 0 && AktiverModus is NavigationViewPaneDisplayMode.Left
            or NavigationViewPaneDisplayMode.LeftMinimal or NavigationViewPaneDisplayMode.LeftCompact)
        {
            eintrag.IsExpanded = !eintrag.IsExpanded;
            if (AktiverModus == NavigationViewPaneDisplayMode.LeftCompact && !IsPaneOpen)
            {
                IsPaneOpen = true;
            }

            return;
        }

        if (eintrag.SelectsOnInvoked)
        {
            SelectedItem = eintrag;
        }

        ItemInvoked?.Invoke(this, new NavigationViewEventArgs(eintrag));

        if (AktiverModus is NavigationViewPaneDisplayMode.LeftCompact or NavigationViewPaneDisplayMode.LeftMinimal)
        {
            IsPaneOpen = false;
        }
    }

    // Nimmt dem alten Eintrag den Auswahlzustand, setzt ihn beim neuen und
    // meldet die Änderung.
    private void WahlGeaendert(NavigationViewItem? alt, NavigationViewItem? neu)
    {
        if (alt is not null)
        {
            alt.IsSelected = false;
        }

        if (neu is not null)
        {
            neu.IsSelected = true;
        }

        SelectionChanged?.Invoke(this, new NavigationViewEventArgs(neu));
    }
}

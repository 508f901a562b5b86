using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das Eingabefeld zum Suchen, mit Lupe, Löschknopf und Vorschlägen.
/// </summary>
/// <remarks>
/// <para>
/// Alle Bestandteile stehen in der Vorlage:
/// der Löschknopf als <c>PART_Loeschknopf</c>,
/// das Eingabefeld als <c>PART_TextBox</c>
/// und die Lupe als <c>PART_Suchsymbol</c>.
/// Wer eine andere Fläche will, ändert die Vorlage.
/// </para>
/// <para>
/// Die Suche läuft hinter dem
/// <see cref="SearchDelay"/>.
/// Enter schickt die Suche ab, Esc schließt die Vorschläge oder leert das Feld.
/// </para>
/// </remarks>
[System.ComponentModel.DefaultEvent(nameof(QuerySubmitted))]
[AblageVorgabe("Width=\"200\"")]
public class SearchBox : AutoCompleteBox
{
    /// <summary>Die Abhängigkeitseigenschaft der <see cref="SearchDelay"/>.</summary>
    public static readonly WellavikProperty<int> SearchDelayProperty
        = WellavikProperty.Register<SearchBox, int>(nameof(SearchDelay),
            new PropertyMetadata<int>(150) { Begrenzung = (_, w) => System.Math.Clamp(w, 0, 10000) });

    /// <summary>Der Zustand hinter <see cref="FeldFokussiertProperty"/>.</summary>
    private static readonly WellavikPropertyKey<bool> FeldFokussiertKey
        = WellavikProperty.RegisterReadOnly<SearchBox, bool>("FeldFokussiert", null);

    /// <summary>Die Abhängigkeitseigenschaft, ob das Eingabefeld den Fokus hat.</summary>
    public static readonly WellavikProperty<bool> FeldFokussiertProperty = FeldFokussiertKey.Property;

    /// <summary>Die eingebaute Vorlage.</summary>
    /// <remarks>
    /// Sie baut <see cref="Baue"/> mit den Vorgaben.
    /// </remarks>
    private static readonly ControlTemplate Standard
        = ControlTemplate.Fuer<SearchBox>(
            (SearchBox _, VorlagenKontext k) => Baue(k, null, null, null, null));

    private Threading.DispatcherTimer? _timer;

    private Button? _loeschknopf;

    private bool _leert;

    static SearchBox()
    {
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(SearchBox), UIElement.GotFocusEvent,
            (object s, RoutedEventArgs _) => ((SearchBox)s).FokusNachfuehren(), true);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(SearchBox), UIElement.LostFocusEvent,
            (object s, RoutedEventArgs _) => ((SearchBox)s).FokusNachfuehren(), true);
    }

    /// <summary>Der Konstruktor.</summary>
    public SearchBox()
    {
        Automation.Rolle = AutomationRolle.Suchfeld;
        Automation.Zustand &= ~(AutomationZustand.EinblendMoeglich | AutomationZustand.Gespannt);
        TextChanged += (_, _) => TextGeaendert();
    }

    /// <summary>Die Wartezeit in Millisekunden, die nach der letzten Eingabe verstreicht, bevor die Suche läuft.</summary>
    /// <remarks>
    /// Mit <c>0</c> oder ohne Dispatcher wird die Suche unmittelbar ausgelöst.
    /// </remarks>
    public int SearchDelay
    {
        get => GetValue(SearchDelayProperty);
        set => SetValue(SearchDelayProperty, value);
    }

    /// <summary>Der Löschknopf vom Vorlagenbaum; erst nach der Anwendung der Vorlage vorhanden.</summary>
    public Button? Loeschknopf => _loeschknopf;

    /// <summary>Ob die Suche noch im Zeittakter wartet – also nach der letzten Eingabe noch nicht gestartet wurde.</summary>
    public bool SucheLaeuft => _timer?.IsEnabled ?? false;

    /// <summary>Tritt auf, wenn das Suchfeld sein Suchen verlangt (Enter).</summary>
    public event System.EventHandler<SearchBoxQuerySubmittedEventArgs>? QuerySubmitted;

    /// <summary>Tritt auf, wenn nach einer Eingabe oder nach dem Leeren gesucht werden soll.</summary>
    public event System.EventHandler? SearchChanged;

    /// <summary>Tritt auf, wenn das Suchfeld geleert wird.</summary>
    public event System.EventHandler? SearchCleared;

    /// <inheritdoc />
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc />
    protected override AutomationPeer OnCreateAutomationPeer() => new SearchBoxAutomationPeer(this);

    /// <summary>
    /// Der Text, der mit den einfachsten Worten sagt, worauf man sucht:
    /// der gesetzte oder der allgemeine.
    /// </summary>
    private protected override string WirksamerPlatzhalter => PlaceholderText ?? Standardtexte.Text(Standardtext.Suchen);

    /// <summary>
    /// Baut die Bestandteile des Suchfelds für eine Vorlage:
    /// Fläche, Lupe, Löschknopf, Eingabefeld und Klappe.
    /// </summary>
    /// <param name="k">Der Vorlagenkontext.</param>
    /// <param name="flaeche">Die Fläche; ohne sie wird eine an die Farben des Felds gebundene angelegt.</param>
    /// <param name="symbolRechts">Ob die Lupe rechts steht; ohne Angabe links.</param>
    /// <param name="symbolFarbe">Die Farbe von Lupe und Löschknopf; ohne Angabe geerbt.</param>
    /// <param name="klappe">Die Klappe der Vorschläge; ohne Angabe die eingebaute.</param>
    public static Layout.Grid Baue(VorlagenKontext k, Border? flaeche, System.Func<Control, bool>? symbolRechts = null, System.Func<Control, Media.Brush?>? symbolFarbe = null, Popup? klappe = null)
    {
        System.ArgumentNullException.ThrowIfNull(k);
        if (flaeche is null)
        {
            flaeche = new Border();
            k.Binde<Media.Brush?>(flaeche, Border.BackgroundProperty, Control.BackgroundProperty);
            k.Binde<Media.Brush?>(flaeche, Border.BorderBrushProperty, Control.BorderBrushProperty);
            k.Binde<Thickness>(flaeche, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
            k.Binde<CornerRadius>(flaeche, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
        }
        PathIcon symbol = k.Teil<PathIcon>("PART_Suchsymbol", new()
        {
            Data = Symbole.Suche, Width = 14, Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });
        if (symbolFarbe is not null)
        {
            k.Binde<Media.Brush?>(symbol, TextElement.ForegroundProperty, symbolFarbe);
        }
        k.Binde<Thickness>(symbol, FrameworkElement.MarginProperty,
            (Control c) => (symbolRechts?.Invoke(c) ?? false) ? new Thickness(4, 0, 10, 0) : new Thickness(10, 0, 4, 0));
        k.Binde<Dock>(symbol, DockPanel.DockProperty, (Control c) => (symbolRechts?.Invoke(c) ?? false) ? Dock.Right : Dock.Left);
        Button loeschknopf = k.Teil<Button>("PART_Loeschknopf", new()
        {
            Content = new PathIcon { Data = Symbole.Schliessen, Width = 10, Height = 10 },
            Focusable = false, IsTabStop = false, Padding = new(6), Background = null,
            BorderThickness = default, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 4, 0)
        });
        if (symbolFarbe is not null)
        {
            k.Binde<Media.Brush?>(loeschknopf, TextElement.ForegroundProperty, symbolFarbe);
        }
        k.Binde<Visibility>(loeschknopf, Visual.VisibilityProperty,
            (Control c) => ((SearchBox)c).Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            null, TextProperty);
        DockPanel.SetDock(loeschknopf, Dock.Right);
        TextBox text = k.Teil<TextBox>("PART_TextBox", new()
        {
            Template = TextBoxBase.RahmenloseVorlage,
            Background = null, BorderThickness = default, Padding = default,
            MinHeight = 0, VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel flaechen = new();
        flaechen.Children.Add(symbol);
        flaechen.Children.Add(loeschknopf);
        flaechen.Children.Add(text);
        return new Layout.Grid
        {
            Children =
            {
                flaeche,
                flaechen,
                klappe ?? Klappe(k, null)
            }
        };
    }

    /// <inheritdoc />
    protected override void OnApplyTemplate()
    {
        if (_loeschknopf is not null)
        {
            _loeschknopf.Click -= LoeschknopfGeklickt;
        }
        base.OnApplyTemplate();
        _loeschknopf = GetTemplateChild<Button>("PART_Loeschknopf");
        if (_loeschknopf is not null)
        {
            _loeschknopf.Click += LoeschknopfGeklickt;
            _loeschknopf.Automation.Name = Standardtexte.Text(Standardtext.SucheLeeren);
        }
        ListBox? liste = Liste;
        if (liste is not null)
        {
            BeschrifteListe(liste);
        }
    }

    /// <summary>Gibt der Vorschlagsliste ihren Namen für die Bedienhilfen.</summary>
    private static void BeschrifteListe(ListBox liste) => liste.Automation.Name = Standardtexte.Text(Standardtext.Vorschlaege);

    /// <summary>Ob die Trefferliste einen Inhalt hat – wahr auch, wenn er leer ist.</summary>
    internal bool HatVorschlaege => ItemsSource is not null;

    /// <inheritdoc />
    /// <remarks>
    /// <para>
    /// Enter schickt die Suche ab und übernimmt dabei einen hervorgehobenen Vorschlag.
    /// </para>
    /// <para>
    /// Esc schließt zuerst die Vorschläge und leert erst danach das Feld.
    /// </para>
    /// </remarks>
    private protected override bool VorTaste(KeyEventArgs e)
    {
        if (e.Modifikatoren != 0)
        {
            return false;
        }
        switch (e.Key)
        {
            case Key.Enter:
                object? gewaehlt = HatHervorgehobenen ? SelectedItem : null;
                if (IsDropDownOpen)
                {
                    if (gewaehlt is not null)
                    {
                        Uebernimm();
                    }
                    else
                    {
                        IsDropDownOpen = false;
                    }
                }
                QuerySubmitted?.Invoke(this, new SearchBoxQuerySubmittedEventArgs(Text, gewaehlt));
                return true;
            case Key.Escape:
                if (IsDropDownOpen)
                {
                    Breche();
                    return true;
                }
                if (Text.Length > 0)
                {
                    Leere();
                    return true;
                }
                return false;
        }
        return false;
    }

    /// <summary>Leert das Suchfeld und verlangt das neue Suchen.</summary>
    private void LoeschknopfGeklickt(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, _loeschknopf))
        {
            return;
        }
        Leere();
        Textfeld?.Focus();
    }

    /// <summary>Leert das Suchfeld und verlangt das neue Suchen.</summary>
    private void Leere()
    {
        _timer?.Stop();
        _leert = true;
        Text = "";
        _leert = false;
        _timer?.Stop();
        SearchCleared?.Invoke(this, System.EventArgs.Empty);
        SearchChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void TextGeaendert()
    {
        Automation.Zustand = HatVorschlaege
            ? Automation.Zustand | AutomationZustand.EinblendMoeglich | AutomationZustand.Gespannt
            : Automation.Zustand & ~(AutomationZustand.EinblendMoeglich | AutomationZustand.Gespannt);
        if (Text.Length == 0)
        {
            if (!_leert)
            {
                _timer?.Stop();
                SearchCleared?.Invoke(this, System.EventArgs.Empty);
                SearchChanged?.Invoke(this, System.EventArgs.Empty);
            }
            return;
        }
        // Ohne Verzögerung oder ohne Dispatcher sofort suchen.
        if (SearchDelay is 0 || Threading.Dispatcher.Aktuell is not { } d)
        {
            SearchChanged?.Invoke(this, System.EventArgs.Empty);
            return;
        }
        if (_timer is null)
        {
            _timer = new(d, Threading.DispatcherPrioritaet.Normal);
            _timer.Tick += (_, _) => Abgelaufen();
        }
        _timer.Interval = System.TimeSpan.FromMilliseconds(SearchDelay);
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Startet die Suche nach der letzten Eingabe.</summary>
    /// <remarks>
    /// Die Suche läuft nur, wenn das Suchfeld eine Eingabeverwaltung hat.
    /// </remarks>
    private void Abgelaufen()
    {
        _timer?.Stop();
        if (Eingabe.EingabeVerwaltung.Von(this) is null)
        {
            return;
        }
        SearchChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Schreibt hinter <see cref="FeldFokussiertProperty"/> nach, ob das Eingabefeld den Fokus hat.
    /// </summary>
    private void FokusNachfuehren() => SetValue(FeldFokussiertKey, Textfeld?.IsFocused ?? false);
}

using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Reiterleiste: ein Reiter pro Eintrag, der aktive mit einem wandernden Unterstrich.
/// Der Unterstrich gleitet vom alten zum neuen Reiter — im Taktsignal (<see cref="EingabeVerwaltung"/>), das nur läuft, während der Unterstrich sich bewegt.
/// <b>Breite</b> und Lage des Ziels meldet das Reiterblatt im Ausrichtungs-Schritt, nicht der zugewiesene Platz der Leiste.
/// </summary>
public class TabStrip : Selector, ITaktTeilnehmer
{
    /// <summary>
    /// Die Höhe des Unterstrichs in DIP.
    /// </summary>
    public const double UnterstrichHoehe = 3;

    /// <summary>
    /// Die Gleitdauer des Unterstrichs.
    /// </summary>
    public static readonly TimeSpan GleitDauer = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Die Reiterleistengestalt: <see cref="TabStripModus.Rollbar"/> (Vorgabe: die Reiter in ihrer eigenen Breite, die Leiste rollt) oder <see cref="TabStripModus.Fest"/>
    /// (alle Reiter sichtbar, die Breite gleichmäßig zugeteilt).
    /// </summary>
    public static readonly WellavikProperty<TabStripModus> ModusProperty =
        WellavikProperty.Register<TabStrip, TabStripModus>(nameof(Modus),
            new PropertyMetadata<TabStripModus>(TabStripModus.Rollbar)
            {
                Validierung = m => m is TabStripModus.Rollbar or TabStripModus.Fest,
                Geaendert = (o, _, _) => ((TabStrip)o).ItemsHost?.InvalidateMeasure()
            });

    /// <summary>
    /// Die Farbe des Unterstrichs — <c>null</c> nimmt den <see cref="Control.Foreground">Vordergrund</see>.
    /// </summary>
    public static readonly WellavikProperty<Brush?> UnterstrichProperty =
        WellavikProperty.Register<TabStrip, Brush?>(nameof(Unterstrich),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((TabStrip)o).ItemsHost?.InvalidateVisual()
            });

    // Der Gleitstand: vom alten zum neuen Reiter.
    private (double X, double Breite) _von;
    private (double X, double Breite) _zu;
    private long? _beginn;
    private double _fortschritt = 1;
    private bool _laeuft;
    private EingabeVerwaltung? _verwaltung;

    // Die Leistengestalt und die Standardvorlage.
    private static readonly ItemsPanelTemplate Leiste = new(() => new TabStripPanel());

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TabStrip>((_, k) =>
    {
        var schirm = new ScrollViewer
        {
            // Die Leiste rollt waagrecht, ohne sichtbaren Schieber.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = ItemsControl.ElementPanel(k)
        };
        var rand = new Border { Child = schirm };
        k.Binde(rand, Border.BackgroundProperty, Control.BackgroundProperty);
        k.Binde(rand, Border.BorderBrushProperty, Control.BorderBrushProperty);
        k.Binde(rand, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        k.Binde(rand, Border.PaddingProperty, Control.PaddingProperty);
        return rand;
    });

    static TabStrip()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(TabStrip), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(TabStrip), UIElement.KeyDownEvent,
            static (s, e) => ((TabStrip)s).Taste(e), false);
    }

    /// <summary><see cref="TabStrip"/> aufsetzen.</summary>
    public TabStrip()
    {
        SetValue(ItemsControl.ItemsPanelProperty, Leiste, Vorrang.Klassenvorgabe);
        Automation.Rolle = AutomationRolle.Registerliste;
    }

    /// <inheritdoc cref="ModusProperty" />
    public TabStripModus Modus { get => GetValue(ModusProperty); set => SetValue(ModusProperty, value); }

    /// <inheritdoc cref="UnterstrichProperty" />
    public Brush? Unterstrich { get => GetValue(UnterstrichProperty); set => SetValue(UnterstrichProperty, value); }

    /// <summary>
    /// Ein Reiter fordert sein Schließen an — ob er sich wirklich schließt, entscheidet der Eigentümer
    /// (sein Eintrag liegt in der Auswahlliste, die der Reiter nicht kennt).
    /// </summary>
    public event EventHandler<TabCloseRequestedEventArgs>? TabCloseRequested;

    /// <summary>
    /// Die aktuelle Unterstrichlage — <c>X</c>/<c>Breite</c> in DIP, wandernd interpoliert.
    /// </summary>
    public (double X, double Breite) UnterstrichLage
    {
        get
        {
            double p = Beschleunigungen.Ausrollen(_fortschritt);
            return (_von.X + (_zu.X - _von.X) * p, _von.Breite + (_zu.Breite - _von.Breite) * p);
        }
    }

    /// <inheritdoc />
    protected override ControlTemplate StandardVorlage => Standard;

    /// <inheritdoc />
    protected override bool IsItemItsOwnContainerOverride(object item) => item is TabStripItem;

    /// <inheritdoc />
    protected override UIElement GetContainerForItemOverride() => new TabStripItem();

    /// <inheritdoc />
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Erster Eintrag wählt sich dezent — ein leeres Register wirkt kaputt.
        if (SelectedIndex < 0)
        {
            int erster = Naechster(-1, +1, kreisend: false);
            if (erster >= 0)
            {
                SelectedIndex = erster;
            }
        }
        ItemsHost?.InvalidateArrange();
    }

    // Auswahlwechsel: der Unterstrich gleitet zum neuen Reiter, im Takt der Eingabeverwaltung; ohne Verwaltung,
    // bei reduzierter Bewegung oder ohne bisherige Lage springt er.
    /// <inheritdoc />
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        // Von-Wert ist die aktuelle, interpolierte Lage — nicht der Endwert einer abgebrochenen Reise.
        _von = UnterstrichLage;
        _fortschritt = 0;
        _beginn = null;
        var eingabe = EingabeVerwaltung.Von(this);
        if (eingabe is null || Bewegung.GetReduziert(this) || _von.Breite <= 0)
        {
            _fortschritt = 1;
        }
        else if (!_laeuft)
        {
            _laeuft = true;
            _verwaltung = eingabe;
            eingabe.MeldeAnimation(this);
        }
        ItemsHost?.InvalidateArrange();
        ItemsHost?.InvalidateVisual();
        if (SelectedIndex >= 0 && ItemContainerGenerator.ContainerFromIndex(SelectedIndex) is FrameworkElement reiter)
        {
            BringIndexIntoView(SelectedIndex);
        }
    }

    // Ein Taktschritt des Unterstrich-Gleitens: <c>true</c>, solange der Unterstrich noch unterwegs ist.
    bool ITaktTeilnehmer.Takt(long zeit)
    {
        if (!_laeuft)
        {
            return false;
        }
        if (EingabeVerwaltung.Von(this) != _verwaltung || _beginn is { } beginn && zeit < beginn)
        {
            // Andere Verwaltung (Abschalten) oder zeitliche Umkehr — der Unterstrich springt ans Ziel.
            _fortschritt = 1;
            _laeuft = false;
            _verwaltung = null;
            ItemsHost?.InvalidateVisual();
            return false;
        }
        _beginn ??= zeit;
        _fortschritt = Math.Clamp((zeit - _beginn.Value) / GleitDauer.TotalMilliseconds, 0, 1);
        ItemsHost?.InvalidateVisual();
        if (_fortschritt >= 1)
        {
            _laeuft = false;
            _verwaltung = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Vom Reiterblatt gemeldet (im Ausrichtungs-Schritt — <see cref="TabStripPanel.ArrangeOverride"/>): wo der ausgewählte
    /// Reiter liegt und wie breit er gerade ist.
    /// </summary>
    internal void ZielGemessen(double x, double breite)
    {
        _zu = (x, breite);
        // Unbewegt: die Lage folgt dem Ziel unmittelbar.
        if (_fortschritt >= 1)
        {
            _von = _zu;
        }
    }

    /// <summary>
    /// Vom Reiter gemeldet: den angeklickten Reiter wählen.
    /// </summary>
    internal void Geklickt(TabStripItem reiter)
    {
        int index = ItemContainerGenerator.IndexFromContainer(reiter);
        if (index >= 0)
        {
            SelectedIndex = index;
        }
    }

    /// <summary>
    /// Vom Reiter gemeldet: dem Eigentümer mitteilen, dass dieser Reiter schließen will — ob er sich schließt,
    /// ist *seine* Sache (<see cref="TabCloseRequested"/>).
    /// </summary>
    internal void SchliessenAngefragt(TabStripItem reiter)
    {
        int index = ItemContainerGenerator.IndexFromContainer(reiter);
        if (index >= 0)
        {
            TabCloseRequested?.Invoke(this, new TabCloseRequestedEventArgs(Items[index], reiter));
        }
    }

    // Tastatur: Pfeil links/rechts schaltet die Auswahl zurück/vor (kreisend), Pos1/Ende springt an die Enden.
    private void Taste(KeyEventArgs e)
    {
        // Die Pfeiltaste nach der Schreibrichtung gekehrt.
        Key taste = Eingabe.Schreibrichtung.Waagrecht(this, e.Key);
        if (e.Handled || Items.Count == 0 || e.Modifikatoren != ModifierKeys.None)
        {
            return;
        }
        int ziel = taste switch
        {
            Key.Right => Naechster(SelectedIndex, +1, kreisend: true),
            Key.Left => Naechster(SelectedIndex, -1, kreisend: true),
            Key.Home => Naechster(-1, +1, kreisend: false),
            Key.End => Naechster(Items.Count, -1, kreisend: false),
            _ => -1
        };
        if (ziel < 0)
        {
            return;
        }
        e.Handled = true;
        SelectedIndex = ziel;
        ItemContainerGenerator.ContainerFromIndex(ziel)?.Focus();
    }

    // Der nächste auswählbare Reiter ab (nicht einschließlich) <paramref name="ab"/>, die Richtung <paramref name="richtung"/>;
    // <paramref name="kreisend"/> schließt einmal rum — sonst -1 am Rand.
    private int Naechster(int ab, int richtung, bool kreisend)
    {
        int anzahl = Items.Count;
        for (int schritt = 1; schritt <= anzahl; schritt++)
        {
            int i = ab + richtung * schritt;
            if (kreisend)
            {
                i = ((i % anzahl) + anzahl) % anzahl;
            }
            else if (i < 0 || i >= anzahl)
            {
                return -1;
            }
            UIElement? reiter = ItemContainerGenerator.ContainerFromIndex(i);
            if (reiter is null || reiter.IsEnabled)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Die Reiterleiste: die Reiter nebeneinander, die Breite nach dem <see cref="TabStrip.Modus">Modus</see>,
    /// und im Ausrichtungs-Schritt die Ziellage des gleitenden Unterstrichs.
    /// </summary>
    private sealed class TabStripPanel : Panel
    {
        private TabStrip? Besitzer
        {
            get
            {
                // Die nächste umgebende Reiterleiste, höchstens 16 Stufen aufwärts.
                int erlaubt = 0;
                for (Visual? a = VisualParent; a is not null && erlaubt < 16; a = a.VisualParent, erlaubt++)
                {
                    if (a is TabStrip registerleiste)
                    {
                        return registerleiste;
                    }
                }
                return null;
            }
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            bool feste = Besitzer is { Modus: TabStripModus.Fest } && double.IsFinite(verfuegbar.Width) && Children.Count > 0;   // Feste Leiste: gleiche Breiten, kein Rollen.
            double breite = 0, hoehe = 0;
            foreach (UIElement reiter in Children)
            {
                reiter.Measure(new Size(double.PositiveInfinity, verfuegbar.Height));
                breite += reiter.DesiredSize.Width;
                hoehe = Math.Max(hoehe, reiter.DesiredSize.Height);
            }
            return new Size(feste ? verfuegbar.Width : breite, hoehe + UnterstrichHoehe);
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            TabStrip? besitzer = Besitzer;
            bool zuteilend = besitzer is { Modus: TabStripModus.Fest } && Children.Count > 0;
            double x = 0;
            double zuteilung = zuteilend ? endgroesse.Width / Children.Count : 0;
            int ausgewaehlt = besitzer?.SelectedIndex ?? -1;
            for (int i = 0; i < Children.Count; i++)
            {
                UIElement reiter = Children[i];
                double breite = zuteilend ? zuteilung : reiter.DesiredSize.Width;
                reiter.Arrange(new Rect(x, 0, breite, endgroesse.Height - UnterstrichHoehe));
                // Die Lage des ausgewählten Reiters wird als Ziel des Unterstrichs gemeldet.
                if (besitzer is not null && reiter is TabStripItem wahl && besitzer.ItemContainerGenerator.IndexFromContainer(wahl) == ausgewaehlt)
                {
                    besitzer.ZielGemessen(x, breite);
                }
                x += breite;
            }
            if (ausgewaehlt < 0)
            {
                besitzer?.ZielGemessen(0, 0);
            }
            return endgroesse;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Den Hintergrund malt der Rahmen der Standardvorlage; hier wird nur der Unterstrich gezeichnet.
            base.OnRender(dc);
            if (Besitzer is not { } leiste)
            {
                return;
            }
            (double X, double Breite) unterstrich = leiste.UnterstrichLage;
            if (unterstrich.Breite <= 0 || (leiste.Unterstrich ?? leiste.Foreground) is not { } farbe)
            {
                return;
            }
            dc.DrawRectangle(farbe, null, new Rect(unterstrich.X, Bounds.Height - UnterstrichHoehe, unterstrich.Breite, UnterstrichHoehe));
        }
    }
}

/// <summary>
/// Ein Reiter der <see cref="TabStrip"/>: Inhaltsdarsteller und ein Schließen-<see cref="Button"/>,
/// der nach <see cref="IsClosableProperty"/> sichtbar ist.
/// Ein Klick wählt den Reiter im umgebenden <see cref="TabStrip"/>, das Schließen-Ereignis (<see cref="TabStrip.TabCloseRequested"/>) fragt beim
/// Eigentümer nach — der Reiter kennt seinen Eintrag nicht.
/// </summary>
public class TabStripItem : ContentControl
{
    /// <summary>
    /// Ob der Reiter einen Schließen-Knopf trägt — <c>false</c> blendet ihn aus. Vorgabe <c>false</c>.
    /// </summary>
    public static readonly WellavikProperty<bool> IsClosableProperty =
        WellavikProperty.Register<TabStripItem, bool>(nameof(IsClosable), null);

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TabStripItem>((c, k) =>
    {
        var reiter = c;
        var schliessen = k.Teil("PART_Schliessen", new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Focusable = false });
        k.Binde<Visibility>(schliessen, Visual.VisibilityProperty,
            static c => ((TabStripItem)c).IsClosable ? Visibility.Visible : Visibility.Collapsed, null, IsClosableProperty);
        schliessen.Automation.Name = Standardtexte.Text(Standardtext.Schliessen);
        schliessen.Click += (_, _) => reiter.Schliessen();
        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Children = { ContentControl.Darsteller(k), schliessen } };
        var flaeche = new Border { Child = zeile };
        k.Binde(flaeche, Border.BackgroundProperty, static c => c.Background ?? ListBoxItem.Durchsichtig, null, Control.BackgroundProperty);
        k.Binde(flaeche, Border.PaddingProperty, Control.PaddingProperty);
        return flaeche;
    });

    static TabStripItem()
    {
        UIElement.IsTabStopProperty.OverrideMetadata(typeof(TabStripItem), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TabStripItem), UIElement.PointerPressedEvent,
            static (s, e) =>
            {
                var reiter = (TabStripItem)s;
                if (e.Handled || ItemsControl.ItemsControlFromItemContainer(reiter) is not TabStrip registerleiste)
                {
                    return;
                }
                if (e.GeaenderteTaste == ZeigerTasten.Mitte)
                {
                    // Die mittlere Taste bittet um das Schließen — ob es sich schließt, bestimmt der Eigentümer (<see cref="TabStrip.TabCloseRequested"/>).
                    e.Handled = true;
                    registerleiste.SchliessenAngefragt(reiter);
                }
                else if (e.GeaenderteTaste == ZeigerTasten.Links)
                {
                    e.Handled = true;
                    registerleiste.Geklickt(reiter);
                }
            }, false);
    }

    /// <summary><see cref="TabStripItem"/> aufsetzen.</summary>
    public TabStripItem()
    {
        Automation.Rolle = AutomationRolle.Registerkarte;
        Automation.Aktionen = AutomationAktionen.Auswaehlen;
        Abonniere(Selector.IsSelectedProperty, static (o, _, neu) =>
        {
            var reiter = (TabStripItem)o;
            reiter.Automation.Zustand = neu ? reiter.Automation.Zustand | AutomationZustand.Ausgewaehlt
                : reiter.Automation.Zustand & ~AutomationZustand.Ausgewaehlt;
            // Nur der ausgewählte Reiter ist Tabstopp; zwischen den Reitern führen die Pfeiltasten.
            reiter.SetValue(UIElement.IsTabStopProperty, neu, Vorrang.Klassenvorgabe);
        });
    }

    /// <inheritdoc cref="IsClosableProperty" />
    public bool IsClosable { get => GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }

    /// <inheritdoc cref="Selector.IsSelectedProperty" />
    public bool IsSelected { get => GetValue(Selector.IsSelectedProperty); set => SetValue(Selector.IsSelectedProperty, value); }

    /// <inheritdoc />
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Den Reiter schließen — an den umgebenden <see cref="TabStrip"/> gemeldet (<see cref="TabStrip.SchliessenAngefragt"/>), der das Ereignis aufruft; ob es sich schließt, entscheidet der Eigentümer.</summary>
    public void Schliessen()
    {
        if (ItemsControl.ItemsControlFromItemContainer(this) is TabStrip registerleiste)
        {
            registerleiste.SchliessenAngefragt(this);
        }
    }
}

using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Die Grundlage eines drehenden Steuerelements: hebt das <see cref="Spin">Spin</see>-Ereignis für die erlaubten Richtungen.</summary>
public abstract class Spinner : ContentControl
{
    /// <summary>Das Ereignis, das ein Drehen hebt.</summary>
    public static readonly RoutedEvent<SpinEventArgs> SpinEvent = EventManager.Register<SpinEventArgs>(nameof(Spin), RoutingStrategy.Bubble, typeof(Spinner));

    /// <summary>Die Abhängigkeitseigenschaft des <see cref="ValidSpinDirection">ValidSpinDirection</see>.</summary>
    /// <remarks>Nur die Bits von <see cref="ValidSpinDirections.Increase"/> und <see cref="ValidSpinDirections.Decrease"/> sind gültig.</remarks>
    public static readonly WellavikProperty<ValidSpinDirections> ValidSpinDirectionProperty = WellavikProperty.Register<Spinner, ValidSpinDirections>(
        nameof(ValidSpinDirection), new PropertyMetadata<ValidSpinDirections>(ValidSpinDirections.Increase | ValidSpinDirections.Decrease)
        {
            Validierung = w => (w & ~(ValidSpinDirections.Increase | ValidSpinDirections.Decrease)) == 0,
            Geaendert = (o, alt, neu) => ((Spinner) o).OnValidSpinDirectionChanged(alt, neu),
        });

    /// <summary>Wiederverwendete Argumente, je Richtung und Quelle (Rad oder nicht) eines.</summary>
    private readonly SpinEventArgs[] _args = new SpinEventArgs[4];

    /// <summary>Ob gerade ein Drehen läuft.</summary>
    private bool _dreht;

    /// <summary>Gehoben, wenn gedreht wird.</summary>
    public event RoutedEventHandler<SpinEventArgs> Spin
    {
        add => AddHandler(SpinEvent, value);
        remove => RemoveHandler(SpinEvent, value);
    }

    /// <summary>Die Richtungen, die das Feld dreht.</summary>
    public ValidSpinDirections ValidSpinDirection
    {
        get => GetValue(ValidSpinDirectionProperty);
        set => SetValue(ValidSpinDirectionProperty, value);
    }

    /// <summary>Hebt das <see cref="SpinEvent">Spin</see>-Ereignis.</summary>
    /// <param name="e">Das <see cref="SpinEventArgs"/>, das für dieses Drehen gebaut wurde.</param>
    protected virtual void OnSpin(SpinEventArgs e) => RaiseEvent(e);

    /// <summary>Beim Ändern der <see cref="ValidSpinDirection">ValidSpinDirection</see>.</summary>
    /// <param name="alt">Die bisherige Richtung.</param>
    /// <param name="neu">Die eingesetzte Richtung.</param>
    protected virtual void OnValidSpinDirectionChanged(ValidSpinDirections alt, ValidSpinDirections neu)
    {
    }

    /// <summary>Dreht in eine Richtung: fehlt sie in <see cref="ValidSpinDirection">ValidSpinDirection</see>, wird nichts gehoben.</summary>
    /// <param name="richtung">Die Richtung des Drehers.</param>
    /// <param name="rad">Wenn das Rad es ausgelöst hat.</param>
    /// <returns><c>true</c>, wenn die Richtung erlaubt ist und das Ereignis gehoben wurde.</returns>
    protected bool Drehe(SpinDirection richtung, bool rad)
    {
        ValidSpinDirections valid = richtung == SpinDirection.Increase ? ValidSpinDirections.Increase : ValidSpinDirections.Decrease;
        if ((ValidSpinDirection & valid) == 0)
            return false;
        int index = richtung == SpinDirection.Increase ? 0 : 2;
        if (rad)
            index++;
        SpinEventArgs e;
        if (_dreht)
        {
            // Ein Drehen innerhalb eines laufenden Drehens bekommt eigene Argumente.
            e = new SpinEventArgs(richtung, rad);
        }
        else
        {
            ref SpinEventArgs? fach = ref _args[index];
            e = fach ?? (fach = new SpinEventArgs(richtung, rad));
            e.Source = null;
            e.Handled = false;
        }
        bool war = _dreht;
        _dreht = true;
        try
        {
            OnSpin(e);
        }
        finally
        {
            _dreht = war;
        }
        return true;
    }

    /// <summary>Ob der Fokus im eigenen Baum liegt.</summary>
    private protected bool FokusInnen()
    {
        int tiefe = 0;
        for (Visual? v = Eingabe.EingabeVerwaltung.Von(this)?.Fokus; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
            if (ReferenceEquals(v, this))
                return true;
        return false;
    }
}

/// <summary>Der Dreher mit aufgesetzten Drehknöpfen: dreht per Knopf, Pfeiltaste und Rad.</summary>
[DefaultEvent("Spin")]
public class ButtonSpinner : Spinner
{
    /// <summary>Die Standardvorlage: Drehknöpfe und Inhaltsdarsteller in einem <see cref="Grid"/>.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ButtonSpinner>((_, k) => Baue(k));

    /// <summary>Die Abhängigkeitseigenschaft des <see cref="AllowSpin">AllowSpin</see>.</summary>
    public static readonly WellavikProperty<bool> AllowSpinProperty = WellavikProperty.Register<ButtonSpinner, bool>(nameof(AllowSpin), new PropertyMetadata<bool>(true)
    {
        Geaendert = (o, _, _) => ((ButtonSpinner) o).Knoepfe(),
    });

    /// <summary>Die Abhängigkeitseigenschaft des <see cref="ShowButtonSpinner">ShowButtonSpinner</see>.</summary>
    public static readonly WellavikProperty<bool> ShowButtonSpinnerProperty = WellavikProperty.Register<ButtonSpinner, bool>(nameof(ShowButtonSpinner), new PropertyMetadata<bool>(true));

    /// <summary>Die Abhängigkeitseigenschaft des <see cref="ButtonSpinnerLocation">ButtonSpinnerLocation</see>.</summary>
    /// <remarks>Gültig sind nur <see cref="Location.Left"/> und <see cref="Location.Right"/>.</remarks>
    public static readonly WellavikProperty<Location> ButtonSpinnerLocationProperty = WellavikProperty.Register<ButtonSpinner, Location>(
        nameof(ButtonSpinnerLocation), new PropertyMetadata<Location>(Location.Right)
        {
            Validierung = l => l <= Location.Right,
        });

    /// <summary>Erhöhen-Knopf. Erst nach <see cref="OnApplyTemplate">OnApplyTemplate</see> gesetzt.</summary>
    private RepeatButton? _hoch;

    /// <summary>Verringern-Knopf. Erst nach <see cref="OnApplyTemplate">OnApplyTemplate</see> gesetzt.</summary>
    private RepeatButton? _runter;

    static ButtonSpinner()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ButtonSpinner), UIElement.KeyDownEvent, (s, e) => ((ButtonSpinner) s).TasteRunter(e), false);
        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(ButtonSpinner), UIElement.PointerWheelChangedEvent, (s, e) => ((ButtonSpinner) s).Rad(e), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(ButtonSpinner), ButtonBase.ClickEvent, (s, e) => ((ButtonSpinner) s).Geklickt(e), false);
    }

    /// <summary>Ein Dreher ohne eigenen Fokus.</summary>
    public ButtonSpinner()
    {
        Focusable = false;
        Automation.Rolle = AutomationRolle.Drehfeld;
    }

    /// <summary>Ob gedreht werden darf.</summary>
    public bool AllowSpin
    {
        get => GetValue(AllowSpinProperty);
        set => SetValue(AllowSpinProperty, value);
    }

    /// <summary>Ob die Drehknöpfe sichtbar sind.</summary>
    public bool ShowButtonSpinner
    {
        get => GetValue(ShowButtonSpinnerProperty);
        set => SetValue(ShowButtonSpinnerProperty, value);
    }

    /// <summary>Wo die Drehknöpfe sitzen.</summary>
    public Location ButtonSpinnerLocation
    {
        get => GetValue(ButtonSpinnerLocationProperty);
        set => SetValue(ButtonSpinnerLocationProperty, value);
    }

    /// <summary>Der Erhöhen-Knopf der Vorlage.</summary>
    public RepeatButton? Erhoehenknopf => _hoch;

    /// <summary>Der Verringern-Knopf der Vorlage.</summary>
    public RepeatButton? Verringernknopf => _runter;

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Der Automation-Peer.</summary>
    /// <returns>Den Automation-Partner für dieses Steuerelement.</returns>
    protected override AutomationPeer OnCreateAutomationPeer() => new ButtonSpinnerAutomationPeer(this);

    /// <summary>Baut die Standardvorlage: die Drehknöpfe auf Gitterlagen nach Lage, Stapelung und Teilung, dazwischen der Inhalt.</summary>
    /// <param name="k">Der Aufbaukontext.</param>
    /// <returns>Den gebauten Rahmen um einem <see cref="Grid"/> aus Knöpfen und Inhalt.</returns>
    public static Border Baue(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        ContentPresenter darsteller = Darsteller(k);
        k.Binde<Thickness>(darsteller, FrameworkElement.MarginProperty, PaddingProperty);
        Grid.SetColumn(darsteller, 2);
        Grid.SetRowSpan(darsteller, 2);
        RepeatButton hoch = k.Teil<RepeatButton>("PART_IncreaseButton", new Drehknopf(true));
        RepeatButton runter = k.Teil<RepeatButton>("PART_DecreaseButton", new Drehknopf(false));
        foreach ((RepeatButton knopf, bool erhoehen) in new[] { (hoch, true), (runter, false) })
        {
            k.Binde(knopf, Grid.ColumnProperty, c => Lage(c, erhoehen).Spalte, null, ButtonSpinnerLocationProperty);
            k.Binde(knopf, Grid.RowProperty, c => Lage(c, erhoehen).Zeile, null, ButtonSpinnerLocationProperty);
            k.Binde(knopf, Grid.RowSpanProperty, c => Lage(c, erhoehen).Reihen, null, ButtonSpinnerLocationProperty);
            k.Binde(knopf, BorderThicknessProperty, c => Lage(c, erhoehen).Spalte < 2 ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0), null, ButtonSpinnerLocationProperty);
            k.Binde(knopf, FrameworkElement.WidthProperty, c => c.FindResource(ThemeMasse.DrehknopfBreite, 24.0));
            k.Binde(knopf, VisibilityProperty, c => ((ButtonSpinner) c).ShowButtonSpinner ? Visibility.Visible : Visibility.Collapsed, null, ShowButtonSpinnerProperty);
        }
        Grid raster = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star(1) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star(1) },
                new RowDefinition { Height = GridLength.Star(1) },
            },
        };
        raster.Children.Add(darsteller);
        raster.Children.Add(hoch);
        raster.Children.Add(runter);
        Border rahmen = new() { Child = raster };
        k.Binde(rahmen, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(rahmen, Border.CornerRadiusProperty, CornerRadiusProperty);
        return rahmen;
    }

    /// <summary>Der Gitterplatz eines Drehknopfs.</summary>
    /// <param name="c">Der auflösende Knoten — der Dreher selbst.</param>
    /// <param name="erhoehen">Ob der Knopf erhöht.</param>
    /// <returns>Die Raster-Spalte, die Raster-Zeile und die Zeilenzahl <c>(Spalte, Zeile, Reihen)</c>.</returns>
    private static (int Spalte, int Zeile, int Reihen) Lage(Control c, bool erhoehen)
    {
        if (c.FindResource<bool>(ThemeMasse.DrehknopfGeteilt, false))
            return (erhoehen ? 4 : 0, 0, 2);
        bool rechts = ((ButtonSpinner) c).ButtonSpinnerLocation == Location.Right;
        if (c.FindResource<bool>(ThemeMasse.DrehknopfUebereinander, false))
            return (rechts ? 3 : 1, erhoehen ? 0 : 1, 1);
        if (!rechts)
            return (erhoehen ? 0 : 1, 0, 2);
        return (erhoehen ? 4 : 3, 0, 2);
    }

    /// <summary>Holt die Drehknöpfe aus der Vorlage, nimmt sie aus der Fokusfolge und benennt sie für die Automation.</summary>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _hoch = GetTemplateChild<RepeatButton>("PART_IncreaseButton", false);
        _runter = GetTemplateChild<RepeatButton>("PART_DecreaseButton", false);
        foreach ((RepeatButton? knopf, Standardtext art) in new[] { (_hoch, Standardtext.Erhoehen), (_runter, Standardtext.Verringern) })
            if (knopf is not null)
            {
                knopf.Focusable = false;
                knopf.IsTabStop = false;
                knopf.Automation.Name = Standardtexte.Text(art);
            }
        Knoepfe();
    }

    /// <inheritdoc/>
    protected override void OnValidSpinDirectionChanged(ValidSpinDirections alt, ValidSpinDirections neu)
    {
        base.OnValidSpinDirectionChanged(alt, neu);
        Knoepfe();
    }

    /// <summary>Der Drehknöpfe Aktivität aus dem eigenen Drehen und der erlaubten Richtung.</summary>
    private void Knoepfe()
    {
        _hoch?.SetValue(IsEnabledProperty, AllowSpin && (ValidSpinDirection & ValidSpinDirections.Increase) != 0);
        _runter?.SetValue(IsEnabledProperty, AllowSpin && (ValidSpinDirection & ValidSpinDirections.Decrease) != 0);
    }

    /// <summary>Das Klicken der Drehknöpfe.</summary>
    /// <param name="e">Das Klickereignis; <see cref="RoutedEventArgs.Source"/> nennt den Knopf.</param>
    private void Geklickt(RoutedEventArgs e)
    {
        if (e.Source is null || !AllowSpin)
            return;
        if (ReferenceEquals(e.Source, _hoch))
            Drehe(SpinDirection.Increase, false);
        else if (ReferenceEquals(e.Source, _runter))
            Drehe(SpinDirection.Decrease, false);
        else
            return;
        e.Handled = true;
    }

    /// <summary>Die Pfeiltasten — nach oben erhöht, nach unten verringert.</summary>
    /// <param name="e">Der Tastendruck.</param>
    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled || !AllowSpin || e.Modifikatoren != ModifierKeys.None)
            return;
        if (e.Key != Key.Up && e.Key != Key.Down)
            return;
        e.Handled = true;
        Drehe(e.Key == Key.Up ? SpinDirection.Increase : SpinDirection.Decrease, false);
    }

    /// <summary>Das Rad — nach oben erhöht, mit Fokus im eigenen Baum.</summary>
    /// <param name="e">Der Radtritt.</param>
    private void Rad(PointerWheelEventArgs e)
    {
        if (e.Handled || !AllowSpin || e.RadY == 0 || !FokusInnen())
            return;
        e.Handled = true;
        Drehe(e.RadY > 0 ? SpinDirection.Increase : SpinDirection.Decrease, true);
    }
}

/// <summary>Ein Drehknopf mit eigener Vorlage: ein Sinnbild in der Textfarbe auf einer Fläche mit Trennstrich.</summary>
internal sealed class Drehknopf : RepeatButton
{
    /// <summary>Der durchsichtige Hintergrund.</summary>
    private static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 0, 0, 0));

    /// <summary>Die Ersatz-Textfarbe, wenn das Farbzeug keine liefert.</summary>
    private static readonly SolidColorBrush Schwarz = new(Color.FromRgb(0, 0, 0));

    /// <summary>Die Vorlage — die Drehknopfgrafik in der Textfarbe, die Fläche nach Druck- und Überfahrzustand und der Trennstrich.</summary>
    private static readonly ControlTemplate Schlicht = ControlTemplate.Fuer<Drehknopf>((_, k) =>
    {
        PathIcon bild = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        k.Binde(bild, PathIcon.DataProperty, c => ((Drehknopf) c).Symbol());
        k.Binde(bild, FrameworkElement.WidthProperty, c => c.FindResource(ThemeMasse.DrehknopfSymbolGroesse, 12.0));
        k.Binde(bild, FrameworkElement.HeightProperty, c => c.FindResource(ThemeMasse.DrehknopfSymbolGroesse, 12.0));
        k.Binde(bild, TextElement.ForegroundProperty, c => c.FindResource<Brush>(c.IsEnabled ? ThemeFarben.Text : ThemeFarben.TextAus, null) ?? Schwarz, null, IsEnabledProperty);
        Border rahmen = new() { Child = bild };
        k.Binde(rahmen, Border.BackgroundProperty, c => c.IsEnabled ? (((ButtonBase) c).IsPressed ? c.FindResource<Brush>(ThemeFarben.FlaecheGedrueckt, null) ?? Durchsichtig : c.IsPointerOver ? c.FindResource<Brush>(ThemeFarben.DrehknopfFlaecheUeber, null) ?? Durchsichtig : Durchsichtig) : Durchsichtig, null, IsEnabledProperty, IsPressedProperty, IsPointerOverProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.DrehknopfTrenner, null));
        k.Binde(rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
        return rahmen;
    });

    /// <summary>Ob der Knopf erhöht.</summary>
    private readonly bool _erhoehen;

    /// <summary>Der Knopf.</summary>
    /// <param name="erhoehen">Ob der Knopf erhöht.</param>
    public Drehknopf(bool erhoehen)
    {
        _erhoehen = erhoehen;
        Template = Schlicht;
        // Die Drehknöpfe setzen ihr Gewicht selbst — keine angenommene Breite, keine angenommene Höhe.
        MinWidth = 0;
        MinHeight = 0;
        Padding = default;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>Das Sinnbild des Drehknopfs — Plus/Minus oder Keile nach oben/unten, je nach Farbzeug.</summary>
    /// <returns>Die Symbolgeometrie des Knopfs.</returns>
    private PathGeometry Symbol()
    {
        if (FindResource<bool>(ThemeMasse.DrehknopfPlusMinus, false))
            return _erhoehen ? Symbole.Plus : Symbole.Minus;
        return _erhoehen ? Symbole.ChevronOben : Symbole.ChevronUnten;
    }
}

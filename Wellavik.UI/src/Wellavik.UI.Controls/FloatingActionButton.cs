using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Schwebende Aktion — die runde Hauptschaltfläche des Inhalts.
/// Als Zielfläche dient die angehängte <see cref="ScrollZiel"/>: ihr Rollen
/// rollt die Schaltfläche ein und wieder aus.
/// </summary>
public class FloatingActionButton : Button
{
    /// <summary>Ruhe-Erhebung der schwebenden Schaltfläche.</summary>
    public const int Erhebung = 3;

    /// <summary>Die Rollfläche, die die Bewegung treibt — meist eine
    /// <see cref="ScrollViewer"/>; env.</summary>
    private ScrollViewer? _ziel;
    private ContentPresenter? _text;

    private static readonly ControlTemplate Standard
        = ControlTemplate.Fuer<FloatingActionButton>((c, k) => c.Aufbau(k));

    private static readonly SolidColorBrush Schatten
        = new(Color.FromArgb(42, 0, 0, 0)); // gedeckte abgesetzte Schwärze

    /// <summary>Anzeige: eine Grafik auf der Kreisfläche, env.</summary>
    public static readonly WellavikProperty<object?> IconProperty =
        WellavikProperty.Register<FloatingActionButton, object?>(nameof(Icon), null);

    /// <summary>Die Größe der Fläche; die Standardwerte sind fix.</summary>
    public static readonly WellavikProperty<FabGroesse> GroesseProperty =
        WellavikProperty.Register<FloatingActionButton, FabGroesse>(
            nameof(Groesse),
            new PropertyMetadata<FabGroesse>(FabGroesse.Normal)
            {
                Validierung = g => g is >= FabGroesse.Klein and <= FabGroesse.Gross,
                Geaendert = (o, _, _) => ((FloatingActionButton)o).Masse(),
            });

    /// <summary>Ausgerollt = <see langword="true"/>; die Zielfläche schaltet den Wert beim Rollen.</summary>
    public static readonly WellavikProperty<bool> IsExtendedProperty =
        WellavikProperty.Register<FloatingActionButton, bool>(
            nameof(IsExtended),
            new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((FloatingActionButton)o).Masse() });

    /// <summary>Neue schwebende Schaltfläche, unten rechts ausgerichtet.</summary>
    public FloatingActionButton()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Masse();
    }

    /// <summary>
    /// Icon — die Grafik auf der Kreisfläche — vorlagengebundenes env-Merkmal.
    /// </summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Groesse — die Größe der Fläche — env-Merkmal.</summary>
    public FabGroesse Groesse
    {
        get => GetValue(GroesseProperty);
        set => SetValue(GroesseProperty, value);
    }

    /// <summary>
    /// Eingerollt (<see langword="false"/>) zeigt die schwebende Schaltfläche nur ihr Icon (Kreis),
    /// ausgerollt (<see langword="true"/>) auch den Text (Pille) — mit ihr entscheidet
    /// <see cref="ZeigtText"/> über die Beschriftung.
    /// </summary>
    public bool IsExtended
    {
        get => GetValue(IsExtendedProperty);
        set => SetValue(IsExtendedProperty, value);
    }

    /// <summary>
    /// Fasst <see cref="IsExtended"/> und <see cref="Content"/> zusammen: die Beschriftung zeigt
    /// sich nur ausgerollt bei belegtem Inhalt.
    /// </summary>
    public bool ZeigtText => IsExtended && Content != null;

    /// <summary>Kante der Kreisfläche in dips — zugleich das Mindestmaß des Berühreziels.</summary>
    public double Kante => Groesse switch
    {
        FabGroesse.Klein => 40,
        FabGroesse.Gross => 96,
        _ => 56,
    };

    /// <summary>
    /// Die Rollfläche, die die Bewegung treibt — meist eine <see cref="ScrollViewer"/>; env.
    /// </summary>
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
            _ziel?.AddHandler(ScrollViewer.ScrollChangedEvent, Gerollt);
        }
    }

    /// <summary>Die Standardvorlage der schwebenden Aktion.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Inhaltswechsel: der Inhalt hält die Beschriftung, IsExtended entscheidet die Anzeige.</summary>
    protected override void OnContentChanged(object? neu)
    {
        base.OnContentChanged(neu);
        Masse();
    }

    private UIElement Aufbau(VorlagenKontext k)
    {
        // Grafik links vor dem Text — horizontale Zeile.
        ContentPresenter icon = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        k.Binde(icon, ContentPresenter.ContentProperty, IconProperty);
        _text = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
        k.Binde(_text, ContentPresenter.ContentProperty, ContentProperty);
        StackPanel zeile = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { icon, _text } };

        Border flaeche = k.Teil("PART_Flaeche", new Border { Child = zeile });
        k.Binde(flaeche, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(flaeche, Border.CornerRadiusProperty, CornerRadiusProperty);
        k.Binde(flaeche, Border.PaddingProperty, PaddingProperty);

        // Der abgesetzte Schatten folgt dem CornerRadius der Fläche.
        Border schatten = new()
        {
            Background = Schatten,
            Margin = new Thickness(0, Erhebung, 0, -Erhebung),
        };
        k.Binde(schatten, Border.CornerRadiusProperty, CornerRadiusProperty);

        Masse();
        return new Grid { Children = { schatten, flaeche } };
    }

    private void Masse()
    {
        double k = Kante;
        SetValue(HeightProperty, k, Vorrang.Vorlage);
        SetValue(MinWidthProperty, k, Vorrang.Vorlage);
        SetValue(CornerRadiusProperty, new CornerRadius(Groesse switch
        {
            FabGroesse.Klein => 12,
            FabGroesse.Gross => 28,
            _ => 16,
        }), Vorrang.Vorlage);

        // Eingerollt ist die Fläche ein Kreis, ausgerollt eine Pille:
        // ausgerollt umschließt die Breite die Zeile, eingerollt hält sie die Kante.
        bool text = ZeigtText;
        SetValue(WidthProperty, text ? double.NaN : k, Vorrang.Vorlage);
        SetValue(PaddingProperty, text ? new Thickness(16, 0, 20, 0) : default, Vorrang.Vorlage);
        if (_text != null)
        {
            _text.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Gerollt(object? sender, ScrollChangedEventArgs e)
    {
        // Einrollung des schwebenden Aktions-Buttons: runter rollt ein,
        // rauf oder am Anfang rollt wieder aus.
        if (e.VerticalChange > 0)
        {
            IsExtended = false;
        }
        else if (e.VerticalChange < 0 || e.VerticalOffset <= 0)
        {
            IsExtended = true;
        }
    }
}

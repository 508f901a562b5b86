using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Eine <see cref="ContentControl"/> im Kartenlook: ein Inhaltsträger mit Kopf, Inhalt, Fuß, abstufbarer
/// Schattenerhebung <see cref="Elevation"/> und optionaler Klickbarkeit <see cref="IsClickable"/>.</summary>
[AblageVorgabe("Header=\"Titel\" Content=\"Inhalt\" Width=\"200\"")]
public class Card : ContentControl
{
    /// <summary>Höchste Schattenerhebung</summary>
    public const int MaxElevation = 5;

    /// <summary>Routed‑Click‑Ereignis — feuert bei klickbarer Karte nach Drücken und Loslassen der linken Zeigertaste auf der Karte
    /// oder mit Leertaste/Enter, wenn die Karte selbst die Taste erhält</summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent = EventManager.Register<RoutedEventArgs>(
        nameof(Click), RoutingStrategy.Bubble, typeof(Card));

    /// <summary>Routed‑Click</summary>
    public event RoutedEventHandler<RoutedEventArgs> Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    /// <summary>Kopfinhalt — gezeichnet fettgedruckt (<c>FontWeight</c> 600) mit 8 px Abstand zum Inhalt, ausgeblendet, wenn null</summary>
    public static readonly WellavikProperty<object?> HeaderProperty = WellavikProperty.Register<Card, object?>("Header");

    /// <summary>Kopfinhalt</summary>
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    /// <summary>Fußinhalt — 12 px Abstand zum Inhalt, ausgeblendet, wenn null</summary>
    public static readonly WellavikProperty<object?> FooterProperty = WellavikProperty.Register<Card, object?>("Footer");

    /// <summary>Fußinhalt</summary>
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

    /// <summary>Schattenerhebung — 0 (ohne) bis <see cref="MaxElevation"/> (5), Standard&#160;1; der Schatten liegt um die Erhebung
    /// nach unten versetzt hinter der Karte. Werte außerhalb des Bereichs sind ungültig</summary>
    public static readonly WellavikProperty<int> ElevationProperty = WellavikProperty.Register<Card, int>(
        nameof(Elevation), new PropertyMetadata<int>(1) { Validierung = wert => wert >= 0 && wert <= MaxElevation });

    /// <summary>Schattenerhebung</summary>
    public int Elevation { get => GetValue(ElevationProperty); set => SetValue(ElevationProperty, value); }

    /// <summary>Klickbarkeit — schaltet <c>Focusable</c>, die Automatisierungsrolle Gruppe↔Schaltfläche und den Aktionssatz
    /// Keine↔Ausloesen. Standard aus; Drücken + Loslassen auf der klickbaren Karte feuert
    /// <see cref="OnClick"/>/<see cref="ClickEvent"/></summary>
    public static readonly WellavikProperty<bool> IsClickableProperty = WellavikProperty.Register<Card, bool>(
        nameof(IsClickable), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (objekt, _, neu) => ((Card)objekt).KlickbarGeaendert(neu)
        });

    /// <summary>Klickbarkeit</summary>
    public bool IsClickable { get => GetValue(IsClickableProperty); set => SetValue(IsClickableProperty, value); }

    /// <summary><see cref="Click"/>‑Auslöser — feuert <see cref="ClickEvent"/>; Abgeleitete überschreiben, um den Klick anders zu
    /// verarbeiten, und rufen ansonsten die Basis auf</summary>
    protected virtual void OnClick() => RaiseEvent(new RoutedEventArgs(ClickEvent));

    /// <summary>Standardvorlage — ein um die Erhebung versetzter Schattenrand, darüber der Kartenboden mit Kopf, Inhalt und Fuß und
    /// der Fokusrahmen. Randpinsel und Hintergrund sind übersteuerbar; schwebt der Zeiger über einer klickbaren Karte, greift
    /// <see cref="ThemeFarben.FlaecheUeber"/></summary>
    protected override ControlTemplate StandardVorlage => Standard;

    private static readonly SolidColorBrush Weiss = new(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush Hellgrau = new(Color.FromRgb(229, 229, 229));

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Card>((_, k) =>
    {
        // Schattenrand — um die Erhebung nach unten versetzt, Pinsel je Erhebungsstufe
        Border karte = new();
        k.Binde(karte, Border.CornerRadiusProperty, CornerRadiusProperty);
        k.Binde(karte, FrameworkElement.MarginProperty, c => new Thickness(0, ((Card)c).Elevation, 0, -((Card)c).Elevation), zustände: ElevationProperty);
        k.Binde(karte, Border.BackgroundProperty, c => Schatten(((Card)c).Elevation), zustände: ElevationProperty);

        // Kopf — fettgedruckt, nur bei belegt
        ContentPresenter kopf = new() { Margin = new Thickness(0, 0, 0, 8) };
        kopf.SetValue(TextElement.FontWeightProperty, 600);
        k.Binde(kopf, ContentPresenter.ContentProperty, HeaderProperty);
        k.Binde(kopf, VisibilityProperty, c => ((Card)c).Header is null ? Visibility.Collapsed : Visibility.Visible, zustände: HeaderProperty);
        ContentPresenter fuss = new() { Margin = new Thickness(0, 12, 0, 0) };
        k.Binde(fuss, ContentPresenter.ContentProperty, FooterProperty);
        k.Binde(fuss, VisibilityProperty, c => ((Card)c).Footer is null ? Visibility.Collapsed : Visibility.Visible, zustände: FooterProperty);

        StackPanel inhalt = new();
        inhalt.Children.Add(kopf);
        ContentPresenter teil = k.Teil("PART_Inhalt", new ContentPresenter());
        k.Binde(teil, ContentPresenter.ContentProperty, ContentProperty);
        k.Binde(teil, ContentPresenter.ContentTemplateProperty, ContentTemplateProperty);
        k.Binde(teil, FrameworkElement.HorizontalAlignmentProperty, HorizontalContentAlignmentProperty);
        inhalt.Children.Add(teil);
        inhalt.Children.Add(fuss);

        Border kartenboden = new() { Child = inhalt };
        k.Binde(kartenboden, Border.PaddingProperty, PaddingProperty);
        k.Binde(kartenboden, Border.CornerRadiusProperty, CornerRadiusProperty);
        k.Binde(kartenboden, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(kartenboden, Border.BorderBrushProperty, c => c.BorderBrush ?? c.FindResource<Brush>(ThemeFarben.Rand) ?? Hellgrau, zustände: BorderBrushProperty);
        k.Binde(kartenboden, Border.BackgroundProperty,
            c => (c is Card { IsClickable: true } && c.IsPointerOver ? c.FindResource<Brush>(ThemeFarben.FlaecheUeber) : null)
                ?? c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche) ?? Weiss,
            zustände: [BackgroundProperty, IsPointerOverProperty, IsClickableProperty]);
        return new Grid { Children = { karte, kartenboden, FluentVorlagen.Fokusrahmen(k) } };
    });

    // 6 vorberechnete Schattenstufen — Alpha je Stufe: 0/14/28/42/56/70
    private static readonly SolidColorBrush[] Schatten_ = Enumerable.Range(0, MaxElevation + 1).Select(e => new SolidColorBrush(Color.FromArgb((byte)(14 * e), 0, 0, 0))).ToArray();
    private static SolidColorBrush Schatten(int erhebung) => Schatten_[Math.Clamp(erhebung, 0, MaxElevation)];

    static Card()
    {
        // Die Karte nimmt nicht am Tastaturfokus teil, solange sie nicht klickbar ist
        FocusableProperty.OverrideMetadata(typeof(Card), false);

        // Standardkarte mit 16 px Polsterung, 8 px Radius und 1 px Rand
        PaddingProperty.OverrideMetadata(typeof(Card), new Thickness(16));
        CornerRadiusProperty.OverrideMetadata(typeof(Card), new CornerRadius(8));
        BorderThicknessProperty.OverrideMetadata(typeof(Card), new Thickness(1));

        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Card), PointerPressedEvent, static (s, e) => ((Card)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Card), PointerReleasedEvent, static (s, e) => ((Card)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Card), PointerCaptureLostEvent,
            static (s, e) => { if (((Card)s)._zeiger == e.ZeigerId) ((Card)s)._zeiger = null; });
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Card), KeyDownEvent, static (s, e) => ((Card)s).Taste(e));
    }

    public Card()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    private void KlickbarGeaendert(bool klickbar)
    {
        // Fokussierbarkeit, Automatisierungsrolle und den Satz der unterstützten Aktionen je nach Klickbarkeit
        Focusable = klickbar;
        Automation.Rolle = klickbar ? AutomationRolle.Schaltflaeche : AutomationRolle.Gruppe;
        Automation.Aktionen = klickbar ? AutomationAktionen.Ausloesen : AutomationAktionen.Keine;
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        if (!IsClickable || e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null) return;
        if (!CapturePointer(e.ZeigerId)) return;
        e.Handled = true;
        _zeiger = e.ZeigerId;
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links) return;
        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        // Nur auslösen, wenn innerhalb der Karte losgelassen wurde
        Point p = e.PositionIn(this);
        if (IsEnabled && new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(p))
        {
            OnClick();
        }
    }

    private void Taste(KeyEventArgs e)
    {
        if (!IsClickable || e.Handled || e.Source != this || e.Modifikatoren != ModifierKeys.None) return;
        if (e.Key != Key.Enter && e.Key != Key.Space || e.Wiederholung) return;
        e.Handled = true;
        if (IsEnabled)
        {
            OnClick();
        }
    }

    private uint? _zeiger;
}

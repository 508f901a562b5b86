using System;
using System.ComponentModel;
using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Vor dem Schließen eines <see cref="TeachingTip"/></summary>
public sealed class TeachingTipClosingEventArgs : EventArgs
{
    public TeachingTipClosingEventArgs(TeachingTipCloseReason reason)
        => Reason = reason;
    /// <summary><c>true</c> bricht das Schließen ab, die Karte bleibt offen</summary>
    public bool Cancel { get; set; }
    /// <summary>Warum geschlossen werden soll</summary>
    public TeachingTipCloseReason Reason { get; }
}

/// <summary>Nach dem Schließen</summary>
public sealed class TeachingTipClosedEventArgs : EventArgs
{
    public TeachingTipClosedEventArgs(TeachingTipCloseReason reason)
        => Reason = reason;
    public TeachingTipCloseReason Reason { get; }
}

/// <summary>
/// Die schwebende Erklärung neben einem Ziel.
/// Die TeachingTip zeigt immer eine Karte mit Titel, Erklärung, Inhalt und bis zu zwei Handlungen in der <see cref="OverlayEbene"/> des Fensters.
/// </summary>
/// <remarks>
/// <para>
/// Findet sich über <see cref="Target"/> oder das <see cref="TeachingTip"/> selbst keine <see cref="OverlayEbene"/>, öffnet es nicht, sondern fällt <see cref="IsOpen"/> wieder zurück.
/// </para>
/// <para>
/// Die Lage rechnet <see cref="Lage(Size, Size)"/>: mit <see cref="Abstand"/> unter, über, rechts oder links vom Ziel, die erste Seite, die ins Fenster passt, gewinnt;
/// passt keine, sitzt die Karte unter dem Ziel und überlappt es lieber, als an ihm nicht zu haften.
/// </para>
/// </remarks>
[DefaultEvent(nameof(ActionButtonClick))]
public class TeachingTip : ContentControl
{
    /// <summary>Lückenlos zwischen <see cref="Target"/> und Karte, beim Klickraster genauso wie im Layout</summary>
    public const double Abstand = 12;

    private Karte? _karte;
    private Eintrag? _eintrag;

    public TeachingTip()
    {
        Automation.Rolle = AutomationRolle.Benachrichtigung;
        Focusable = false;
    }

    /// <summary><c>true</c> öffnet, <c>false</c> schließt, <see cref="Closing"/> und <see cref="Closed"/> melden nur den Wechsel von <c>true</c> nach <c>false</c></summary>
    public static readonly WellavikProperty<bool> IsOpenProperty = WellavikProperty.Register<TeachingTip, bool>(nameof(IsOpen), new PropertyMetadata<bool>(false) { Geaendert = new(static (o, _, neu) => ((TeachingTip)o).OffenGeaendert(neu)) });

    /// <inheritdoc cref="IsOpenProperty"/>
    public bool IsOpen
    {
        get => GetValue<bool>(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    private static WellavikProperty<string> Text(string name)
        => WellavikProperty.Register<TeachingTip, string>(name, new PropertyMetadata<string>("") { Begrenzung = new(static (_, w) => w ?? ""), Geaendert = new(static (o, _, _) => ((TeachingTip)o)._karte?.Aktualisiere()) });

    /// <summary>Überschrift der Karte</summary>
    public static readonly WellavikProperty<string> TitleProperty = Text(nameof(Title));

    /// <inheritdoc cref="TitleProperty"/>
    public string Title { get => GetValue<string>(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>Erklärung unter der Überschrift, bleibt ohne Inhalt verborgen</summary>
    public static readonly WellavikProperty<string> SubtitleProperty = Text(nameof(Subtitle));

    /// <inheritdoc cref="SubtitleProperty"/>
    public string Subtitle { get => GetValue<string>(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

    /// <summary>Beschriftung der bejahenden Handlung, ohne Inhalt bleibt ihre Schaltfläche verborgen</summary>
    public static readonly WellavikProperty<string> ActionButtonContentProperty = Text(nameof(ActionButtonContent));

    /// <inheritdoc cref="ActionButtonContentProperty"/>
    public string ActionButtonContent { get => GetValue<string>(ActionButtonContentProperty); set => SetValue(ActionButtonContentProperty, value); }

    /// <summary>Beschriftung der verneinenden Handlung, ohne Inhalt bleibt ihre Schaltfläche verborgen</summary>
    public static readonly WellavikProperty<string> CloseButtonContentProperty = Text(nameof(CloseButtonContent));

    /// <inheritdoc cref="CloseButtonContentProperty"/>
    public string CloseButtonContent { get => GetValue<string>(CloseButtonContentProperty); set => SetValue(CloseButtonContentProperty, value); }

    /// <summary>Das Element, neben dem die Karte steht; ohne Ziel liegt sie unten rechts im Fenster</summary>
    public static readonly WellavikProperty<FrameworkElement?> TargetProperty = WellavikProperty.Register<TeachingTip, FrameworkElement?>(nameof(Target), new PropertyMetadata<FrameworkElement?>(null));

    /// <inheritdoc cref="TargetProperty"/>
    public FrameworkElement? Target { get => GetValue<FrameworkElement?>(TargetProperty); set => SetValue(TargetProperty, value); }

    /// <summary><see cref="TeachingTipPlacementMode.Auto"/> probiert die vier Seiten um das <see cref="Target"/> der Reihe nach durch und nimmt die erste, die im Fenster Platz findet; fehlt es an Platz an jeder Stelle, sitzt die Karte unter dem Ziel — Verdeckung des Ziels ist der kleinere Fehler als eine zugeschnittene Erklärung. <see cref="TeachingTipPlacementMode.Center"/> legt die Karte in die Fenstermitte</summary>
    public static readonly WellavikProperty<TeachingTipPlacementMode> PreferredPlacementProperty = WellavikProperty.Register<TeachingTip, TeachingTipPlacementMode>(nameof(PreferredPlacement), new PropertyMetadata<TeachingTipPlacementMode>(TeachingTipPlacementMode.Auto) { Validierung = static p => p <= TeachingTipPlacementMode.Center });

    /// <inheritdoc cref="PreferredPlacementProperty"/>
    public TeachingTipPlacementMode PreferredPlacement { get => GetValue<TeachingTipPlacementMode>(PreferredPlacementProperty); set => SetValue(PreferredPlacementProperty, value); }

    /// <summary><c>true</c> schließt ein Klick außerhalb die Karte, 
    /// sonst bleibt die Karte offen, bis eine der Handlungen sie schließt, <c>false</c> die Regel</summary>
    public static readonly WellavikProperty<bool> IsLightDismissEnabledProperty = WellavikProperty.Register<TeachingTip, bool>(nameof(IsLightDismissEnabled), new PropertyMetadata<bool>(false));

    /// <inheritdoc cref="IsLightDismissEnabledProperty"/>
    public bool IsLightDismissEnabled { get => GetValue<bool>(IsLightDismissEnabledProperty); set => SetValue(IsLightDismissEnabledProperty, value); }

    /// <summary>Die gezeigte Karte, <c>null</c> solange noch nichts offen ist</summary>
    public FrameworkElement? Card
        => _karte is { VisualParent: not null } ? _karte : null;

    /// <summary>Schaltfläche der bejahenden Handlung, <c>null</c> solange noch keine Karte gebaut ist</summary>
    public Button? ActionButton => _karte?.Aktion;

    /// <summary>Schaltfläche der verneinenden Handlung, <c>null</c> solange noch keine Karte gebaut ist</summary>
    public Button? CloseButton => _karte?.Zu;

    /// <summary>Kommt von <see cref="ActionButton"/>, der Tipp bleibt dabei offen</summary>
    public event EventHandler? ActionButtonClick;

    /// <summary>Kommt von <see cref="CloseButton"/>, vor dem Schließen kann <see cref="Closing"/> noch abbrechen</summary>
    public event EventHandler? CloseButtonClick;

    /// <summary>Kommt vor jedem Schließen, <c>e.Cancel = true</c> läßt die Karte offen; stammt der Anstoß von <see cref="IsOpen"/>, ist der Wechsel auf <c>false</c> schon geschehen, das Abbrechen hebt ihn auf</summary>
    public event EventHandler<TeachingTipClosingEventArgs>? Closing;

    /// <summary>Kommt nach dem Schließen</summary>
    public event EventHandler<TeachingTipClosedEventArgs>? Closed;

    protected override ControlTemplate? StandardVorlage => null;

    protected override Size MeasureOverride(Size verfuegbar) => default;
    protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

    /// <summary>Die Zelle selbst nimmt keinen Zeiger; getroffen wird nur die offene Karte im Overlay.</summary>
    protected override bool HitTestCore(Point lokal) => false;

    private bool _schliesstSelbst;

    private void OffenGeaendert(bool offen)
    {
        if (_schliesstSelbst)
            return;
        if (offen)
            Oeffne();
        else if (!Schliesse(TeachingTipCloseReason.Programmatic))
        {
            _schliesstSelbst = true;
            try { IsOpen = true; }
            finally { _schliesstSelbst = false; }
        }
    }

    private void Oeffne()
    {
        UIElement wurzel = Target ?? this;
        OverlayEbene? ebene = OverlayEbene.Von(wurzel);
        if (ebene is null)
        {
            _schliesstSelbst = true;
            try { IsOpen = false; }
            finally { _schliesstSelbst = false; }
            return;
        }
        _karte ??= new Karte(this);
        _karte.Aktualisiere();
        _eintrag = new Eintrag(this, wurzel) { LeichtSchliessbar = IsLightDismissEnabled, Child = _karte };
        ebene.Oeffne(_eintrag);
        Automation.Melde(string.IsNullOrEmpty(Subtitle) ? Title : Title + ": " + Subtitle, AutomationLiveSetting.Polite);
    }

    /// <param name="grund">Landet in <see cref="TeachingTipClosingEventArgs.Reason"/> und <see cref="TeachingTipClosedEventArgs.Reason"/></param>
    /// <returns><c>false</c>, wenn <see cref="Closing"/> abbricht, die Karte bleibt dann offen</returns>
    private bool Schliesse(TeachingTipCloseReason grund)
    {
        Eintrag? eintrag = _eintrag;
        if (eintrag is null)
            return true;
        TeachingTipClosingEventArgs args = new(grund);
        Closing?.Invoke(this, args);
        if (args.Cancel)
            return false;
        _eintrag = null;
        (eintrag.VisualParent as OverlayEbene)?.Schliesse(eintrag);
        eintrag.Child = null;
        if (IsOpen)
        {
            _schliesstSelbst = true;
            try { IsOpen = false; }
            finally { _schliesstSelbst = false; }
        }
        Closed?.Invoke(this, new TeachingTipClosedEventArgs(grund));
        return true;
    }

    /// <summary>Lage der Karte im Fenster: neben dem <see cref="Target"/>, ohne sichtbares Ziel oder bei <see cref="TeachingTipPlacementMode.Center"/> nach <see cref="LageOhneZiel"/></summary>
    internal Point Lage(Size fenster, Size karte)
        => PreferredPlacement != TeachingTipPlacementMode.Center && Target is { VisualParent: not null } wurzel ? LageUmZiel(wurzel, fenster, karte) : LageOhneZiel(fenster, karte);

    /// <summary>Lage neben dem Ziel, bevorzugt auf der Seite, die <see cref="PreferredPlacement"/> verlangt</summary>
    private Point LageUmZiel(FrameworkElement wurzel, Size fenster, Size karte)
    {
        Point oben = wurzel.LokalZuWurzel.Transform(new Point(0, 0));
        Point unten = wurzel.LokalZuWurzel.Transform(new Point(wurzel.Bounds.Width, wurzel.Bounds.Height));
        double mitteX = (oben.X + unten.X - karte.Width) / 2;
        double mitteY = (oben.Y + unten.Y - karte.Height) / 2;
        Point status = new(mitteX, unten.Y + Abstand);
        Point tooltip = new(mitteX, oben.Y - karte.Height - Abstand);
        Point teilt = new(unten.X + Abstand, mitteY);
        Point tipp = new(oben.X - karte.Width - Abstand, mitteY);
        bool PasstUnten() => status.Y + karte.Height <= fenster.Height;
        bool PasstOben() => tooltip.Y >= 0;
        bool PasstRechts() => teilt.X + karte.Width <= fenster.Width;
        bool PasstLinks() => tipp.X >= 0;
        return PreferredPlacement switch
        {
            TeachingTipPlacementMode.Top => PasstOben() || !PasstUnten() ? tooltip : status,
            TeachingTipPlacementMode.Bottom => PasstUnten() || !PasstOben() ? status : tooltip,
            TeachingTipPlacementMode.Left => PasstLinks() || !PasstRechts() ? tipp : teilt,
            TeachingTipPlacementMode.Right => PasstRechts() || !PasstLinks() ? teilt : tipp,
            _ => PasstUnten() ? status : PasstOben() ? tooltip : PasstRechts() ? teilt : PasstLinks() ? tipp : status,
        };
    }

    /// <summary>Ohne Ziel unten rechts im Fenster, bei <see cref="TeachingTipPlacementMode.Center"/> in der Fenstermitte</summary>
    private Point LageOhneZiel(Size fenster, Size karte)
        => PreferredPlacement != TeachingTipPlacementMode.Center
            ? new Point(fenster.Width - karte.Width - Abstand, fenster.Height - karte.Height - Abstand)
            : new Point((fenster.Width - karte.Width) / 2, (fenster.Height - karte.Height) / 2);

    private sealed class Eintrag(TeachingTip tipp, UIElement besitzer) : OverlayEintrag(besitzer)
    {
        protected override Point Platziere(Size fenster, Size kind) => tipp.Lage(fenster, kind);
        protected override void OnSchliessenVerlangt() => tipp.Schliesse(TeachingTipCloseReason.LightDismiss);
    }

    /// <summary>Der Rahmen um Titel, Erklärung, <see cref="ContentControl.Content"/> und die beiden Handlungen</summary>
    private sealed class Karte : Border
    {
        private readonly TeachingTip _tipp;
        private readonly TextBlock _titel = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _untertitel = new() { TextWrapping = TextWrapping.Wrap };
        private readonly ContentPresenter _inhalt = new() { Margin = new(0, 8, 0, 0) };

        public Karte(TeachingTip tipp)
        {
            _tipp = tipp;
            using Lizenzwaechter.Innenbau innen = Lizenzwaechter.Innen();
            _titel.SetValue(TextElement.FontWeightProperty, 600);
            Aktion = new Button { MinWidth = 96 };
            Zu = new Button { MinWidth = 96 };
            Kreuz = new Button
            {
                Content = new PathIcon { Data = Symbole.Schliessen, Width = 10, Height = 10 },
                Padding = new(6),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Aktion.Click += (_, _) => _tipp.ActionButtonClick?.Invoke(_tipp, EventArgs.Empty);
            Zu.Click += (_, _) => Geklickt();
            Kreuz.Click += (_, _) => Geklickt();
            DockPanel.SetDock(Kreuz, Dock.Right);
            var kopf = new DockPanel { Children = { Kreuz, _titel } };
            var knoepfe = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new(0, Abstand, 0, 0),
                Children = { Aktion, Zu },
            };
            Child = new StackPanel { Children = { kopf, _untertitel, _inhalt, knoepfe } };
            Padding = new(16, Abstand, Abstand, 16);
            BorderThickness = new(1);
            CornerRadius = new(8);
            MaxWidth = 360;
            MinWidth = 240;
            Automation.Rolle = AutomationRolle.Benachrichtigung;
            AddHandler<KeyEventArgs>(UIElement.KeyDownEvent, new RoutedEventHandler<KeyEventArgs>((_, e) =>
            {
                if (e.Handled || e.Key != Key.Escape)
                    return;
                e.Handled = true;
                Geklickt();
            }), handledEventsToo: false);
        }

        public Button Aktion { get; }
        public Button Zu { get; }
        public Button Kreuz { get; }

        private void Geklickt()
        {
            _tipp.CloseButtonClick?.Invoke(_tipp, EventArgs.Empty);
            _tipp.Schliesse(TeachingTipCloseReason.CloseButton);
        }

        public void Aktualisiere()
        {
            Background = _tipp.FindResource<Brush>(ThemeFarben.KlappknopfKlappeFlaeche);
            BorderBrush = _tipp.FindResource<Brush>(ThemeFarben.KlappknopfKlappeRand);
            _titel.Text = _tipp.Title;
            _untertitel.Text = _tipp.Subtitle;
            _untertitel.Visibility = string.IsNullOrEmpty(_tipp.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
            _inhalt.Content = _tipp.Content;
            Aktion.Content = _tipp.ActionButtonContent;
            Aktion.Visibility = string.IsNullOrEmpty(_tipp.ActionButtonContent) ? Visibility.Collapsed : Visibility.Visible;
            Zu.Content = _tipp.CloseButtonContent;
            Zu.Visibility = string.IsNullOrEmpty(_tipp.CloseButtonContent) ? Visibility.Collapsed : Visibility.Visible;
            Kreuz.Visibility = Zu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            Kreuz.Automation.Name = Standardtexte.Text(Standardtext.Schliessen);
            Automation.Name = _tipp.Title;
            Automation.Hilfetext = _tipp.Subtitle;
        }
    }
}

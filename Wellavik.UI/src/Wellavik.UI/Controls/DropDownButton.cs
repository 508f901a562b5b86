using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Knopf mit einem Pfeil, der ein <see cref="Flyout"/> — meist ein <see cref="ContextMenu"/> — aufklappt.
/// <para>Der Pfeil sitzt rechts, der Inhalt teilt sich den Rest. Geöffnet wird per Klick, mit Alt+Abwärtspfeil oder mit F4.</para></summary>
[DefaultEvent(nameof(Click))]
[AblageVorgabe("Content=\"Klappknopf\"")]
public class DropDownButton : Button
{
    /// <summary>Der Inhalt der Klappe; ein Flyout darf nur an einem Knopf hängen.</summary>
    public static readonly WellavikProperty<UIElement?> FlyoutProperty =
        WellavikProperty.Register<DropDownButton, UIElement?>(nameof(Flyout), new(null)
        {
            Begrenzung = (o, w) => Klappteil.PruefeBesitz((Control)o, w),
            Geaendert = (o, alt, neu) => ((DropDownButton)o)._klappe.FlyoutGewechselt(alt, neu),
        });

    /// <summary>Ob die Klappe gerade sichtbar ist.</summary>
    private static readonly WellavikPropertyKey<bool> IsFlyoutOpenKey =
        WellavikProperty.RegisterReadOnly<DropDownButton, bool>(nameof(IsFlyoutOpen));

    /// <inheritdoc cref="IsFlyoutOpenKey"/>
    public static readonly WellavikProperty<bool> IsFlyoutOpenProperty = IsFlyoutOpenKey.Property;

    /// <summary>Die Standardvorlage: ein Rahmen um den Inhalt mit rechts angedocktem Pfeil.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DropDownButton>((_, k) =>
    {
        var flaeche = new Border { Child = MitPfeil(ContentControl.Darsteller(k)) };
        k.Binde(flaeche, Border.BackgroundProperty,      Control.BackgroundProperty);
        k.Binde(flaeche, Border.BorderBrushProperty,     Control.BorderBrushProperty);
        k.Binde(flaeche, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        k.Binde(flaeche, Border.CornerRadiusProperty,    Control.CornerRadiusProperty);
        k.Binde(flaeche, Border.PaddingProperty,         Control.PaddingProperty);
        return flaeche;
    });

    /// <summary>Die Klappenmechanik; sie meldet Änderungen an <see cref="IsFlyoutOpen"/>.</summary>
    private readonly Klappteil _klappe;

    /// <summary>Klassenweite Tastenverdrahtung (<see cref="TasteRunter"/>).</summary>
    static DropDownButton() =>
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DropDownButton), UIElement.KeyDownEvent,
            (sender, e) => ((DropDownButton)sender).TasteRunter(e), false);

    /// <summary>Neue Instanz; der Knopf meldet der Automation, dass er ein Popup hat.</summary>
    public DropDownButton()
    {
        // The callback reads _klappe, so it must not run before this assignment completes.
        // IsFlyoutOpen is written through the key because it is read-only.
        _klappe = new(this, () => SetValue(IsFlyoutOpenKey, _klappe.IstOffen));
        Automation.Zustand |= AutomationZustand.HatPopup;
    }

    /// <summary>Der Inhalt der Klappe — meist ein <see cref="ContextMenu"/>.</summary>
    public UIElement? Flyout { get => GetValue(FlyoutProperty); set => SetValue(FlyoutProperty, value); }

    /// <inheritdoc cref="IsFlyoutOpenKey"/>
    public bool IsFlyoutOpen => GetValue(IsFlyoutOpenProperty);

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage
        => Standard;

    /// <inheritdoc/>
    protected override Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => new Automation.Peers.DropDownButtonAutomationPeer(this);

    /// <summary>Den Inhalt mit einem rechts angedockten Pfeil anlegen; der Inhalt füllt den Rest.</summary>
    /// <param name="inhalt">Der Inhalt des Knopfs (das <see cref="ContentControl.Darsteller"/>).</param>
    /// <returns>Die Zeile aus Pfeil und Inhalt.</returns>
    public static DockPanel MitPfeil(UIElement inhalt)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        var pfeil = new PathIcon
        {
            Data = Symbole.ChevronUnten, Width = 12, Height = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The arrow is added before the content so that the content, as the last child, takes the
        // remaining width.
        DockPanel.SetDock(pfeil, Dock.Right);
        return new()
        {
            Children =
            {
                pfeil,
                inhalt,
            },
        };
    }

    /// <summary>Der Klick klappt die Klappe auf.</summary>
    protected override void OnClick()
    {
        // The base click handling runs before the flyout opens.
        base.OnClick();
        OeffneKlappe();
    }

    /// <summary>Die Klappe des <see cref="Flyout"/>s öffnen.</summary>
    public void OeffneKlappe() => _klappe.Oeffne(Flyout);

    /// <summary>Die Klappe schließen; lag der Fokus in der Klappe, geht er an den Knopf zurück.</summary>
    public void SchliesseKlappe() => _klappe.Schliesse(true);

    /// <summary>Alt+Abwärtspfeil oder F4 ohne Modifikatoren öffnen die Klappe, wenn die Taste am Knopf selbst gedrückt wurde.</summary>
    private void TasteRunter(KeyEventArgs e)
    {
        // Keys already handled elsewhere, or raised by a descendant such as the content or the
        // flyout, are ignored.
        if (e.Handled || e.Source != this) return;
        // && binds tighter than ||, so the test is (Alt+Down) or (F4 with no modifier).
        if (e.Key == Key.Down && e.Modifikatoren == ModifierKeys.Alt || e.Key == Key.F4 && e.Modifikatoren == ModifierKeys.None)
        {
            e.Handled = true;
            OeffneKlappe();
        }
    }
}

/// <summary>Die Klappenmechanik eines Knopfes: ein <see cref="ContextMenu"/> als Flyout öffnet sich selbst unter dem Knopf, jedes andere
/// Element in einem leichten <see cref="OverlayEintrag"/> der nächsten <see cref="OverlayEbene"/>.</summary>
internal sealed class Klappteil
{
    /// <summary>Der Knopf, an dem ein Flyout hängt.</summary>
    private static readonly WellavikProperty<Control?> BesitzerProperty =
        WellavikProperty.RegisterAttached<Control, Control>("KlappknopfBesitzer");

    /// <summary>Wirft, wenn das Flyout schon an einem anderen Knopf hängt.</summary>
    public static UIElement? PruefeBesitz(Control knopf, UIElement? flyout)
    {
        // A null flyout passes, and so does assigning the same button again. The value itself is
        // returned unchanged.
        var anderer = flyout?.GetValue(BesitzerProperty);
        if (anderer is not null && !ReferenceEquals(anderer, knopf))
            throw new InvalidOperationException("Das Flyout hängt schon an einem anderen Knopf; erst dort entfernen.");
        return flyout;
    }

    /// <summary>Beim Flyout-Tausch: die Klappe schließen, das alte Flyout freigeben und das neue an den Knopf hängen.</summary>
    public void FlyoutGewechselt(UIElement? alt, UIElement? neu)
    {
        Schliesse(fokusZurueck: true);
        // The old flyout is detached only after it is no longer shown. Its owner mark is cleared
        // only if it still points at this button, so a mark set by another button stays.
        if (alt is not null && ReferenceEquals(alt.GetValue(BesitzerProperty), _besitzer))
            alt.ClearValue(BesitzerProperty);
        neu?.SetValue(BesitzerProperty, _besitzer);
    }

    /// <summary>Der Knopf.</summary>
    private Control _besitzer;

    /// <summary>Meldet eine Änderung an <see cref="IstOffen"/>.</summary>
    private Action _geaendert;

    /// <summary>Neue Klappenmechanik für den Knopf.</summary>
    public Klappteil(Control knopf, Action geaendert)
    {
        _besitzer = knopf;
        _geaendert = geaendert;
    }

    /// <summary>Der Overlay-Eintrag für Flyouts, die kein <see cref="ContextMenu"/> sind.</summary>
    private KlappEintrag? _eintrag;

    /// <summary>Das geöffnete Menü am <see cref="ContextMenu"/>-Weg.</summary>
    private ContextMenu? _menue;

    /// <summary>Die Fläche um das Flyout im Overlay-Eintrag.</summary>
    private Border? _flaeche;

    /// <summary>Ob die Klappe gerade sichtbar ist — <see cref="ContextMenu"/> und leichter Eintrag zusammen.</summary>
    public bool IstOffen => _menue is not null || _eintrag is { IstOffen: true };

    /// <summary>Die Klappe öffnen und den Fokus auf den ersten fokussierbaren Eintrag legen.</summary>
    public void Oeffne(UIElement? flyout)
    {
        // Does nothing without a flyout, while already open, or when the button is disabled.
        if (flyout is null || IstOffen || !_besitzer.IsEnabled) return;
        if (flyout is ContextMenu ctx)
        {
            // Unter dem Knopf, ohne Versatz.
            ctx.PlacementTarget   = _besitzer;
            ctx.Placement         = PlacementMode.Bottom;
            ctx.HorizontalOffset  = 0;
            ctx.VerticalOffset    = 0;
            // Subscribing and recording the menu before setting IsOpen lets MenueZu recognise a
            // Closed raised while opening. If the menu refuses to open, both are undone and
            // IsFlyoutOpen never changes.
            ctx.Closed += MenueZu;
            _menue = ctx;
            ctx.IsOpen = true;
            if (!ctx.IsOpen)
            {
                ctx.Closed -= MenueZu;
                _menue = null;
                return;
            }
            _geaendert();
            // The menu is measured without bounds before the search. Focus goes to the first
            // enabled entry and stays where it is when every entry is disabled.
            ctx.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            foreach (var eintrag in ctx.Eintraege())
            {
                if (!eintrag.IsEnabled) continue;
                eintrag.Focus();
                break;
            }
            return;
        }
        // Without an overlay layer above the button, nothing opens.
        var ebene = OverlayEbene.Von(_besitzer);
        if (ebene is null) return;
        // The entry and the surface are built once and reused for every opening, and the theme
        // look is applied again each time.
        _eintrag ??= new(this, _besitzer) { LeichtSchliessbar = true };
        _flaeche ??= new() { Padding = new Thickness(4) };
        GestalteFlaeche(_flaeche);
        // If placing the flyout throws InvalidOperationException, it is taken off the surface
        // again. When Anwendung.MeldeAusnahme returns false the exception is rethrown; otherwise
        // opening is abandoned without reporting a change.
        try
        {
            _flaeche.Child = flyout;
            _eintrag.Child = _flaeche;
            ebene.Oeffne(_eintrag);
        }
        catch (InvalidOperationException e)
        {
            _flaeche.Child = null;
            if (!Anwendung.MeldeAusnahme(e)) throw;
            return;
        }
        _geaendert();
        _flaeche.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var ziel = FokusHilfe.ErsterFokussierbarer(flyout);
        if (ziel is null) return;
        ziel.Focus();
    }

    /// <summary>Die Klappe schließen; lag der Fokus darin und ist <paramref name="fokusZurueck"/> gesetzt, geht er an den Knopf zurück.</summary>
    public void Schliesse(bool fokusZurueck)
    {
        if (_menue is { } menue)
        {
            // The menu is forgotten and unsubscribed before it closes, so MenueZu does not run for
            // this close. Focus is checked before closing, while it may still lie inside the menu.
            _menue = null;
            menue.Closed -= MenueZu;
            var zu = FokusIn(menue);
            menue.IsOpen = false;
            if (zu && fokusZurueck) _besitzer.Focus();
            _geaendert();
        }
        else if (_eintrag is { IstOffen: true } eintrag)
        {
            // Focus is checked while the entry is still in its layer.
            var zu = FokusIn(eintrag);
            ((OverlayEbene)eintrag.VisualParent!).Schliesse(eintrag);
            _flaeche!.Child = null;   // die Beigabe abholen — ein weiteres Öffnen verhängt sie wieder
            if (zu && fokusZurueck) _besitzer.Focus();
            _geaendert();
        }
    }

    /// <summary>Das Menü hat sich selbst geschlossen: abmelden und den Fokus an den Knopf zurückgeben, wenn er verloren ging oder im Menü lag.</summary>
    private void MenueZu(object? sender, EventArgs e)
    {
        // Closed events from a menu this button no longer tracks are ignored.
        if (sender != _menue) return;
        _menue.Closed -= MenueZu;
        _menue = null;
        var steuerung = EingabeVerwaltung.Von(_besitzer);
        // Focus returns to the button when nothing holds focus or when focus still lies inside the
        // closing menu.
        if (steuerung is not null && (steuerung.Fokus is null || FokusIn(sender as ContextMenu))) _besitzer.Focus();
        _geaendert();
    }

    /// <summary>Liegt der Fokus unter <paramref name="teil"/>?</summary>
    private bool FokusIn(Visual teil)
    {
        var fokus = EingabeVerwaltung.Von(_besitzer)?.Fokus;
        if (fokus is null) return false;
        var t = 0;
        // The walk stops after 1024 ancestors, so a cycle or a very deep tree cannot hang it.
        // Focus further up counts as outside.
        for (Visual? v = fokus; v is not null && t < 1024; v = v.VisualParent, t++)
        {
            if (ReferenceEquals(v, teil))
                return true;
        }
        return false;
    }

    /// <summary>Farben, Ecken und Randstärke der Klappenfläche aus dem Thema.</summary>
    private void GestalteFlaeche(Border flaeche)
    {
        flaeche.Background      = _besitzer.FindResource(ThemeFarben.KlappknopfKlappeFlaeche,  (Wellavik.UI.Media.Brush?)null);
        flaeche.BorderBrush     = _besitzer.FindResource(ThemeFarben.KlappknopfKlappeRand,     (Wellavik.UI.Media.Brush?)null);
        flaeche.CornerRadius    = _besitzer.FindResource(ThemeMasse.KlappknopfKlappeRadius,    new CornerRadius(8));
        // With the shadow flag set, the bottom border is 2 instead of 1.
        flaeche.BorderThickness = _besitzer.FindResource(ThemeMasse.KlappknopfKlappeSchatten, false) ? new Thickness(1, 1, 1, 2) : new Thickness(1);
    }

    /// <summary>Die Lage der Klappe: unter dem Knopf; passt sie dort nicht ins Fenster, aber darüber, dann über dem Knopf.</summary>
    private Point Lage(Size fenster, Size kind)
    {
        var transform = _besitzer.LokalZuWurzel;
        var links = transform.Transform(new Point(0, 0));
        var rechts = transform.Transform(new Point(_besitzer.Bounds.Width, _besitzer.Bounds.Height));
        var y = rechts.Y + 4;
        // Example: the button spans y 500 to 532 in the root, the window is 600 high and the
        // flyout 120 high. Below it would reach 536 + 120 = 656 > 600, and above fits with 500 −
        // 120 − 4 = 376 ≥ 0, so y = 376. If neither fits, it stays below.
        if (y + kind.Height > fenster.Height && links.Y - kind.Height - 4 >= 0)
            y = links.Y - kind.Height - 4;
        return new(links.X, y);
    }

    /// <summary>Der Overlay-Eintrag der Klappe: platziert mit <see cref="Lage"/>, schließt auf Verlangen und wenn der Besitzer verloren geht.</summary>
    private sealed class KlappEintrag : OverlayEintrag
    {
        private readonly Klappteil _teil;

        public KlappEintrag(Klappteil teil, UIElement besitzer) : base(besitzer)
        {
            _teil = teil;
        }

        protected override Point Platziere(Size fenster, Size kind) => _teil.Lage(fenster, kind);

        protected override void OnSchliessenVerlangt() => _teil.Schliesse(fokusZurueck: true);

        /// <summary>
        /// When the owner is gone, focus is not sent back to it.
        /// </summary>
        protected override void OnBesitzerVerloren() => _teil.Schliesse(fokusZurueck: false);
    }
}

using Wellavik.UI;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Controls;

/// <summary>Eine Schwimmfläche mit beliebigem Inhalt im Overlay: <see cref="Flyout.Content"/> (der Inhalt), geöffnet mit
/// <see cref="FlyoutBase.ShowAt(UIElement)"/> oder über <see cref="FlyoutBase.ContextFlyoutProperty"/> an einem Ziel.</summary>
[ContentProperty(nameof(Content))]
public class Flyout : FlyoutBase
{
    /// <summary>Inhalt — irgendein Element</summary>
    public static readonly WellavikProperty<UIElement?> ContentProperty = WellavikProperty.Register<Flyout, UIElement?>(nameof(Content));

    /// <summary>Inhalt</summary>
    public UIElement? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

    /// <summary>Liefert <see cref="Content"/>; ist er null, wird nichts geöffnet</summary>
    protected override UIElement? ErzeugeInhalt() => Content;
}

/// <summary>Basis der Schwimmflächen im Overlay: eine Fläche mit Rand, Hintergrund und
/// <see cref="ThemeMasse.KlappknopfKlappeRadius"/> Radius aus dem Thema; mit <see cref="ThemeMasse.KlappknopfKlappeSchatten"/>
/// wird der untere Rand verstärkt. Platzierung nach <see cref="PlacementProperty"/>: Top/Bottom/Left/Right bevorzugt, sonst die
/// Gegenseite; Full zentriert im Fenster; alle übrigen der Reihe nach unten, oben, rechts, links — die erste, die passt. Beim
/// Öffnen erhält der erste fokussierbare Nachfahr den Fokus, beim Schließen kehrt er ans Ziel zurück, wenn er im Flyout lag.
/// Ziel ohne Overlay oder ohne Inhalt: nichts geschieht.</summary>
public abstract partial class FlyoutBase : WellavikObject
{
    private FlyoutEintrag? _eintrag;
    private Border? _flaeche;
    private Point? _punkt;

    /// <summary>Platzierung — bei Auto und Middle wird zuerst unten geprüft, ob der Inhalt passt, sonst oben, sonst rechts, sonst
    /// links</summary>
    public static readonly WellavikProperty<FlyoutPlacementMode> PlacementProperty = WellavikProperty.Register<FlyoutBase, FlyoutPlacementMode>(
        nameof(Placement), new PropertyMetadata<FlyoutPlacementMode>(FlyoutPlacementMode.Auto) { Validierung = modus => modus <= FlyoutPlacementMode.Middle });

    private static readonly WellavikPropertyKey<bool> IsOpenKey = WellavikProperty.RegisterReadOnly<FlyoutBase, bool>(nameof(IsOpen));

    /// <summary>IsOpen</summary>
    public static readonly WellavikProperty<bool> IsOpenProperty = IsOpenKey.Property;

    /// <summary>ContextFlyout — angehängtes Merkmal: das Kontext‑Flyout eines Elements</summary>
    public static readonly WellavikProperty<FlyoutBase?> ContextFlyoutProperty = WellavikProperty.RegisterAttached<FlyoutBase, FlyoutBase?>(
        "ContextFlyout");

    static FlyoutBase()
    {
        ContextMenuService.Aktiviere();
    }

    /// <summary>Kontext‑Flyout dieses Elements</summary>
    /// <param name="element">Element</param>
    /// <returns>FlyoutBase?</returns>
    /// <exception cref="ArgumentNullException">element ist null</exception>
    public static FlyoutBase? GetContextFlyout(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(ContextFlyoutProperty);
    }
    /// <summary>Kontext‑Flyout dieses Elements</summary>
    /// <param name="element">Element</param>
    /// <param name="flyout">Flyout</param>
    /// <exception cref="ArgumentNullException">element ist null</exception>
    public static void SetContextFlyout(UIElement element, FlyoutBase? flyout)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ContextFlyoutProperty, flyout);
    }

    /// <summary>PlacementProperty</summary>
    public FlyoutPlacementMode Placement { get => GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }

    /// <summary>Ob das Flyout offen ist</summary>
    public bool IsOpen => GetValue(IsOpenProperty);

    /// <summary>Ziel, an dem das Flyout zuletzt geöffnet wurde</summary>
    public UIElement? Target { get; private set; }

    /// <summary>Vor dem Öffnen</summary>
    public event EventHandler? Opening;

    /// <summary>Nach dem Öffnen</summary>
    public event EventHandler? Opened;

    /// <summary>Vor dem Schluss. Abbrechen lässt das Flyout offen</summary>
    public event EventHandler<CancelEventArgs>? Closing;

    /// <summary>Nach dem Schluss</summary>
    public event EventHandler? Closed;

    /// <summary>Inhalt für das Öffnen — Abgeleitete überschreiben; null → nichts zu öffnen</summary>
    /// <returns>UIElement?</returns>
    protected abstract UIElement? ErzeugeInhalt();

    /// <summary>Beim Ziel öffnen</summary>
    /// <param name="ziel">Ziel</param>
    /// <exception cref="ArgumentNullException">ziel ist null</exception>
    public void ShowAt(UIElement ziel) => ZeigeAn(ziel, null);

    /// <summary>Flyout anzeigen — ein schon offenes wird zuerst ohne Fragen und ohne Fokus‑Rückgriff geschlossen; Ziele ohne
    /// Overlay und Inhaltsermittlungen, die nichts liefern, bleiben stumm. punkt hat Vorrang vor dem <see cref="Placement"/></summary>
    /// <param name="ziel">Ziel</param>
    /// <param name="punkt">Punkt</param>
    /// <exception cref="ArgumentNullException">ziel ist null</exception>
    internal void ZeigeAn(UIElement ziel, Point? punkt)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        PruefeZugriff();
        if (IsOpen)
        {
            if (ReferenceEquals(ziel, Target) && punkt is null) return;
            Schliesse(false, false);
        }
        if (OverlayEbene.Von(ziel) is null) return;
        Opening?.Invoke(this, EventArgs.Empty);
        Target = ziel;
        _punkt = punkt;
        if (!OeffneAn(ziel, punkt)) return;
        SetValue(IsOpenKey, true);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Flyout schliessen (fragt <see cref="Closing"/>)</summary>
    public void Hide() => Schliesse(true, true);

    // Öffnen: Inhalt in die Fläche, Fläche in den Eintrag, Eintrag ins Overlay; false ohne Overlay oder ohne Inhalt
    private protected virtual bool OeffneAn(UIElement ziel, Point? punkt)
    {
        OverlayEbene? ebene = OverlayEbene.Von(ziel);
        UIElement? inhalt;
        if (ebene is null || (inhalt = ErzeugeInhalt()) is null) return false;
        _eintrag = new FlyoutEintrag(this, ziel) { LeichtSchliessbar = true };
        _flaeche ??= new Border { Padding = new Thickness(8) };
        GestalteFlaeche(_flaeche, ziel);
        try
        {
            _flaeche.Child = inhalt;
            _eintrag.Child = _flaeche;
            ebene.Oeffne(_eintrag);
        }
        catch (InvalidOperationException ausnahme)
        {
            _flaeche.Child = null;
            _eintrag = null;
            if (!Anwendung.MeldeAusnahme(ausnahme)) throw;
            return false;
        }
        _flaeche.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        FokusHilfe.ErsterFokussierbarer(inhalt)?.Focus();
        return true;
    }

    private protected virtual void SchliesseInhalt()
    {
        FlyoutEintrag? e = _eintrag;
        if (e is null) return;
        _eintrag = null;
        (e.VisualParent as OverlayEbene)?.Schliesse(e);
        e.Child = null;
        if (_flaeche is not null) _flaeche.Child = null;
    }

    private protected virtual Visual? OffenesTeil => _eintrag;

    // Die Fläche hat sich selbst geschlossen: Zustand abtragen, Fokus ans Ziel, wenn keiner mehr besteht
    private protected void SelbstGeschlossen()
    {
        if (!IsOpen) return;
        UIElement? ziel = Target;
        SetValue(IsOpenKey, false);
        if (ziel is not null)
        {
            EingabeVerwaltung? v = EingabeVerwaltung.Von(ziel);
            if (v is not null && v.Fokus is null) ziel.Focus();
        }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void Schliesse(bool fokusZurueck, bool fragen)
    {
        if (!IsOpen) return;
        if (fragen)
        {
            EventHandler<CancelEventArgs>? vor = Closing;
            if (vor is not null)
            {
                CancelEventArgs abbruch = new();
                vor(this, abbruch);
                if (abbruch.Cancel) return;
            }
        }
        UIElement? ziel = Target;
        Visual? teil = OffenesTeil;
        bool fokusDrin = teil is not null && FokusIn(teil, ziel);
        SetValue(IsOpenKey, false);
        SchliesseInhalt();
        if (fokusDrin && fokusZurueck && ziel is not null) ziel.Focus();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private static bool FokusIn(Visual teil, UIElement? ziel)
    {
        UIElement? seite = ziel is null ? null : EingabeVerwaltung.Von(ziel)?.Fokus;
        if (seite is null) return false;
        int tiefe = 0;
        for (Visual? v = seite; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++) if (ReferenceEquals(v, teil)) return true;
        return false;
    }

    private static void GestalteFlaeche(Border flaeche, UIElement ziel)
    {
        if (ziel is not FrameworkElement z) return;
        flaeche.Background = z.FindResource<Brush>(ThemeFarben.KlappknopfKlappeFlaeche);
        flaeche.BorderBrush = z.FindResource<Brush>(ThemeFarben.KlappknopfKlappeRand);
        flaeche.CornerRadius = z.FindResource(ThemeMasse.KlappknopfKlappeRadius, new CornerRadius(8));
        // Schatten: verstärkter unterer Rand
        flaeche.BorderThickness = z.FindResource(ThemeMasse.KlappknopfKlappeSchatten, false)
            ? new Thickness(1, 1, 1, 2) : new Thickness(1);
    }

    private Point Lage(Size fenster, Size kind)
    {
        UIElement? ziel = Target;
        if (ziel is null) return default;
        if (_punkt is Point p) return p;
        Matrix m = ziel.LokalZuWurzel;
        Point ecke = m.Transform(new Point(0, 0));
        Point ecke2 = m.Transform(new Point(ziel.Bounds.Width, ziel.Bounds.Height));
        Point drunter = new(ecke.X, ecke2.Y + 4);
        Point drueber = new(ecke.X, ecke.Y - kind.Height - 4);
        Point rechts = new(ecke2.X + 4, ecke.Y);
        Point links = new(ecke.X - kind.Width - 4, ecke.Y);
        return Placement switch
        {
            FlyoutPlacementMode.Top => PasstOben() || !PasstUnten() ? drueber : drunter,
            FlyoutPlacementMode.Bottom => PasstUnten() || !PasstOben() ? drunter : drueber,
            FlyoutPlacementMode.Left => PasstLinks() || !PasstRechts() ? links : rechts,
            FlyoutPlacementMode.Right => PasstRechts() || !PasstLinks() ? rechts : links,
            FlyoutPlacementMode.Full => new Point((fenster.Width - kind.Width) / 2, (fenster.Height - kind.Height) / 2),
            _ => PasstUnten() ? drunter : PasstOben() ? drueber : PasstRechts() ? rechts : PasstLinks() ? links : drunter
        };
        bool PasstUnten() => drunter.Y + kind.Height <= fenster.Height;
        bool PasstOben() => drueber.Y >= 0;
        bool PasstRechts() => rechts.X + kind.Width <= fenster.Width;
        bool PasstLinks() => links.X >= 0;
    }

    private sealed class FlyoutEintrag : OverlayEintrag
    {
        public FlyoutEintrag(FlyoutBase flyout, UIElement besitzer) : base(besitzer) => _flyout = flyout;

        private FlyoutBase _flyout;

        protected override Point Platziere(Size fenster, Size kind) => _flyout.Lage(fenster, kind);
        protected override void OnSchliessenVerlangt() => _flyout.Schliesse(true, true);
        protected override void OnBesitzerVerloren() => _flyout.Schliesse(false, false);
    }
}

using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Ein Aufschub: das Drehen endet erst, wenn <see cref="Complete"/> gemeldet wurde.</summary>
public sealed class RefreshAufschub
{
    private readonly RefreshContainer _besitzer;
    private bool _erledigt;

    internal RefreshAufschub(RefreshContainer besitzer) => _besitzer = besitzer;

    /// <summary>Meldet das Ende — endet als letztes von ihnen, kehren Kreis und Inhalt zurück. Mehr als einmal bleibt wirkungslos.</summary>
    public void Complete()
    {
        // A repeated call must not count down again, or it would release another deferral that is
        // still open.
        if (_erledigt) return;
        _erledigt = true;
        _besitzer.AufschubErledigt();
    }
}

/// <summary>Was <see cref="RefreshContainer.RefreshRequested"/> meldet — <see cref="GetDeferral"/> vertagt, bis die Arbeit fertig ist.</summary>
public sealed class RefreshRequestedEventArgs : EventArgs
{
    private readonly RefreshContainer _besitzer;

    internal RefreshRequestedEventArgs(RefreshContainer besitzer) => _besitzer = besitzer;

    /// <summary>Bittet darum, sich vertagen zu dürfen — das Drehen endet erst, wenn der Aufschub erledigt ist.</summary>
    public RefreshAufschub GetDeferral() => _besitzer.NeuerAufschub();
}

/// <summary>Zieht der Benutzer den Inhalt über den Rand hinaus, sinkt ein Kreis herab und dreht, bis die Antwort da ist; erreicht der Zug nicht die <see cref="Schwelle"/>, kehrt alles zurück.</summary>
public class RefreshContainer : ContentControl, ITaktTeilnehmer
{
    /// <summary>
    /// The check admits only the enum values 0 to 3, one per pull direction. A changed direction
    /// also switches the manipulation axis.
    /// </summary>
    public static readonly WellavikProperty<RefreshPullDirection> PullDirectionProperty = WellavikProperty.Register<RefreshContainer, RefreshPullDirection>(
        nameof(PullDirection), new PropertyMetadata<RefreshPullDirection>(RefreshPullDirection.TopToBottom)
        {
            Validierung = static r => (byte)r <= 3,
            Geaendert = static (o, _, _) => ((RefreshContainer)o).Modus(),
        });

    private static readonly WellavikPropertyKey<RefreshVisualizerState> StateKey
        = WellavikProperty.RegisterReadOnly<RefreshContainer, RefreshVisualizerState>(nameof(State), null);

    public static readonly WellavikProperty<RefreshVisualizerState> StateProperty = StateKey.Property;

    /// <summary>Wie weit der Kreis gezogen werden muss, dann löst der Ablauf seines Zuges die Aktualisierung aus.</summary>
    public const double Schwelle = 64;

    /// <summary>Der weiteste Zug — weiter lässt sich der Kreis nicht herausziehen.</summary>
    public const double MaxZug = 120;

    /// <summary>Wie viel des Fingerweges der Kreis am Ende ausmacht: das Gefühl eines Tuches, das sich dehnt.</summary>
    public const double Daempfung = 0.5;

    /// <summary>Durchmesser des Kreises.</summary>
    public const double Kreis = 40;

    protected override ControlTemplate StandardVorlage => Standard;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<RefreshContainer>((c, k) => c.Aufbau(k));

    private Border? _kreis;

    private ProgressRing? _ring;

    private Wellavik.UI.Layout.Canvas? _ebene;

    private double _zug;

    private double _zurueckVon;

    private long? _beginn;

    private bool _laeuft;

    /// <summary>
    /// Counts open deferrals plus one for the container itself while RefreshRequested runs.
    /// Spinning stops only when it drops to zero.
    /// </summary>
    private int _offen;

    private EingabeVerwaltung? _verwaltung;

    public RefreshContainer()
    {
        Automation.Name = Standardtexte.Text(Standardtext.Aktualisieren);
        HorizontalContentAlignment = Wellavik.UI.HorizontalAlignment.Stretch;
        VerticalContentAlignment = Wellavik.UI.VerticalAlignment.Stretch;
        ClipToBounds = true;
        Modus();

        ManipulationStarted += (_, e) => { if (e.Source == this) Beginnt(); };
        ManipulationDelta += (_, e) => { if (e.Source == this) Gezogen(e); };
        // Zeroing the velocities stops a flick from carrying on after the finger lifts. Gezogen
        // also ignores any inertial delta.
        ManipulationInertiaStarting += (_, e) => { if (e.Source == this) e.Velocities = default; };
        ManipulationCompleted += (_, e) => { if (e.Source == this) Losgelassen(); };
    }

    /// <summary>Die Richtung, in die gezogen wird.</summary>
    public RefreshPullDirection PullDirection { get => GetValue(PullDirectionProperty); set => SetValue(PullDirectionProperty, value); }

    /// <summary>Der Zustand des Kreises. Nur abgelesen.</summary>
    public RefreshVisualizerState State => GetValue(StateProperty);

    private UIElement Aufbau(VorlagenKontext k)
    {
        _ring = new ProgressRing { Width = 24, Height = 24, IsActive = false };
        _kreis = k.Teil("PART_Kreis", new Border
        {
            Width = Kreis,
            Height = Kreis,
            CornerRadius = new CornerRadius(Kreis / 2),
            Child = _ring,
            Visibility = Visibility.Collapsed,
        });

        // Der Hintergrund des Kreises kommt vom Container; fehlt er, malt der Kreis hellgrau.
        k.Binde(_kreis, Border.BackgroundProperty, (Control o) => o.Background
            ?? new Wellavik.UI.Media.SolidColorBrush(Wellavik.UI.Media.Color.FromRgb(240, 240, 240)), null, BackgroundProperty);

        _ebene = new Wellavik.UI.Layout.Canvas { IsHitTestVisible = false, Children = { _kreis } };

        // Der Inhalt füllt alles aus, der Kreis schwebt darüber.
        var ebene = new Wellavik.UI.Layout.Grid();
        ebene.Children.Add(ContentControl.Darsteller(k));
        ebene.Children.Add(_ebene);
        // Stelle returns early until both the circle and its canvas exist, so it runs once here
        // after the template is built.
        Stelle();
        return ebene;
    }

    /// <summary>Löst die Aktualisierung ohne Zug aus; läuft bereits eine, geschieht nichts.</summary>
    public void RequestRefresh()
    {
        PruefeZugriff();
        if (State == RefreshVisualizerState.Refreshing) return;

        // Stops any running slide-back. With the pull set to the threshold, the circle stands
        // fully out while it spins, and Fortschritt is 1.
        HalteAn();
        _zug = Schwelle;
        Aktualisiere();
    }

    /// <summary>Wählt aus der Zugrichtung die Achse der Manipulation.</summary>
    private void Modus() => ManipulationMode = PullDirection is RefreshPullDirection.TopToBottom or RefreshPullDirection.BottomToTop
        ? ManipulationModes.TranslateY | ManipulationModes.TranslateInertia
        : ManipulationModes.TranslateX | ManipulationModes.TranslateInertia;

    private void Beginnt()
    {
        // Während der Aktualisierung bleibt der Zug unbeachtet; ein laufendes Zurückgleiten hält der neue Griff an.
        if (State == RefreshVisualizerState.Refreshing) return;

        HalteAn();
        Setze(RefreshVisualizerState.Interacting);
    }

    private void Gezogen(ManipulationDeltaEventArgs e)
    {
        // Beginnt leaves the state at Refreshing during a refresh, so drags are dropped here until
        // the refresh ends.
        if (State is not (RefreshVisualizerState.Interacting or RefreshVisualizerState.Pending) || e.IsInertial) return;

        // Der Weg wird in den eigenen Rahmen umgerechnet; gezählt wird die Zugrichtung.
        var weg = Eingabe.Gesten.WegIn(e.Cumulative.Translation, this);
        double ziehung = PullDirection switch
        {
            RefreshPullDirection.TopToBottom => weg.Y,
            RefreshPullDirection.BottomToTop => -weg.Y,
            RefreshPullDirection.LeftToRight => weg.X,
            _ => -weg.X,
        };

        // The circle moves half as far as the finger. A 100-unit drag gives 50 (Interacting), 128
        // gives 64 (Pending), and 300 gives 150, clamped to 120.
        _zug = Math.Clamp(ziehung * Daempfung, 0, MaxZug);
        Setze(_zug >= Schwelle ? RefreshVisualizerState.Pending : RefreshVisualizerState.Interacting);
        Stelle();
    }

    private void Losgelassen()
    {
        // A pull past the threshold springs back to exactly the threshold, where the circle rests
        // while spinning.
        if (State == RefreshVisualizerState.Pending) { _zug = Schwelle; Aktualisiere(); return; }

        if (State == RefreshVisualizerState.Interacting) ZurueckGleiten();
    }

    private void Aktualisiere()
    {
        Setze(RefreshVisualizerState.Refreshing);
        if (_ring is not null) _ring.IsActive = true;
        Stelle();
        _offen++;   // die eigene Eröffnung — ohne Aufschub endet das Drehen gleich nach dem Ereignis
        // The finally releases the container's own count even if a handler throws, so the spinning
        // cannot hang.
        try { RefreshRequested?.Invoke(this, new RefreshRequestedEventArgs(this)); }
        finally { AufschubErledigt(); }
    }

    /// <summary>Gibt einen Aufschub aus; das Drehen endet erst, wenn er erledigt ist.</summary>
    internal RefreshAufschub NeuerAufschub()
    {
        _offen++;
        return new RefreshAufschub(this);
    }

    /// <summary>Zählt einen Aufschub zurück; war es der letzte, gleitet der Kreis zurück.</summary>
    internal void AufschubErledigt()
    {
        // The guard keeps the count from going below zero. Outside Refreshing the count still
        // drops, but nothing slides back.
        if (_offen > 0 && --_offen == 0 && State == RefreshVisualizerState.Refreshing)
        {
            if (_ring is not null) _ring.IsActive = false;
            ZurueckGleiten();
        }
    }

    /// <summary>Der Rest des Zuges gleitet mit <see cref="Beschleunigungen.Ausrollen"/> nach Null — der Kreis verschwindet; eine Bühne ohne die Zeit der Eingabe tut es auf der Stelle.</summary>
    private void ZurueckGleiten()
    {
        var verwaltung = EingabeVerwaltung.Von(this);

        // Without an input manager, with reduced motion, or with nothing pulled out, the circle
        // hides at once instead of animating.
        if (verwaltung is null || Bewegung.GetReduziert(this) || _zug <= 0)
        {
            _zug = 0;
            Setze(RefreshVisualizerState.Idle);
            Stelle();
            return;
        }

        _zurueckVon = _zug;
        _beginn = null;
        _laeuft = true;
        _verwaltung = verwaltung;
        // The state turns Idle before the slide finishes. A new grab therefore passes Beginnt and
        // stops the slide through HalteAn.
        Setze(RefreshVisualizerState.Idle);
        verwaltung.MeldeAnimation(this);
    }

    bool ITaktTeilnehmer.Takt(long zeit)
    {
        if (!_laeuft) return false;

        // Wechselt die Eingabeverwaltung oder liegt die Zeit vor dem Beginn, bricht das Zurückgleiten ab.
        if (EingabeVerwaltung.Von(this) != _verwaltung || (_beginn is long b && zeit < b))
        {
            HalteAn();
            _zug = 0;
            Stelle();
            return false;
        }

        // The first tick after the start fixes the start time.
        _beginn ??= zeit;
        // The slide lasts 200 units of the tick time. At 100 units in, t is 0.5.
        double t = Math.Clamp((zeit - _beginn.Value) / 200.0, 0, 1);
        _zug = _zurueckVon * (1 - Beschleunigungen.Ausrollen(t));
        Stelle();
        // Returning true keeps the ticks coming, and false ends them.
        if (t < 1) return true;

        HalteAn();
        return false;
    }

    private void HalteAn()
    {
        // Only a running slide is registered with the manager, so only then is it removed.
        if (_laeuft) _verwaltung?.EntferneTaktTeilnehmer(this);

        _laeuft = false;
        _verwaltung = null;
    }

    private void Setze(RefreshVisualizerState zustand) => this.SetValue(StateKey, zustand);

    private void Stelle()
    {
        if (_kreis is null || _ebene is null) return;

        // Sichtbar, sobald der Kreis aus dem Rand ragt — bei Null versteckt.
        _kreis.Visibility = _zug > 0 ? Visibility.Visible : Visibility.Collapsed;

        double b = Bounds.Width, h = Bounds.Height;
        // The circle's far edge sits at the pull distance from the edge. At 0 the circle lies
        // fully outside (-40), and at 64 its near edge is 24 inside.
        var o = _zug - Kreis;
        var (x, y) = PullDirection switch
        {
            RefreshPullDirection.TopToBottom => ((b - Kreis) / 2, o),
            RefreshPullDirection.BottomToTop => ((b - Kreis) / 2, h - _zug),
            RefreshPullDirection.LeftToRight => (o, (h - Kreis) / 2),
            _ => (b - _zug, (h - Kreis) / 2),
        };
        Wellavik.UI.Layout.Canvas.SetLeft(_kreis, x);
        Wellavik.UI.Layout.Canvas.SetTop(_kreis, y);
        // The circle fades in with the pull. At a pull of 32 it is half opaque, and from 64 on it
        // is fully opaque.
        _kreis.Opacity = Fortschritt;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Nach dem Anordnen wird der Kreis an die neue Größe gestellt.
        var r = base.ArrangeOverride(endgroesse);
        Stelle();
        return r;
    }

    /// <summary>Wie weit der Kreis gezogen wurde.</summary>
    public double Zug => _zug;

    /// <summary>Der Zug an der Auslöseschwelle gemessen, zwischen Null und Eins.</summary>
    public double Fortschritt => Math.Clamp(_zug / Schwelle, 0, 1);

    /// <summary>Meldet, dass die neuen Inhalte geholt werden sollen — aus <see cref="RefreshRequestedEventArgs.GetDeferral"/> ein Aufschub bis zur Antwort.</summary>
    public event EventHandler<RefreshRequestedEventArgs>? RefreshRequested;
}

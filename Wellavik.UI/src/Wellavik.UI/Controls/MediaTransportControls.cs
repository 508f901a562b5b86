/*
 * Builds a playback bar for the MediaElement in Target: play/pause, stop, a position slider, a
 * time display and a mute button. The default template calls Aufbau, which creates these parts and
 * stores them in fields. Wechsle moves the subscriptions to PositionChanged, CurrentStateChanged
 * and MediaOpened from the old target to the new one. Each of these events runs Aktualisiere,
 * which redraws the time text, the button symbols and the slider. Moving the slider seeks through
 * Stelle, and the _intern flag keeps the slider updates made by Aktualisiere from seeking back.
 */
using System.Globalization;

namespace Wellavik.UI.Controls;

/// <summary>
/// Mitgelieferte Bedieneinheit für ein <see cref="MediaElement">Medienelement</see>:
/// Spiel-/Pausetaste, Stopptaste, Stellenregler, Zeitanzeige und Stummschaltung.
/// Eine eigene Vorlage kann <see cref="Stelle"/>, <see cref="Zeitanzeige"/>,
/// <see cref="SpieleOderPausiere"/> und <see cref="SchalteStumm"/> nutzen.
/// </summary>
public class MediaTransportControls : Control
{
    #region private Felder

    private Button? _spielen;
    private Button? _stumm;
    private Slider? _regler;
    private TextBlock? _zeit;
    /// <summary>
    /// Set only while Aktualisiere moves the slider, so that those updates do not feed back into
    /// the position.
    /// </summary>
    private bool _intern;

    #endregion

    #region public Kontruktoren

    public MediaTransportControls()
    {
        EigeneRichtung();
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Werkzeugleiste;
    }

    #endregion

    #region public Eigenschaften

    /// <summary>
    /// Das gesteuerte <see cref="MediaElement">Medienelement</see>.
    /// </summary>
    public MediaElement? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>
    /// Die Stelle in Sekunden, zum Setzen begrenzt auf die Spanne von Null bis zur Dauer.
    /// </summary>
    public double Stelle
    {
        // Reads 0 when there is no target.
        get => Target?.Position.TotalSeconds ?? 0.0;
        set
        {
            // NaN and infinite values are ignored, and negative values become 0; the target's
            // Position setter caps the value at the duration.
            if (Target is { } m && double.IsFinite(value)) m.Position = TimeSpan.FromSeconds(Math.Max(0.0, value));
        }
    }

    /// <summary>
    /// Position und Dauer als Text, etwa <c>1:05 / 3:20</c>, ab einer Stunde mit Stunden.
    /// </summary>
    public string Zeitanzeige { get; private set; } = "0:00 / 0:00";

    protected override ControlTemplate StandardVorlage => Standard;

    #endregion

    #region public Abhängige Eigenschaften

    public static readonly WellavikProperty<MediaElement?> TargetProperty = WellavikProperty.Register<MediaTransportControls, MediaElement?>(nameof(Target), new PropertyMetadata<MediaElement?>
    {
        Geaendert = (o, alt, neu) => ((MediaTransportControls)o).Wechsle(alt, neu)
    });

    #endregion

    #region public Methoden

    /// <summary>
    /// Schaltet Spielen und Pausieren des ziel-<see cref="MediaElement">Medienelement</see>s um.
    /// </summary>
    public void SpieleOderPausiere()
    {
        if (Target is not { } m) return;
        // Any other state calls Play, which the target itself ignores while it is closed, opening
        // or failed.
        if (m.CurrentState == MediaElementState.Playing) m.Pause();
        else m.Play();
    }

    /// <summary>
    /// Schaltet die Stummschaltung des ziel-<see cref="MediaElement">Medienelement</see>s um.
    /// </summary>
    public void SchalteStumm()
    {
        if (Target is not { } m) return;
        m.IsMuted = !m.IsMuted;
        // Changing IsMuted raises none of the subscribed events, so the display is refreshed here
        // directly.
        Aktualisiere();
    }

    #endregion

    #region private Methoden

    private UIElement Aufbau(VorlagenKontext k)
    {
        _spielen = new Button { Content = "▶" };
        _spielen.Automation.Name = "Spielen";
        _spielen.Click += (_, _) => SpieleOderPausiere();
        var stopp = new Button { Content = "■" };
        stopp.Automation.Name = "Stopp";
        stopp.Click += (_, _) => Target?.Stop();
        // This range is only a starting value; Aktualisiere sets Maximum from the duration.
        _regler = new Slider { Minimum = 0, Maximum = 1, MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
        _regler.Automation.Name = "Stelle";
        _regler.ValueChanged += (_, e) =>
        {
            // Only changes made by the user seek; the updates from Aktualisiere run with _intern
            // set.
            if (!_intern) Stelle = _regler.Value;
        };
        _zeit = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _stumm = new Button { Content = "🔊" };
        _stumm.Automation.Name = "Stumm";
        _stumm.Click += (_, _) => SchalteStumm();
        var zeile = new Layout.Grid();
        foreach (var breite in new[] { Layout.GridLength.Auto, Layout.GridLength.Auto,
                Layout.GridLength.Star(1.0), Layout.GridLength.Auto, Layout.GridLength.Auto })
            zeile.ColumnDefinitions.Add(new Layout.ColumnDefinition { Width = breite });
        foreach (var (element, spalte) in new (UIElement Element, int Spalte)[]
        {
            (_spielen, 0), (stopp, 1), (_regler, 2), (_zeit, 3), (_stumm, 4)
        })
        {
            Layout.Grid.SetColumn(element, spalte);
            if (element is FrameworkElement f) f.Margin = new Thickness(2.0);
            zeile.Children.Add(element);
        }
        var leiste = new Border { Child = zeile };
        k.Binde(leiste, Border.BackgroundProperty, BackgroundProperty);
        // A fresh bar shows the target's current state straight away instead of waiting for its
        // next event.
        Aktualisiere();
        return leiste;
    }

    private void Wechsle(MediaElement? alt, MediaElement? neu)
    {
        // The old target is unsubscribed first, so it no longer refreshes this bar after the
        // switch.
        if (alt is not null)
        {
            alt.PositionChanged -= Geaendert;
            alt.CurrentStateChanged -= Geaendert;
            alt.MediaOpened -= Geaendert;
        }
        if (neu is not null)
        {
            neu.PositionChanged += Geaendert;
            neu.CurrentStateChanged += Geaendert;
            neu.MediaOpened += Geaendert;
        }
        Aktualisiere();
    }

    private void Geaendert(object? sender, EventArgs e) => Aktualisiere();

    private void Aktualisiere()
    {
        var position = Target?.Position ?? TimeSpan.Zero;
        var dauer = Target?.NaturalDuration ?? TimeSpan.Zero;
        Zeitanzeige = Zeit(position) + " / " + Zeit(dauer);
        if (_zeit is not null) _zeit.Text = Zeitanzeige;
        if (_spielen is not null) _spielen.Content = Target?.CurrentState == MediaElementState.Playing ? "⏸" : "▶";
        if (_stumm is not null) _stumm.Content = Target?.IsMuted == true ? "🔇" : "🔊";
        if (_regler is null) return;
        _intern = true;
        try
        {
            // Maximum is at least 1, so an unknown or zero duration still leaves a valid range;
            // with a duration of 200 s and a position of 65 s, the range is 0–200 and the value is
            // 65.
            _regler.Maximum = Math.Max(1.0, dauer.TotalSeconds);
            // The value is capped at Maximum, so a position past the known duration does not go
            // outside the slider's range.
            _regler.Value = Math.Min(position.TotalSeconds, _regler.Maximum);
        }
        finally { _intern = false; }
    }

    /// <summary>
    /// 65 s gives "1:05" and 3 725 s gives "1:02:05"; the invariant culture keeps the digits the
    /// same in every locale.
    /// </summary>
    private static string Zeit(TimeSpan z) => z.TotalHours >= 1.0
        ? ((int)z.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + z.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + z.Seconds.ToString("00", CultureInfo.InvariantCulture)
        : ((int)z.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + z.Seconds.ToString("00", CultureInfo.InvariantCulture);

    #endregion

    #region private Felder

    /// <summary>
    /// The shared template hands over to the control's own Aufbau, which assigns the part fields
    /// again each time it builds the bar.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<MediaTransportControls>((c, k) => c.Aufbau(k));

    #endregion
}

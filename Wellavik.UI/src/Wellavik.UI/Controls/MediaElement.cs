using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Medienelement: spielt Ton und Video über die systemeigene Medienansicht der Plattform.
/// Zustand, Position und Dauer werden gemeldet; solange das Medium spielt oder sich öffnet,
/// liest der Takt die Position nach.
/// </summary>
public class MediaElement : NativeControlHost, ITaktTeilnehmer
{
    #region private Felder

    private Dienste.IMedienAnsicht? _medien;
    private EingabeVerwaltung? _takt;
    private TimeSpan _letztePosition;

    #endregion

    #region public Kontruktoren

    public MediaElement()
    {
        EigeneRichtung();
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Gruppe;
        Automation.Name = "Medien";
    }

    #endregion

    #region protected Überschreibungen

    /// <summary>
    /// Die Art der Systemansicht, die die Plattform anlegt.
    /// </summary>
    protected override Dienste.Systemansichtsart Art => Dienste.Systemansichtsart.Medien;

    protected override string Platzhaltertext => "MediaElement";

    #endregion

    #region public Eigenschaften

    /// <summary>
    /// Die zu öffnende Medienquelle. Der Wert <c>null</c> schließt das Medium; eine Änderung
    /// öffnet die neue Quelle, sobald eine Ansicht verbunden ist.
    /// </summary>
    public Uri? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// Gibt an, ob das geöffnete Medium sofort von selbst zu spielen beginnt.
    /// </summary>
    public bool AutoPlay
    {
        get => GetValue(AutoPlayProperty);
        set => SetValue(AutoPlayProperty, value);
    }

    /// <summary>
    /// Gibt an, ob das Medium am Ende von vorn beginnt.
    /// </summary>
    public bool IsLooping
    {
        get => GetValue(IsLoopingProperty);
        set => SetValue(IsLoopingProperty, value);
    }

    /// <summary>
    /// Die Lautstärke von <c>0.0</c> bis <c>1.0</c>, auf den Bereich begrenzt.
    /// </summary>
    public double Volume
    {
        get => GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    /// <summary>
    /// Gibt an, ob die Tonausgabe stillsteht, ohne die Lautstärke zu verändern.
    /// </summary>
    public bool IsMuted
    {
        get => GetValue(IsMutedProperty);
        set => SetValue(IsMutedProperty, value);
    }

    /// <summary>
    /// Die Abspielgeschwindigkeit als Verhältnis, auf den Bereich von <c>0.1</c> bis <c>4.0</c> begrenzt.
    /// </summary>
    public double SpeedRatio
    {
        get => GetValue(SpeedRatioProperty);
        set => SetValue(SpeedRatioProperty, value);
    }

    /// <summary>
    /// Wie das Medium in den verfügbaren Raum eingepasst wird.
    /// </summary>
    public Dienste.Medienfuellung Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    /// <summary>
    /// Der Zustand des Mediums.
    /// </summary>
    public MediaElementState CurrentState { get; private set; }

    /// <summary>
    /// Die Dauer des Mediums, sobald die Plattform sie kennt, sonst keine.
    /// </summary>
    public TimeSpan? NaturalDuration => _medien?.Dauer;

    /// <summary>
    /// Die aktuelle Position im Medium, auf die Dauer begrenzt, sobald die Dauer bekannt ist.
    /// Ohne Ansicht liest sie Null, beim Setzen geschieht nichts.
    /// </summary>
    public TimeSpan Position
    {
        get => _medien?.Position ?? TimeSpan.Zero;
        set
        {
            if (_medien is not { } medien) return;
            // With a duration of 3:20, 5:00 becomes 3:20 and −1 s becomes 0. While the duration is
            // unknown, only the lower bound applies.
            var position = value < TimeSpan.Zero ? TimeSpan.Zero
                : medien.Dauer is { } dauer && value > dauer ? dauer : value;
            medien.Position = position;
            // Recording the position keeps the tick from reporting it again. PositionChanged fires
            // even when the value is unchanged.
            _letztePosition = position;
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    #endregion

    #region public Ereignisse

    /// <summary>
    /// Das Medium ist geöffnet.
    /// </summary>
    public event EventHandler? MediaOpened;

    /// <summary>
    /// Das Medium ist bis zum Ende gespielt.
    /// </summary>
    public event EventHandler? MediaEnded;

    /// <summary>
    /// Ein Fehler der Medienebene, mit der Meldung.
    /// </summary>
    public event EventHandler<string>? MediaFailed;

    /// <summary>
    /// Die Position hat sich geändert: aus dem Takt, solange das Medium spielt,
    /// sowie beim Setzen der Position und beim Anhalten.
    /// </summary>
    public event EventHandler? PositionChanged;

    /// <summary>
    /// Der Zustand hat einen Übergang gemacht.
    /// </summary>
    public event EventHandler? CurrentStateChanged;

    #endregion

    #region public Methoden

    /// <summary>
    /// Spielt das Medium; ist es geschlossen, öffnet es sich noch oder ist es fehlgeschlagen, geschieht nichts.
    /// </summary>
    public void Play()
    {
        // Stopped and Paused media can be played, and Setze then registers the tick.
        if (_medien is null || CurrentState is MediaElementState.Closed or MediaElementState.Opening or MediaElementState.Failed)
            return;
        _medien.Spiele();
        Setze(MediaElementState.Playing);
    }

    /// <summary>
    /// Unterbricht das Spiel und hält die Position; spielt das Medium nicht, geschieht nichts.
    /// </summary>
    public void Pause()
    {
        if (_medien is null || CurrentState != MediaElementState.Playing) return;
        _medien.Pausiere();
        Setze(MediaElementState.Paused);
    }

    /// <summary>
    /// Hält das Medium an und springt an den Anfang; ein geschlossenes, sich öffnendes oder
    /// fehlgeschlagenes Medium bleibt unverändert.
    /// </summary>
    public void Stop()
    {
        if (_medien is null || CurrentState is MediaElementState.Closed or MediaElementState.Opening or MediaElementState.Failed) return;
        _medien.Stoppe();
        // From now on the tick compares against the start. PositionChanged follows the state
        // change.
        _letztePosition = TimeSpan.Zero;
        Setze(MediaElementState.Stopped);
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region private Methoden

    private void Setze(MediaElementState zustand)
    {
        // Repeating the current state raises no event and does not register the tick again.
        if (CurrentState == zustand) return;
        CurrentState = zustand;
        CurrentStateChanged?.Invoke(this, EventArgs.Empty);
        // Only these states need polling, and the tick ends itself in all others.
        if (zustand is MediaElementState.Playing or MediaElementState.Opening) MeldeTakt();
    }

    /// <summary>
    /// Öffnet die eingestellte Quelle, ohne Quelle wird das Medium geschlossen.
    /// </summary>
    private void Oeffne()
    {
        if (_medien is not { } medien) return;
        if (Source is not { } quelle)
        {
            // A null source stops the view and closes the element.
            medien.Stoppe();
            Setze(MediaElementState.Closed);
            return;
        }
        // Opening is set before the view opens, so a Geoeffnet or Fehler reported during that call
        // is not overwritten afterwards.
        Setze(MediaElementState.Opening);
        medien.Oeffne(quelle);
    }

    #endregion

    #region protected Überschreibungen

    protected override void Verbunden(Dienste.ISystemansicht ansicht)
    {
        // A view that is not a media view leaves the element unconnected, and the playback calls
        // then do nothing.
        if (ansicht is not Dienste.IMedienAnsicht medien) return;
        _medien = medien;
        medien.Geoeffnet += BeiGeoeffnet;
        medien.Ende += BeiEnde;
        medien.Fehler += BeiFehler;
        // Settings made while no view was connected are only stored, so they are pushed here
        // before the source opens.
        medien.Lautstaerke = Volume;
        medien.Stumm = IsMuted;
        medien.Tempo = SpeedRatio;
        medien.Schleife = IsLooping;
        medien.Fuellung = Stretch;
        Oeffne();
    }

    protected override void Getrennt(Dienste.ISystemansicht ansicht)
    {
        if (_medien is not { } medien) return;
        medien.Geoeffnet -= BeiGeoeffnet;
        medien.Ende -= BeiEnde;
        medien.Fehler -= BeiFehler;
        // Clearing the view also ends the tick on its next run.
        _medien = null;
        Setze(MediaElementState.Closed);
    }

    #endregion

    #region private Methoden

    private void BeiGeoeffnet()
    {
        // Paused comes first because Play ignores an Opening medium. Autoplay starts only after
        // MediaOpened has been raised.
        Setze(MediaElementState.Paused);
        MediaOpened?.Invoke(this, EventArgs.Empty);
        if (AutoPlay) Play();
    }

    private void BeiEnde()
    {
        Setze(MediaElementState.Stopped);
        MediaEnded?.Invoke(this, EventArgs.Empty);
    }

    private void BeiFehler(string meldung)
    {
        Setze(MediaElementState.Failed);
        MediaFailed?.Invoke(this, meldung);
    }

    private void MeldeTakt()
    {
        // A non-null _takt means the tick is already registered. Without an input manager no tick
        // runs and the position is not polled.
        if (_takt is not null) return;
        if (EingabeVerwaltung.Von(this) is not { } t) return;
        _takt = t;
        _takt.MeldeAnimation(this);
    }

    /// <summary>
    /// Der Takt liest die reale Medienzeit und meldet <see cref="PositionChanged"/>,
    /// sobald sie sich bewegt, und bleibt am Leben, solange das Medium spielt oder sich öffnet.
    /// </summary>
    bool ITaktTeilnehmer.Takt(long zeit)
    {
        // When the view is gone or the element now belongs to another input manager, the
        // registration is dropped so a later Setze can register again.
        if (_medien is null || EingabeVerwaltung.Von(this) != _takt)
        {
            _takt = null;
            return false;
        }
        // Runs on every tick, whatever the state.
        _medien.Pruefe();
        // The position is only reported while playing.
        if (CurrentState == MediaElementState.Playing)
        {
            var position = _medien.Position;
            if (position != _letztePosition)
            {
                _letztePosition = position;
                PositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        if (CurrentState is MediaElementState.Playing or MediaElementState.Opening) return true;
        // Clearing _takt lets the next Playing or Opening state register anew.
        _takt = null;
        return false;
    }

    #endregion

    #region Abhängige Eigenschaften

    /// <summary>
    /// Die Medienquelle, der Wechsel löst das Öffnen der neuen Quelle aus.
    /// </summary>
    public static readonly WellavikProperty<Uri?> SourceProperty = WellavikProperty.Register<MediaElement, Uri?>(nameof(Source), new PropertyMetadata<Uri?>
    {
        Geaendert = (o, _, _) => ((MediaElement)o).Oeffne()
    });

    /// <summary>
    /// Ob das geöffnete Medium sofort zu spielen beginnt, voreingestellt.
    /// </summary>
    public static readonly WellavikProperty<bool> AutoPlayProperty = WellavikProperty.Register<MediaElement, bool>(nameof(AutoPlay), new PropertyMetadata<bool>(true));

    /// <summary>
    /// Ob das Medium am Ende von vorn beginnt.
    /// </summary>
    public static readonly WellavikProperty<bool> IsLoopingProperty = WellavikProperty.Register<MediaElement, bool>(nameof(IsLooping), new PropertyMetadata<bool>
    {
        Geaendert = (o, _, neu) =>
        {
            // Before a view is connected the value is only stored, and Verbunden applies it.
            if (((MediaElement)o)._medien is { } m) m.Schleife = neu;
        }
    });

    /// <summary>
    /// Die Lautstärke, auf den Bereich begrenzt.
    /// </summary>
    public static readonly WellavikProperty<double> VolumeProperty = WellavikProperty.Register<MediaElement, double>(nameof(Volume), new PropertyMetadata<double>(0.5)
    {
        Begrenzung = (_, v) => double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : 0.5,
        Geaendert = (o, _, neu) =>
        {
            // The value arrives already limited, so 1.7 comes in as 1.0 and NaN or infinity as
            // 0.5.
            if (((MediaElement)o)._medien is { } m) m.Lautstaerke = neu;
        }
    });

    /// <summary>
    /// Die Stummschaltung.
    /// </summary>
    public static readonly WellavikProperty<bool> IsMutedProperty = WellavikProperty.Register<MediaElement, bool>(nameof(IsMuted), new PropertyMetadata<bool>
    {
        Geaendert = (o, _, neu) =>
        {
            if (((MediaElement)o)._medien is { } m) m.Stumm = neu;
        }
    });

    /// <summary>
    /// Die Abspielgeschwindigkeit, auf den Bereich begrenzt.
    /// </summary>
    public static readonly WellavikProperty<double> SpeedRatioProperty = WellavikProperty.Register<MediaElement, double>(nameof(SpeedRatio), new PropertyMetadata<double>(1.0)
    {
        Begrenzung = (_, v) => double.IsFinite(v) ? Math.Clamp(v, 0.1, 4.0) : 1.0,
        Geaendert = (o, _, neu) =>
        {
            // The value arrives already limited, so 0.05 becomes 0.1, 10 becomes 4.0, and NaN or
            // infinity becomes 1.0.
            if (((MediaElement)o)._medien is { } m) m.Tempo = neu;
        }
    });

    /// <summary>
    /// Die Einpassung des Mediums, vorausgewählt <c>Uniform</c>.
    /// </summary>
    public static readonly WellavikProperty<Dienste.Medienfuellung> StretchProperty = WellavikProperty.Register<MediaElement, Dienste.Medienfuellung>(nameof(Stretch), new PropertyMetadata<Dienste.Medienfuellung>(Dienste.Medienfuellung.Uniform)
    {
        Geaendert = (o, _, neu) =>
        {
            if (((MediaElement)o)._medien is { } m) m.Fuellung = neu;
        }
    });

    #endregion
}

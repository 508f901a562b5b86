using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>Eine Schaltfläche, die beim Halten selbsttätig wiederholt auslöst.</summary>
public class RepeatButton : ButtonBase, ITaktTeilnehmer
{
    public static readonly WellavikProperty<int> DelayProperty = WellavikProperty.Register<RepeatButton, int>(
        nameof(Delay),
        new PropertyMetadata<int>(400) { Validierung = w => w >= 0 && w <= 60000 });

    /// <summary>
    /// At least 1, so each repeat moves the due time forward.
    /// </summary>
    public static readonly WellavikProperty<int> IntervalProperty = WellavikProperty.Register<RepeatButton, int>(
        nameof(Interval),
        new PropertyMetadata<int>(50) { Validierung = w => w >= 1 && w <= 60000 });

    static RepeatButton()
    {
        // The first click fires on press; repeats follow after Delay.
        ClickModeProperty.OverrideMetadata(typeof(RepeatButton), ClickMode.Press);
    }

    /// <summary>Verzögerung in Millisekunden, nach der die Wiederholung einsetzt.</summary>
    public int Delay { get => GetValue(DelayProperty); set => SetValue(DelayProperty, value); }

    /// <summary>Abstand der Wiederholungen in Millisekunden.</summary>
    public int Interval { get => GetValue(IntervalProperty); set => SetValue(IntervalProperty, value); }

    /// <summary>
    /// Caps clicks per tick so a long stall doesn't replay a burst.
    /// </summary>
    private const int MaxJeTakt = 4; // begrenzt die Auslösungen je Takt

    private long _start = -1; // -1 = Bezugszeit noch nicht gesetzt
    private long _naechster;
    private bool _laeuft;

    protected override void OnIsPressedChanged(bool gedrueckt)
    {
        if (gedrueckt)
        {
            Starte();
        }
        else
        {
            _laeuft = false;
        }
    }

    private void Starte()
    {
        _laeuft = true;
        // Clearing the reference time makes the next tick restart the Delay count.
        _start = -1;
        EingabeVerwaltung.Von(this)?.MeldeAnimation(this);
    }

    bool ITaktTeilnehmer.Takt(long zeit)
    {
        // Release ends the repeat; only Starte resumes it.
        if (!IsPressed || !_laeuft)
        {
            _laeuft = false;
            return false;
        }

        // Der erste Takt setzt nur die Bezugszeit.
        if (_start < 0)
        {
            // Example: first tick at 1000 with Delay 400 makes the first repeat due at 1400.
            _start = zeit;
            _naechster = zeit + Delay;
            return true;
        }

        for (var i = 0; i < MaxJeTakt && zeit >= _naechster && IsPressed; i++)
        {
            _naechster += Interval;
            if (IsEnabled)
            {
                OnClick();
            }
        }

        // Example: Interval 50, next due 1000, tick at 1300: four clicks for 1000 to 1150, next
        // due 1200 is still past, so it becomes 1350.
        if (zeit >= _naechster) // zu weit im Rückstand: die übrigen Auslösungen fallen weg
        {
            _naechster = zeit + Interval;
        }

        return IsPressed;
    }

    protected override void OnClick()
    {
        try
        {
            base.OnClick();
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            // gemeldet; die Wiederholung läuft weiter
        }
        catch
        {
            _laeuft = false; // der eigene Takt endet; die Ausnahme läuft weiter
            throw;
        }

        // Ist die Wiederholung beendet, die Schaltfläche aber noch gedrückt, setzt sie neu ein.
        if (!_laeuft && IsPressed)
        {
            Starte();
        }
    }
}

using System;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;

// Der Schalter: `ButtonBase` mit Zustandseigenschaft (WPF `ToggleButton`). Der Untertyp `CheckBox`
// folgt in `CheckBox.cs`
namespace Wellavik.UI.Controls;

/// <summary>
/// Schalter mit Zustandseigenschaft — WPF `System.Windows.Controls.Primitives.ToggleButton`.
///
/// <para>Erbt von <see cref="ButtonBase"/> die Gedrückt-Verdrahtung; diese Datei legt den Zustand an
/// (<see cref="IsCheckedProperty"/>), spiegelt ihn in den Automationszustand, meldet ihn über die
/// Zustandsereignisse und dreht ihn beim Auslösen um (<see cref="OnToggle"/>).</para>
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(Checked))]
public class ToggleButton : ButtonBase
{
    /// <summary>
    /// Subtypes whose constructors run later may replace the role, as CheckBox does.
    /// </summary>
    public ToggleButton()
    {
        Automation.Rolle = AutomationRolle.Umschaltflaeche;
        Automation.Aktionen = AutomationAktionen.Umschalten;
    }

    public static readonly RoutedEvent<RoutedEventArgs> CheckedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Checked), RoutingStrategy.Bubble, typeof(ToggleButton));

    public static readonly RoutedEvent<RoutedEventArgs> UncheckedEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Unchecked), RoutingStrategy.Bubble, typeof(ToggleButton));

    public static readonly RoutedEvent<RoutedEventArgs> IndeterminateEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Indeterminate), RoutingStrategy.Bubble, typeof(ToggleButton));

    /// <summary>Der Schaltzustand: `true`, `false` oder `null` (unbestimmt); Anfangszustand `false`.
    /// Eine Änderung meldet sich über <see cref="OnIsCheckedChanged"/> und die Zustandsereignisse
    /// <see cref="CheckedEvent"/>/<see cref="UncheckedEvent"/>/<see cref="IndeterminateEvent"/>.</summary>
    public static readonly WellavikProperty<bool?> IsCheckedProperty =
        WellavikProperty.Register<ToggleButton, bool?>(nameof(IsChecked),
            new PropertyMetadata<bool?>(false)
            {
                Geaendert = (o, _, neu) => ((ToggleButton)o).ZustandGeaendert(neu),
            });

    /// <summary>Dreistufigkeit — der Wechselzyklus an <see cref="OnToggle"/> stellt bei `true`
    /// auf `null` statt `false`.</summary>
    public static readonly WellavikProperty<bool> IsThreeStateProperty =
        WellavikProperty.Register<ToggleButton, bool>(nameof(IsThreeState),
            new PropertyMetadata<bool>(false)
            {
                Begrenzung = (o, w) => ((ToggleButton)o).PruefeDreiZustaende(w),
            });

    public event RoutedEventHandler<RoutedEventArgs> Checked
    {
        add => AddHandler(CheckedEvent, value);
        remove => RemoveHandler(CheckedEvent, value);
    }

    public event RoutedEventHandler<RoutedEventArgs> Unchecked
    {
        add => AddHandler(UncheckedEvent, value);
        remove => RemoveHandler(UncheckedEvent, value);
    }

    public event RoutedEventHandler<RoutedEventArgs> Indeterminate
    {
        add => AddHandler(IndeterminateEvent, value);
        remove => RemoveHandler(IndeterminateEvent, value);
    }

    public bool? IsChecked { get => GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

    public bool IsThreeState { get => GetValue(IsThreeStateProperty); set => SetValue(IsThreeStateProperty, value); }

    protected override AutomationPeer OnCreateAutomationPeer() => new ToggleButtonAutomationPeer(this);

    /// <summary>Spiegelt den Schaltzustand in den Automationszustand (Angekreuzt / Keiner / Unbestimmt),
    /// ruft <see cref="OnIsCheckedChanged"/> und löst das passende Zustandsereignis aus. Wirft
    /// <see cref="OnIsCheckedChanged"/>, wird das Ereignis dennoch ausgelöst und die Ausnahme danach
    /// weitergeworfen.</summary>
    private void ZustandGeaendert(bool? neu)
    {
        // Only the Angekreuzt and Unbestimmt bits are replaced, and all other automation state
        // bits are kept. null sets Unbestimmt, true sets Angekreuzt and false sets Keiner.
        Automation.Zustand = (Automation.Zustand & ~(AutomationZustand.Angekreuzt | AutomationZustand.Unbestimmt))
                           | (neu is null ? AutomationZustand.Unbestimmt
                              : neu.Value ? AutomationZustand.Angekreuzt : AutomationZustand.Keiner);
        // An exception from OnIsCheckedChanged is held back, so the state event still fires for
        // the new value.
        ExceptionDispatchInfo? ausnahme = null;
        try
        {
            OnIsCheckedChanged(neu);
        }
        catch (Exception aw)
        {
            ausnahme = ExceptionDispatchInfo.Capture(aw);
        }

        // The event follows the new value: null raises Indeterminate, true raises Checked and
        // false raises Unchecked.
        var art = neu is null ? IndeterminateEvent : neu.Value ? CheckedEvent : UncheckedEvent;
        var melde = new RoutedEventArgs(art);
        // Without an earlier exception, exceptions from event handlers propagate as usual.
        if (ausnahme is null)
        {
            RaiseEvent(melde);
            return;
        }
        // Here exceptions thrown by the handlers are dropped, so the exception from
        // OnIsCheckedChanged is the one that surfaces.
        try
        {
            RaiseEvent(melde);
        }
        catch (Exception)
        {
        }
        // The held exception goes to SignalArgs.MerkeUnbehandelt. It is then rethrown with its
        // original stack trace through ExceptionDispatchInfo.
        Wellavik.UI.Reaktiv.SignalArgs.MerkeUnbehandelt(ausnahme.SourceException);
        ausnahme.Throw();
    }

    /// <summary>Begrenzung der Dreistufigkeit: übernimmt den Wert unverändert; Untertypen können
    /// überschreiben.</summary>
    private protected virtual bool PruefeDreiZustaende(bool wert) => wert;

    /// <summary>Der Zustand nach der Änderung. Untertypen überschreiben bei Bedarf.</summary>
    protected virtual void OnIsCheckedChanged(bool? neu) { }

    /// <summary>Erst der Zustandswechsel, dann die Stammkette — das Zustandsereignis kommt vor dem
    /// Klick.</summary>
    protected override void OnClick()
    {
        // Toggling first means anything base.OnClick runs already sees the new IsChecked.
        OnToggle();
        base.OnClick();
    }

    /// <summary>Zustandswechsel durch die Automation: nur bei <see cref="IsEnabled"/>, ohne Klick.</summary>
    internal void SchalteDurchAutomation()
    {
        // Disabled buttons ignore automation toggles. Unlike OnClick, no click follows the toggle.
        if (!IsEnabled)
            return;
        OnToggle();
    }

    /// <summary>Wechsel-Zyklus — WPF-Stelle `ToggleButton.OnToggle`: `true` wird bei Dreistufigkeit zu
    /// `null`, sonst zu `false`; `false` wird zu `true`; `null` wird zu `false`.</summary>
    protected virtual void OnToggle()
    {
        // A two-state button holding null goes to false and never returns to null through this
        // cycle.
        IsChecked = IsChecked switch
        {
            true => IsThreeState ? (bool?)null : false,
            false => true,
            null => false,
        };
    }
}

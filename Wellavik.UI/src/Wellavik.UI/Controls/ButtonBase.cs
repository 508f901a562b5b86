/*
 * Turns pointer and keyboard input into clicks. Static class handlers route pointer press, move,
 * release and capture loss, key down and up, and focus loss to private methods. These methods
 * track one captured pointer in _zeiger and a held space key in _leertaste, update the read-only
 * IsPressed, and call Klicke on press or release depending on ClickMode. Klicke checks IsEnabled,
 * and OnClick raises Click and then executes Command. CanExecute feeds IsEnabledCore and is
 * refreshed through an observer that holds the button only weakly.
 */
using System.ComponentModel;
using System.Windows.Input;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Gemeinsame Grundlage der Schaltflächen: Inhalt, Bedienung, Befehl.</summary>
[DefaultEvent(nameof(Click))]
public abstract class ButtonBase : ContentControl
{
    /// <summary>Wird beim Betätigen ausgelöst; zusätzlich zu einem <see cref="Command"/>.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Click), RoutingStrategy.Bubble, typeof(ButtonBase));

    private static readonly WellavikPropertyKey<bool> IsPressedPropertyKey =
        WellavikProperty.RegisterReadOnly<ButtonBase, bool>(nameof(IsPressed));

    public static readonly WellavikProperty<bool> IsPressedProperty = IsPressedPropertyKey.Property;

    public static readonly WellavikProperty<ClickMode> ClickModeProperty = WellavikProperty.Register<ButtonBase, ClickMode>(
        nameof(ClickMode),
        new PropertyMetadata<ClickMode>(ClickMode.Release) { Validierung = w => (byte)w <= (byte)ClickMode.Press });

    public static readonly WellavikProperty<ICommand?> CommandProperty = WellavikProperty.Register<ButtonBase, ICommand?>(
        nameof(Command),
        new PropertyMetadata<ICommand?>(null) { Geaendert = (o, alt, neu) => ((ButtonBase)o).CommandGewechselt(alt, neu) });

    public static readonly WellavikProperty<object?> CommandParameterProperty = WellavikProperty.Register<ButtonBase, object?>(
        nameof(CommandParameter),
        new PropertyMetadata<object?>(null) { Geaendert = (o, _, _) => ((ButtonBase)o).PruefeCommand() });

    /// <summary>
    /// Id of the pointer that captured the press, or null. While it is set, presses from other
    /// pointers are ignored.
    /// </summary>
    private uint? _zeiger;
    /// <summary>
    /// True while a space-key press started on this button. This lets losing the pointer capture
    /// keep the button pressed.
    /// </summary>
    private bool _leertaste;
    private BefehlsBeobachter? _beobachter;
    /// <summary>
    /// Last CanExecute result. It starts as true, so a button without a command is enabled.
    /// </summary>
    private bool _befehlErlaubt = true;
    private RoutedEventArgs? _klickArgs;
    private bool _klickLaeuft;

    static ButtonBase()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ButtonBase), PointerPressedEvent, (object s, PointerEventArgs e) => ((ButtonBase)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ButtonBase), PointerMovedEvent, (object s, PointerEventArgs e) => ((ButtonBase)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ButtonBase), PointerReleasedEvent, (object s, PointerEventArgs e) => ((ButtonBase)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ButtonBase), PointerCaptureLostEvent, (object s, PointerEventArgs e) => ((ButtonBase)s).FangVerloren(e));
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ButtonBase), KeyDownEvent, (object s, KeyEventArgs e) => ((ButtonBase)s).TasteRunter(e));
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ButtonBase), KeyUpEvent, (object s, KeyEventArgs e) => ((ButtonBase)s).TasteHoch(e));
        // Only focus loss of the button itself cancels the press, not focus loss bubbling up from
        // a descendant.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(ButtonBase), LostFocusEvent, (object s, RoutedEventArgs e) => { if (s == e.Source) ((ButtonBase)s).Abbrechen(); });
    }

    protected ButtonBase()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Schaltflaeche;
        Automation.Aktionen = Wellavik.UI.Automation.AutomationAktionen.Ausloesen;
    }

    /// <summary>Wird beim Betätigen ausgelöst; zusätzlich zu einem <see cref="Command"/>.</summary>
    public event RoutedEventHandler<RoutedEventArgs> Click { add => AddHandler(ClickEvent, value, false); remove => RemoveHandler(ClickEvent, value); }

    /// <summary>Ob die Schaltfläche gerade gedrückt ist. Schreibgeschützt.</summary>
    public bool IsPressed => GetValue(IsPressedProperty);

    public ClickMode ClickMode { get => GetValue(ClickModeProperty); set => SetValue(ClickModeProperty, value); }

    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

    /// <summary>
    /// Enabled state includes the command's last CanExecute answer.
    /// </summary>
    protected override bool IsEnabledCore => _befehlErlaubt;

    protected override Automation.Peers.AutomationPeer? OnCreateAutomationPeer()
        => new Automation.Peers.ButtonBaseAutomationPeer(this);

    internal void KlickeDurchAutomation() => Klicke();

    /// <summary>Löst <see cref="Click"/> aus und führt den Befehl aus.</summary>
    protected virtual void OnClick()
    {
        // Bei Wiedereintritt wird eine eigene Ereignisinstanz gebaut, sonst die zwischengespeicherte wiederverwendet.
        RoutedEventArgs args;
        // A handler may click the button again while Click is being raised. Resetting the cached
        // args then would change Source and Handled under the outer raise, so a fresh instance is
        // used instead.
        if (_klickLaeuft)
        {
            args = new RoutedEventArgs(ClickEvent);
        }
        else
        {
            args = _klickArgs ??= new RoutedEventArgs(ClickEvent);
            args.Source = null;
            args.Handled = false;
        }

        // The earlier flag is restored, not cleared, so a nested call leaves the outer call still
        // marked as running.
        var war = _klickLaeuft;
        _klickLaeuft = true;
        try
        {
            RaiseEvent(args);
        }
        finally
        {
            _klickLaeuft = war;
        }

        // The command runs even if a Click handler marked the event handled, and it is read after
        // the handlers ran.
        var befehl = Command;
        // CanExecute is checked again at click time, independent of the cached _befehlErlaubt.
        if (befehl is not null && befehl.CanExecute(CommandParameter))
        {
            befehl.Execute(CommandParameter);
        }
    }

    protected void SetzeGedrueckt(bool gedrueckt)
    {
        var war = IsPressed;
        SetValue(IsPressedPropertyKey, gedrueckt);
        // OnIsPressedChanged fires only on a real transition, not on repeated sets of the same
        // value.
        if (IsPressed != war)
        {
            OnIsPressedChanged(IsPressed);
        }
    }

    protected virtual void OnIsPressedChanged(bool gedrueckt) { }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Only the left button starts a press, and not while another pointer already owns one.
        if (e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null)
        {
            return;
        }

        // The event is marked handled before capturing, so it is consumed even if the capture
        // fails and no press starts.
        e.Handled = true;
        if (!CapturePointer(e.ZeigerId))
        {
            return;
        }

        _zeiger = e.ZeigerId;
        SetzeGedrueckt(true);
        if (ClickMode == ClickMode.Press)
        {
            Klicke();
        }
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
        {
            return;
        }

        // While dragging, IsPressed follows whether the pointer is inside the click area.
        SetzeGedrueckt(Enthaelt(e));
        e.Handled = true;
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }

        e.Handled = true;
        // Decided before the state is cleared. A release outside the area, or after IsPressed
        // dropped, does not click.
        var ausloesen = IsPressed && ClickMode == ClickMode.Release && Enthaelt(e);
        _zeiger = null;
        SetzeGedrueckt(false);
        // _zeiger is already null here, so a capture-lost notification for this pointer is ignored
        // by FangVerloren.
        ReleasePointerCapture(e.ZeigerId);
        if (ausloesen)
        {
            Klicke();
        }
    }

    private void FangVerloren(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
        {
            return;
        }

        _zeiger = null;
        // A held space key keeps the button pressed even though the pointer was lost.
        if (!_leertaste)
        {
            SetzeGedrueckt(false);
        }
    }

    private void TasteRunter(KeyEventArgs e)
    {
        // Only keys aimed at this button and not yet handled are used.
        if (e.Handled || e.Source != this)
        {
            return;
        }

        if (e.Key == Key.Space && e.Modifikatoren == ModifierKeys.None)
        {
            e.Handled = true;
            // Auto-repeat is swallowed, so holding space in Press mode clicks once.
            if (e.Wiederholung)
            {
                return;
            }

            _leertaste = true;
            SetzeGedrueckt(true);
            if (ClickMode == ClickMode.Press)
            {
                Klicke();
            }
        }
        else if (e.Key == Key.Enter && e.Modifikatoren == ModifierKeys.None)
        {
            // Enter clicks at once in every ClickMode, without going through the pressed state.
            e.Handled = true;
            Klicke();
        }
    }

    private void TasteHoch(KeyEventArgs e)
    {
        // A key-up only counts if the space press started on this button.
        if (e.Key != Key.Space || !_leertaste)
        {
            return;
        }

        e.Handled = true;
        _leertaste = false;
        // In Release mode a click needs IsPressed still true. A cancel through Abbrechen clears it
        // first, so no click follows.
        var ausloesen = IsPressed && ClickMode == ClickMode.Release;
        // If a pointer still holds the press, it keeps the button pressed.
        if (_zeiger is null)
        {
            SetzeGedrueckt(false);
        }

        if (ausloesen)
        {
            Klicke();
        }
    }

    /// <summary>
    /// Ends both pointer and keyboard presses and releases any capture without clicking.
    /// </summary>
    private void Abbrechen()
    {
        _leertaste = false;
        if (_zeiger is { } z)
        {
            ReleasePointerCapture(z);
        }

        _zeiger = null;
        SetzeGedrueckt(false);
    }

    private void Klicke()
    {
        // Every click path, including automation, goes through this IsEnabled check.
        if (IsEnabled)
        {
            OnClick();
        }
    }

    private bool Enthaelt(PointerEventArgs e) => ImKlickbereich(e.PositionIn(this), e.ZeigerArt);

    /// <summary>
    /// Subclasses can narrow the click area per pointer kind; by default it is the whole bounds.
    /// </summary>
    private protected virtual bool ImKlickbereich(Point lokal, ZeigerArt art) => new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal);

    private void CommandGewechselt(ICommand? alt, ICommand? neu)
    {
        // The old observer is detached first, so the old command no longer updates this button.
        _beobachter?.Loese();
        _beobachter = neu is null ? null : new BefehlsBeobachter(this, neu);
        PruefeCommand();
    }

    private void PruefeCommand()
    {
        // No command means allowed. Otherwise CanExecute is asked with the current parameter.
        var erlaubt = Command is not { } befehl || befehl.CanExecute(CommandParameter);
        // AktualisiereIsEnabled runs only when the answer actually changes.
        if (erlaubt == _befehlErlaubt)
        {
            return;
        }

        _befehlErlaubt = erlaubt;
        AktualisiereIsEnabled();
    }

    /// <summary>
    /// Beobachtet <see cref="ICommand.CanExecuteChanged"/>, ohne eine starke Verbindung zum Element zu halten —
    /// ein stark gehaltener <see cref="EventHandler"/> wäre dauerhaft an den (ggf. app-lebenslangen)
    /// Befehl geheftet und hielte das entfernte Element am Leben. Der Beobachter verweist deshalb
    /// nur schwach auf das Element; ist es bereits eingesammelt, meldet er sich vom Befehl ab.
    /// </summary>
    private sealed class BefehlsBeobachter
    {
        private readonly WeakReference<ButtonBase> _ziel;
        private readonly ICommand _befehl;

        public BefehlsBeobachter(ButtonBase ziel, ICommand befehl)
        {
            _ziel = new WeakReference<ButtonBase>(ziel);
            _befehl = befehl;
            // The subscription lasts until Loese runs: on a command change, or on the first
            // notification after the button has been collected.
            befehl.CanExecuteChanged += Geaendert;
        }

        public void Loese() => _befehl.CanExecuteChanged -= Geaendert;

        private void Geaendert(object? sender, EventArgs e)
        {
            if (_ziel.TryGetTarget(out var ziel))
            {
                ziel.PruefeCommand();
            }
            else
            {
                Loese(); // das Element ist entfernt: der Beobachter trennt sich selbst
            }
        }
    }

}

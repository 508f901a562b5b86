using System;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Schaltfläche, deren Klick eine Adresse öffnet.
/// </summary>
/// <remarks>
/// <see cref="Hyperlink"/> ist das Gegenstück als <see cref="Inline"/> in einem <see cref="TextBlock"/>.
/// </remarks>
public class HyperlinkButton : ButtonBase
{
    public static readonly WellavikProperty<Uri?> NavigateUriProperty = WellavikProperty.Register<HyperlinkButton, Uri?>(nameof(NavigateUri), new PropertyMetadata<Uri?>(null));

    public static readonly WellavikProperty<bool> IsVisitedProperty = WellavikProperty.Register<HyperlinkButton, bool>(nameof(IsVisited), new PropertyMetadata<bool>(false));

    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Wellavik.UI.Automation.Peers.HyperlinkButtonAutomationPeer(this);

    /// <summary>
    /// Its own depth counter, using the same limit as Hyperlink.
    /// </summary>
    private int _schachtelung;

    public HyperlinkButton()
    {
        Automation.Rolle = AutomationRolle.Verweis;
    }

    #region Ereignisse

    /// <summary>
    /// Wird beim Klick vor dem Öffnen ausgelöst; <see cref="RequestNavigateEventArgs.Handled"/> unterbindet
    /// das Öffnen.
    /// </summary>
    public event RoutedEventHandler<RequestNavigateEventArgs>? RequestNavigate
    {
        // handledEventsToo is false, so a handler is skipped once an earlier one on the route has
        // set Handled.
        add => AddHandler(Hyperlink.RequestNavigateEvent, value, handledEventsToo: false);
        remove => RemoveHandler(Hyperlink.RequestNavigateEvent, value);
    }
    #endregion

    /// <summary>Die Zieladresse, die beim Klick angefragt und geöffnet wird.</summary>
    public Uri? NavigateUri
    {
        get => GetValue(NavigateUriProperty);
        set => SetValue(NavigateUriProperty, value);
    }

    /// <summary>Wird beim ersten Klick gesetzt.</summary>
    public bool IsVisited
    {
        get => GetValue(IsVisitedProperty);
        set => SetValue(IsVisitedProperty, value);
    }

    /// <summary>Fragt beim Klick die Adresse an, öffnet sie, sendet den Klick und führt den Befehl aus.</summary>
    protected override void OnClick()
    {
        // Guards against handlers that click the button again, the same way Hyperlink.Loese does.
        if (_schachtelung >= Hyperlink.MaxSchachtelung)
        {
            Anwendung.Melde(new InvalidOperationException("Ein Handler löst den HyperlinkButton immer wieder aus (mehr als " + Hyperlink.MaxSchachtelung + " Stufen); das weitere Auslösen entfällt."));
            return;
        }

        _schachtelung++;
        ExceptionDispatchInfo? fehler = null;
        try
        {
            // Set before any handler runs, so it stays true even if opening is cancelled or fails.
            IsVisited = true;
            if (NavigateUri is { } uri)
            {
                var anfrage = new RequestNavigateEventArgs(Hyperlink.RequestNavigateEvent, uri) { Source = this };
                try
                {
                    // Bubbles from the button; Handled set anywhere on the route stops Oeffne.
                    RaiseEvent(anfrage);
                }
                catch (Exception e)
                {
                    Hyperlink.Merke(e, ref fehler);
                }

                Hyperlink.Oeffne(anfrage, ref fehler);
            }

            try
            {
                // Click follows the navigation attempt, even when that attempt threw.
                RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            catch (Exception e)
            {
                Hyperlink.Merke(e, ref fehler);
            }

            try
            {
                object? parameter = CommandParameter;
                // CanExecute and Execute share one try, so a throwing CanExecute skips Execute.
                if (Command is { } befehl && befehl.CanExecute(parameter))
                {
                    befehl.Execute(parameter);
                }
            }
            catch (Exception e)
            {
                Hyperlink.Merke(e, ref fehler);
            }
        }
        finally
        {
            _schachtelung--;
        }

        // The first unhandled exception is rethrown after the counter is restored.
        fehler?.Throw();
    }
}

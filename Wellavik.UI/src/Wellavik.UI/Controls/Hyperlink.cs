using System;
using System.Runtime.ExceptionServices;
using System.Windows.Input;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein anklickbarer Textabschnitt, der eine Adresse öffnet.
/// </summary>
/// <remarks>
/// Adressen öffnen sich nur mit <c>http</c>, <c>https</c> oder <c>mailto</c>, und nur, wenn das Ereignis
/// <see cref="RequestNavigate"/> nicht behandelt wurde.
/// </remarks>
[ContentProperty(nameof(Inlines))]
public class Hyperlink : Span
{
    /// <summary>
    /// Nach so vielen verschachtelten Auslösungen wird abgebrochen, damit ein Handler, der den Verweis wieder
    /// auslöst, keinen Überlauf des Stapelspeichers verursacht.
    /// </summary>
    public const int MaxSchachtelung = 16;

    #region Eigenschaften

    /// <summary>
    /// Every change here is passed to the containing TextBlock, if there is one, through Aenderung.
    /// </summary>
    public static readonly WellavikProperty<Uri> NavigateUriProperty = WellavikProperty.Register<Hyperlink, Uri>(nameof(NavigateUri), new PropertyMetadata<Uri>(null)
    {
        Geaendert = (o, _, _) => ((Hyperlink)o).Aenderung()
    });

    /// <summary>
    /// Swapping the command moves the CanExecuteChanged subscription to the new command and
    /// rechecks whether the link can fire.
    /// </summary>
    public static readonly WellavikProperty<ICommand> CommandProperty = WellavikProperty.Register<Hyperlink, ICommand>(nameof(Command), new PropertyMetadata<ICommand>(null)
    {
        Geaendert = (o, _, neu) => ((Hyperlink)o).CommandGewechselt(neu)
    });

    /// <summary>
    /// The parameter feeds CanExecute, so a new parameter rechecks whether the link can fire.
    /// </summary>
    public static readonly WellavikProperty<object?> CommandParameterProperty = WellavikProperty.Register<Hyperlink, object?>(nameof(CommandParameter), new PropertyMetadata<object?>(null)
    {
        Geaendert = (o, _, _) => ((Hyperlink)o).PruefeCommand()
    });

    public static readonly WellavikProperty<bool> IsEnabledProperty = WellavikProperty.Register<Hyperlink, bool>(nameof(IsEnabled), new PropertyMetadata<bool>(true)
    {
        Geaendert = (o, _, _) => ((Hyperlink)o).Aenderung()
    });

    public static readonly WellavikProperty<object?> ToolTipProperty = WellavikProperty.Register<Hyperlink, object?>(nameof(ToolTip), new PropertyMetadata<object?>(null)
    {
        Geaendert = (o, _, _) => ((Hyperlink)o).Aenderung()
    });
    #endregion

    #region Ereignisse

    /// <summary>
    /// Public because HyperlinkButton raises this same routed event.
    /// </summary>
    public static readonly RoutedEvent<RequestNavigateEventArgs> RequestNavigateEvent = EventManager.Register<RequestNavigateEventArgs>(nameof(RequestNavigate), RoutingStrategy.Bubble, typeof(Hyperlink));

    private static readonly RoutedEvent<RoutedEventArgs> ClickEreignis = EventManager.Register<RoutedEventArgs>(nameof(Click), RoutingStrategy.Bubble, typeof(Hyperlink));

    /// <summary>Wird beim Auslösen des Verweises gesendet, nach <see cref="RequestNavigate"/>.</summary>
    public event EventHandler<RoutedEventArgs>? Click;

    /// <summary>
    /// Wird beim Auslösen vor dem Öffnen der Adresse gesendet; mit <c>Handled = true</c> unterbleibt das Öffnen.
    /// </summary>
    public event EventHandler<RequestNavigateEventArgs>? RequestNavigate;

    #endregion

    /// <summary>
    /// Number of Loese calls currently on the stack. Loese raises it before its work and lowers it
    /// in finally.
    /// </summary>
    private int _schachtelung;
    private BefehlsBeobachter? _beobachter;
    internal bool Ueber;
    internal bool Gedrueckt;
    private bool _besucht;
    /// <summary>
    /// Starts true, so the link is active until a command's CanExecute says otherwise.
    /// </summary>
    private bool _befehlErlaubt = true;

    public Hyperlink()
    {
    }

    public Hyperlink(Inline inline)
    {
        ArgumentNullException.ThrowIfNull(inline);

        Inlines.Add(inline);
    }

    #region Strukturebene

    public Uri? NavigateUri
    {
        get => GetValue(NavigateUriProperty);
        set => SetValue(NavigateUriProperty, value);
    }

    /// <summary>Der Befehl, der beim Auslösen ausgeführt wird.</summary>
    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>Schaltet den Verweis aus, ohne ihn aus seinem Text zu nehmen.</summary>
    public bool IsEnabled
    {
        get => GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }

    public object? ToolTip
    {
        get => GetValue(ToolTipProperty);
        set => SetValue(ToolTipProperty, value);
    }

    /// <summary>Der Verweis kann laut <see cref="IsEnabled"/> und der Auslösbarkeit des <see cref="Command"/> ausgelöst werden.</summary>
    internal bool Wirksam => IsEnabled && _befehlErlaubt;

    internal bool Besucht
    {
        get => _besucht;
        set
        {
            // Reports to the TextBlock only on a real change.
            if (_besucht == value)
            {
                return;
            }

            _besucht = value;
            Aenderung();
        }
    }

    #endregion

    #region Darstellung

    private LinkBehavior? _unterstreichung;

    internal Brush? FarbeRuhe;
    internal Brush? FarbeGedrueckt;
    internal Brush? FarbeBesucht;
    internal Brush? FarbeAus;

    internal LinkBehavior? Unterstreichung => _unterstreichung;

    internal void SetzeDarstellung(Brush? ruhe, Brush? gedrueckt, Brush? besucht, Brush? aus, LinkBehavior? unterstreichung)
    {
        FarbeRuhe = ruhe;
        FarbeGedrueckt = gedrueckt;
        FarbeBesucht = besucht;
        FarbeAus = aus;
        _unterstreichung = unterstreichung;
        Aenderung();
    }
    #endregion

    #region Auslösen

    /// <summary>
    /// Löst den Verweis aus: fragt die <see cref="NavigateUri"/> an und öffnet sie, sendet <see cref="Click"/> und führt
    /// den <see cref="Command"/> aus.
    /// </summary>
    internal void Loese()
    {
        // A disabled link or a refused command raises no events at all.
        if (!Wirksam)
        {
            return;
        }

        // A handler that fires the link again nests one level deeper each time; at 16 the call is
        // reported and dropped instead of recursing.
        if (_schachtelung >= MaxSchachtelung)
        {
            Anwendung.Melde(new InvalidOperationException("Ein Handler löst den Hyperlink immer wieder aus (mehr als " + MaxSchachtelung + " Stufen); das weitere Auslösen entfällt."));
            return;
        }

        _schachtelung++;
        // Keeps only the first unhandled exception. Later handlers and steps still run, and it is
        // rethrown at the end.
        ExceptionDispatchInfo? fehler = null;
        try
        {
            // Read once, so every step of this call uses the same TextBlock.
            TextBlock? textBlock = TextBlock;

            if (NavigateUri is { } uri)
            {
                Navigiere(uri, textBlock, ref fehler);
            }

            var neu = new RoutedEventArgs(ClickEreignis) { Source = this };
            // Handlers are called one by one, so a throwing handler does not stop the ones after
            // it.
            foreach (EventHandler<RoutedEventArgs>? handler in Click?.GetInvocationList() ?? [])
            {
                try
                {
                    handler(this, neu);
                }
                catch (Exception e)
                {
                    Merke(e, ref fehler);
                }
            }

            if (Command is { } befehl)
            {
                object? parameter = CommandParameter;
                try
                {
                    // Asked again with the current parameter. A false result skips Execute without
                    // any report.
                    if (befehl.CanExecute(parameter))
                    {
                        befehl.Execute(parameter);
                    }
                }
                catch (Exception e)
                {
                    Merke(e, ref fehler);
                }
            }
        }
        finally
        {
            _schachtelung--;
        }

        // Rethrown only after the depth is restored, keeping the original stack trace.
        fehler?.Throw();
    }

    private void Navigiere(Uri uri, TextBlock? textBlock, ref ExceptionDispatchInfo? fehler)
    {
        // One args object serves both the direct handlers and the routed raise, so Handled set by
        // either one stops the opening.
        var anfrage = new RequestNavigateEventArgs(RequestNavigateEvent, uri) { Source = this };
        foreach (EventHandler<RequestNavigateEventArgs>? handler in RequestNavigate?.GetInvocationList() ?? [])
        {
            try
            {
                handler(this, anfrage);
            }
            catch (Exception e)
            {
                Merke(e, ref fehler);
            }
        }

        // Without a TextBlock only the direct handlers see the request.
        if (textBlock is not null)
        {
            try
            {
                textBlock.RaiseEvent(anfrage);
            }
            catch (Exception e)
            {
                Merke(e, ref fehler);
            }
        }

        // Runs even if handlers threw; only Handled or the scheme can stop it.
        Oeffne(anfrage, ref fehler);
    }

    /// <summary>Meldet eine abgefangene Ausnahme an die Anwendung und merkt sich die erste, die dort nicht behandelt wurde.</summary>
    internal static void Merke(Exception e, ref ExceptionDispatchInfo? fehler)
    {
        // A false result means the application did not handle it; ??= keeps only the first such
        // exception.
        if (!Anwendung.MeldeAusnahme(e))
        {
            fehler ??= ExceptionDispatchInfo.Capture(e);
        }
    }

    /// <summary>Öffnet die angefragte Adresse über <see cref="Anwendung.VerweisOeffner"/>, wenn die Anfrage nicht behandelt wurde und das Schema erlaubt ist.</summary>
    internal static void Oeffne(RequestNavigateEventArgs args, ref ExceptionDispatchInfo? fehler)
    {
        // Relative addresses and other schemes never reach VerweisOeffner, even when unhandled.
        if (args.Handled || !ErlaubtesSchema(args.Uri))
        {
            return;
        }

        try
        {
            // With no VerweisOeffner set, nothing opens and no error is raised.
            Anwendung.VerweisOeffner?.Invoke(args.Uri);
        }
        catch (Exception e)
        {
            Merke(e, ref fehler);
        }
    }

    /// <summary>Die Adresse zur Anzeige; enthält sie eine Benutzerinformation, wird der Host vorangestellt.</summary>
    internal static string Zieladresse(Uri uri)
    {
        // uri must be absolute, because AbsoluteUri throws for a relative one.
        string text = uri.AbsoluteUri;
        try
        {
            // An internationalized DNS host is shown in its IdnHost (ASCII) form.
            if (uri.HostNameType == UriHostNameType.Dns && !string.Equals(uri.IdnHost, uri.Host, StringComparison.Ordinal))
            {
                text = new UriBuilder(uri) { Host = uri.IdnHost }.Uri.AbsoluteUri;
            }
        }
        catch (UriFormatException)
        {
            // Dann bleibt die ursprüngliche Adresse.
        }

        return uri.UserInfo.Length > 0 && uri.HostNameType is not UriHostNameType.Basic
            ? "Host " + uri.IdnHost + ": " + text
            : text;
    }

    /// <summary>Erlaubt sind nur absolute Adressen mit <c>http</c>, <c>https</c> oder <c>mailto</c>.</summary>
    internal static bool ErlaubtesSchema(Uri uri)
        => uri.IsAbsoluteUri
        && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase));
    #endregion

    #region Intern

    private void Aenderung() => TextBlock?.VerweisGeaendert(this);

    private void CommandGewechselt(ICommand? neu)
    {
        // The old command is unsubscribed first, so it can no longer trigger rechecks.
        _beobachter?.Loese();
        _beobachter = neu is null ? null : new BefehlsBeobachter(this, neu);
        PruefeCommand();
    }

    /// <summary>Übernimmt die Auslösbarkeit des <see cref="Command"/>.</summary>
    private void PruefeCommand()
    {
        bool erlaubt = true;
        try
        {
            // No command means allowed.
            erlaubt = Command is not { } command || command.CanExecute(CommandParameter);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            erlaubt = false;
        }

        if (erlaubt == _befehlErlaubt)
        {
            return;
        }

        _befehlErlaubt = erlaubt;
        Aenderung();
    }

    /// <summary>Beobachtet <see cref="ICommand.CanExecuteChanged"/>, ohne den Verweis am Leben zu halten.</summary>
    private sealed class BefehlsBeobachter
    {
        /// <summary>
        /// The command holds this observer through its event, but the observer holds the link only
        /// weakly, so the command does not keep the link alive.
        /// </summary>
        private readonly WeakReference<Hyperlink> _ziel;
        private readonly ICommand _befehl;

        public BefehlsBeobachter(Hyperlink ziel, ICommand befehl)
        {
            _ziel = new WeakReference<Hyperlink>(ziel);
            _befehl = befehl;
            befehl.CanExecuteChanged += Geaendert;
        }

        public void Loese() => _befehl.CanExecuteChanged -= Geaendert;

        private void Geaendert(object? sender, EventArgs e)
        {
            if (_ziel.TryGetTarget(out Hyperlink? ziel))
            {
                ziel.PruefeCommand();
            }
            else
            {
                // Once the link is collected, the next notification removes the subscription.
                Loese();
            }
        }
    }
    #endregion
}

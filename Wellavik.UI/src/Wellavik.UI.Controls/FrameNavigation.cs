namespace Wellavik.UI.Controls;

/// <summary>
/// Arbeitsdaten einer Navigation für <see cref="Page"/> und <see cref="Frame"/>.
/// </summary>
public sealed class NavigationEventArgs : EventArgs
{
    /// <summary>Neue Arbeitsdaten.</summary>
    public NavigationEventArgs(object? content, object? parameter, NavigationMode mode)
    {
        Content = content;
        Parameter = parameter;
        NavigationMode = mode;
    }

    /// <summary>Der Inhalt der Seite (die Seite selbst für <see cref="Page"/>-Seiten).</summary>
    public object? Content { get; }

    /// <summary>Der Parameter des Aufrufs; <see langword="null"/>, wenn keiner gegeben war.</summary>
    public object? Parameter { get; }

    /// <summary>Art des Wechsels: neu, zurück, vorwärts oder aktualisieren.</summary>
    public NavigationMode NavigationMode { get; }
}

/// <summary>
/// Arbeitsdaten vor dem Seitenwechsel — wer den Wechsel verweigern will,
/// setzt <see cref="Cancel"/> auf <see langword="true"/>.
/// </summary>
public sealed class NavigatingCancelEventArgs : EventArgs
{
    /// <summary>Neue Arbeitsdaten.</summary>
    public NavigatingCancelEventArgs(object? parameter, NavigationMode mode)
    {
        Parameter = parameter;
        NavigationMode = mode;
    }

    /// <summary>Der Parameter des Aufrufs; <see langword="null"/>, wenn keiner gegeben war.</summary>
    public object? Parameter { get; }

    /// <summary>Art des Wechsels: neu, zurück, vorwärts oder aktualisieren.</summary>
    public NavigationMode NavigationMode { get; }

    /// <summary><see langword="true"/> verweigert den Wechsel; die Route ist dann unangetastet.</summary>
    public bool Cancel { get; set; }
}

/// <summary>
/// Arbeitsdaten bei einem Navigationsausfall — wird <see cref="Handled"/>
/// nicht gesetzt und meldet die Anwendung die Ausnahme nicht, wirft der
/// <see cref="Frame"/> sie weiter.
/// </summary>
public sealed class NavigationFailedEventArgs : EventArgs
{
    /// <summary>Neue Arbeitsdaten.</summary>
    public NavigationFailedEventArgs(Exception exception)
    {
        Exception = exception;
    }

    /// <summary>Die Ausnahme von der Seitenfabrik.</summary>
    public Exception Exception { get; }

    /// <summary>
    /// <see langword="true"/> markiert den Ausfall als behandelt: der <see cref="Frame"/>
    /// antwortet mit <see langword="false"/> statt zu werfen.
    /// </summary>
    public bool Handled { get; set; }
}

/// <summary>
/// Ein Eintrag im Navigationsverlauf: Seitenfabrik, Parameter und
/// festgehaltener Inhalt.
/// </summary>
public sealed class PageStackEntry
{
    internal PageStackEntry(Func<object>? fabrik, object? parameter, object? inhalt)
    {
        Fabrik = fabrik;
        Parameter = parameter;
        Inhalt = inhalt;
    }

    /// <summary>Die Seitenfabrik; <see langword="null"/> bei einem Direktinhalt.</summary>
    internal Func<object>? Fabrik { get; }

    /// <summary>Der Parameter des Aufrufs; <see langword="null"/>, wenn keiner gegeben war.</summary>
    public object? Parameter { get; }

    /// <summary>
    /// Der festgehaltene Inhalt: bei einem Direktinhalt stets gesetzt, bei einer
    /// Seitenfabrik nur, wenn die Seite per <see cref="Page.NavigationCacheMode"/>
    /// gehalten wird.
    /// </summary>
    public object? Inhalt { get; internal set; }
}

/// <summary>
/// Die Seite eines <see cref="Frame"/>: erhält Parameter und Lebensdauer-Aufrufe
/// und wird vom Seitenstapel gehalten.
/// </summary>
public class Page : UserControl
{
    /// <summary>Überschrift der Seite.</summary>
    public static readonly WellavikProperty<string> TitleProperty =
        WellavikProperty.Register<Page, string>(
            nameof(Title), new PropertyMetadata<string>(string.Empty) { Geaendert = (o, _, neu) => ((Page)o).Automation.Name = neu });

    /// <summary>Caching: lebendig oder pro Aufruf neu.</summary>
    public static readonly WellavikProperty<NavigationCacheMode> NavigationCacheModeProperty =
        WellavikProperty.Register<Page, NavigationCacheMode>(
            nameof(NavigationCacheMode),
            new PropertyMetadata<NavigationCacheMode>(NavigationCacheMode.Disabled) { Validierung = m => m is >= NavigationCacheMode.Disabled and <= NavigationCacheMode.Enabled });

    /// <summary>Neue Seite mit der Automatisierungsrolle Gruppe.</summary>
    public Page()
    {
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Gruppe;
    }

    /// <summary>Überschrift der Seite.</summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value ?? string.Empty);
    }

    /// <summary>Caching: lebendig oder pro Aufruf neu.</summary>
    public NavigationCacheMode NavigationCacheMode
    {
        get => GetValue(NavigationCacheModeProperty);
        set => SetValue(NavigationCacheModeProperty, value);
    }

    /// <summary>Der Frame, der die Seite gerade hält — sonst <see langword="null"/>.</summary>
    public Frame? Frame { get; internal set; }

    /// <summary>Wird nach dem Aufziehen aufgerufen, wenn diese Seite angesprungen wird.</summary>
    protected virtual void OnNavigatedTo(NavigationEventArgs e)
    {
    }

    /// <summary>Wird vor dem Abbau aufgerufen, wenn diese Seite verlassen wird.</summary>
    protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
    }

    internal void MeldeNavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);

    internal void MeldeNavigatingFrom(NavigatingCancelEventArgs e) => OnNavigatingFrom(e);

    internal void MeldeNavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);

    /// <summary>Wird nach dem Abbau aufgerufen, wenn diese Seite verlassen wird.</summary>
    protected virtual void OnNavigatedFrom(NavigationEventArgs e)
    {
    }
}

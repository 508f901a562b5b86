using Wellavik.UI.Automation;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten eines bevorstehenden WebView-Gangs, der noch abgebrochen werden kann.
/// </summary>
public sealed class WebViewNavigatingEventArgs : System.EventArgs
{
    /// <summary>Das Ziel.</summary>
    public System.Uri Uri { get; }

    /// <summary>Der Gang wird abgebrochen.</summary>
    public bool Cancel { get; set; }

    /// <param name="uri">Das Ziel.</param>
    public WebViewNavigatingEventArgs(System.Uri uri) { Uri = uri; }
}

/// <summary>
/// Die Daten eines beendeten WebView-Gangs.
/// Read-Only.
/// </summary>
public sealed class WebViewNavigationCompletedEventArgs : System.EventArgs
{
    /// <summary>Das Ziel.</summary>
    public System.Uri Uri { get; }

    /// <summary>Der Gang ist gelungen.</summary>
    public bool IsSuccess { get; }

    /// <param name="uri">Das Ziel.</param>
    /// <param name="isSuccess">Der Gang ist gelungen.</param>
    public WebViewNavigationCompletedEventArgs(System.Uri uri, bool isSuccess) { Uri = uri; IsSuccess = isSuccess; }
}

/// <summary>
/// Die Web-Ansicht.
/// </summary>
/// <remarks>
/// <para>
/// Das Ziel steht in der Eigenschaft <see cref="Source"/>; ein mit <see cref="NavigateToString"/> gesetzter HTML-Text,
/// der vor der Anbindung der Systemansicht kommt, wird aufbewahrt und danach gezeigt.
/// </para>
/// <para>
/// <see cref="AllowedSchemes"/> sagt, zu welchen Schemas die Web-Ansicht gehen darf; Gänge zu anderen werden abgebrochen.
/// </para>
/// </remarks>
public class WebView : NativeControlHost
{
    /// <summary>Die Abhängigkeitseigenschaft der <see cref="Source"/>.</summary>
    public static readonly WellavikProperty<System.Uri?> SourceProperty
        = WellavikProperty.Register<WebView, System.Uri?>(nameof(Source), new PropertyMetadata<System.Uri?>(null) { Geaendert = (o, _, neu) => ((WebView)o).QuelleGesetzt(neu) });

    /// <summary>Die angebundene Systemansicht.</summary>
    private IWebAnsicht? _web;

    /// <summary>Der noch nicht gezeigte HTML-Text – einer, der vor der Anbindung gesetzt wurde.</summary>
    private string? _wartendesHtml;

    /// <summary>Der Stand wird hier nachgeführt, nicht als neuer Gang unter der eigenen Hand.</summary>
    private bool _intern;

    /// <summary>Die Schemas, zu denen die Web-Ansicht gehen darf; andere – zum Beispiel <c>file</c> – werden abgebrochen.</summary>
    public System.Collections.Generic.ISet<string> AllowedSchemes { get; } = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "http", "https", "about", "data" };

    /// <summary>Der Konstruktor.</summary>
    public WebView()
    {
        EigeneRichtung();
        // Accessibility tools see a group, whose Name is later taken from the document title in
        // BeiGeladen.
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <inheritdoc/>
    protected override Systemansichtsart Art => Systemansichtsart.Web;

    /// <inheritdoc/>
    protected override string? Platzhaltertext => "WebView";

    /// <summary>Die Adresse, zu der die Web-Ansicht geht. <see langword="null"/> heißt: noch kein Ziel.</summary>
    public System.Uri? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>Ob die Web-Ansicht zurückgehen kann.</summary>
    public bool CanGoBack => _web?.KannZurueck ?? false;

    /// <summary>Ob die Web-Ansicht vorwärtsgehen kann.</summary>
    public bool CanGoForward => _web?.KannVor ?? false;

    /// <summary>Der Titel des angezeigten Dokuments.</summary>
    public string? DocumentTitle => _web?.Titel;

    /// <summary>Tritt auf, bevor die Web-Ansicht einen Gang beginnt, der noch abgebrochen werden kann.</summary>
    public event System.EventHandler<WebViewNavigatingEventArgs>? Navigating;

    /// <summary>Tritt auf, nachdem ein Gang beendet ist oder abbricht.</summary>
    public event System.EventHandler<WebViewNavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>Tritt auf, wenn die Web-Ansicht eine Nachricht der Seite empfängt.</summary>
    public event System.EventHandler<string>? WebMessageReceived;

    /// <summary>
    /// Zeigt den HTML-Text in der Web-Ansicht; vor der Anbindung wird er aufbewahrt.
    /// </summary>
    /// <param name="html">Der HTML-Text.</param>
    public void NavigateToString(string html)
    {
        System.ArgumentNullException.ThrowIfNull(html);
        // Once attached, the HTML goes straight to the view. Before that only the latest text is
        // kept, so a second call replaces the first.
        if (_web is { } w)
        {
            w.ZeigeHtml(html);
            return;
        }
        _wartendesHtml = html;
    }

    /// <summary>Geht einen Schritt zurück.</summary>
    public void GoBack() => _web?.Zurueck();

    /// <summary>Geht einen Schritt vorwärts.</summary>
    public void GoForward() => _web?.Vor();

    /// <summary>Lädt die Seite neu.</summary>
    public void Reload() => _web?.Neuladen();

    /// <summary>Hält das Laden an.</summary>
    public void Stop() => _web?.Stopp();

    /// <summary>
    /// Führt ein Skript in der Seite aus.
    /// </summary>
    /// <param name="script">Der JavaScript-Code.</param>
    /// <returns>Den JSON-Text des Ergebnisses, oder <see langword="null"/> vor der Anbindung.</returns>
    public System.Threading.Tasks.Task<string?> ExecuteScriptAsync(string script)
    {
        System.ArgumentNullException.ThrowIfNull(script);
        // Before attachment no script runs, and the task completes at once with null. Callers must
        // handle null as well as JSON.
        return _web?.FuehreSkriptAus(script) ?? System.Threading.Tasks.Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Schickt <paramref name="message"/> an die Seite;
    /// <paramref name="message"/> ist der Nachrichteninhalt.
    /// </summary>
    public void PostWebMessage(string message)
    {
        System.ArgumentNullException.ThrowIfNull(message);
        // Before attachment the message is dropped, not kept back like HTML.
        _web?.SendeNachricht(message);
    }

    /// <summary>Geht zur neu gesetzten <see cref="Source"/>, sofern sie nicht intern nachgeführt wurde; ein wartender HTML-Text verfällt.</summary>
    private void QuelleGesetzt(System.Uri? neu)
    {
        // _intern is set while BeiGeladen copies the reached address into Source. Without this
        // check that write would start a new navigation to the page just loaded. A null Source
        // navigates nowhere and keeps pending HTML.
        if (_intern || neu is null)
        {
            return;
        }
        // An explicitly set Source overrides HTML kept from before attachment, so Verbunden
        // navigates to the address instead.
        _wartendesHtml = null;
        _web?.Navigiere(neu);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Ein vor der Anbindung gesetzter HTML-Text wird jetzt gezeigt; sonst geht die Ansicht zu einer vorher gesetzten <see cref="Source"/>.
    /// </remarks>
    protected override void Verbunden(ISystemansicht ansicht)
    {
        // A view that is not a web view is ignored and _web stays null, so every call keeps its
        // before-attachment behaviour.
        if (ansicht is not IWebAnsicht w)
        {
            return;
        }
        _web = w;
        w.Navigiert += BeiNavigation;
        w.Geladen += BeiGeladen;
        w.NachrichtEmpfangen += BeiNachricht;
        // Pending HTML takes precedence over Source here. It is consumed once, so a later
        // attachment goes to Source.
        if (_wartendesHtml is { } html)
        {
            _wartendesHtml = null;
            w.ZeigeHtml(html);
        } else if (Source is { } s)
        {
            w.Navigiere(s);
        }
    }

    /// <inheritdoc/>
    protected override void Getrennt(ISystemansicht ansicht)
    {
        // Unsubscribing stops a detached view from raising events into this control. Afterwards
        // every call falls back to its before-attachment behaviour.
        if (_web is null)
        {
            return;
        }
        _web.Navigiert -= BeiNavigation;
        _web.Geladen -= BeiGeladen;
        _web.NachrichtEmpfangen -= BeiNachricht;
        _web = null;
    }

    /// <summary>Ein Gang beginnt: Steht das Schema nicht in <see cref="AllowedSchemes"/>, wird er abgebrochen.</summary>
    private void BeiNavigation(WebNavigationArgs e)
    {
        // The scheme check runs before Navigating, so handlers never see a scheme outside
        // AllowedSchemes and cannot allow one. Scheme names are compared ignoring case.
        if (!AllowedSchemes.Contains(e.Ziel.Scheme))
        {
            e.Cancel = true;
            return;
        }
        WebViewNavigatingEventArgs ea = new WebViewNavigatingEventArgs(e.Ziel);
        Navigating?.Invoke(this, ea);
        // A handler can only add a cancel. It can never undo one.
        if (ea.Cancel)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Der Gang ist fertig: <see cref="Source"/> folgt der erreichten Adresse; der Name für die Bedienhilfen folgt dem Titel.
    /// </summary>
    private void BeiGeladen(System.Uri? adresse, bool erfolg)
    {
        // Only a non-null address that differs from Source is written back, so NavigationCompleted
        // handlers already see the updated Source.
        if (adresse is not null && adresse != Source)
        {
            _intern = true;
            try
            {
                Source = adresse;
            } finally
            {
                // The flag is reset even if a Source change handler throws. Otherwise every later
                // Source assignment would be ignored.
                _intern = false;
            }
        }
        // An untitled document sets an empty name rather than keeping the previous page's title.
        Automation.Name = DocumentTitle ?? "";
        NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(adresse, erfolg));
    }

    /// <summary>Reicht die Nachricht der Seite als <see cref="WebMessageReceived"/> weiter.</summary>
    private void BeiNachricht(string nachricht) => WebMessageReceived?.Invoke(this, nachricht);
}

using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Anschauung für einen Navigationsverlauf zwischen <see cref="Page"/>-Seiten
/// mit Rückwärts- und Vorwärts-Verlauf und übergehendem Seitenwechsel.
/// </summary>
public class Frame : TransitioningContentControl
{
    /// <summary>Höchstzahl der Einträge je Verlauf; darüber fällt der älteste Eintrag weg.</summary>
    public const int MaxVerlauf = 100;

    private static readonly WellavikPropertyKey<bool> CanGoBackPropertyKey =
        WellavikProperty.RegisterReadOnly<Frame, bool>(nameof(CanGoBack));

    /// <summary>Kann die Route zurück — schreibgeschützt, spiegelt den Verlauf.</summary>
    public static readonly WellavikProperty<bool> CanGoBackProperty = CanGoBackPropertyKey.Property;

    private static readonly WellavikPropertyKey<bool> CanGoForwardPropertyKey =
        WellavikProperty.RegisterReadOnly<Frame, bool>(nameof(CanGoForward));

    /// <summary>Kann die Route vor — schreibgeschützt, spiegelt den Verlauf.</summary>
    public static readonly WellavikProperty<bool> CanGoForwardProperty = CanGoForwardPropertyKey.Property;

    private readonly List<PageStackEntry> _zurueck = [];
    private readonly List<PageStackEntry> _vor = [];
    private PageStackEntry? _aktuell;
    private bool _navigiert;

    static Frame()
    {
        // Der Seitenwechsel läuft als Übergang mit geteilter Achse.
        TransitioningContentControl.UebergangProperty.OverrideMetadata(
            typeof(Frame), UebergangsArt.GeteilteAchse);
        Control.HorizontalContentAlignmentProperty.OverrideMetadata(typeof(Frame), HorizontalAlignment.Stretch);
        Control.VerticalContentAlignmentProperty.OverrideMetadata(typeof(Frame), VerticalAlignment.Stretch);
        // Der Rahmen selbst nimmt keinen Fokus; das Zurück-Ereignis führt
        // einen Schritt zurück, wenn der Verlauf es erlaubt.
        Wellavik.UI.UIElement.FocusableProperty.OverrideMetadata(typeof(Frame), false);
        EventManager.RegisterClassHandler<RoutedEventArgs>(
            typeof(Frame), UIElement.ZurueckEvent, (s, e) =>
            {
                Frame f = (Frame)s;
                if (!e.Handled && f.CanGoBack)
                    e.Handled = f.GoBack();
            });
    }

    /// <summary>Neuer Rahmen ohne Verlauf.</summary>
    public Frame()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <summary>Kann die Route zurück — schreibgeschützt, spiegelt den Verlauf.</summary>
    public bool CanGoBack => GetValue(CanGoBackProperty);

    /// <summary>Kann die Route vor — schreibgeschützt, spiegelt den Verlauf.</summary>
    public bool CanGoForward => GetValue(CanGoForwardProperty);

    /// <summary>Der Rückwärts-Verlauf, älteste zuerst.</summary>
    public IReadOnlyList<PageStackEntry> BackStack => _zurueck;

    /// <summary>Der Vorwärts-Verlauf, unmittelbarster zuletzt.</summary>
    public IReadOnlyList<PageStackEntry> ForwardStack => _vor;

    /// <summary>Navigation beginnt — <see cref="NavigatingCancelEventArgs.Cancel"/> verweigert den Wechsel.</summary>
    public event EventHandler<NavigatingCancelEventArgs>? Navigating;

    /// <summary>Navigation ist abgeschlossen.</summary>
    public event EventHandler<NavigationEventArgs>? Navigated;

    /// <summary>Navigation ist fehlgeschlagen (Fabrik-Ausnahme).</summary>
    public event EventHandler<NavigationFailedEventArgs>? NavigationFailed;

    /// <summary>
    /// Neuer Aufruf mit Fabrik und Parameter: die Fabrik erzeugt die Seite
    /// bei jedem Ansprung neu, sofern die Seite nicht per
    /// <see cref="Page.NavigationCacheMode"/> gehalten wird.
    /// </summary>
    /// <returns><see langword="false"/>, wenn das Verweigern-Vorspiel oder ein Fabrikfehler den Wechsel verhindern.</returns>
    public bool Navigate(Func<Page> fabrik, object? parameter = null)
    {
        ArgumentNullException.ThrowIfNull(fabrik);
        return Gehe(new PageStackEntry(fabrik, parameter, null), NavigationMode.New);
    }

    /// <summary>
    /// Neuer Aufruf einer mit <see langword="new"/> erzeugten Seite
    /// (Fabrik-Sache unter der Haube).
    /// </summary>
    /// <returns><see langword="false"/>, wenn das Verweigern-Vorspiel oder ein Fabrikfehler den Wechsel verhindern.</returns>
    public bool Navigate<TPage>(object? parameter = null) where TPage : Page, new() =>
        Navigate(() => new TPage(), parameter);

    /// <summary>
    /// Neuer Aufruf mit festem Inhalt: der Verlauf hält den Inhalt selbst,
    /// der Rückwärts-Anlauf holt ihn zurück.
    /// </summary>
    /// <returns><see langword="false"/>, wenn das Verweigern-Vorspiel den Wechsel verhindert.</returns>
    public bool Navigate(object inhalt, object? parameter = null)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        return Gehe(new PageStackEntry(null, parameter, inhalt), NavigationMode.New);
    }

    /// <summary>
    /// Ein Schritt zurück. Liefert <see langword="false"/>, wenn der Verlauf
    /// keinen hat oder das Verweigern-Vorspiel den Wechsel verhindert.
    /// </summary>
    public bool GoBack()
    {
        if (_zurueck.Count <= 0)
            return false;
        return Gehe(_zurueck[^1], NavigationMode.Back);
    }

    /// <summary>
    /// Ein Schritt vor. Liefert <see langword="false"/>, wenn der Verlauf
    /// keinen hat oder das Verweigern-Vorspiel den Wechsel verhindert.
    /// </summary>
    public bool GoForward()
    {
        if (_vor.Count <= 0)
            return false;
        return Gehe(_vor[^1], NavigationMode.Forward);
    }

    /// <summary>
    /// Die aktuelle Seite neu aufziehen — ohne Änderung am Verlauf.
    /// </summary>
    /// <returns><see langword="false"/>, wenn das Verweigern-Vorspiel oder ein Fabrikfehler den Wechsel verhindern.</returns>
    public bool Refresh() => _aktuell != null && Gehe(_aktuell, NavigationMode.Refresh);

    /// <summary>Den Rückwärts- und Vorwärts-Verlauf leeren.</summary>
    public void LeereVerlauf()
    {
        PruefeZugriff();
        _zurueck.Clear();
        _vor.Clear();
        Zustand();
    }

    private bool Gehe(PageStackEntry ziel, NavigationMode modus)
    {
        PruefeZugriff();
        if (_navigiert)
            throw new InvalidOperationException("Navigieren aus einem Navigationsereignis heraus ist nicht erlaubt.");
        _navigiert = true;
        try
        {
            NavigatingCancelEventArgs vor = new(ziel.Parameter, modus);
            if (Content is Page alte)
            {
                alte.MeldeNavigatingFrom(vor);
            }
            if (!vor.Cancel)
            {
                Navigating?.Invoke(this, vor);
            }
            if (vor.Cancel)
                return false;

            object? inhalt;
            try
            {
                inhalt = ziel.Inhalt ?? ziel.Fabrik?.Invoke();
            }
            catch (Exception ausnahme)
            {
                NavigationFailedEventArgs e = new(ausnahme);
                NavigationFailed?.Invoke(this, e);
                if (!e.Handled && !Anwendung.MeldeAusnahme(ausnahme))
                    throw;
                return false;
            }
            if (inhalt == null)
                return false;

            // Die Versetzung gilt nur erfolgreich gewechselten Seiten.
            // Neue Fahrt versetzt den eben verlassenen Eintrag in den
            // Rückwärts-Verlauf, der Vorwärts-Verlauf entfällt.
            PageStackEntry? verlassen = _aktuell;
            object? vorher = Content;
            switch (modus)
            {
                case NavigationMode.New:
                    if (verlassen != null)
                        Lege(_zurueck, verlassen, vorher);
                    _vor.Clear();
                    break;
                case NavigationMode.Back:
                    _zurueck.RemoveAt(_zurueck.Count - 1);
                    if (verlassen != null)
                        Lege(_vor, verlassen, vorher);
                    break;
                case NavigationMode.Forward:
                    _vor.RemoveAt(_vor.Count - 1);
                    if (verlassen != null)
                        Lege(_zurueck, verlassen, vorher);
                    break;
            }
            _aktuell = ziel;
            // Seitenfabrik ohne Haltung: kein Ablegen — die nächste Fahrt
            // durch den Eintrag fabriziert die Seite neu (Cache-Sache).
            // Direktinhalt: der Eintrag behält ihn stets.
            if (ziel.Fabrik != null && (inhalt is not Page p || p.NavigationCacheMode == NavigationCacheMode.Disabled))
            {
                ziel.Inhalt = null;
            }
            else
            {
                ziel.Inhalt = inhalt;
            }
            NavigationEventArgs e2 = new(inhalt, ziel.Parameter, modus);
            if (vorher is Page altPage)
            {
                altPage.Frame = null;
                altPage.MeldeNavigatedFrom(e2);
            }
            if (inhalt is Page neuePage)
            {
                neuePage.Frame = this;
            }
            // Die Übergangsbewegung mit Richtung — rückwärts läuft sie umgekehrt.
            IsTransitionReversed = modus == NavigationMode.Back;
            Content = inhalt;
            Zustand();
            if (inhalt is Page angesprungen)
            {
                angesprungen.MeldeNavigatedTo(e2);
            }
            Navigated?.Invoke(this, e2);
            return true;
        }
        finally
        {
            _navigiert = false;
        }
    }

    private static void Lege(List<PageStackEntry> verlauf, PageStackEntry eintrag, object? inhalt)
    {
        eintrag.Inhalt = eintrag.Fabrik != null && (inhalt is not Page p || p.NavigationCacheMode == NavigationCacheMode.Disabled)
            ? null
            : inhalt;
        verlauf.Add(eintrag);
        // Der Verlauf ist begrenzt: über MaxVerlauf hinaus fällt der
        // älteste Eintrag stumm weg.
        if (verlauf.Count > MaxVerlauf)
        {
            verlauf.RemoveAt(0);
        }
    }

    private void Zustand()
    {
        SetValue(CanGoBackPropertyKey, _zurueck.Count > 0);
        SetValue(CanGoForwardPropertyKey, _vor.Count > 0);
    }
}

/// <summary>
/// Arbeitsdaten des Seitenwechsels einer Navigationsansicht — trägt den
/// erreichten Eintrag.
/// </summary>
public sealed class NavigationViewEventArgs : EventArgs
{
    /// <summary>Der eben erreichte <see cref="NavigationViewItem"/>-Eintrag.</summary>
    public NavigationViewItem Item { get; }

    /// <summary>Neue Arbeitsdaten.</summary>
    public NavigationViewEventArgs(NavigationViewItem item)
    {
        Item = item;
    }
}

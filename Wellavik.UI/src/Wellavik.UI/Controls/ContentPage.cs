using System.Collections.ObjectModel;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Die übliche Seite: eine Leiste oben, darunter genau ein Inhalt.</summary>
public class ContentPage : Page
{
    public ContentPage()
    {
        ToolbarItems = [];
        // Any added, removed or replaced toolbar entry makes the owning navigation refresh. A page
        // without a navigation ignores the change.
        ToolbarItems.CollectionChanged += (_, _) => Navigation?.Aktualisiere();
    }

    /// <summary>Einträge der Leiste.</summary>
    public ObservableCollection<ToolbarItem> ToolbarItems { get; }

    /// <summary>Symbol der Seite in der Listenansicht der Navigation.</summary>
    public PathGeometry? Icon { get; set; }

    /// <summary>Navigation, zu der die Seite gehört; ohne Navigation keine.</summary>
    public NavigationPage? Navigation { get; internal set; }

    /// <summary>Wird geworfen, wenn die Seite angezeigt wird.</summary>
    public event EventHandler? Appearing;

    /// <summary>Wird geworfen, wenn die Seite verschwindet.</summary>
    public event EventHandler? Disappearing;

    /// <summary>Der Zurückdrücker — <c>true</c>, wenn die Seite ihn selbst behandelt hat.</summary>
    protected virtual bool OnBackButtonPressed() => false;

    /// <summary>
    /// Lets the navigation reach the protected override. A result of false means the page left the
    /// back press to the navigation.
    /// </summary>
    internal bool FrageZurueck() => OnBackButtonPressed();

    /// <summary>
    /// Raised only by the navigation. Handlers run synchronously on the calling thread.
    /// </summary>
    internal void MeldeErscheinen() => Appearing?.Invoke(this, EventArgs.Empty);

    internal void MeldeVerschwinden() => Disappearing?.Invoke(this, EventArgs.Empty);
}

/// <summary>Was <see cref="NavigationPage.Pushed"/> und <see cref="NavigationPage.Popped"/> melden.</summary>
public sealed class PageNavigationEventArgs(ContentPage page) : EventArgs
{
    /// <summary>Die Seite um die es geht — die neue, oder die entfernte.</summary>
    public ContentPage Page { get; } = page;
}

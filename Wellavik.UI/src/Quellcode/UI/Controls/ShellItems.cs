using System.Collections.ObjectModel;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Was die Teile einer <see cref="Shell"/> gemeinsam haben: Titel und Symbol für Flug|Block und Reiterleisten,
/// die Route für Adressen und die Sichtbarkeit. Eine Änderung baut die Shell neu auf.
/// </summary>
public abstract class BaseShellItem
{
    private string _titel = "";
    private string? _route;
    private PathGeometry? _symbol;
    private bool _sichtbar = true;

    /// <summary>Die Beschriftung.</summary>
    public string Title { get => _titel; set { _titel = value ?? ""; Besitzer?.Neu(); } }

    /// <summary>Das Symbol der Reiterleiste.</summary>
    public PathGeometry? Icon { get => _symbol; set { _symbol = value; Besitzer?.Neu(); } }

    /// <summary>Der Name in einer Adresse von <see cref="Shell.GoToAsync"/>; ohne eigenen der <see cref="Title"/>.</summary>
    public string Route { get => _route ?? _titel; set => _route = value; }

    /// <summary>Ob der Teil in Flug|Block und Reiterleisten erscheint.</summary>
    public bool IsVisible { get => _sichtbar; set { _sichtbar = value; Besitzer?.Neu(); } }

    /// <summary>Die Shell, in der der Teil hängt.</summary>
    internal Shell? Besitzer { get; set; }

    /// <summary>Der gewählte Eintrag der Liste; ohne gültige Wahl der erste sichtbare.</summary>
    private protected static T? Gewaehlt<T>(IList<T> eintraege, T? wahl) where T : BaseShellItem =>
        wahl is not null && eintraege.Contains(wahl) ? wahl : eintraege.FirstOrDefault(e => e.IsVisible);

    /// <summary>Prüft eine neue Wahl gegen die Liste.</summary>
    /// <exception cref="ArgumentException">Der Eintrag gehört nicht zur Liste.</exception>
    private protected static T? Pruefe<T>(IList<T> eintraege, T? wahl) where T : BaseShellItem =>
        wahl is null || eintraege.Contains(wahl) ? wahl : throw new ArgumentException("Der Eintrag gehört nicht zu dieser Liste.", nameof(wahl));
}

/// <summary>Ein Reiter der <see cref="Shell"/>: seine Bereiche stehen in der unteren Reiterleiste.</summary>
[ContentProperty(nameof(Items))]
public class ShellItem : BaseShellItem
{
    private ShellSection? _aktuell;

    public ShellItem() => Items.CollectionChanged += (_, _) => Besitzer?.Neu();

    /// <summary>Die Bereiche des Reiters.</summary>
    public ObservableCollection<ShellSection> Items { get; } = [];

    /// <summary>Der gewählte Bereich; ohne Wahl der erste sichtbare.</summary>
    public ShellSection? CurrentItem { get => Gewaehlt(Items, _aktuell); set { _aktuell = Pruefe(Items, value); Besitzer?.Neu(); } }

    /// <summary>Ob der Reiter im Flug|Block eine Schaltfläche bekommt.</summary>
    public bool InKlappe { get; set; } = true;
}

/// <summary>Ein Bereich eines <see cref="ShellItem"/>: seine Kacheln stehen in der oberen Reiterleiste, die gewählte
/// ist die Wurzel seiner <see cref="Navigation"/>.</summary>
[ContentProperty(nameof(Items))]
public class ShellSection : BaseShellItem
{
    private ShellContent? _aktuell;
    private NavigationPage? _navigation;

    public ShellSection() => Items.CollectionChanged += (_, _) => Besitzer?.Neu();

    /// <summary>Die Kacheln des Bereichs.</summary>
    public ObservableCollection<ShellContent> Items { get; } = [];

    /// <summary>Die gewählte Kachel; ohne Wahl die erste sichtbare.</summary>
    public ShellContent? CurrentItem { get => Gewaehlt(Items, _aktuell); set { _aktuell = Pruefe(Items, value); Besitzer?.Neu(); } }

    /// <summary>Der Seitenstapel des Bereichs, den die Shell als Inhalt zeigt.</summary>
    public NavigationPage Navigation
    {
        get
        {
            if (_navigation is null)
            {
                using (Lizenzwaechter.Innen())
                {
                    _navigation = new NavigationPage();
                }
            }
            return _navigation;
        }
    }
}

/// <summary>Eine Kachel eines <see cref="ShellSection"/>: ihre Seite.</summary>
public class ShellContent : BaseShellItem
{
    /// <summary>Die Seite der Kachel; ohne eigene eine leere mit dem <see cref="BaseShellItem.Title"/>.</summary>
    public ContentPage? Content { get; set; }

    internal ContentPage Seite() => Content ??= new ContentPage { Title = Title };
}

/// <summary>Wird <b>nach</b> einem Blättern gemeldet.</summary>
public sealed class ShellNavigatedEventArgs : EventArgs
{
    public ShellNavigatedEventArgs(string previous, string current)
    {
        Previous = previous;
        Current = current;
    }

    /// <summary>Der Ort vor dem Blättern.</summary>
    public string Previous { get; }

    /// <summary>Der Ort danach.</summary>
    public string Current { get; }
}

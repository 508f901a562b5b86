using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das Geruest einer Anwendung: Reiter, Bereiche und Seiten, mit Flug|Block, Reiterleisten und
/// Adressen-Navigation.
/// </summary>
/// <remarks>
/// Ein Baum aus <see cref="ShellItem"/> (Reiter), <see cref="ShellSection"/> (Bereich im Reiter) und
/// <see cref="ShellContent"/> (Seite). Der aktuelle Bereich zeigt seine <see cref="Navigation"/> als Inhalt.
/// </remarks>
[ContentProperty(nameof(Items))]
public class Shell : Control
{
    /// <summary>
    /// Wie der Flug|Block sich zeigt; siehe <see cref="FlyoutBehavior"/>.
    /// </summary>
    public static readonly WellavikProperty<FlyoutBehavior> FlyoutBehaviorProperty = WellavikProperty.Register<Shell, FlyoutBehavior>(
        nameof(FlyoutBehavior),
        new PropertyMetadata<FlyoutBehavior>(FlyoutBehavior.Flyout)
        {
            Validierung = b => b is FlyoutBehavior.Disabled or FlyoutBehavior.Flyout or FlyoutBehavior.Locked,
            Geaendert = static (o, _, _) => ((Shell)(object)o).Neu()
        });

    public Shell()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        Focusable = false;

        using (Lizenzwaechter.Innen())
        {
            _teiler = new SplitView { OpenPaneLength = 260 };
            _klappe = new StackPanel { Margin = new Thickness(8) };
            _oben = new SelectorBar();
            _unten = new SelectorBar();
            _seite = new Border();

            Items = new ObservableCollection<ShellItem>();
            Items.CollectionChanged += Geaendert;

            _oben.SelectionChanged += (_, _) => Reiter(true);
            _unten.SelectionChanged += (_, _) => Reiter(false);

            DockPanel.SetDock(_oben, Dock.Top);
            DockPanel.SetDock(_unten, Dock.Bottom);

            _teiler.Pane = new ScrollViewer { Content = _klappe };
            _teiler.Content = new DockPanel { Children = { _oben, _unten, _seite } };
            AddVisualChild(_teiler);
        }
    }

    /// <summary>
    /// Die Reiter.
    /// </summary>
    public ObservableCollection<ShellItem> Items { get; }

    /// <summary>
    /// Wie der Flug|Block sich zeigt. <see cref="FlyoutBehavior.Flyout"/> legt ihn ueber den Inhalt und
    /// schliesst ihn nach jeder Blaetterung, <see cref="FlyoutBehavior.Locked"/> zeigt ihn immer neben dem Inhalt.
    /// </summary>
    public FlyoutBehavior FlyoutBehavior
    {
        get => GetValue(FlyoutBehaviorProperty);
        set => SetValue(FlyoutBehaviorProperty, value);
    }

    /// <summary>
    /// Ob der Flug|Block offen ist.
    /// </summary>
    public bool FlyoutIsPresented
    {
        get => _teiler.IsPaneOpen;
        set => _teiler.IsPaneOpen = value;
    }

    /// <summary>
    /// Der an der Reihe stehende Reiter.
    /// </summary>
    /// <exception cref="ArgumentException">Der Eintrag gehoert nicht zu dieser Shell.</exception>
    public ShellItem? CurrentItem
    {
        get => _aktuell;
        set
        {
            if (value != null && !Items.Contains(value))
            {
                throw new ArgumentException("Der Eintrag gehört nicht zu dieser Shell.", nameof(value));
            }

            var alt = Ort;
            _aktuell = value;
            Neu();

            if (FlyoutBehavior == FlyoutBehavior.Flyout)
            {
                _teiler.IsPaneOpen = false;
            }

            Navigated?.Invoke(this, new ShellNavigatedEventArgs(alt, Ort));
        }
    }

    /// <summary>
    /// Die sichtbare Seite des aktuellen Bereichs.
    /// </summary>
    public ContentPage? CurrentPage => _aktuell?.CurrentItem?.Navigation.CurrentPage;

    /// <summary>
    /// Der Ort als Adresse, in <see cref="GoToAsync"/> aufloesbar:
    /// <c>//reiter/bereich/seite</c>, aus den Routen von Reiter, Bereich und <see cref="ShellContent"/>.
    /// </summary>
    public string Ort
    {
        get
        {
            if (_aktuell is { } reiter
                && reiter.CurrentItem is { } bereich
                && bereich.CurrentItem is { } kachel)
            {
                return $"//{reiter.Route}/{bereich.Route}/{kachel.Route}";
            }

            return "";
        }
    }

    /// <summary>
    /// Die Schaltflaechen im Flug|Block: je Reiter eine, die den Reiter anspringt.
    /// </summary>
    public IReadOnlyList<UIElement> FlyoutButtons => [.. _klappe.Children];

    /// <summary>
    /// Die Leiste oben: die Kacheln des aktuellen Bereichs. Nicht sichtbar, solange es nur eine gibt.
    /// </summary>
    public SelectorBar TopTabs => _oben;

    /// <summary>
    /// Die Leiste unten: die Bereiche des aktuellen Reiters. Nicht sichtbar, solange es nur einen gibt.
    /// </summary>
    public SelectorBar BottomTabs => _unten;

    private readonly SplitView _teiler;

    private readonly StackPanel _klappe;

    private readonly SelectorBar _oben;

    private readonly SelectorBar _unten;

    private readonly Border _seite;

    private ShellItem? _aktuell;

    /// <summary>
    /// Gesetzt, solange <see cref="Neu"/> baut; haelt Aenderungen waehrend des Aufbaus davon ab, ihn erneut
    /// anzustossen oder als Blaetterung zu gelten.
    /// </summary>
    private bool _baut;

    /// <summary>
    /// Die laengste Adresse, die <see cref="GoToAsync"/> annimmt.
    /// </summary>
    public const int MaxAdresse = 2048;

    public event EventHandler<ShellNavigatedEventArgs>? Navigated;

    public event EventHandler<ShellNavigatingEventArgs>? Navigating;

    private void Geaendert(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (ShellItem eintrag in Items)
        {
            Haenge(eintrag);
        }

        if (_aktuell == null || !Items.Contains(_aktuell))
        {
            _aktuell = Items.FirstOrDefault(i => i.IsVisible);
        }

        Neu();
    }

    private void Haenge(ShellItem eintrag)
    {
        eintrag.Besitzer = this;
        foreach (var bereich in eintrag.Items)
        {
            bereich.Besitzer = this;
            foreach (var kachel in bereich.Items)
            {
                kachel.Besitzer = this;
            }
        }
    }

    /// <summary>
    /// Baut das Geruest nach dem Zustand neu: Flug|Block, Reiterleisten und die Navigation des aktuellen Bereichs.
    /// </summary>
    internal void Neu()
    {
        if (_baut)
        {
            return;
        }

        _baut = true;
        try
        {
            using (Lizenzwaechter.Innen())
            {
                // Besitzer der Reiter, Kacheln und Seiten — vor dem Aufbau.
                foreach (var eintrag in Items)
                {
                    Haenge(eintrag);
                }

                _teiler.DisplayMode = FlyoutBehavior == FlyoutBehavior.Locked
                    ? SplitViewDisplayMode.Inline
                    : SplitViewDisplayMode.Overlay;
                if (FlyoutBehavior == FlyoutBehavior.Locked)
                {
                    _teiler.IsPaneOpen = true;
                }
                else if (FlyoutBehavior == FlyoutBehavior.Flyout)
                {
                    _teiler.IsPaneOpen = false;
                }

                // Der Flug|Block — nur die sichtbaren Reiter, die in ihn gehoeren.
                _klappe.Children.Clear();
                foreach (var reiter in Items.Where(i => i.InKlappe && i.IsVisible))
                {
                    var ziel = reiter;
                    var knopf = new ToggleButton
                    {
                        Content = ziel.Title,
                        IsChecked = ReferenceEquals(ziel, _aktuell),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left
                    };
                    knopf.Click += (_, _) => CurrentItem = ziel;
                    _klappe.Children.Add(knopf);
                }

                var bereich = _aktuell?.CurrentItem;

                // Die Reiterstreifen.
                Fuelle(_unten, _aktuell?.Items.Where(s => s.IsVisible).Cast<BaseShellItem>().ToList() ?? [], bereich);
                Fuelle(_oben, bereich?.Items.Where(c => c.IsVisible).Cast<BaseShellItem>().ToList() ?? [], bereich?.CurrentItem);

                // Die Navigation des aktuellen Bereichs als Inhalt.
                var kachel = bereich?.CurrentItem;
                if (kachel != null)
                {
                    var seite = kachel.Seite();

                    if (!ReferenceEquals(bereich!.Navigation.RootPage, seite))
                    {
                        bereich.Navigation.SetzeWurzel(seite);
                    }

                    bereich.Navigation.Klappknopf = FlyoutBehavior == FlyoutBehavior.Flyout
                        ? () => { _teiler.IsPaneOpen = !_teiler.IsPaneOpen; }
                        : null;

                    _seite.Child = bereich.Navigation;
                }
                else
                {
                    _seite.Child = null;
                }
            }
        }
        finally
        {
            _baut = false;
        }
    }

    private static void Fuelle(SelectorBar leiste, List<BaseShellItem> teile, BaseShellItem? gewaehlt)
    {
        leiste.Items.Clear();

        // Ein einzelner Eintrag ist keine Wahlmöglichkeit.
        leiste.Visibility = teile.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var teil in teile)
        {
            leiste.Items.Add(new SelectorBarItem { Text = teil.Title, Icon = teil.Icon, IsSelected = ReferenceEquals(teil, gewaehlt) });
        }
    }

    private void Reiter(bool oben)
    {
        if (_baut)
        {
            return;
        }

        var leiste = oben ? _oben : _unten;

        // SelectorBar.SelectedItem liefert ein SelectorBarItem, nicht das BaseShellItem, aus dem es
        // in Fuelle(...) entstand — daher der Index, dieselbe Reihenfolge wie in der Fuellung.
        int index;
        {
            var gewaehlt = leiste.SelectedItem;
            index = gewaehlt != null ? leiste.Items.IndexOf(gewaehlt) : -1;
        }

        if (index < 0)
        {
            return;
        }

        var alt = Ort;
        if (oben)
        {
            var bereich = _aktuell?.CurrentItem;
            if (bereich != null)
            {
                bereich.CurrentItem = bereich.Items.Where(c => c.IsVisible).ElementAt(index);
            }
        }
        else
        {
            var reiter = _aktuell;
            if (reiter != null)
            {
                reiter.CurrentItem = reiter.Items.Where(s => s.IsVisible).ElementAt(index);
            }
        }

        Navigated?.Invoke(this, new ShellNavigatedEventArgs(alt, Ort));
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _teiler.Measure(verfuegbar);
        return _teiler.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _teiler.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    /// <summary>
    /// Blättert zur Adresse.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description><c>//reiter/bereich/kachel</c> — oben: stellt Reiter, Bereich und Kachel um und kehrt
    /// zur Wurzel des Bereichs zurueck; weitere Teile werden als registrierte Routen darauf geschichtet.</description></item>
    /// <item><description><c>teil/teil</c> — innen: jeder Teil wird als registrierte Route auf den aktuellen Bereich
    /// geschichtet, <c>..</c> nimmt eine Seite zurueck.</description></item>
    /// </list>
    /// Eine Abfrage nach <c>?</c> geht an die Zielseite, wenn sie <see cref="IQueryAttributable"/> ist.
    /// </remarks>
    /// <param name="ziel">Die Adresse.</param>
    /// <returns>
    /// Ob das Ziel sich auflöst.
    /// </returns>
    public Task<bool> GoToAsync(string ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);

        if (ziel.Length is 0 or > MaxAdresse)
        {
            return Task.FromResult(false);
        }

        var antwort = new ShellNavigatingEventArgs(Ort, ziel);
        Navigating?.Invoke(this, antwort);
        if (antwort.Cancel)
        {
            return Task.FromResult(false);
        }

        var benutzt = ziel;
        var abfrage = "";
        var frage = ziel.IndexOf('?');
        if (frage >= 0)
        {
            var teil = ziel[..frage];
            abfrage = ziel[(frage + 1)..];
            benutzt = teil;
        }

        var parameter = Parameter(abfrage);
        var alt = Ort;
        ContentPage? seite = null;

        if (benutzt.StartsWith("//", StringComparison.Ordinal))
        {
            var teile = benutzt[2..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            var reiter = Items.FirstOrDefault(i => Gleich(i, teile.ElementAtOrDefault(0) ?? ""));
            if (reiter == null)
            {
                return Task.FromResult(false);
            }

            var bereich = teile.Length > 1
                ? reiter.Items.FirstOrDefault(s => Gleich(s, teile[1]))
                : reiter.Items.FirstOrDefault();
            if (bereich == null)
            {
                return Task.FromResult(false);
            }

            var kachel = teile.Length > 2
                ? bereich.Items.FirstOrDefault(c => Gleich(c, teile[2]))
                : bereich.Items.FirstOrDefault();
            if (kachel == null)
            {
                return Task.FromResult(false);
            }

            _aktuell = reiter;
            reiter.CurrentItem = bereich;
            bereich.CurrentItem = kachel;
            Neu();

            bereich.Navigation.PopToRootAsync(true);
            seite = bereich.Navigation.CurrentPage;

            foreach (var stueck in teile.Skip(3))
            {
                var fabrik = Routing.Fabrik(stueck);
                if (fabrik == null)
                {
                    return Task.FromResult(false);
                }

                seite = fabrik();
                bereich.Navigation.PushAsync(seite, true);
            }
        }
        else
        {
            var bereich = _aktuell?.CurrentItem;
            if (bereich == null)
            {
                return Task.FromResult(false);
            }

            foreach (var teil in benutzt.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (teil == "..")
                {
                    bereich.Navigation.PopAsync(true);
                    seite = bereich.Navigation.CurrentPage;
                }
                else
                {
                    var fabrik = Routing.Fabrik(teil);
                    if (fabrik == null)
                    {
                        return Task.FromResult(false);
                    }

                    seite = fabrik();
                    bereich.Navigation.PushAsync(seite, true);
                }
            }

            seite ??= bereich.Navigation.CurrentPage;
        }

        if (parameter.Count > 0 && seite is IQueryAttributable anfuehrer)
        {
            anfuehrer.ApplyQueryAttributes(parameter);
        }

        if (FlyoutBehavior == FlyoutBehavior.Flyout)
        {
            FlyoutIsPresented = false;
        }

        Navigated?.Invoke(this, new ShellNavigatedEventArgs(alt, Ort));
        return Task.FromResult(true);
    }

    private static bool Gleich(BaseShellItem teil, string route) => string.Equals(teil.Route, route, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, object?> Parameter(string abfrage)
    {
        var parameter = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var paar in abfrage.Split('&', StringSplitOptions.RemoveEmptyEntries).Take(100))
        {
            var gleich = paar.IndexOf('=');
            var name = Uri.UnescapeDataString(gleich < 0 ? paar : paar[..gleich]);
            var text = gleich < 0 ? "" : Uri.UnescapeDataString(paar[(gleich + 1)..]);

            if (name.Length > 0)
            {
                parameter[name] = text;
            }
        }

        return parameter;
    }
}

/// <summary>
/// Wird <b>vor</b> einem Blättern gemeldet; mit <see cref="Cancel"/> laesst es sich verhindern.
/// </summary>
public sealed class ShellNavigatingEventArgs : EventArgs
{
    public ShellNavigatingEventArgs(string current, string target)
    {
        Current = current;
        Target = target;
    }

    /// <summary>
    /// Der Ort vor dem Blättern.
    /// </summary>
    public string Current { get; }

    /// <summary>
    /// Die angefragte Adresse.
    /// </summary>
    public string Target { get; }

    /// <summary>
    /// Auf <c>true</c> gesetzt, unterbleibt das Blättern.
    /// </summary>
    public bool Cancel { get; set; }
}

/// <summary>
/// Die Routing-Tabelle einer <see cref="Shell"/>: je Route eine Fabrik fuer die Seite, die
/// <see cref="Shell.GoToAsync"/> fuer diesen Teil einer Adresse schichtet.
/// </summary>
public static class Routing
{
    /// <summary>
    /// Die hoechste Zahl registrierter Routen.
    /// </summary>
    public const int MaxRouten = 10000;

    private static readonly Dictionary<string, Func<ContentPage>> Routen = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Lock Sperre = new();

    /// <summary>
    /// Registriert eine Route; eine schon vorhandene wird ersetzt.
    /// </summary>
    /// <exception cref="ArgumentException">Die Route ist leer oder enthaelt <c>/</c> oder <c>?</c>.</exception>
    /// <exception cref="InvalidOperationException">Es sind schon <see cref="MaxRouten"/> Routen registriert.</exception>
    public static void RegisterRoute(string route, Func<ContentPage> fabrik)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        ArgumentNullException.ThrowIfNull(fabrik);

        if (route.Contains('/') || route.Contains('?'))
        {
            throw new ArgumentException("Eine Route ist ein einzelner Teil ohne „/“ und „?“.", nameof(route));
        }

        lock (Sperre)
        {
            if (!Routen.ContainsKey(route) && Routen.Count >= MaxRouten)
            {
                throw new InvalidOperationException($"Höchstens {MaxRouten} Routen.");
            }

            Routen[route] = fabrik;
        }
    }

    /// <summary>
    /// Entfernt eine Route.
    /// </summary>
    public static void UnRegisterRoute(string route)
    {
        lock (Sperre)
        {
            Routen.Remove(route);
        }
    }

    /// <summary>
    /// Die Fabrik zur Route, oder <c>null</c>.
    /// </summary>
    internal static Func<ContentPage>? Fabrik(string route)
    {
        lock (Sperre)
        {
            return Routen.GetValueOrDefault(route);
        }
    }
}

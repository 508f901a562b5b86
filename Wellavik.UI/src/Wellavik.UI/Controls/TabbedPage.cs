/*
 * Shows one ContentPage at a time in a border, with a SelectorBar holding one tab per page in
 * Children, in the same order. Any change to Children rebuilds the tabs through Baue, and a tab
 * selection is mapped by its index back to the page with that index. Setting CurrentPage goes the
 * other way and selects the matching tab. MeasureOverride decides whether the bar sits at the
 * bottom and stores that in _unten, which ArrangeOverride and OnRender then read.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Seite mit Reiterleiste – eine Seite je Reiter, die Leiste oben oder unten
/// (<see cref="TabbedPageBarPlacement"/>). Bei <see cref="TabbedPageBarPlacement.Auto"/> rutscht die Leiste unter
/// <see cref="SchmalBis"/> Breite nach unten.</summary>
[System.ComponentModel.DefaultEvent(nameof(CurrentPageChanged))]
public class TabbedPage : Control
{
    /// <summary>Ab dieser Breite gilt <see cref="TabbedPageBarPlacement.Auto"/> als breit; darunter liegt die Leiste unten.</summary>
    public const double SchmalBis = 600;

    /// <summary>
    /// Only values from Auto to Bottom pass validation; a change only invalidates measure, because
    /// the placement is resolved in MeasureOverride.
    /// </summary>
    public static readonly WellavikProperty<TabbedPageBarPlacement> BarPlacementProperty = WellavikProperty.Register<TabbedPage, TabbedPageBarPlacement>(
        nameof(BarPlacement), new PropertyMetadata<TabbedPageBarPlacement>(TabbedPageBarPlacement.Auto)
        {
            Validierung = p => p is >= TabbedPageBarPlacement.Auto and <= TabbedPageBarPlacement.Bottom,
            Geaendert = (o, _, _) => ((UIElement)o!).InvalidateMeasure()
        });

    private readonly SelectorBar _reiter;
    private readonly Border _flaeche;
    /// <summary>
    /// The page currently placed in _flaeche; null when Children is empty.
    /// </summary>
    private ContentPage? _aktuell;
    /// <summary>
    /// Written in MeasureOverride and read by ArrangeOverride and OnRender, so those rely on a
    /// prior measure pass.
    /// </summary>
    private bool _unten;

    public TabbedPage()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        Focusable = false;
        using (Lizenzwaechter.Innen())
        {
            _reiter = new SelectorBar();
            _flaeche = new Border();
            Children = new System.Collections.ObjectModel.ObservableCollection<ContentPage>();
            // Any collection change, whether add, remove or move, rebuilds every tab.
            Children.CollectionChanged += (_, _) => Baue();
            _reiter.SelectionChanged += (_, _) =>
            {
                // The tab's position in the bar is used as an index into Children: picking the
                // third tab gives i = 2 and shows Children[2]; out-of-range indexes are ignored.
                var i = _reiter.SelectedItem is { } it ? _reiter.Items.IndexOf(it) : -1;
                if (i >= 0 && i < Children.Count) CurrentPage = Children[i];
            };
            AddVisualChild(_reiter);
            AddVisualChild(_flaeche);
        }
    }

    /// <summary>Die Seiten – eine je Reiter, in dieser Reihenfolge.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ContentPage> Children { get; }

    /// <summary>Die gezeigte Seite – setzen wechselt den Reiter, klickt der Nutzer einen Reiter, folgt der Wert.</summary>
    public ContentPage? CurrentPage
    {
        get => _aktuell;
        set
        {
            // A page outside Children throws; null is allowed and empties the content area.
            if (value != null && !Children.Contains(value)) throw new ArgumentException("Die Seite gehört nicht zu dieser TabbedPage.", nameof(value));
            // Setting the same page again returns early, so no disappear, appear or
            // CurrentPageChanged calls fire.
            if (ReferenceEquals(_aktuell, value)) return;
            _aktuell?.MeldeVerschwinden();
            _aktuell = value;
            _flaeche.Child = value;
            var i = value != null ? Children.IndexOf(value) : -1;
            // Selecting the tab raises SelectionChanged, which sets CurrentPage to this same page;
            // _aktuell is already updated, so the ReferenceEquals check ends that re-entry.
            if (i >= 0 && i < _reiter.Items.Count) _reiter.Items[i].IsSelected = true;
            value?.MeldeErscheinen();
            CurrentPageChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public TabbedPageBarPlacement BarPlacement { get => GetValue(BarPlacementProperty); set => SetValue(BarPlacementProperty, value); }

    /// <summary>Ob die Leiste zuletzt unten angeordnet wurde.</summary>
    public bool BarIsBottom => _unten;

    /// <summary>Die eingebaute Reiterleiste.</summary>
    public SelectorBar TabBar => _reiter;

    public event System.EventHandler? CurrentPageChanged;

    /// <summary>Baut die Reiter aus den Seiten neu auf und hält die gezeigte Seite, solange sie noch dazugehört.</summary>
    private void Baue()
    {
        using (Lizenzwaechter.Innen())
        {
            _reiter.Items.Clear();
            foreach (var s in Children)
            {
                var r = new SelectorBarItem { Text = s.Title, Icon = s.Icon };
                _reiter.Items.Add(r);
            }
            // If the shown page was removed, or none is shown, the first page becomes current, or
            // null when Children is empty.
            if (_aktuell == null || !Children.Contains(_aktuell)) { CurrentPage = Children.FirstOrDefault(); return; }
            var i = Children.IndexOf(_aktuell);
            // Items.Clear dropped the selection mark, so the kept page's tab is selected again.
            if (i >= 0) _reiter.Items[i].IsSelected = true;
        }
    }

    protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
    {
        // With Auto, a width of 500 is below 600 and puts the bar at the bottom; at exactly 600 it
        // stays on top.
        _unten = BarPlacement == TabbedPageBarPlacement.Bottom || (BarPlacement == TabbedPageBarPlacement.Auto && verfuegbar.Width < SchmalBis);
        // The bar is measured with unbounded height to get its natural height; the content gets
        // the rest, clamped at zero.
        _reiter.Measure(new Wellavik.UI.Media.Size(verfuegbar.Width, double.PositiveInfinity));
        double leiste = _reiter.DesiredSize.Height;
        _flaeche.Measure(new Wellavik.UI.Media.Size(verfuegbar.Width, System.Math.Max(0, verfuegbar.Height - leiste)));
        return new Wellavik.UI.Media.Size(System.Math.Max(_reiter.DesiredSize.Width, _flaeche.DesiredSize.Width), leiste + _flaeche.DesiredSize.Height);
    }

    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        double leiste = _reiter.DesiredSize.Height;
        double fl = System.Math.Max(0, endgroesse.Height - leiste);
        // With height 400 and a 48-high bar, fl is 352: a bottom bar starts at y 352 and the
        // content at 0; a top bar starts at 0 and the content at 48.
        _reiter.Arrange(new Wellavik.UI.Media.Rect(0, _unten ? fl : 0, endgroesse.Width, leiste));
        _flaeche.Arrange(new Wellavik.UI.Media.Rect(0, _unten ? 0 : leiste, endgroesse.Width, fl));
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Hintergrund der Reiterleiste.
        var flaeche = FindResource<Brush>(Wellavik.UI.Themes.ThemeFarben.LeisteFlaeche, null);
        if (flaeche != null)
            dc.DrawRectangle(flaeche, null, new Wellavik.UI.Media.Rect(0, _unten ? Bounds.Height - _reiter.DesiredSize.Height : 0, Bounds.Width, _reiter.DesiredSize.Height));
    }
}

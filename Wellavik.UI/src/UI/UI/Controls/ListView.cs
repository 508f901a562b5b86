using System.Collections;
using System.Collections.Specialized;
using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Schluessel = Wellavik.UI.Eingabe.Key;

namespace Wellavik.UI.Controls;

/// <summary>Eine <see cref="ListBox"/>, die ihre Einträge per <see cref="View"/> darstellt:
/// mit <see cref="GridViewHeaderRowPresenter">Spaltenkopf</see>
/// und auswählbaren Zeilen (<see cref="ListViewItem"/>).</summary>
public class ListView : ListBox
{
    public static readonly WellavikProperty<ViewBase?> ViewProperty = WellavikProperty.Register<ListView, ViewBase?>("View", new PropertyMetadata<ViewBase?>(null)
    {
        Geaendert = static (o, alt, neu) => ((ListView)o).AnsichtGewechselt(alt, neu),
    });

    public ViewBase? View { get => GetValue(ViewProperty); set => SetValue(ViewProperty, value); }

    /// <summary>Teilt die Einträge in Gruppen (Iteration 147, [GRUPPEN]): der Schlüssel –
    /// etwa eine Eigenschaft – markiert den Gruppenkopf, eine Projektion wie
    /// <c>x =&gt; x.Year</c> sammelt nach ihrem Wert. Die Reihenfolge ist die der ersten
    /// Fundstelle; ein zugeklappter Kopf blendet seine Einträge aus.</summary>
    public static readonly WellavikProperty<Func<object, object?>?> GroupByProperty =
        WellavikProperty.Register<ListView, Func<object, object?>?>("GroupBy",
            new PropertyMetadata<Func<object, object?>?>(null)
            {
                Geaendert = static (o, _, _) => ((ListView)o).Gruppiere()
            });

    /// <summary>Die Gruppierung der aktuellen Einträge; bei Änderungen der Liste erneuert –
    /// <see cref="Anzeige"/> springt dafür auf die gruppenweise geordnete Fassung.</summary>
    public Func<object, object?>? GroupBy
    { get => GetValue(GroupByProperty); set => SetValue(GroupByProperty, value); }

    public static readonly RoutedEvent<GridViewColumnHeaderClickEventArgs> ColumnHeaderClickEvent =
        EventManager.Register<GridViewColumnHeaderClickEventArgs>(
            "ColumnHeaderClick", RoutingStrategy.Bubble, typeof(ListView));

    /// <summary>Feuert, wenn im Spaltenkopf einer Spalte geklickt wird (<see cref="KopfGeklickt"/>).</summary>
    public event RoutedEventHandler<GridViewColumnHeaderClickEventArgs>? ColumnHeaderClick
    { add => AddHandler(ColumnHeaderClickEvent, value!, false); remove => RemoveHandler(ColumnHeaderClickEvent, value!); }

    /// <summary>Die Zeilen ordnen sich in einem <see cref="ListViewPanel"/>.</summary>
    private static readonly ItemsPanelTemplate Panel = new(() => new ListViewPanel());

    public ListView()
    {
        SetValue(ItemsControl.ItemsPanelProperty, Panel, Vorrang.Stil);
    }

    /// <summary>Spaltenkopf über dem <see cref="Layout.ScrollViewer"/> mit dem Elementpanel
    /// (Iteration 184, [LISTVIEW-KOPF]): Kopf (<c>PART_Kopf</c>) und Rollkasten
    /// (<c>PART_ScrollViewer</c>) ordnet ein <see cref="Layout.Grid"/>. Am Rand die
    /// Rand-Eigenschaften der Vorlage (Hintergrund, Rand, Rundung); die Polsterung wird
    /// zum Außenabstand des Rollkastens.</summary>
    public static Border MitKopf(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        var kopf = k.Teil("PART_Kopf", new GridViewHeaderRowPresenter());
        var scroller = k.Teil("PART_ScrollViewer", new ScrollViewer
        {
            Content = ItemsControl.ElementPanel(k),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var anordnung = new Grid();
        anordnung.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        anordnung.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star(1) });
        Grid.SetRow(scroller, 1);
        anordnung.Children.Add(kopf);
        anordnung.Children.Add(scroller);
        var rand = new Border { Child = anordnung };
        k.Binde(rand, Border.BackgroundProperty, Control.BackgroundProperty);
        k.Binde(rand, Border.BorderBrushProperty, Control.BorderBrushProperty);
        k.Binde(rand, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
        k.Binde(rand, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
        // Der Inhalt rückt im Innenabstand ein, selbst in der Standardvorlage.
        k.Binde(scroller, FrameworkElement.MarginProperty, Control.PaddingProperty);
        return rand;
    }
    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<ListView>((_, k) => MitKopf(k));
    protected override ControlTemplate StandardVorlage => Standard;

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _kopf = GetTemplateChild<GridViewHeaderRowPresenter>("PART_Kopf");
        _kopf?.Verbinde(this);
    }

    /// <summary>Zeilen sind <see cref="ListViewItem"/>s, die ihre Zelle je nach
    /// <see cref="View"/> zeigen.</summary>
    protected override UIElement GetContainerForItemOverride() => new ListViewItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is ListViewItem;

    protected override void PrepareContainerForItemOverride(UIElement container, object item)
    {
        base.PrepareContainerForItemOverride(container, item);
        if (container is ListViewItem zeile) zeile.Zeige(View, item);
    }

    private void AnsichtGewechselt(ViewBase? alt, ViewBase? neu)
    {
        // Die alte Ansicht vergisst ihren Besitzer, die neue erhält ihn.
        if (alt is not null) alt.Besitzer = null;
        if (neu is not null) neu.Besitzer = this;
        AnsichtGeaendert();
    }

    /// <summary>Verbindet den Kopf neu, lässt die sichtbaren Zeilen ihre Zelle neu zeigen
    /// und meldet die Änderung dem <see cref="ListViewPanel"/>.</summary>
    internal void AnsichtGeaendert()
    {
        _kopf?.Verbinde(this);
        if (ItemsHost is ListViewPanel panel)
        {
            foreach (var (nr, element) in panel.Aktive)
            {
                if (element is ListViewItem zeile) zeile.Zeige(View, LiesElement(nr));
            }
            panel.AnsichtGeaendert();
        }
    }

    /// <summary>Die waagrechte Lage der Kopfzeile (<see cref="ScrollViewer.HorizontalOffset"/>
    /// des <see cref="ScrollViewer">Rollkastens</see> – Iteration 189,
    /// [LISTVIEW-KOPF]).</summary>
    internal void KopfVersatz(double versatz) => _kopf?.SetzeVersatz(versatz);

    /// <summary>Löst <see cref="ColumnHeaderClick"/> für die geklickte Spalte aus.</summary>
    internal void KopfGeklickt(GridViewColumn spalte) =>
        RaiseEvent(new GridViewColumnHeaderClickEventArgs(ColumnHeaderClickEvent, spalte));

    /// <summary>Die Gruppen der aktuellen Anzeige (Iteration 147, [GRUPPEN]).</summary>
    internal IReadOnlyList<ListViewGruppe> Gruppen => _gruppen;

    /// <summary>Ist die Gruppe zugeklappt?</summary>
    internal bool IstZu(ListViewGruppe gruppe) => _zu.Contains(gruppe.Schluessel ?? Leer);

    /// <summary>Die angezeigte Folge – sind die Einträge gruppiert, die gruppenweise
    /// geordnete Fassung (<see cref="Gruppiere()"/>), sonst die Einträge selbst.</summary>
    protected override IList Anzeige => (IList?)_folge ?? Items;

    /// <inheritdoc/>
    /// <remarks>Bei aktiver Gruppierung wird neu gruppiert und die Änderung als
    /// Zurücksetzen gemeldet.</remarks>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        if (GroupBy is null) { base.OnItemsChanged(e); return; }
        Gruppiere(melden: false);
        base.OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        MeldeAnzeigeGeaendert(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Sammelt die Einträge nach dem Schlüssel des <see cref="GroupBy"/> in die
    /// Reihenfolge der ersten Fundstelle und reiht die Gruppen hintereinander.</summary>
    /// <remarks>Die Auswahl verweist auf Indexe der geordneten Fassung; mit der Umordnung
    /// wird sie geleert (Iteration 148, [GRUPPEN]).</remarks>
    private void Gruppiere() => Gruppiere(melden: true);

    private void Gruppiere(bool melden)
    {
        var funktion = GroupBy;
        _gruppen.Clear();
        if (funktion is null) { _folge = null; }
        else
        {
            var fassung = new Dictionary<object, List<object>>();
            var reihen = new List<object>();
            foreach (var eintrag in Items)
            {
                object? wert = null;
                try { wert = funktion(eintrag); }
                catch (Exception e) when (Anwendung.Melde(e)) { /* ohne Schlüssel */ }
                var schluessel = wert ?? Leer;
                if (!fassung.TryGetValue(schluessel, out var gruppe))
                {
                    fassung[schluessel] = gruppe = [];
                    reihen.Add(schluessel);
                }
                gruppe.Add(eintrag);
            }
            _folge = new List<object>(Items.Count);
            foreach (var schluessel in reihen)
            {
                var gruppe = fassung[schluessel];
                var anzeige = schluessel == Leer ? null : schluessel;
                _gruppen.Add(new ListViewGruppe(anzeige, $"{anzeige} ({gruppe.Count})",
                    _folge.Count, gruppe.Count));
                _folge.AddRange(gruppe);
            }
        }
        if (!melden) return;
        // Bei einer Neugruppierung nicht die alten Zeilen-Indexe bewahren.
        Auswahl.Leere();
        MeldeAnzeigeGeaendert(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Klappt die Gruppe auf oder zu und lässt das <see cref="ListViewPanel"/>
    /// die Anzeige neu ordnen.</summary>
    internal void SchalteGruppe(ListViewGruppe gruppe)
    {
        var schluessel = gruppe.Schluessel ?? Leer;
        if (!_zu.Remove(schluessel)) _zu.Add(schluessel);
        (ItemsHost as ListViewPanel)?.AnsichtGeaendert();
    }

    /// <summary>Alle Gruppen zuklappen (Iteration 150, [GRUPPEN]).</summary>
    public void CollapseAllGroups()
    {
        foreach (var gruppe in _gruppen) _zu.Add(gruppe.Schluessel ?? Leer);
        (ItemsHost as ListViewPanel)?.AnsichtGeaendert();
    }

    /// <summary>Alle Gruppen aufklappen.</summary>
    public void ExpandAllGroups()
    {
        _zu.Clear();
        (ItemsHost as ListViewPanel)?.AnsichtGeaendert();
    }

    /// <summary>Navigiert in der Folge des <see cref="ListViewPanel"/>; ohne Raster
    /// schalten Links und Rechts keine Zeile.</summary>
    protected override int? Navigationsziel(Schluessel taste, int jetzt, int anzahl)
    {
        taste = Schreibrichtung.Waagrecht(this, taste);
        if (ItemsHost is not ListViewPanel panel
            || (!panel.IstRaster && taste is Schluessel.Left or Schluessel.Right)) return null;
        return taste switch
        {
            Schluessel.Left or Schluessel.Up or Schluessel.Right or Schluessel.Down
                => panel.Nachbar(Math.Max(jetzt, 0), taste),
            Schluessel.Home => panel.Erster(),
            Schluessel.End => panel.Letzter(),
            Schluessel.PageUp or Schluessel.PageDown
                => panel.Seitenziel(Math.Max(jetzt, 0), taste == Schluessel.PageDown),
            _ => null,
        };
    }

    private readonly List<ListViewGruppe> _gruppen = [];
    private readonly HashSet<object> _zu = new();
    private static readonly object Leer = new();
    private List<object>? _folge;
    private GridViewHeaderRowPresenter? _kopf;
}

/// <summary>Eine Gruppe der <see cref="ListView"/>-Anzeige: Schlüssel, Kopftext und die Reihe
/// ihrer ersten Zeile in der geordneten Fassung (Iteration 147, [GRUPPEN]).</summary>
internal readonly record struct ListViewGruppe(object? Schluessel, string Text, int Start, int Anzahl);

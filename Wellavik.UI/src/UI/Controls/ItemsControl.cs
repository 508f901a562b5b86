using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Steuerelement, das eine Menge von Elementen zeigt. Das Panel, in dem die Container
/// liegen, wird von <see cref="ItemsPanel"/> bestimmt; ohne eigene Vorlage ist es ein
/// <see cref="StackPanel"/>.
/// </summary>
[ContentProperty(nameof(Items))]
public class ItemsControl : Control
{
    /// <summary>
    /// Elementzahl, bis zu der die Container ohne Virtualisierung erzeugt werden; was sie
    /// übersteigt, wird nicht erzeugt. Für ein <see cref="VirtualizingPanel"/> bestimmt das
    /// Panel die Zahl.
    /// </summary>
    public const int MaxNichtVirtuell = 100000;

    /// <summary>
    /// Ersetzt, wenn größer als 0, die Grenze <see cref="MaxNichtVirtuell"/> für den aktuellen Thread.
    /// </summary>
    [ThreadStatic]
    internal static int NichtVirtuellDeckel;

    private const int MaxDurchgaenge = 8;

    private bool _hostNeu;
    private bool _deckelGemeldet;
    private bool _nachfuehrt;
    private bool _nochmal;

    public static readonly WellavikProperty<bool> CanReorderItemsProperty =
        WellavikProperty.Register<ItemsControl, bool>(nameof(CanReorderItems),
            new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, neu) => ((ItemsControl)o).SetValue(UIElement.AllowDropProperty, neu, Vorrang.Lokal)
            });

    public static readonly WellavikProperty<System.Collections.IEnumerable?> ItemsSourceProperty =
        WellavikProperty.Register<ItemsControl, System.Collections.IEnumerable?>(nameof(ItemsSource),
            new PropertyMetadata<System.Collections.IEnumerable?>(null)
            {
                Geaendert = (o, _, neu) => ((ItemsControl)o).Items.SetzeQuelle(neu)
            });

    public static readonly WellavikProperty<DataTemplate?> ItemTemplateProperty =
        WellavikProperty.Register<ItemsControl, DataTemplate?>(nameof(ItemTemplate),
            new PropertyMetadata<DataTemplate?>(null)
            {
                Geaendert = (o, _, _) => ((ItemsControl)o).AlleNeu()
            });

    public static readonly WellavikProperty<Style?> ItemContainerStyleProperty =
        WellavikProperty.Register<ItemsControl, Style?>(nameof(ItemContainerStyle),
            new PropertyMetadata<Style?>(null)
            {
                Geaendert = (o, _, _) => ((ItemsControl)o).AlleNeu()
            });

    public static readonly WellavikProperty<ItemsPanelTemplate?> ItemsPanelProperty =
        WellavikProperty.Register<ItemsControl, ItemsPanelTemplate?>(nameof(ItemsPanel),
            new PropertyMetadata<ItemsPanelTemplate?>(null)
            {
                Geaendert = (o, _, _) => ((ItemsControl)o).BaueVorlageNeu()
            });

    private static readonly WellavikPropertyKey<bool> HasItemsPropertyKey =
        WellavikProperty.RegisterReadOnly<ItemsControl, bool>(nameof(HasItems));

    public static readonly WellavikProperty<bool> HasItemsProperty = HasItemsPropertyKey.Property;

    /// <summary>Am Panel vermerkt: das <see cref="ItemsControl"/>, das es besitzt.</summary>
    private static readonly WellavikProperty<ItemsControl?> BesitzerProperty =
        WellavikProperty.RegisterAttached<ItemsControl, ItemsControl?>("ItemsOwner");

    /// <summary>Am Container vermerkt: das Element, das er darstellt; das meldet
    /// <see cref="ItemContainerGenerator.ItemFromContainer"/> zurück.</summary>
    internal static readonly WellavikProperty<object?> ElementProperty =
        WellavikProperty.RegisterAttached<ItemsControl, object?>("ElementDesContainers");

    #region Vorlage

    private static readonly System.Collections.Specialized.NotifyCollectionChangedEventArgs Neuaufbau =
        new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);

    private static readonly ItemsPanelTemplate StandardPanel = new(() => new StackPanel());

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<ItemsControl>((_, k) => ItemsControl.ElementPanel(k));

    #endregion

    public ItemsControl()
    {
        Items = new ItemCollection(this);
        ItemContainerGenerator = new ItemContainerGenerator(this);
    }

    /// <summary>Die Stelle in der Anzeige, für die gerade ein Container vorbereitet wird, sonst <c>-1</c>.</summary>
    protected int VorbereiteterIndex { get; private set; } = -1;

    /// <summary>Das Panel, in dem die Container liegen.</summary>
    public Panel? ItemsHost { get; private set; }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value);
    }

    public bool CanReorderItems
    {
        get => GetValue(CanReorderItemsProperty); set => SetValue(CanReorderItemsProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value);
    }

    public Style? ItemContainerStyle
    {
        get => GetValue(ItemContainerStyleProperty); set => SetValue(ItemContainerStyleProperty, value);
    }

    public ItemsPanelTemplate? ItemsPanel
    {
        get => GetValue(ItemsPanelProperty); set => SetValue(ItemsPanelProperty, value);
    }

    /// <summary><c>true</c>, wenn <see cref="Items"/> Elemente enthält.</summary>
    public bool HasItems => GetValue(HasItemsProperty);

    /// <summary>Die Elemente. Ist <see cref="ItemsSource"/> gesetzt, spiegelt sie diese Liste.</summary>
    public ItemCollection Items { get; }

    /// <summary>Ordnet Elemente, Stellen und Container einander zu.</summary>
    public ItemContainerGenerator ItemContainerGenerator { get; }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Erzeugt in der Vorlage eines <see cref="ItemsControl"/> das Panel der
    /// <see cref="ItemsPanel"/>-Vorlage (ein <see cref="StackPanel"/>, falls keine gesetzt ist)
    /// mit den Containern der Elemente.
    /// </summary>
    public static Panel ElementPanel(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);
        if (k.Besitzer is not ItemsControl controls)
        {
            throw new InvalidOperationException("ElementPanel gehört in die Vorlage eines ItemsControl.");
        }
        return controls.ErzeugeHost();
    }

    /// <summary>
    /// Rollt den nächsten umgebenden <see cref="ScrollViewer"/> so, dass der Container an
    /// <paramref name="index"/> sichtbar wird; ein <see cref="VirtualizingPanel"/> übernimmt das selbst.
    /// </summary>
    public void BringIndexIntoView(int index)
    {
        PruefeZugriff();
        if (index < 0 || index >= AnzeigeAnzahl)
        {
            return;
        }
        if (ItemsHost is VirtualizingPanel panel)
        {
            panel.BringIndexIntoView(index);
            return;
        }
        var container = ItemContainerGenerator.ContainerFromIndex(index);
        if (container is null)
        {
            return;
        }
        // Nächster ScrollViewer unter den visuellen Vorfahren.
        var visual = container.VisualParent;
        for (var i = 0; visual is not null && visual is not ScrollViewer && i < MaxBaumTiefe; visual = visual.VisualParent, i++)
        {
        }
        if (visual is not ScrollViewer scroller || scroller.Content is not { } inhalt)
        {
            return;
        }
        // Container-Bereich in die Koordinaten des ScrollViewer-Inhalts umrechnen.
        if (!inhalt.LokalZuWurzel.TryInvert(out var zurueck))
        {
            return;
        }
        // Die beiden gegenüberliegenden Ecken des Containers ergeben das umschließende Rechteck.
        var gang = container.LokalZuWurzel * zurueck;
        var ersteEcke = gang.Transform(new Point(0, 0));
        var gegenueber = gang.Transform(new Point(container.Bounds.Width, container.Bounds.Height));
        scroller.ScrollIntoView(new Rect(
            Math.Min(ersteEcke.X, gegenueber.X),
            Math.Min(ersteEcke.Y, gegenueber.Y),
            Math.Abs(gegenueber.X - ersteEcke.X),
            Math.Abs(gegenueber.Y - ersteEcke.Y)));
    }

    /// <summary>Das <see cref="ItemsControl"/>, das das Panel besitzt (siehe <see cref="BesitzerProperty"/>), oder
    /// <c>null</c>.</summary>
    public static ItemsControl? GetItemsOwner(Visual element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (element is not Panel panel)
        {
            return null;
        }
        // Besitz als Beipackzettel am Panel.
        return panel.GetValue(BesitzerProperty);
    }

    /// <summary>Das <see cref="ItemsControl"/>, das <paramref name="container"/> besitzt, oder
    /// <c>null</c>.</summary>
    public static ItemsControl? ItemsControlFromItemContainer(UIElement container)
    {
        ArgumentNullException.ThrowIfNull(container);
        return container.VisualParent is Panel panel ? GetItemsOwner(panel) : null;
    }

    /// <summary>Stellt das Element seinen eigenen Container dar (ein <see cref="UIElement"/>)?
    /// Sonst erhält es einen Container aus <see cref="GetContainerForItemOverride"/>.</summary>
    protected virtual bool IsItemItsOwnContainerOverride(object item) => item is UIElement;

    /// <summary>Der Container, der ein Element darstellt: in der Voreinstellung ein
    /// <see cref="ContentPresenter"/>.</summary>
    protected virtual UIElement GetContainerForItemOverride() => new ContentPresenter();

    /// <summary>Stellt den Container auf das Element ein: Inhalt, Vorlage, Datenkontext und
    /// <see cref="ItemContainerStyle"/>.</summary>
    protected virtual void PrepareContainerForItemOverride(UIElement container, object item)
    {
        if (ReferenceEquals(container, item))
        {
            return;
        }
        if (container is ContentControl cc)
        {
            cc.ContentTemplate = ItemTemplate;
            cc.Content = item;
        }
        else if (container is ContentPresenter cp)
        {
            cp.ContentTemplate = ItemTemplate;
            cp.Content = item;
        }
        if (container is FrameworkElement fe)
        {
            fe.DataContext = item;
            if (ItemContainerStyle is { } style)
            {
                fe.Style = style;
            }
        }
    }

    /// <summary>Hebt das Einstellen des Containers wieder auf.</summary>
    protected virtual void ClearContainerForItemOverride(UIElement container, object item)
    {
        if (ReferenceEquals(container, item))
        {
            return;
        }
        if (container is ContentControl cc)
        {
            cc.Content = null;
            return;
        }
        if (container is ContentPresenter cp)
        {
            cp.Content = null;
        }
    }

    /// <summary>Die Liste, die angezeigt wird; in der Voreinstellung <see cref="Items"/>.</summary>
    protected virtual IList Anzeige => Items;

    /// <summary>Meldet, dass die Anzeige geändert wurde: das Panel ordnet seine Container nach.</summary>
    protected void MeldeAnzeigeGeaendert(NotifyCollectionChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        PruefeZugriff();
        if (ItemsHost is VirtualizingPanel panel)
        {
            panel.OnItemsChanged(e);
        }
        else if (ItemsHost is { } host)
        {
            Nachfuehren(host, e);
        }
    }

    /// <summary>Wird gerufen, sobald sich die Elemente ändern; die Container sind da bereits
    /// nachgeführt.</summary>
    protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Hat das Anwenden der Vorlage kein neues Panel erzeugt, wird das bisherige Panel gelöst.
    /// </summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        if (ApplyTemplate() && !_hostNeu)
        {
            LoeseHost();
        }
        _hostNeu = false;
        return base.MeasureOverride(verfuegbar);
    }

    /// <summary>Die Stelle von <paramref name="item"/> in <see cref="Anzeige"/>; was die Anzeige
    /// weder findet noch lesen lässt, ist „-1".</summary>
    internal int IndexInAnzeige(object item)
    {
        var anzeige = Anzeige;
        if (anzeige == Items)
        {
            return Items.IndexOf(item);
        }
        try
        {
            return anzeige.IndexOf(item);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            return -1;
        }
    }

    /// <summary>Stellt das Element seinen eigenen Container dar
    /// (<see cref="IsItemItsOwnContainerOverride"/>)?</summary>
    internal bool IstEigenerContainer(object item) => IsItemItsOwnContainerOverride(item);

    /// <summary>Der neue Container der Unterklasse (<see cref="GetContainerForItemOverride"/>);
    /// liefert die Unterklasse <c>null</c>, ist das ein Fehler.</summary>
    internal UIElement NeuerContainer() =>
        GetContainerForItemOverride()
        ?? throw new InvalidOperationException("GetContainerForItemOverride hat keinen Container geliefert.");

    /// <summary>Die Höhe des Containers an <paramref name="index"/>: die einheitliche Zeilenhöhe
    /// eines <see cref="VirtualizingStackPanel"/>, falls sie steht, sonst die Höhe des Containers;
    /// gibt es keinen, ergibt sich "0".</summary>
    internal double ZeilenHoehe(int index)
    {
        if (ItemsHost is VirtualizingStackPanel stack && stack.WirksameZeilenhoehe > 0)
        {
            return stack.WirksameZeilenhoehe;
        }
        var container = ItemContainerGenerator.ContainerFromIndex(index);
        return container?.Bounds.Height ?? 0;
    }

    /// <summary>Trägt der Container ein vermerktes Element?</summary>
    internal static bool HatElement(UIElement container) => container.HasLocalValue(ElementProperty);

    /// <summary>Bereitet den Container für das Element an <paramref name="index"/> vor; während
    /// des Vorbereitens steht die Stelle in <see cref="VorbereiteterIndex"/>. Ausnahmen der
    /// Unterklasse werden gemeldet.
    /// </summary>
    internal void Bereite(UIElement container, object item, int index)
    {
        // Erst das Element, dann die Vorbereitung, damit diese das eigene Element findet.
        container.SetValue(ElementProperty, item);
        var vorigerIndex = VorbereiteterIndex;
        VorbereiteterIndex = index;
        try
        {
            PrepareContainerForItemOverride(container, item);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
        }
        finally
        {
            VorbereiteterIndex = vorigerIndex;
        }
    }

    /// <summary>Hebt die Vorbereitung des Containers auf.</summary>
    internal void Raeume(UIElement container)
    {
        var item = container.GetValue(ElementProperty);
        container.ClearValue(ElementProperty);
        try
        {
            ClearContainerForItemOverride(container, item!);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
        }
    }

    /// <summary>Das Element an <paramref name="index"/> oder <c>null</c>, wenn die Anzeige es
    /// nicht liefert.</summary>
    internal object? LiesElement(int index)
    {
        try
        {
            return Anzeige[index];
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e))
        {
            return null;
        }
    }

    internal int AnzeigeAnzahl
    {
        get
        {
            var anzeige = Anzeige;
            if (anzeige == Items)
            {
                return Items.Count;
            }
            try
            {
                return Math.Max(anzeige.Count, 0);
            }
            catch (Exception e) when (Anwendung.MeldeAusnahme(e))
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Die Elemente haben sich geändert: <see cref="HasItems"/> folgt; sind die eigenen
    /// Elemente die Anzeige, folgt das Panel; danach wird <see cref="OnItemsChanged"/> gerufen.
    /// </summary>
    internal void ElementeGeaendert(NotifyCollectionChangedEventArgs e)
    {
        SetValue(HasItemsPropertyKey, Items.Count > 0);
        if (Anzeige == Items)
        {
            if (ItemsHost is VirtualizingPanel panel)
            {
                panel.OnItemsChanged(e);
            }
            else if (ItemsHost is { } host)
            {
                NachfuehrenGeschuetzt(host, e);
            }
        }
        try
        {
            OnItemsChanged(e);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
        }
    }

    private int Deckel => NichtVirtuellDeckel is > 0 ? NichtVirtuellDeckel : MaxNichtVirtuell;

    /// <summary>
    /// Baut das Panel aus <see cref="ItemsPanel"/>, vermerkt sich als Besitzer und bestückt es
    /// mit den Containern.
    /// </summary>
    private Panel ErzeugeHost()
    {
        LoeseHost();
        var panel = (ItemsPanel ?? StandardPanel).Baue();
        if (panel.VisualParent is not null || panel.Children.Count > 0)
        {
            throw new InvalidOperationException("Die Panel-Vorlage muss ein neues, leeres Panel liefern.");
        }
        // Besitz als Beipackzettel am Panel.
        panel.SetValue(BesitzerProperty, this);
        ItemsHost = panel;
        _hostNeu = true;
        if (panel is VirtualizingPanel virtualizing)
        {
            virtualizing.OnItemsChanged(Neuaufbau);
        }
        else
        {
            FuelleAlle(panel);
        }
        return panel;
    }

    /// <summary>Trennt das Panel ab, räumt seine Container und entfernt den Besitzvermerk.</summary>
    private void LoeseHost()
    {
        if (ItemsHost is not { } panel)
        {
            return;
        }
        ItemsHost = null;
        Leere(panel);
        if (panel is VirtualizingPanel virtualizing)
        {
            virtualizing.HostVerloren();
        }
        panel.ClearValue(BesitzerProperty);
    }

    /// <summary>Baut alle Container aus der Anzeige neu.</summary>
    private void AlleNeu()
    {
        if (ItemsHost is VirtualizingPanel virtualizing)
        {
            virtualizing.OnItemsChanged(Neuaufbau);
        }
        else if (ItemsHost is { } panel)
        {
            FuelleAlle(panel);
        }
    }

    /// <summary>Leert das Panel und legt die Container der ersten Elemente bis zur Grenze
    /// <see cref="Deckel"/> an.</summary>
    private void FuelleAlle(Panel host)
    {
        Leere(host);
        var anzahl = AnzeigeAnzahl;
        var deckel = Deckel;
        for (var i = 0; i < anzahl && i < deckel; i++)
        {
            host.Children.Add(Container(i));
        }
        if (anzahl > deckel)
        {
            MeldeDeckel(anzahl);
        }
    }

    /// <summary>
    /// Entfernt alle Container aus dem Panel und räumt sie.
    /// </summary>
    private void Leere(Panel host)
    {
        for (var i = host.Children.Count - 1; i >= 0; i--)
        {
            var kind = host.Children[i];
            host.Children.RemoveAt(i);
            Raeume(kind);
        }
    }

    /// <summary>
    /// Der vorbereitete Container für das Element an <paramref name="index"/>: ein Element, das
    /// sein eigener Container ist und noch kein <see cref="Visual.VisualParent"/> hat, wird selbst
    /// verwendet, sonst wird ein neuer Container erzeugt.
    /// </summary>
    private UIElement Container(int index)
    {
        var element = LiesElement(index);
        var container = IstEigenerContainer(element!) && element is UIElement { VisualParent: null } fremd
            ? fremd
            : NeuerContainer();
        Bereite(container, element!, index);
        return container;
    }

    /// <summary>
    /// Führt die Container nach und verhindert verschachteltes Nachführen; ändern sich die
    /// Elemente dabei erneut, wird das Panel neu gefüllt.
    /// </summary>
    private void NachfuehrenGeschuetzt(Panel host, NotifyCollectionChangedEventArgs e)
    {
        if (_nachfuehrt)
        {
            _nochmal = true;
            return;
        }
        _nachfuehrt = true;
        try
        {
            Nachfuehren(host, e);
            var durchgaenge = 0;
            while (_nochmal)
            {
                _nochmal = false;
                if (durchgaenge >= MaxDurchgaenge)
                {
                    var ausnahme = new InvalidOperationException(
                        "Die Elemente ändern sich bei jedem Nachführen der Container erneut; der Rest entfällt.");
                    if (Anwendung.MeldeAusnahme(ausnahme))
                    {
                        break;
                    }
                    throw ausnahme;
                }
                FuelleAlle(host);
                durchgaenge++;
            }
        }
        finally
        {
            _nachfuehrt = false;
            _nochmal = false;
        }
    }

    /// <summary>
    /// Bringt die Container des Panels mit <paramref name="e"/> in Übereinstimmung mit
    /// <see cref="Anzeige"/>; fehlen danach Container, wird das Panel neu gefüllt.
    /// </summary>
    private void Nachfuehren(Panel host, NotifyCollectionChangedEventArgs e)
    {
        NachfuehrenEinzeln(host, e);
        if (host.Children.Count < Math.Min(AnzeigeAnzahl, Deckel))
        {
            FuelleAlle(host);
        }
    }

    private void NachfuehrenEinzeln(Panel host, NotifyCollectionChangedEventArgs e)
    {
        var kinder = host.Children;
        var anzahl = AnzeigeAnzahl;
        if (!ItemCollection.Passt(e) || anzahl > Deckel)
        {
            FuelleAlle(host);
            return;
        }
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add
                when e.NewStartingIndex <= kinder.Count:
                for (var i = 0; i < e.NewItems!.Count; i++)
                {
                    kinder.Insert(e.NewStartingIndex + i, Container(e.NewStartingIndex + i));
                }
                return;
            case NotifyCollectionChangedAction.Remove
                when e.OldStartingIndex + e.OldItems!.Count <= kinder.Count:
                for (var i = 0; i < e.OldItems.Count; i++)
                {
                    Entferne(host, e.OldStartingIndex);
                }
                return;
            case NotifyCollectionChangedAction.Replace
                when e.NewStartingIndex + e.NewItems!.Count <= kinder.Count:
                for (var i = 0; i < e.NewItems.Count; i++)
                {
                    Entferne(host, e.NewStartingIndex + i);
                    kinder.Insert(e.NewStartingIndex + i, Container(e.NewStartingIndex + i));
                }
                return;
            case NotifyCollectionChangedAction.Move
                when e.OldStartingIndex < kinder.Count && e.NewStartingIndex < kinder.Count:
                var container = kinder[e.OldStartingIndex];
                kinder.RemoveAt(e.OldStartingIndex);
                kinder.Insert(e.NewStartingIndex, container);
                return;
        }
        FuelleAlle(host);
    }

    private void Entferne(Panel host, int index)
    {
        var kind = host.Children[index];
        host.Children.RemoveAt(index);
        Raeume(kind);
    }

    private void MeldeDeckel(int anzahl)
    {
        if (_deckelGemeldet)
        {
            return;
        }
        _deckelGemeldet = true;
        var ausnahme = new InvalidOperationException(
            $"{anzahl} Elemente in einem nicht virtualisierenden Panel: gezeigt werden die ersten {Deckel}. "
            + "Für grosse Listen ein VirtualizingStackPanel als ItemsPanel nehmen.");
        if (!Anwendung.MeldeAusnahme(ausnahme))
        {
            throw ausnahme;
        }
    }
}

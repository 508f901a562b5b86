/*
 * Keeps a selection model (Auswahl) in step with the item list, the SelectedItem and SelectedIndex
 * properties and the IsSelected flag on each item container. Changes can start from four places:
 * property assignments, a container's IsSelected flag, changes to the item list, or the model
 * itself. Each route ends in Uebernimm, which copies the model's state back to the properties and
 * containers. While Uebernimm or Markiere writes those values, the _synchron flag is set, so the
 * change callbacks ignore the write instead of feeding it back into the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Steuerelement, das Elemente aus seiner Liste auswählen lässt.
/// </summary>
[DefaultEvent("SelectionChanged")]
public abstract class Selector : ItemsControl
{
    public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
        EventManager.Register<SelectionChangedEventArgs>(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(Selector));

    /// <summary>Die Stelle der ersten Auswahl.</summary>
    public static readonly WellavikProperty<int> SelectedIndexProperty =
        WellavikProperty.Register<Selector, int>(
            nameof(SelectedIndex),
            new PropertyMetadata<int>(-1)
            {
                // –1 heißt: keine Stelle.
                Validierung = i => i >= -1,
                Geaendert = static (o, _, neu) => ((Selector)o).IndexGesetzt(neu)
            });

    /// <summary>Das Element.</summary>
    public static readonly WellavikProperty<object?> SelectedItemProperty =
        WellavikProperty.Register<Selector, object?>(
            nameof(SelectedItem),
            new PropertyMetadata<object?>(null)
            {
                Geaendert = static (o, _, neu) => ((Selector)o).ElementGesetzt(neu)
            });

    /// <summary>
    /// Ob der Container zu einem ausgewählten Element gehört.
    /// </summary>
    public static readonly WellavikProperty<bool> IsSelectedProperty =
        WellavikProperty.RegisterAttached<Selector, bool>(
            "IsSelected",
            new PropertyMetadata<bool>(false)
            {
                Geaendert = static (o, _, neu) => ContainerGeaendert(o, neu)
            });

    /// <summary>
    /// Set while this class writes selection values itself. The callbacks IndexGesetzt,
    /// ElementGesetzt and ContainerGeaendert return early while it is true. Writers save the old
    /// value and restore it, so nested writes leave it set until the outermost one finishes.
    /// </summary>
    private bool _synchron;

    protected Selector()
    {
        // The model gets delegates rather than a snapshot, so each call reads the current Items
        // count and elements.
        Auswahl = new(() => Items.Count, LiesElement);
        Auswahl.Geaendert += AuswahlGeaendert;
    }

    public event RoutedEventHandler<SelectionChangedEventArgs>? SelectionChanged
    {
        add => this.AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>
    /// Die erste Stelle der Auswahl; –1, wenn sie leer ist.
    /// </summary>
    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>
    /// Das erste ausgewählte Element; null, wenn nichts gewählt ist.
    /// </summary>
    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// Alle ausgewählten Elemente.
    /// </summary>
    public IReadOnlyList<object?> SelectedItems => Auswahl.Ausgewaehlt;

    /// <summary>
    /// Wählt das Element des Containers.
    /// </summary>
    internal void WaehleNur(UIElement container)
    {
        // A negative index means the generator has no item for this container; the call then
        // throws instead of selecting anything.
        var stelle = ItemContainerGenerator.IndexFromContainer(container);
        if (stelle < 0)
            throw new InvalidOperationException("Der Container zeigt kein Element.");
        Auswahl.Waehle(LiesElement(stelle), stelle);
    }

    public static bool GetIsSelected(UIElement container)
    {
        ArgumentNullException.ThrowIfNull(container);
        return container.GetValue(IsSelectedProperty);
    }

    public static void SetIsSelected(UIElement container, bool wert)
    {
        ArgumentNullException.ThrowIfNull(container);
        container.SetValue(IsSelectedProperty, wert);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SelectorAutomationPeer(this);

    protected Auswahlmodell Auswahl { get; }

    protected override void PrepareContainerForItemOverride(UIElement container, object item)
    {
        base.PrepareContainerForItemOverride(container, item);
        // New or reused containers take their flag from the model, not from any value they carried
        // before.
        Markiere(container, Auswahl.IstAusgewaehlt(item));
    }

    protected override void ClearContainerForItemOverride(UIElement container, object item)
    {
        base.ClearContainerForItemOverride(container, item);
        // Der Generator benutzt die Container weiter. Ohne diese Zeile gilt ein
        // wiederverwendeter Container noch als ausgewählt.
        Markiere(container, false);
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // If Passt rejects the change arguments, the index-based adjustments below are skipped and
        // the whole selection is checked against the list instead.
        if (ItemCollection.Passt(e))
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Positions stored in the model are shifted by the number of inserted
                    // elements, starting at the insertion point.
                    Auswahl.Verschiebe(e.NewStartingIndex, e.NewItems!.Count);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Auswahl.Verschiebe(e.OldStartingIndex, -e.OldItems!.Count);
                    // After the shift, removed elements that no longer occur anywhere in the list
                    // are dropped from the selection; ErsatzStelle says where a lost selection
                    // moves.
                    Auswahl.Bereinige(e.OldItems, NochDa, ErsatzStelle);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Auswahl.Bereinige(e.OldItems!, NochDa, ErsatzStelle);
                    break;
                default:
                    // Any other action is treated as one element leaving OldStartingIndex and
                    // arriving at NewStartingIndex.
                    Auswahl.Verschiebe(e.OldStartingIndex, -1);
                    Auswahl.Verschiebe(e.NewStartingIndex, 1);
                    break;
            }
        }
        else
        {
            BereinigeAlles();
        }
        // Runs after every list change so SelectedIndex follows shifted positions even when the
        // selected elements stay the same.
        Uebernimm();
    }

    /// <summary>
    /// Wohin eine verlorene Auswahl rückt; –1 heißt: nirgends.
    /// </summary>
    protected virtual int ErsatzStelle() => -1;

    /// <summary>
    /// Linear search with Items.IndexOf, so one call costs time in proportion to the list length.
    /// </summary>
    private bool NochDa(object? element) => Items.IndexOf(element) >= 0;

    private void BereinigeAlles()
    {
        int anzahl = Items.Count;
        if (anzahl == 0)
        {
            // With an empty list the check always fails, so every selected element is dropped.
            Auswahl.Bereinige(_ => false, ErsatzStelle);
            return;
        }

        // Bei wenigen gewählten Elementen genügt die Suche in der Liste,
        // bei vielen hilft eine Menge der vorhandenen Elemente.
        if (Auswahl.Ausgewaehlt.Count <= 16)
        {
            Auswahl.Bereinige(NochDa, ErsatzStelle);
            return;
        }

        // One pass over all items builds the set; after that each membership test takes roughly
        // constant time, instead of a linear IndexOf for each of more than 16 selected elements.
        var vorhanden = new HashSet<object?>();
        for (int i = 0; i < anzahl; i++)
            vorhanden.Add(LiesElement(i));
        Auswahl.Bereinige(vorhanden.Contains, ErsatzStelle);
    }

    /// <summary>
    /// Wird vor dem Auslösen von <see cref="SelectionChanged"/> aufgerufen.
    /// </summary>
    protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
    {
    }

    private void AuswahlGeaendert(IReadOnlyList<object?> hinzu, IReadOnlyList<object?> weg)
    {
        // The properties and containers are updated before handlers run, so handlers already read
        // the new selection.
        Uebernimm();
        var e = new SelectionChangedEventArgs(SelectionChangedEvent, hinzu, weg);
        try
        {
            // If MeldeAusnahme returns true, the exception is swallowed and the event is still
            // raised. If it returns false, the exception propagates and RaiseEvent is skipped.
            OnSelectionChanged(e);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
        }
        RaiseEvent(e);
    }

    /// <summary>
    /// Überträgt die Auswahl auf <see cref="SelectedItem"/>, <see cref="SelectedIndex"/>
    /// und die Container.
    /// </summary>
    private void Uebernimm()
    {
        var ausgewaehlt = Auswahl.Ausgewaehlt;
        // Only the first selected element is shown in SelectedItem; the rest are reachable through
        // SelectedItems.
        object? element = ausgewaehlt.Count > 0 ? ausgewaehlt[0] : null;
        int stelle = -1;
        if (ausgewaehlt.Count > 0)
        {
            // Die zuletzt gewählte Stelle gilt, solange sie noch auf das Element zeigt;
            // sonst wird es in der Liste gesucht.
            var zuletzt = Auswahl.ZuletztGewaehlt;
            // This matters when the list holds equal elements. In A, B, B with the last choice at
            // 2 and B selected, the check keeps 2, while IndexOf would give 1.
            stelle = zuletzt >= 0 && zuletzt < Items.Count && Equals(LiesElement(zuletzt), element)
                ? zuletzt
                : Items.IndexOf(element);
        }
        var vorher = _synchron;
        _synchron = true;
        try
        {
            SelectedItem = element;
            SelectedIndex = stelle;

            var panel = ItemsHost;
            if (panel != null)
            {
                foreach (UIElement kind in panel.Children)
                {
                    // Panel children that HatElement rejects are left unmarked.
                    if (!HatElement(kind))
                        continue;
                    var wert = Auswahl.IstAusgewaehlt(ItemContainerGenerator.ItemFromContainer(kind));
                    Markiere(kind, wert);
                }
            }
        }
        finally
        {
            _synchron = vorher;
        }
    }

    private void Markiere(UIElement container, bool ausgewaehlt)
    {
        // An unchanged value is skipped, so no change callback runs and _synchron is not touched.
        if (container.GetValue(IsSelectedProperty) == ausgewaehlt)
            return;
        var vorher = _synchron;
        _synchron = true;
        try
        {
            // With _synchron set, ContainerGeaendert ignores this write and does not call Fuege or
            // Entferne on the model.
            container.SetValue(IsSelectedProperty, ausgewaehlt);
        }
        finally
        {
            _synchron = vorher;
        }
    }

    /// <summary>Der Zeiger ist gesetzt worden – nachträglich, per Zuweisung.</summary>
    private void IndexGesetzt(int index)
    {
        // Die Uebernahme hat den Zeiger gesetzt, nicht der Mensch.
        if (_synchron)
            return;
        // A value in range selects that element, with the index passed along for equal elements.
        if (index >= 0 && index < Items.Count)
        {
            Auswahl.Waehle(LiesElement(index), index);
            return;
        }
        // Out-of-range values include -1 and values at or beyond Count; validation already rejects
        // anything below -1. With nothing selected, Uebernimm writes the real state back: setting
        // 5 on three items reverts SelectedIndex to -1.
        if (Auswahl.Ausgewaehlt.Count > 0)
            Auswahl.Leere();
        else
            Uebernimm();
    }

    /// <summary>Das Element ist gesetzt worden – nachträglich, per Zuweisung.</summary>
    private void ElementGesetzt(object? element)
    {
        if (_synchron)
            return;
        // A null or absent element gives -1 and is handled like an out-of-range index.
        var stelle = element is null ? -1 : Items.IndexOf(element);
        if (stelle >= 0)
        {
            // When equal elements occur, IndexOf supplies the first position.
            Auswahl.Waehle(element, stelle);
            return;
        }
        if (Auswahl.Ausgewaehlt.Count > 0)
            Auswahl.Leere();
        else
            Uebernimm();
    }

    /// <summary>
    /// Der Container meldet seinen Zustand.
    /// </summary>
    private static void ContainerGeaendert(WellavikObject o, bool ausgewaehlt)
    {
        // Only containers whose owning control is a Selector react, and only when that Selector is
        // not writing values itself.
        if (o is not UIElement container
            || ItemsControl.ItemsControlFromItemContainer(container) is not Selector selector
            || selector._synchron)
            return;

        if (!HatElement(container))
            return;

        var element = selector.ItemContainerGenerator.ItemFromContainer(container);
        // A flag set on the container adds its element to the selection, and a cleared flag
        // removes it. The model then reports back through AuswahlGeaendert.
        if (ausgewaehlt)
            selector.Auswahl.Fuege(element);
        else
            selector.Auswahl.Entferne(element);
    }
}

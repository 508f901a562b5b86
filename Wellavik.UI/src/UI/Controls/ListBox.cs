using System;
using System.Collections.Generic;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine vertikale Liste auswählbarer Einträge.
/// </summary>
/// <remarks>
/// Die Liste liegt in einem <see cref="ScrollViewer"/>. Ohne eigenes Bild ordnet ein
/// <see cref="VirtualizingStackPanel"/> die Einträge. Gewählte Einträge lassen sich, wenn die
/// Liste das Umordnen erlaubt, per Ziehen verschieben oder in eine andere Liste ablegen.
/// </remarks>
public class ListBox : Selector
{
    /// <summary>Der Kennzeichner der <see cref="SelectionMode"/>.</summary>
    public static readonly WellavikProperty<SelectionMode> SelectionModeProperty =
        WellavikProperty.Register<ListBox, SelectionMode>(
            nameof(SelectionMode),
            new PropertyMetadata<SelectionMode>(UI.Controls.SelectionMode.Single)
            {
                Validierung = static m => m <= SelectionMode.Extended,
                Geaendert = static (o, _, neu) => ((ListBox)o).Auswahl.Modus = neu
            });

    /// <summary>Das vorgegebene Bild der Einträge: ein virtualisierender Stapel.</summary>
    private static readonly ItemsPanelTemplate Virtuell =
        new(static () => new VirtualizingStackPanel());

    /// <summary>Die vorgegebene Haut – der Rahmen, der Rollstreifen und die Einträge.</summary>
    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<ListBox>(static (_, k) => Rahmen(k));

    /// <summary>Meldet die Zuhörer für Tasten, Ziehen und Fokus an.</summary>
    static ListBox()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(
            typeof(ListBox), UIElement.KeyDownEvent,
            static (s, e) => ((ListBox)s).TasteRunter(e));
        // Die Einträge liegen im Rollkasten der Vorlage: die Liste nimmt ihre Tasten, bevor er sie zum Rollen nimmt.
        EventManager.RegisterClassHandler<KeyEventArgs>(
            typeof(ListBoxItem), UIElement.KeyDownEvent,
            static (s, e) => (ItemsControl.ItemsControlFromItemContainer((ListBoxItem)s) as ListBox)?.TasteRunter(e));

        RegistriereZiehen();

        EventManager.RegisterClassHandler<RoutedEventArgs>(
            typeof(ListBox), UIElement.GotFocusEvent,
            static (s, e) => { if (s == e.Source) ((ListBox)s).FokusWeiterreichen(); });
    }

    /// <inheritdoc/>
    public ListBox()
    {
        // ohne eigenes Bild die Vorgabe: der virtuelle Stapel
        SetValue(ItemsPanelProperty, Virtuell, Vorrang.Vorgabe);
        Automation.Rolle = AutomationRolle.Liste;
    }

    /// <summary>Wie viele Einträge gleichzeitig gewählt sein dürfen.</summary>
    public SelectionMode SelectionMode
    {
        get => GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Baut den Rahmen der Liste: den Streifen und die Leiste darin.
    /// </summary>
    /// <param name="k">Der Vorlagenkontext.</param>
    public static Border Rahmen(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);

        ScrollViewer bahn = k.Teil<ScrollViewer>("PART_ScrollViewer",
            new ScrollViewer { Content = ElementPanel(k) });
        Border rahmen = new() { Child = bahn };

        k.Binde(rahmen, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rahmen, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
        k.Binde(rahmen, Border.CornerRadiusProperty, CornerRadiusProperty);
        k.Binde(bahn, MarginProperty, PaddingProperty);
        return rahmen;
    }

    /// <summary>
    /// Rollt die Liste so, dass der Eintrag <paramref name="item"/> darin sichtbar ist.
    /// </summary>
    /// <param name="item">Der Eintrag, der sichtbar werden soll.</param>
    public void ScrollIntoView(object? item) => BringIndexIntoView(Items.IndexOf(item));

    /// <summary>
    /// Wählt alle Einträge, sofern die <see cref="SelectionMode"/> das erlaubt.
    /// </summary>
    public void SelectAll() => Auswahl.AlleAuswaehlen();

    /// <summary>
    /// Hebt die Wahl aller Einträge auf.
    /// </summary>
    public void UnselectAll() => Auswahl.Leere();

    /// <summary>
    /// Ein Eintrag, der schon ein <see cref="ListBoxItem"/> ist, dient selbst als Träger.
    /// </summary>
    /// <param name="item">Der Eintrag.</param>
    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is ListBoxItem;

    /// <summary>Erzeugt einen neuen <see cref="ListBoxItem"/> als Träger eines Eintrags.</summary>
    protected override UIElement GetContainerForItemOverride() => new ListBoxItem();

    /// <summary>
    /// Welcher Eintrag den Fokus bekommt: der aktuelle, sonst der gewählte, sonst der erste; -1 bei leerer Liste.
    /// </summary>
    protected int FokusIndex =>
        Auswahl.Aktuell >= 0 ? Auswahl.Aktuell
        : SelectedIndex >= 0 ? SelectedIndex
        : Items.Count > 0 ? 0
        : -1;

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Size ergebnis = base.ArrangeOverride(endgroesse);
        TabHalte();
        if (_fokusZiel >= 0 && ItemContainerGenerator.ContainerFromIndex(_fokusZiel) is { } ziel)
        {
            _fokusZiel = -1;
            ziel.Focus();
        }
        return ergebnis;
    }

    /// <summary>
    /// Ordnet die Liste nach einem Wechsel der Auswahl neu an, damit der Tabstopp nachzieht.
    /// </summary>
    /// <param name="e">Das Ereignis mit der alten und der neuen Auswahl.</param>
    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);

        InvalidateArrange();
    }

    /// <summary>
    /// Macht den Fokuseintrag zum einzigen Tabstopp unter den Einträgen.
    /// </summary>
    private void TabHalte()
    {
        UIElement? ziel = ItemContainerGenerator.ContainerFromIndex(FokusIndex);
        if (ItemsHost is { } e)
            foreach (UIElement k in e.Children)
                if (k is ListBoxItem d)
                    d.SetValue(IsTabStopProperty, d == ziel, Vorrang.Vorgabe);

        // die Liste selbst ist nur Tabstopp, solange der Fokuseintrag keinen Träger hat
        SetValue(IsTabStopProperty, ziel == null, Vorrang.Vorgabe);
    }

    /// <summary>Nimmt einen Druck auf einen Eintrag auf.</summary>
    internal void Geklickt(ListBoxItem item, PointerEventArgs e)
    {
        int index = ItemContainerGenerator.IndexFromContainer(item);
        if (index < 0) return;

        if (e.GeaenderteTaste == ZeigerTasten.Rechts)
        {
            if (!item.IsSelected)
                Auswahl.Klicke(index, ModifierKeys.None);
            else
                Auswahl.SetzeAktuell(index);
            return;
        }

        if (CanReorderItems && e.Modifikatoren == ModifierKeys.None && item.IsSelected)
        {
            _klickAufGewaehlt = index;
            return;
        }

        Auswahl.Klicke(index, e.Modifikatoren);
    }

    /// <summary>
    /// Folgt dem Fokus eines Trägers: der <see cref="ListBoxItem"/> ruft hier, wenn er den Fokus bekommt.
    /// </summary>
    internal void ContainerFokussiert(ListBoxItem item)
    {
        int index = ItemContainerGenerator.IndexFromContainer(item);
        if (index < 0) return;

        Auswahl.SetzeAktuell(index);
        TabHalte();
    }

    /// <summary>
    /// Reicht den Fokus, den die Liste selbst bekommen hat, an den Fokuseintrag weiter.
    /// </summary>
    private void FokusWeiterreichen()
    {
        int index = FokusIndex;
        if (index < 0) return;

        BringIndexIntoView(index);

        // im Rollbild schon, sonst nach dem Anordnen, sobald sein Bild da ist
        if (ItemContainerGenerator.ContainerFromIndex(index) is { } k)
        {
            k.Focus();
            return;
        }

        _fokusZiel = index;
        InvalidateArrange();
    }

    /// <summary>Der Eintrag, den die Liste weiterreichen soll, sobald er ein Bild hat.</summary>
    private int _fokusZiel = -1;

    /// <summary>Leitet Tastenbefehle an die <see cref="Auswahl"/> weiter.</summary>
    private void TasteRunter(KeyEventArgs e)
    {
        if (e.Handled) return;

        int anzahl = Items.Count;
        if (anzahl == 0) return;

        ModifierKeys mod = e.Modifikatoren;
        int jetzt = FokusIndex;
        int neu;

        // eine Unterklasse kann das Ziel selbst bestimmen
        if (Navigationsziel(e.Key, jetzt, anzahl) is { } ziel)
        {
            if (ziel < 0) return;
            e.Handled = true;
            neu = Math.Clamp(ziel, 0, anzahl - 1);
            Auswahl.Navigiere(neu, mod);
            BringIndexIntoView(neu);
            _fokusZiel = neu;
            if (ItemContainerGenerator.ContainerFromIndex(neu) is { } g)
            {
                _fokusZiel = -1;
                g.Focus();
            }
            InvalidateArrange();
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                neu = jetzt - 1;
                break;
            case Key.Down:
                neu = jetzt + 1;
                break;
            case Key.Home:
                neu = 0;
                break;
            case Key.End:
                neu = anzahl - 1;
                break;
            case Key.PageUp:
                neu = jetzt - Seite();
                break;
            case Key.PageDown:
                neu = jetzt + Seite();
                break;
            case Key.Space:
                if (mod is not (ModifierKeys.None or ModifierKeys.Control))
                    return;
                Auswahl.SetzeAktuell(jetzt);
                Auswahl.Leertaste(mod);
                e.Handled = true;
                return;
            case Key.A when mod == ModifierKeys.Control && SelectionMode != SelectionMode.Single:
                Auswahl.AlleAuswaehlen();
                e.Handled = true;
                return;

            case Key.Left:
            case Key.Right:
                return;

            default:
                return;
        }

        e.Handled = true;

        neu = Math.Clamp(neu, 0, anzahl - 1);
        Auswahl.Navigiere(neu, mod);

        BringIndexIntoView(neu);

        // ohne Träger holt das Anordnen den Fokus nach
        _fokusZiel = neu;
        if (ItemContainerGenerator.ContainerFromIndex(neu) is { } k)
        {
            _fokusZiel = -1;
            k.Focus();
        }

        InvalidateArrange();
    }

    /// <summary>
    /// Das Ziel einer Taste, wenn eine Unterklasse es selbst bestimmt, sonst <c>null</c>;
    /// ein negativer Wert verwirft die Taste.
    /// </summary>
    /// <param name="taste">Die Taste, die gedrückt wurde.</param>
    /// <param name="jetzt">Der Eintrag, bei dem der Befehl jetzt steht.</param>
    /// <param name="anzahl">Wie viele Einträge die Liste hält.</param>
    protected virtual int? Navigationsziel(Key taste, int jetzt, int anzahl) => null;

    /// <summary>Wie viele Einträge Seite auf und ab mitnimmt.</summary>
    private int Seite()
    {
        if (ItemsHost?.VisualParent is not ScrollViewer bahn)
            return 1;
        double hoehe = ZeilenHoehe(FokusIndex);
        return hoehe > 0d ? Math.Max((int)(bahn.ViewportSize.Height / hoehe) - 1, 1) : 1;
    }

    // ────────────────────────────────── Einträge von Hand ziehen ──

    /// <summary>Erkennt, wann aus einem Druck ein Zug wird.</summary>
    private readonly Ziehbeginn _ziehbeginn = new();

    /// <summary>Die Marke, die beim Ziehen die Einfügestelle zeigt.</summary>
    private readonly Ablagemarke _marke = new();

    /// <summary>Ein gewählter Eintrag, der erst beim Loslassen gewählt wird, wenn kein Zug daraus wird.</summary>
    private int _klickAufGewaehlt = -1;

    /// <summary>Der Zuhörer für Zeigerbewegungen, solange ein Druck aussteht.</summary>
    private RoutedEventHandler<PointerEventArgs>? _bewegt;

    /// <summary>
    /// Meldet die Zuhörer für Drücken, Loslassen und das Ziehen über der Liste an.
    /// </summary>
    private static void RegistriereZiehen()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(ListBox), UIElement.PreviewPointerPressedEvent,
            static (s, e) => ((ListBox)s).ZiehDruck(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(ListBox), UIElement.PreviewPointerReleasedEvent,
            static (s, _) => ((ListBox)s).ZiehLos());
        EventManager.RegisterClassHandler<DragEventArgs>(
            typeof(ListBox), UIElement.DragEnterEvent,
            static (s, e) => ((ListBox)s).Darueber(e));
        EventManager.RegisterClassHandler<DragEventArgs>(
            typeof(ListBox), UIElement.DragOverEvent,
            static (s, e) => ((ListBox)s).Darueber(e));
        EventManager.RegisterClassHandler<DragEventArgs>(
            typeof(ListBox), UIElement.DragLeaveEvent,
            static (s, _) => ((ListBox)s)._marke.Verberge());
        EventManager.RegisterClassHandler<DragEventArgs>(
            typeof(ListBox), UIElement.DropEvent,
            static (s, e) => ((ListBox)s).Abgelegt(e));
    }

    private void ZiehDruck(PointerEventArgs e)
    {
        if (!CanReorderItems ||
            e.GeaenderteTaste != ZeigerTasten.Links ||
            ContainerVon(e.Source as Visual) == null)
            return;
        _ziehbeginn.Druck(e.PositionIn(this));
        _bewegt ??= (_, b) => ZiehBewegt(b);
        // nie doppelt angemeldet
        RemoveHandler(UIElement.PointerMovedEvent, _bewegt);
        AddHandler(UIElement.PointerMovedEvent, _bewegt);
    }

    /// <summary>Packt das Zuhören auf der Liste wieder ein, wenn der Zug vorbei ist.</summary>
    private void HoereNichtMehr()
    {
        if (_bewegt != null)
            RemoveHandler(UIElement.PointerMovedEvent, _bewegt);
    }

    private void ZiehLos()
    {
        _ziehbeginn.Los();
        HoereNichtMehr();
        int index = _klickAufGewaehlt;
        _klickAufGewaehlt = -1;
        if (index >= 0 && index < Items.Count)
            Auswahl.Klicke(index, ModifierKeys.None);
    }

    private void ZiehBewegt(PointerEventArgs e)
    {
        if (!_ziehbeginn.Gedrueckt ||
            !_ziehbeginn.Ueberschritten(e.PositionIn(this)) || !CanReorderItems)
            return;
        _klickAufGewaehlt = -1;
        HoereNichtMehr();

        List<object> gewaehlt = [];
        for (int i = 0; i < Items.Count && gewaehlt.Count < Listenziehen.MaxEintraege; i++)
            if (Items[i] is { } eintrag && Auswahl.IstAusgewaehlt(eintrag))
                gewaehlt.Add(eintrag);
        if (gewaehlt.Count == 0) return;

        // nur aus einer veränderbaren Liste lassen sich die Einträge beim Ablegen entfernen
        var liste = Listenziehen.Veraenderbar(this);
        DragDrop.DoDragDrop(
            this,
            Listenziehen.Daten(new ListenEintraege(this, gewaehlt, _ => liste)),
            DragDropEffects.Copy | DragDropEffects.Move);
    }

    /// <summary>Der Eintrag, an dem diese Liste den Zeiger hält – sofern darin einer steckt.</summary>
    private ListBoxItem? ContainerVon(Visual? v)
    {
        for (int i = 0; v != null && v != this && i < MaxBaumTiefe; v = v.VisualParent, i++)
            if (v is ListBoxItem { } eintrag &&
                ItemContainerGenerator.IndexFromContainer(eintrag) >= 0)
                return eintrag;
        return null;
    }

    private void Darueber(DragEventArgs e)
    {
        if (e.Handled) return;

        ListenEintraege? daten = Listenziehen.Eintraege(e);
        if (daten == null || Listenziehen.Veraenderbar(this) == null)
        {
            e.Effects = DragDropEffects.None;
            _marke.Verberge();
            return;
        }

        (int _, double linie) = Einfuegestelle(e);
        _marke.Zeige(this, 0d, linie, Bounds.Width);
        // innerhalb der eigenen Liste wird nur verschoben
        if (daten.Quelle == this)
            e.Effects = e.AllowedEffects & DragDropEffects.Move;

        e.Handled = true;
    }

    private void Abgelegt(DragEventArgs e)
    {
        _marke.Verberge();
        if (e.Handled || Listenziehen.Eintraege(e) is not { } daten ||
            Listenziehen.Veraenderbar(this) is not { } liste)
            return;

        int index = Einfuegestelle(e).index;
        bool verschieben = daten.Quelle == this || e.Effects == DragDropEffects.Move;
        if (!Listenziehen.Lege(liste, index, daten, verschieben))
            return;
        e.Effects = verschieben ? DragDropEffects.Move : DragDropEffects.Copy;
        e.Handled = true;

        // die abgelegten Einträge bilden danach die Auswahl
        Auswahl.Leere();
        foreach (object g in daten.Eintraege)
            Auswahl.Fuege(g);
        ScrollIntoView(daten.Eintraege[0]);
    }

    /// <summary>
    /// Die Stelle, an der eine Ablage einfügt, und die Höhe der Marke in der Liste.
    /// </summary>
    /// <param name="e">Das Ereignis mit der Lage des Zeigers.</param>
    private (int index, double linie) Einfuegestelle(DragEventArgs e)
    {
        double y = e.GetPosition(this).Y;
        int vorIndex = int.MaxValue;
        double vorOben = 0d;
        int letzter = -1;
        double letzterUnten = 0d;

        if (ItemsHost is { } host)
            foreach (UIElement k in host.Children)
            {
                if (k is not ListBoxItem eintrag) continue;
                int i = ItemContainerGenerator.IndexFromContainer(eintrag);
                if (i < 0) continue;

                double oben = y - e.GetPosition(eintrag).Y;
                double hoehe = eintrag.Bounds.Height;
                // vor dem ersten Eintrag, dessen Mitte unter dem Zeiger liegt
                if (y < oben + hoehe / 2d && i < vorIndex)
                {
                    vorIndex = i;
                    vorOben = oben;
                }
                if (i > letzter)
                {
                    letzter = i;
                    letzterUnten = oben + hoehe;
                }
            }

        if (vorIndex != int.MaxValue)
            return (vorIndex, vorOben);
        if (letzter < 0)
            return (Items.Count, 0d);
        return (letzter + 1, letzterUnten);
    }
}

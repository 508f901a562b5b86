using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Basis der Menüsteuerungen <see cref="Menu"/> und
/// <see cref="ContextMenu"/>: die Einträge, die Liste der offenen Menüs und
/// das Schließen bei einem Druck an beliebiger Stelle außerhalb.
/// </summary>
public abstract class MenuBase : ItemsControl
{
    static MenuBase()
    {
        // Registered for handled events as well, so outside presses close menus even after another
        // handler took the press.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), PreviewPointerPressedEvent,
            (s, e) => DruckIrgendwo((Fensterwurzel)s, e), true);
    }

    protected MenuBase()
    {
        // Ein Menü ist eine eigene Fokuseinheit.
        FocusManager.SetIsFocusScope(this, true);
        Automation.Rolle = AutomationRolle.Menue;
    }

    /// <summary>
    /// MenuItem and Separator items are used as they are; any other item is wrapped in a new
    /// MenuItem.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is MenuItem or Separator;
    protected override UIElement GetContainerForItemOverride() => new MenuItem();
    protected override void PrepareContainerForItemOverride(UIElement container, object item)
    {
        base.PrepareContainerForItemOverride(container, item);
        MenuItem.Vorbereiten(container, item, ItemTemplate);
    }

    internal KinderFolge Eintraege() => MenuItem.Kinder(this);

    // Die offenen Menüs dieses Threads: ein Druck außerhalb eines offenen
    // Menüs schließt es (s. DruckIrgendwo). Lebt pro Thread; Menüs ohne
    // Overlay-Ebene werden dort aus der Liste entfernt.
    [ThreadStatic]
    private static List<MenuBase> _offene;

    /// <summary>
    /// Klappt alle Einträge zu, meldet das Menü ab und gibt den Fokus zurück,
    /// wenn er im Menü stand und <paramref name="fokusZurueck"/> gesetzt ist.
    /// </summary>
    public virtual void SchliesseAlle(bool fokusZurueck = true)
    {
        foreach (var eintrag in Eintraege()) eintrag.IsSubmenuOpen = false;
        Abmelden();
        // Focus is returned only when it stood inside the menu.
        if (fokusZurueck && HatFokus) FocusManager.FokusZurueck(this);
    }

    /// <summary>
    /// Wahr, wenn der Fokus im Menü steht (das Menü selbst oder ein Element
    /// seines Fokusbereichs).
    /// </summary>
    public bool HatFokus
    {
        get
        {
            UIElement fokus = EingabeVerwaltung.Von(this)?.Fokus;
            return fokus != null && (fokus == this || FocusManager.GetFocusScope(fokus) == this);
        }
    }

    /// <summary>
    /// Trägt das Menü in die Liste der offenen Menüs dieses Threads ein.
    /// </summary>
    internal void Angemeldet()
    {
        var offene = _offene ??= new List<MenuBase>();
        // Each menu is listed at most once, so the single Remove in Abmelden takes it out
        // completely.
        if (!offene.Contains(this)) offene.Add(this);
    }

    internal void Abmelden() => _offene?.Remove(this);

    /// <summary>
    /// Meldet das Menü ab, sobald keiner seiner Einträge mehr aufgeklappt ist.
    /// </summary>
    internal virtual void PruefeAnmeldung()
    {
        foreach (var eintrag in Eintraege())
            if (eintrag.IsSubmenuOpen) return;
        Abmelden();
    }

    /// <summary>
    /// Ein Druck irgendwo im Fenster schließt jedes offene Menü dieses
    /// Fensters, in dem der Druckort NICHT liegt, ohne den Fokus zu versetzen,
    /// und gilt dann als behandelt.
    /// </summary>
    private static void DruckIrgendwo(Fensterwurzel wurzel, PointerEventArgs e)
    {
        if (_offene is not { Count: > 0 } offene) return;
        // The loop runs backwards, so RemoveAt and removals during SchliesseAlle do not skip
        // entries.
        for (int i = offene.Count - 1; i >= 0; i--)
        {
            // Ein Schließen kann die Liste während der Schleife verkürzen.
            if (i >= offene.Count) continue;
            MenuBase menue = offene[i];
            // Only menus whose overlay layer belongs to this window are closed here.
            if (OverlayEbene.Von(menue) != wurzel.Overlay)
            {
                // Menü eines anderen Fensters: bleibt, außer es hat keine
                // Overlay-Ebene mehr — dann fliegt es aus der Liste.
                if (OverlayEbene.Von(menue) is null) offene.RemoveAt(i);
                continue;
            }
            // A press without a Visual source counts as outside and closes every menu of this
            // window.
            if (!Enthaelt(menue, e.Source as Visual))
            {
                menue.SchliesseAlle(false); // kein Fokusraub am Fenster
                // The press is marked handled, so handlers that skip handled events ignore it.
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Wahr, wenn <paramref name="menue"/> in der Routing-Elternkette von
    /// <paramref name="element"/> liegt.
    /// </summary>
    private static bool Enthaelt(MenuBase menue, Visual element)
    {
        // The walk stops after MaxBaumTiefe steps, and an element deeper than that counts as
        // outside.
        var wache = MaxBaumTiefe;
        for (Visual h = element; h != null && wache-- > 0; h = h.RoutenEltern)
            if (h == menue) return true;
        return false;
    }
}

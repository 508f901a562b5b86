/*
 * Keeps a horizontal strip of SelectorBarItem entries in which at most one is selected. Each
 * change to Items rebuilds the strip through Baue, which hands each item its owner and key
 * handler, drops a selection whose item has left the list and adopts an item that is already
 * flagged. SelectedItem selects by setting the item's IsSelected flag. Waehle records the chosen
 * item, clears the previous item's flag and raises SelectionChanged.
 */
namespace Wellavik.UI.Controls;

using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

/// <summary>
/// Eine waagrechte Leiste von Registerkarten, von denen höchstens eine gewählt ist.
/// </summary>
[DefaultEvent(nameof(SelectionChanged))]
[ContentProperty(nameof(Items))]
public class SelectorBar : Control
{
    /// <summary>
    /// The selected item; Waehle is the only place that assigns it.
    /// </summary>
    private SelectorBarItem? _gewaehlt;
    private readonly StackPanel _leiste = new() { Orientation = Orientation.Horizontal };

    public SelectorBar()
    {
        Automation.Rolle = AutomationRolle.Registerliste;
        Focusable = false; // das fokussierbare Element ist je Eintrag die Schaltflche selbst
        Items = new System.Collections.ObjectModel.ObservableCollection<SelectorBarItem>();
        // Any add, remove, move or replace rebuilds the whole strip, so the panel's order always
        // follows Items.
        Items.CollectionChanged += (_, _) => Baue();
        AddVisualChild(_leiste);
    }

    /// <summary>Die Eintrge in der Reihenfolge der Anzeige.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SelectorBarItem> Items { get; }

    /// <summary>Der gewhlte Eintrag; <c>null</c>, solange keiner gewhlt ist.</summary>
    public SelectorBarItem? SelectedItem
    {
        get => _gewaehlt;
        set
        {
            if (value is not null && !Items.Contains(value))
            {
                throw new ArgumentException("Der Eintrag gehört nicht zu dieser Leiste.", nameof(value));
            }
            if (value is null)
            {
                Waehle(null);
            }
            else
            {
                value.IsSelected = true;
            }
        }
    }

    /// <summary>Eine Registerkarte wurde gewhlt oder die Wahl aufgehoben.</summary>
    public event EventHandler? SelectionChanged;

    internal void Waehle(SelectorBarItem? eintrag)
    {
        // Choosing the current item again returns here, so SelectionChanged does not fire twice.
        if (ReferenceEquals(eintrag, _gewaehlt))
        {
            return;
        }
        SelectorBarItem? alt = _gewaehlt;
        _gewaehlt = eintrag;
        if (alt is not null)
        {
            alt.IsSelected = false;
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Baue()
    {
        _leiste.Children.Clear();
        foreach (SelectorBarItem eintrag in Items)
        {
            eintrag.Besitzer = this;
            // An item still held by another panel is detached before joining the strip.
            if (eintrag.VisualParent is Panel herkunft)
            {
                herkunft.Children.Remove(eintrag);
            }
            _leiste.Children.Add(eintrag);
            // Removing Pfeil before adding it keeps repeated rebuilds from attaching it twice to
            // items that stay in the list.
            eintrag.RemoveHandler(KeyDownEvent, new RoutedEventHandler<KeyEventArgs>(Pfeil));
            eintrag.AddHandler<KeyEventArgs>(KeyDownEvent, new RoutedEventHandler<KeyEventArgs>(Pfeil), false);
        }
        // A selection whose item has left Items is cleared, which raises SelectionChanged.
        if (_gewaehlt is not null && !Items.Contains(_gewaehlt))
        {
            Waehle(null);
        }
        // Eine bereits vorbelegte Wahl wird übernommen.
        if (_gewaehlt is null && Items.FirstOrDefault(i => i.IsSelected) is { } vorbelegt)
        {
            Waehle(vorbelegt);
        }
    }

    /// <summary>Pfeiltasten, Pos1 und Ende bewegen die Wahl und den Fokus; die Wahl folgt dem Fokus.</summary>
    private void Pfeil(object? sender, KeyEventArgs e)
    {
        Key schritt = Schreibrichtung.Waagrecht(this, e.Key);
        // Keys already handled or pressed with any modifier are left alone.
        if (e.Handled || e.Modifikatoren != ModifierKeys.None || sender is not SelectorBarItem quelle)
        {
            return;
        }
        int platz = Items.IndexOf(quelle);
        // With three items and the focus on index 2, Right gives 3 and fails the range check
        // below, so the key stays unhandled; End gives 2.
        int ziel = schritt switch
        {
            Key.Right => platz + 1,
            Key.Left => platz - 1,
            Key.Home => 0,
            Key.End => Items.Count - 1,
            _ => -1
        };
        // On an empty list End gives -1 and is rejected here as well.
        if (ziel < 0 || ziel >= Items.Count)
        {
            return;
        }
        e.Handled = true;
        // The target is selected before it takes the focus.
        Items[ziel].IsSelected = true;
        Items[ziel].Focus();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        _leiste.Measure(verfuegbar);
        return _leiste.DesiredSize;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _leiste.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }
}

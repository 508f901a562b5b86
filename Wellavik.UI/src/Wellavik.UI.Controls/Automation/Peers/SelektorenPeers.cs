using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Die Hilfe für Listen — Bildlauf, Zeilennummer.
/// </summary>
internal static class Listenhilfe
{
    /// <summary>
    /// Die Bildlaufleiste der Liste, wenn sie einen Bildlaufbereich hat.
    /// </summary>
    internal static IScrollProvider? Bildlauf(ItemsControl liste)
    {
        // Scrolling is found only when the items host's direct visual parent is a ScrollViewer.
        // Otherwise the result is null, and the caller returns that null instead of the base
        // pattern.
        return liste.ItemsHost?.VisualParent is ScrollViewer bereich
            ? UIElementAutomationPeer.CreatePeerForElement(bereich).GetPattern(PatternInterface.Scroll) as IScrollProvider
            : null;
    }

    /// <summary>
    /// Der Name des Kopfs — Text oder gemeldetes Oberflächenelement.
    /// </summary>
    internal static string Kopfname(object? kopf)
    {
        // A null header, or one that is neither text nor an element, gives an empty name.
        return kopf switch
        {
            string text => text,
            UIElement anzeige => UIElementAutomationPeer.CreatePeerForElement(anzeige).GetName(),
            _ => ""
        };
    }

    /// <summary>
    /// Prüft die Indexposition in einer Liste.
    /// </summary>
    internal static void PruefeZeile(int row, int column, int anzahl)
    {
        // Valid rows are 0 to anzahl - 1. With anzahl 0, every row throws, and the message reads
        // "0 bis -1".
        if (row < 0 || row >= anzahl)
        {
            throw new ArgumentOutOfRangeException(nameof(row), row, $"Erlaubt ist 0 bis {anzahl - 1}.");
        }
        // A list has exactly one column, so only column 0 is valid.
        if (column != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(column), column, "Listen haben eine Spalte.");
        }
    }
}
/// <summary>
/// Stellt eine Liste von Einträgen dar.
/// </summary>
public class SelectorAutomationPeer : UIElementAutomationPeer, ISelectionProvider, IGridProvider
{
    /// <summary>
    /// Erstellt den Peer zu einer Liste.
    /// </summary>
    /// <param name="owner">Die Liste.</param>
    public SelectorAutomationPeer(Selector owner) : base(owner) { }
    private Selector Liste => (Selector)Owner;
    /// <summary>
    /// Ob mehrere Einträge zugleich gewählt werden können.
    /// </summary>
    public virtual bool CanSelectMultiple => Liste is ListBox feld && feld.SelectionMode != SelectionMode.Single;
    /// <summary>
    /// Ob eine Wahl verlangt wird.
    /// </summary>
    public virtual bool IsSelectionRequired => false;
    /// <summary>
    /// Die Zeilenzahl — die Einträge.
    /// </summary>
    public int RowCount => Liste.Items.Count;
    /// <summary>
    /// Die Spaltenzahl — eine.
    /// </summary>
    public int ColumnCount => 1;
    /// <inheritdoc />
    public override AutomationZustand GetZustand()
    {
        AutomationZustand zustand = base.GetZustand();
        return CanSelectMultiple ? zustand | AutomationZustand.Mehrfachauswahl : zustand;
    }

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.Selection or PatternInterface.Grid
            ? this
            : patternInterface == PatternInterface.Scroll
                ? Listenhilfe.Bildlauf(Liste)
                : base.GetPattern(patternInterface);

    /// <summary>
    /// Die Zahl der Einträge beim letzten Aufruf von
    /// <see cref="GetSelection"/>.
    /// </summary>
    internal int ZuletztAngesehen { get; private set; }

    /// <summary>
    /// Die gewählten Einträge.
    /// </summary>
    public IReadOnlyList<UIElement> GetSelection()
    {
        // Only containers in the items host's panel are inspected. A selected item that has no
        // container there is not returned.
        var gewaehlt = new List<UIElement>();
        int gezaehlt = 0;
        if (Liste.ItemsHost is Panel eintraege)
        {
            foreach (UIElement? oberflaeche in eintraege.Children)
            {
                // Every child is counted, selected or not, so ZuletztAngesehen is the number of
                // children looked at.
                gezaehlt++;
                // Children that the generator does not map to an item (index -1) are left out,
                // even when they are marked selected.
                if (oberflaeche is UIElement element && Selector.GetIsSelected(element)
                    && Liste.ItemContainerGenerator.IndexFromContainer(element) >= 0)
                {
                    gewaehlt.Add(element);
                }
            }
        }
        // This is set even when the items host is not a Panel; it is then 0.
        ZuletztAngesehen = gezaehlt;
        return gewaehlt;
    }

    /// <summary>
    /// Der Eintrag an der Indexposition.
    /// </summary>
    /// <param name="row">Die Zeile.</param>
    /// <param name="column">Die Spalte.</param>
    public UIElement? GetItem(int row, int column)
    {
        // The row is checked against Items.Count. The result can still be null when that row has
        // no container.
        Listenhilfe.PruefeZeile(row, column, RowCount);
        return Liste.ItemContainerGenerator.ContainerFromIndex(row);
    }
}

/// <summary>
/// Stellt eine Auswahl aus Einträgen dar.
/// </summary>
public class ComboBoxAutomationPeer : SelectorAutomationPeer, IExpandCollapseProvider, IValueProvider
{
    /// <summary>
    /// Erstellt den Peer zu einer Auswahl.
    /// </summary>
    /// <param name="owner">Die Auswahl.</param>
    public ComboBoxAutomationPeer(ComboBox owner) : base(owner) { }
    /// <summary>
    /// The constructor only accepts a ComboBox, so this cast holds.
    /// </summary>
    private ComboBox Box => (ComboBox)Owner;
    /// <summary>
    /// Ob das Aufklappfenster offen ist.
    /// </summary>
    public ExpandCollapseState ExpandCollapseState => Box.IsDropDownOpen
        ? ExpandCollapseState.Expanded
        : ExpandCollapseState.Collapsed;

    /// <summary>
    /// Was in der Textleiste steht oder der gewählte Eintrag.
    /// </summary>
    public string Value => Box.IsEditable
        ? Box.Text
        : Box.SelectionBoxItem switch
        {
            null => "",
            UIElement anzeige => UIElementAutomationPeer.CreatePeerForElement(anzeige).GetName(),
            var anderes => anderes.ToString() ?? ""
        };
    /// <summary>
    /// Ob die Textleiste nur anzeigt.
    /// </summary>
    public bool IsReadOnly => !Box.IsEditable || Box.IsReadOnly;
    /// <inheritdoc />
    public override AutomationZustand GetZustand()
        => base.GetZustand() | AutomationZustand.HatPopup
           | (Box.IsEditable ? AutomationZustand.Editierbar : AutomationZustand.Keiner);

    /// <inheritdoc />
    public override bool SetFocus()
    {
        // Die Textleiste; sie bekommt den Fokus.
        return Box is { IsEditable: true, Textfeld: { } feld } ? feld.Focus() : base.SetFocus();
    }
    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.Value or PatternInterface.ExpandCollapse
            ? this
            : base.GetPattern(patternInterface);
    /// <inheritdoc />
    public void Expand()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        Box.IsDropDownOpen = true;
    }
    /// <inheritdoc />
    public void Collapse()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        Box.IsDropDownOpen = false;
    }
    /// <inheritdoc />
    public void SetValue(string? value)
    {
        // Null is rejected before anything else, so it always gives ArgumentNullException.
        ArgumentNullException.ThrowIfNull(value);
        // A box that is not editable throws before the inactive check. A read-only box throws only
        // after it.
        if (!Box.IsEditable)
        {
            throw new InvalidOperationException(
                "Das Klappfeld ist nicht editierbar; einen Eintrag wählen.");
        }
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        if (Box.IsReadOnly)
        {
            throw new ElementNotEnabledException(
                "Wert setzen ist nicht möglich: Das Feld ist schreibgeschützt.");
        }
        Box.Text = value;
    }
}

/// <summary>
/// Stellt Seiten, aufgeteilt durch Karteikarten dar.
/// </summary>
public class TabControlAutomationPeer : SelectorAutomationPeer
{
    /// <summary>
    /// Erstellt den Peer zu einer Kartothek.
    /// </summary>
    /// <param name="owner">Die Kartothek.</param>
    public TabControlAutomationPeer(TabControl owner) : base(owner) { }
    /// <summary>
    /// Die Kartothek wählt immer eine Karteikarte.
    /// </summary>
    public override bool CanSelectMultiple => false;
    /// <summary>
    /// Die Kartothek verlangt eine Wahl.
    /// </summary>
    public override bool IsSelectionRequired => true;
}

/// <summary>
/// Stellt einen Eintrag dar.
/// </summary>
public class SelectorItemAutomationPeer : UIElementAutomationPeer, ISelectionItemProvider,
    IGridItemProvider, IScrollItemProvider
{
    /// <summary>
    /// Erstellt den Peer zu einem Eintrag.
    /// </summary>
    /// <param name="owner">Der Eintrag.</param>
    public SelectorItemAutomationPeer(UIElement owner) : base(owner) { }
    /// <summary>
    /// This is null when the owner is not an item container of a Selector. Row then gives -1, and
    /// the selection methods throw.
    /// </summary>
    private Selector? Liste => ItemsControl.ItemsControlFromItemContainer(Owner) as Selector;
    /// <summary>
    /// Ob er gewählt ist.
    /// </summary>
    public bool IsSelected => Selector.GetIsSelected(Owner);
    /// <summary>
    /// Die Liste.
    /// </summary>
    public UIElement? SelectionContainer => Liste;
    /// <summary>
    /// Die Zeile.
    /// </summary>
    public int Row => Liste?.ItemContainerGenerator.IndexFromContainer(Owner) ?? -1;
    /// <summary>
    /// Die Spalte — eine.
    /// </summary>
    public int Column => 0;
    /// <summary>
    /// Die Breite in Zeilen.
    /// </summary>
    public int RowSpan => 1;
    /// <summary>
    /// Die Breite in Spalten.
    /// </summary>
    public int ColumnSpan => 1;
    /// <summary>
    /// Die Liste, zu der der Eintrag gehört.
    /// </summary>
    public UIElement? ContainingGrid => Liste;
    /// <inheritdoc />
    public override int GetPositionInSet() => Row + 1;
    /// <inheritdoc />
    public override int GetSizeOfSet() => Liste?.Items.Count ?? 0;

    /// <inheritdoc />
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.SelectionItem or PatternInterface.GridItem
            or PatternInterface.ScrollItem
            ? this
            : base.GetPattern(patternInterface);

    /// <inheritdoc />
    public void Select()
    {
        // A missing list throws InvalidOperationException, and only after the inactive check.
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        (Liste ?? throw new InvalidOperationException("Der Eintrag gehört zu keiner Liste.")).WaehleNur(Owner);
    }
    /// <inheritdoc />
    public void AddToSelection()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Zur Auswahl hinzufügen");
        Selector feld = Liste ?? throw new InvalidOperationException("Der Eintrag gehört zu keiner Liste.");
        // Adding is refused only when some other item is already selected and the list's own peer
        // does not offer multiple selection. Adding an already selected item, or adding to an
        // empty selection, always passes. Since the list's peer is asked, overrides such as
        // TabControlAutomationPeer's are honoured.
        if (!IsSelected && feld.SelectedItems.Count > 0
            && UIElementAutomationPeer.CreatePeerForElement(feld) is not ISelectionProvider { CanSelectMultiple: true })
        {
            throw new InvalidOperationException("Die Liste erlaubt nur eine Auswahl.");
        }
        Selector.SetIsSelected(Owner, true);
    }
    /// <inheritdoc />
    public void RemoveFromSelection()
    {
        _ = ElementNotEnabledException.WennInaktiv(Owner, "Aus der Auswahl entfernen");
        Selector feld = Liste ?? throw new InvalidOperationException("Der Eintrag gehört zu keiner Liste.");
        // Removal is refused only for a selected item in a list whose peer requires a selection.
        // Removing an item that is not selected just sets false again.
        if (IsSelected && UIElementAutomationPeer.CreatePeerForElement(feld) is ISelectionProvider { IsSelectionRequired: true })
        {
            throw new InvalidOperationException("Hier muss ein Eintrag gewählt bleiben.");
        }
        Selector.SetIsSelected(Owner, false);
    }
    /// <inheritdoc />
    public void ScrollIntoView()
    {
        Selector? feld = Liste;
        // Row -1 means the owner has no index, so nothing is scrolled. Unlike the other actions,
        // there is no inactive check here.
        if (feld is not null && Row >= 0)
        {
            feld.BringIndexIntoView(Row);
        }
    }
}

/// <summary>
/// Stellt eine Karteikarte dar.
/// </summary>
public class TabItemAutomationPeer : SelectorItemAutomationPeer
{
    /// <summary>
    /// Erstellt den Peer zu einer Karteikarte.
    /// </summary>
    /// <param name="owner">Die Karteikarte.</param>
    public TabItemAutomationPeer(TabItem owner) : base(owner) { }
    /// <inheritdoc />
    public override string GetName()
    {
        string eigen = base.GetName();
        // A name set on the element wins. Only an empty name falls back to the tab's header, in
        // the same way as for GroupBox.
        return eigen.Length > 0 ? eigen : Listenhilfe.Kopfname(((TabItem)Owner).Header);
    }
}

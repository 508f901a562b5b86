using System;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Automation.Provider;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Eine Zeile des Baums und der Knoten, den sie zeigt: aufklappbar, wählbar,
/// als Zelle eines einspaltigen Gitters und, wo der Baum Kontrollkästchen zeigt,
/// umschaltbar.
/// </summary>
public class TreeViewItemAutomationPeer : UIElementAutomationPeer, IExpandCollapseProvider, ISelectionItemProvider, IGridItemProvider, IScrollItemProvider, IToggleProvider
{
    /// <summary>
    /// Höchstzahl der Geschwister bzw. Zeilen, die beim Suchen verglichen werden.
    /// </summary>
    public const int MaxGeschwisterSuche = 10000;

    public TreeViewItemAutomationPeer(TreeViewItem owner) : base(owner) { }

    private TreeViewItem Zeile => (TreeViewItem)Owner!;

    public ExpandCollapseState ExpandCollapseState
        => Zeile.HatKinder
            ? (Zeile.IsExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed)
            : ExpandCollapseState.LeafNode;

    public bool IsSelected => Zeile.IsSelected;

    /// <summary>
    /// Der Baum, nicht die Zeile.
    /// </summary>
    public UIElement? SelectionContainer => Zeile.Besitzer;

    public int Row => Zeile.Besitzer?.ItemContainerGenerator.IndexFromContainer(Zeile) ?? -1;

    public int Column => 0;

    public int RowSpan => 1;

    public int ColumnSpan => 1;

    public UIElement? ContainingGrid => Zeile.Besitzer;

    public ToggleState ToggleState => Zeile.IsChecked switch
    {
        true => ToggleState.On,
        false => ToggleState.Off,
        null => ToggleState.Indeterminate
    };

    public override int GetLevel() => Zeile.Knoten is null ? 0 : Zeile.Tiefe + 1;

    public override int GetPositionInSet() => Stelle() + 1;

    public override int GetSizeOfSet() => Groesse();

    #region Muster

    public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.ExpandCollapse or PatternInterface.GridItem or PatternInterface.SelectionItem
            or PatternInterface.ScrollItem => this,
        PatternInterface.Toggle when Zeile.HatHaken => this,
        _ => base.GetPattern(patternInterface)
    };

    public void Expand()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
        if (!Zeile.HatKinder)
            throw new InvalidOperationException("Der Knoten hat keine Kinder.");
        Zeile.IsExpanded = true;
    }

    public void Collapse()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
        if (!Zeile.HatKinder)
            throw new InvalidOperationException("Der Knoten hat keine Kinder.");
        Zeile.IsExpanded = false;
    }

    /// <summary>
    /// Über den Baum, nicht die Zeile.
    /// </summary>
    public void Select()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Wählen");
        Baum().Auswaehlen(Knoten(), Row);
    }

    public void AddToSelection()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Zur Auswahl hinzufügen");
        var baum = Baum();
        if (!IsSelected && baum.SelectionMode == SelectionMode.Single && baum.SelectedItems.Count > 0)
            throw new InvalidOperationException("Der Baum erlaubt nur eine Auswahl.");
        baum.AuswahlIntern.Fuege(Knoten());
    }

    public void RemoveFromSelection()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Aus der Auswahl entfernen");
        Baum().AuswahlIntern.Entferne(Knoten());
    }

    public void ScrollIntoView() => Baum().ScrollIntoView(Knoten(), Row);
    #endregion

    #region Schaltknopf
    /// <remarks>
    /// Der Haken darf nur dort umgeschaltet werden, wo der Baum Kontrollkästchen zeigt.
    /// Das Umschalten geht über den <b>Baum</b>; was seine Regeln verbieten oder abbrechen, wird als Fehler gemeldet.
    /// </remarks>
    public void Toggle()
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Umschalten");
        if (!Zeile.HatHaken)
            throw new InvalidOperationException("Der Baum zeigt keine Kontrollkästchen.");

        var baum = Baum();
        var knoten = Knoten();
        var ergebnis = baum.SchalteHaken(knoten, mitAuswahl: false);
        if (ergebnis == HakenErgebnis.Gesperrt)
            throw new ElementNotEnabledException(baum.LiesSperre(knoten) ?? "Das Kästchen ist gesperrt.");
        if (ergebnis == HakenErgebnis.Verstoss)
            throw new InvalidOperationException(
                "Umschalten ist nicht möglich: " +
                (baum.LetzterVerstoss ?? baum.LiesSperre(knoten) ?? "Die Regeln des Baums haben den Vorgang verworfen."));
        if (ergebnis == HakenErgebnis.Abgebrochen)
            throw new InvalidOperationException(
                "Umschalten ist nicht möglich: " +
                (baum.LiesSperre(knoten) ?? "Eine Regel des Baums hat den Vorgang abgebrochen."));
    }
    #endregion

    private TreeView Baum() => Zeile.Besitzer
        ?? throw new InvalidOperationException("Die Zeile gehört zu keinem Baum.");

    private object Knoten() => Zeile.Knoten ?? throw new InvalidOperationException("Die Zeile zeigt keinen Knoten.");

    #region Geschwisterlichkeit
    /// <summary>
    /// Anzahl der Vergleiche, die <see cref="Stelle"/> zuletzt gekostet hat.
    /// </summary>
    internal int ZuletztVerglichen { get; private set; }

    /// <remarks>
    /// Die Stelle im eigenen Geschwisterfeld. Verglichen werden höchstens <see
    /// cref="MaxGeschwisterSuche"/> Geschwister, damit eine beschädigte
    /// Baumbuchhaltung nicht in eine Vollauslastung zieht.
    /// </remarks>
    private int Stelle()
    {
        ZuletztVerglichen = 0;
        if (Zeile.Besitzer is not { } baum || Zeile.Knoten is not { } ziel)
            return -1;
        try
        {
            if (Zeile.Tiefe == 0)
            {
                int n = Math.Min(baum.Items.Count, MaxGeschwisterSuche);
                for (int i = 0; i < n; i++)
                {
                    ZuletztVerglichen++;
                    if (object.Equals(baum.Items[i], ziel))
                        return i;
                }
                return -1;
            }

            if (Eltern(baum, ziel) is not { } eltern || baum.Baum is not { } daten)
                return -1;

            int anzahl = Math.Min(daten.AnzahlKinder(eltern), MaxGeschwisterSuche);
            for (int i = 0; i < anzahl; i++)
            {
                ZuletztVerglichen++;
                if (object.Equals(daten.Kind(eltern, i), ziel))
                    return i;
            }
            return -1;
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
            return -1;
        }
    }

    /// <summary>
    /// Die Größe des eigenen Geschwisterfelds.
    /// </summary>
    private int Groesse()
    {
        if (Zeile.Besitzer is not { } baum || Zeile.Knoten is not { } ziel)
            return 0;
        try
        {
            if (Zeile.Tiefe == 0)
                return baum.Items.Count;

            if (Eltern(baum, ziel) is not { } eltern || baum.Baum is not { } daten)
                return 0;
            return Math.Max(0, daten.AnzahlKinder(eltern));
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
            return 0;
        }
    }

    /// <summary>
    /// Der direkte Eltern: aus den Baumdaten, wenn sie ihn kennen; sonst die nächste
    /// Zeile darüber mit kleinerer Tiefe, höchstens <see cref="MaxGeschwisterSuche"/> Zeilen weit.
    /// </summary>
    /// <returns>Der direkte Eltern; <c>null</c>, wenn er nicht zu finden ist.</returns>
    private object? Eltern(TreeView baum, object knoten)
    {
        if (baum.Baum is { KenntEltern: true } daten)
            return daten.Eltern(knoten);

        int reihe = Row;
        int tiefe = Zeile.Tiefe;
        for (int i = reihe - 1, geprueft = 0; i >= 0 && geprueft < MaxGeschwisterSuche; i--, geprueft++)
            if (baum.TiefeAn(i) < tiefe)
                return baum.KnotenAn(i);
        return null;
    }
    #endregion
}

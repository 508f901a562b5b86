using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;
/// <summary>
/// Beschreibt den Kalender mit seiner Auswahl von Tagen; ohne eigenen Namen
/// heißt er nach dem gezeigten Zeitraum.
/// </summary>
public class CalendarAutomationPeer : UIElementAutomationPeer, ISelectionProvider
{
    public CalendarAutomationPeer(Calendar owner) : base(owner) { }

    private Calendar Kalender => (Calendar)base.Owner;

    /// <summary>Beschriftet mit dem Zeitraum, wenn keine Beschriftung geboten ist.</summary>
    public override string GetName()
    {
        string name = base.GetName();
        return !string.IsNullOrEmpty(name) ? name : Kalender.Zeitraum();
    }

    #region ISelectionProvider — die gewählten Tage

    public bool CanSelectMultiple
    {
        get
        {
            CalendarSelectionMode modus = Kalender.SelectionMode;
            return modus == CalendarSelectionMode.MultipleRange || modus == CalendarSelectionMode.SingleRange;
        }
    }

    public bool IsSelectionRequired => false;

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Selection) return this;

        return base.GetPattern(patternInterface);
    }

    public System.Collections.Generic.IReadOnlyList<UIElement> GetSelection()
    {
        System.Collections.Generic.List<UIElement> ausgewaehlt = new System.Collections.Generic.List<UIElement>();
        Kalender.SammleAuswahl(ausgewaehlt);
        return ausgewaehlt;
    }

    #endregion
}

/// <summary>
/// Ein Gitter des Kalenders als Tabelle: ein Monatsgitter mit sechs Zeilen und
/// sieben Spalten samt Wochentagsköpfen, sonst drei Zeilen zu vier Spalten.
/// </summary>
internal sealed class KalendergitterPeer : UIElementAutomationPeer, IGridProvider, ITableProvider
{
    public KalendergitterPeer(UIElement gitter) : base(gitter) { }

    private IKalendertabelle Tabelle => (IKalendertabelle)base.Owner;

    public override AutomationRolle GetRolle() => AutomationRolle.Tabelle;

    /// <summary>Zeigt der Kalender mehrere Monate, heißt ein Monatsgitter nach seinem Monat; sonst gilt der eigene Name.</summary>
    public override string GetName()
    {
        Calendar kalender = Tabelle.IstMonatsgitter ? Tabelle.Besitzer : null;
        return (kalender != null && kalender.Anzahl > 1) ? kalender.Monatstitel(Tabelle.Block) : base.GetName();
    }

    public int RowCount => Tabelle.IstMonatsgitter ? 6 : 3;

    public int ColumnCount => Tabelle.IstMonatsgitter ? 7 : 4;

    public override object GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface is PatternInterface.Grid or PatternInterface.Table) return this;
        return base.GetPattern(patternInterface);
    }

    /// <summary>Die Zelle an der Stelle; null ohne Kalender.</summary>
    public UIElement GetItem(int row, int column)
    {
        if ((uint)row >= (uint)RowCount) throw new System.ArgumentOutOfRangeException(nameof(row), row, $"Erlaubt ist 0 bis {RowCount - 1}.");
        if ((uint)column >= (uint)ColumnCount) throw new System.ArgumentOutOfRangeException(nameof(column), column, $"Erlaubt ist 0 bis {ColumnCount - 1}.");

        return Tabelle.Besitzer?.Zelle(Tabelle.IstMonatsgitter, Tabelle.Block, row, column);
    }

    public System.Collections.Generic.IReadOnlyList<UIElement> GetColumnHeaders()
    {
        System.Collections.Generic.List<UIElement> kopfe = new System.Collections.Generic.List<UIElement>();
        if (!Tabelle.IstMonatsgitter || Tabelle.Besitzer is not { } kalender) return kopfe;

        for (int spalte = 0; spalte < 7; spalte++)
        {
            UIElement kopf = kalender.Kopf(Tabelle.Block, spalte);
            if (kopf != null) kopfe.Add(kopf);
        }
        return kopfe;
    }
}

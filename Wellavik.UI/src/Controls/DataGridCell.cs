using System.ComponentModel;

using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Stellt die Schnittstelle von <see cref="DataGridRow"/> und <see cref="DataGridColumn"/> dar.
/// </summary>
public sealed class DataGridCell : Control
{
    private static readonly WellavikPropertyKey<bool> IsSelectedPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridCell, bool>(nameof(IsSelected), new PropertyMetadata<bool>(false));

    private static readonly WellavikPropertyKey<bool> IsCurrentPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridCell, bool>(nameof(IsCurrent), new PropertyMetadata<bool>(false));

    private static readonly WellavikPropertyKey<bool> IsEditingPropertyKey =
        WellavikProperty.RegisterReadOnly<DataGridCell, bool>(nameof(IsEditing), new PropertyMetadata<bool>(false));

    /// <summary>Identifiziert die <see cref="IsSelected"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<bool> IsSelectedProperty = IsSelectedPropertyKey.Property;

    /// <summary>Identifiziert die <see cref="IsCurrent"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<bool> IsCurrentProperty = IsCurrentPropertyKey.Property;

    /// <summary>Identifiziert die <see cref="IsEditing"/>-Eigenschaft.</summary>
    public static readonly WellavikProperty<bool> IsEditingProperty = IsEditingPropertyKey.Property;

    static DataGridCell()
    {
        // Cells themselves are neither focusable nor tab stops by default.
        FocusableProperty.OverrideMetadata(typeof(DataGridCell), false);
        IsTabStopProperty.OverrideMetadata(typeof(DataGridCell), false);
    }

    // liegt kein gültiger Zellenabstand im Theme, gilt der Standardabstand
    internal const double StandardAbstand = 6;
    private const double MaxAbstand = 1000;

    /// <summary>
    /// Any non-finite or negative side makes the whole theme value fall back to (6,0,6,0).
    /// Otherwise each side is capped at 1000. For example, (8,2,5000,2) becomes (8,2,1000,2), and
    /// (8,-1,8,0) becomes (6,0,6,0).
    /// </summary>
    internal static Thickness ThemeAbstand(FrameworkElement element)
    {
        bool Gut(double d) => double.IsFinite(d) && d >= 0;
        var voreinstellung = new Thickness(StandardAbstand, 0, StandardAbstand, 0);
        var abstand = element.FindResource(ThemeMasse.GitterZellAbstand, voreinstellung);
        return !(Gut(abstand.Left) && Gut(abstand.Top) && Gut(abstand.Right) && Gut(abstand.Bottom))
            ? voreinstellung
            : new Thickness(Math.Min(abstand.Left, MaxAbstand), Math.Min(abstand.Top, MaxAbstand),
                Math.Min(abstand.Right, MaxAbstand), Math.Min(abstand.Bottom, MaxAbstand));
    }

    internal DataGridCell(DataGridColumn spalte, UIElement inhalt)
    {
        Column = spalte;
        Inhalt = inhalt;
        // The same padding is set again on theme and resource changes, so it always follows the
        // current theme value.
        SetValue(PaddingProperty, ThemeAbstand(this), Vorrang.RangObenHoechste);
        Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Tabellenzelle;
        AddVisualChild(inhalt);
    }

    protected override void OnThemeChanged(Theme alt, Theme neu)
    {
        base.OnThemeChanged(alt, neu);
        // The theme may supply a different cell padding, so it is read again.
        SetValue(PaddingProperty, ThemeAbstand(this), Vorrang.RangObenHoechste);
    }

    protected override void OnRessourcenGeaendert()
    {
        base.OnRessourcenGeaendert();
        // A changed resource may be the cell padding, so it is read again.
        SetValue(PaddingProperty, ThemeAbstand(this), Vorrang.RangObenHoechste);
    }

    /// <summary>Die Spalte dieser Zelle.</summary>
    public DataGridColumn Column { get; }

    /// <summary>Ruft einen Wert ab, der angibt, ob die Zelle ausgewählt ist.</summary>
    /// <value><c>true</c>, wenn die Zelle ausgewählt ist, andernfalls <c>false</c>.</value>
    public bool IsSelected => GetValue(IsSelectedProperty);

    /// <summary>Ruft einen Wert ab, der angibt, ob die Zelle die aktuelle Zelle ist.</summary>
    /// <value><c>true</c>, wenn die Zelle die aktuelle Zelle ist, andernfalls <c>false</c>.</value>
    public bool IsCurrent => GetValue(IsCurrentProperty);

    private Bindung.IUmhaengbaresAbo? _pfadAbo;
    private bool _pfadGeprueft;

    /// <summary>
    /// The subscription is built at most once per cell. The flag is set first, so a column without
    /// a binding or a failing NeuesZellAbo is not retried. Later calls only move the subscription
    /// to the new item.
    /// </summary>
    internal void HaengePfad(DataGridRow zeile, object? item)
    {
        if (!_pfadGeprueft)
        {
            _pfadGeprueft = true;
            if (Column is not DataGridBoundColumn { Binding: { } zellbindung })
            {
                return;
            }
            var hoerer = new PfadHoerer(zeile, this);
            // The listener needs the subscription so it can detach it after the row or cell has
            // been collected.
            try { _pfadAbo = hoerer.Abo = zellbindung.NeuesZellAbo(hoerer.Melde); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { _pfadAbo = null; }
        }
        if (_pfadAbo == null)
        {
            return;
        }
        try { _pfadAbo.Haenge(item); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { }
    }

    /// <summary>
    /// The subscription is moved to null rather than dropped, so HaengePfad can reuse it later.
    /// </summary>
    internal void LoesePfad()
    {
        if (_pfadAbo == null)
        {
            return;
        }
        try { _pfadAbo.Haenge(null); }
        catch (Exception ex) when (Anwendung.Melde(ex)) { }
    }

    // der Hörer hält Zeile und Zelle nur mit schwachen Verweisen, damit das Abo sie nicht am Leben hält
    private sealed class PfadHoerer(DataGridRow zeile, DataGridCell zelle)
    {
        private readonly WeakReference<DataGridRow> _zeile = new(zeile);
        private readonly WeakReference<DataGridCell> _zelle = new(zelle);

        public Bindung.IUmhaengbaresAbo? Abo { get; set; }

        /// <summary>
        /// If either row or cell is gone, the subscription is moved to null instead of reporting.
        /// </summary>
        public void Melde()
        {
            if (_zelle.TryGetTarget(out var zelle) && _zeile.TryGetTarget(out var zeile))
            {
                zeile.PfadGeaendert(zelle);
            }
            else
            {
                Abo?.Haenge(null);
            }
        }
    }

    /// <summary>Ruft einen Wert ab, der angibt, ob die Zelle bearbeitet wird.</summary>
    /// <value><c>true</c>, wenn die Zelle bearbeitet wird, andernfalls <c>false</c>.</value>
    public bool IsEditing => GetValue(IsEditingProperty);

    /// <summary>Erzeugt ein automatisches Bedienhilfe-Objekt für dieses Element.</summary>
    /// <returns>Ein neues <see cref="Wellavik.UI.Automation.Peers.DataGridCellAutomationPeer"/>.</returns>
    protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new Wellavik.UI.Automation.Peers.DataGridCellAutomationPeer(this);

    internal UIElement Inhalt { get; }

    internal bool FokusAusstehend { get; set; }

    /// <summary>
    /// The content is hidden, not collapsed. The cell's desired size comes only from the content,
    /// so opening the editor does not resize the cell.
    /// </summary>
    internal void ZeigeEditor(UIElement editor)
    {
        _editor = editor;
        AddVisualChild(editor);
        Inhalt.Visibility = Visibility.Hidden;
        SetValue(IsEditingPropertyKey, true);
        InvalidateMeasure();
    }

    /// <summary>
    /// This can be called without an editor. Clearing the pending focus stops a later arrange from
    /// focusing a removed editor.
    /// </summary>
    internal void EntferneEditor()
    {
        var editor = _editor;
        _editor = null;
        FokusAusstehend = false;
        if (editor != null)
        {
            RemoveVisualChild(editor);
        }
        Inhalt.Visibility = Visibility.Visible;
        SetValue(IsEditingPropertyKey, false);
        InvalidateMeasure();
    }

    internal void SetzeZustand(bool gewaehlt, bool aktuell)
    {
        SetValue(IsSelectedPropertyKey, gewaehlt);
        SetValue(IsCurrentPropertyKey, aktuell);
    }

    /// <summary>
    /// Measures the content with unbounded space and adds horizontal padding. For example, content
    /// 40 wide with padding 6/6 gives 52.
    /// </summary>
    internal double NatuerlicheBreite()
    {
        Inhalt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var abstand = Padding;
        return Inhalt.DesiredSize.Width + abstand.Left + abstand.Right;
    }

    private UIElement? _editor;

    /// <summary>
    /// Fragt den Inhalt nach seinem Wunsch und gibt den der ihn ausfüllenden Zelle zurück.
    /// </summary>
    /// <param name="verfuegbar">Der verfügbare Raum.</param>
    /// <returns>Der Wunsch der Zelle.</returns>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        var abstand = Padding;
        // Clamped at 0, so padding larger than the available space gives an empty size, not a
        // negative one.
        Inhalt.Measure(new Size(
            Math.Max(verfuegbar.Width - abstand.Left - abstand.Right, 0),
            Math.Max(verfuegbar.Height - abstand.Top - abstand.Bottom, 0)));
        // The editor gets the full cell space without padding, matching its arrange over the whole
        // cell.
        _editor?.Measure(new Size(Math.Max(verfuegbar.Width, 0), Math.Max(verfuegbar.Height, 0)));
        return new Size(
            Inhalt.DesiredSize.Width + abstand.Left + abstand.Right,
            Inhalt.DesiredSize.Height + abstand.Top + abstand.Bottom);
    }

    /// <summary>
    /// Weist dem Inhalt den ihn ausfüllenden Raum innerhalb der Zelle zu - abzüglich des Innenabstands.
    /// </summary>
    /// <param name="endgroesse">Der zugewiesene Raum.</param>
    /// <returns>Der tatsächlich genutzte Raum.</returns>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        var abstand = Padding;
        Inhalt.Arrange(new Rect(
            abstand.Left,
            abstand.Top,
            Math.Max(endgroesse.Width - abstand.Left - abstand.Right, 0),
            Math.Max(endgroesse.Height - abstand.Top - abstand.Bottom, 0)));
        _editor?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        // ein Editor erhält den Fokus erst, nachdem er angeordnet wurde
        if (FokusAusstehend && _editor != null)
        {
            // The flag is cleared before the grid is called, so focus is requested only once per
            // editor.
            FokusAusstehend = false;
            Column.Besitzer?.EditorNachLayoutFokussieren(this);
        }
        return endgroesse;
    }
}

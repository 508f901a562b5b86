/*
 * Shows a hierarchical Baum as a flat list of visible rows, each holding a node, its parent and
 * its depth, with every row's descendants directly after it. Roots come from Items; expanded nodes
 * contribute their children depth-first, and the expand state is read from the Baum or kept
 * locally. The rows reach the virtualizing base through Projektion, while the selection model
 * addresses them by index. Changes rebuild either everything (Neuaufbau) or one branch
 * (Aktualisiere), driven by expand toggles, observed child lists and mismatches found while
 * preparing containers.
 */
using System.Collections;
using System.Collections.Specialized;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

[System.ComponentModel.DefaultEvent(nameof(SelectionChanged))]
public partial class TreeView : ItemsControl
{
    /// <summary>So viele Knoten macht dieser Baum höchstens sichtbar; der Rest wird nicht eingereiht.</summary>
    public const int MaxSichtbareKnoten = 50_000_000;

    /// <summary>
    /// Per-thread override of the visible-row cap; 0 or less means MaxSichtbareKnoten is used (see
    /// Deckel).
    /// </summary>
    [ThreadStatic]
    internal static int SichtbarDeckel;

    public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
        EventManager.Register<SelectionChangedEventArgs>(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(TreeView));

    /// <summary>
    /// Attaching another Baum drops the remembered state of the old one and rebuilds all rows.
    /// </summary>
    public static readonly WellavikProperty<Baumdaten?> BaumProperty =
        WellavikProperty.Register<TreeView, Baumdaten?>(nameof(Baum), new PropertyMetadata<Baumdaten?>(null)
        {
            Geaendert = (o, _, _) => ((TreeView)o).QuelleGewechselt(),
        });

    /// <summary>
    /// Must be finite and not negative; a change only re-prepares the rows, the row list stays.
    /// </summary>
    public static readonly WellavikProperty<double> EinrueckungProperty =
        WellavikProperty.Register<TreeView, double>(nameof(Einrueckung), new PropertyMetadata<double>(16d)
        {
            Validierung = e => double.IsFinite(e) && e >= 0d,
            Geaendert = (o, _, _) => ((TreeView)o).AlleZeilenNeu(),
        });

    /// <summary>
    /// Validation accepts only modes up to Extended; the new mode is handed to the selection model.
    /// </summary>
    public static readonly WellavikProperty<SelectionMode> SelectionModeProperty =
        WellavikProperty.Register<TreeView, SelectionMode>(nameof(SelectionMode), new PropertyMetadata<SelectionMode>(SelectionMode.Single)
        {
            Validierung = m => m <= SelectionMode.Extended,
            Geaendert = (o, _, neu) => ((TreeView)o).Auswahl.Modus = neu,
        });

    private static readonly ItemsPanelTemplate Virtuell = new(() => new VirtualizingStackPanel());

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TreeView>((_, k) => ListBox.Rahmen(k));

    /// <summary>Zählt die Aufrufe von <see cref="IndexVon(object)"/>.</summary>
    internal int IndexSuchen;

    /// <summary>
    /// Visible rows in display order. A row's descendants follow it and end at the first later row
    /// whose depth is not greater; Aktualisiere, Stimmt and ElternZeile rely on that.
    /// </summary>
    private readonly List<Zeile> _zeilen = [];
    /// <summary>
    /// Expanded nodes for which the Baum keeps no expand state.
    /// </summary>
    private readonly HashSet<object> _offen = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// One subscription per node whose child list is observable, released when that node's branch
    /// or all rows are rebuilt.
    /// </summary>
    private readonly Dictionary<object, Abo> _listenAbos = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Nodes whose rows looked inconsistent while preparing a container; GleicheAb rebuilds them
    /// before the next arrange.
    /// </summary>
    private readonly HashSet<object> _abgleich = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Nodes still inconsistent after a rebuild; they are not queued again, so one such node cannot
    /// trigger a rebuild on every arrange.
    /// </summary>
    private readonly HashSet<object> _unstimmig = new(ReferenceEqualityComparer.Instance);
    private readonly Projektion _projektion;
    /// <summary>
    /// Row to focus once its container exists; -1 when none is pending.
    /// </summary>
    private int _fokusZiel = -1;
    private bool _deckelGemeldet;
    /// <summary>
    /// Items source seen at the last source change; a Reset with another source discards the
    /// remembered state.
    /// </summary>
    private object? _quelle;

    /// <summary>
    /// Last non-null synchronization context seen while handling rows; child-list notifications
    /// from other threads are posted there.
    /// </summary>
    private SynchronizationContext? _kontext;

    static TreeView()
    {
        EventManager.RegisterClassHandler<Eingabe.KeyEventArgs>(typeof(TreeView), UIElement.KeyDownEvent, (s, e) => ((TreeView)s).TasteRunter(e), false);
        // Die Zeilen liegen im Rollkasten der Vorlage: der Baum nimmt ihre Tasten, bevor er sie zum Rollen nimmt.
        EventManager.RegisterClassHandler<Eingabe.KeyEventArgs>(typeof(TreeViewItem), UIElement.KeyDownEvent, (s, e) => ((TreeViewItem)s).Besitzer?.TasteRunter(e), false);
        RegistriereZiehen();
        // Focus that lands on the control itself, not on a row, is passed on to the focus row.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TreeView), UIElement.GotFocusEvent, (s, e) =>
        {
            if (ReferenceEquals(s, e.Source))
            {
                ((TreeView)s).FokusWeiterreichen();
            }
        }, false);
    }

    public TreeView()
    {
        _projektion = new(this);
        // The selection model addresses rows by index; the unsigned compare maps negative and too
        // large indexes to null.
        Auswahl = new(() => _zeilen.Count, i => i < (uint)_zeilen.Count ? _zeilen[i].Knoten : null);
        Auswahl.Geaendert += AuswahlGeaendert;
        SetValue(ItemsPanelProperty, Virtuell, Vorrang.Vorlage);
        Automation.Rolle = AutomationRolle.Baum;
    }

    /// <summary>Wird gemeldet, wenn die Auswahl sich ändert.</summary>
    public event RoutedEventHandler<SelectionChangedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>Der angeschlossene Baum, der Kinder, Aufklappzustand, Haken und Sperren liefert.</summary>
    public Baumdaten? Baum
    {
        get => GetValue(BaumProperty);
        set => SetValue(BaumProperty, value);
    }

    /// <summary>Wie tief jede Stufe eingerückt wird, in unabhängigen Pixeln.</summary>
    public double Einrueckung
    {
        get => GetValue(EinrueckungProperty);
        set => SetValue(EinrueckungProperty, value);
    }

    /// <summary>Ob ein Klick einzeln oder mehrfach auswählt.</summary>
    public SelectionMode SelectionMode
    {
        get => GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    /// <summary>Wählt jeden Knoten aus, der gerade sichtbar ist.</summary>
    public void SelectAll() => Auswahl.AlleAuswaehlen();

    /// <summary>So viele Zeilen zeigt die Leiste gerade.</summary>
    public int SichtbareKnoten => _zeilen.Count;

    /// <summary>Der ausgewählte Knoten. Bei mehreren der erste; ohne Auswahl <c>null</c>.</summary>
    public object? SelectedItem => Auswahl.Ausgewaehlt.Count > 0 ? Auswahl.Ausgewaehlt[0] : null;

    /// <summary>Alle ausgewählten Knoten.</summary>
    public IReadOnlyList<object> SelectedItems => Auswahl.Ausgewaehlt;

    /// <summary>Der Auswahlsatz.</summary>
    protected Auswahlmodell Auswahl { get; }

    /// <summary>Die sichtbaren Zeilen als Sicht: Zahl und Stellen.</summary>
    protected override IList? Anzeige => _projektion;

    /// <summary>Der Rahmen mit der Leiste drin.</summary>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>Der Knoten der sichtbaren Zeile.</summary>
    public object? KnotenAn(int index)
    {
        // The unsigned compare rejects negative indexes as well.
        if ((uint)index >= (uint)_zeilen.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Erlaubt ist 0 bis {_zeilen.Count - 1}.");
        }
        return _zeilen[index].Knoten;
    }

    /// <summary>Die Zeile, die der Knoten gerade einnimmt, <c>-1</c>, wenn er nicht sichtbar ist.</summary>
    public int IndexVon(object knoten)
    {
        // Linear search by reference over all rows; the internal overloads below accept a known
        // row to skip it.
        IndexSuchen++;
        for (int i = 0; i < _zeilen.Count; i++)
        {
            if (_zeilen[i].Knoten == knoten)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Die Klapptiefe der Zeile, 0 für Wurzelknoten.</summary>
    public int TiefeAn(int index) =>
        (uint)index < (uint)_zeilen.Count ? _zeilen[index].Tiefe : throw new ArgumentOutOfRangeException(nameof(index), index, $"Erlaubt ist 0 bis {_zeilen.Count - 1}.");

    /// <summary>
    /// Ob der Knoten aufgeklappt ist. Liefert der Baum keinen Zustand, gilt der eigene Merkzettel der Leiste.
    /// </summary>
    public bool IstAufgeklappt(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        var baum = Baum;
        if (baum != null)
        {
            try
            {
                // false from the Baum means it keeps no expand state for this node, so the local
                // set answers.
                if (baum.LiesAufgeklappt(knoten, out bool aufgeklappt))
                {
                    return aufgeklappt;
                }
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
                return false;
            }
        }
        return _offen.Contains(knoten);
    }

    /// <summary>
    /// Klappt den Knoten auf oder zu. Übernimmt der Baum den Zustand nicht, merkt ihn sich die Leiste selbst.
    /// </summary>
    public void SetzeAufgeklappt(object knoten, bool aufgeklappt)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        PruefeZugriff();
        var sichtbar = false;
        var baum = Baum;
        if (baum != null)
        {
            // Reported through SchreibtAufgeklappt while the Baum writes; reset in finally even
            // when the write throws.
            SchreibtAufgeklappt = true;
            try
            {
                // true means the Baum stored the state; otherwise the local set records it.
                sichtbar = baum.SchreibeAufgeklappt(knoten, aufgeklappt);
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
                // An accepted exception leaves the rows as they were.
                return;
            }
            finally
            {
                SchreibtAufgeklappt = false;
            }
        }
        if (!sichtbar)
        {
            if (aufgeklappt)
            {
                _offen.Add(knoten);
            }
            else
            {
                _offen.Remove(knoten);
            }
        }
        // The node's branch is rebuilt either way.
        Aktualisiere(knoten);
    }

    /// <summary>
    /// Richtet den Zweig unter einem Knoten neu nach den Kindern her, ohne den Knoten selbst zu bewegen.
    /// </summary>
    public void Aktualisiere(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        PruefeZugriff();
        // A hidden node has no rows to rebuild.
        var ort = IndexVon(knoten);
        if (ort < 0)
        {
            return;
        }
        int tiefe = _zeilen[ort].Tiefe;
        // Example: rows A(0), B(1), C(2), D(1); for B the branch ends at D, so only C is removed
        // and selection indexes after B move up by one.
        int ende = ort + 1;
        while (ende < _zeilen.Count && _zeilen[ende].Tiefe > tiefe)
        {
            ende++;
        }
        // Removed rows lose their child-list subscriptions; the node's own subscription is renewed
        // by SammleKinder if it is still expanded.
        for (int i = ort + 1; i < ende; i++)
        {
            LoeseListe(_zeilen[i].Knoten);
        }
        int weg = ende - ort - 1;
        if (weg > 0)
        {
            _zeilen.RemoveRange(ort + 1, weg);
            Auswahl.Verschiebe(ort + 1, -weg);
        }
        LoeseListe(knoten);
        // A rebuilt node may be queued for checking again.
        _unstimmig.Remove(knoten);
        MerkeKontext();
        if (IstAufgeklappt(knoten))
        {
            var kinder = new List<Zeile>();
            // Collected into a separate list and inserted in one go; SammleKinder counts both
            // lists against the cap.
            SammleKinder(knoten, tiefe, kinder, MaxBaumTiefe);
            _zeilen.InsertRange(ort + 1, kinder);
            Auswahl.Verschiebe(ort + 1, kinder.Count);
        }
        // If no row is current but nodes are selected, the first selected node's row becomes
        // current, or -1 if it is hidden.
        if (Auswahl.Aktuell < 0 && Auswahl.Ausgewaehlt.Count > 0)
        {
            Auswahl.SetzeAktuell(IndexVon(Auswahl.Ausgewaehlt[0]));
        }
        // A Reset makes the base re-prepare every realized row.
        MeldeAnzeigeGeaendert(new(NotifyCollectionChangedAction.Reset));
        InvalidateArrange();
    }

    protected override Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => new Automation.Peers.TreeViewAutomationPeer(this);

    internal Auswahlmodell AuswahlIntern => Auswahl;

    /// <summary>Wählt den Knoten aus.</summary>
    public void Auswaehlen(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        // A hidden node is passed with row -1.
        Auswahl.Waehle(knoten, IndexVon(knoten));
    }

    /// <summary>Scrollt den Knoten in die Sicht; ist er nicht sichtbar, tut sie nichts.</summary>
    public void ScrollIntoView(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        BringIndexIntoView(IndexVon(knoten));
    }

    /// <summary>
    /// Wählt den Knoten einer Zeile aus, die schon bekannt ist; <c>-1</c> fällt auf <see cref="IndexVon(object)"/> zurück.
    /// </summary>
    internal void Auswaehlen(object knoten, int zeile) =>
        Auswahl.Waehle(knoten, zeile >= 0 ? zeile : IndexVon(knoten));

    /// <summary>
    /// Wie <see cref="ScrollIntoView(object)"/>, aber für eine Zeile, die die Leiste schon kennt.
    /// </summary>
    internal void ScrollIntoView(object knoten, int zeile) =>
        BringIndexIntoView(zeile >= 0 ? zeile : IndexVon(knoten));

    protected override bool IsItemItsOwnContainerOverride(object item) => false;

    protected override UIElement GetContainerForItemOverride() => new TreeViewItem();

    protected override void PrepareContainerForItemOverride(UIElement container, object? item)
    {
        base.PrepareContainerForItemOverride(container, item);
        if (container is not TreeViewItem zeile)
        {
            return;
        }
        // Row index the base is preparing; a stale index or a null item releases the container
        // instead.
        int index = VorbereiteterIndex;
        if (index < 0 || index >= _zeilen.Count || item == null)
        {
            zeile.Loese();
            return;
        }
        Zeile z = _zeilen[index];
        bool hatKinder = HatKinder(z.Knoten);
        bool offen = IstAufgeklappt(z.Knoten);
        zeile.Zeige(this, z.Knoten, z.Tiefe, z.Tiefe * Einrueckung, hatKinder, offen, Auswahl.IstAusgewaehlt(z.Knoten));
        zeile.ZeigeHaken(HatKontrollkaestchen, LiesHaken(z.Knoten), LiesSperre(z.Knoten));
        // Rows are checked only for nodes with children, above the depth limit and under the row
        // cap, where child rows could be missing.
        if (hatKinder && z.Tiefe + 1 < MaxBaumTiefe && _zeilen.Count < Deckel)
        {
            // Example: an expanded node whose next row is a sibling rather than its child fails
            // Stimmt and is queued.
            if (Stimmt(index, offen))
            {
                _unstimmig.Remove(z.Knoten);
            }
            else if (!_unstimmig.Contains(z.Knoten))
            {
                // Der Abgleich folgt in der nächsten Anordnung.
                _abgleich.Add(z.Knoten);
            }
        }
    }

    /// <summary>Ob die Zeilen unter dem Knoten zu seinem Aufklappzustand passen.</summary>
    private bool Stimmt(int index, bool aufgeklappt) =>
        aufgeklappt == (index + 1 < _zeilen.Count && _zeilen[index + 1].Eltern == _zeilen[index].Knoten);

    /// <summary>
    /// Richtet die vorgemerkten Zweige neu her, bevor angeordnet wird; was danach noch nicht passt, wird nicht erneut vorgemerkt.
    /// </summary>
    private void GleicheAb()
    {
        if (_abgleich.Count == 0)
        {
            return;
        }
        // The queue is copied and cleared first, because each rebuild raises a Reset that can
        // queue nodes again while the loop runs.
        var liste = new List<object>(_abgleich);
        _abgleich.Clear();
        foreach (var knoten in liste)
        {
            Aktualisiere(knoten);
            int ort = IndexVon(knoten);
            // A node that still does not match after its rebuild is marked, and
            // PrepareContainerForItemOverride stops queuing it.
            if (ort >= 0 && !Stimmt(ort, IstAufgeklappt(knoten)))
            {
                _unstimmig.Add(knoten);
            }
        }
    }

    /// <summary>Merkt sich den aktuellen Synchronisationskontext für die Listenereignisse.</summary>
    private void MerkeKontext()
    {
        var sc = SynchronizationContext.Current;
        // A null context keeps the previous one.
        if (sc != null)
        {
            _kontext = sc;
        }
    }

    protected override void ClearContainerForItemOverride(UIElement container, object? item)
    {
        base.ClearContainerForItemOverride(container, item);
        if (container is TreeViewItem zeile)
        {
            zeile.Loese();
        }
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Only a Reset that brings a different source object forgets the remembered state; every
        // change rebuilds all rows.
        if (e.Action == NotifyCollectionChangedAction.Reset && !ReferenceEquals(ItemsSource, _quelle))
        {
            // Ein Wechsel der Quelle verwirft den gemerkten Stand der alten.
            _quelle = ItemsSource;
            VergissMerkzettel();
        }
        Neuaufbau();
    }

    /// <summary>Zeigt den angeschlossenen Baum von neuem.</summary>
    private void QuelleGewechselt()
    {
        VergissMerkzettel();
        Neuaufbau();
    }

    /// <summary>Lässt den gemerkten Stand los; er gehört zur alten Quelle.</summary>
    private void VergissMerkzettel()
    {
        // Subscriptions are not touched here; Neuaufbau releases them.
        _offen.Clear();
        _haken.Clear();
        _sperren.Clear();
        _abgleich.Clear();
        _unstimmig.Clear();
        _elternGemeldet = false;
    }

    protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
    {
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // Queued branches are rebuilt before the base arranges, so it lays out the corrected rows.
        GleicheAb();
        Size o = base.ArrangeOverride(endgroesse);
        TabHalte();
        // A pending focus is applied when its container exists, otherwise it waits for a later
        // arrange.
        if (_fokusZiel >= 0)
        {
            var zeile = ItemContainerGenerator.ContainerFromIndex(_fokusZiel);
            if (zeile != null)
            {
                _fokusZiel = -1;
                zeile.Focus();
            }
        }
        return o;
    }

    /// <summary>Der Index der Zeile, die den Fokus trägt oder bekommen soll.</summary>
    protected int FokusIndex => Auswahl.Aktuell >= 0 ? Auswahl.Aktuell : _zeilen.Count > 0 ? 0 : -1;

    /// <summary>
    /// Macht nur die Fokuszeile zur Tabulator-Haltestelle; ohne ihren Container ist es die Leiste selbst.
    /// </summary>
    private void TabHalte()
    {
        // Exactly one realized row is a tab stop; if the focus row has no container, the control
        // itself is.
        UIElement? aktuell = ItemContainerGenerator.ContainerFromIndex(FokusIndex);
        if (ItemsHost is Panel feld)
        {
            foreach (UIElement kind in feld.Children)
            {
                if (kind is TreeViewItem z)
                {
                    z.SetValue(IsTabStopProperty, ReferenceEquals(z, aktuell), Vorrang.Vorlage);
                }
            }
        }
        SetValue(IsTabStopProperty, aktuell == null, Vorrang.Vorlage);
    }

    /// <summary>
    /// Verarbeitet einen Klick auf eine Zeile: auf den Klappwinkel, das Kontrollkästchen oder die Zeile selbst.
    /// </summary>
    internal void Geklickt(TreeViewItem zeile, Eingabe.PointerEventArgs e, bool aufklapper, bool kaestchen)
    {
        var knoten = zeile.Knoten;
        if (knoten == null)
        {
            return;
        }
        // Clicks on containers the generator no longer maps are ignored.
        int index = ItemContainerGenerator.IndexFromContainer(zeile);
        if (index < 0)
        {
            return;
        }
        if (aufklapper)
        {
            // The expander toggles only nodes that have children.
            if (HatKinder(knoten))
            {
                SetzeAufgeklappt(knoten, !IstAufgeklappt(knoten));
            }
            return;
        }
        if (kaestchen)
        {
            // The clicked box toggles only its own node, unlike Space, which also covers the
            // selection.
            Auswahl.SetzeAktuell(index);
            if (HatKontrollkaestchen)
            {
                SchalteHaken(knoten, false);
            }
            InvalidateArrange();
            return;
        }
        if (e.GeaenderteTaste == Eingabe.ZeigerTasten.Rechts && Auswahl.IstAusgewaehlt(knoten))
        {
            // Ein Rechtsklick auf einen ausgewählten Knoten lässt die Auswahl stehen.
            Auswahl.SetzeAktuell(index);
        }
        else
        {
            // A right click elsewhere selects like a plain click, ignoring modifiers.
            Auswahl.Klicke(index, e.GeaenderteTaste == Eingabe.ZeigerTasten.Rechts ? ModifierKeys.None : e.Modifikatoren);
        }
        InvalidateArrange();
    }

    /// <summary>Verfolgt den Fokus über die Zeilen, damit die Haltestelle dort sitzt, wo er ist.</summary>
    internal void ContainerFokussiert(TreeViewItem zeile)
    {
        int index = ItemContainerGenerator.IndexFromContainer(zeile);
        if (index < 0)
        {
            return;
        }
        Auswahl.SetzeAktuell(index);
        TabHalte();
    }

    /// <summary>Ob die Leiste gerade selbst den Aufklappzustand in den Baum schreibt.</summary>
    internal bool SchreibtAufgeklappt { get; private set; }

    internal bool HatKinder(object knoten)
    {
        var baum = Baum;
        if (baum == null)
        {
            return false;
        }
        try
        {
            // An accepted exception counts as no children.
            return baum.AnzahlKinder(knoten) > 0;
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The thread override wins when positive.
    /// </summary>
    private int Deckel => SichtbarDeckel > 0 ? SichtbarDeckel : MaxSichtbareKnoten;

    /// <summary>
    /// Baut die Zeilen neu auf; Fokus und Anker bleiben auf denselben Knoten, aufgeklappte Knoten bleiben offen.
    /// </summary>
    private void Neuaufbau()
    {
        // Focus and anchor are remembered as nodes, because their row indexes change with the
        // rebuild.
        object? aktuell = (uint)Auswahl.Aktuell < (uint)_zeilen.Count ? _zeilen[Auswahl.Aktuell].Knoten : null;
        object? anker = (uint)Auswahl.Anker < (uint)_zeilen.Count ? _zeilen[Auswahl.Anker].Knoten : null;
        MerkeKontext();
        // All subscriptions are released; SammleKinder subscribes again for every expanded node it
        // reaches.
        foreach (var abo in _listenAbos.Values)
        {
            abo.Loese();
        }
        _listenAbos.Clear();
        _unstimmig.Clear();
        _zeilen.Clear();
        var wurzeln = Items.Count;
        int wurzel = 0;
        // Roots are added until the cap is reached; null roots are skipped.
        for (; wurzel < wurzeln && _zeilen.Count < Deckel; wurzel++)
        {
            var knoten = Wurzel(wurzel);
            if (knoten != null)
            {
                _zeilen.Add(new Zeile(knoten, null, 0));
                if (IstAufgeklappt(knoten))
                {
                    SammleKinder(knoten, 0, _zeilen, MaxBaumTiefe);
                }
            }
        }
        // Stopping before the last root is reported once.
        if (wurzel < wurzeln)
        {
            MeldeDeckel();
        }
        // The current row follows its node, else the first selected node; the anchor follows its
        // node or is cleared.
        int neu = aktuell == null ? -1 : IndexVon(aktuell);
        if (neu < 0 && Auswahl.Ausgewaehlt.Count > 0)
        {
            neu = IndexVon(Auswahl.Ausgewaehlt[0]);
        }
        Auswahl.SetzeAktuell(neu);
        Auswahl.SetzeAnker(anker == null ? -1 : IndexVon(anker));
        MeldeAnzeigeGeaendert(new(NotifyCollectionChangedAction.Reset));
        InvalidateArrange();
    }

    /// <summary>
    /// Row list unchanged; only realized rows are prepared again.
    /// </summary>
    private void AlleZeilenNeu() => MeldeAnzeigeGeaendert(new(NotifyCollectionChangedAction.Reset));

    /// <summary>
    /// Hängt die sichtbaren Nachfahren des Knotens hinten an die Ziel-Liste an, in Anzeigereihenfolge.
    /// Der Stapel hält je offener Ebene einen Eintrag (Knoten, nächstes Kind, Anzahl, Tiefe).
    /// </summary>
    private void SammleKinder(object knoten, int tiefe, List<Zeile> ziel, int maxTiefe)
    {
        var stapel = new Stack<(object Knoten, int Naechstes, int Anzahl, int Tiefe)>();
        Beobachte(knoten);
        // The start node's list is observed even when it has no children yet, so a first child
        // added later rebuilds the branch.
        stapel.Push((knoten, 0, Anzahl(knoten), tiefe));
        while (stapel.Count > 0)
        {
            var (eltern, naechstes, anzahl, t) = stapel.Pop();
            if (naechstes < anzahl)
            {
                stapel.Push((eltern, naechstes + 1, anzahl, t));
                var kind = Kind(eltern, naechstes);
                if (kind != null)
                {
                    // The cap counts rows already present plus rows collected here, except when
                    // the target is the row list itself. Example: 10 rows and 5 collected into a
                    // separate list count as 15.
                    if (_zeilen.Count + (ReferenceEquals(ziel, _zeilen) ? 0 : ziel.Count) >= Deckel)
                    {
                        MeldeDeckel();
                        return;
                    }
                    ziel.Add(new(kind, eltern, t + 1));
                    // Children at depth maxTiefe - 1 and deeper get rows but are not expanded
                    // further.
                    if (t + 1 < maxTiefe && IstAufgeklappt(kind))
                    {
                        Beobachte(kind);
                        int nk = Anzahl(kind);
                        if (nk > 0)
                        {
                            Beobachte(kind);
                            stapel.Push((kind, 0, nk, t + 1));
                        }
                    }
                }
            }
        }
    }

    private object? Wurzel(int index)
    {
        try
        {
            return Items[index];
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return null;
        }
    }

    private int Anzahl(object knoten)
    {
        var baum = Baum;
        if (baum == null)
        {
            return 0;
        }
        try
        {
            // Negative counts from the Baum are treated as zero.
            return Math.Max(baum.AnzahlKinder(knoten), 0);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return 0;
        }
    }

    private object? Kind(object knoten, int index)
    {
        try
        {
            return Baum?.Kind(knoten, index);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return null;
        }
    }

    /// <summary>Beobachtet die Kinderliste eines offenen Knotens, wenn sie <see cref="INotifyCollectionChanged"/> ist.</summary>
    private void Beobachte(object knoten)
    {
        // One subscription per node.
        if (_listenAbos.ContainsKey(knoten))
        {
            return;
        }
        object? liste;
        try
        {
            liste = Baum?.KinderListe(knoten);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return;
        }
        // Only lists that report changes are watched; others are read again only on rebuilds.
        if (liste is INotifyCollectionChanged aenderbar)
        {
            _listenAbos[knoten] = new Abo(this, knoten, aenderbar);
        }
    }

    private void LoeseListe(object knoten)
    {
        if (_listenAbos.Remove(knoten, out var abo))
        {
            abo.Loese();
        }
    }

    private void MeldeDeckel()
    {
        if (_deckelGemeldet)
        {
            return;
        }
        _deckelGemeldet = true;
        // Reported once per control; an unaccepted report throws.
        var ausnahme = new InvalidOperationException($"Mehr als {Deckel} sichtbare Knoten; der Rest wird nicht eingereiht.");
        if (!Anwendung.MeldeAusnahme(ausnahme))
        {
            throw ausnahme;
        }
    }

    private void AuswahlGeaendert(IReadOnlyList<object> hinzu, IReadOnlyList<object> weg)
    {
        // Realized rows update their selected look before the event is raised.
        if (ItemsHost is Panel kinder)
        {
            foreach (UIElement kind in kinder.Children)
            {
                if (kind is TreeViewItem zeile && zeile.Knoten is { } knoten)
                {
                    zeile.SetzeAusgewaehlt(Auswahl.IstAusgewaehlt(knoten));
                }
            }
        }
        InvalidateArrange();
        var e = new SelectionChangedEventArgs(SelectionChangedEvent, hinzu, weg);
        try
        {
            // An exception from the override is reported and, if accepted, does not keep the
            // routed event from being raised.
            OnSelectionChanged(e);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
        }
        RaiseEvent(e);
    }

    /// <summary>
    /// Reicht den Fokus der Leiste an die Fokuszeile weiter; fehlt ihr Container noch, geschieht das nach dem Anordnen.
    /// </summary>
    private void FokusWeiterreichen()
    {
        int index = FokusIndex;
        if (index < 0)
        {
            return;
        }
        // The row is scrolled into view first; if its container still does not exist, focus is
        // applied after the next arrange.
        BringIndexIntoView(index);
        var zeile = ItemContainerGenerator.ContainerFromIndex(index);
        if (zeile != null)
        {
            zeile.Focus();
        }
        else
        {
            _fokusZiel = index;
            InvalidateArrange();
        }
    }

    private void TasteRunter(Eingabe.KeyEventArgs e)
    {
        // The key is translated by Schreibrichtung.Waagrecht for this control before the switch;
        // the cases see the translated key.
        var taste = Eingabe.Schreibrichtung.Waagrecht(this, e.Key);
        // Handled keys and an empty tree are ignored; from here FokusIndex is at least 0.
        if (e.Handled || _zeilen.Count == 0)
        {
            return;
        }
        ModifierKeys mod = e.Modifikatoren;
        int index = FokusIndex;
        int letzter = _zeilen.Count - 1;
        switch (taste)
        {
            case Key.Up:
                Einwegetaste(index - 1, mod);
                break;
            case Key.Down:
                Einwegetaste(index + 1, mod);
                break;
            case Key.Home:
                Einwegetaste(0, mod);
                break;
            case Key.End:
                Einwegetaste(letzter, mod);
                break;
            case Key.PageUp:
                Einwegetaste(index - Seite(), mod);
                break;
            case Key.PageDown:
                Einwegetaste(index + Seite(), mod);
                break;
            case Key.Right:
                {
                    // Right on a leaf does nothing but is still handled; on a collapsed node it
                    // expands; on an expanded node it moves to the next row, which is the first
                    // child.
                    var knoten = _zeilen[index].Knoten;
                    e.Handled = true;
                    if (!HatKinder(knoten))
                    {
                        break;
                    }
                    if (!IstAufgeklappt(knoten))
                    {
                        SetzeAufgeklappt(knoten, true);
                        break;
                    }
                    Einwegetaste(index + 1, ModifierKeys.None);
                    break;
                }
            case Key.Left:
                {
                    // Left collapses an expanded node, otherwise moves to the parent row; a root
                    // stays where it is.
                    var knoten = _zeilen[index].Knoten;
                    e.Handled = true;
                    if (HatKinder(knoten) && IstAufgeklappt(knoten))
                    {
                        SetzeAufgeklappt(knoten, false);
                        break;
                    }
                    var eltern = ElternZeile(index);
                    if (eltern >= 0)
                    {
                        Einwegetaste(eltern, ModifierKeys.None);
                    }
                    break;
                }
            case Key.Space:
                // Plain Space toggles the check of the focus node and the selection it belongs to;
                // with Control, or without check boxes, it toggles selection.
                if (mod == ModifierKeys.None && HatKontrollkaestchen)
                {
                    Auswahl.SetzeAktuell(index);
                    SchalteHaken(_zeilen[index].Knoten, true);
                    e.Handled = true;
                }
                else if ((mod & ~ModifierKeys.Control) == ModifierKeys.None)
                {
                    Auswahl.SetzeAktuell(index);
                    Auswahl.Leertaste(mod);
                    e.Handled = true;
                }
                break;
            case Key.A:
                // Control+A selects every visible row unless only single selection is allowed.
                if (mod == ModifierKeys.Control && SelectionMode != SelectionMode.Single)
                {
                    Auswahl.AlleAuswaehlen();
                    e.Handled = true;
                }
                break;
        }

        void Einwegetaste(int ziel, ModifierKeys modifikatoren)
        {
            e.Handled = true;
            // Targets beyond either end are clamped, so PageDown near the end lands on the last
            // row.
            ziel = Math.Clamp(ziel, 0, letzter);
            Auswahl.Navigiere(ziel, modifikatoren);
            BringIndexIntoView(ziel);
            _fokusZiel = ziel;
            var zeile = ItemContainerGenerator.ContainerFromIndex(ziel);
            if (zeile != null)
            {
                _fokusZiel = -1;
                zeile.Focus();
            }
            InvalidateArrange();
        }
    }

    /// <summary>Die nächste Zeile mit kleinerer Tiefe davor, also die des Elternknotens.</summary>
    private int ElternZeile(int index)
    {
        int tiefe = _zeilen[index].Tiefe;
        // Nearest earlier row with a smaller depth; -1 for roots.
        for (int i = index - 1; i >= 0; i--)
        {
            if (_zeilen[i].Tiefe < tiefe)
            {
                return i;
            }
        }
        return -1;
    }

    private int Seite()
    {
        // Without a ScrollViewer around the host a page is one row.
        if (ItemsHost?.VisualParent is not ScrollViewer listenfenster)
        {
            return 1;
        }
        double zeile = ZeilenHoehe(FokusIndex);
        // Rows per viewport minus one, at least 1. Example: a viewport 200 high with rows 20 high
        // gives 9.
        return zeile > 0 ? Math.Max((int)(listenfenster.ViewportSize.Height / zeile) - 1, 1) : 1;
    }

    /// <summary>
    /// One visible row: the node, its parent (null for roots) and its depth, 0 for roots.
    /// </summary>
    private readonly record struct Zeile(object Knoten, object? Eltern, int Tiefe);

}

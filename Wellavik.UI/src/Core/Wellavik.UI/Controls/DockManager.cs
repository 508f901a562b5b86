/*
 * Hosts a docking area: a tree of split panels and tab groups under Root, auto-hidden panes in
 * strips along the four edges with a slide-out flyout, and floating windows shown either inline on
 * an overlay layer or as native owned windows. Public operations such as Show, MoveTo, Float,
 * Redock, AutoHide and Restore rearrange the tree and then set ActiveContent, whose change
 * callback syncs group activity, tab selection and ActiveDocument. Pointer class handlers drive a
 * single drag record that computes drop targets, which the target layers draw, and the release
 * turns into MoveTo, Float or docking a whole window. SaveLayout writes JSON that refers to tree
 * groups by their depth-first index. LoadLayout parses everything into plan records before tearing
 * anything down, then rebuilds with the existing contents matched by Id. The _intern flag lets
 * Root be cleared briefly during rebuilds without dropping the active content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Wellavik.UI.Animation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;
using Grid = Wellavik.UI.Layout.Grid;
using Orientation = Wellavik.UI.Layout.Orientation;

namespace Wellavik.UI.Controls;

/// <summary>Ein Andock-Bereich: Gruppen von Inhalten in Teilungen, ausgeblendete Gruppen an den Rändern und schwebende Fenster.</summary>
[ContentProperty(nameof(Root))]
[AblageVorgabe("MinHeight=\"200\"")]
public class DockManager : Control
{
    /// <summary>Die Markierung des Formats, die <see cref="SaveLayout"/> schreibt.</summary>
    public const string LayoutFormat = "Wellavik.Andocken";

    /// <summary>Die Fassung des Formats, die <see cref="SaveLayout"/> schreibt.</summary>
    public const int LayoutVersion = 1;

    /// <summary>
    /// Limits for reading layouts: MaxTiefe is the JSON nesting depth given to the parser,
    /// MaxKnoten caps the number of nodes across the whole tree, MaxEintraege caps each JSON array
    /// and the closed-content map, and MaxPixel bounds coordinates, sizes and lengths read back as
    /// well as the screen position of a native floating window.
    /// </summary>
    private const int MaxTiefe = 64;
    private const int MaxKnoten = 10_000;
    private const int MaxEintraege = 10_000;
    private const double MaxPixel = 100_000;

    /// <summary>Der Inhalt im Innenrand: eine Anordnung aus Teilungen und Gruppen, oder ein einzelner Knoten.</summary>
    public static readonly WellavikProperty<UIElement?> RootProperty = WellavikProperty.Register<DockManager, UIElement?>(
        nameof(Root), new()
        {
            Geaendert = (o, alt, _) => ((DockManager)o).WurzelGeaendert(alt)
        });

    /// <summary>Der zuletzt aktive Inhalt; eine Fokusverschiebung oder <see cref="Fokus"/> setzen ihn.</summary>
    public static readonly WellavikProperty<DockContent?> ActiveContentProperty =
        WellavikProperty.Register<DockManager, DockContent?>(nameof(ActiveContent), new()
        {
            Geaendert = (o, _, _) => ((DockManager)o).AktivGeaendert()
        });

    /// <summary>Das zuletzt aktive Dokument; schreibbar nur von innen.</summary>
    public static readonly WellavikProperty<DockDocument?> ActiveDocumentProperty =
        WellavikProperty.Register<DockManager, DockDocument?>(nameof(ActiveDocument), null);

    /// <summary>Die Breite einer neuen Gruppe am linken oder rechten Rand.</summary>
    public const double SeitenBreite = 250;

    /// <summary>Die Höhe einer neuen Gruppe am oberen oder unteren Rand.</summary>
    public const double SeitenHoehe = 160;

    /// <summary>
    /// The template is a DockPanel with the four auto-hide strips at its edges and a Grid for the
    /// rest; inside the Grid the layers are stacked in child order, so the drop-target layer added
    /// last sits above the floating windows, which sit above the flyout, the splitters and the root
    /// border.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DockManager>((m, k) =>
    {
        var wurzel = k.Teil("PART_Wurzel", new Border());
        // The root border uses the control's own Background and falls back to the theme's window
        // brush when that is unset.
        k.Binde(wurzel, Border.BackgroundProperty, c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Fenster), null, Control.BackgroundProperty);
        var rand = RandVorlage(k);
        var flaeche = new Grid
        {
            Children =
            {
                wurzel,
                k.Teil("PART_Trenner", new DockTrennerEbene()),
                rand.Ebene,
                k.Teil("PART_Schwebeebene", new DockSchwebeEbene()),
                k.Teil("PART_Ziele", new DockZielEbene(m)),
            }
        };
        // The strips carry their side through DockPanel.SetDock in RandVorlage; the Grid has no
        // side set and is added after them.
        return new DockPanel { Children = { rand.Links, rand.Rechts, rand.Oben, rand.Unten, flaeche } };
    });

    /// <summary>
    /// The template border that hosts Root; it is re-pointed in OnApplyTemplate and refreshed on
    /// every Root change in WurzelGeaendert.
    /// </summary>
    private Border? _wurzel;

    /// <summary>Solange gesetzt, ist ein Wechsel von <see cref="Root"/> nur ein Umbau und prüft den aktiven Inhalt nicht.</summary>
    private bool _intern;

    /// <summary>Ob schwebende Fenster im Bereich eingebettet oder als eigene Fenster erscheinen.</summary>
    public static readonly WellavikProperty<DockFloatingWindowMode> FloatingWindowModeProperty =
        WellavikProperty.Register<DockManager, DockFloatingWindowMode>(nameof(FloatingWindowMode), new(DockFloatingWindowMode.Inline)
        {
            Validierung = m => m is DockFloatingWindowMode.Inline or DockFloatingWindowMode.Native,
            Geaendert = (o, _, _) => ((DockManager)o).HaengeUm()
        });

    /// <summary>
    /// Class handlers route focus, pointer and key events from anywhere inside the manager to the
    /// instance; the focus and pointer handlers are registered with true as the last argument and
    /// the key handler with false, and TasteGedrueckt also checks e.Handled itself before
    /// retracting the flyout.
    /// </summary>
    static DockManager()
    {
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DockManager), UIElement.GotFocusEvent,
            (s, e) => ((DockManager)s).Fokus(e.Source), true);
        // The manager passes itself as the capturing element, so a drag only reacts here when
        // Zug.Faenger is the manager and not a native floating window.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockManager), UIElement.PointerMovedEvent,
            (s, e) => ((DockManager)s).ZeigerBewegt(e, (DockManager)s), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockManager), UIElement.PointerReleasedEvent,
            (s, e) => ((DockManager)s).ZeigerLosgelassen(e, (DockManager)s), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockManager), UIElement.PointerCaptureLostEvent,
            (s, e) => ((DockManager)s).FangVerloren(e, (DockManager)s), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DockManager), UIElement.KeyDownEvent,
            (s, e) => ((DockManager)s).TasteGedrueckt(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockManager), UIElement.PreviewPointerPressedEvent,
            (s, e) => ((DockManager)s).VorDruck(e), true);
    }

    public UIElement? Root
    {
        get => GetValue(RootProperty);
        set => SetValue(RootProperty, value);
    }

    public DockContent? ActiveContent
    {
        get => GetValue(ActiveContentProperty);
        set
        {
            // Public assignment rejects contents that are neither in one of this manager's groups
            // nor auto-hidden here; internal code that clears or falls back uses SetValue directly
            // and skips this check.
            if (value is not null && !Gehoert(value)) throw new InvalidOperationException($"„{value.Title}“ steht nicht in diesem Andock-Bereich.");
            SetValue(ActiveContentProperty, value);
        }
    }

    public DockDocument? ActiveDocument
    {
        get => GetValue(ActiveDocumentProperty);
        // Only the manager writes this, from AktivGeaendert, WurzelGeaendert and Entfernt, so it
        // keeps the last active document even while a pane is active.
        private set => SetValue(ActiveDocumentProperty, value);
    }

    /// <summary>Meldet jeden Wechsel von <see cref="ActiveContent"/>.</summary>
    public event EventHandler? ActiveContentChanged;

    /// <summary>Alle Inhalte: die der Gruppen im Baum und in schwebenden Fenstern, dann die ausgeblendeten.</summary>
    public IEnumerable<DockContent> Contents =>
        Groups.SelectMany(g => g.Items).Concat<DockContent>(_verstecke.SelectMany(v => v.Fenster));

    /// <summary>Die Gruppen im Baum, dann die der schwebenden Fenster.</summary>
    public IEnumerable<DockTabGroup> Groups => GruppenIn(Root).Concat(_fenster.Select(f => f.Group));

    /// <summary>Die erste Dokumentgruppe, oder <c>null</c>.</summary>
    public DockTabGroup? DocumentGroup => Groups.FirstOrDefault(g => g.IsDocumentGroup);

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Root is detached from the previous template border before being attached to the new one, so
    /// it never sits in two borders at once. The old floating layer is emptied and the new one
    /// receives only inline windows; those with a native host stay in their own window. Splitters
    /// and the edge parts are then re-read from the new template.
    /// </summary>
    protected override void OnApplyTemplate()
    {
        if (_wurzel is not null) _wurzel.Child = null;
        _wurzel = GetTemplateChild<Border>("PART_Wurzel");
        if (_wurzel is not null) _wurzel.Child = Root;
        _ebene = GetTemplateChild<DockZielEbene>("PART_Ziele");
        _trennerEbene = GetTemplateChild<DockTrennerEbene>("PART_Trenner");
        TrennerGeaendert();
        _schwebeEbene?.Children.Clear();
        _schwebeEbene = GetTemplateChild<DockSchwebeEbene>("PART_Schwebeebene");
        if (_schwebeEbene is not null)
            foreach (var fenster in _fenster)
                if (fenster.Nativ is null) _schwebeEbene.Children.Add(fenster);
        RandTeileHolen();
    }

    /// <summary>Der Inhalt mit der Id, oder <c>null</c>.</summary>
    public DockContent? Find(string id) => Contents.FirstOrDefault(c => c.Id == id);

    /// <summary>Zeigt den Inhalt: ein ausgeblendeter fährt aus, ein neuer kommt an seinen früheren Platz, in den Dokumentbereich oder an die Seite.</summary>
    public void Show(DockContent content, Dock? seite = null)
    {
        // A null content throws before any thread check or tree change.
        ArgumentNullException.ThrowIfNull(content);
        PruefeZugriff();
        // An auto-hidden pane is only slid out in its flyout; it is not moved back into the tree.
        if (content is DockPane pane && VersteckVon(pane) is not null)
        {
            FahreAus(pane);
            return;
        }
        // Content that already has a group only has that group checked for membership, then falls
        // through to being selected and activated below.
        var gruppe = content.Group;
        if (gruppe is not null)
        {
            if (!Groups.Contains(gruppe)) throw new InvalidOperationException($"„{content.Title}“ steht in einem anderen Andock-Bereich.");
        }
        else if (content is DockDocument && seite is null)
        {
            // A new document goes to the active document's group if that is still a document group
            // here, otherwise to the first document group, floating ones included.
            var bisher = ActiveDocument?.Group;
            gruppe = bisher is { IsDocumentGroup: true } && Groups.Contains(bisher) ? bisher : DocumentGroup;
            // With no document group at all, one is created: appended to the root split if Root is
            // a split, otherwise docked to the right edge, which wraps the current root in a new
            // horizontal split.
            if (gruppe is null)
            {
                gruppe = new DockTabGroup { IsDocumentGroup = true };
                if (Root is DockSplitPanel teilung) teilung.Children.Add(gruppe);
                else AnDieSeite(gruppe, Dock.Right);
            }
            gruppe.Items.Add(content);
        }
        else if (seite is null && FruehererPlatz(content) is { } frueher)
        {
            gruppe = frueher;
            gruppe.Items.Add(content);
        }
        else
        {
            // When seite is null this takes the enum's default value; the new group is then docked
            // at that side of the whole area.
            var s = seite.GetValueOrDefault();
            gruppe = new DockTabGroup();
            // A fixed starting size: 250 pixels wide for left or right, 160 pixels high for top or
            // bottom; the rest of the area keeps its star length.
            DockSplitPanel.SetLength(gruppe, GridLength.Pixel(s is Dock.Left or Dock.Right ? SeitenBreite : SeitenHoehe));
            AnDieSeite(gruppe, s);
            gruppe.Items.Add(content);
        }
        // Selecting and then activating; the ActiveContent setter's membership check now passes
        // because the content is in a group of this manager.
        gruppe.SelectedContent = content;
        ActiveContent = content;
    }

    /// <summary>Verschiebt den Inhalt in die Gruppe, oder mit Seite in eine neue Gruppe neben ihr bzw. ohne Gruppe an den Rand des Bereichs.</summary>
    public void MoveTo(DockContent content, DockTabGroup? gruppe, Dock? seite)
    {
        // Validates everything before changing anything: content and target group must belong
        // here, and documents may only go to document groups, so an invalid call throws with the
        // layout untouched.
        ArgumentNullException.ThrowIfNull(content);
        PruefeZugriff();
        if (gruppe is null && seite is null) throw new ArgumentException("Eine Gruppe, eine Seite oder beides.", nameof(gruppe));
        if (!Gehoert(content)) throw new InvalidOperationException($"„{content.Title}“ steht nicht in diesem Andock-Bereich.");
        if (gruppe is not null && !Groups.Contains(gruppe)) throw new InvalidOperationException("Die Gruppe steht nicht in diesem Andock-Bereich.");
        if (!Erlaubt(content, gruppe, seite)) throw new InvalidOperationException($"„{content.Title}“ kann dort nicht andocken.");
        // A hidden pane leaves its stash first, so it has no stash and no group until it is added
        // below.
        if (content is DockPane pane && VersteckVon(pane) is not null) AusDemVersteck(pane);
        var quelle = content.Group;
        // Dropping into its own group without a side, or splitting off the only item of a group,
        // would leave the layout as it is, so the call returns early; for example a lone tab
        // dropped on the left half of its own group does nothing.
        if (quelle is not null && ReferenceEquals(quelle, gruppe) && (seite is null || quelle.Items.Count < 2)) return;
        // Removing from the source comes before adding to the target, so the content is never in
        // two groups.
        quelle?.Items.Remove(content);
        DockTabGroup ziel;
        if (seite is null) ziel = gruppe!;
        else
        {
            // A new group for a side drop takes its document flag from the moved content, so a
            // document creates a document group.
            ziel = new DockTabGroup { IsDocumentGroup = content is DockDocument };
            // Without a target group the new group docks at the edge of the whole area with the
            // standard side size; otherwise it is placed beside the target group by Neben.
            if (gruppe is null)
            {
                DockSplitPanel.SetLength(ziel, GridLength.Pixel(seite is Dock.Left or Dock.Right ? SeitenBreite : SeitenHoehe));
                AnDieSeite(ziel, seite.Value);
            }
            else Neben(gruppe, ziel, seite.Value);
        }
        ziel.Items.Add(content);
        ziel.SelectedContent = content;
        // After the move, an emptied document group is removed, but only while another document
        // group remains in the tree.
        if (quelle is not null) LeerenDokumentbereichEntfernen(quelle);
        ActiveContent = content;
    }

    /// <summary>Dokumente docken nur in Dokumentgruppen an.</summary>
    private static bool Erlaubt(DockContent inhalt, DockTabGroup? gruppe, Dock? seite) =>
        inhalt is not DockDocument || gruppe is { IsDocumentGroup: true };

    /// <summary>Setzt das Element an die Seite der Gruppe: in ihre Teilung, wenn die Richtung passt, sonst in eine neue Teilung an ihrer Stelle.</summary>
    private void Neben(DockTabGroup gruppe, UIElement element, Dock seite)
    {
        // Left or right needs a horizontal split, top or bottom a vertical one; Left and Top place
        // the new element before the group.
        var richtung = seite is Dock.Left or Dock.Right ? Orientation.Horizontal : Orientation.Vertical;
        var davor = seite is Dock.Left or Dock.Top;
        var eltern = ElternVon(gruppe);
        // A group with no parent split that is also not Root is outside the tree, such as a
        // floating group, so the element goes to the area edge instead.
        if (eltern is null && !ReferenceEquals(Root, gruppe))
        {
            DockSplitPanel.SetLength(element, GridLength.Pixel(richtung == Orientation.Horizontal ? SeitenBreite : SeitenHoehe));
            AnDieSeite(element, seite);
            return;
        }
        // If the parent split already runs in the needed direction, the group's share is halved
        // and the new element takes the same share, so the pair together keep the group's old
        // room.
        if (eltern is not null && eltern.Orientation == richtung)
        {
            // For a star length the star value is halved, for example Star(2) becomes Star(1) for
            // both; for a pixel length the rendered width or height is halved, for example 280
            // pixels become 140 each.
            var laenge = DockSplitPanel.GetLength(gruppe);
            var haelfte = laenge.GridUnitType == GridUnitType.Star
                ? laenge.Value / 2
                : (richtung == Orientation.Horizontal ? gruppe.Bounds.Width : gruppe.Bounds.Height) / 2;
            // A group that has not been laid out yet has zero bounds, so the stored pixel value is
            // halved instead.
            if (laenge.GridUnitType != GridUnitType.Star && haelfte <= 0) haelfte = laenge.Value / 2;
            var neu = laenge.GridUnitType == GridUnitType.Star ? GridLength.Star(haelfte) : GridLength.Pixel(haelfte);
            DockSplitPanel.SetLength(gruppe, neu);
            DockSplitPanel.SetLength(element, neu);
            var index = eltern.Children.IndexOf(gruppe);
            eltern.Children.Insert(davor ? index : index + 1, element);
            return;
        }
        // Otherwise a new split in the needed direction takes the group's place. Ersetze copies
        // the group's old length and minimum to the split before the group is reset to Star(1)
        // here, so the split keeps the room the group had.
        var teilung = new DockSplitPanel { Orientation = richtung };
        Ersetze(gruppe, teilung, eltern);
        DockSplitPanel.SetLength(gruppe, GridLength.Star(1));
        DockSplitPanel.SetLength(element, GridLength.Star(1));
        if (davor)
        {
            teilung.Children.Add(element);
            teilung.Children.Add(gruppe);
            return;
        }
        teilung.Children.Add(gruppe);
        teilung.Children.Add(element);
    }

    /// <summary>Setzt <paramref name="neu"/> mit Länge und Mindestlänge an die Stelle von <paramref name="alt"/>.</summary>
    private void Ersetze(UIElement alt, UIElement neu, DockSplitPanel? eltern)
    {
        // The replacement inherits the length and minimum length of the element it replaces, so
        // the surrounding split keeps its proportions.
        DockSplitPanel.SetLength(neu, DockSplitPanel.GetLength(alt));
        DockSplitPanel.SetMinLength(neu, DockSplitPanel.GetMinLength(alt));
        // Replacing the root: Root is cleared while _intern is set, so WurzelGeaendert only
        // rehosts the border and does not prune the active content; the following assignment runs
        // the full change handling.
        if (eltern is null)
        {
            _intern = true;
            try
            {
                Root = null;
            }
            finally
            {
                _intern = false;
            }
            Root = neu;
            return;
        }
        // Removing and inserting at the same index keeps the order of the siblings.
        var index = eltern.Children.IndexOf(alt);
        eltern.Children.RemoveAt(index);
        eltern.Children.Insert(index, neu);
    }

    /// <summary>Nimmt das Element aus dem Baum; eine Teilung mit nur einem Kind weicht diesem.</summary>
    private void Entferne(UIElement element)
    {
        // An element without a parent split is either the root, which is cleared, or not in the
        // tree, in which case nothing happens.
        var eltern = ElternVon(element);
        if (eltern is null)
        {
            if (ReferenceEquals(Root, element)) Root = null;
            return;
        }
        eltern.Children.Remove(element);
        // A split left with exactly one child is dissolved: the child takes the split's place and
        // inherits its length and minimum, for example removing A from [A, B] leaves B where the
        // split was.
        if (eltern.Children.Count != 1) return;
        var einziges = eltern.Children[0];
        eltern.Children.RemoveAt(0);
        Ersetze(eltern, einziges, ElternVon(eltern));
    }

    /// <summary>
    /// A linear search through every split in the tree for the one listing the element as a direct
    /// child.
    /// </summary>
    private DockSplitPanel? ElternVon(UIElement element) =>
        TeilungenIn(Root).FirstOrDefault(t => t.Children.Contains(element));

    /// <summary>
    /// Yields the splits in pre-order; a group, or anything that is not a split, ends the
    /// recursion.
    /// </summary>
    private static IEnumerable<DockSplitPanel> TeilungenIn(UIElement? knoten)
    {
        if (knoten is not DockSplitPanel teilung) yield break;
        yield return teilung;
        foreach (UIElement kind in teilung.Children)
            foreach (var unter in TeilungenIn(kind))
                yield return unter;
    }

    /// <summary>Setzt das Element an den Rand des Bereichs.</summary>
    private void AnDieSeite(UIElement element, Dock seite)
    {
        // The direction and order follow the same rule as in Neben.
        var richtung = seite is Dock.Left or Dock.Right ? Orientation.Horizontal : Orientation.Vertical;
        var davor = seite is Dock.Left or Dock.Top;
        // An empty area simply takes the element as its root.
        if (Root is null)
        {
            Root = element;
            return;
        }
        // A root split in the same direction gets the element as first or last child.
        if (Root is DockSplitPanel teilung && teilung.Orientation == richtung)
        {
            if (davor) teilung.Children.Insert(0, element);
            else teilung.Children.Add(element);
            return;
        }
        // Otherwise the old root is detached under _intern, so the active content is not dropped
        // while the tree is briefly empty, and is then wrapped together with the element in a new
        // split.
        var alt = Root;
        _intern = true;
        try
        {
            Root = null;
        }
        finally
        {
            _intern = false;
        }
        // The old root becomes Star(1) while the element keeps the length set by the caller, so a
        // new side group of 250 pixels stays that wide and the rest fills the remaining space.
        DockSplitPanel.SetLength(alt, GridLength.Star(1));
        var neu = new DockSplitPanel { Orientation = richtung };
        if (davor)
        {
            neu.Children.Add(element);
            neu.Children.Add(alt);
        }
        else
        {
            neu.Children.Add(alt);
            neu.Children.Add(element);
        }
        Root = neu;
    }

    /// <summary>
    /// Rehosts the new Root in the template border, then, unless a rebuild is running, clears the
    /// active content and active document if they are no longer reachable in this manager.
    /// </summary>
    private void WurzelGeaendert(UIElement? alt)
    {
        if (_wurzel is not null)
        {
            _wurzel.Child = null;
            _wurzel.Child = Root;
        }
        if (_intern) return;
        // SetValue bypasses the setter's membership check, which would otherwise throw only when
        // setting a non-null value.
        if (ActiveContent is { } aktiv && !Gehoert(aktiv)) SetValue(ActiveContentProperty, null);
        if (ActiveDocument is { } dokument && !Gehoert(dokument)) ActiveDocument = null;
    }

    /// <summary>
    /// Reacts to every change of ActiveContent: a document also becomes the active document, only
    /// the group holding the content is marked active, the content becomes its group's selected
    /// tab, a hidden pane slides out, and the change is announced.
    /// </summary>
    private void AktivGeaendert()
    {
        var aktiv = ActiveContent;
        if (aktiv is DockDocument dokument) ActiveDocument = dokument;
        foreach (var gruppe in Groups) gruppe.IsActive = aktiv is not null && ReferenceEquals(aktiv.Group, gruppe);
        if (aktiv?.Group is { } eigene) eigene.SelectedContent = aktiv;
        else if (aktiv is DockPane pane && VersteckVon(pane) is not null) FahreAus(pane);
        ActiveContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Macht den Inhalt aktiv, in dem der Fokus liegt.</summary>
    internal void Fokus(object? quelle)
    {
        // Walks up the visual parents from the focused element until the manager itself; the first
        // DockContent that belongs here is the innermost one and wins.
        for (var v = quelle as Visual; v is not null && !ReferenceEquals(v, this); v = v.VisualParent)
        {
            if (v is DockContent inhalt && Gehoert(inhalt))
            {
                if (!ReferenceEquals(ActiveContent, inhalt)) ActiveContent = inhalt;
                return;
            }
        }
    }

    /// <summary>
    /// Called when a tab is picked; ignores contents not in this manager and reselecting the
    /// already active one.
    /// </summary>
    internal void ReiterGewaehlt(DockContent inhalt)
    {
        if (Gehoert(inhalt) && !ReferenceEquals(ActiveContent, inhalt)) ActiveContent = inhalt;
    }

    /// <summary>Ein Inhalt hat seine Gruppe verlassen: der aktive Inhalt rückt nach, ein leeres schwebendes Fenster schließt.</summary>
    internal void Entfernt(DockContent alt, DockTabGroup gruppe)
    {
        // The active content moves on to whatever the group now selects, which may be null; the
        // active document moves on only to a document in a document group, otherwise it is
        // cleared.
        if (ReferenceEquals(alt, ActiveContent)) SetValue(ActiveContentProperty, gruppe.SelectedContent);
        if (ReferenceEquals(alt, ActiveDocument)) ActiveDocument = (gruppe.IsDocumentGroup ? gruppe.SelectedContent : null) as DockDocument;
        // A floating group left empty closes its window, inline or native.
        if (gruppe.IsFloating && gruppe.Items.Count == 0) SchliesseFenster(gruppe);
    }

    /// <summary>
    /// Content in a group belongs here when that group is in the tree or a floating window of this
    /// manager; content without a group belongs only when it is auto-hidden here.
    /// </summary>
    private bool Gehoert(DockContent inhalt) =>
        inhalt.Group is { } gruppe ? Groups.Contains(gruppe) : ReferenceEquals(inhalt.VersteckIn, this);

    /// <summary>
    /// Groups in depth-first, left-to-right order of the tree; this order gives the group indices
    /// that SaveLayout writes and LoadLayout resolves.
    /// </summary>
    private static IEnumerable<DockTabGroup> GruppenIn(UIElement? knoten)
    {
        if (knoten is DockTabGroup gruppe)
        {
            yield return gruppe;
        }
        else if (knoten is DockSplitPanel teilung)
        {
            foreach (UIElement kind in teilung.Children)
                foreach (var unter in GruppenIn(kind))
                    yield return unter;
        }
    }

    /// <summary>Der Andock-Bereich, zu dem das Element gehört, auch aus einem eigenen schwebenden Fenster heraus.</summary>
    internal static DockManager? Von(Visual element)
    {
        // A group that is itself the content of a floating window belongs to that window's
        // manager; otherwise the walk up the visual parents stops at the first floating window's
        // group, the manager, or a native floating window host.
        if (element is DockTabGroup { Schwebefenster: { } eigenes }) return eigenes.Manager;
        for (var v = element.VisualParent; v is not null; v = v.VisualParent)
        {
            if (v is DockTabGroup { Schwebefenster: { } fenster }) return fenster.Manager;
            if (v is DockManager manager) return manager;
            if (v is DockFloatingWindow { Nativ: not null } nativ) return nativ.Manager;
        }
        return null;
    }

    public DockFloatingWindowMode FloatingWindowMode
    {
        get => GetValue(FloatingWindowModeProperty);
        set => SetValue(FloatingWindowModeProperty, value);
    }

    /// <summary>Das Hauptfenster, unter dem eigene schwebende Fenster entstehen; <c>null</c>, solange sie eingebettet sind.</summary>
    private Window? NativesHauptfenster =>
        FloatingWindowMode == DockFloatingWindowMode.Native && Window.FensterVon(this) is { HatLage: true, Host: not null } haupt ? haupt : null;

    /// <summary>Die linke obere Ecke des Bereichs in Bildschirmkoordinaten, wenn das Hauptfenster eine Lage hat.</summary>
    private Point? ManagerAufBildschirm()
    {
        // Returns null when the main window has no position yet or the manager's own transform
        // cannot be inverted.
        var fenster = Window.FensterVon(this);
        if (fenster is null || !fenster.HatLage || !LokalZuWurzel.TryInvert(out var eigene)) return null;
        // The manager's origin in window coordinates: its local origin mapped to the root, then
        // back through the inverse of the window's own transform, or zero if that is not
        // invertible.
        var versatz = fenster.LokalZuWurzel.TryInvert(out var rueck)
            ? rueck.Transform(LokalZuWurzel.Transform(new Point(0, 0)))
            : default;
        // Adding the window position gives screen coordinates, for example a window at (100, 50)
        // and a manager 30 pixels down inside it give (100, 80).
        return new Point(fenster.Left + versatz.X, fenster.Top + versatz.Y);
    }

    /// <summary>Rechnet einen Punkt im eigenen Fenster in Koordinaten des Bereichs um.</summary>
    internal Point AusNativ(DockFloatingWindow fenster, Point imFenster)
    {
        // Without a native host or a known manager position the point is returned unchanged.
        if (fenster.Nativ is not { } nativ || ManagerAufBildschirm() is not { } manager) return imFenster;
        // Screen position of the native window plus the point inside it, minus the manager's
        // screen position; for example Left 400, x 10 and a manager at x 100 give x 310.
        return new Point(nativ.Left + imFenster.X - manager.X, nativ.Top + imFenster.Y - manager.Y);
    }

    /// <summary>Zeigt das schwebende Fenster: als eigenes Fenster, wenn der Modus es verlangt, sonst in der Schwebeebene.</summary>
    private void ZeigeFenster(DockFloatingWindow fenster)
    {
        // A native host is used only in Native mode with a main window that has a position and a
        // host; otherwise the window goes to the inline layer.
        if (NativesHauptfenster is { } haupt) OeffneNativ(fenster, haupt);
        else _schwebeEbene?.Children.Add(fenster);
    }

    /// <summary>Öffnet das schwebende Fenster als eigenes Fenster über dem Hauptfenster, an der Lage, die es im Bereich hätte.</summary>
    private void OeffneNativ(DockFloatingWindow fenster, Window haupt)
    {
        // FloatingBounds are relative to the manager, so the manager's screen origin, or zero when
        // unknown, is added and the result clamped to plus or minus MaxPixel.
        var lage = fenster.FloatingBounds;
        var zuManager = ManagerAufBildschirm() ?? default;
        var nativ = new DockSchwebefenster(this, fenster)
        {
            Title = fenster.Title,
            Width = lage.Width,
            Height = lage.Height,
            Left = Math.Clamp(zuManager.X + lage.X, -MaxPixel, MaxPixel),
            Top = Math.Clamp(zuManager.Y + lage.Y, -MaxPixel, MaxPixel),
            ShowInTaskbar = false,
            Owner = haupt,
            Theme = Theme,
        };
        // Die Ressourcen der Vorfahren gelten auch im eigenen Fenster, die äußersten zuerst.
        var chain = new List<ResourceDictionary>();
        // Resource dictionaries are collected from the manager upwards, innermost first, up to
        // MaxBaumTiefe entries.
        for (Visual? v = this; v is not null && chain.Count < MaxBaumTiefe; v = v.VisualParent)
            if (v is FrameworkElement fes) chain.Add(fes.Resources);
        // They are merged in reverse, outermost first, into the native window's resources.
        for (var i = chain.Count - 1; i >= 0; i--) nativ.Resources.MergedDictionaries.Add(chain[i]);
        // Nativ is set before Show, so position callbacks raised while showing already see this
        // window as the current host in Uebernimm.
        fenster.Nativ = nativ;
        nativ.Show(haupt.Host);
    }

    /// <summary>Löst das schwebende Fenster aus seinem eigenen Fenster und schließt dieses.</summary>
    private static void SchliesseNativ(DockFloatingWindow fenster)
    {
        // Clearing Nativ and setting Abgebaut before Close stops OnClosing from closing the
        // contents and OnClosed from putting the window back on the inline layer; GibFrei detaches
        // the floating window from the native hull so it can be placed elsewhere.
        if (fenster.Nativ is not { } n) return;
        fenster.Nativ = null;
        n.Abgebaut = true;
        n.GibFrei();
        n.Close();
    }

    /// <summary>Bringt jedes schwebende Fenster in den Modus: mit Hauptfenster als eigenes Fenster, sonst eingebettet.</summary>
    private void HaengeUm()
    {
        // Re-homes every floating window for the current mode; the list is copied because opening
        // and closing native windows runs other code while iterating.
        var haupt = NativesHauptfenster;
        foreach (var fenster in _fenster.ToArray())
            if (haupt is not null && fenster.Nativ is null)
            {
                // Switching to native: the window leaves the inline layer before being placed in
                // its native hull.
                _schwebeEbene?.Children.Remove(fenster);
                OeffneNativ(fenster, haupt);
            }
            else if (haupt is null && fenster.Nativ is not null)
            {
                // Switching back: the native window is closed first and its floating window
                // returns to the inline layer.
                SchliesseNativ(fenster);
                _schwebeEbene?.Children.Add(fenster);
            }
    }

    /// <summary>Gibt das Thema an die eigenen schwebenden Fenster weiter.</summary>
    protected override void OnThemeChanged(Theme? alt, Theme? neu)
    {
        // Native windows do not inherit the theme from the visual tree, so the manager's current
        // theme is pushed to each of them.
        base.OnThemeChanged(alt, neu);
        foreach (var fenster in _fenster)
            if (fenster.Nativ is { } n)
            {
                n.Theme = Theme;
            }
    }

    /// <summary>Vom Erbauer geschlossene Inhalte, nach <see cref="DockContent.Id"/>: der Platz, an den <see cref="Show"/> einen erneut geöffneten zurücksetzt.</summary>
    private readonly Dictionary<string, DockTabGroup> _geschlossen = [];

    /// <summary>
    /// Only panes with a non-empty Id and a known last group are remembered; once the map holds
    /// MaxEintraege entries new Ids are ignored while existing ones are still updated.
    /// </summary>
    internal void MerkeGeschlossen(DockContent inhalt)
    {
        if (inhalt is not DockPane { Id.Length: > 0 } pane || pane.LetzteGruppe is not { } gruppe) return;
        if (_geschlossen.Count >= MaxEintraege && !_geschlossen.ContainsKey(pane.Id)) return;
        _geschlossen[pane.Id] = gruppe;
    }

    /// <summary>Der Platz des Inhalts: sein <c>LetzteGruppe</c>, sonst der im Bereich geschlossene unter der Id, jeweils nur solange die Gruppe noch im Bereich steht.</summary>
    private DockTabGroup? FruehererPlatz(DockContent inhalt)
    {
        // The content's own last group wins; the Id lookup is a fallback, and either is used only
        // while the group is still in this manager.
        if (inhalt.LetzteGruppe is { } gruppe && Groups.Contains(gruppe)) return gruppe;
        return inhalt.Id.Length > 0 && _geschlossen.TryGetValue(inhalt.Id, out var geschlossene) && Groups.Contains(geschlossene) ? geschlossene : null;
    }

    /// <summary>Die aktuelle Anordnung als JSON-Text; Gruppen werden über ihren Platz unter den Gruppen des Baums bezeichnet.</summary>
    public string SaveLayout()
    {
        // Only tree groups are indexed, so a stash whose origin is floating or gone is written
        // with group -1, which LoadLayout later resolves to a fresh group at the stash side.
        PruefeZugriff();
        var gruppen = GruppenIn(Root).ToList();
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new() { Indented = true }))
        {
            // The top-level object holds format, version, root, autoHidden, floating, closed and
            // active, in that order.
            w.WriteStartObject();
            w.WriteString("format", LayoutFormat);
            w.WriteNumber("version", LayoutVersion);
            w.WritePropertyName("root");
            if (Root is null) w.WriteNullValue();
            else SchreibeKnoten(w, Root);

            w.WriteStartArray("autoHidden");
            foreach (var versteck in _verstecke)
            {
                w.WriteStartObject();
                w.WriteString("side", SeitenName(versteck.Seite));
                // IndexOf gives -1 for an origin group that is not in the tree.
                w.WriteNumber("group", gruppen.IndexOf(versteck.Ursprung));
                w.WriteNumber("size", versteck.Groesse);
                SchreibeInhalte(w, versteck.Fenster, versteck.Gewaehlt);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("floating");
            foreach (var fenster in _fenster)
            {
                w.WriteStartObject();
                var lage = fenster.FloatingBounds;
                w.WriteStartArray("bounds");
                w.WriteNumberValue(lage.X);
                w.WriteNumberValue(lage.Y);
                w.WriteNumberValue(lage.Width);
                w.WriteNumberValue(lage.Height);
                w.WriteEndArray();
                w.WriteBoolean("document", fenster.Group.IsDocumentGroup);
                SchreibeInhalte(w, fenster.Group.Items, fenster.Group.SelectedContent);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("closed");
            // A closed entry is written only if its group is still in the tree and no current
            // content carries that Id, since a present content needs no remembered place.
            foreach (var (id, gruppe) in _geschlossen)
            {
                var index = gruppen.IndexOf(gruppe);
                if (index < 0 || Contents.Any(c => c.Id == id)) continue;
                w.WriteStartObject();
                w.WriteString("id", id);
                w.WriteNumber("group", index);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WritePropertyName("active");
            // Active content without an Id cannot be found again, so it is written as null.
            if (ActiveContent is { Id.Length: > 0 } activeC) w.WriteStringValue(activeC.Id);
            else w.WriteNullValue();
            w.WriteEndObject();
        }
        // The writer is disposed at the end of the using block, which flushes it, before the
        // stream's bytes are read back as UTF-8.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// A split writes its direction, length and children; children that are neither splits nor
    /// groups are skipped. A group writes its document flag, length, items and selection.
    /// </summary>
    private static void SchreibeKnoten(Utf8JsonWriter w, UIElement knoten)
    {
        w.WriteStartObject();
        if (knoten is DockSplitPanel teilung)
        {
            w.WriteString("type", "split");
            w.WriteString("orientation", teilung.Orientation == Orientation.Vertical ? "vertical" : "horizontal");
            SchreibeLaenge(w, knoten);
            w.WriteStartArray("children");
            foreach (UIElement kind in teilung.Children)
                if (kind is DockSplitPanel or DockTabGroup) SchreibeKnoten(w, kind);
            w.WriteEndArray();
        }
        else if (knoten is DockTabGroup gruppe)
        {
            w.WriteString("type", "group");
            w.WriteBoolean("document", gruppe.IsDocumentGroup);
            SchreibeLaenge(w, knoten);
            SchreibeInhalte(w, gruppe.Items, gruppe.SelectedContent);
        }
        w.WriteEndObject();
    }

    /// <summary>Länge und Mindestlänge des Knotens, als Einheit und Zahl bzw. Zahl.</summary>
    private static void SchreibeLaenge(Utf8JsonWriter w, UIElement knoten)
    {
        // A pixel length is written as pixel; any other unit is written as star, together with its
        // value and the minimum length.
        var laenge = DockSplitPanel.GetLength(knoten);
        w.WriteStartObject("length");
        w.WriteString("unit", laenge.GridUnitType == GridUnitType.Pixel ? "pixel" : "star");
        w.WriteNumber("value", laenge.Value);
        w.WriteEndObject();
        w.WriteNumber("min", DockSplitPanel.GetMinLength(knoten));
    }

    /// <summary>
    /// Contents without an Id are left out of the list, and a selected content without an Id is
    /// written as null.
    /// </summary>
    private static void SchreibeInhalte(Utf8JsonWriter w, IEnumerable<DockContent> inhalte, DockContent? gewaehlt)
    {
        w.WriteStartArray("items");
        foreach (var inhalt in inhalte)
            if (inhalt.Id.Length > 0) w.WriteStringValue(inhalt.Id);
        w.WriteEndArray();
        w.WritePropertyName("selected");
        if (gewaehlt is { Id.Length: > 0 }) w.WriteStringValue(gewaehlt.Id); else w.WriteNullValue();
    }

    /// <summary>
    /// Any side that is not left, right or top is written as bottom.
    /// </summary>
    private static string SeitenName(Dock seite) => seite switch
    {
        Dock.Left => "left",
        Dock.Right => "right",
        Dock.Top => "top",
        _ => "bottom",
    };

    /// <summary>Liest eine mit <see cref="SaveLayout"/> geschriebene Anordnung und baut sie mit den Inhalten des Bereichs (nach <see cref="DockContent.Id"/>) neu auf; ein unlesbarer Text ändert nichts und gibt <c>Success = false</c> mit Meldungen.</summary>
    public DockLayoutResult LoadLayout(string layout)
    {
        // Works in two phases: everything is parsed into plan records first, and only after that
        // succeeds is the current layout torn down and rebuilt, so a rejected text leaves the
        // layout unchanged.
        ArgumentNullException.ThrowIfNull(layout);
        PruefeZugriff();
        var meldungen = new List<string>();
        Knoten? wurzel;
        var verstecke = new List<VersteckPlan>();
        var schwebende = new List<FensterPlan>();
        var geschlossen = new List<(string Id, int Gruppe)>();
        string? aktiv;
        try
        {
            using var doc = JsonDocument.Parse(layout, new JsonDocumentOptions { MaxDepth = MaxTiefe });
            var e = doc.RootElement;
            // Property lookups on a JsonElement that is not an object throw
            // InvalidOperationException, which the catch below turns into a failed result like the
            // other read errors.
            if (e.ValueKind != JsonValueKind.Object || Text(e, "format") != LayoutFormat) throw new AnordnungsFehler($"Kein „{LayoutFormat}“-Text.");
            // A missing or non-numeric version reads as null and fails the comparison with
            // LayoutVersion.
            if (Zahl(e, "version") != LayoutVersion) throw new AnordnungsFehler($"Unbekannte Fassung {Zahl(e, "version")}.");
            var zaehler = 0;
            // One counter is shared across the whole recursive read, so the node limit applies to
            // the tree as a whole.
            wurzel = e.TryGetProperty("root", out var r) && r.ValueKind != JsonValueKind.Null ? LiesKnoten(r, ref zaehler, meldungen) : null;
            foreach (var v in Liste(e, "autoHidden"))
            {
                // A missing or unknown side falls back to left and adds a message.
                var seite = Text(v, "side") switch
                {
                    "left" => Dock.Left,
                    "right" => Dock.Right,
                    "top" => Dock.Top,
                    "bottom" => Dock.Bottom,
                    var s => Gezaehmt(Dock.Left, $"Unbekannte Seite „{s}“: links.", meldungen),
                };
                // A size must be greater than 0 and at most MaxPixel; 0 or a missing size becomes
                // 250 with a message.
                var groesse = Zahl(v, "size") is double g and > 0 and <= MaxPixel ? g : Gezaehmt(SeitenBreite, "Unsinnige Größe: Vorgabe.", meldungen);
                // A missing group index becomes -1, and a fractional one is truncated by the cast,
                // for example 2.7 becomes 2.
                verstecke.Add(new VersteckPlan(seite, (int)(Zahl(v, "group") ?? -1), groesse, Ids(v), Text(v, "selected")));
            }
            foreach (var f in Liste(e, "floating"))
            {
                // Each bound that is not a finite number within MaxPixel becomes NaN, so the check
                // below rejects the whole rectangle.
                var zahlen = Liste(f, "bounds").Select(b => b.ValueKind == JsonValueKind.Number && b.TryGetDouble(out var d) && double.IsFinite(d) && Math.Abs(d) <= MaxPixel ? d : double.NaN).ToList();
                // A position counts only with exactly four finite values and positive width and
                // height; for example [10, 20, 0, 100] is rejected and the window is centred
                // later.
                Rect? lage = zahlen.Count == 4 && zahlen.All(double.IsFinite) && zahlen[2] > 0 && zahlen[3] > 0 ? new Rect(zahlen[0], zahlen[1], zahlen[2], zahlen[3]) : null;
                if (lage is null) meldungen.Add("Unsinnige Lage eines schwebenden Fensters: Vorgabe.");
                schwebende.Add(new FensterPlan(lage, f.TryGetProperty("document", out var d2) && d2.ValueKind == JsonValueKind.True, Ids(f), Text(f, "selected")));
            }
            foreach (var c in Liste(e, "closed"))
                if (Text(c, "id") is { Length: > 0 } id) geschlossen.Add((id, (int)(Zahl(c, "group") ?? -1)));
            aktiv = Text(e, "active");
        }
        catch (Exception ex) when (ex is JsonException or AnordnungsFehler or InvalidOperationException)
        {
            meldungen.Add(ex.Message);
            return new DockLayoutResult(false, meldungen);
        }

        // Die Inhalte nach Id; jede Id wird einmal vergeben, eine unbekannte gemeldet.
        var vorrat = new Dictionary<string, DockContent>();
        foreach (var inhalt in Contents)
            if (inhalt.Id.Length > 0) vorrat.TryAdd(inhalt.Id, inhalt);
        // Taking an Id removes it from the pool, so a second mention of the same Id in the layout
        // is reported as unknown and places nothing.
        DockContent? Nimm(string id)
        {
            if (vorrat.Remove(id, out var inhalt)) return inhalt;
            meldungen.Add($"Unbekannte Id „{id}“.");
            return null;
        }

        // Alles abbauen: ausgefahrene und ausgeblendete Inhalte, Gruppen im Baum und schwebende Fenster.
        FahreEin();
        foreach (var versteck in _verstecke)
            foreach (var p in versteck.Fenster) p.VersteckIn = null;
        _verstecke.Clear();
        foreach (var gruppe in Groups.ToList())
            foreach (var inhalt in gruppe.Items.ToArray()) gruppe.Items.Remove(inhalt);
        foreach (var fenster in _fenster.ToArray()) SchliesseFenster(fenster.Group);

        // Builds the element tree recursively from the plan; length and minimum are set only where
        // the layout gave them, so otherwise the element keeps its defaults.
        UIElement Baue(Knoten k)
        {
            UIElement element;
            if (k is TeilungsKnoten t)
            {
                var teilung = new DockSplitPanel { Orientation = t.Richtung };
                foreach (var kind in t.Kinder) teilung.Children.Add(Baue(kind));
                element = teilung;
            }
            else
            {
                var g = (GruppenKnoten)k;
                element = Fuelle(new DockTabGroup { IsDocumentGroup = g.Dokument }, g.Inhalte, g.Gewaehlt);
            }
            if (k.Laenge is { } laenge) DockSplitPanel.SetLength(element, laenge);
            if (k.Min is { } min) DockSplitPanel.SetMinLength(element, min);
            return element;
        }
        // Fills a group from the pool; the selection is applied only if that Id was actually
        // placed in this group.
        DockTabGroup Fuelle(DockTabGroup gruppe, List<string> ids, string? gewaehlt)
        {
            foreach (var id in ids)
                if (Nimm(id) is { } inhalt) gruppe.Items.Add(inhalt);
            if (gruppe.Items.FirstOrDefault(c => c.Id == gewaehlt) is { } wahl) gruppe.SelectedContent = wahl;
            return gruppe;
        }

        // Root is cleared under _intern, then the built tree is assigned without it, so the active
        // content is re-checked against the new tree.
        _intern = true;
        try
        {
            Root = null;
        }
        finally
        {
            _intern = false;
        }
        Root = wurzel is null ? null : Baue(wurzel);
        // Indices are taken from the new tree; an out-of-range index yields a fresh group that is
        // not in the tree, so a later Restore places the panes in a new group at the stash side.
        var gruppen = GruppenIn(Root).ToList();
        DockTabGroup Gruppe(int index) => index >= 0 && index < gruppen.Count ? gruppen[index] : new DockTabGroup();

        // Only panes go into a stash; a stash left with none is skipped, and its selection
        // defaults to the first pane when the saved one is missing.
        foreach (var plan in verstecke)
        {
            var panes = new List<DockPane>();
            foreach (var id in plan.Inhalte)
                if (Nimm(id) is DockPane pane) panes.Add(pane);
            if (panes.Count == 0) continue;
            foreach (var pane in panes) pane.VersteckIn = this;
            _verstecke.Add(new Versteck(panes, Gruppe(plan.Gruppe), plan.Seite, plan.Groesse, panes.Find(p => p.Id == plan.Gewaehlt) ?? panes[0]));
        }
        BaueLeisten();

        // Each floating plan gets a new window, centred at 300 by 200 when no valid position was
        // read; the window is registered before it is filled and dropped again if none of its Ids
        // could be placed.
        foreach (var plan in schwebende)
        {
            var gruppe = new DockTabGroup { IsDocumentGroup = plan.Dokument };
            var lage = plan.Lage ?? new Rect((Bounds.Width - SchwebeGroesse.Width) / 2, (Bounds.Height - SchwebeGroesse.Height) / 2, SchwebeGroesse.Width, SchwebeGroesse.Height);
            var fenster = new DockFloatingWindow(this, gruppe, lage);
            _fenster.Add(fenster);
            Fuelle(gruppe, plan.Inhalte, plan.Gewaehlt);
            if (gruppe.Items.Count == 0) _fenster.Remove(fenster);
            else ZeigeFenster(fenster);
        }

        // The closed map is replaced, keeping only entries whose index points into the new tree.
        _geschlossen.Clear();
        foreach (var (id, index) in geschlossen)
            if (index >= 0 && index < gruppen.Count && _geschlossen.Count < MaxEintraege) _geschlossen[id] = gruppen[index];
        // Contents still in the pool exist but had no place in the layout; they are reported.
        foreach (var uebrig in vorrat.Keys) meldungen.Add($"„{uebrig}“ steht nicht in der Anordnung.");
        // SetValue skips the setter's check; the saved Id becomes active only if a content with it
        // is present after the rebuild.
        SetValue(ActiveContentProperty, aktiv is not null && Find(aktiv) is { } a ? a : null);
        return new DockLayoutResult(true, meldungen);
    }

    /// <summary>Liest einen Knoten samt Kindern; unsinnige Längen werden gemeldet und ersetzt, unlesbare Knoten brechen ab.</summary>
    private static Knoten LiesKnoten(JsonElement e, ref int zaehler, List<string> meldungen)
    {
        // The counter is increased before the node is checked, so every visited node counts
        // towards MaxKnoten and the one beyond the limit aborts the load.
        if (++zaehler > MaxKnoten) throw new AnordnungsFehler($"Mehr als {MaxKnoten} Knoten.");
        if (e.ValueKind != JsonValueKind.Object) throw new AnordnungsFehler("Ein Knoten ist kein Objekt.");
        var laenge = LiesLaenge(e, meldungen);
        double? min = null;
        // A present but unusable minimum is reported and left unset, so the element keeps its
        // default minimum.
        if (e.TryGetProperty("min", out var minE))
        {
            if (minE.ValueKind == JsonValueKind.Number && minE.TryGetDouble(out var v) && double.IsFinite(v) && v is >= 0 and <= MaxPixel) min = v;
            else meldungen.Add("Unsinnige Mindestlänge: Vorgabe.");
        }
        switch (Text(e, "type"))
        {
            case "split":
                // A missing direction reads as horizontal without a message; an unknown one reads
                // as horizontal with a message.
                var o = Text(e, "orientation") switch
                {
                    "vertical" => Orientation.Vertical,
                    "horizontal" or null => Orientation.Horizontal,
                    _ => Gezaehmt(Orientation.Horizontal, $"Unbekannte Richtung „{Text(e, "orientation")}“: waagrecht.", meldungen),
                };
                var kinder = new List<Knoten>();
                // Children are read recursively; an unreadable child aborts the whole load.
                foreach (var k in Liste(e, "children")) kinder.Add(LiesKnoten(k, ref zaehler, meldungen));
                return new TeilungsKnoten(o, kinder, laenge, min);
            case "group":
                var dokument = e.TryGetProperty("document", out var docE) && docE.ValueKind == JsonValueKind.True;
                return new GruppenKnoten(dokument, Ids(e), Text(e, "selected"), laenge, min);
            default:
                // An unknown or missing node type cannot be guessed, so it aborts the load.
                throw new AnordnungsFehler($"Unbekannter Knoten „{Text(e, "type")}“.");
        }
    }

    /// <summary>
    /// A missing length returns null so the element keeps its default; a present but unusable one
    /// becomes one star with a message.
    /// </summary>
    private static GridLength? LiesLaenge(JsonElement e, List<string> meldungen)
    {
        if (!e.TryGetProperty("length", out var l)) return null;
        if (l.ValueKind == JsonValueKind.Object
            && l.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var wert) && double.IsFinite(wert) && wert is >= 0 and <= MaxPixel)
            switch (Text(l, "unit"))
            {
                case "pixel":
                    return GridLength.Pixel(wert);
                // A pixel length may be 0, a star length must be positive; for example a star
                // value of 0 becomes Star(1) with a message.
                case "star" when wert > 0:
                    return GridLength.Star(wert);
            }
        meldungen.Add("Unsinnige Länge: ein Stern.");
        return GridLength.Star(1);
    }

    /// <summary>Die Liste am Namen, oder leer wenn es sie nicht gibt; wer sie nennt, gibt sie als Liste an.</summary>
    private static IEnumerable<JsonElement> Liste(JsonElement e, string name)
    {
        // A missing or null list is empty; anything else must be an array of at most MaxEintraege
        // entries, otherwise the load aborts.
        if (!e.TryGetProperty(name, out var l) || l.ValueKind == JsonValueKind.Null) return Array.Empty<JsonElement>();
        if (l.ValueKind != JsonValueKind.Array) throw new AnordnungsFehler($"„{name}“ ist keine Liste.");
        if (l.GetArrayLength() > MaxEintraege) throw new AnordnungsFehler($"„{name}“ hat mehr als {MaxEintraege} Einträge.");
        // The entries are copied into a list so they stay readable after the enumeration.
        return l.EnumerateArray().ToList();
    }

    /// <summary>
    /// Every item must be a string, or the load aborts; empty strings are dropped.
    /// </summary>
    private static List<string> Ids(JsonElement e)
    {
        var ids = new List<string>();
        foreach (var x in Liste(e, "items"))
        {
            if (x.ValueKind != JsonValueKind.String) throw new AnordnungsFehler("Ein Inhalt ist keine Id (Zeichenkette).");
            var id = x.GetString();
            if (id is { Length: > 0 }) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// A missing or non-string property reads as null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only finite numbers count; anything else reads as null.
    /// </summary>
    private static double? Zahl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Records the message and returns the fallback, so a switch arm can both report and substitute
    /// a value.
    /// </summary>
    private static T Gezaehmt<T>(T wert, string meldung, List<string> meldungen)
    {
        meldungen.Add(meldung);
        return wert;
    }

    /// <summary>Alle Ids in der Unterkarte, in Schreibfolge; ein Blatt, das keine Gruppe ist, hat keine.</summary>
    private static IEnumerable<string> AlleIds(Knoten k) => k switch
    {
        GruppenKnoten g => g.Inhalte,
        TeilungsKnoten t => t.Kinder.SelectMany(AlleIds),
        _ => Array.Empty<string>(),
    };

    /// <summary>Ein gelesener Knoten der Anordnung, bevor sie gebaut wird; die Unterformen sind Teilung und Gruppe.</summary>
    private abstract record Knoten(GridLength? Laenge, double? Min);

    /// <summary>
    /// A parsed split with its direction and children, waiting to be built.
    /// </summary>
    private sealed record TeilungsKnoten(Orientation Richtung, List<Knoten> Kinder, GridLength? Laenge, double? Min) : Knoten(Laenge, Min);

    /// <summary>
    /// A parsed group with its document flag, the Ids it should hold and the Id to select.
    /// </summary>
    private sealed record GruppenKnoten(bool Dokument, List<string> Inhalte, string? Gewaehlt, GridLength? Laenge, double? Min) : Knoten(Laenge, Min);

    /// <summary>
    /// A parsed stash; the group index may be -1 or out of range and is resolved only after the
    /// tree is built.
    /// </summary>
    private sealed record VersteckPlan(Dock Seite, int Gruppe, double Groesse, List<string> Inhalte, string? Gewaehlt);

    /// <summary>
    /// A parsed floating window; Lage is null when the saved position was unusable.
    /// </summary>
    private sealed record FensterPlan(Rect? Lage, bool Dokument, List<string> Inhalte, string? Gewaehlt);

    /// <summary>Eine Anordnung, die sich nicht lesen lässt.</summary>
    private sealed class AnordnungsFehler(string meldung) : Exception(meldung);

    /// <summary>Die ausgeblendeten Gruppen, je eine Liste von Fenstern mit Herkunftsort und Seite.</summary>
    private readonly List<Versteck> _verstecke = [];

    /// <summary>Die Reiter der ausgeblendeten Inhalte in den Leisten am Rand.</summary>
    private readonly List<DockAutoHideTab> _randReiter = [];

    /// <summary>Die Reiter aller ausgeblendeten Inhalte.</summary>
    public IReadOnlyList<DockAutoHideTab> AutoHideTabs => _randReiter;

    /// <summary>Der ausgefahrene ausgeblendete Inhalt, oder <c>null</c>.</summary>
    public DockPane? ShownAutoHidePane => _ausgefahren;

    /// <summary>Das Ausklappfenster, solange ein Inhalt ausgefahren ist.</summary>
    public FrameworkElement? AutoHideFlyout => _ausgefahren is not null ? _ausklapper : null;

    /// <summary>Die Andocken-Schaltfläche im Ausklappfenster, solange ein Inhalt ausgefahren ist.</summary>
    public Button? AutoHideFlyoutPinButton => _ausgefahren is not null ? _ausklappPin : null;

    /// <summary>Die Schließen-Schaltfläche im Ausklappfenster, solange ein Inhalt ausgefahren ist.</summary>
    public Button? AutoHideFlyoutCloseButton => _ausgefahren is not null ? _ausklappZu : null;

    /// <summary>Die ausgeblendeten Inhalte einer Seite, in Leistenfolge.</summary>
    public IReadOnlyList<DockPane> AutoHidden(Dock seite) =>
        [.. _verstecke.Where(v => v.Seite == seite).SelectMany(v => v.Fenster)];

    /// <summary>Blendet die Gruppe an ihrem nächsten Rand aus: ihre Inhalte verlassen die Gruppe, die Gruppe bleibt als Herkunftsort; ihre Breite bzw. Höhe wird die Größe des Ausklappfensters.</summary>
    public void AutoHide(DockTabGroup gruppe)
    {
        // Document groups cannot be hidden, and an empty group is left as it is.
        ArgumentNullException.ThrowIfNull(gruppe);
        PruefeZugriff();
        if (gruppe.IsDocumentGroup) throw new InvalidOperationException("Der Dokumentbereich lässt sich nicht ausblenden.");
        if (!Groups.Contains(gruppe)) throw new InvalidOperationException("Die Gruppe steht nicht in diesem Andock-Bereich.");
        if (gruppe.Items.Count == 0) return;
        // The side is the edge nearest to the group's centre, from NaechsterRand.
        var seite = NaechsterRand(gruppe);
        // Die Breite, die die Gruppe im Baum gehabt hat; fehlt sie, die für ihre Seite übliche.
        var groesse = seite is Dock.Left or Dock.Right ? gruppe.Bounds.Width : gruppe.Bounds.Height;
        // A group that has not been laid out yet has zero size and gets 250 pixels for left or
        // right and 160 for top or bottom instead.
        if (groesse <= 0) groesse = seite is Dock.Left or Dock.Right ? SeitenBreite : SeitenHoehe;
        // Only panes move into the stash; the group itself stays in the tree as their origin, and
        // its selection is kept if it is a pane.
        var fenster = gruppe.Items.OfType<DockPane>().ToList();
        var versteck = new Versteck(fenster, gruppe, seite, groesse, gruppe.SelectedContent as DockPane);
        foreach (var pane in fenster)
        {
            gruppe.Items.Remove(pane);
            pane.VersteckIn = this;
        }
        _verstecke.Add(versteck);
        BaueLeisten();
    }

    /// <summary>Setzt eine ausgeblendete Gruppe wieder ein: an ihrem Herkunftsort, sonst in eine neue Gruppe an ihrer Seite.</summary>
    public void Restore(DockPane pane)
    {
        // Restores the whole stash the pane belongs to, not only the pane.
        ArgumentNullException.ThrowIfNull(pane);
        PruefeZugriff();
        var versteck = VersteckVon(pane) ?? throw new InvalidOperationException($"„{pane.Title}“ ist nicht ausgeblendet.");
        // If one of the stash's panes is slid out, it is retracted first so the flyout releases
        // it.
        if (_ausgefahren is { } br && versteck.Fenster.Contains(br)) FahreEin();
        _verstecke.Remove(versteck);
        var gruppe = versteck.Ursprung;
        // If the origin group has left the tree, a new group is docked at the stash side with the
        // stash size in pixels.
        if (!Groups.Contains(gruppe))
        {
            gruppe = new();
            DockSplitPanel.SetLength(gruppe, GridLength.Pixel(versteck.Groesse));
            AnDieSeite(gruppe, versteck.Seite);
        }
        foreach (var p in versteck.Fenster) { p.VersteckIn = null; gruppe.Items.Add(p); }
        if (versteck.Gewaehlt is { } gewaehlt && gruppe.Items.Contains(gewaehlt)) gruppe.SelectedContent = gewaehlt;
        BaueLeisten();
        // The groups changed, so the activity flags and selection are refreshed for the current
        // active content.
        if (ActiveContent is not null) AktivGeaendert();
    }

    /// <summary>Nimmt das Fenster aus seinem Versteck; ein leeres Versteck entfällt.</summary>
    private void AusDemVersteck(DockPane pane)
    {
        // Removes a single pane; the stash's selection moves to its first remaining pane, and an
        // emptied stash is dropped.
        var versteck = VersteckVon(pane);
        if (versteck is null) return;
        if (ReferenceEquals(_ausgefahren, pane)) FahreEin();
        versteck.Fenster.Remove(pane);
        if (ReferenceEquals(versteck.Gewaehlt, pane)) versteck.Gewaehlt = versteck.Fenster.FirstOrDefault();
        if (versteck.Fenster.Count == 0) _verstecke.Remove(versteck);
        pane.VersteckIn = null;
        BaueLeisten();
    }

    /// <summary>Das Versteck, wenn dieser Inhalt ausgeblendet ist; sonst <c>null</c>.</summary>
    private Versteck? VersteckVon(DockContent inhalt) =>
        _verstecke.FirstOrDefault(v => inhalt is DockPane p && v.Fenster.Contains(p));

    /// <summary>Die Seite, auf der die Gruppe im Bereich liegt: die, zu der ihr Mittelpunkt am weitesten vom Bereichsmittelpunkt abweicht.</summary>
    private Dock NaechsterRand(DockTabGroup gruppe)
    {
        // Compares the group's centre with the area's centre as fractions of the area's width and
        // height.
        var lage = LageIn(gruppe);
        // At least 1 avoids dividing by zero before the area is laid out.
        var breiteB = Math.Max(1, Bounds.Width);
        var hoeheB = Math.Max(1, Bounds.Height);
        var px = (lage.X + lage.Width / 2 - breiteB / 2) / breiteB;
        var py = (lage.Y + lage.Height / 2 - hoeheB / 2) / hoeheB;
        // The larger relative offset decides between horizontal and vertical, with ties going to
        // left or right; for example in a 1000 by 600 area a group spanning x 0 to 200 and the
        // full height has px -0.4 and py 0, so it hides to the left.
        return Math.Abs(px) >= Math.Abs(py) ? (px <= 0 ? Dock.Left : Dock.Right) : (py <= 0 ? Dock.Top : Dock.Bottom);
    }

    /// <summary>Ein ausgeblendeter Inhalt wurde geschlossen: er verlässt sein Versteck, das aktive Dokument rückt nach.</summary>
    internal void VerstecktGeschlossen(DockPane pane)
    {
        // The closed pane leaves its stash; if it was active, the active document takes over.
        if (VersteckVon(pane) is null) return;
        AusDemVersteck(pane);
        if (ReferenceEquals(ActiveContent, pane)) SetValue(ActiveContentProperty, ActiveDocument);
    }

    /// <summary>Fährt den ausgeblendeten Inhalt im Ausklappfenster an seiner Seite aus und macht ihn aktiv.</summary>
    private void FahreAus(DockPane pane)
    {
        // Needs the flyout parts from the template; without them, or for a pane that is not
        // hidden, nothing happens.
        var versteck = VersteckVon(pane);
        if (versteck is null || _ausklapper is null || _ausklappInhalt is null || _ausklappEbene is null) return;
        if (ReferenceEquals(_ausgefahren, pane)) return;
        // A different pane that is already out is retracted first, which may move the active
        // content to the active document before this pane takes it.
        FahreEin();
        _ausgefahren = pane;
        // The pane becomes the stash's selection, so SaveLayout and Restore remember it.
        versteck.Gewaehlt = pane;
        _ausklappInhalt.Child = pane;
        if (_ausklappTitel is not null) _ausklappTitel.Text = pane.Title;
        _ausklapper.Automation.Name = pane.Title;
        if (_ausklappPin is not null) _ausklappPin.Automation.Name = DockFarben.Name(Standardtext.InhaltAndocken, pane.Title);
        if (_ausklappZu is not null) _ausklappZu.Automation.Name = DockFarben.Name(Standardtext.InhaltSchliessen, pane.Title);
        if (_ausklappZu is not null) _ausklappZu.Visibility = pane.CanClose ? Visibility.Visible : Visibility.Collapsed;
        // Side and size come from the stash, so the flyout has the room the group had before it
        // was hidden.
        _ausklappEbene.Seite = versteck.Seite;
        _ausklappEbene.Groesse = versteck.Groesse;
        _ausklapper.Visibility = Visibility.Visible;
        _ausklappEbene.FahreHeraus();
        // Only the tab of this pane is marked as shown.
        foreach (var reiter in _randReiter) reiter.IsShown = ReferenceEquals(reiter.Inhalt, pane);
        if (!ReferenceEquals(ActiveContent, pane)) ActiveContent = pane;
    }

    /// <summary>Fährt das ausgefahrene Fenster zurück in seine Leiste und gibt es frei.</summary>
    private void FahreEin()
    {
        // The field is cleared first, so ShownAutoHidePane and the flyout properties report
        // nothing from here on.
        var pane = _ausgefahren;
        if (pane is null) return;
        _ausgefahren = null;
        if (_ausklappInhalt is not null) _ausklappInhalt.Child = null;
        if (_ausklapper is not null) _ausklapper.Visibility = Visibility.Collapsed;
        foreach (var reiter in _randReiter) reiter.IsShown = false;
        // If the retracted pane was active, the active document takes over, possibly null.
        if (ReferenceEquals(ActiveContent, pane)) SetValue(ActiveContentProperty, ActiveDocument);
    }

    /// <summary>Ein Klick auf einen Reiter im Rand: den Inhalt aus- oder einfahren.</summary>
    internal void RandReiterGeklickt(DockPane pane)
    {
        if (ReferenceEquals(_ausgefahren, pane)) FahreEin();
        else FahreAus(pane);
    }

    /// <summary>Ein Druck außerhalb des Ausklappfensters und des Reiters des ausgefahrenen Inhalts fährt ein.</summary>
    private void VorDruck(PointerEventArgs e)
    {
        // The tab of the shown pane is left alone here, so its click toggles the flyout in
        // RandReiterGeklickt instead of retracting and at once reopening it.
        var vorn = _ausgefahren;
        if (vorn is null) return;
        for (Visual? v = e.Source as Visual; v is not null; v = v.VisualParent)
        {
            if (ReferenceEquals(v, _ausklapper) || v is DockAutoHideTab m && ReferenceEquals(m.Inhalt, vorn)) return;
        }
        FahreEin();
    }

    /// <summary>Baut die Leisten aus den Verstecken neu auf; vorhandene Reiter werden wiederverwendet.</summary>
    private void BaueLeisten()
    {
        // Rebuilds all four strips from the stashes in order; an existing tab is reused only when
        // it matches both the pane and the side.
        var vorher = _randReiter.ToArray();
        _randReiter.Clear();
        foreach (var panel in new[] { _leisteLinks, _leisteRechts, _leisteOben, _leisteUnten }) panel?.Children.Clear();
        foreach (var versteck in _verstecke)
        {
            var panel = versteck.Seite switch
            {
                Dock.Left => _leisteLinks,
                Dock.Right => _leisteRechts,
                Dock.Top => _leisteOben,
                _ => _leisteUnten,
            };
            for (var i = 0; i < versteck.Fenster.Count; i++)
            {
                var pane = versteck.Fenster[i];
                var reiter = Array.Find(vorher, r => ReferenceEquals(r.Inhalt, pane) && r.Seite == versteck.Seite) ?? new DockAutoHideTab(this, pane, versteck.Seite);
                reiter.Aktualisiere();
                reiter.IsShown = ReferenceEquals(pane, _ausgefahren);
                // The first tab of a stash gets a 12-pixel gap when its strip already holds tabs,
                // which separates stashes on the same side.
                reiter.Margin = i == 0 && panel?.Children.Count > 0
                    ? (versteck.Seite is Dock.Left or Dock.Right ? new(0, 12, 0, 0) : new(12, 0, 0, 0))
                    : default;
                _randReiter.Add(reiter);
                panel?.Children.Add(reiter);
            }
        }
        // A strip without tabs is collapsed, so it takes no room at the edge.
        foreach (var panel in new[] { _leisteLinks, _leisteRechts, _leisteOben, _leisteUnten })
            if (panel is not null) panel.Visibility = panel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Holt Leisten und Ausklappfenster aus der Vorlage und hängt die Schaltflächen an.</summary>
    private void RandTeileHolen()
    {
        // Reads the edge parts of the current template; button handlers are removed from the old
        // buttons before the new ones are hooked, so re-applying the template does not add a
        // second subscription.
        _leisteLinks = GetTemplateChild<StackPanel>("PART_LeisteLinks");
        _leisteRechts = GetTemplateChild<StackPanel>("PART_LeisteRechts");
        _leisteOben = GetTemplateChild<StackPanel>("PART_LeisteOben");
        _leisteUnten = GetTemplateChild<StackPanel>("PART_LeisteUnten");
        _ausklappEbene = GetTemplateChild<DockAusklappEbene>("PART_Ausklappebene");
        _ausklapper = GetTemplateChild<Border>("PART_Ausklapper");
        _ausklappInhalt = GetTemplateChild<Border>("PART_AusklappInhalt");
        _ausklappTitel = GetTemplateChild<TextBlock>("PART_AusklappTitel");
        if (_ausklappPin is not null) _ausklappPin.Click -= AusklappPinGeklickt;
        _ausklappPin = GetTemplateChild<Button>("PART_AusklappPin");
        if (_ausklappPin is not null) _ausklappPin.Click += AusklappPinGeklickt;
        if (_ausklappZu is not null) _ausklappZu.Click -= AusklappZuGeklickt;
        _ausklappZu = GetTemplateChild<Button>("PART_AusklappSchliessen");
        if (_ausklappZu is not null) _ausklappZu.Click += AusklappZuGeklickt;
        BaueLeisten();
    }

    /// <summary>
    /// The pin button restores the whole stash of the pane currently shown.
    /// </summary>
    private void AusklappPinGeklickt(object? sender, RoutedEventArgs e)
    {
        if (_ausgefahren is { } pane) Restore(pane);
    }

    /// <summary>
    /// The close button closes the pane currently shown, if any.
    /// </summary>
    private void AusklappZuGeklickt(object? sender, RoutedEventArgs e) => _ausgefahren?.Close();

    /// <summary>Die vier Leisten am Rand und die Ausklappebene mit Kopf, Schaltflächen und Inhalt.</summary>
    private static (StackPanel Links, StackPanel Rechts, StackPanel Oben, StackPanel Unten, DockAusklappEbene Ebene) RandVorlage(VorlagenKontext k)
    {
        // Each strip starts collapsed and uses the theme's strip brush, falling back to the raised
        // surface brush.
        StackPanel Leiste(string name, Dock seite, Orientation richtung)
        {
            var panel = k.Teil(name, new StackPanel { Orientation = richtung, Visibility = Visibility.Collapsed });
            DockPanel.SetDock(panel, seite);
            k.Binde(panel, Panel.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.AndockLeiste) ?? c.FindResource<Brush>(ThemeFarben.FlaecheUeber));
            return panel;
        }
        var links = Leiste("PART_LeisteLinks", Dock.Left, Orientation.Vertical);
        var rechts = Leiste("PART_LeisteRechts", Dock.Right, Orientation.Vertical);
        var oben = Leiste("PART_LeisteOben", Dock.Top, Orientation.Horizontal);
        var unten = Leiste("PART_LeisteUnten", Dock.Bottom, Orientation.Horizontal);

        var titel = k.Teil("PART_AusklappTitel", new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) });
        // Close and pin are both docked right ahead of the title, which fills the rest of the
        // header.
        var zu = k.Teil("PART_AusklappSchliessen", new DockSymbolKnopf(Symbole.Schliessen, "Schliessen") { Padding = new(6, 4, 6, 4) });
        DockPanel.SetDock(zu, Dock.Right);
        var pin = k.Teil("PART_AusklappPin", new DockSymbolKnopf(Symbole.Anheften, "Andocken") { Padding = new(6, 4, 6, 4) });
        DockPanel.SetDock(pin, Dock.Right);
        var kopf = new Border
        {
            MinHeight = 28,
            Child = new DockPanel { Children = { zu, pin, titel } }
        };
        k.Binde(kopf, TextElement.ForegroundProperty, c => DockFarben.TitelText(c, true));
        k.Binde(kopf, Border.BackgroundProperty, c => DockFarben.Titel(c, true));
        DockPanel.SetDock(kopf, Dock.Top);

        var innen = k.Teil("PART_AusklappInhalt", new Border());
        // The flyout starts collapsed and is reported to automation as a group; FahreAus makes it
        // visible.
        var ausklapper = k.Teil("PART_Ausklapper", new Border
        {
            BorderThickness = new(1),
            Visibility = Visibility.Collapsed,
            Child = new DockPanel { Children = { kopf, innen } },
        });
        k.Binde(ausklapper, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Flaeche));
        k.Binde(ausklapper, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.RandStark));
        ausklapper.Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Gruppe;
        var ausklaeppenEbene = k.Teil("PART_Ausklappebene", new DockAusklappEbene { Children = { ausklapper } });

        return (links, rechts, oben, unten, ausklaeppenEbene);
    }

    /// <summary>
    /// Parts taken from the template by RandTeileHolen; each may be null when a template lacks it.
    /// </summary>
    private StackPanel? _leisteLinks, _leisteRechts, _leisteOben, _leisteUnten;
    private DockAusklappEbene? _ausklappEbene;
    private Border? _ausklapper, _ausklappInhalt;
    private TextBlock? _ausklappTitel;
    private Button? _ausklappPin, _ausklappZu;
    /// <summary>
    /// The pane currently slid out in the flyout; the public flyout properties return their parts
    /// only while this is set.
    /// </summary>
    private DockPane? _ausgefahren;

    /// <summary>Die Größe eines neuen schwebenden Fensters, wenn seine Gruppe noch keine hat.</summary>
    public static readonly Wellavik.UI.Media.Size SchwebeGroesse = new(300, 200);

    /// <summary>So viel eines eingebetteten schwebenden Fensters bleibt waagrecht im Bereich zu fassen.</summary>
    private const double Greifbar = 40;

    /// <summary>Die Ebene der eingebetteten schwebenden Fenster.</summary>
    private DockSchwebeEbene? _schwebeEbene;

    /// <summary>Die Ebene der Trenner zwischen den Knoten der Teilungen.</summary>
    private DockTrennerEbene? _trennerEbene;

    /// <summary>Die Strecke, die der Zeiger zurücklegen muss, bevor ein Ziehen beginnt.</summary>
    public const double ZiehSchwelle = 4;

    /// <summary>Die Kantenlänge einer Zielschaltfläche.</summary>
    public const double ZielGroesse = 32;

    /// <summary>
    /// ZielAbstand is the gap between the centre target button and the side buttons, RandAbstand
    /// the inset of the edge buttons, and LeistenSpielraum the vertical tolerance around a tab
    /// strip that still counts as reordering.
    /// </summary>
    private const double ZielAbstand = 4;
    private const double RandAbstand = 8;
    private const double LeistenSpielraum = 20;

    /// <summary>
    /// The only drag in progress, the target under the pointer, and the target layer of the
    /// template.
    /// </summary>
    private Zug? _zug;
    private DockDropTarget? _ziel;
    private DockZielEbene? _ebene;

    /// <summary>Die schwebenden Fenster, das vorderste zuletzt.</summary>
    private readonly List<DockFloatingWindow> _fenster = [];

    /// <summary>Die Andockziele des laufenden Ziehens.</summary>
    private IReadOnlyList<DockDropTarget> _ziele = Array.Empty<DockDropTarget>();

    /// <summary>Die schwebenden Fenster, das vorderste zuletzt.</summary>
    public IReadOnlyList<DockFloatingWindow> FloatingWindows => _fenster;

    /// <summary>Löst den Inhalt aus seiner Gruppe in ein eigenes schwebendes Fenster.</summary>
    public DockFloatingWindow Float(DockContent content, Rect? lage = null)
    {
        // Validates before changing anything; a hidden pane leaves its stash first.
        ArgumentNullException.ThrowIfNull(content);
        PruefeZugriff();
        if (!Gehoert(content)) throw new InvalidOperationException($"„{content.Title}“ steht nicht in diesem Andock-Bereich.");
        if (content is DockPane pane && VersteckVon(pane) is not null) AusDemVersteck(pane);
        var leer = content.Group;
        // Die Größe der bisherigen Gruppe, sonst die Vorgabe; ohne Lage mittig im Bereich.
        var groesse = leer is { Bounds: { Width: > 0, Height: > 0 } b } ? new Size(b.Width, b.Height) : SchwebeGroesse;
        var basis = lage ?? new Rect((Bounds.Width - groesse.Width) / 2, (Bounds.Height - groesse.Height) / 2, groesse.Width, groesse.Height);
        // Enforces a minimum of 160 pixels wide and 100 high, for example a requested 100 by 50
        // becomes 160 by 100.
        var rechteck = new Rect(basis.X, basis.Y, Math.Max(basis.Width, SeitenHoehe), Math.Max(basis.Height, 100));
        leer?.Items.Remove(content);
        var gruppe = new DockTabGroup { IsDocumentGroup = content is DockDocument };
        var fenster = new DockFloatingWindow(this, gruppe, rechteck);
        // The window is registered before the content is added and activated, so the new group
        // counts as this manager's and the ActiveContent setter accepts the content.
        _fenster.Add(fenster);
        gruppe.Items.Add(content);
        ZeigeFenster(fenster);
        // An emptied document group in the tree is removed if another remains.
        if (leer is not null) LeerenDokumentbereichEntfernen(leer);
        ActiveContent = content;
        return fenster;
    }

    /// <summary>Dockt die Inhalte des schwebenden Fensters wieder an: an ihren früheren Platz im Baum, Dokumente sonst in den Dokumentbereich, Werkzeuge an den linken Rand.</summary>
    public void Redock(DockFloatingWindow fenster)
    {
        // The items are copied because each MoveTo removes one from the window; when the last one
        // leaves, Entfernt closes the window.
        ArgumentNullException.ThrowIfNull(fenster);
        PruefeZugriff();
        if (!_fenster.Contains(fenster)) throw new InvalidOperationException("Das Fenster gehört nicht zu diesem Andock-Bereich.");
        var gewaehlt = fenster.Group.SelectedContent;
        foreach (var inhalt in fenster.Group.Items.ToArray())
        {
            // The last group is used only while it is still in the tree itself, not in a floating
            // window, and accepts the content.
            if (inhalt.LetzteGruppe is { } frueher && GruppenIn(Root).Contains(frueher) && Erlaubt(inhalt, frueher, null))
            {
                MoveTo(inhalt, frueher, null);
                continue;
            }
            // Documents go to the first document group in the tree, created if needed. Every other
            // content gets a new group at the left edge of its own, so two tools without a known
            // place end up in two separate left groups.
            if (inhalt is DockDocument) MoveTo(inhalt, DokumentbereichImBaum(), null);
            else MoveTo(inhalt, null, Dock.Left);
        }
        // The window's former selection becomes active again once all contents are docked.
        if (gewaehlt is not null && Gehoert(gewaehlt)) ActiveContent = gewaehlt;
    }

    /// <summary>Dockt alle Inhalte des schwebenden Fensters gemeinsam am Ziel an.</summary>
    private void DockeFenster(DockFloatingWindow fenster, DockDropTarget ziel)
    {
        // The first content is docked at the target, possibly creating a new group; the others
        // then join that same group without a side, so the window's tabs stay together.
        var inhalte = fenster.Group.Items.ToArray();
        if (inhalte.Length == 0) return;
        var gewaehlt = fenster.Group.SelectedContent;
        MoveTo(inhalte[0], ziel.Group, ziel.Side);
        var gruppe = inhalte[0].Group;
        foreach (var inhalt in inhalte.Skip(1)) MoveTo(inhalt, gruppe, null);
        if (gewaehlt is not null) ActiveContent = gewaehlt;
    }

    /// <summary>Die Lage eines abgerissenen Inhalts: seine bisherige Größe, mit dem Zeiger nahe der linken oberen Ecke.</summary>
    private Rect SchwebeLageAm(DockContent inhalt, Point p)
    {
        // Keeps the group's rendered size, or 300 by 200, and places the window so the pointer is
        // 40 pixels in from its left edge and 14 below its top; for example a pointer at (500,
        // 300) gives an origin of (460, 286).
        var gruppe = inhalt.Group;
        var groesse = gruppe is { Bounds: { Width: > 0, Height: > 0 } b } ? new Size(b.Width, b.Height) : SchwebeGroesse;
        return new Rect(p.X - Greifbar, p.Y - 14, groesse.Width, groesse.Height);
    }

    /// <summary>Die erste Dokumentgruppe im Baum; fehlt sie, entsteht eine.</summary>
    private DockTabGroup DokumentbereichImBaum()
    {
        // Unlike DocumentGroup this looks only at the tree, never at floating groups.
        var vorhanden = GruppenIn(Root).FirstOrDefault(g => g.IsDocumentGroup);
        if (vorhanden is not null) return vorhanden;
        var gruppe = new DockTabGroup { IsDocumentGroup = true };
        if (Root is DockSplitPanel teilung) teilung.Children.Add(gruppe);
        else AnDieSeite(gruppe, Dock.Right);
        return gruppe;
    }

    /// <summary>Entfernt eine leere Dokumentgruppe, solange eine andere im Baum bleibt.</summary>
    private void LeerenDokumentbereichEntfernen(DockTabGroup quelle)
    {
        // A document group is removed only when empty and only while another document group stays
        // in the tree.
        if (quelle.IsDocumentGroup && quelle.Items.Count == 0 && GruppenIn(Root).Any(g => g.IsDocumentGroup && !ReferenceEquals(g, quelle)))
            Entferne(quelle);
    }

    /// <summary>Holt ein eingebettetes schwebendes Fenster nach vorn.</summary>
    internal void NachVorn(DockFloatingWindow fenster)
    {
        // Native windows are ordered by the system and skipped; the last list entry is the front
        // window.
        if (fenster.Nativ is not null) return;
        if (_fenster.Count < 2 || ReferenceEquals(_fenster[^1], fenster) || !_fenster.Remove(fenster)) return;
        _fenster.Add(fenster);
        if (_schwebeEbene is null) return;
        // Removing and re-adding moves the window to the end of the layer's children, so it is
        // drawn above the others.
        _schwebeEbene.Children.Remove(fenster);
        _schwebeEbene.Children.Add(fenster);
    }

    private void SchliesseFenster(DockTabGroup gruppe)
    {
        // A group without a floating window here is ignored; a native host is closed, an inline
        // window just leaves the layer.
        var fenster = _fenster.Find(f => ReferenceEquals(f.Group, gruppe));
        if (fenster is null) return;
        _fenster.Remove(fenster);
        if (fenster.Nativ is not null)
        {
            SchliesseNativ(fenster);
            return;
        }
        _schwebeEbene?.Children.Remove(fenster);
    }

    /// <summary>Die Trenner zwischen den Knoten der Teilungen.</summary>
    public IReadOnlyList<DockSplitter> Splitters => _trennerEbene?.Trenner ?? Array.Empty<DockSplitter>();

    /// <summary>
    /// Keeps the splitter layer in line with the current splits; the template application calls it
    /// once.
    /// </summary>
    internal void TrennerGeaendert() => _trennerEbene?.Gleiche(GruppenUndTeilungen(Root));

    /// <summary>
    /// Yields the splits in pre-order; a group ends the recursion.
    /// </summary>
    private static IEnumerable<DockSplitPanel> GruppenUndTeilungen(UIElement? knoten)
    {
        if (knoten is not DockSplitPanel teilung) yield break;
        yield return teilung;
        foreach (UIElement kind in teilung.Children)
            foreach (var unter in GruppenUndTeilungen(kind))
                yield return unter;
    }

    /// <summary>Ob gerade gezogen wird.</summary>
    public bool IsDragging => _zug is { Gestartet: true };

    /// <summary>Die Andockziele des laufenden Ziehens.</summary>
    public IReadOnlyList<DockDropTarget> DropTargets => _ziele;

    /// <summary>Die Vorschau des gewählten Ziels, oder <c>null</c>.</summary>
    public Rect? DropPreview => _ziel?.Preview;

    /// <summary>Beginnt das Ziehen eines Reiters; im eigenen Fenster fängt dieses den Zeiger.</summary>
    internal void BeginneZiehen(DockContent inhalt, PointerEventArgs e)
    {
        // Only one drag at a time, and only for contents of this manager.
        if (_zug is not null || !Gehoert(inhalt)) return;
        var fenster = _fenster.Find(f => ReferenceEquals(f.Group, inhalt.Group));
        // Content in a native floating window is captured by that window, since the pointer leaves
        // the main window; otherwise the manager captures. If capture fails, no drag starts.
        UIElement faenger = fenster is { Nativ: not null } ? fenster : this;
        if (!faenger.CapturePointer(e.ZeigerId)) return;
        // The start point is stored in manager coordinates, like all later pointer positions.
        _zug = new Zug(ZugArt.Reiter, inhalt, null, e.ZeigerId, Punkt(e, faenger), faenger);
    }

    internal void BeginneFensterZug(DockFloatingWindow fenster, PointerEventArgs e)
    {
        // Moving a floating window is always captured by the manager and remembers the starting
        // bounds.
        if (_zug is not null || !CapturePointer(e.ZeigerId)) return;
        _zug = new Zug(ZugArt.Fenster, null, fenster, e.ZeigerId, e.PositionIn(this), this) { StartLage = fenster.FloatingBounds };
    }

    internal void BeginneGroesse(DockFloatingWindow fenster, DockFloatingWindow.Kanten kanten, PointerEventArgs e)
    {
        // Resizing counts as started at once, with no threshold, so the first move already
        // resizes.
        if (_zug is not null || !CapturePointer(e.ZeigerId)) return;
        _zug = new Zug(ZugArt.Groesse, null, fenster, e.ZeigerId, e.PositionIn(this), this)
        {
            StartLage = fenster.FloatingBounds,
            Kanten = kanten,
            Gestartet = true,
        };
    }

    /// <summary>Die Zeigerlage in Koordinaten des Bereichs, auch wenn ein eigenes Fenster den Zeiger fängt.</summary>
    private Point Punkt(PointerEventArgs e, UIElement faenger) =>
        faenger is DockFloatingWindow { Nativ: { } nativ } fenster ? AusNativ(fenster, e.PositionIn(nativ)) : e.PositionIn(this);

    internal void ZeigerBewegt(PointerEventArgs e, UIElement von)
    {
        // Ignores other pointers and events reported by an element other than the one holding the
        // capture.
        var zug = _zug;
        if (zug is null || e.ZeigerId != zug.Zeiger || !ReferenceEquals(zug.Faenger, von)) return;
        e.Handled = true;
        var p = Punkt(e, von);
        if (!zug.Gestartet)
        {
            // The drag starts only once the pointer has moved 4 pixels on either axis; for example
            // (3, 3) does not start it, while (5, 0) does.
            if (Math.Abs(p.X - zug.Start.X) < ZiehSchwelle && Math.Abs(p.Y - zug.Start.Y) < ZiehSchwelle) return;
            zug.Gestartet = true;
        }
        if (zug.Art == ZugArt.Groesse)
        {
            // Resizing applies the offset from the start point to the starting bounds through the
            // window's own edge rules.
            zug.Fenster!.FloatingBounds = zug.Fenster.Gezogen(zug.StartLage, zug.Kanten, p.X - zug.Start.X, p.Y - zug.Start.Y);
            return;
        }
        if (zug.Art == ZugArt.Fenster)
        {
            var fenster = zug.Fenster!;
            // Moving follows the pointer offset from the start bounds; the window's own group is
            // excluded from the targets, and only a target whose button is under the pointer is
            // chosen, not one whose preview area is.
            fenster.FloatingBounds = zug.StartLage with
            {
                X = zug.StartLage.X + p.X - zug.Start.X,
                Y = zug.StartLage.Y + p.Y - zug.Start.Y,
            };
            var fensterZiele = Ziele(fenster.Group.Items, null, p, fenster.Group);
            SetzeZiele(fensterZiele, fensterZiele.FirstOrDefault(z => z.Button.Contains(p)));
            return;
        }
        var inhalt = zug.Inhalt!;
        var quelle = inhalt.Group;
        // A dragged tab whose content has left every group ends the drag.
        if (quelle is null)
        {
            Beende();
            return;
        }
        // Near its own tab strip the tab is reordered and no targets are shown; elsewhere docking
        // targets are offered.
        zug.Andockmodus = !InLeiste(quelle, p);
        if (!zug.Andockmodus)
        {
            Umordnen(quelle, inhalt, p);
            SetzeZiele(Array.Empty<DockDropTarget>(), null);
            return;
        }
        // The source group is excluded only when it is a floating group holding just this content,
        // where docking onto itself would change nothing.
        var ziele = Ziele([inhalt], quelle, p, quelle is { IsFloating: true, Items.Count: 1 } ? quelle : null);
        SetzeZiele(ziele, ziele.FirstOrDefault(z => z.Button.Contains(p)));
    }

    internal void ZeigerLosgelassen(PointerEventArgs e, UIElement von)
    {
        var zug = _zug;
        if (zug is null || e.ZeigerId != zug.Zeiger || !ReferenceEquals(zug.Faenger, von)) return;
        e.Handled = true;
        // The target and position are read before Beende clears the targets.
        var ziel = _ziel;
        var p = Punkt(e, von);
        Beende();
        // A floating window dropped on a target docks all its contents; without a target it simply
        // stays where it was moved.
        if (zug.Art == ZugArt.Fenster && ziel is not null)
        {
            DockeFenster(zug.Fenster!, ziel);
            return;
        }
        // A tab dropped on a target moves there; a started drag in docking mode with no target
        // floats the content at the pointer; a mere click or a reorder needs nothing more.
        if (zug.Art == ZugArt.Reiter && zug.Inhalt is { } inhalt && Gehoert(inhalt))
        {
            if (ziel is not null)
            {
                MoveTo(inhalt, ziel.Group, ziel.Side);
                return;
            }
            if (zug.Gestartet && zug.Andockmodus) Float(inhalt, SchwebeLageAm(inhalt, p));
        }
    }

    /// <summary>Escape bricht ein Ziehen ab, sonst fährt es den ausgefahrenen Inhalt ein.</summary>
    internal void TasteGedrueckt(KeyEventArgs e)
    {
        // Escape cancels a drag first; only without a drag does it retract the flyout, and then
        // only if nobody handled the key before.
        if (e.Key != Key.Escape) return;
        if (_zug is not null)
        {
            e.Handled = true;
            Beende();
            return;
        }
        if (_ausgefahren is not null && !e.Handled)
        {
            e.Handled = true;
            FahreEin();
        }
    }

    internal void FangVerloren(PointerEventArgs e, UIElement von)
    {
        var zug = _zug;
        // The capture is already gone, so the drag is dropped without releasing it.
        if (zug is null || e.ZeigerId != zug.Zeiger || !ReferenceEquals(zug.Faenger, von)) return;
        _zug = null;
        SetzeZiele(Array.Empty<DockDropTarget>(), null);
    }

    private void Beende()
    {
        // The drag is cleared before the capture is released, so any capture-lost event raised by
        // the release finds no drag and is ignored.
        var zug = _zug;
        if (zug is null) return;
        _zug = null;
        SetzeZiele(Array.Empty<DockDropTarget>(), null);
        zug.Faenger.ReleasePointerCapture(zug.Zeiger);
    }

    private void SetzeZiele(IReadOnlyList<DockDropTarget> ziele, DockDropTarget? ziel)
    {
        // When there were no targets and there still are none, nothing is repainted.
        if (ziele.Count == 0 && _ziele.Count == 0) return;
        _ziele = ziele;
        _ziel = ziel;
        _ebene?.InvalidateVisual();
        // Native floating windows draw their targets on their own layers, which are repainted as
        // well.
        foreach (var fenster in _fenster) fenster.Nativ?.Ziele.InvalidateVisual();
    }

    /// <summary>Ob der Punkt über der sichtbaren Reiterleiste der Gruppe liegt, mit etwas Spielraum darüber und darunter.</summary>
    private bool InLeiste(DockTabGroup quelle, Point p)
    {
        // Counts only while the tab strip is visible; for example a strip from y 0 to 30 accepts y
        // from -20 to 50 within its horizontal extent.
        var leiste = quelle.Leiste;
        if (leiste is null || quelle.Reiterleiste.Visibility != Visibility.Visible) return false;
        var r = LageIn(leiste);
        return p.X >= r.Left && p.X <= r.Right && p.Y >= r.Top - LeistenSpielraum && p.Y <= r.Bottom + LeistenSpielraum;
    }

    /// <summary>Schiebt den Inhalt innerhalb seiner Gruppe an den Reiter unter dem Zeiger.</summary>
    private void Umordnen(DockTabGroup quelle, DockContent inhalt, Point p)
    {
        // Walks the tabs' desired widths from the strip's left edge; for widths 80, 100 and 90 a
        // pointer 150 pixels in targets index 1, and past all tabs the last index is used.
        var x = p.X - LageIn(quelle.Leiste!).Left;
        var rechts = 0d;
        var ziel = quelle.Items.Count - 1;
        for (var i = 0; i < quelle.Reiter.Count; i++)
        {
            rechts += quelle.Reiter[i].DesiredSize.Width;
            if (x < rechts)
            {
                ziel = i;
                break;
            }
        }
        var alt = quelle.Items.IndexOf(inhalt);
        if (alt >= 0 && alt != ziel) quelle.Items.Move(alt, ziel);
    }

    /// <summary>Die Andockziele für die Inhalte: die Ränder des Bereichs, wenn kein Dokument dabei ist, und Mitte und Seiten der Gruppe unter dem Zeiger.</summary>
    private List<DockDropTarget> Ziele(IReadOnlyCollection<DockContent> inhalte, DockTabGroup? quelle, Point p, DockTabGroup? ohne)
    {
        // Edge targets appear only when no document is being dragged; their preview is at most 250
        // pixels wide or 160 high, and at most half the area.
        var ziele = new List<DockDropTarget>();
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        var k = ZielGroesse;
        if (!inhalte.Any(i => i is DockDocument))
        {
            var seitenBreite = Math.Min(SeitenBreite, breite / 2);
            var seitenHoehe = Math.Min(SeitenHoehe, hoehe / 2);
            ziele.Add(new DockDropTarget(null, Dock.Left, new Rect(RandAbstand, hoehe / 2 - k / 2, k, k), new Rect(0, 0, seitenBreite, hoehe)));
            ziele.Add(new DockDropTarget(null, Dock.Right, new Rect(breite - k - RandAbstand, hoehe / 2 - k / 2, k, k), new Rect(breite - seitenBreite, 0, seitenBreite, hoehe)));
            ziele.Add(new DockDropTarget(null, Dock.Top, new Rect(breite / 2 - k / 2, RandAbstand, k, k), new Rect(0, 0, breite, seitenHoehe)));
            ziele.Add(new DockDropTarget(null, Dock.Bottom, new Rect(breite / 2 - k / 2, hoehe - k - RandAbstand, k, k), new Rect(0, hoehe - seitenHoehe, breite, seitenHoehe)));
        }
        // The last visible group under the pointer wins, so floating groups, which follow the tree
        // groups, beat the tree, and later windows beat earlier ones; the excluded group is
        // skipped.
        var gruppe = Groups.LastOrDefault(g => !ReferenceEquals(g, ohne) && g.Visibility == Visibility.Visible && LageIn(g).Contains(p));
        // If any dragged content may not dock in that group, as with a document over a tool group,
        // only the edge targets remain.
        if (gruppe is null || !inhalte.All(i => Erlaubt(i, gruppe, null))) return ziele;
        var lage = LageIn(gruppe);
        var cx = lage.X + lage.Width / 2;
        var cy = lage.Y + lage.Height / 2;
        var abstand = k + ZielAbstand;
        // Buttons are 32 pixels, centred on the group and 36 pixels apart, for example the left
        // button starts at cx - 16 - 36.
        Rect Knopf(double dx, double dy) => new(cx - k / 2 + dx, cy - k / 2 + dy, k, k);
        ziele.Add(new DockDropTarget(gruppe, null, Knopf(0, 0), lage));
        // Hovering its own group, side targets appear only when the group has other tabs; the
        // centre target previews the whole group, each side target its half.
        if (!ReferenceEquals(gruppe, quelle) || quelle!.Items.Count > 1)
        {
            ziele.Add(new DockDropTarget(gruppe, Dock.Left, Knopf(-abstand, 0), new Rect(lage.X, lage.Y, lage.Width / 2, lage.Height)));
            ziele.Add(new DockDropTarget(gruppe, Dock.Right, Knopf(abstand, 0), new Rect(lage.X + lage.Width / 2, lage.Y, lage.Width / 2, lage.Height)));
            ziele.Add(new DockDropTarget(gruppe, Dock.Top, Knopf(0, -abstand), new Rect(lage.X, lage.Y, lage.Width, lage.Height / 2)));
            ziele.Add(new DockDropTarget(gruppe, Dock.Bottom, Knopf(0, abstand), new Rect(lage.X, lage.Y + lage.Height / 2, lage.Width, lage.Height / 2)));
        }
        return ziele;
    }

    /// <summary>Die Lage des Elements in Koordinaten des Bereichs, auch aus einem eigenen schwebenden Fenster heraus.</summary>
    private Rect LageIn(UIElement element)
    {
        // An element inside a native window is mapped to its position in that window and then into
        // manager coordinates with AusNativ.
        if (Window.FensterVon(element) is DockSchwebefenster nativ && nativ.LokalZuWurzel.TryInvert(out var rueck))
        {
            var imFenster = rueck.Transform(element.LokalZuWurzel.Transform(new Point(0, 0)));
            var ort = AusNativ(nativ.Fenster, imFenster);
            return new Rect(ort.X, ort.Y, element.Bounds.Width, element.Bounds.Height);
        }
        // If the manager's transform cannot be inverted, an empty rectangle is returned; the size
        // is the element's unscaled bounds.
        if (!LokalZuWurzel.TryInvert(out var eigene)) return default;
        var punkt = eigene.Transform(element.LokalZuWurzel.Transform(new Point(0, 0)));
        return new Rect(punkt.X, punkt.Y, element.Bounds.Width, element.Bounds.Height);
    }

    /// <summary>Ein schwebendes Fenster als eigenes Fenster: übernimmt Lage und Größe zurück und trägt einen Andocken-Eintrag im Systemmenü.</summary>
    internal sealed class DockSchwebefenster : Window
    {
        /// <summary>
        /// The manager and floating window it serves, and the hull border that holds the floating
        /// window while it is shown here.
        /// </summary>
        private readonly DockManager _manager;
        private readonly DockFloatingWindow _fenster;
        private readonly Border _huelle;

        /// <summary>
        /// The hull lets GibFrei detach the floating window again; its own target layer sits above
        /// it. Position and size changes are written back into FloatingBounds, and the redock menu
        /// entry acts only while this window is still the current host.
        /// </summary>
        public DockSchwebefenster(DockManager manager, DockFloatingWindow fenster)
        {
            _manager = manager;
            _fenster = fenster;
            _huelle = new Border { Child = fenster };
            Ziele = new DockZielEbene(manager, fenster);
            Content = new Grid { Children = { _huelle, Ziele } };
            LocationChanged += (_, _) => Uebernimm();
            Abonniere(FrameworkElement.WidthProperty, Uebernimm);
            Abonniere(FrameworkElement.HeightProperty, Uebernimm);
            AndockenEintrag = new MenuItem { Header = DockFarben.Name(Standardtext.InhaltAndocken, fenster.Title) };
            AndockenEintrag.Click += (_, _) =>
            {
                if (ReferenceEquals(_fenster.Nativ, this)) _manager.Redock(_fenster);
            };
            SystemMenuItems.Add(AndockenEintrag);
        }

        public MenuItem AndockenEintrag { get; }

        /// <summary>Gesetzt, wenn der Bereich das Fenster selbst abbaut; das Schließen schließt dann keine Inhalte.</summary>
        public bool Abgebaut { get; set; }

        public DockFloatingWindow Fenster => _fenster;

        public DockZielEbene Ziele { get; }

        public void GibFrei() => _huelle.Child = null;

        /// <summary>
        /// Converts the screen position back into manager coordinates, for example Left 700 with
        /// the manager at x 100 gives x 600; an unset width or height keeps the previous one.
        /// </summary>
        private void Uebernimm()
        {
            if (Abgebaut || !ReferenceEquals(_fenster.Nativ, this) || double.IsNaN(Left) || double.IsNaN(Top)) return;
            var manager = _manager.ManagerAufBildschirm().GetValueOrDefault();
            var breite = double.IsNaN(Width) ? _fenster.FloatingBounds.Width : Width;
            var hoehe = double.IsNaN(Height) ? _fenster.FloatingBounds.Height : Height;
            _fenster.FloatingBounds = new Rect(Left - manager.X, Top - manager.Y, breite, hoehe);
        }

        /// <summary>Schließt der Nutzer das Fenster, schließen seine Inhalte; bleibt einer, bleibt das Fenster offen.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A close by the user closes the contents; nothing happens when the close is already
            // cancelled, driven by the manager, part of the owner closing, or for a window that is
            // no longer the host.
            base.OnClosing(e);
            if (e.Cancel || Abgebaut || (Owner?.SchliesstGerade ?? false) || !ReferenceEquals(_fenster.Nativ, this)) return;
            foreach (var inhalt in _fenster.Group.Items.ToArray()) inhalt.Close();
            // A content that refused to close stays in the group, so the window stays open.
            if (_fenster.Group.Items.Count > 0) e.Cancel = true;
        }

        /// <summary>Geht das Fenster anders zu, kehrt das schwebende Fenster eingebettet in den Bereich zurück.</summary>
        protected override void OnClosed(EventArgs e)
        {
            // A window closed any other way while still the host hands its floating window back to
            // the inline layer, as long as the manager still lists it.
            if (ReferenceEquals(_fenster.Nativ, this))
            {
                _fenster.Nativ = null;
                GibFrei();
                if (_manager._fenster.Contains(_fenster)) _manager._schwebeEbene?.Children.Add(_fenster);
            }
            base.OnClosed(e);
        }
    }

    /// <summary>Die ausgeblendete Gruppe und ihre Fenster an einer Seite.</summary>
    private sealed class Versteck(List<DockPane> fenster, DockTabGroup ursprung, Dock seite, double groesse, DockPane? gewaehlt)
    {
        /// <summary>
        /// The list shrinks as panes leave the stash, and the selection follows the pane last slid
        /// out.
        /// </summary>
        public List<DockPane> Fenster { get; } = fenster;
        public DockTabGroup Ursprung { get; } = ursprung;
        public Dock Seite { get; } = seite;
        public double Groesse { get; } = groesse;
        public DockPane? Gewaehlt { get; set; } = gewaehlt;
    }

    /// <summary>Legt das Ausklappfenster an die gewählte Seite und fährt es beim Zeigen aus dem Rand heraus.</summary>
    internal sealed class DockAusklappEbene : Panel, ITaktTeilnehmer
    {
        /// <summary>
        /// Size and side of the flyout, and how far it is out, from 0 hidden to 1 fully shown; it
        /// starts fully shown.
        /// </summary>
        private double _groesse = DockManager.SeitenBreite;
        private Dock _seite;
        private double _anteil = 1d;
        /// <summary>Die Dauer des Ausfahrens.</summary>
        public const double Gleitdauer = 150.0;

        /// <summary>Wie weit das Fenster ausgefahren ist, 0 versteckt bis 1 sichtbar.</summary>
        public double Anteil => _anteil;

        /// <summary>Fährt das Fenster aus der Seite heraus; bei reduzierter Bewegung oder ohne Eingabeverwaltung auf einmal.</summary>
        public void FahreHeraus()
        {
            // With reduced motion, or without an input manager to drive ticks, the flyout jumps
            // straight to fully out.
            if (Bewegung.GetReduziert(this) || Wellavik.UI.Eingabe.EingabeVerwaltung.Von(this) is not { } eingabe)
            {
                _anteil = 1;
                _gleitet = false;
                InvalidateArrange();
                return;
            }
            // Restarts from hidden; clearing the start time makes the next tick record a new one,
            // and the layer registers for ticks only if it is not already gliding.
            _anteil = 0;
            _beginn = null;
            InvalidateArrange();
            if (_gleitet) return;
            _gleitet = true;
            eingabe.MeldeAnimation(this);
        }

        /// <summary>
        /// The first tick only records the start time; later ticks turn elapsed time into a
        /// fraction of Gleitdauer, for example 75 elapsed gives 0.5 before easing, and the last
        /// tick sets exactly 1 and returns false to stop.
        /// </summary>
        bool ITaktTeilnehmer.Takt(long zeit)
        {
            if (!_gleitet) return false;
            if (_beginn is not { } beginn)
            {
                _beginn = zeit;
                return true;
            }
            var x = Math.Clamp((zeit - beginn) / Gleitdauer, 0, 1);
            _anteil = x >= 1 ? 1 : Beschleunigungen.Ausrollen(x);
            InvalidateArrange();
            if (x < 1) return true;
            _gleitet = false;
            return false;
        }

        private long? _beginn;
        private bool _gleitet;

        /// <summary>Die Seite, an der das Ausklappfenster erscheint; beim Ändern wird neu gelegt.</summary>
        public Dock Seite
        {
            get => _seite;
            set
            {
                _seite = value;
                InvalidateMeasure();
            }
        }

        /// <summary>Die Breite oder Höhe des Ausklappfensters, je nach Seite; beim Ändern wird neu gelegt.</summary>
        public double Groesse
        {
            get => _groesse;
            set
            {
                _groesse = value;
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// The flyout hugs its side with a thickness of the stored size, capped at the space
        /// available; for example a size of 250 in a 200-wide area on the left gives 200.
        /// </summary>
        private Rect Platz(Size flaeche)
        {
            var b = Math.Min(_groesse, flaeche.Width);
            var h = Math.Min(_groesse, flaeche.Height);
            return _seite switch
            {
                Dock.Left => new(0, 0, b, flaeche.Height),
                Dock.Right => new(flaeche.Width - b, 0, b, flaeche.Height),
                Dock.Top => new(0, 0, flaeche.Width, h),
                _ => new(0, flaeche.Height - h, flaeche.Width, h),
            };
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            // Infinite space is treated as 0; the layer asks for no size of its own.
            var flaeche = new Size(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0, double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 0);
            var platz = Platz(flaeche);
            foreach (var kind in Children) kind.Measure(new(platz.Width, platz.Height));
            return default;
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            var platz = Platz(endgroesse);
            // The part not yet slid out is pushed past the edge; for example on the left with
            // width 250 and Anteil 0.4, X becomes -150.
            var rest = (1 - _anteil);
            // Der noch nicht ausgefahrene Anteil liegt außerhalb des Randes.
            platz = _seite switch
            {
                Dock.Left => platz with { X = platz.X - platz.Width * rest },
                Dock.Right => platz with { X = platz.X + platz.Width * rest },
                Dock.Top => platz with { Y = platz.Y - platz.Height * rest },
                _ => platz with { Y = platz.Y + platz.Height * rest },
            };
            foreach (var kind in Children) kind.Arrange(platz);
            return endgroesse;
        }

        /// <summary>
        /// The panel reports no hit for its own area.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => false;
    }

    /// <summary>Legt die eingebetteten schwebenden Fenster an ihre Lage, in Aufbaufolge, das letzte vorn.</summary>
    internal sealed class DockSchwebeEbene : Panel
    {
        /// <summary>
        /// Each floating window is measured at the size stored in its FloatingBounds.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            foreach (var kind in Children)
                if (kind is DockFloatingWindow fenster)
                    fenster.Measure(new(fenster.FloatingBounds.Width, fenster.FloatingBounds.Height));
            return default;
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            foreach (var kind in Children)
            {
                if (kind is not DockFloatingWindow fenster) continue;
                var lage = fenster.FloatingBounds;
                // Waagrecht bleibt ein Streifen von Greifbar im Bereich; die Oberkante bleibt innerhalb.
                var x = Math.Clamp(lage.X, Greifbar - lage.Width, Math.Max(Greifbar - lage.Width, endgroesse.Width - Greifbar));
                // The top edge stays inside, at most 40 pixels above the bottom.
                var y = Math.Clamp(lage.Y, 0, Math.Max(0, endgroesse.Height - Greifbar));
                fenster.Arrange(new(x, y, lage.Width, lage.Height));
            }
            return endgroesse;
        }

        /// <summary>
        /// The panel reports no hit for its own area.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => false;
    }

    /// <summary>Hält die Trenner aller Teilungen, einen je Paar benachbarter Knoten, und legt sie an die Stelle, die ihre Teilung angibt.</summary>
    internal sealed class DockTrennerEbene : Panel
    {
        /// <summary>Die Trenner in Baumfolge.</summary>
        public IReadOnlyList<DockSplitter> Trenner => _trenner;

        /// <summary>Gleicht die Trenner an die Teilungen an, einer je Paar und in Reihenfolge: vorhandene für dasselbe Paar bleiben, überzählige fallen heraus, fehlende kommen hinzu.</summary>
        public void Gleiche(IEnumerable<DockSplitPanel> teilungen)
        {
            // One splitter per pair of neighbouring children in each split, in tree order,
            // identified by split and index.
            var soll = new List<(DockSplitPanel Panel, int Index)>();
            foreach (var t in teilungen)
                for (var i = 0; i < t.TrennerAnzahl; i++)
                    soll.Add((t, i));
            // When the sequence is unchanged nothing is rebuilt; otherwise matching splitters are
            // reused, stale ones leave the children and new ones without a parent are added.
            var gleich = soll.Count == _trenner.Count;
            for (var i = 0; gleich && i < soll.Count; i++)
                gleich = ReferenceEquals(soll[i].Panel, _trenner[i].Panel) && soll[i].Index == _trenner[i].Index;
            if (!gleich)
            {
                var vorher = _trenner.ToList();
                _trenner.Clear();
                foreach (var (panel, index) in soll)
                    _trenner.Add(vorher.Find(t => ReferenceEquals(t.Panel, panel) && t.Index == index) ?? new DockSplitter(panel, index));
                foreach (var vorhanden in vorher)
                    if (!_trenner.Contains(vorhanden)) Children.Remove(vorhanden);
                foreach (var neu in _trenner)
                    if (neu.VisualParent is null) Children.Add(neu);
            }
            InvalidateArrange();
        }

        /// <summary>
        /// Splitters are measured against the whole space, and the layer asks for no size of its
        /// own.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            // Die Rechtecke selbst legen sie im Anordnen fest; an sich nehmen sie nichts ein.
            foreach (var trenner in _trenner) trenner.Measure(verfuegbar);
            return default;
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            // Each splitter rectangle is given in its split's coordinates and is mapped into this
            // layer through the split's transform and the inverse of the layer's own.
            if (!LokalZuWurzel.TryInvert(out var rueck)) return endgroesse;
            foreach (var trenner in _trenner)
            {
                var r = trenner.Panel.TrennerLage(trenner.Index);
                var ursprung = rueck.Transform(trenner.Panel.LokalZuWurzel.Transform(new Point(r.X, r.Y)));
                trenner.Arrange(new(ursprung.X, ursprung.Y, r.Width, r.Height));
            }
            return endgroesse;
        }

        /// <summary>
        /// The panel reports no hit for its own area.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => false;

        private readonly List<DockSplitter> _trenner = [];
    }

    /// <summary>Ein laufendes Ziehen: eines Reiters, eines schwebenden Fensters oder seiner Kanten.</summary>
    private sealed class Zug(ZugArt art, DockContent? inhalt, DockFloatingWindow? fenster, uint zeiger, Point start, UIElement faenger)
    {
        /// <summary>
        /// Faenger is the element that holds the capture and whose events count; Gestartet turns
        /// true after the threshold, Andockmodus is false while the tab is over its own strip.
        /// </summary>
        public UIElement Faenger { get; } = faenger;
        public ZugArt Art { get; } = art;
        public DockContent? Inhalt { get; } = inhalt;
        public DockFloatingWindow? Fenster { get; } = fenster;
        public uint Zeiger { get; } = zeiger;
        public Point Start { get; } = start;
        public Rect StartLage { get; init; }
        public DockFloatingWindow.Kanten Kanten { get; init; }
        public bool Gestartet { get; set; }
        public bool Andockmodus { get; set; }
    }

    /// <summary>
    /// What a drag moves: a tab, a floating window, or a floating window's edges.
    /// </summary>
    private enum ZugArt : byte
    {
        Reiter,
        Fenster,
        Groesse,
    }

    /// <summary>Zeichnet die Andockziele und die Vorschau des gewählten Ziels; eine Ebene je Bereich und je eigenem schwebendem Fenster.</summary>
    internal sealed class DockZielEbene : FrameworkElement
    {
        /// <summary>
        /// Without a floating window this is the layer in the main template; with one it is the
        /// layer inside that window's native host.
        /// </summary>
        public DockZielEbene(DockManager manager, DockFloatingWindow? nativ = null)
        {
            _manager = manager;
            _nativ = nativ;
        }

        private readonly DockManager _manager;
        private readonly DockFloatingWindow? _nativ;

        /// <summary>Ein Ziel gehört auf diese Ebene: im eigenen Fenster nur das seiner Gruppe, im Bereich alle außer denen in eigenen Fenstern.</summary>
        private bool Hier(DockDropTarget z) => _nativ is not null
            ? ReferenceEquals(z.Group, _nativ.Group)
            : z.Group is not { IsInNativeWindow: true };

        protected override void OnRender(DrawingContext dc)
        {
            // Nothing is drawn without targets, and a native layer whose window has gone back
            // inline draws nothing.
            if (_manager._ziele.Count == 0 || _nativ is not null && _nativ.Nativ is null) return;
            // Die Ziele liegen in Koordinaten des Bereichs; im eigenen Fenster zurück in dessen.
            var frame = _nativ is not null ? _manager.AusNativ(_nativ, default) : default;
            if (frame != default) dc.PushTransform(Wellavik.UI.Media.Matrix.CreateTranslation(-frame.X, -frame.Y));
            ZeichneZiele(dc);
            if (frame != default) dc.Pop();
        }

        private void ZeichneZiele(DrawingContext dc)
        {
            // The theme's accent colour, or a fixed fallback colour when the accent is not a solid
            // brush.
            var akzent = (_manager.FindResource<Brush>(ThemeFarben.Akzent) as SolidColorBrush)?.Color ?? Color.FromRgb(0, 120, 215);

            // Die Vorschau des gewählten Ziels.
            if (_manager._ziel is { } zoneZiel && Hier(zoneZiel))
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(64, akzent.R, akzent.G, akzent.B)),
                    new Pen(new SolidColorBrush(akzent), 2), zoneZiel.Preview);

            var flaeche = _manager.FindResource<Brush>(ThemeFarben.Flaeche) ?? new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var rand = _manager.FindResource<Brush>(ThemeFarben.RandStark) ?? new SolidColorBrush(Color.FromRgb(128, 128, 128));
            var pen = new Pen(rand, 1);
            var kern = new SolidColorBrush(akzent);

            // Each button is a rounded square with an inner square inset by 6 pixels, for example
            // 20 pixels inside a 32-pixel button; a side target fills a third of it on its side
            // and the centre fills it all, solid for the chosen target and translucent for the
            // others.
            foreach (var ziel in _manager._ziele)
            {
                if (!Hier(ziel)) continue;
                var b = ziel.Button;
                dc.DrawRoundedRectangle(flaeche, pen, b, 4, 4);
                var innen = new Rect(b.X + 6, b.Y + 6, b.Width - 12, b.Height - 12);
                // Ein gefüllter Streifen zeigt die Seite; die Mitte ist ganz gefüllt.
                var andeutung = ziel.Side switch
                {
                    Dock.Left => innen with { Width = innen.Width / 3 },
                    Dock.Right => innen with { X = innen.Right - innen.Width / 3, Width = innen.Width / 3 },
                    Dock.Top => innen with { Height = innen.Height / 3 },
                    Dock.Bottom => innen with { Y = innen.Bottom - innen.Height / 3, Height = innen.Height / 3 },
                    _ => innen,
                };
                dc.DrawRectangle(null, new Pen(kern, 1), innen);
                dc.DrawRectangle(ReferenceEquals(ziel, _manager._ziel) ? kern : new SolidColorBrush(Color.FromArgb(160, akzent.R, akzent.G, akzent.B)), null, andeutung);
            }
        }

        /// <summary>
        /// The layer reports no hit for its own area.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => false;
    }
}

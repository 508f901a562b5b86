/*
 * A floating pane that holds one DockTabGroup and runs in one of two modes: embedded, where it is
 * placed by its FloatingBounds and draws its own title bar, or inside a native window held in
 * Nativ. The constructor marks the group as floating and links it back to this pane.
 * OnApplyTemplate puts the group into the template's content border and wires the close and redock
 * buttons. Class-level pointer handlers first bring the pane to the front, then start a resize
 * from the border, a drag from the title bar, or a redock on a double press. When native, moves,
 * releases, lost capture, keys and focus go to the DockManager instead.
 */
using System.Runtime.InteropServices;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein verschiebbares, eingebettetes Fenster.
/// </summary>
public sealed class DockFloatingWindow : Control
{
    /// <summary>
    /// Changing the bounds asks the visual parent, when it is a UIElement, to arrange again, so the
    /// new position and size show on the next arrange pass.
    /// </summary>
    public static readonly WellavikProperty<Rect> FloatingBoundsProperty =
        WellavikProperty.Register<DockFloatingWindow, Rect>(nameof(FloatingBounds), new PropertyMetadata<Rect>(default)
        {
            Geaendert = static (o, _, _) =>
            {
                (((DockFloatingWindow)o).VisualParent as UIElement)?.InvalidateArrange();
            },
        });

    /// <summary>
    /// Copied from Group.IsActive in Aktualisiere; the template's title bar colours are bound with
    /// this property as a state, so they are re-evaluated when it flips.
    /// </summary>
    public static readonly WellavikProperty<bool> IsActiveProperty =
        WellavikProperty.Register<DockFloatingWindow, bool>(nameof(IsActive));

    /// <summary>Kleinste verschiebbare Schwebefenstergröße (in Pixeln auf Arrange-Ebene).</summary>
    public const double MinBreite = 160.0;
    /// <summary>
    /// Gezogen uses these limits: a dragged edge stops once the opposite edge would be closer than
    /// this.
    /// </summary>
    public const double MinHoehe = 100.0;

    /// <summary>Zugzone für Größenänderung an Rand und Ecken.</summary>
    public const double RandGriff = 6.0;

    /// <summary>
    /// Flags, so corners are combinations: Links|Oben is 3 and Rechts|Unten is 12.
    /// </summary>
    [Flags]
    internal enum Kanten : byte
    {
        Keine = 0,
        Links = 1,
        Oben = 2,
        Rechts = 4,
        Unten = 8,
    }

    private readonly DockManager _manager;
    private Border _titelleiste;
    private Border _inhalt;
    private TextBlock _titel;
    private Button _zu;
    private Button _zurueck;
    /// <summary>
    /// Time of the last title-bar press that started a drag; long.MinValue means there is none, so
    /// the next press cannot count as a double press.
    /// </summary>
    private long _letzterDruck = long.MinValue;
    /// <summary>
    /// Position of that press, compared within 4 pixels to detect a double press.
    /// </summary>
    private Point _letzteLage;
    private DockManager.DockSchwebefenster? _nativ;

    /// <summary>
    /// Subscribing to WahlGeaendert keeps the title, automation names and native window caption in
    /// step with the selected tab.
    /// </summary>
    internal DockFloatingWindow(DockManager manager, DockTabGroup gruppe, Rect lage)
    {
        _manager = manager;
        Group = gruppe;
        gruppe.IsFloating = true;
        gruppe.Schwebefenster = this;
        FloatingBounds = lage;

        Automation.Rolle = AutomationRolle.Fenster;

        gruppe.WahlGeaendert += (_, _) => Aktualisiere();
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        private set => SetValue(IsActiveProperty, value);
    }

    /// <summary>Die Inhalte dieses Schwebefensters.</summary>
    public DockTabGroup Group { get; }

    internal DockManager Manager => _manager;

    /// <summary>Das zugehörige echte Windows-Fenster; <c>null</c> solange eingebettet oder verborgen.</summary>
    internal DockManager.DockSchwebefenster? Nativ
    {
        get => _nativ;
        // The embedded title bar is hidden while native, because Aktualisiere then writes the
        // title into the native window instead.
        set
        {
            _nativ = value;
            Group.IsInNativeWindow = value is not null;
            ZeigeTitelleiste();
            Aktualisiere();
        }
    }

    /// <summary>Liegt dieses Schwebefenster in einem echten Windows-Fenster?</summary>
    public bool IsNative => Nativ is not null;

    public Rect FloatingBounds
    {
        get => GetValue(FloatingBoundsProperty);
        set => SetValue(FloatingBoundsProperty, value);
    }

    /// <summary>
    /// Empty when the group has no selected content, so every caller that uses the title gets a
    /// non-null string.
    /// </summary>
    public string Title => Group.SelectedContent?.Title ?? "";

    /// <summary>Die Titelleiste; zum Ziehen und Doppeltippen.</summary>
    public FrameworkElement TitleBar => _titelleiste ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

    /// <summary>Befehlsfläche zum Schließen der Inhalte.</summary>
    public Button CloseButton => _zu ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");

    /// <summary>Befehlsfläche zum Zurückdocken aus dem Schwebefenster.</summary>
    public Button RedockButton => _zurueck ?? throw new InvalidOperationException("Die Vorlage ist noch nicht angewandt.");
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Die Standard-Vorlage ohne XAML, ausschließlich über den öffentlichen
    /// Wellavik.UI-Vertrag (Teil, Binde, FindResource).
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DockFloatingWindow>(static (_, k) =>
    {
        TextBlock titel = k.Teil("PART_Titel", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        });

        DockSymbolKnopf zu = k.Teil("PART_Schliessen", new DockSymbolKnopf(Symbole.Schliessen, "Schliessen")
        {
            Padding = new Thickness(6, 4, 6, 4),
        });
        // Both buttons dock right inside the title bar panel, ahead of the title, which fills the
        // rest.
        DockPanel.SetDock(zu, Dock.Right);
        DockSymbolKnopf zurueck = k.Teil("PART_Andocken", new DockSymbolKnopf(Symbole.Anheften, "Andocken")
        {
            Padding = new Thickness(6, 4, 6, 4),
        });
        DockPanel.SetDock(zurueck, Dock.Right);

        Border titelleiste = k.Teil("PART_Titelleiste", new Border
        {
            MinHeight = 28,
            Child = new DockPanel { Children = { zu, zurueck, titel } },
        });
        // Background and foreground pass IsActiveProperty as a state, so the active and inactive
        // title colours switch without reapplying the template.
        k.Binde(titelleiste, Border.BackgroundProperty,
            static c => DockFarben.Titel(c, ((DockFloatingWindow)c).IsActive), zustände: IsActiveProperty);
        // Oben abgerundet, unten in den Inhalt übergehend.
        k.Binde(titelleiste, Border.CornerRadiusProperty, static c =>
        {
            // Only the top corners take the theme radius; the bottom stays square where the bar
            // meets the content.
            var r = c.FindResource(Wellavik.UI.Themes.ThemeMasse.AndockFensterRadius, default(CornerRadius));
            return new CornerRadius(r.TopLeft, r.TopRight, 0, 0);
        });
        k.Binde(titelleiste, TextElement.ForegroundProperty,
            static c => DockFarben.TitelText(c, ((DockFloatingWindow)c).IsActive), zustände: IsActiveProperty);
        DockPanel.SetDock(titelleiste, Dock.Top);

        // Empty placeholder; OnApplyTemplate sets the group as its child.
        Border inhalt = k.Teil("PART_Inhalt", new Border());
        Border rahmen = new()
        {
            Child = new DockPanel { Children = { titelleiste, inhalt } },
        };
        // A true theme flag gives a 2-pixel bottom border, otherwise the border is 1 pixel all
        // round.
        k.Binde(rahmen, Border.BorderThicknessProperty, static c =>
            c.FindResource(Wellavik.UI.Themes.ThemeMasse.KlappknopfKlappeSchatten, false)
                ? new Thickness(1, 1, 1, 2) : new Thickness(1));
        k.Binde(rahmen, Border.CornerRadiusProperty,
            static c => c.FindResource(Wellavik.UI.Themes.ThemeMasse.AndockFensterRadius, default(CornerRadius)));
        k.Binde(rahmen, Border.BackgroundProperty, static c => c.FindResource(ThemeFarben.Flaeche, null));
        k.Binde(rahmen, Border.BorderBrushProperty, static c => c.FindResource(ThemeFarben.RandStark, null));
        return rahmen;
    });

    static DockFloatingWindow()
    {
        // handledEventsToo means that even a press a child has already handled, such as a button
        // click, brings the pane to the front.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockFloatingWindow),
            PreviewPointerPressedEvent, static (s, e) => ((DockFloatingWindow)s).VorDruck(e),
            handledEventsToo: true);
        // Registered without handledEventsToo, so presses already handled by children never start
        // a resize or drag.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockFloatingWindow),
            PointerPressedEvent, static (s, e) => ((DockFloatingWindow)s).Gedrueckt(e));
        // Moves are seen even when handled, so resize cursors update over children and native
        // moves always reach the manager.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockFloatingWindow),
            PointerMovedEvent, static (s, e) => ((DockFloatingWindow)s).Bewegt(e),
            handledEventsToo: true);
        // Endergebnisse stehen unabhängig von einer Knopf-Behandlung fest.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockFloatingWindow),
            PointerReleasedEvent, static (s, e) =>
            {
                ((DockFloatingWindow)s).Weiter(f => f._manager.ZeigerLosgelassen(e, f));
            }, handledEventsToo: true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockFloatingWindow),
            PointerCaptureLostEvent, static (s, e) =>
            {
                ((DockFloatingWindow)s).Weiter(f => f._manager.FangVerloren(e, f));
            }, handledEventsToo: true);
        // Keys go to the manager only in native mode, through Weiter.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DockFloatingWindow),
            KeyDownEvent, static (s, e) =>
            {
                ((DockFloatingWindow)s).Weiter(f => f._manager.TasteGedrueckt(e));
            });
        // Fokus in den Inhalten aktiviert das Fenster.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DockFloatingWindow),
            GotFocusEvent, static (s, e) =>
            {
                ((DockFloatingWindow)s).Weiter(f => f._manager.Fokus(e.Source));
            }, handledEventsToo: true);
    }

    /// <summary>Reicht ein Ereignis nur im echten Fenster an den Manager weiter.</summary>
    private void Weiter(Action<DockFloatingWindow> an)
    {
        // In the embedded mode the action is dropped, so these handlers do nothing there.
        if (Nativ is not null)
        {
            an(this);
        }
    }

    /// <summary>
    /// The whole rectangle, edges included, counts as a hit, so the 6-pixel resize zone at the
    /// border receives pointer events.
    /// </summary>
    protected override bool HitTestCore(Point lokal) =>
        lokal.X >= 0 && lokal.Y >= 0 && lokal.X <= Bounds.Width && lokal.Y <= Bounds.Height;

    protected override void OnApplyTemplate()
    {
        _titelleiste = GetTemplateChild<Border>("PART_Titelleiste");
        _titel = GetTemplateChild<TextBlock>("PART_Titel");

        // Hängt beim Neuanwenden an einer neuen Fassung.
        if (_inhalt is not null)
        {
            // The group is removed from the old template's border first, so it is not still
            // attached there when it is placed in the new one.
            _inhalt.Child = null;
        }

        _inhalt = GetTemplateChild<Border>("PART_Inhalt");
        if (_inhalt is not null)
        {
            _inhalt.Child = Group;
        }

        if (_zu is not null)
        {
            // Unsubscribing from the previous button stops a reapplied template from leaving a
            // second handler on it.
            _zu.Click -= SchliessenGeklickt;
        }

        _zu = GetTemplateChild<Button>("PART_Schliessen");
        if (_zu is not null)
        {
            _zu.Click += SchliessenGeklickt;
        }

        if (_zurueck is not null)
        {
            _zurueck.Click -= ZurueckGeklickt;
        }

        _zurueck = GetTemplateChild<Button>("PART_Andocken");
        if (_zurueck is not null)
        {
            _zurueck.Click += ZurueckGeklickt;
        }

        ZeigeTitelleiste();
        Aktualisiere();
    }

    private void ZeigeTitelleiste() =>
        _titelleiste?.Visibility = IsNative ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Pushes the current title into the title text, the automation names of the pane and both
    /// buttons, and, when native, the window caption and redock menu entry; it also copies the
    /// group's active state.
    /// </summary>
    internal void Aktualisiere()
    {
        if (_titel is not null)
        {
            _titel.Text = Title;
        }

        Automation.Name = Title;
        if (_zu is not null)
        {
            _zu.Automation.Name = DockFarben.Name(Standardtext.InhaltSchliessen, Title);
        }

        if (_zurueck is not null)
        {
            _zurueck.Automation.Name = DockFarben.Name(Standardtext.InhaltAndocken, Title);
        }

        if (Nativ is { } nativ)
        {
            nativ.Title = Title;
            nativ.AndockenEintrag.Header = DockFarben.Name(Standardtext.InhaltAndocken, Title);
        }

        IsActive = Group.IsActive;
    }

    private void SchliessenGeklickt(object sender, RoutedEventArgs e)
    {
        // Works on a copy, so the loop is unaffected if closing an item changes Group.Items.
        foreach (DockContent inhalt in Group.Items.ToArray())
        {
            inhalt.Close();
        }
    }

    private void ZurueckGeklickt(object sender, RoutedEventArgs e) => _manager.Redock(this);

    /// <summary>
    /// Irgendein Druck im Fenster holt es in den Vordergrund.
    /// </summary>
    private void VorDruck(PointerEventArgs e)
    {
        _manager.NachVorn(this);
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Presses that are already handled, or that did not change the left button, are ignored.
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }

        // Resize edges are checked before the title bar, so a press in the top 6 pixels of the
        // title bar resizes the pane rather than dragging it.
        Kanten kanten = KantenBei(e.PositionIn(this));
        if (kanten != Kanten.Keine)
        {
            e.Handled = true;
            _manager.BeginneGroesse(this, kanten, e);
            return;
        }

        if (_titelleiste is null || !Innerhalb(e.Source, _titelleiste))
        {
            return;
        }

        e.Handled = true;
        Point p = e.Position;
        // A double press is a second press within 500 units of e.Zeit and 4 pixels of the first:
        // presses at time 1000 at (10,10) and at 1300 at (12,11) give 300, 2 and 1, so the pane
        // redocks. When _letzterDruck is long.MinValue, the default unchecked subtraction either
        // wraps to a negative value or exceeds 500, so no double press is found.
        if (e.Zeit - _letzterDruck is >= 0 and <= 500 &&
            Math.Abs(p.X - _letzteLage.X) <= 4 && Math.Abs(p.Y - _letzteLage.Y) <= 4)
        {
            // Resetting the time means a third quick press starts a new sequence instead of
            // redocking again.
            _letzterDruck = long.MinValue;
            _manager.Redock(this);
            return;
        }

        _letzterDruck = e.Zeit;
        _letzteLage = p;
        // The selected tab becomes the manager's active content before the drag starts.
        if (Group.SelectedContent is { } aktiv)
        {
            _manager.ActiveContent = aktiv;
        }

        _manager.BeginneFensterZug(this, e);
    }

    private void Bewegt(PointerEventArgs e)
    {
        // In native mode every move goes to the manager, and no resize cursor is set.
        if (Nativ is not null)
        {
            _manager.ZeigerBewegt(e, this);
            return;
        }

        Kanten kanten = KantenBei(e.PositionIn(this));
        // Single edges give horizontal or vertical arrows; Links|Oben or Rechts|Unten give the
        // NW–SE diagonal, and Oben|Rechts or Links|Unten give NE–SW. Any other value, including
        // Keine, restores the default cursor.
        Cursor = kanten switch
        {
            Kanten.Links or Kanten.Rechts => Cursors.SizeWE,
            Kanten.Oben or Kanten.Unten => Cursors.SizeNS,
            Kanten.Links | Kanten.Oben or Kanten.Rechts | Kanten.Unten => Cursors.SizeNWSE,
            Kanten.Oben | Kanten.Rechts or Kanten.Links | Kanten.Unten => Cursors.SizeNESW,
            _ => (Cursor)default,
        };
    }

    private Kanten KantenBei(Point p)
    {
        double b = Bounds.Width;
        double h = Bounds.Height;
        // A native pane, or a point outside the rectangle, never gives a resize edge.
        if (Nativ is not null || p.X < 0 || p.Y < 0 || p.X > b || p.Y > h)
        {
            return Kanten.Keine;
        }

        Kanten k = Kanten.Keine;
        // Left is tested before right, and top before bottom, so on a very narrow pane only one of
        // each pair is set. Example: width 300 and x 297 give Rechts (297 ≥ 294); with y 3 that
        // becomes Rechts|Oben.
        if (p.X <= RandGriff) k |= Kanten.Links;
        else if (p.X >= b - RandGriff) k |= Kanten.Rechts;
        if (p.Y <= RandGriff) k |= Kanten.Oben;
        else if (p.Y >= h - RandGriff) k |= Kanten.Unten;
        return k;
    }

    /// <summary>
    /// Liegt das Element (oder einer seiner Eltern) innerhalb der Titelleiste?
    /// Damit lösen nur Druck auf der Leiste selbst Ziehen, Anklicken und Doppeltipp aus.
    /// </summary>
    private static bool Innerhalb(object quelle, Visual element)
    {
        // Walks up from the event source through its visual parents until it reaches the title bar
        // or runs out of parents.
        for (Visual? v = quelle as Visual; v is not null; v = v.VisualParent)
        {
            if (ReferenceEquals(v, element))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Neue Lage aus alter Lage, Griffkanten und Distanz; Mindestgröße hält die Kante fest.</summary>
    internal Rect Gezogen(Rect start, Kanten kanten, double dx, double dy)
    {
        // Only the edges named in kanten move; dx and dy are ignored for the others, so a plain
        // move is not computed here.
        double links = start.Left, oben = start.Top, rechts = start.Right, unten = start.Bottom;
        if ((kanten & Kanten.Links) != 0)
        {
            // Example: with Left 100, Right 400 and dx +250, Links gives min(350, 240) = 240,
            // leaving the width at MinBreite, 160.
            links = Math.Min(start.Left + dx, rechts - MinBreite);
        }

        if ((kanten & Kanten.Rechts) != 0)
        {
            // With Left 100, Right 400 and dx −250, Rechts gives max(150, 260) = 260, again a
            // width of 160, while the left edge stays at 100.
            rechts = Math.Max(start.Right + dx, links + MinBreite);
        }

        if ((kanten & Kanten.Oben) != 0)
        {
            oben = Math.Min(start.Top + dy, unten - MinHoehe);
        }

        if ((kanten & Kanten.Unten) != 0)
        {
            unten = Math.Max(start.Bottom + dy, oben + MinHoehe);
        }

        return new Rect(links, oben, rechts - links, unten - oben);
    }
}

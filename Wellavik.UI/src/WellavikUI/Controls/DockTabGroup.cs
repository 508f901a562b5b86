/*
 * Defines a drop-target record and two docking controls: an auto-hide tab button and a
 * keyboard-movable splitter. The tab builds its look from a shared static template. In that
 * template the text is rotated for left and right sides, the surface and border brushes are bound
 * to pointer-over and IsShown, and a thick edge sits on the tab's own side. A click hands the
 * tab's pane to its manager, and Aktualisiere copies the pane title into the text part and the
 * automation name. The splitter reacts to unmodified arrow keys by reading its distance from the
 * owning panel and writing it back shifted by KeyboardIncrement.
 */
using System;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ablageziel an einer Dock-Gruppe.
/// </summary>
public sealed record DockDropTarget(
    DockTabGroup Group,
    Dock? Side,
    Rect Button,
    Rect Preview);

/// <summary>
/// Reiter in einer Dock-LEISTE (Auto-Hide).
/// </summary>
public sealed class DockAutoHideTab : ButtonBase
{
    /// <summary>
    /// Receives the pane whenever the tab is clicked; the tab itself does not change IsShown.
    /// </summary>
    private readonly DockManager _manager;
    /// <summary>
    /// Stays null until the template is applied, so Aktualisiere only sets the automation name
    /// before then.
    /// </summary>
    private TextBlock? _text;

    internal DockAutoHideTab(
        DockManager manager,
        DockPane inhalt,
        Dock seite)
    {
        _manager = manager;
        Inhalt = inhalt;
        Seite = seite;
        Automation.Rolle = AutomationRolle.Registerkarte;
    }

    /// <summary>
    /// Der Inhalt hinter dem Reiter.
    /// </summary>
    public DockPane Inhalt { get; }

    /// <summary>
    /// Die Innenkante, zu der der Auszug klappt.
    /// </summary>
    public Dock Seite { get; }

    /// <summary>
    /// Bound as a dependency in both brush bindings, so setting it repaints the background and
    /// border.
    /// </summary>
    public static readonly WellavikProperty<bool> IsShownProperty =
        WellavikProperty.Register<DockAutoHideTab, bool>(
            nameof(IsShown));

    /// <summary>
    /// Gibt an, ob der Auszug angezeigt wird.
    /// </summary>
    public bool IsShown
    {
        get => GetValue(IsShownProperty);
        internal set => SetValue(IsShownProperty, value);
    }

    /// <summary>
    /// Fully transparent fill, used when the tab is neither hovered nor shown.
    /// </summary>
    private static readonly SolidColorBrush Durchsichtig =
        new(Color.FromArgb(0, 0, 0, 0));

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<DockAutoHideTab>((r, k) =>
        {
            var text = k.Teil<TextBlock>(
                "PART_Text",
                new TextBlock
                {
                    VerticalAlignment =
                        Wellavik.UI.VerticalAlignment.Center
                });
            // Left and right tabs rotate the text by 90 degrees and swap the padding, so the title
            // runs along the vertical bar.
            var drehen = r.Seite is Dock.Left or Dock.Right;
            var drehung = new LayoutTransformControl
            {
                Child = text,
                LayoutTransform = drehen
                    ? Matrix.CreateRotation(90)
                    : Matrix.Identity
            };
            var flaeche = new Border
            {
                Padding = drehen
                    ? new Thickness(4, 10, 4, 10)
                    : new Thickness(10, 4, 10, 4),
                Child = drehung
            };
            // Pointer-over wins over IsShown: a hovered tab that is also shown gets
            // FlaecheGedrueckt, not AndockReiterGewaehlt.
            k.Binde(flaeche, Border.BackgroundProperty,
                c => c.IsPointerOver
                    ? c.FindResource<Wellavik.UI.Media.Brush>(
                        Themes.ThemeFarben.FlaecheGedrueckt)
                    : c is DockAutoHideTab d && d.IsShown
                        ? c.FindResource<Wellavik.UI.Media.Brush>(
                            Themes.ThemeFarben.AndockReiterGewaehlt)
                        : Durchsichtig,
                null,
                UIElement.IsPointerOverProperty, IsShownProperty);
            // Accent edge while the pane is shown, the stronger border colour otherwise.
            k.Binde(flaeche, Border.BorderBrushProperty,
                c => c is DockAutoHideTab d && d.IsShown
                    ? c.FindResource<Wellavik.UI.Media.Brush>(
                        Themes.ThemeFarben.Akzent)
                    : c.FindResource<Wellavik.UI.Media.Brush>(
                        Themes.ThemeFarben.RandStark),
                null, IsShownProperty);
            // Only the edge on the tab's own side is 3 units thick; Bottom and any other value
            // fall through to the default arm.
            flaeche.BorderThickness = r.Seite switch
            {
                Dock.Left => new Thickness(3, 0, 0, 0),
                Dock.Right => new Thickness(0, 0, 3, 0),
                Dock.Top => new Thickness(0, 3, 0, 0),
                _ => new Thickness(0, 0, 0, 3)
            };
            return flaeche;
        });

    protected override ControlTemplate StandardVorlage => Standard;

    protected override void OnApplyTemplate()
    {
        // Aktualisiere runs right after the lookup, so the title appears as soon as the template
        // exists.
        _text = GetTemplateChild<TextBlock>("PART_Text");
        Aktualisiere();
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DockAutoHideTabAutomationPeer(this);

    protected override void OnClick()
    {
        // The base click runs before the toggle.
        base.OnClick();
        Umschalten();
    }

    /// <summary>
    /// Whether the pane opens or closes is left to the manager.
    /// </summary>
    internal void Umschalten() => _manager.RandReiterGeklickt(Inhalt);

    internal void Aktualisiere()
    {
        if (_text is not null)
        {
            _text.Text = Inhalt.Title;
        }

        // Set even without a template, so automation clients always see the title.
        Automation.Name = Inhalt.Title;
    }
}

/// <summary>
/// Griff zwischen zwei Teilen eines Dock-Bereiches.
/// </summary>
public sealed class DockSplitter : Control
{
    /// <summary>
    /// Schritt der Tastatur in Einheiten.
    /// </summary>
    public const double KeyboardIncrement = 10;

    /// <summary>
    /// The index is the key that LiesTrenner and SetzeTrenner use for this splitter in its panel.
    /// </summary>
    internal DockSplitter(DockSplitPanel panel, int index)
    {
        Panel = panel;
        Index = index;
        // The control itself takes no pointer hits; its own handling here covers keyboard input
        // only.
        IsHitTestVisible = false;
        Automation.Rolle = AutomationRolle.Teiler;
        Automation.Aktionen = AutomationAktionen.WertSetzen;
    }

    /// <summary>
    /// Der Dock-Bereich, zu dem er gehört.
    /// </summary>
    public DockSplitPanel Panel { get; }

    /// <summary>
    /// Die Nummer des Trenners.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Gibt an, ob der Bereich in Spalten geteilt ist.
    /// </summary>
    public bool IsVertical => Panel.IstWaagrecht;

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<DockSplitter>((_, k) =>
        {
            Border rahmen = new() { BorderThickness = new Thickness(2) };
            // The focus frame is drawn only while focus is visible; a null brush leaves the 2-unit
            // border invisible.
            k.Binde(rahmen, Border.BorderBrushProperty,
                c => c.IsFocusVisible
                    ? c.FindResource<Wellavik.UI.Media.Brush>(
                        Themes.ThemeFarben.Akzent)
                    : null,
                null, IsFocusVisibleProperty);
            return rahmen;
        });

    static DockSplitter()
    {
        // Focusable by default, because key presses only reach a focused splitter.
        FocusableProperty.OverrideMetadata(typeof(DockSplitter), true);
        // A class handler, so every splitter instance handles KeyDown without registering it per
        // object.
        EventManager.RegisterClassHandler(typeof(DockSplitter),
            KeyDownEvent,
            new RoutedEventHandler<Eingabe.KeyEventArgs>((s, e) =>
                ((DockSplitter)s).Taste(e)));
    }

    protected override ControlTemplate StandardVorlage => Standard;

    private void Taste(Eingabe.KeyEventArgs e)
    {
        // Keys already handled and any key with modifiers are left to other handlers.
        if (e.Handled || e.Modifikatoren != Eingabe.ModifierKeys.None)
        {
            return;
        }

        // Column splits pass the key through Schreibrichtung.Waagrecht and use Left/Right. Row
        // splits use Up/Down unchanged.
        var taste = IsVertical
            ? Eingabe.Schreibrichtung.Waagrecht(this, e.Key)
            : e.Key;
        var richtung = IsVertical
            ? taste switch
            {
                Eingabe.Key.Left => -1,
                Eingabe.Key.Right => 1,
                _ => 0
            }
            : taste switch
            {
                Eingabe.Key.Up => -1,
                Eingabe.Key.Down => 1,
                _ => 0
            };
        // An unrelated key, or a panel that cannot report this splitter, leaves the event
        // unhandled.
        if (richtung == 0 || !Panel.LiesTrenner(Index,
            out var abstand, out _, out _))
        {
            return;
        }

        e.Handled = true;
        // Example: a distance of 120 with Right pressed becomes 120 + 1 * 10 = 130.
        Panel.SetzeTrenner(Index, abstand + richtung * KeyboardIncrement);
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DockSplitterAutomationPeer(this);
}

using Wellavik.UI.Animation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Menüleiste — als Hauptmenü eines Fensters: eine liegende Leiste der
/// Kopfeinträge, die auch in die Systemleiste wandern kann.
/// </summary>
public class Menu : MenuBase
{
    /// <summary>
    /// This caps the number of nodes taken from the queue in both breadth searches. A menu beyond
    /// that count is not found.
    /// </summary>
    public const int MaxSuche = 100000;

    /// <summary>
    /// Wahr für das Hauptmenü eines Fensters — es nimmt F10, Alt und die
    /// Zugriffstasten an und kann in die Systemleiste wandern.
    /// </summary>
    public static readonly WellavikProperty<bool> IsMainMenuProperty =
        WellavikProperty.Register<Menu, bool>(nameof(IsMainMenu), new PropertyMetadata<bool>(true));

    /// <summary>
    /// <c>Systemleiste=wahr</c> (Standard): Ist es das Hauptmenü eines
    /// Fensters, wird es in der Systemleiste angezeigt.
    /// <c>Systemleiste=falsch</c>: Es bleibt am angegebenen Platz. Jede
    /// Änderung stellt das Menü neu auf.
    /// </summary>
    public static readonly WellavikProperty<bool> SystemleisteProperty =
        WellavikProperty.Register<Menu, bool>(nameof(Systemleiste),
            new PropertyMetadata<bool>(true)
            {
                Geaendert = (o, _, _) => ((Menu)o).InvalidateMeasure(),
            });

    /// <summary>Das liegende Band: eine horizontale <see cref="StackPanel"/>.</summary>
    private static readonly ItemsPanelTemplate Leiste = new(
        () => new StackPanel { Orientation = Orientation.Horizontal });

    // Merkt sich, ob seit dem Druck von Alt nichts anderes gedrückt wurde.
    [ThreadStatic]
    private static bool _nurAlt;

    static Menu()
    {
        // Registered for handled events as well, so every key press resets the Alt flag before the
        // handler leaves on e.Handled.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Fensterwurzel), PreviewKeyDownEvent,
            (s, e) => TasteImFenster((Fensterwurzel)s, e), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Fensterwurzel), PreviewKeyUpEvent,
            (s, e) => TasteLosImFenster((Fensterwurzel)s, e), true);
        // A pointer press between pressing and releasing Alt cancels the Alt toggle.
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), PreviewPointerPressedEvent,
            (_, _) => _nurAlt = false, true);
        // Registered without handled events: text that was already handled never reaches the
        // handler.
        EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(Fensterwurzel), PreviewTextInputEvent,
            (s, e) => TextImFenster((Fensterwurzel)s, e), false);
    }

    public Menu()
    {
        // System precedence, so values the application sets take priority.
        SetValue(ItemsPanelProperty, Leiste, Vorrang.System);
        // Nicht fokussierbar: das Band ist eine Reihe von Einträgen, kein Knopf.
        SetValue(FocusableProperty, false, Vorrang.System);
    }

    public bool IsMainMenu
    {
        get => GetValue(IsMainMenuProperty);
        set => SetValue(IsMainMenuProperty, value);
    }
    public bool Systemleiste
    {
        get => GetValue(SystemleisteProperty);
        set => SetValue(SystemleisteProperty, value);
    }

    /// <summary>Wahr, solange dieses Menü im System fährt (Verwaltung).</summary>
    internal bool ImSystem { get; private set; }

    /// <summary>
    /// Versteckt das Menü mit System-Vorrang, solange es im System fährt;
    /// eine Handeinstellung geht dem vor.
    /// </summary>
    internal void SetzeImSystem(bool an)
    {
        // Only the System layer is set and cleared here, so a Visibility set by the application
        // survives both directions.
        if (ImSystem == an) return;
        ImSystem = an;
        if (an)
            SetValue(VisibilityProperty, Visibility.Hidden, Vorrang.System);
        else
            ClearValue(VisibilityProperty, Vorrang.System);
    }

    // Sucht in der Breite das erste Hauptmenü für die Systemleiste — sichtbar
    // oder nur von uns selbst versteckt; unsichtbare Unterbäume werden nicht
    // durchsucht.
    internal static Menu Systemmenue(Fensterwurzel wurzel)
    {
        UIElement inhalt = wurzel.Inhalt;
        if (inhalt == null) return null;
        var rest = new Queue<Visual>();
        rest.Enqueue(inhalt);
        for (int schritte = 0; rest.Count > 0 && schritte < MaxSuche; schritte++)
        {
            Visual unten = rest.Dequeue();
            // This test comes before the visibility skip, so a menu hidden only by SetzeImSystem
            // is still found.
            if (unten is Menu menue && menue.IsMainMenu && menue.Systemleiste &&
                (menue.Visibility == Visibility.Visible ||
                 (menue.ImSystem && NurVonUns(menue))))
                return menue;
            // Nodes that are not visible are not expanded, so menus in hidden subtrees are never
            // found.
            if (unten.Visibility != Visibility.Visible) continue;
            for (int i = 0; i < unten.VisualChildrenCount; i++)
                if (unten.TryGetVisualChild(i, out Visual kind)) rest.Enqueue(kind);
        }
        return null;
    }

    // Nur eigenes Verstecken zählt: ein von Hand gesetzter Wert versteckt
    // das Menü tatsächlich — für das System ist es dann nicht da.
    private static bool NurVonUns(Menu menue) =>
        !menue.HasLocalValue(VisibilityProperty);

    protected override AutomationPeer OnCreateAutomationPeer() => new MenuAutomationPeer(this);

    protected override ControlTemplate StandardVorlage => Standard;

    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<Menu>((_, k) =>
        {
            var grund = new Border { Child = ElementPanel(k) };
            k.Binde<Brush>(grund, Border.BackgroundProperty, Control.BackgroundProperty);
            k.Binde(grund, Border.PaddingProperty, Control.PaddingProperty);
            return grund;
        });

    /// <summary>Fokussiert den ersten aktivierten Eintrag.</summary>
    public bool Aktiviere()
    {
        // Only the first enabled entry is tried. If its Focus fails, the result is false and later
        // entries are not tried.
        foreach (var eintrag in Eintraege())
            if (eintrag.IsEnabled) return eintrag.Focus();
        return false;
    }

    // ================================================================
    // MENÜ — TASTATUR, ZUGRIFFSTASTEN
    // ================================================================

    /// <summary>
    /// Der <see cref="PreviewKeyDownEvent"/>-Handler an der Fensterwurzel:
    /// F10 schaltet den Menümodus um (s. <see cref="UmschaltenMenuemodus"/>),
    /// Alt plus Buchstabe löst die Zugriffstaste eines Hauptmenü-Eintrags aus.
    /// Ein Druck von Alt allein wird vorgemerkt (s.
    /// <see cref="TasteLosImFenster"/>); ein Druck anderer Art löscht das.
    /// </summary>
    private static void TasteImFenster(Fensterwurzel wurzel, KeyEventArgs e)
    {
        bool alleinAlt = e.Key is Key.LeftAlt or Key.RightAlt;
        // Only a fresh Alt press sets the flag. An auto-repeat or any other key clears it, so a
        // held Alt or Alt combined with another key does not toggle on release.
        _nurAlt = alleinAlt && !e.Wiederholung;
        // The flag is updated before this return, so handled presses also reset it.
        if (e.Handled || alleinAlt) return;       // Alt selbst wirkt beim Loslassen
        // Only a bare F10 toggles; F10 with any modifier passes on.
        if (e.Key == Key.F10 && e.Modifikatoren == ModifierKeys.None)
        {
            e.Handled = UmschaltenMenuemodus(wurzel);
            return;
        }
        // The press counts as handled only if an entry of the main menu reacted to the character.
        if (e.Modifikatoren == ModifierKeys.Alt &&
            MenuItem.Zeichen(e.Key) is { } zeichen && Hauptmenue(wurzel) is { } menue)
            e.Handled = MenuItem.ZugriffstasteDruecken(menue, zeichen);
    }

    /// <summary>
    /// Die Zugriffstaste über die Texteingabe: ein mit Alt eingegebenes
    /// Zeichen löst die Zugriffstaste des Hauptmenüs aus.
    /// </summary>
    private static void TextImFenster(Fensterwurzel wurzel, TextInputEventArgs e)
    {
        if (!e.Handled && e.Modifikatoren == ModifierKeys.Alt &&
            MenuItem.ZeichenAusText(e.Zeichen) is { } zeichen && Hauptmenue(wurzel) is { } menue)
            e.Handled = MenuItem.ZugriffstasteDruecken(menue, zeichen);
    }

    /// <summary>
    /// Der <see cref="PreviewKeyUpEvent"/>-Handler an der Fensterwurzel: das
    /// LOSLASSEN von Alt allein (ohne Druck dazwischen) schaltet den
    /// Menümodus um — ein gehaltenes, wiederholtes Alt nicht.
    /// </summary>
    private static void TasteLosImFenster(Fensterwurzel wurzel, KeyEventArgs e)
    {
        // The flag is cleared, so only the first release after an unbroken Alt press toggles.
        if (e.Key is not (Key.LeftAlt or Key.RightAlt) || !_nurAlt) return;
        _nurAlt = false;
        if (UmschaltenMenuemodus(wurzel)) e.Handled = true;
    }

    /// <summary>
    /// Der Menümodus am Fenster: steht der Fokus im Hauptmenü, wird es
    /// geschlossen (der Fokus kehrt zurück); sonst bekommt der erste
    /// aktivierte Eintrag des Hauptmenüs den Fokus.
    /// </summary>
    private static bool UmschaltenMenuemodus(Fensterwurzel wurzel)
    {
        if (Hauptmenue(wurzel) is not { } menue) return false;
        if (menue.HatFokus) { menue.SchliesseAlle(); return true; }
        // This is false when no entry could take focus, and the key then stays unhandled.
        return menue.Aktiviere();
    }

    /// <summary>
    /// Das aktive Hauptmenü des Fensters: das erste sichtbare, aktivierte
    /// <see cref="Menu"/> mit <see cref="IsMainMenu"/> im Inhaltsbaum, in der
    /// Breite gesucht; unsichtbare Unterbäume zählen nicht.
    /// </summary>
    private static Menu Hauptmenue(Fensterwurzel wurzel)
    {
        UIElement inhalt = wurzel.Inhalt;
        if (inhalt == null) return null;
        var rest = new Queue<Visual>();
        rest.Enqueue(inhalt);
        for (int schritte = 0; rest.Count > 0 && schritte < MaxSuche; schritte++)
        {
            Visual unten = rest.Dequeue();
            // Visibility is checked before the menu test, so unlike Systemmenue a menu hidden by
            // SetzeImSystem is skipped here.
            if (unten.Visibility != Visibility.Visible) continue;
            // A disabled main menu is passed over, and its children are still searched.
            if (unten is Menu menue && menue.IsMainMenu && menue.IsEnabled) return menue;
            for (int i = 0; i < unten.VisualChildrenCount; i++)
                if (unten.TryGetVisualChild(i, out Visual kind)) rest.Enqueue(kind);
        }
        return null;
    }
}

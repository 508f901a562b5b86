using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>Das Systemmenü des Fensters.</summary>
public partial class Window {

    private System.Collections.ObjectModel.ObservableCollection<object>? _systemEintraege;
    private ContextMenu? _systemmenue;

    /// <summary>Das Systemmenü für den Host.</summary>
    internal ItemsControl SystemmenueFuerHost => Systemmenue();

    /// <summary>
    /// Eigene Einträge, die das Systemmenü nach den Standardbefehlen zeigt.
    /// </summary>
    public System.Collections.Generic.IList<object> SystemMenuItems =>
        _systemEintraege ??= [];

    /// <summary>
    /// Meldet die Taste für das Systemmenü an.
    /// </summary>
    private static void RegistriereSystemmenue() {
        EventManager.RegisterClassHandler(typeof(Window), KeyDownEvent,
            static (object s, KeyEventArgs e) => ((Window)s).SystemTaste(e));
    }

    private ContextMenu Systemmenue() {
        if (_systemmenue is { } vorhanden) {
            return vorhanden;
        }
        ContextMenu menue = new() { ItemsSource = SystemMenuItems, PlacementTarget = this };
        _systemmenue = menue;
        menue.Closed += (_, _) => menue.ItemsSource = SystemMenuItems;
        return menue;
    }

    /// <summary>Öffnet bei Alt+Leertaste das Systemmenü, wenn der Host kein eigenes hat.</summary>
    internal void SystemTaste(KeyEventArgs e) {
        if (e.Handled || e.Key != Key.Space || e.Modifikatoren != ModifierKeys.Alt
            || (_verbindung?.HatSystemmenue ?? false)) {
            return;
        }
        e.Handled = OeffneFenstermenue();
    }

    /// <summary>
    /// Öffnet das Systemmenü mit den Standardbefehlen und den eigenen Einträgen;
    /// liefert, ob es offen ist.
    /// </summary>
    internal bool OeffneFenstermenue() {
        ContextMenu menue = Systemmenue();
        List<object> befehle =
        [
            Eintrag(Standardtext.Wiederherstellen, WindowState != WindowState.Normal,
                () => WindowState = WindowState.Normal),
            Eintrag(Standardtext.Minimieren, WindowState != WindowState.Minimized,
                () => WindowState = WindowState.Minimized),
            Eintrag(Standardtext.Maximieren, WindowState == WindowState.Normal,
                () => WindowState = WindowState.Maximized),
            new Separator(),
            Eintrag(Standardtext.Schliessen, aktiv: true, () => { Close(); })
        ];
        System.Collections.ObjectModel.ObservableCollection<object>? eigene = _systemEintraege;
        if (eigene is { Count: > 0 }) {
            befehle.Add(new Separator());
            befehle.AddRange(eigene);
        }
        menue.ItemsSource = befehle;
        menue.Placement = PlacementMode.Absolute;
        menue.HorizontalOffset = menue.VerticalOffset = 0;
        menue.IsOpen = true;
        return menue.IsOpen;
    }

    /// <summary>Ein Menüeintrag mit Standardtext, Freigabe und Aktion.</summary>
    private static MenuItem Eintrag(Standardtext text, bool aktiv, Action tu) {
        MenuItem eintrag = new() { Header = Standardtexte.Text(text), IsEnabled = aktiv };
        eintrag.Click += (_, _) => tu();
        return eintrag;
    }
}

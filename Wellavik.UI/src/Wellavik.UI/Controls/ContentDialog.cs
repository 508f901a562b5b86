/*
 * Shows a modal dialog inside the overlay layer of an existing window rather than in a separate
 * window. ShowAsync places a Schicht entry in that layer, which holds a Flaeche that dims the
 * window, takes all pointer input and centres the dialog; it then focuses a button and returns a
 * task. Button clicks, Escape and Enter all go through Knopf and Schliesse, which raise the click
 * and Closing events (either can cancel), take the entry down, restore the earlier focus, raise
 * Closed and complete the task. Property changes and template application both call Aktualisiere,
 * which pushes texts, visibility, enabled state and the default flag onto the three template
 * buttons.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein modaler Dialog mit bis zu drei Knöpfen.
/// </summary>
/// <remarks>
/// ContentDialog lebt in einem OverlayEintrag des bestehenden Fensters: Es wird kein
/// vollständiges zweites Fenster erstellt und kein Win-32-Parent verwaltet.
/// </remarks>
[System.ComponentModel.DefaultEvent(nameof(PrimaryButtonClick))]
public class ContentDialog : ContentControl
{
    /// <summary>Abhängige Eigenschaft Title.</summary>
    public static readonly WellavikProperty<object?> TitleProperty =
        WellavikProperty.Register<ContentDialog, object?>(nameof(Title),
            new PropertyMetadata<object?>(null) { Geaendert = delegate(WellavikObject o, object? a, object? n) { ((ContentDialog)o).Aktualisiere(); } });
    /// <summary>Abhängige Eigenschaft PrimaryButtonText.</summary>
    public static readonly WellavikProperty<string?> PrimaryButtonTextProperty = Text(nameof(PrimaryButtonText));
    /// <summary>Abhängige Eigenschaft SecondaryButtonText.</summary>
    public static readonly WellavikProperty<string?> SecondaryButtonTextProperty = Text(nameof(SecondaryButtonText));
    /// <summary>Abhängige Eigenschaft CloseButtonText.</summary>
    public static readonly WellavikProperty<string?> CloseButtonTextProperty = Text(nameof(CloseButtonText));
    /// <summary>Abhängige Eigenschaft DefaultButton.</summary>
    public static readonly WellavikProperty<ContentDialogButton> DefaultButtonProperty =
        WellavikProperty.Register<ContentDialog, ContentDialogButton>(nameof(DefaultButton),
            new PropertyMetadata<ContentDialogButton>(ContentDialogButton.None) { Validierung = k => k <= ContentDialogButton.Close, Geaendert = delegate(WellavikObject o, ContentDialogButton a, ContentDialogButton n) { ((ContentDialog)o).Aktualisiere(); } });
    /// <summary>Abhängige Eigenschaft IsPrimaryButtonEnabled.</summary>
    public static readonly WellavikProperty<bool> IsPrimaryButtonEnabledProperty = Schalter(nameof(IsPrimaryButtonEnabled));
    /// <summary>Abhängige Eigenschaft IsSecondaryButtonEnabled.</summary>
    public static readonly WellavikProperty<bool> IsSecondaryButtonEnabledProperty = Schalter(nameof(IsSecondaryButtonEnabled));
    /// <summary>
    /// Builds a card with a title and content stack above a right-aligned row of three buttons. The
    /// title and buttons are registered under the PART_ names that OnApplyTemplate looks up.
    /// Colours come from theme resources, and the card width is kept between 320 and 548.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ContentDialog>((_, k) =>
    {
        ContentPresenter titel = k.Teil("PART_Titel", new ContentPresenter { Margin = new Thickness(0, 0, 0, 12) });
        k.Binde(titel, ContentPresenter.ContentProperty, TitleProperty);
        TextElement.SetFontSize(titel, 20);
        titel.SetValue(TextElement.FontWeightProperty, 600);
        ContentPresenter inhalt = new();
        k.Binde(inhalt, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        StackPanel mitte = new()
        {
            Margin = new Thickness(24, 24, 24, 24),
            Children = { titel, inhalt }
        };
        Button primaer = k.Teil("PART_Primaer", new Button { MinWidth = 96 });
        Button sekundaer = k.Teil("PART_Sekundaer", new Button { MinWidth = 96 });
        Button zu = k.Teil("PART_Schliessen", new Button { MinWidth = 96 });
        StackPanel knöpfe = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 16, 24, 24),
            Children = { primaer, sekundaer, zu }
        };
        // The footer has its own background resource and is docked at the bottom of the DockPanel,
        // below the title and content stack.
        Border fuss = new() { Child = knöpfe };
        k.Binde(fuss, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.DialogFussFlaeche)!);
        DockPanel.SetDock(fuss, Dock.Bottom);
        Border flaeche = new()
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            MinWidth = 320,
            MaxWidth = 548,
            Child = new DockPanel { Children = { fuss, mitte } }
        };
        k.Binde(flaeche, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.DialogFlaeche)!);
        k.Binde(flaeche, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.DialogRand)!);
        return flaeche;
    });

    /// <summary>
    /// The three button fields are filled by OnApplyTemplate. They stay null before a template is
    /// applied or when a template lacks that part, so every user of them must check for null.
    /// </summary>
    private Button? _primaer;
    private Button? _sekundaer;
    private Button? _zu;
    /// <summary>
    /// This is non-null exactly while the dialog is shown, and IsOpen reads it. Schliesse clears it
    /// first, so any later close call returns early.
    /// </summary>
    private Schicht? _schicht;
    /// <summary>
    /// This is the task handed out by ShowAsync. Schliesse completes it once and then drops it.
    /// </summary>
    private TaskCompletionSource<ContentDialogResult>? _warten;
    /// <summary>
    /// Holds the element that had focus before the dialog opened. Schliesse gives focus back to it
    /// if the element is still attached.
    /// </summary>
    private UIElement? _vorherFokus;

    static ContentDialog()
    {
        // Escape and Enter are handled on the normal key-down event, and the handler skips any key
        // already marked handled.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ContentDialog), UIElement.KeyDownEvent,
            (s, e) => ((ContentDialog)s).Taste(e), false);
        // Tab is caught on the preview key-down event. Kreise can then keep focus inside the
        // dialog before the focused child reacts to the key.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ContentDialog), UIElement.PreviewKeyDownEvent,
            (s, e) => ((ContentDialog)s).Tab(e), false);
    }

    /// <summary>Initialisiert ContentDialog.</summary>
    public ContentDialog()
    {
        Automation.Rolle = AutomationRolle.Dialog;
        // The dialog itself never takes focus, so Sammle leaves it out of the Tab cycle and focus
        // lands on its buttons or content instead.
        Focusable = false;
    }

    /// <summary>Ruft Title ab.</summary>
    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>Ruft PrimaryButtonText ab.</summary>
    public string? PrimaryButtonText { get => GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
    /// <summary>Ruft SecondaryButtonText ab.</summary>
    public string? SecondaryButtonText { get => GetValue(SecondaryButtonTextProperty); set => SetValue(SecondaryButtonTextProperty, value); }
    /// <summary>Ruft CloseButtonText ab.</summary>
    public string? CloseButtonText { get => GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }
    /// <summary>Ruft DefaultButton ab.</summary>
    public ContentDialogButton DefaultButton { get => GetValue(DefaultButtonProperty); set => SetValue(DefaultButtonProperty, value); }
    /// <summary>Ruft IsPrimaryButtonEnabled ab.</summary>
    public bool IsPrimaryButtonEnabled { get => GetValue(IsPrimaryButtonEnabledProperty); set => SetValue(IsPrimaryButtonEnabledProperty, value); }
    /// <summary>Ruft IsSecondaryButtonEnabled ab.</summary>
    public bool IsSecondaryButtonEnabled { get => GetValue(IsSecondaryButtonEnabledProperty); set => SetValue(IsSecondaryButtonEnabledProperty, value); }
    /// <summary>Ruft IsOpen ab.</summary>
    public bool IsOpen => _schicht != null;
    /// <summary>Ruft PrimaryButton ab.</summary>
    public Button? PrimaryButton => _primaer;
    /// <summary>Ruft SecondaryButton ab.</summary>
    public Button? SecondaryButton => _sekundaer;
    /// <summary>Ruft CloseButton ab.</summary>
    public Button? CloseButton => _zu;

    /// <summary>Tritt auf, wenn der Primärknopf geklickt wurde.</summary>
    public event EventHandler<ContentDialogButtonClickEventArgs>? PrimaryButtonClick;
    /// <summary>Tritt auf, wenn der Sekundärknopf geklickt wurde.</summary>
    public event EventHandler<ContentDialogButtonClickEventArgs>? SecondaryButtonClick;
    /// <summary>Tritt auf, wenn der Schließen-Knopf geklickt oder Escape gedrückt wurde.</summary>
    public event EventHandler<ContentDialogButtonClickEventArgs>? CloseButtonClick;
    /// <summary>Tritt auf, wenn der Dialog geöffnet wurde.</summary>
    public event EventHandler? Opened;
    /// <summary>Tritt vor dem Schließen auf; das Schließen kann abgebrochen werden.</summary>
    public event EventHandler<ContentDialogClosingEventArgs>? Closing;
    /// <summary>Tritt auf, nachdem der Dialog geschlossen wurde.</summary>
    public event EventHandler<ContentDialogClosedEventArgs>? Closed;

    /// <summary>Ruft StandardVorlage ab.</summary>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>Öffnet den Dialog in der Overlay-Ebene des besitzenden Fensters.</summary>
    /// <param name="imFenster">Ein beliebiges Element aus dem besitzenden Fenster.</param>
    /// <returns>Eine Aufgabe, die beim Schließen mit dem Ergebnis des Dialogs endet.</returns>
    public Task<ContentDialogResult> ShowAsync(Visual imFenster)
    {
        // Any element in the target window will do. OverlayEbene.Von finds that window's overlay
        // layer, and the call throws if there is none.
        ArgumentNullException.ThrowIfNull(imFenster);
        OverlayEbene ebene = OverlayEbene.Von(imFenster)
                             ?? throw new InvalidOperationException("Das Element liegt in keinem Fenster.");
        // Schicht is private to this class, so any Schicht found in the layer belongs to an open
        // ContentDialog. This limits each window to one open dialog.
        for (int t = 0; t < ebene.Anzahl; t++)
        {
            if (ebene.GetVisualChild(t) is Schicht)
            {
                throw new InvalidOperationException("In diesem Fenster ist schon ein ContentDialog offen.");
            }
        }

        // Focus is recorded before the dialog moves focus into itself.
        _vorherFokus = EingabeVerwaltung.Von(imFenster)?.Fokus;
        // Schicht needs a UIElement as its owner. A Visual that is not a UIElement is rejected
        // here.
        _schicht = new Schicht(this, imFenster as UIElement ?? throw new ArgumentException("Ein UIElement wird gebraucht.", nameof(imFenster)));
        _warten = new TaskCompletionSource<ContentDialogResult>();
        ebene.Oeffne(_schicht);
        // The template must be applied before Standardknopf runs, because Standardknopf reads the
        // button fields that OnApplyTemplate fills.
        ApplyTemplate();
        // Focus goes to the default button when it is visible and usable. Otherwise it goes to the
        // first focusable element in the dialog, or nowhere if there is none.
        UIElement? fokus = Standardknopf() ?? FokusHilfe.ErsterFokussierbarer(this);
        fokus?.Focus();
        Opened?.Invoke(this, EventArgs.Empty);
        return _warten.Task;
    }

    /// <summary>Schließt den Dialog ohne Knopfklick.</summary>
    /// <remarks>Das liefert ContentDialogResult.None; Closing wird dabei nicht ausgelöst.</remarks>
    public void Hide() => Schliesse(ContentDialogResult.None, false);

    /// <summary>Wendet die Vorlage an und holt PART_Primaer, PART_Sekundaer, PART_Schliessen.</summary>
    protected override void OnApplyTemplate()
    {
        // Verbinde unhooks the old buttons before it hooks the new ones, so applying the template
        // again never leaves two Click handlers in place. Aktualisiere then copies the current
        // property values onto the new buttons.
        Verbinde(ref _primaer, "PART_Primaer", PrimaerGeklickt);
        Verbinde(ref _sekundaer, "PART_Sekundaer", SekundaerGeklickt);
        Verbinde(ref _zu, "PART_Schliessen", ZuGeklickt);
        Aktualisiere();
    }

    /// <summary>
    /// When the template has no part with this name, the field becomes null and no handler is
    /// attached.
    /// </summary>
    private void Verbinde(ref Button? feld, string teil, RoutedEventHandler<RoutedEventArgs> handler)
    {
        if (feld != null)
        {
            feld.Click -= handler;
        }
        feld = GetTemplateChild<Button>(teil);
        if (feld != null)
        {
            feld.Click += handler;
        }
    }

    private void PrimaerGeklickt(object? sender, RoutedEventArgs e) => Knopf(PrimaryButtonClick, ContentDialogResult.Primary);
    private void SekundaerGeklickt(object? sender, RoutedEventArgs e) => Knopf(SecondaryButtonClick, ContentDialogResult.Secondary);
    /// <summary>
    /// The close button reports ContentDialogResult.None, which is the same result that Escape and
    /// Hide produce.
    /// </summary>
    private void ZuGeklickt(object? sender, RoutedEventArgs e) => Knopf(CloseButtonClick, ContentDialogResult.None);

    /// <summary>
    /// This gives a two-step veto. The button's click handler can set Cancel, and if it does not,
    /// Schliesse still raises Closing, which can cancel as well. Each click gets a fresh args
    /// object, so a cancel from one click does not carry over to the next.
    /// </summary>
    private void Knopf(EventHandler<ContentDialogButtonClickEventArgs>? ereignis, ContentDialogResult ergebnis)
    {
        ContentDialogButtonClickEventArgs a = new();
        ereignis?.Invoke(this, a);
        if (!a.Cancel)
        {
            Schliesse(ergebnis, true);
        }
    }

    /// <summary>
    /// When fragen is false, the Closing event is skipped and the close cannot be vetoed. Hide uses
    /// this path. A call made while the dialog is already closed does nothing.
    /// </summary>
    private void Schliesse(ContentDialogResult ergebnis, bool fragen)
    {
        Schicht? schicht = _schicht;
        if (schicht == null)
        {
            return;
        }
        if (fragen)
        {
            ContentDialogClosingEventArgs frage = new(ergebnis);
            Closing?.Invoke(this, frage);
            if (frage.Cancel)
            {
                return;
            }
        }

        // The state is cleared before the entry is removed, so IsOpen is already false for
        // anything that runs during the removal.
        _schicht = null;
        (schicht.VisualParent as OverlayEbene)?.Schliesse(schicht);
        // Loese detaches the dialog from the dimming surface. The same ContentDialog instance can
        // then be given a new parent when ShowAsync is called again.
        schicht.Loese();
        // Der vorherige Fokus kehrt nur zurück, wenn das Element noch im Baum hängt.
        if (_vorherFokus is UIElement vorher && vorher.VisualParent != null)
        {
            vorher.Focus();
        }
        _vorherFokus = null;
        // Closed is raised before the task gets its result. The field is cleared before
        // TrySetResult runs.
        Closed?.Invoke(this, new ContentDialogClosedEventArgs(ergebnis));
        TaskCompletionSource<ContentDialogResult>? warten = _warten;
        _warten = null;
        warten?.TrySetResult(ergebnis);
    }

    /// <summary>
    /// The primary and secondary buttons qualify only when they are both visible and enabled. The
    /// close button needs only to be visible, because Aktualisiere always enables it. With None, or
    /// with a button hidden because it has empty text, there is no default.
    /// </summary>
    private Button? Standardknopf() => DefaultButton switch
    {
        ContentDialogButton.Primary when _primaer is { Visibility: Visibility.Visible, IsEnabled: true } k => _primaer,
        ContentDialogButton.Secondary when _sekundaer is { Visibility: Visibility.Visible, IsEnabled: true } k => _sekundaer,
        ContentDialogButton.Close when _zu is { Visibility: Visibility.Visible } k => _zu,
        _ => null
    };

    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || !IsOpen)
        {
            return;
        }

        // Escape with no modifier keys follows the close-button path, including CloseButtonClick
        // and the Closing veto. It works even when the close button is collapsed.
        if (e.Key == Key.Escape && e.Modifikatoren == 0)
        {
            e.Handled = true;
            Knopf(CloseButtonClick, ContentDialogResult.None);
            return;
        }

        // Enter nur mit Standardknopf und ohne Zeilenumbruchrecht des fokussierten Eingabefelds.
        if (e.Key == Key.Enter && e.Modifikatoren == 0 && Standardknopf() is { } knopf
            && e.Source is not TextBox { AcceptsReturn: true })
        {
            e.Handled = true;
            // The press is handed to the default button's own click path and does not call
            // Schliesse directly.
            knopf.KlickeDurchAutomation();
        }
    }

    private void Tab(KeyEventArgs e)
    {
        // Only Tab or Shift+Tab is cycled. Ctrl+Tab, Alt+Tab and similar combinations pass through
        // untouched.
        if (e.Handled || !IsOpen || e.Key != Key.Tab
            || (e.Modifikatoren & ~ModifierKeys.Shift) != 0)
        {
            return;
        }

        e.Handled = true;
        // The key is marked handled first, so focus can never leave the dialog through Tab.
        Kreise((e.Modifikatoren & ModifierKeys.Shift) != 0);
    }

    /// <summary>
    /// Adding anzahl-1 instead of subtracting 1 keeps the index from going negative. With 4
    /// elements, backwards from index 0 gives (0+3)%4=3, and forwards from index 3 gives (3+1)%4=0.
    /// When focus is outside the list (index -1), it goes to the first element, or to the last one
    /// when moving backwards.
    /// </summary>
    private void Kreise(bool rueckwaerts)
    {
        List<UIElement> liste = [];
        Sammle(this, liste, 0);
        if (liste.Count == 0)
        {
            return;
        }
        UIElement? aktuell = EingabeVerwaltung.Von(this)?.Fokus;
        int index = aktuell == null ? -1 : liste.IndexOf(aktuell);
        int anzahl = liste.Count;
        liste[index < 0 ? (rueckwaerts ? anzahl - 1 : 0) : (index + (rueckwaerts ? anzahl - 1 : 1)) % anzahl].Focus();
    }

    /// <summary>
    /// The walk is depth-first in visual child order. A hidden element cuts off its whole subtree.
    /// A disabled or non-focusable element is left out of the list, but its children are still
    /// visited. The walk stops at MaxBaumTiefe levels or at 10000 entries.
    /// </summary>
    private static void Sammle(Visual v, List<UIElement> liste, int tiefe)
    {
        if (tiefe > MaxBaumTiefe || liste.Count >= 10000 || v.Visibility != Visibility.Visible)
        {
            return;
        }
        if (v is UIElement u && u.Focusable && u.IsEnabled)
        {
            liste.Add(u);
        }
        for (int t = 0; t < v.VisualChildrenCount; t++)
        {
            Sammle(v.GetVisualChild(t), liste, tiefe + 1);
        }
    }

    private void Aktualisiere()
    {
        // Only a string Title becomes the automation name. Any other Title content gives an empty
        // name.
        Automation.Name = Title as string ?? "";
        Setze(_primaer, PrimaryButtonText, IsPrimaryButtonEnabled, ContentDialogButton.Primary);
        Setze(_sekundaer, SecondaryButtonText, IsSecondaryButtonEnabled, ContentDialogButton.Secondary);
        // The close button gets no enabled property of its own and is always enabled.
        Setze(_zu, CloseButtonText, true, ContentDialogButton.Close);
    }

    private void Setze(Button? knopf, string? text, bool aktiv, ContentDialogButton art)
    {
        if (knopf == null)
        {
            return;
        }
        knopf.Content = text;
        // Null or empty text collapses the button. Because the text properties default to "",
        // every button stays hidden until its text is set.
        knopf.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        knopf.IsEnabled = aktiv;
        knopf.IsDefault = DefaultButton == art;
    }

    /// <summary>
    /// Every text property defaults to the empty string and calls Aktualisiere when it changes,
    /// which updates all three buttons at once.
    /// </summary>
    private static WellavikProperty<string?> Text(string name) =>
        WellavikProperty.Register<ContentDialog, string?>(name,
            new PropertyMetadata<string?>("") { Geaendert = delegate(WellavikObject o, string? a, string? n) { ((ContentDialog)o).Aktualisiere(); } });

    /// <summary>
    /// Both enable switches default to true. Like the text properties, any change calls
    /// Aktualisiere.
    /// </summary>
    private static WellavikProperty<bool> Schalter(string name) =>
        WellavikProperty.Register<ContentDialog, bool>(name,
            new PropertyMetadata<bool>(true) { Geaendert = delegate(WellavikObject o, bool a, bool n) { ((ContentDialog)o).Aktualisiere(); } });

    /// <summary>Der modale Eintrag. Er trägt die Fläche mit dem Dialog.</summary>
    private sealed class Schicht : OverlayEintrag
    {
        private readonly Flaeche _flaeche;

        public Schicht(ContentDialog dialog, UIElement besitzer) : base(besitzer)
        {
            _flaeche = new Flaeche(dialog);
            Child = _flaeche;
        }

        public void Loese() => _flaeche.Loese();

        /// <summary>
        /// The entry sits at the window origin. Centring happens later, in Flaeche.ArrangeOverride.
        /// </summary>
        protected override Point Platziere(Size fenster, Size kind) => default;
        /// <summary>
        /// The entry reports no routing parent.
        /// </summary>
        internal override Visual? RoutenEltern => null;

        /// <summary>Schließanforderungen der Overlay-Ebene werden ignoriert.</summary>
        protected override void OnSchliessenVerlangt()
        {
        }

        /// <summary>
        /// The dimming surface is measured against the full available size, while the entry reports
        /// a zero desired size of its own.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            _flaeche.Measure(verfuegbar);
            return default;
        }
    }

    /// <summary>Abdunklung unter dem zentrierten Dialog; sie fängt alle Zeigereingaben.</summary>
    private sealed class Flaeche : FrameworkElement
    {
        private readonly ContentDialog _dialog;

        public Flaeche(ContentDialog dialog)
        {
            _dialog = dialog;
            // The dialog becomes the visual child of this surface. Loese undoes this on close.
            AddVisualChild(dialog);
        }

        public void Loese()
        {
            // The dialog is removed only if it is still this surface's child. Calling Loese twice,
            // or after the dialog has been reattached elsewhere, therefore has no effect.
            if (ReferenceEquals(_dialog.VisualParent, this))
            {
                RemoveVisualChild(_dialog);
            }
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            _dialog.Measure(verfuegbar);
            // The surface fills all finite available space, so the dimming covers the whole
            // window. For an unbounded dimension it falls back to the dialog's own size.
            return new Size(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : _dialog.DesiredSize.Width,
                double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : _dialog.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            Size kind = _dialog.DesiredSize;
            // The dialog is centred, and a dialog larger than the window is clipped. A 400x300
            // dialog in a 1000x800 window is placed at (300,250). A 1200-wide dialog in the same
            // window gets x 0 and width 1000.
            _dialog.Arrange(new Rect(Math.Max(0, (endgroesse.Width - kind.Width) / 2d),
                Math.Max(0, (endgroesse.Height - kind.Height) / 2d),
                Math.Min(kind.Width, endgroesse.Width), Math.Min(kind.Height, endgroesse.Height)));
            return endgroesse;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // When the theme has no dimming brush, the fallback is black with alpha 153 of 255,
            // which is about 60 percent opacity.
            Brush abdunklung = this.FindResource<Brush>(ThemeFarben.DialogAbdunklung) ?? new SolidColorBrush(Color.FromArgb(153, 0, 0, 0));
            dc.DrawRectangle(abdunklung, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        }

        /// <summary>
        /// Every point counts as a hit, so pointer input never reaches the window under the dialog.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => true;
    }
}

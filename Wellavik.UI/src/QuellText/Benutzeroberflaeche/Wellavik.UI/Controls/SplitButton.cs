using System.ComponentModel;
using System.Windows.Input;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

using Wellavik.UI.Markup;
namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Knopf, an dem die Aktion vom Blättern getrennt ist: links die Aktion, rechts ein Pfeil zu
/// den weiteren Optionen.
/// </summary>
[DefaultEvent(nameof(Click))]
[AblageVorgabe("Content=\"Teilknopf\"")]
public class SplitButton : ContentControl
{
    /// <summary>Wird geklickt, nachdem das ausführbare Element geklickt worden ist.</summary>
    public new static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        EventManager.Register<RoutedEventArgs>(nameof(Click), RoutingStrategy.Bubble, typeof(SplitButton));

    /// <summary>Der angekoppelte Teil. Ein fremdes Element wird dabei zum Kind des Teilknopfes.</summary>
    public static readonly WellavikProperty<UIElement?> FlyoutProperty = WellavikProperty.Register<SplitButton, UIElement?>(
        nameof(Flyout), new PropertyMetadata<UIElement?>(null)
        {
            Begrenzung = static (o, w) => Klappteil.PruefeBesitz((Control)o, w),
            Geaendert = static (o, alt, neu) => ((SplitButton)o)._klappe.FlyoutGewechselt(alt, neu),
        });

    /// <summary>Der Befehl des Teilknopfes. Der Umstellungsteil hat keinen eigenen.</summary>
    public static readonly WellavikProperty<ICommand?> CommandProperty =
        WellavikProperty.Register<SplitButton, ICommand?>(nameof(Command), new PropertyMetadata<ICommand?>(null)
        {
            Geaendert = static (o, _, _) => ((SplitButton)o).BefehlNachfuehren(),
        });

    /// <summary>Der Befehlsparameter des Teilknopfes. Der Umstellungsteil hat keinen eigenen.</summary>
    public static readonly WellavikProperty<object?> CommandParameterProperty =
        WellavikProperty.Register<SplitButton, object?>(nameof(CommandParameter), new PropertyMetadata<object?>(null)
        {
            Geaendert = static (o, _, _) => ((SplitButton)o).BefehlNachfuehren(),
        });

    /// <summary>
    /// The key stays private, so only the class can set IsFlyoutOpen.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IsFlyoutOpenKey = WellavikProperty.RegisterReadOnly<SplitButton, bool>(nameof(IsFlyoutOpen));

    /// <summary>Gibt an, ob der angekoppelte Teil gerade sichtbar ist.</summary>
    public static readonly WellavikProperty<bool> IsFlyoutOpenProperty = IsFlyoutOpenKey.Property;

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SplitButton>(static (_, k) => Baue(k));

    private readonly Klappteil _klappe;
    private Button? _haupt;
    private Button? _klapp;
    private bool _leertaste;

    /// <summary>Legt die Ereignisbehandler an, die unabhängig von einer Vorlage gelten.</summary>
    static SplitButton()
    {
        // Ein fester Behandler auf der Klasse: die Tasten bedienen den Teilknopf unabhängig von
        // der Vorlage.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(SplitButton), KeyDownEvent, static (s, e) => ((SplitButton)s).TasteRunter(e));
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(SplitButton), KeyUpEvent, static (s, e) => ((SplitButton)s).TasteHoch(e));

        // Verliert der Teilknopf den Fokus, verfällt eine begonnene Leertaste.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(SplitButton), LostFocusEvent, static (s, e) =>
        {
            // Only the loss of focus by the split button itself cancels the space press, not a
            // LostFocus bubbling up from inside.
            if (s == e.Source)
            {
                ((SplitButton)s)._leertaste = false;
            }
        });
    }

    /// <summary>Legt einen Teilknopf ohne Teil an.</summary>
    public SplitButton()
    {
        // The Klappteil reports each change through this callback, which mirrors its state into
        // the read-only property.
        _klappe = new(this, () => SetValue(IsFlyoutOpenKey, _klappe.IstOffen));
        // The split button takes the focus itself; Haenge makes both parts unfocusable.
        Focusable = true;
        Automation.Rolle = AutomationRolle.Teilknopf;
        Automation.Aktionen = AutomationAktionen.Ausloesen;
    }

    /// <summary>Der Teil, der beim Klick auf den Pfeil angekoppelt wird.</summary>
    public UIElement? Flyout { get => GetValue(FlyoutProperty); set => SetValue(FlyoutProperty, value); }

    /// <summary>Der Befehl des Teilknopfes. Der Umstellungsteil hat keinen eigenen.</summary>
    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    /// <summary>Der Befehlsparameter des Teilknopfes. Der Umstellungsteil hat keinen eigenen.</summary>
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

    /// <summary>Gibt an, ob der angekoppelte Teil gerade sichtbar ist.</summary>
    public bool IsFlyoutOpen => GetValue(IsFlyoutOpenProperty);

    /// <summary>Der ausführbare Teil.</summary>
    public Button? Hauptteil => _haupt;

    /// <summary>Der Umstellungsteil.</summary>
    public Button? Klappknopf => _klapp;

    /// <summary>Tritt ein, nachdem das ausführbare Element geklickt worden ist.</summary>
    public new event RoutedEventHandler<RoutedEventArgs>? Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    /// <summary>Die Vorlage des Teilknopfes.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Legt das UI-Automation-Gegenstück für den Teilknopf an.</summary>
    protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Automation.Peers.SplitButtonAutomationPeer(this);

    /// <summary>
    /// Baut die Struktur des Teilknopfes: Hauptteil, Trennlinie und Umstellungsteil nebeneinander.
    /// </summary>
    public static Grid Baue(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);

        // Der Inhalt des Teilknopfes ist die Aktion. Darum trägt der Hauptteil ihn; der
        // Umstellungsteil bleibt Anhängsel mit festem Inhalt.
        Button haupt = k.Teil<Button>("PART_PrimaryButton", new());
        // Content and padding come from the split button, so setting them on the part has no
        // lasting effect.
        k.Binde(haupt, ContentProperty, ContentProperty);
        k.Binde(haupt, PaddingProperty, PaddingProperty);

        // Eine feste graue Trennlinie zwischen den beiden Teilen.
        Border trenner = new()
        {
            Width = 1,
            Background = new SolidColorBrush(Color.FromRgb(0xa0, 0xa0, 0xa0)),
        };

        // Der Umstellungsteil ist ein gewöhnlicher Knopf mit dem Blättersymbol.
        Button klapp = k.Teil<Button>("PART_SecondaryButton", new()
        {
            Content = new PathIcon { Data = Symbole.ChevronUnten, Width = 12, Height = 12 },
            Padding = new(6, 0, 6, 0),
        });

        Grid wurzel = new()
        {
            ColumnDefinitions =
            {
                new() { Width = GridLength.Star(1) },
                new() { Width = GridLength.Auto },
                new() { Width = GridLength.Auto },
            },
        };
        // The main part keeps column 0, the star column; only the divider and the arrow take their
        // own width.
        Grid.SetColumn(trenner, 1);
        Grid.SetColumn(klapp, 2);

        wurzel.Children.Add(haupt);
        wurzel.Children.Add(trenner);
        wurzel.Children.Add(klapp);
        return wurzel;
    }

    /// <summary>Übernimmt die Teile der neuen Vorlage.</summary>
    protected override void OnApplyTemplate()
    {
        // Ein offener angekoppelter Teil wird vor dem Vorlagenwechsel geschlossen.
        if (_klappe.IstOffen)
        {
            // The flyout is closed while the old parts are still attached.
            _klappe.Schliesse(true);
        }

        // The old parts are detached before the base class swaps the template. Loese also clears
        // their command, so a discarded part no longer runs it.
        Loese(_haupt, HauptGeklickt);
        Loese(_klapp, KlappGeklickt);

        base.OnApplyTemplate();

        _haupt = GetTemplateChild<Button>("PART_PrimaryButton");
        _klapp = GetTemplateChild<Button>("PART_SecondaryButton");

        Haenge(_haupt, HauptGeklickt);
        Haenge(_klapp, KlappGeklickt);

        // Der Umstellungsteil kennt keinen nutzbaren Inhalt; sein Name kommt aus dem Sprachsatz.
        if (_klapp is not null)
        {
            _klapp.Automation.Name = Standardtexte.Text(Standardtext.WeitereOptionen);
            // The OR keeps any state flags the part already carries.
            _klapp.Automation.Zustand |= AutomationZustand.HatPopup;
        }

        // The new main part receives the current Command and CommandParameter.
        BefehlNachfuehren();
    }

    /// <summary>
    /// Hängt einen Teil an den Teilknopf; der Fokus springt nie in einen der beiden Knöpfe.
    /// </summary>
    private static void Haenge(Button? teil, RoutedEventHandler<RoutedEventArgs> handler)
    {
        if (teil is null)
        {
            return;
        }

        // The focus stays on the split button, so its class handlers see the keys with itself as
        // source.
        teil.Focusable = false;
        teil.IsTabStop = false;
        teil.Click += handler;
    }

    /// <summary>Löst einen Teil vom Teilknopf; Befehlsdaten eines Teiles gelten im Teilknopf nie.</summary>
    private static void Loese(Button? teil, RoutedEventHandler<RoutedEventArgs> handler)
    {
        if (teil is null)
        {
            return;
        }

        teil.Click -= handler;
        teil.ClearValue(ButtonBase.CommandProperty);
        teil.ClearValue(ButtonBase.CommandParameterProperty);
    }

    /// <summary>Reicht den Befehlsausführer des Teilknopfes in den ausführbaren Teil.</summary>
    private void BefehlNachfuehren()
    {
        if (_haupt is null)
        {
            return;
        }

        // The parameter is set before the command, so the command is assigned with the current
        // parameter already in place.
        _haupt.CommandParameter = CommandParameter;
        _haupt.Command = Command;
    }

    private void HauptGeklickt(object? sender, RoutedEventArgs e)
    {
        // The part's click is marked handled; the split button raises its own ClickEvent instead.
        e.Handled = true;

        // Nur ein Klick des aktuellen Hauptteiles löst die Aktion aus.
        if (ReferenceEquals(sender, _haupt))
        {
            // A handler left on an earlier main part does nothing.
            OnClick();
        }
    }

    private void KlappGeklickt(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (ReferenceEquals(sender, _klapp))
        {
            OeffneKlappe();
        }
    }

    /// <summary>Löst das Click-Ereignis des Teilknopfes aus.</summary>
    protected virtual void OnClick() => RaiseEvent(new RoutedEventArgs(ClickEvent));

    internal void LoeseHauptteilAus()
    {
        // When disabled, neither keys nor automation trigger anything.
        if (!IsEnabled)
        {
            return;
        }

        // Mit Hauptteil läuft der Klick über ihn; ohne ihn wird das Ereignis unmittelbar ausgelöst.
        if (_haupt is not null)
        {
            // The click goes through the main part, so its command runs as well as Click.
            _haupt.KlickeDurchAutomation();
            return;
        }

        OnClick();
    }

    /// <summary>Blendet den angekoppelten Teil vom Umstellungsteil her ein.</summary>
    public void OeffneKlappe() => _klappe.Oeffne(Flyout);

    /// <summary>Blendet den angekoppelten Teil wieder aus.</summary>
    public void SchliesseKlappe() => _klappe.Schliesse(true);

    private void TasteRunter(KeyEventArgs e)
    {
        // Only keys addressed to the split button itself count. Keys bubbling up from the flyout
        // are ignored.
        if (e.Handled || !ReferenceEquals(e.Source, this))
        {
            return;
        }

        // Alt+Nach-unten und F4 öffnen den angekoppelten Teil.
        if ((e.Key == Key.Down && e.Modifikatoren == ModifierKeys.Alt) || (e.Key == Key.F4 && e.Modifikatoren == ModifierKeys.None))
        {
            e.Handled = true;
            OeffneKlappe();
        }
        else if (e.Modifikatoren != ModifierKeys.None)
        {
            // Mit Umschalttasten lösen Enter und Leertaste nichts aus.
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            LoeseHauptteilAus();
        }
        else if (e.Key == Key.Space)
        {
            e.Handled = true;
            // Auto-repeat from a held space does not re-arm, so the release triggers only once.
            if (!e.Wiederholung)
            {
                _leertaste = true;
            }
        }
    }

    private void TasteHoch(KeyEventArgs e)
    {
        // A release without a matching press, for example after focus arrived with space held,
        // does nothing.
        if (e.Key != Key.Space || !_leertaste)
        {
            return;
        }

        e.Handled = true;
        _leertaste = false;
        // Space triggers on release, Enter on press.
        LoeseHauptteilAus();
    }
}

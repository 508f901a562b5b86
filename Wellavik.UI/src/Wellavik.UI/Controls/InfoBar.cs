/*
 * Shows a message bar whose open state lives in IsOpen. The template's close button goes through
 * Schliesse, which records the reason in _grund only while it sets IsOpen to false. The IsOpen
 * change callback reads that reason, or Programmatic when none is recorded, and raises Closing. It
 * then either sets IsOpen back to true on cancel, or collapses the bar and raises Closed. Opening
 * only makes the bar visible again and raises no event.
 */
using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Mitteilungsleiste im Inhalt: Titel und Text mit einem Kennstreifen nach <see cref="Severity"/>, rechts der
/// Schließknopf, solange <see cref="IsClosable"/> gilt. Geschlossen (<see cref="IsOpen"/> falsch) nimmt sie keinen Platz
/// ein. Jedes Schließen meldet zuerst <see cref="Closing"/>, das es aufhalten kann, dann <see cref="Closed"/>.
/// </summary>
public class InfoBar : Control
{
    /// <summary>
    /// Default true, so a new bar is shown. Every change, from code or from the close button, runs
    /// OffenGeaendert.
    /// </summary>
    public static readonly WellavikProperty<bool> IsOpenProperty =
        WellavikProperty.Register<InfoBar, bool>(nameof(IsOpen), new PropertyMetadata<bool>(true)
        {
            Geaendert = static (o, _, offen) => ((InfoBar)o).OffenGeaendert(offen)
        });

    public static readonly WellavikProperty<string> TitleProperty =
        WellavikProperty.Register<InfoBar, string>(nameof(Title), new PropertyMetadata<string>(""));

    public static readonly WellavikProperty<string> MessageProperty =
        WellavikProperty.Register<InfoBar, string>(nameof(Message), new PropertyMetadata<string>(""));

    /// <summary>
    /// Validation rejects any value ordered after Error in the enum.
    /// </summary>
    public static readonly WellavikProperty<InfoBarSeverity> SeverityProperty =
        WellavikProperty.Register<InfoBar, InfoBarSeverity>(nameof(Severity),
            new PropertyMetadata<InfoBarSeverity>(InfoBarSeverity.Informational) { Validierung = static s => s <= InfoBarSeverity.Error });

    public static readonly WellavikProperty<bool> IsClosableProperty =
        WellavikProperty.Register<InfoBar, bool>(nameof(IsClosable), new PropertyMetadata<bool>(true));

    /// <summary>Kennstreifen, Titel und Text untereinander, rechts oben der Schließknopf.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<InfoBar>((leiste, k) =>
    {
        // Registered as a named template part. Its click is the only shown path that closes with
        // the CloseButton reason.
        var schliess = k.Teil("PART_Schliessknopf", new Schliessknopf { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) });
        schliess.Click += (_, _) => leiste.Schliesse(InfoBarCloseReason.CloseButton);
        // Collapsed rather than hidden when IsClosable is false, so the button leaves no gap at
        // the right edge.
        k.Binde(schliess, VisibilityProperty, c => ((InfoBar)c).IsClosable ? Visibility.Visible : Visibility.Collapsed, null, IsClosableProperty);
        DockPanel.SetDock(schliess, Dock.Right);
        var streifen = new Border { Width = 3, Margin = new Thickness(0, 0, 12, 0) };
        // The stripe colour follows Severity; Informational, the default, falls to the accent key.
        k.Binde(streifen, Border.BackgroundProperty, c => c.FindResource<Brush>(((InfoBar)c).Severity switch
        {
            InfoBarSeverity.Success => ThemeFarben.Erfolg,
            InfoBarSeverity.Warning => ThemeFarben.Warnung,
            InfoBarSeverity.Error => ThemeFarben.Kritisch,
            _ => ThemeFarben.Akzent,
        }), null, SeverityProperty);
        DockPanel.SetDock(streifen, Dock.Left);
        var titel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        titel.SetValue(TextElement.FontWeightProperty, 600);
        k.Binde(titel, TextBlock.TextProperty, TitleProperty);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        k.Binde(text, TextBlock.TextProperty, MessageProperty);
        // The stripe and close button are docked left and right, and the stack with title above
        // text is added last, after both docked parts.
        var flaeche = new Border { Padding = new Thickness(12), BorderThickness = new Thickness(1), Child = new DockPanel { Children = { streifen, schliess, new StackPanel { Spacing = 4, Children = { titel, text } } } } };
        // Background and border brush come from the control's own properties, so they are set on
        // the InfoBar, not inside the template.
        k.Binde(flaeche, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(flaeche, Border.BorderBrushProperty, BorderBrushProperty);
        return flaeche;
    });

    /// <summary>
    /// Reason of a close in progress. It is non-null only while Schliesse sets IsOpen, so any other
    /// way of setting IsOpen to false reports Programmatic.
    /// </summary>
    private InfoBarCloseReason? _grund;

    public InfoBar()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
    }

    /// <summary>Ob die Leiste gezeigt wird; falsch setzen schließt sie mit <see cref="InfoBarCloseReason.Programmatic"/>.</summary>
    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public InfoBarSeverity Severity { get => GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }

    /// <summary>Ob der Schließknopf gezeigt wird.</summary>
    public bool IsClosable { get => GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }

    /// <summary>Vor dem Schließen; <see cref="InfoBarClosingEventArgs.Cancel"/> hält die Leiste offen.</summary>
    public event EventHandler<InfoBarClosingEventArgs>? Closing;

    /// <summary>Nach dem Schließen.</summary>
    public event EventHandler<InfoBarClosedEventArgs>? Closed;

    protected override ControlTemplate StandardVorlage => Standard;

    private void Schliesse(InfoBarCloseReason grund)
    {
        _grund = grund;
        // The finally clears the reason even if a Closing or Closed handler throws, so a later
        // IsOpen = false is not reported as a button close.
        try { IsOpen = false; }
        finally { _grund = null; }
    }

    /// <summary>
    /// Receives the new IsOpen value, so a cancelled close has to set the property back.
    /// </summary>
    private void OffenGeaendert(bool offen)
    {
        if (offen)
        {
            // Reopening only restores visibility; no event is raised.
            Visibility = Visibility.Visible;
            return;
        }
        var grund = _grund ?? InfoBarCloseReason.Programmatic;
        var frage = new InfoBarClosingEventArgs(grund);
        // Handlers run while the bar is still visible and may set Cancel.
        Closing?.Invoke(this, frage);
        if (frage.Cancel)
        {
            // Setting IsOpen back runs this method again with true, which keeps the bar visible.
            // Closed is not raised for a cancelled close.
            IsOpen = true;
            return;
        }
        // The bar is collapsed out of the layout before Closed fires.
        Visibility = Visibility.Collapsed;
        Closed?.Invoke(this, new InfoBarClosedEventArgs(grund));
    }
}

/// <summary>
/// Daten des Schliessversuchs einer Mitteilungsleiste; <see cref="Cancel"/> haelt ihn auf.
/// </summary>
public sealed class InfoBarClosingEventArgs : EventArgs {
    public InfoBarClosingEventArgs(InfoBarCloseReason reason) {
        Reason = reason;
    }

    public InfoBarCloseReason Reason { get; }

    /// <summary>
    /// Starts false. All Closing handlers share this object, so a later handler can undo an earlier
    /// handler's Cancel.
    /// </summary>
    public bool Cancel { get; set; }
}

/// <summary>
/// Daten der geschlossenen Mitteilungsleiste.
/// </summary>
public sealed class InfoBarClosedEventArgs : EventArgs {
    public InfoBarClosedEventArgs(InfoBarCloseReason reason) {
        Reason = reason;
    }

    public InfoBarCloseReason Reason { get; }
}

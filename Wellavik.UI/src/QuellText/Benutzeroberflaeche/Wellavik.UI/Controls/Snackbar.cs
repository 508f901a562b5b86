using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Kurzmeldung der <see cref="Benachrichtigungen"/>: ein Text und, wenn <see cref="ActionText"/> gesetzt ist, ein
/// Aktionsknopf, dessen Klick <see cref="AktionGeklickt"/> ruft. Solange der Zeiger über ihr steht, hält
/// <see cref="ZeigerWechsel"/> die Anzeigezeit an.
/// </summary>
public class Snackbar : Control
{
    public static readonly WellavikProperty<string> MessageProperty =
        WellavikProperty.Register<Snackbar, string>(nameof(Message), new PropertyMetadata<string>(""));

    public static readonly WellavikProperty<string> ActionTextProperty =
        WellavikProperty.Register<Snackbar, string>(nameof(ActionText), new PropertyMetadata<string>(""));

    static Snackbar()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Snackbar), PointerEnteredEvent, static (s, _) => ((Snackbar)s).ZeigerWechsel?.Invoke(true));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Snackbar), PointerExitedEvent, static (s, _) => ((Snackbar)s).ZeigerWechsel?.Invoke(false));
    }

    public string Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    /// <summary>Die Beschriftung des Aktionsknopfs; leer blendet ihn aus.</summary>
    public string ActionText { get => GetValue(ActionTextProperty); set => SetValue(ActionTextProperty, value); }

    /// <summary>Was der Aktionsknopf der Vorlage auslöst.</summary>
    public Action? AktionGeklickt { get; set; }

    /// <summary>Der Zeiger kommt (<c>true</c>) oder geht (<c>false</c>).</summary>
    public Action<bool>? ZeigerWechsel { get; set; }
}

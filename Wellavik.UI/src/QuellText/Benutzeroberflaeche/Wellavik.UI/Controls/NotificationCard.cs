using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Karte einer gezeigten <see cref="Benachrichtigung"/>: Titel, Text und Art. Ein Klick auf die Karte meldet
/// <see cref="Click"/>, der Schließknopf ihrer Vorlage ruft <see cref="SchliessenVerlangt"/>, und solange der Zeiger
/// über ihr steht, hält <see cref="ZeigerWechsel"/> die Anzeigezeit an.
/// </summary>
public class NotificationCard : Control
{
    public static readonly WellavikProperty<string> TitleProperty =
        WellavikProperty.Register<NotificationCard, string>(nameof(Title), new PropertyMetadata<string>(""));

    public static readonly WellavikProperty<string> MessageProperty =
        WellavikProperty.Register<NotificationCard, string>(nameof(Message), new PropertyMetadata<string>(""));

    public static readonly WellavikProperty<NotificationType> NotificationTypeProperty =
        WellavikProperty.Register<NotificationCard, NotificationType>(nameof(NotificationType),
            new PropertyMetadata<NotificationType>(NotificationType.Information) { Validierung = static a => a <= NotificationType.Error });

    private uint? _zeiger;

    static NotificationCard()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(NotificationCard), PointerPressedEvent, static (s, e) => ((NotificationCard)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(NotificationCard), PointerReleasedEvent, static (s, e) => ((NotificationCard)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(NotificationCard), PointerEnteredEvent, static (s, _) => ((NotificationCard)s).ZeigerWechsel?.Invoke(true));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(NotificationCard), PointerExitedEvent, static (s, _) => ((NotificationCard)s).ZeigerWechsel?.Invoke(false));
    }

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public NotificationType NotificationType { get => GetValue(NotificationTypeProperty); set => SetValue(NotificationTypeProperty, value); }

    /// <summary>Gedrückt und innerhalb der Karte losgelassen (linke Taste).</summary>
    public event EventHandler? Click;

    /// <summary>Was der Schließknopf der Vorlage auslöst.</summary>
    public Action? SchliessenVerlangt { get; set; }

    /// <summary>Der Zeiger kommt (<c>true</c>) oder geht (<c>false</c>).</summary>
    public Action<bool>? ZeigerWechsel { get; set; }

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null || !CapturePointer(e.ZeigerId)) return;
        e.Handled = true;
        _zeiger = e.ZeigerId;
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links) return;
        e.Handled = true;
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        if (new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(e.PositionIn(this)))
            Click?.Invoke(this, EventArgs.Empty);
    }
}

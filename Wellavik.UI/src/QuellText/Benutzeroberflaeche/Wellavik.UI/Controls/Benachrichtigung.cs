using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Anschrift einer Benachrichtigung: eine knappe Überschrift, begleitender Text und die Anschaulichkeit.
/// Die Anschrift wird nicht laufend umgeschrieben; für einen Hinweis, der sich fortlaufend ändert,
/// ist die Benachrichtigung das falsche Mittel.
/// </summary>
/// <remarks>
/// Die leere Anschrift ist zulässig; eine fehlende gilt als leer. Ein Artwert außerhalb der vier Klassen
/// wird verweigert; die Karte malt ihren Sinn mit Farbe, Symbol und Wort, ein echter Artwert ist
/// darum immer malbar.
/// </remarks>
/// <param name="titel">Die Überschrift; die leere Anschrift lässt sie weg.</param>
/// <param name="text">Der begleitende Text; weggelassen bleibt nur die Überschrift.</param>
/// <param name="art">Die Anschaulichkeit; Vorgabe Hinweis.</param>
public sealed class Benachrichtigung(string titel, string? text = null, NotificationType art = NotificationType.Information)
{
    /// <summary>Die Überschrift; die leere Anschrift lässt sie weg.</summary>
    public string Titel { get; } = titel ?? "";

    /// <summary>Der begleitende Text; gar kein Text bleibt erlaubt.</summary>
    public string Text { get; } = text ?? "";

    /// <summary>Die Anschaulichkeit; die Karte malt sie mit Farbe, Symbol und Wort.</summary>
    public NotificationType Art { get; } = art is NotificationType.Information or NotificationType.Success
                      or NotificationType.Warning or NotificationType.Error
                          ? art
                          : throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte Art.");

    /// <summary>Die vorgegebene Anzeigespanne.</summary>
    public static readonly TimeSpan StandardDauer = TimeSpan.FromSeconds(5);

    /// <summary>Die längste Anzeigespanne.</summary>
    public static readonly TimeSpan MaxDauer = TimeSpan.FromMilliseconds(int.MaxValue);

    /// <summary>
    /// Zeige reads Dauer once, when the card opens. Changing Dauer later does not affect a card
    /// that is already shown.
    /// </summary>
    private TimeSpan _dauer = StandardDauer;

    /// <summary>Die Spanne bis zum Abbau.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Die Anzeigespanne liegt nicht zwischen null und <see cref="MaxDauer"/>.
    /// </exception>
    public TimeSpan Dauer
    {
        get => _dauer;
        set
        {
            // Zero is allowed. Lauf starts no timer for it, so the card stays until it is closed.
            // A value under one millisecond, such as 0.4 ms, is cut to 0 and behaves the same way.
            if (value < TimeSpan.Zero || value > MaxDauer)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Die Dauer liegt zwischen null und MaxDauer.");
            }

            _dauer = value;
        }
    }

    /// <summary>Der Auftrag bei einem Klick auf die Karte.</summary>
    public Action? Aktion { get; set; }

    /// <summary>
    /// Die Karte der offenen Benachrichtigung, oder null solange die Benachrichtigung nicht gezeigt wird.
    /// </summary>
    public NotificationCard? Karte { get; internal set; }

    /// <summary>Wird gemeldet, nachdem die Benachrichtigung geschlossen ist.</summary>
    public event EventHandler? Geschlossen;

    /// <summary>
    /// The service raises this only after it has removed the notification from Offene and cleared
    /// Karte. A handler therefore sees the notification as closed and may show it again.
    /// </summary>
    internal void MeldeGeschlossen() => Geschlossen?.Invoke(this, EventArgs.Empty);
}

using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten zu <see cref="RatingBar.RatingChanged"/>: alter und neuer Wert sowie ob der
/// Wert von Hand kam oder im Quelltext gesetzt wurde. Eine gemerkte Instanz wird bei
/// jedem Aufruf von neuem vollgeschrieben.
/// </summary>
public sealed class RatingChangedEventArgs : EventArgs
{
    /// <summary>Der Wert vor der Aenderung.</summary>
    public double OldRating { get; internal set; }

    /// <summary>Der Wert danach.</summary>
    public double NewRating { get; internal set; }

    /// <summary>Ob der neue Wert vom Benutzer kommt.</summary>
    public bool FromUser { get; internal set; }
}

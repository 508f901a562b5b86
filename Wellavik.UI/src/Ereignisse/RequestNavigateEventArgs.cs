using Wellavik.UI.Ereignisse;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ereignisdaten für <c>RequestNavigate</c>.
/// </summary>
/// <param name="routedEvent">Das geroutete Ereignis.</param>
/// <param name="uri">Ziel des angeforderten Sprungs.</param>
public sealed class RequestNavigateEventArgs(RoutedEvent routedEvent, Uri uri) : RoutedEventArgs(routedEvent)
{
    /// <summary>Ziel des angeforderten Sprungs.</summary>
    public Uri Uri { get; } = uri ?? throw new ArgumentNullException(nameof(uri));
}

/*
 * Wraps a delegate that turns data into an element. A null delegate is rejected at construction,
 * and a null result from Baue throws, so callers always receive an element.
 */
namespace Wellavik.UI.Controls;

/// <summary>Baut aus beliebigen Daten das Element, das sie darstellt.</summary>
public sealed class DataTemplate
{
    private readonly Func<object?, UIElement?> _baue;

    public DataTemplate(Func<object?, UIElement?> baue)
    {
        _baue = baue ?? throw new ArgumentNullException(nameof(baue));
    }

    internal UIElement Baue(object? daten) =>
        _baue(daten) ?? throw new InvalidOperationException("Die Datenvorlage hat kein Element geliefert.");
}

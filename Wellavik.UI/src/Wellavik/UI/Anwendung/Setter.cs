/*
 * Untyped base for style setters: the constructor rejects a null or read-only property, and the
 * typed subclass supplies the per-property style value and either a fixed value or a resource key.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Wellavik.UI;

public abstract class Setter
{
    /// <summary>
    /// Being private protected, only subclasses in this assembly can call this constructor.
    /// </summary>
    private protected Setter(WellavikProperty eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        if (eigenschaft.IsReadOnly)
            throw new ArgumentException(
                $"{eigenschaft} ist nur lesbar und kann nicht von einem Style gesetzt werden.",
                nameof(eigenschaft));
        Property = eigenschaft;
    }
    public WellavikProperty Property { get; }

    internal abstract Stilwert NeuerStilwert();
    internal abstract object? WertAlsObjekt { get; }
    internal abstract object? RessourceAlsObjekt { get; }
}

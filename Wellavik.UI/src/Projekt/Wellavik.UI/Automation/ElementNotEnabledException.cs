namespace Wellavik.UI.Automation;

/// <summary>Eine Aktion für ein nicht aktives Element wurde angefordert.</summary>
public class ElementNotEnabledException : InvalidOperationException
{
    /// <inheritdoc />
    public ElementNotEnabledException() : base("Das Element ist nicht aktiv.")
    {
    }

    /// <inheritdoc />
    public ElementNotEnabledException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public ElementNotEnabledException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>Prüft eine Bedienung: was nicht zugänglich ist, nimmt niemand entgegen,
    /// ob aus der Oberfläche oder von einer Hilfstechnik.</summary>
    /// <returns>Das geprüfte, aktive Element.</returns>
    public static UIElement WennInaktiv(UIElement element, string aktion)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (!element.IsEnabled)
            throw new ElementNotEnabledException(aktion + " ist nicht möglich: Das Element ist nicht aktiv.");
        return element;
    }
}

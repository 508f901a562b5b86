using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>Eine Seite eines festen Seitenfolgedokuments.</summary>
/// <remarks>
/// Die eigentliche Seite wird aus der Seitendefinition aufgebaut, sobald
/// diese gebraucht wird; der Inhalt hält nur die Fabrik fest.
/// </remarks>
public sealed class PageContent
{
    /// <summary>
    /// No page is cached; every call builds a new one through this factory.
    /// </summary>
    private readonly Func<FixedPage> _fabrik;

    /// <summary>Legt den Inhalt über die Fabrik seiner Seite fest.</summary>
    public PageContent(Func<FixedPage> fabrik)
    {
        ArgumentNullException.ThrowIfNull(fabrik);
        _fabrik = fabrik;
    }

    /// <summary>Die Seite. Die Fabrik baut bei jedem Aufruf eine neue.</summary>
    /// <exception cref="InvalidOperationException">Die Fabrik liefert nichts oder dieselbe Seite wie zuvor.</exception>
    public FixedPage GetPageRoot()
    {
        var seite = _fabrik() ?? throw new InvalidOperationException("Die Fabrik der Seite lieferte nichts.");
        // A page that already has a visual parent is still attached elsewhere, so a reused page is
        // rejected instead of being handed out again.
        if (seite.VisualParent is not null)
            throw new InvalidOperationException("Die Fabrik der Seite muss jedes Mal eine neue Seite liefern.");
        return seite;
    }
}

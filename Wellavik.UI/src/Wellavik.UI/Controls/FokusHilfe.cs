namespace Wellavik.UI.Controls;

/// <summary>Sucht im visuellen Baum das erste sichtbare, fokussierbare und aktive Element.</summary>
public static class FokusHilfe
{
    /// <summary>Höchstzahl der Elemente, die eine Suche besucht.</summary>
    public const int MaxSuche = 10000;

    internal static UIElement? ErsterFokussierbarer(Visual wurzel)
    {
        int rest = MaxSuche;
        return Suche(wurzel, ref rest);
    }

    private static UIElement? Suche(Visual visual, ref int rest)
    {
        // The budget is shared across the whole recursion, so at most MaxSuche elements are
        // visited. A hidden element's subtree is skipped entirely.
        if (rest-- <= 0 || visual.Visibility != Visibility.Visible) return null;
        // Depth-first search where an element is returned before its children.
        if (visual is UIElement element && element.Focusable && element.IsEnabled) return element;
        for (int i = 0; i < visual.VisualChildrenCount; i++)
            if (Suche(visual.GetVisualChild(i), ref rest) is { } gefunden) return gefunden;
        return null;
    }
}

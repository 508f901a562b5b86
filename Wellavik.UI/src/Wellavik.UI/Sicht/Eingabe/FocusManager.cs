namespace Wellavik.UI.Eingabe;

/// <summary>
/// Steuert Fokusbereiche und den angehefteten Fokus-Binder.
/// </summary>
public static class FocusManager
{
    public static readonly WellavikProperty<bool> IsFocusScopeProperty =
        WellavikProperty.RegisterAttached<UIElement, bool>("IsFocusScope", null);

    public static readonly WellavikProperty<UIElement?> FocusedElementProperty =
        WellavikProperty.RegisterAttached<UIElement, UIElement?>("FocusedElement", null);

    public static bool GetIsFocusScope(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(IsFocusScopeProperty);
    }

    public static void SetIsFocusScope(UIElement element, bool wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsFocusScopeProperty, wert);
    }

    public static UIElement? GetFocusedElement(UIElement bereich)
    {
        ArgumentNullException.ThrowIfNull(bereich);
        return bereich.GetValue(FocusedElementProperty);
    }

    /// <summary>
    /// Nächster Eltern mit IsFocusScope; ohne solchen: der oberste Eltern.
    /// </summary>
    public static UIElement GetFocusScope(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var wurzel = element;
        var schutz = 0;

        for (Visual? eltern = element.RoutenEltern; eltern is not null && schutz < WellavikObject.MaxBaumTiefe; eltern = eltern.RoutenEltern, schutz++)
        {
            if (eltern is not UIElement elterElement)
                continue;

            if (elterElement.GetValue(IsFocusScopeProperty))
                return elterElement;

            wurzel = elterElement;
        }

        return wurzel;
    }

    /// <summary>
    /// Gibt den gemerkten Fokus eines Bereichs wieder frei. Ohne
    /// Merkbefund: false, der Aufrufer nimmt Tab-Folge oder Zeiger.
    /// </summary>
    public static bool FokusZurueck(UIElement bereich)
    {
        ArgumentNullException.ThrowIfNull(bereich);

        var gemerkt = GetFocusScope(bereich).GetValue(FocusedElementProperty);
        if (gemerkt is null || ReferenceEquals(gemerkt, bereich))
            return false;

        return gemerkt.Focus();
    }

    /// <summary>
    /// Merkt das fokussierte Element im zugehörigen Fokusbereich.
    /// </summary>
    internal static void Merke(UIElement fokus)
    {
        if (fokus.GetValue(IsFocusScopeProperty))
            return;

        GetFocusScope(fokus).SetValue(FocusedElementProperty, fokus);
    }

    /// <summary>
    /// Löscht alle gemerkten Fokuspunkte unterhalb von <paramref name="entfernt"/>
    /// ab dem Verweis <paramref name="eltern"/> aufwärts. Ohne diesen Weg würde
    /// <see cref="FocusedElementProperty"/> einen toten Eintrag mit sich
    /// herumtragen.
    /// </summary>
    internal static void Vergiss(Visual entfernt, Visual eltern)
    {
        var schutz = 0;
        for (Visual? zeiger = eltern; zeiger is not null && schutz < WellavikObject.MaxBaumTiefe; zeiger = zeiger.RoutenEltern, schutz++)
        {
            if (zeiger is not UIElement elterElement)
                continue;

            var gemerkt = elterElement.GetValue(FocusedElementProperty);
            if (gemerkt is not null && LiegtUnter(gemerkt, entfernt))
                elterElement.SetValue(FocusedElementProperty, null);
        }
    }

    private static bool LiegtUnter(Visual element, Visual teil)
    {
        var schutz = 0;
        for (Visual? zeiger = element; zeiger is not null && schutz < WellavikObject.MaxBaumTiefe; zeiger = zeiger.RoutenEltern, schutz++)
        {
            if (ReferenceEquals(zeiger, teil))
                return true;
        }

        return false;
    }
}

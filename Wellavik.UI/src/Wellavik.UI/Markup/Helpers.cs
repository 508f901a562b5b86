using Wellavik.UI.Media;

namespace Wellavik.UI.Markup;

/// <summary>Hilfen für die von KXAML geladenen Markuptypen.</summary>
public static class KxamlHilfen
{
    /// <summary>Die größte Länge einer BasedOn-Kette.</summary>
    private const int MaxKette = 32;

    /// <summary>Liest Pfaddaten als Geometrie; ungültige ergeben eine leere.</summary>
    public static PathGeometry Geometrie(string daten) =>
        PathGeometry.TryParse(daten, out PathGeometry geometrie) ? geometrie : PathGeometry.Parse("");

    /// <summary>Liest eine Ressource aus einem Wörterbuch; fehlt sie, wird das gemeldet oder geworfen.</summary>
    public static T Ressource<T>(ResourceDictionary woerterbuch, RessourcenSchluessel<T> schluessel, string ort)
    {
        ArgumentNullException.ThrowIfNull(woerterbuch);
        ArgumentNullException.ThrowIfNull(schluessel);
        if (woerterbuch.TryGet(schluessel, out T wert)) return wert;
        var ausnahme = new InvalidOperationException(
            $"{ort}: Die Ressource „{schluessel.Name}“ fehlt im eingebundenen Wörterbuch {woerterbuch.GetType().Name}.");
        // Returning instead of throwing only when the application accepts the report; the caller
        // then gets default, which is null for reference types.
        if (!Anwendung.MeldeAusnahme(ausnahme)) throw ausnahme;
        return default!;
    }

    /// <summary>Prüft den Grund-Style einer gelesenen Oberfläche; passt er nicht, entfällt er statt später zu scheitern.</summary>
    public static Style Stil(Type zielTyp, Style? basis, string ort)
    {
        ArgumentNullException.ThrowIfNull(zielTyp);
        string? fehler = null;
        // Only the direct base is checked against the target type; styles further up the chain are
        // not.
        if (basis is not null && !basis.TargetType.IsAssignableFrom(zielTyp))
        {
            fehler = $"Der Grund-Style gilt für {basis.TargetType.Name} und passt nicht auf {zielTyp.Name}.";
        }
        else
        {
            // Starts at one for the new style itself, so the chain may hold at most 31 base
            // styles. The limit also ends a cyclic BasedOn chain.
            int länge = 1;
            for (Style? je = basis; je is not null && fehler is null; je = je.BasedOn)
                if (++länge > MaxKette)
                    fehler = $"Die BasedOn-Kette ist länger als {MaxKette} Styles.";
        }
        if (fehler is null) return new Style(zielTyp, basis);
        var ausnahme = new InvalidOperationException(ort + ": " + fehler + " Der Style wird ohne BasedOn angelegt.");
        if (!Anwendung.MeldeAusnahme(ausnahme)) throw ausnahme;
        // Reached only when the report was handled; the style keeps its target type but drops the
        // base.
        return new Style(zielTyp, null);
    }
}

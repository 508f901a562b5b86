namespace Wellavik.UI.Themes;

/// <summary>
/// Begrenzter Zwischenspeicher erzeugter Themes; ist er voll, weicht der zuerst angelegte Eintrag dem neuen.
/// </summary>
internal sealed class Zwischenspeicher<TSchluessel>
{
    private readonly Lock _sperre = new();
    private readonly Dictionary<TSchluessel, Theme> _erzeugt = new();
    private readonly Queue<TSchluessel> _reihenfolge = new();

    /// <summary>
    /// Anzahl der zwischengespeicherten Themes.
    /// </summary>
    public int Anzahl
    {
        get
        {
            using (_sperre.EnterScope())
                return _erzeugt.Count;
        }
    }

    /// <summary>
    /// Liefert das Theme zum Schlüssel; fehlt es, wird es gebaut und gespeichert.
    /// </summary>
    public Theme Hole(TSchluessel schluessel, Func<Theme> baue)
    {
        Themespeicher.PruefeWiedereintritt();
        using (_sperre.EnterScope())
        {
            // A hit does not reorder the queue, so eviction follows insertion order, not use.
            if (_erzeugt.TryGetValue(schluessel, out var vorhanden))
                return vorhanden;
            // The build runs under the lock, so concurrent requests for any key wait. If the build
            // throws, nothing is stored or evicted.
            var theme = Themespeicher.Aufbau(baue);
            // Keys are enqueued only for new entries, so the queue and the dictionary always hold
            // the same keys.
            if (_erzeugt.Count >= Themespeicher.MaxZwischenspeicher)
                _erzeugt.Remove(_reihenfolge.Dequeue());
            _erzeugt[schluessel] = theme;
            _reihenfolge.Enqueue(schluessel);
            return theme;
        }
    }
}

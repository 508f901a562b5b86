namespace Wellavik.UI.Themes;

/// <summary>
/// Hält die Vorgabe-Themes einer Designsprache und die davon abweichend erzeugten Themes
/// in einem begrenzten Zwischenspeicher.
/// </summary>
internal sealed class Themespeicher(Designsprache sprache)
{
    /// <summary>
    /// Höchstzahl der zwischengespeicherten Themes; der zuerst angelegte Eintrag verfällt zugunsten des neuen.
    /// </summary>
    internal const int MaxZwischenspeicher = 16;

    /// <summary>
    /// Längste beibehaltene Zeichenzahl einer Schriftfamilie.
    /// </summary>
    internal const int MaxSchriftLaenge = 256;

    /// <summary>
    /// The key holds the normalized family, so null, blank and the default font share one entry.
    /// </summary>
    private readonly Zwischenspeicher<(bool Dunkel, Media.Color? Akzent, string Schrift, bool Kontrast)> _erzeugt = new();
    private readonly Lock _sperre = new();
    private readonly string _standardSchrift = Gestalt.Merkmale(sprache).Schrift;
    private Theme? _hell;
    private Theme? _dunkel;

    /// <summary>
    /// Ob auf diesem Thread gerade ein Theme aufgebaut wird.
    /// </summary>
    [ThreadStatic]
    private static bool _baut;

    /// <summary>
    /// Wird zu Beginn jedes Aufbaus aufgerufen.
    /// </summary>
    internal static Action? AufbauProbe;

    /// <summary>
    /// Anzahl der zwischengespeicherten Themes.
    /// </summary>
    internal int Anzahl
        => _erzeugt.Anzahl;

    /// <summary>
    /// Das Vorgabe-Theme der hellen Spielart.
    /// </summary>
    internal Theme Hell
        => Volatile.Read(ref _hell) ?? Standard(false);

    /// <summary>
    /// Das Vorgabe-Theme der dunklen Spielart.
    /// </summary>
    internal Theme Dunkel
        => Volatile.Read(ref _dunkel) ?? Standard(true);

    /// <summary>
    /// Das Theme zu Spielart, Akzent, Schrift und Kontrast. Ein Akzent gleich dem Standardakzent zählt als keiner;
    /// entspricht alles der Vorgabe, kommt das Vorgabe-Theme zurück.
    /// </summary>
    internal Theme Erzeuge(bool dunkel, Media.Color? akzent, string? schrift, bool kontrast)
    {
        // This check runs before any lock is taken, so a nested creation during a build on the
        // same thread throws at once.
        PruefeWiedereintritt();
        var familie = Schrift(schrift, _standardSchrift);
        // Normalizing the default accent to null gives it the same cache key as no accent, or
        // sends it to the Vorgabe theme.
        if (akzent == Gestalt.StandardAkzent(sprache, dunkel))
            akzent = null;
        // The default combination never enters the cache, so all MaxZwischenspeicher slots hold
        // deviating themes.
        if (akzent is null && familie == _standardSchrift && !kontrast)
            return dunkel ? Dunkel : Hell;

        return _erzeugt.Hole((dunkel, akzent, familie, kontrast), () => Gestalt.Baue(sprache, dunkel, akzent, familie, kontrast));
    }

    /// <summary>
    /// Die gewählte Schrift, auf MaxSchriftLaenge Zeichen gekürzt; ist keine gewählt, die Standardschrift.
    /// </summary>
    internal static string Schrift(string? schrift, string standard)
        => string.IsNullOrWhiteSpace(schrift) ? standard
        : schrift.Length <= MaxSchriftLaenge ? schrift
        : schrift[..MaxSchriftLaenge];

    /// <summary>
    /// Baut das Vorgabe-Theme der Spielart beim ersten Zugriff und behält es.
    /// </summary>
    private Theme Standard(bool dunkel)
    {
        PruefeWiedereintritt();
        // The field is read again under the lock because Hell and Dunkel read it without one.
        // Concurrent first calls therefore build the theme only once.
        using (_sperre.EnterScope())
        {
            var stamm = dunkel ? _dunkel : _hell;
            if (stamm is null)
            {
                stamm = Aufbau(() => Gestalt.Baue(sprache, dunkel, null, _standardSchrift, false));
                // The volatile write publishes the theme only after it is fully built, which pairs
                // with the Volatile.Read in Hell and Dunkel.
                if (dunkel)
                    Volatile.Write(ref _dunkel, stamm);
                else
                    Volatile.Write(ref _hell, stamm);
            }
            return stamm;
        }
    }

    /// <summary>
    /// Führt einen Aufbau aus und markiert den Thread währenddessen als bauend.
    /// </summary>
    internal static Theme Aufbau(Func<Theme> baue)
    {
        // _baut is per thread, so only nested calls on this thread are rejected; other threads
        // simply wait on the locks.
        _baut = true;
        try
        {
            // The probe runs with the flag already set, so a probe that calls Erzeuge gets the
            // exception.
            AufbauProbe?.Invoke();
            return baue();
        }
        finally
        {
            _baut = false;
        }
    }

    /// <summary>
    /// Weist eine Erzeugung ab, die während eines Aufbaus auf demselben Thread unternommen wird.
    /// </summary>
    internal static void PruefeWiedereintritt()
    {
        if (_baut)
            throw new InvalidOperationException("Ein Theme wurde während des Aufbaus eines Themes erneut erzeugt.");
    }
}

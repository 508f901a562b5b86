using System.Runtime.ExceptionServices;

using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
///     Ein Theme: Ressourcen plus Standard-Styles nach Typ. Wird es
///     <b>eingefroren</b>, lässt es sich nicht mehr ändern.
/// </summary>
/// <remarks>
///     <para><b>Standard-Style, Fabrik</b>
///     <list type="bullet">
///       <item><description>
///           <b>Standard-Style</b> Der Style, den ein Theme zu einem Typ
///           kennt; gesetzt über <see cref="SetzeStil"/>.
///       </description></item>
///       <item><description>
///           <b>Fabrik</b> liefert für Typen außerhalb dieser Bibliothek den
///           Standard-Style je Theme (<see cref="RegistriereStil"/>).
///       </description></item>
///     </list></para>
///     <para>
///         <see cref="StilFuer"/> sucht den Typ und dann seine Grundklassen,
///         bis ein Style gefunden ist.
///     </para>
/// </remarks>
public class Theme
{
    /// <summary>Anzeigename, z.B. „Fluent Light“.</summary>
    public string Name { get; }

    /// <summary>Visuelle Sprache des Themas. „Ich sehe aus wie...“.</summary>
    public Designsprache Sprache { get; init; }

    /// <summary>Dunkles Theme. Getrennt von der Design-Sprache.</summary>
    public bool IstDunkel { get; init; } = false;

    /// <summary>Hochkontrast-Theme. Getrennt von der Design-Sprache.</summary>
    public bool IstKontrast { get; init; } = false;

    /// <summary>
    ///     Die Ressourcen des Themes; mit dem Einfrieren unveränderlich.
    /// </summary>
    public ResourceDictionary Ressourcen { get; } = new();

    /// <summary> Erstelle ein neues Theme.</summary>
    public Theme(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    /// <summary>Friert das Theme ein.</summary>
    public void Einfrieren() => Ressourcen.Einfrieren();

    /// <summary>Zeigt an, ob das Theme eingefroren ist.</summary>
    public bool IstEingefroren => Ressourcen.IstEingefroren;

    /// <summary>Das Standard-Theme (Fluent hell).</summary>
    public static Theme Standard => Themes.Fluent.Hell;

    /// <summary>
    ///     Registriert den <b>Standard-Style</b> für einen nicht zu dieser
    ///     Bibliothek gehörenden <see cref="FrameworkElement"/>-Typ: die Fabrik
    ///     liefert ihn pro Theme. Das Ergebnis wird je Theme einmal gebildet
    ///     und gemerkt.
    /// </summary>
    /// <exception cref="ArgumentException">
    ///     Kein <see cref="FrameworkElement"/>-Typ oder ein Typ dieser Bibliothek.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    ///     Für den Typ ist schon ein Standard-Style angemeldet.
    /// </exception>
    public static void RegistriereStil(Type typ, Func<Theme, Style> fabrik)
    {
        ArgumentNullException.ThrowIfNull(typ);
        ArgumentNullException.ThrowIfNull(fabrik);

        if (!typeof(FrameworkElement).IsAssignableFrom(typ))
            throw new ArgumentException(
                typ.Name + " ist kein " + nameof(FrameworkElement) + ".", nameof(typ));

        // Types of this library get their default styles through SetzeStil on each theme, not
        // through a factory.
        if (typ.Assembly == typeof(Theme).Assembly)
            throw new ArgumentException(typ.Name + " gehört zu " + nameof(Wellavik) +
                                        ".UI: seinen Standard-Style liefern die Themes (" +
                                        nameof(SetzeStil) + ").", nameof(typ));

        using (FabrikSperre.EnterScope())
        {
            // Checked under the lock. The dictionary is then replaced by a copy instead of being
            // modified, so StilFuer can read its snapshot without the lock.
            if (_fabriken.ContainsKey(typ))
                throw new InvalidOperationException(
                    "Für " + typ.Name + " ist schon ein Standard-Style angemeldet.");

            // Fabrik anmelden.
            Volatile.Write(ref _fabriken,
                new Dictionary<Type, Func<Theme, Style>>(_fabriken) { [typ] = fabrik });
        }
    }

    /// <summary>
    ///     Holt einen Style der <b>ein <paramref name="typ"/> oder ein
    ///     Oberbegriff</b> steuert.
    /// </summary>
    /// <returns>Der Style, sonst <see langword="null"/>, wenn keiner in der Kette steht.</returns>
    public Style? StilFuer(Type typ)
    {
        ArgumentNullException.ThrowIfNull(typ);

        var registriert = Volatile.Read(in _fabriken);

        // Direkter Typ, dann die Grundklassen bis vor object.
        for (Type? allgemein = typ; allgemein != null && allgemein != typeof(object);
             allgemein = allgemein.BaseType)
        {
            // At each level the theme's own style comes before a factory. A factory for a derived
            // type still wins over a theme style for its base class.
            if (_stile.TryGetValue(allgemein, out var style))
                return style;

            if (registriert.Count > 0 && registriert.TryGetValue(allgemein, out var fabrik))
                if (Erweitert(allgemein, fabrik) is { } erweitert)
                    return erweitert;
        }

        return null;
    }

    /// <summary>
    ///     Setzt den <b>Standard</b>-Style für einen Typ. Der Style wird dabei
    ///     versiegelt.
    /// </summary>
    public void SetzeStil(Type typ, Style stil)
    {
        ArgumentNullException.ThrowIfNull(typ);
        ArgumentNullException.ThrowIfNull(stil);

        if (IstEingefroren)
            throw new InvalidOperationException(
                "Das Theme ist eingefroren und kann nicht geändert werden.");

        if (!stil.TargetType.IsAssignableFrom(typ))
            throw new ArgumentException(
                $"Der Style für {stil.TargetType.Name} passt nicht auf {typ.Name}.", nameof(stil));

        // Besitzer der Ressourcen prüfen.
        Ressourcen.PruefeBesitzer();

        // Compiling here makes setter errors surface in SetzeStil, and the stored style can no
        // longer be changed.
        _ = stil.Werte; // Style versiegeln.
        _stile[typ] = stil;
    }

    /// <summary>Liefert den Style einer Fabrik, einmal je Theme und Typ.</summary>
    private Style? Erweitert(Type typ, Func<Theme, Style> fabrik)
    {
        // A null cached by an earlier failed call also counts as found, so apart from concurrent
        // first calls the factory runs once per theme and type.
        using (_erweitertSperre.EnterScope())
            if (_erweitert.TryGetValue(typ, out var vorhanden))
                return vorhanden;

        // Laufende Fabrikaufrufe – über Themes hinweg; verschachtelte Auflösungen
        // derselben Kombination liefen sonst bis zum Stack Overflow.
        var laufend = _Im_Aufruf ??= [];
        // _Im_Aufruf is thread-static, so only calls nested on the current thread count as a
        // cycle. The same theme and type running on another thread is not one.
        foreach (var (zielTheme, ziel) in laufend)
        {
            if (ReferenceEquals(zielTheme, this) && ziel == typ)
            {
                var zyklus = new InvalidOperationException(
                    $"Die Fabrik des Standard-Styles für {typ.Name} in „{Name}“ ruft sich selbst.");

                // Nimmt die Anwendung die Ausnahme nicht an, wird sie geworfen.
                if (!Anwendung.MeldeAusnahme(zyklus))
                    ExceptionDispatchInfo.Throw(zyklus);

                return null;
            }
        }
        laufend.Add((this, typ));

        Style? stil = null;
        Exception? fehler = null;

        try
        {
            // The factory runs outside _erweitertSperre, so it can itself call StilFuer on this
            // theme without deadlocking. Two threads may therefore run the same factory at once,
            // and the first stored result wins below.
            stil = fabrik(this);

            // Verfehlt die Fabrik den Auftrag, nimmt der Style gar nicht teil,
            // sonst träfe der Typfehler beim Anwenden.
            if (stil != null && !stil.TargetType.IsAssignableFrom(typ))
                throw new InvalidOperationException(
                    $"Der Standard-Style für {typ.Name} in „{Name}“ ist für {stil.TargetType.Name} gebaut.");

            // Sealing inside the try sends compilation errors, such as a property that does not
            // belong to the target type, to the same catch and so to a cached null.
            _ = stil?.Werte;
        }
        catch (Exception ausnahme)
        {
            stil  = null;
            fehler = ausnahme;
        }
        finally
        {
            // Calls nest on one thread, so the entry added above is always the last one at this
            // point.
            laufend.RemoveAt(laufend.Count - 1);
        }

        using (_erweitertSperre.EnterScope())
        {
            // A result stored meanwhile by another thread takes precedence. This call's own
            // result, and any error it raised, is then dropped.
            if (_erweitert.TryGetValue(typ, out var doppelt))
                return doppelt; // entstanden, während die Fabrik lief.

            _erweitert[typ] = stil;
        }

        // The failure is reported only after null has been cached, so a failing factory does not
        // run again for this theme and type, and StilFuer moves on to the base class.
        // ExceptionDispatchInfo.Throw keeps the original stack trace.
        if (fehler != null && !Anwendung.MeldeAusnahme(fehler))
            ExceptionDispatchInfo.Throw(fehler);

        return stil;
    }

    /// <summary>Liefert den Namen.</summary>
    public override string ToString() => Name;

    /// <summary>Schriftfarbe (Brush).</summary>
    public static readonly RessourcenSchluessel<Brush>  Textfarbe =
          new("Textfarbe");

    /// <summary>Schriftfamilie (string).</summary>
    public static readonly RessourcenSchluessel<string> Schriftfamilie =
             new("Schriftfamilie");

    /// <summary> Schriftgröße (double). </summary>
    public static readonly RessourcenSchluessel<double> Schriftgroesse =
                new("Schriftgroesse");

    /// <summary> Standard-Styles dieses Themes nach Typ. </summary>
    private readonly Dictionary<Type, Style> _stile                            = [];
    /// <summary> Von Fabriken gelieferte Styles.</summary>
    private readonly Dictionary<Type, Style> _erweitert                        = [];

    /// <summary> Standard-Style-Fabriken (<see cref="RegistriereStil"/>): Typ auf Fabrik.
    /// Wird unter <see cref="FabrikSperre"/> als Kopie ersetzt.</summary>
    private static Dictionary<Type, Func<Theme, Style>> _fabriken              = [];
    /// <summary> Sperre für das Anmelden von Fabriken.</summary>
    private static readonly Lock                        FabrikSperre           = new();
    /// <summary> Sperre für <see cref="Theme.Erweitert"/>: pro Theme und Typ entsteht
    /// der Style genau einmal.</summary>
    private readonly Lock _erweitertSperre                                     = new();
    /// <summary> Laufende <see cref="Theme.Erweitert"/>-Aufrufe je Thread für die Zyklenprobe.</summary>
    [ThreadStatic]
    private static List<(Theme Thema, Type Typ)>? _Im_Aufruf;
}

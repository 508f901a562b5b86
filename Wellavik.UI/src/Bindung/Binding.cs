namespace Wellavik.UI.Bindung;

/// <summary>Bindet einen Wert ueber einen Pfad an eine Quelle.</summary>
public sealed class Binding<TQuelle, TWert> where TQuelle : class {
    /// <summary>Wie weit hoechstens nach oben gesucht wird.</summary>
    public const int MaxAncestorLevel = 64;

    private readonly TWert? _fallback;
    private readonly TWert? _targetNull;
    private readonly int _ancestorLevel;

    public Binding(IBindingPath<TQuelle, TWert> pfad) {
        // A null path throws, so Pfad is never null.
        Pfad = pfad ?? throw new ArgumentNullException(nameof(pfad));
    }

    /// <summary>Der Pfad von der Quelle zum Wert.</summary>
    public IBindingPath<TQuelle, TWert> Pfad { get; }

    public BindingMode Mode { get; init; }

    /// <summary>Die Quelle; null nimmt die geerbte.</summary>
    public TQuelle? Source { get; init; }

    /// <summary>Der Wert, wenn der Pfad keinen liefert.</summary>
    public TWert? FallbackValue {
        get => _fallback;
        // HatFallback is set whenever FallbackValue is initialized, so an explicit null or default
        // fallback still counts as set.
        init {
            _fallback = value;
            HatFallback = true;
        }
    }

    /// <summary>Liefert einen Fehlertext zum Wert, null wenn er gueltig ist.</summary>
    public Func<TWert, string?>? Validierung { get; init; }

    public bool ValidatesOnExceptions { get; init; }

    /// <summary>Der Wert, der statt null gezeigt wird.</summary>
    public TWert? TargetNullValue {
        get => _targetNull;
        init {
            _targetNull = value;
            // HatTargetNull is set the same way, so a null TargetNullValue differs from none
            // given.
            HatTargetNull = true;
        }
    }

    public int AncestorLevel {
        get => _ancestorLevel;
        init {
            // Both ends are allowed: 0 and 64 pass, while -1 or 65 throw during object
            // initialization.
            if (value < 0 || value > MaxAncestorLevel) {
                throw new ArgumentOutOfRangeException(nameof(value), $"AncestorLevel liegt zwischen 0 und {MaxAncestorLevel}.");
            }
            _ancestorLevel = value;
        }
    }

    internal bool HatFallback { get; private init; }

    internal bool HatTargetNull { get; private init; }
}

using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten einer Runde der Hakenregeln eines <see cref="TreeView"/>: was der Vorgang auslöste, was bisher geplant ist
/// und was seit der letzten Runde neu dazukam. Handler melden hier Folgeänderungen an, setzen oder lösen Sperren oder
/// brechen den ganzen Vorgang ab. Nach dem Vorgang sind die Argumente versiegelt; spätere Meldungen bleiben ohne Wirkung.
/// </summary>
public sealed class CheckRegelArgs : RoutedEventArgs
{
    private readonly List<(object Knoten, bool? Zustand)> _folgeaenderungen = [];
    private readonly Dictionary<object, string?> _sperren = new(ReferenceEqualityComparer.Instance);
    private bool _entsperrWechsel;
    private bool _versiegelt;

    public CheckRegelArgs(RoutedEvent<CheckRegelArgs> routedEvent, object knoten, bool? alt, bool? neu) : base(routedEvent)
    {
        Knoten = knoten;
        Alt = alt;
        Neu = neu;
    }

    /// <summary>Der erste Auslöser des Vorgangs.</summary>
    public object Knoten { get; }

    /// <summary>Sein Zustand vor dem Vorgang.</summary>
    public bool? Alt { get; }

    /// <summary>Der verlangte Zustand der Auslöser.</summary>
    public bool? Neu { get; }

    /// <summary>Die laufende Runde, ab 1.</summary>
    public int Runde { get; private set; }

    /// <summary>Alle bisher geplanten Änderungen.</summary>
    public IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> Geplant { get; private set; } = [];

    /// <summary>Die Änderungen, die seit der letzten Runde dazugekommen sind; in der ersten Runde alle.</summary>
    public IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> NeuSeitLetzterRunde { get; private set; } = [];

    /// <summary>Gesetzt verwirft der Baum den ganzen Vorgang; nichts wird geschrieben.</summary>
    public bool Abbrechen { get; set; }

    /// <summary>Die Folgeänderungen, die die Handler in dieser Runde angemeldet haben.</summary>
    public IReadOnlyList<(object Knoten, bool? Zustand)> Folgeaenderungen => _folgeaenderungen;

    /// <summary>Die Sperren, die die Handler setzen (Begründung) oder lösen (<c>null</c>); geschrieben am Ende des Vorgangs.</summary>
    public IReadOnlyDictionary<object, string?> Sperren => _sperren;

    /// <summary>Meldet an, dass der Knoten auf den Zustand gehen soll; die Standardregel gibt ihn dann weiter.</summary>
    public void Setze(object knoten, bool? zustand)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        if (!_versiegelt)
        {
            _folgeaenderungen.Add((knoten, zustand));
        }
    }

    /// <summary>
    /// Setzt die Sperre des Knotens mit einer Begründung oder löst sie mit <c>null</c>. Ein gelöster Knoten gilt schon
    /// in diesem Vorgang als frei.
    /// </summary>
    public void SetzeSperre(object knoten, string? begruendung)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        if (begruendung != null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(begruendung);
        }
        if (_versiegelt)
        {
            return;
        }
        bool vorher = Entsperrt(knoten);
        _sperren[knoten] = begruendung;
        if (vorher != Entsperrt(knoten))
        {
            _entsperrWechsel = true;
        }
    }

    /// <summary>Ob ein Handler die Sperre des Knotens in diesem Vorgang gelöst hat.</summary>
    public bool Entsperrt(object knoten) => _sperren.TryGetValue(knoten, out var grund) && grund == null;

    /// <summary>Beginnt eine neue Runde: die Folgeänderungen der vorigen sind verarbeitet.</summary>
    internal void BeginneRunde(int runde, IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> geplant, IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> neu)
    {
        Runde = runde;
        Geplant = geplant;
        NeuSeitLetzterRunde = neu;
        _folgeaenderungen.Clear();
        Handled = false;
    }

    /// <summary>Ob seit dem letzten Aufruf eine Sperre gelöst oder wieder gesetzt wurde; setzt das zurück.</summary>
    internal bool NimmEntsperrWechsel()
    {
        bool wechsel = _entsperrWechsel;
        _entsperrWechsel = false;
        return wechsel;
    }

    internal void Versiegle() => _versiegelt = true;
}

/// <summary>
/// Die Daten zu geschriebenen Haken und Sperren eines <see cref="TreeView"/>.
/// </summary>
public sealed class CheckStatesChangedArgs(
    RoutedEvent<CheckStatesChangedArgs> routedEvent,
    IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> aenderungen,
    IReadOnlyList<object> sperren) : RoutedEventArgs(routedEvent)
{
    /// <summary>Jeder Knoten, dessen Haken sich geändert hat, mit dem Zustand davor und danach.</summary>
    public IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> Aenderungen { get; } = aenderungen;

    /// <summary>Die Knoten, deren Sperre gesetzt oder gelöst wurde.</summary>
    public IReadOnlyList<object> Sperren { get; } = sperren;
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Stück des Musters: ein Anzeigefeld mit Zeichen und Lauf oder ein wörtlicher Block,
/// mit seiner Lage im Muster und der Lage seines Inhalts.
/// </summary>
internal readonly struct MusterTeil(MusterArt art, char zeichen, int lauf, int start, int ende, int inhaltStart, int inhaltEnde)
{
    /// <summary>Art des Stücks.</summary>
    public MusterArt Art { get; } = art;

    /// <summary>Zeichen des Anzeigefelds; bei anderen Arten <c>\0</c>.</summary>
    public char Zeichen { get; } = zeichen;

    /// <summary>Zahl der wiederholten Zeichen des Anzeigefelds.</summary>
    public int Lauf { get; } = lauf;

    /// <summary>Erstes Zeichen des Stücks im Muster.</summary>
    public int Start { get; } = start;

    /// <summary>Erstes Zeichen nach dem Stück im Muster.</summary>
    public int Ende { get; } = ende;

    /// <summary>Erstes Zeichen des Inhalts; bei einem Anzeigefeld <see cref="Start"/>.</summary>
    public int InhaltStart { get; } = inhaltStart;

    /// <summary>Erstes Zeichen nach dem Inhalt; bei einem Anzeigefeld <see cref="Ende"/>.</summary>
    public int InhaltEnde { get; } = inhaltEnde;
}

namespace Wellavik.UI.Kxaml;

/// <summary>Eine Textstelle: Zeile und Spalte, eins gezählt wie im XML-Parser.</summary>
internal readonly record struct Ort(int Zeile, int Spalte)
{
    /// <summary>Die erste Textstelle.</summary>
    public static Ort Anfang => new(1, 1);
}

using System.Text.RegularExpressions;

namespace Wellavik.UI.Lizenzierung;

/// <summary>
/// Modulname eines Teilpakets oder Feature: <c>Grundlagen</c>, <c>Core.Wpf</c>.
/// Name muss mit einem Buchstaben beginnen; der Platzhalter <c>*</c> steht fuer alle Merkmale.
/// </summary>
public static partial class Merkmal
{
    public const int MaxLaenge = 128;

    /// <summary>
    /// Segments start with a letter and dots only join segments: "Core.Wpf" matches, "Core." and
    /// "1A" do not.
    /// </summary>
    [GeneratedRegex("^(\\*|[A-Za-z][A-Za-z0-9]*(\\.[A-Za-z][A-Za-z0-9]*)*)$")]
    private static partial Regex Regel();

    /// <summary>
    /// Null, empty or over 128 characters fail before the pattern is tried.
    /// </summary>
    public static bool IstGueltig(string? merkmal) =>
        merkmal is { Length: > 0 and <= MaxLaenge } && Regel().IsMatch(merkmal);

    /// <summary>Stellt eine Freigabe das Merkmal bereit? <c>UI</c> deckt <c>UI.Android</c> ab, nicht <c>UIX.Foo</c>.</summary>
    public static bool Deckt(string freigabe, string merkmal) =>
        freigabe == "*"
            ? true
            : merkmal == freigabe || (merkmal.Length > freigabe.Length && merkmal[freigabe.Length] == '.'
                                      && merkmal.StartsWith(freigabe, StringComparison.Ordinal));
}

using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>Eine einzelne Vervollständigung.</summary>
/// <param name="Text">Der Text, der anstelle des Wortanfangs eingesetzt wird.</param>
/// <param name="Art">Welche Art.</param>
/// <param name="Beschreibung">Ein kleiner Hinweis oder <see langword="null"/>.</param>
public readonly record struct CodeVorschlag(string Text, CodeVorschlagArt Art = CodeVorschlagArt.Text, string? Beschreibung = null);

/// <summary>
/// Liefert dem <see cref="CodeEditor"/> die Vervollständigungsvorschläge für die Sprache.
/// </summary>
public interface ICodeVorschlaege
{
    /// <summary>
    /// <see langword="true"/>, wenn das eingegebene Zeichen die Vorschläge öffnen soll.
    /// </summary>
    /// <param name="zeichen">Das Zeichen, das gerade eingegeben wurde.</param>
    bool IstAusloeser(char zeichen);

    /// <summary>
    /// Sammelt die Liste von Vorschlägen.
    /// </summary>
    void Vorschlaege(CodeDokument dokument, int index, List<CodeVorschlag> ziel);

    /// <summary>Standard: siehe <see cref="IstStandardWortzeichen"/>.</summary>
    public bool IstWortzeichen(char zeichen)
    {
        // Default interface member; an implementation can override it to use other word
        // characters.
        return IstStandardWortzeichen(zeichen);
    }

    /// <summary>Buchstabe, Ziffer, <c>_ @ $ #</c>.</summary>
    public static bool IstStandardWortzeichen(char zeichen)
    {
        bool result = char.IsLetterOrDigit(zeichen);
        // Besides Unicode letters and digits, only these four symbols count as part of a word.
        if (!result) result = zeichen is '#' or '$' or '@' or '_';
        return result;
    }

}

/// <summary>Eine Signatur mit Name, Parametern und optionaler Beschreibung.</summary>
public sealed record CodeSignatur(string Name, IReadOnlyList<string> Parameter, string? Beschreibung = null)
{
    /// <summary>
    /// Name f with parameters "int a" and "int b" gives f(int a, int b); no parameters gives f().
    /// </summary>
    public override string ToString() => Name + "(" + string.Join(", ", Parameter) + ")";
}

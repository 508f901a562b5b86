using System.Collections.Immutable;

namespace Wellavik.UI.Kxaml;

/// <summary>
/// Ein XML-Attribut mit seinem Namensraum, Namen und Wert. <see cref="Ort"/> ist die Position
/// des Attributs, <see cref="WertOrt"/> die Position seines Werts im Quelltext.
/// </summary>
internal sealed record KxAttribut(
    string Ns,
    string Name,
    string Wert,
    Ort Ort,
    Ort WertOrt,
    bool Unveraendert = true);

/// <summary>
/// Die Namensraumbindung eines Elements. Das Präfix <c>""</c> bezeichnet den voreingestellten
/// Namensraum.
/// </summary>
internal sealed record KxNamensraum(string Praefix, string Uri);

/// <summary>
/// Ein Element der Vorlage. <see cref="Ns"/> ist der Namensraum des Tags, <see cref="Name"/>
/// sein Name. Ein Textknoten trägt seinen Text in <see cref="Text"/>.
/// </summary>
internal sealed record KxKnoten(
    string Ns,
    string Name,
    Ort Ort,
    EquatableArray<KxAttribut> Attribute,
    EquatableArray<KxNamensraum> Namensraeume,
    EquatableArray<KxKnoten> Kinder,
    string? Text)
{
    /// <summary>
    /// Only a null Text marks an element node. Any non-null string makes this a text node, even one
    /// with no characters. Code that builds element nodes must therefore leave Text null, or they
    /// will be treated as text.
    /// </summary>
    public bool IstText => Text is not null;
}

/// <summary>
/// Eine eingelesene Vorlagendatei mit ihrem Wurzelelement und ihren Diagnosen.
/// </summary>
internal sealed record Dokument(
    string Pfad,
    KxKnoten Wurzel,
    EquatableArray<DiagnoseInfo> Diagnosen);

/// <summary>
/// Ein Eintrag des Wörterbuchs. <see cref="Typ"/> ist der Typ des Eintrags,
/// <see cref="SchluesselTyp"/> der Typ seines Schlüssels; <see cref="SchluesselNullbar"/> sagt,
/// ob dieser Typ <c>null</c> sein kann.
/// </summary>
internal sealed record WoerterbuchEintrag(
    string Name,
    string Typ,
    string SchluesselTyp,
    bool SchluesselNullbar,
    string StilZiel,
    string Basis,
    bool BasisStatisch);

/// <summary>
/// Ein Wörterbuch mit seinen Einträgen, den Quellen, aus denen es gebildet wurde, und den
/// Einträgen, die nicht verwendet werden konnten.
/// </summary>
internal sealed record Woerterbuch(
    string Pfad,
    string Klasse,
    EquatableArray<WoerterbuchEintrag> Eintraege,
    EquatableArray<string> Quellen,
    EquatableArray<string> Unbrauchbar);

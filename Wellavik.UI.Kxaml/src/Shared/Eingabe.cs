namespace Wellavik.UI.Kxaml;

/// <summary>Die Eingabe eines Laufs: das Dokument, die Wörterbücher der Assemblys und ob die erlaubte Länge überschritten wurde.</summary>
/// <remarks>
/// Die Wörterbücher kommen über eine <see cref="EquatableArray{T}"/> hinein. So sind
/// gleichbleibende Eingaben wertgleich, und ein gecachter Lauf wird wiederverwendet.
/// </remarks>
internal sealed record Eingabe(Dokument Dokument, EquatableArray<Woerterbuch> Woerterbuecher, bool Abgeschnitten = false)
{
}

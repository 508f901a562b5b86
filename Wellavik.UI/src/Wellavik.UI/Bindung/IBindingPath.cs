namespace Wellavik.UI.Bindung;

/// <summary>Löst einen Durchlaufpfad auf und meldet Änderungen.</summary>
public interface IBindingPath<in TQuelle, TWert>
{
    /// <summary>Liest den Wert aus der Quelle; die Angabe bleibt wahr, sobald der gesamte Pfad gelingt.</summary>
    bool TryGet(TQuelle quelle, out TWert wert);

    /// <summary>
    ///     Schreibt einen Wert in das Endziel der Quelle; die Angabe bleibt wahr, sobald der Pfad gelingt
    ///     und das Endziel schreibbar ist.
    /// </summary>
    bool TrySet(TQuelle quelle, TWert wert);

    /// <summary>Meldet jede Änderung des Zielwerts entlang des Pfades, bis das Abo entsorgt wird.</summary>
    System.IDisposable Abonniere(TQuelle quelle, System.Action geaendert);
}

#nullable enable
namespace Wellavik.UI.Dienste;
/// <summary>Die Angaben für einen Dialog zur Ordnerauswahl.</summary>
public sealed record OrdnerOptionen
{
    /// <summary>Der Fenstertitel des Dialogs; leer gelassen wählt der jeweilige Dienst einen zum Dialogtyp passenden.</summary>
    public string Titel { get; init; } = "";
    /// <summary>Ob mehrere Ordner gleichzeitig gewählt werden dürfen.</summary>
    public bool Mehrfach { get; init; }
    /// <summary>Der Ordner, in dem der Dialog beginnt; <c>null</c> ist es der zuletzt gezeigte beziehungsweise der vom System bevorzugte.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Der Titel gekürzt und der Startpfad geprüft; zu lange oder fehlerhafte Angaben werden hier bereinigt.</summary>
    public OrdnerOptionen Geprueft() => this with
    {
        Titel = Dateiauswahlhilfe.Kurz(Titel, 256),
        Startpfad = Dateiauswahlhilfe.Startpfad(Startpfad)
    };
}

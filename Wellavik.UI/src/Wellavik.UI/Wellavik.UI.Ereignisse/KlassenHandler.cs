namespace Wellavik.UI.Ereignisse;

/// <summary>Ein Klassenbehandler-Eintrag: typisierter Behandler und der Typ, der ihn mitbrachte.</summary>
internal readonly record struct KlassenHandler(Type Klasse, Delegate Handler, bool AuchBehandelte);

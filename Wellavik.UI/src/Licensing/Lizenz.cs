namespace Wellavik.UI.Lizenzierung;

/// <summary>
/// Eine signierte Lizenz auf Produktebene.
/// 
/// Da diese eine Lizenz alle Plattformen (WPF, Android, iOS, Mac Catalyst, ...) ueberspannt, wird
/// sie nur geprueft, nicht aktiviert. Fuer Bindungen an Zahlungen, Verkauf oder Testzugaenge ist
/// Wellavik.Global.Licensing zustaendig.
/// </summary>
public sealed record Lizenz(
    string Inhaber,
    IReadOnlyList<string> Merkmale,
    DateOnly Ausgestellt,
    DateOnly? Bis = null,
    int? Hauptversion = null,
    string? Kennung = null);

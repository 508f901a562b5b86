using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Ein Dokument aus festen, absolut positionierten <see cref="PageContent"/>-Seiten.
/// </summary>
public sealed partial class FixedDocument
{
    private Size? _groesse;

    /// <summary>Die Größe jeder Seite in geräteunabhängigen Pixeln; ohne Vorgabe <see cref="FlowDocumentPageViewer.A4"/>.</summary>
    public Size Seitengroesse
    {
        get => _groesse ?? FlowDocumentPageViewer.A4;
        set => _groesse = value;
    }

    /// <summary>Die Seiten in Reihenfolge.</summary>
    public List<PageContent> Pages { get; } = [];

    /// <summary>Baut einen Druckauftrag über alle Seiten — <c>null</c> ohne Seiten.</summary>
    public Druckauftrag? Druckauftrag(string? titel = null)
    {
        if (Pages.Count == 0) return null;

        var groesse = Seitengroesse;
        var einrichtung = new Seiteneinrichtung
        {
            Format = new Seitenformat("Fest",
                groesse.Width * 25.4 / 96, groesse.Height * 25.4 / 96),
            RaenderMm = new Thickness(0),
        };
        var anzahl = Math.Min(Pages.Count, 10000);
        return titel is null
            ? new Druckauftrag(anzahl, i => Pages[i].GetPageRoot()) { Einrichtung = einrichtung }
            : new Druckauftrag(anzahl, i => Pages[i].GetPageRoot()) { Einrichtung = einrichtung, Titel = titel };
    }
}

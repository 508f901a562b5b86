using Microsoft.CodeAnalysis;

namespace Wellavik.UI.Kxaml;

/// <summary>Die Kennungen der Diagnosen mit ihren Anzeigeformen.</summary>
internal static class Diagnosen
{
    public const string Intern = "KX0001";
    public const string Xml = "KX0002";
    public const string ZuGross = "KX0003";
    public const string ZuTief = "KX0004";
    public const string ZuViele = "KX0005";
    public const string ZuLang = "KX0006";
    public const string Leer = "KX0007";
    public const string PfadOhneLine = "KX0008";
    public const string Erweiterung = "KX0010";
    public const string Klasse = "KX0100";
    public const string Namensraum = "KX0101";
    public const string Typ = "KX0102";
    public const string Eigenschaft = "KX0200";
    public const string Inhalt = "KX0201";
    public const string Wert = "KX0300";
    public const string Name = "KX0400";
    public const string Ereignis = "KX0401";
    public const string NameKonflikt = "KX0402";
    public const string NameFehlt = "KX0403";
    public const string Ressource = "KX0500";
    public const string Woerterbuch = "KX0501";
    public const string Bindung = "KX0600";
    public const string Relativ = "KX0601";
    public const string Vorlage = "KX0700";
    public const string Ausloeser = "KX0701";
    public const string Lizenz = "KX0800";
    public const string Einstieg = "KX0900";
    public const string EinstiegKonstruktor = "KX0901";

    private static readonly DiagnosticDescriptor[] Alle =
    [
        Neu(Intern, "Interner Fehler des KXAML-Generators"),
        Neu(Xml, "KXAML ist kein wohlgeformtes XML"),
        Neu(ZuGross, "KXAML-Datei zu gross"),
        Neu(ZuTief, "KXAML zu tief verschachtelt"),
        Neu(ZuViele, "Zu viele Elemente oder Attribute"),
        Neu(ZuLang, "Wert zu lang"),
        Neu(Leer, "KXAML-Datei ohne Wurzelelement"),
        Neu(PfadOhneLine, "Dateipfad lässt sich nicht in #line schreiben", DiagnosticSeverity.Warning),
        Neu(Erweiterung, "Fehlerhafte Markup-Erweiterung"),
        Neu(Klasse, "x:Class fehlt oder ist ungültig"),
        Neu(Namensraum, "Unbekannter XML-Namensraum"),
        Neu(Typ, "Typ nicht gefunden oder nicht verwendbar"),
        Neu(Eigenschaft, "Eigenschaft nicht gefunden oder nicht beschreibbar"),
        Neu(Inhalt, "Inhalt passt nicht"),
        Neu(Wert, "Wert passt nicht zum Typ"),
        Neu(Name, "x:Name ungültig"),
        Neu(Ereignis, "Ereignis-Handler fehlt oder Ereignis unbekannt"),
        Neu(NameKonflikt, "x:Name kollidiert mit einem Mitglied der Klasse"),
        Neu(NameFehlt, "Name im Namensbereich nicht gefunden"),
        Neu(Ressource, "Ressource oder statisches Mitglied nicht gefunden"),
        Neu(Woerterbuch, "Wörterbuchdatei fehlerhaft"),
        Neu(Bindung, "Bindung nicht auflösbar"),
        Neu(Relativ, "RelativeSource fehlerhaft"),
        Neu(Vorlage, "Style oder Vorlage fehlerhaft"),
        Neu(Ausloeser, "Trigger fehlerhaft"),
        Neu(Lizenz, "Lizenzdatei mit fremder Zeile", DiagnosticSeverity.Warning),
        Neu(Einstieg, "Mehrere App-Klassen", DiagnosticSeverity.Warning),
        Neu(EinstiegKonstruktor, "App-Klasse ohne öffentlichen parameterlosen Konstruktor", DiagnosticSeverity.Warning),
    ];

    private static DiagnosticDescriptor Neu(
        string id,
        string titel,
        DiagnosticSeverity stufe = DiagnosticSeverity.Error) =>
        // Der Text an der Fundstelle ist der Fehlertext selbst; Titel und Angabe werden nicht angehängt.
        new(id, titel, "{0}", "Kxaml", stufe, true);

    /// <summary>Die Anzeigeform zu einer Kennung; unbekannte Kennungen fallen auf den Internen Fehler zurück.</summary>
    public static DiagnosticDescriptor Beschreibung(string id)
    {
        foreach (var d in Alle)
        {
            if (d.Id == id)
            {
                return d;
            }
        }

        return Alle[0];
    }
}

/// <summary>Eine Diagnose als plain Daten: Kennung, Ort, Länge und Text.</summary>
/// <param name="Id">Die Kennung.</param>
/// <param name="Ort">Der Anfang der Textstelle.</param>
/// <param name="Laenge">Die Länge der Textstelle.</param>
/// <param name="Text">Der Fehlertext.</param>
internal sealed record DiagnoseInfo(string Id, Ort Ort, int Laenge, string Text)
{
    /// <summary>Bildet die Diagnose auf der Datei ab, in der die Textstelle liegt.</summary>
    public Diagnostic ZuDiagnose(string pfad)
    {
        var anfang = new Microsoft.CodeAnalysis.Text.LinePosition(
            System.Math.Max(0, Ort.Zeile - 1),
            System.Math.Max(0, Ort.Spalte - 1));
        var ende = new Microsoft.CodeAnalysis.Text.LinePosition(anfang.Line, anfang.Character + System.Math.Max(0, Laenge));
        var stelle = Location.Create(pfad, new Microsoft.CodeAnalysis.Text.TextSpan(0, 0), new Microsoft.CodeAnalysis.Text.LinePositionSpan(anfang, ende));
        return Diagnostic.Create(Diagnosen.Beschreibung(Id), stelle, Text);
    }
}

namespace Wellavik.UI.Controls;

/// <summary>
/// Ergebnis des Lesens eines Datums oder einer Zeit: gelungen oder mit <see cref="Lesefehler"/>
/// und Zeichenstelle. <see cref="Text"/> liefert die fertige Meldung fuer den Kurzhinweis.
/// </summary>
public readonly struct Leseergebnis
{
    private readonly bool _zeit;

    internal Leseergebnis(Lesefehler fehler, int stelle, bool zeit)
    {
        Fehler = fehler;
        Stelle = stelle;
        _zeit = zeit;
    }

    /// <summary>Gibt an, was nicht gelesen werden konnte.</summary>
    public Lesefehler Fehler { get; }

    /// <summary>Stelle des ersten Zeichens, das nicht gelesen werden konnte.</summary>
    public int Stelle { get; }

    /// <summary>Gibt an, ob das Lesen gelungen ist.</summary>
    public bool Gelungen => Fehler == Lesefehler.Keiner;

    /// <summary>Fertige Meldung des Fehlers; leer, wenn das Lesen gelungen ist.</summary>
    public string Text => Fehler switch
    {
        Lesefehler.Keiner => "",
        Lesefehler.ZuLang => Standardtexte.Text(Standardtext.EingabeZuLang),
        Lesefehler.ZeitUngueltig => Standardtexte.Text(Standardtext.ZeitUnlesbar),
        Lesefehler.Leer when _zeit => Standardtexte.Text(Standardtext.ZeitUnlesbar),
        _ => Standardtexte.Text(Standardtext.DatumUnlesbar),
    };
}

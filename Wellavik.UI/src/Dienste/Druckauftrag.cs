#nullable enable
using System;
using System.Collections.Generic;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Papierformat in Millimetern.</summary>
public readonly record struct Seitenformat(string Name, double BreiteMm, double HoeheMm)
{
    /// <summary>Das Hochformat A3.</summary>
    public static Seitenformat A3 => new("A3", 297, 420);
    /// <summary>Das Hochformat A4.</summary>
    public static Seitenformat A4 => new("A4", 210, 297);
    /// <summary>Das Hochformat A5.</summary>
    public static Seitenformat A5 => new("A5", 148, 210);
    /// <summary>Das US-Hochformat Letter.</summary>
    public static Seitenformat Letter => new("Letter", 215.9, 279.4);
    /// <summary>Das US-Hochformat Legal.</summary>
    public static Seitenformat Legal => new("Legal", 215.9, 355.6);

    /// <summary>Die für die Druckauswahl vorgesehenen Formate.</summary>
    public static IReadOnlyList<Seitenformat> Alle { get; } = [A4, A5, A3, Letter, Legal];

    /// <summary>Der Name des Formats.</summary>
    public override string ToString() => Name;
}

/// <summary>Die Seiteneinrichtung: Format, Ausrichtung und Ränder.</summary>
public sealed record Seiteneinrichtung
{
    /// <summary>Die kleinste hingenommene Kantenlänge des Formats.</summary>
    public const double MinMm = 10;
    /// <summary>Die größte hingenommene Kantenlänge des Formats.</summary>
    public const double MaxMm = 2_000;

    /// <summary>Das vom Aufrufer gewählte Format.</summary>
    public Seitenformat Format { get; init; } = Seitenformat.A4;
    /// <summary>Ob die Seite quer liegt.</summary>
    public bool Quer { get; init; }
    /// <summary>Der Rand zwischen Seitenkante und bedruckbarer Fläche in Millimetern; vorgegeben sind 20 mm.</summary>
    public Thickness RaenderMm { get; init; } = new(20);
    /// <summary>Die Seite in den Einheiten des Anzeigegeräts, also 1/96 Zoll.</summary>
    public Media.Size Seite
    {
        get
        {
            var breite = InEinheiten(Kante(Format.BreiteMm));
            var hoehe = InEinheiten(Kante(Format.HoeheMm));
            return Quer ? new Media.Size(hoehe, breite) : new Media.Size(breite, hoehe);
        }
    }
    /// <summary>Die Seite in typografischen Punkten (72/Zoll).</summary>
    public Media.Size SeiteInPunkten => new(Seite.Width * 72 / 96, Seite.Height * 72 / 96);
    /// <summary>Der bedruckbare Bereich in den Einheiten des Anzeigegeräts, also 1/96 Zoll.</summary>
    public Media.Rect Inhalt
    {
        get
        {
            var seite = Seite;
            var rand = RaenderMm;
            var links = Rand(rand.Left, seite.Width);
            var oben = Rand(rand.Top, seite.Height);
            var rechts = Rand(rand.Right, seite.Width);
            var unten = Rand(rand.Bottom, seite.Height);
            return new Media.Rect(links, oben, seite.Width - links - rechts, seite.Height - oben - unten);
        }
    }
    /// <summary>Die Einrichtung in der voreingestellten Gestalt; ein Aufrufer, der noch nichts anderes angibt, erhält sie.</summary>
    public static Seiteneinrichtung Standard { get; } = new();

    /// <summary>Millimeter in Geräteeinheiten; 25,4 mm sind ein Zoll, der ein Anzeigegerät zu 96 Einheiten misst.</summary>
    public static double InEinheiten(double mm) => mm / 25.4 * 96;

    /// <summary>Eine einzelne Kante auf eine druckbare Größe zurückgeführt.</summary>
    private static double Kante(double mm) =>
        !double.IsFinite(mm) ? MinMm : Math.Clamp(mm, MinMm, MaxMm);

    /// <summary>Der Rand einer Seite, nicht größer als vier Zehntel der zugehörigen Kante; so bleibt zwischen Rand und Gegenrand ein bedruckbarer Bereich.</summary>
    private static double Rand(double mm, double kante)
    {
        if (!double.IsFinite(mm) || mm <= 0) return 0;
        return Math.Min(InEinheiten(mm), kante * .4);
    }
}

/// <summary>Ein Druckauftrag: die Seiten sind ein Element je Seite, nicht ein zu zerschneidender Visual; so druckt sich ein Element, das schon in einem Baum hängt, gar nicht erst.</summary>
public sealed class Druckauftrag
{
    /// <summary>Die Obergrenze der Seitenzahl, damit kein Auftrag beliebig viel Arbeitsspeicher zieht.</summary>
    public const int MaxSeiten = 10_000;
    /// <summary>Die Obergrenze der Länge des Titels.</summary>
    public const int MaxTitel = 256;
    private readonly System.Func<int, UIElement>? _seite;
    private readonly System.Func<int, Seiteneinrichtung, UIElement>? _seiteNachEinrichtung;
    private readonly System.Func<Seiteneinrichtung, int>? _zaehle;
    private readonly int _seitenzahl;
    /// <summary>Ein Auftrag mit der voreingestellten Einrichtung und fester Seitenzahl.</summary>
    public Druckauftrag(int seitenzahl, System.Func<int, UIElement> seite)
    {
        System.ArgumentNullException.ThrowIfNull(seite);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(seitenzahl, 1);
        System.ArgumentOutOfRangeException.ThrowIfGreaterThan(seitenzahl, MaxSeiten);
        _seitenzahl = seitenzahl;
        _seite = seite;
    }
    private Seiteneinrichtung _einrichtung = Seiteneinrichtung.Standard;
    private string _titel = "Wellavik.UI";
    /// <summary>Ein Auftrag, der aus der Einrichtung die Seitenzahl ableitet und jede Seite als Funktion der Einrichtung bekommt; ein Ausdruck, der Zeilen nach der Seitenbreite einteilt, braucht beides.</summary>
    public Druckauftrag(System.Func<Seiteneinrichtung, int> seitenzahl, System.Func<int, Seiteneinrichtung, UIElement> seite)
    {
        System.ArgumentNullException.ThrowIfNull(seitenzahl);
        System.ArgumentNullException.ThrowIfNull(seite);
        _zaehle = seitenzahl;
        _seiteNachEinrichtung = seite;
    }
    /// <summary>Die Anzahl der Seiten, zwischen eins und der Obergrenze gehalten.</summary>
    public int Seitenzahl => _zaehle is null ? _seitenzahl : Math.Clamp(_zaehle(Einrichtung), 1, MaxSeiten);
    /// <summary>Der Titel des Auftrags, auf die Obergrenze gekürzt.</summary>
    public string Titel { get => _titel; init => _titel = value is null ? "" : value.Length <= MaxTitel ? value : value[..MaxTitel]; }
    /// <summary>Die Angaben zum Blatt; <c>null</c> setzt die voreingestellte Einrichtung.</summary>
    public Seiteneinrichtung Einrichtung { get => _einrichtung; set => _einrichtung = value ?? Seiteneinrichtung.Standard; }
    /// <summary>Eine Druckseite: das Element, das der Auftrag liefert, auf einem weißen Blatt
    /// und auf den bedruckbaren Bereich eingerückt.</summary>
    public Wellavik.UI.Controls.Border BaueSeite(int index)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegative(index);
        System.ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Seitenzahl);
        var element = _seite is not null ? _seite(index) : _seiteNachEinrichtung!(index, Einrichtung);
        if (element is null) throw new System.InvalidOperationException($"Die Fabrik des Druckauftrags lieferte für Seite {index + 1} kein Element.");
        if (element.VisualParent is not null)
            throw new System.InvalidOperationException($"Seite {index + 1}: die Fabrik muss jedes Mal ein neues Element liefern (dieses hängt schon in einem Baum).");
        var einrichtung = Einrichtung;
        var seite = einrichtung.Seite;
        var innen = einrichtung.Inhalt;
        return new Wellavik.UI.Controls.Border
        {
            Width = seite.Width, Height = seite.Height,
            Background = new Media.SolidColorBrush(Media.Color.FromRgb(255, 255, 255)),
            // Der Innenabstand umschließt den bedruckbaren Bereich von allen vier Seiten.
            Padding = new Thickness(innen.X, innen.Y, seite.Width - innen.Right, seite.Height - innen.Bottom),
            ClipToBounds = true, Child = element
        };
    }
}

#nullable disable
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Bezeichnet eine Änderung der durch den Baum oder die Gruppierung gezeigten Zeilen.
/// </summary>
public readonly record struct ZeilenAenderung
{
    /// <summary>
    /// Baut eine Zeilenänderung.
    /// </summary>
    public ZeilenAenderung(ZeilenAenderungsArt Art, int Index = 0, int Anzahl = 0)
    {
        // Index and Anzahl default to 0, so a change that needs neither can be built from its kind
        // alone. Values are stored unchecked.
        this.Art = Art;
        this.Index = Index;
        this.Anzahl = Anzahl;
    }

    /// <summary>
    /// Bezeichnet die Art der Änderung.
    /// </summary>
    public ZeilenAenderungsArt Art { get; init; }

    /// <summary>
    /// Bezeichnet den Index des ersten oder einzigen betroffenen Elements.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Bezeichnet die Anzahl der betroffenen Elemente.
    /// </summary>
    public int Anzahl { get; init; }

    /// <summary>
    /// Zerlegt die Zeilenänderung in ihre Teile.
    /// </summary>
    public void Deconstruct(out ZeilenAenderungsArt Art, out int Index, out int Anzahl)
    {
        // The order matches the constructor, so var (art, index, anzahl) = aenderung returns the
        // parts it was built with.
        Art = this.Art;
        Index = this.Index;
        Anzahl = this.Anzahl;
    }
}

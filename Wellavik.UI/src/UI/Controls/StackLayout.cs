/*
 * Stacks items one after another along the scroll axis, realizing only those between the context's
 * window bounds. The first item's size along the axis, at least 1, plus spacing becomes the base
 * row height of a row-height map that takes real heights as items are measured. Each measure walks
 * from the item at the window start, measures and places items up to the window end, recomputes
 * the extent, and re-anchors the offset to the item that was at the top. Collection changes empty
 * the map; a Reset also remeasures the base height.
 */
using System;

using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Ordnet die Elemente hintereinander, virtualisiert: nur der sichtbare Bereich wird erfragt.</summary>
public sealed class StackLayout : VirtualizingLayout
{
    private Orientation _orientation = Orientation.Vertical;
    private double _spacing;

    /// <summary>Layoutzustand: Zeilenhoehenkarte und Grundhoehe.</summary>
    private sealed class Zustand
    {
        public readonly Zeilenhoehen Karte = new();
        public double Grund = double.NaN;       // Hoehe des ersten Elements; NaN, solange ungemessen
    }

    public new Orientation Orientation
    {
        get => _orientation;
        set => Setze(ref _orientation, value);
    }

    public double Spacing
    {
        get => _spacing;
        set => Setze(ref _spacing, value);
    }

    internal override bool RolltWaagrecht => _orientation == Orientation.Horizontal;

    internal override object NeuerZustand() => new Zustand();

    internal override void ElementeGeaendert(object? zustand, int ab)
    {
        if (zustand is not Zustand z)
            return;
        z.Karte.Leere();                                        // verschobene Abschnitte kommen beim neuen Lauf neu hinzu
        if (ab < 0)
            z.Grund = double.NaN;                               // Grundhoehe neu messen
    }

    internal override void Miss(LayoutKontext k)
    {
        var zustand = (Zustand)k.Zustand!;
        var n = k.Anzahl;
        if (n == 0)
        {
            (k.GesamtLaengs, k.GesamtQuer, k.Versatz) = (0, 0, 0);
            return;
        }

        var abstand = _spacing;
        if (double.IsNaN(zustand.Grund))                        // Grundhoehe am ersten Element messen
            zustand.Grund = Math.Max(k.Miss(0, k.Quer, double.PositiveInfinity).Gegenlage, 1);

        var karte = zustand.Karte;
        karte.Grundhoehe = zustand.Grund + abstand;
        karte.Anzahl = n;
        Gesamt(k, karte, abstand);

        if (k.Ziel >= 0)
            ZeigeZiel(k, karte, abstand);
        k.BegrenzeVersatz();
        // Within 0.5 of the maximum offset counts as at the end, and such a view stays pinned to
        // the end after heights change; e.g. extent 5000, viewport 600, offset 4399.7.
        var amEnde = double.IsFinite(k.Sicht) && k.Versatz > 0 && k.Versatz >= k.GesamtLaengs - k.Sicht - 0.5;

        // Die Lage der oberen Kante blieb im Abschnitt stehen; sie wird mit der neuen Grundhoehe wieder eingelegt.
        var oben = karte.IndexBei(k.Versatz);
        // How far the offset lies into the top item: offset 130 in an item starting at 100 gives
        // 30, and if that item then starts at 160 the offset becomes 190.
        var rest = k.Versatz - karte.Oben(oben);

        var von = karte.IndexBei(Math.Max(k.FensterVon, 0));
        var bis = von;
        var breiteste = 0d;
        // At most 2000 items are measured per pass.
        for (var lage = karte.Oben(von); bis < n && bis - von < 2000 && lage < k.FensterBis; bis++)
        {
            var (bezug, gegenlage) = k.Miss(bis, k.Quer, double.PositiveInfinity);
            karte.Setze(bis, gegenlage + abstand);
            breiteste = Math.Max(breiteste, bezug);
            lage += gegenlage + abstand;
        }
        var querKnapp = double.IsFinite(k.Quer);
        // The cross size is the available width when bounded, otherwise the widest measured item;
        // the along size excludes the spacing.
        for (var i = von; i < bis; i++)
            k.Platziere(i, 0, karte.Oben(i), querKnapp ? k.Quer : breiteste, Math.Max(karte.Hoehe(i) - abstand, 0));

        Gesamt(k, karte, abstand);
        k.GesamtQuer = querKnapp ? k.Quer : breiteste;
        k.Versatz = amEnde ? k.GesamtLaengs - k.Sicht : karte.Oben(oben) + rest;

        if (k.Ziel >= 0)
            ZeigeZiel(k, karte, abstand);
        k.BegrenzeVersatz();
    }

    /// <summary>Gesamtausmass aus der Zeilenhoehenkarte, ohne den letzten Abstand.</summary>
    private static void Gesamt(LayoutKontext k, Zeilenhoehen karte, double abstand)
    {
        k.GesamtLaengs = Math.Max(karte.Gesamt - abstand, 0);   // geschaetzt, bis alle Elemente befragt sind
    }

    private static void ZeigeZiel(LayoutKontext k, Zeilenhoehen karte, double abstand)
    {
        // A target past the end is clamped to the last item.
        var ziel = Math.Min(k.Ziel, k.Anzahl - 1);
        var lage = karte.Oben(ziel);
        k.Zeige(lage, lage + Math.Max(karte.Hoehe(ziel) - abstand, 0));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Ordnet die Elemente in Spalten, jeweils unter die kuerzeste, virtualisiert: nur der sichtbare
/// Bereich wird erfragt, die uebrige Flaeche geschaetzt.</summary>
public sealed class StaggeredLayout : VirtualizingLayout
{
    private Orientation _orientation = Orientation.Vertical;
    private double _spaltenBreite = 250;
    private double _spaltenAbstand;
    private double _zeilenAbstand;

    private sealed class Zustand
    {
        /// <summary>Lage je Element: Spalte, Start und Groesse (je Rolllage auf den Datensatzblock bezogen).</summary>
        public readonly List<(int Spalte, double Laengs, double Quer)> Lagen = [];

        /// <summary>Elemente je Spalte, nach der Platzierungsfolge des Datensatzblocks geordnet.</summary>
        public List<int>[] Spalten = [];
        public double[] Ende = [];

        /// <summary>Breite einer Spalte im letzten Lauf.</summary>
        public double Breite;

        /// <summary>Querlage, in der die Spalten gebrochen wurden; NaN erzwingt den ersten Lauf.</summary>
        public double Quer = double.NaN;

        public void Neu(int spalten)
        {
            Lagen.Clear();
            Spalten = new List<int>[spalten];
            for (var i = 0; i < spalten; i++)
                Spalten[i] = [];
            Ende = new double[spalten];
        }

        /// <summary>Kuerzt ab <paramref name="ab" /> und uebernimmt die Hoehenstaende in <see cref="Ende" />.</summary>
        public void Kuerze(int ab)
        {
            ab = Math.Clamp(ab, 0, Lagen.Count);
            Lagen.RemoveRange(ab, Lagen.Count - ab);
            foreach (var s in Spalten)
                s.Clear();
            Array.Clear(Ende);
            for (var i = 0; i < Lagen.Count; i++)
            {
                var (spalte, y, hoehe) = Lagen[i];
                Spalten[spalte].Add(i);
                Ende[spalte] = y + hoehe;
            }
        }
    }

    public new Orientation Orientation
    {
        get => _orientation;
        set => Setze(ref _orientation, value);
    }

    /// <summary>Wunschbreite einer Spalte; es wird eine Spalte mehr gerichtet, sobald der Platz fuer eine weitere
    /// ausreicht.</summary>
    public double DesiredColumnWidth
    {
        get => _spaltenBreite;
        set => Setze(ref _spaltenBreite, value is > 0 && double.IsFinite(value) ? value
            : throw new ArgumentOutOfRangeException(nameof(value), value, "Erwartet eine endliche Zahl grösser als 0."));
    }

    public double ColumnSpacing
    {
        get => _spaltenAbstand;
        set => Setze(ref _spaltenAbstand, value);
    }

    public double RowSpacing
    {
        get => _zeilenAbstand;
        set => Setze(ref _zeilenAbstand, value);
    }

    internal override bool RolltWaagrecht => _orientation == Orientation.Horizontal;

    internal override object NeuerZustand() => new Zustand();

    internal override void ElementeGeaendert(object? zustand, int ab)
    {
        if (zustand is not Zustand z || z.Spalten.Length == 0)
            return;
        z.Kuerze(ab < 0 ? 0 : ab);
    }

    internal override void Miss(LayoutKontext k)
    {
        var z = (Zustand)k.Zustand!;
        var n = k.Anzahl;
        if (n == 0)
        {
            (z.Quer, k.GesamtLaengs, k.GesamtQuer, k.Versatz) = (double.NaN, 0, 0, 0);
            return;
        }

        // Nach einem Schwund der Quelle ueberzaehlige Lagen verwerfen
        if (z.Lagen.Count > n)
            z.Kuerze(n);

        if (z.Quer != k.Quer || z.Spalten.Length == 0)
        {
            int spalten;
            if (double.IsFinite(k.Quer))
                spalten = Math.Max(1,
                    (int)Math.Min(Math.Floor((k.Quer + _spaltenAbstand) / (_spaltenBreite + _spaltenAbstand)), 10000));
            else
                spalten = 1;
            z.Quer = k.Quer;
            z.Breite = double.IsFinite(k.Quer) ? Math.Max((k.Quer - (_spaltenAbstand * (spalten - 1))) / spalten, 0) : _spaltenBreite;
            z.Neu(spalten);
        }

        if (k.Ziel >= 0)
            Erweitere(k, z, Math.Min(k.Ziel, n - 1) + 1, double.NegativeInfinity);
        Erweitere(k, z, 0, k.FensterBis);
        Gesamt(k, z, n);
        if (k.Ziel >= 0)
            ZeigeZiel(k, z, Math.Min(k.Ziel, n - 1));
        k.BegrenzeVersatz();

        // Zweiter Durchgang: im Bereich befragtes Element bestaetigt seine Groesse; weicht diese ab, liegt ab dem
        // Element alles andere in der falschen Spalte und wird beim naechsten Lauf neu befragt.
        Erweitere(k, z, 0, k.FensterBis);
        var sichtbare = Sichtbare(z, k.FensterVon, k.FensterBis);
        var ersteAbweichung = -1;
        foreach (var i in sichtbare)
        {
            var gemessen = k.Miss(i, z.Breite, double.PositiveInfinity);
            if (gemessen.Gegenlage != z.Lagen[i].Quer && (ersteAbweichung < 0 || i < ersteAbweichung))
                ersteAbweichung = i;
        }

        if (ersteAbweichung >= 0)
        {
            z.Kuerze(ersteAbweichung);
            Erweitere(k, z, 0, k.FensterBis);
            sichtbare = Sichtbare(z, k.FensterVon, k.FensterBis);
            foreach (var i in sichtbare)
                k.Miss(i, z.Breite, double.PositiveInfinity);
        }

        foreach (var i in sichtbare)
        {
            var (spalte, laengs, quer) = z.Lagen[i];
            k.Platziere(i, spalte * (z.Breite + _spaltenAbstand), laengs, z.Breite, quer);
        }
        Gesamt(k, z, n);
        if (k.Ziel >= 0)
            ZeigeZiel(k, z, Math.Min(k.Ziel, n - 1));
        k.BegrenzeVersatz();
    }

    /// <summary>Richtet Elemente aus dem Datensatzblock in die jeweils kuerzeste Spalte ein, bis der Stand
    /// <paramref name="bisLaengs" /> erreicht ist oder Element <paramref name="bisIndex" /> eingerichtet ist.</summary>
    private void Erweitere(LayoutKontext k, Zustand z, int bisIndex, double bisLaengs)
    {
        for (var sicher = 0; z.Lagen.Count < k.Anzahl;)
        {
            var spalte = Kuerzeste(z);
            if (z.Lagen.Count >= bisIndex && z.Ende[spalte] >= bisLaengs)
                break;
            if (double.IsPositiveInfinity(bisLaengs) && sicher++ >= 2000)
                break;
            var index = z.Lagen.Count;
            var (bezug, gegenlage) = k.Groesse(index, z.Breite, double.PositiveInfinity);
            var start = z.Spalten[spalte].Count == 0 ? 0 : z.Ende[spalte] + _zeilenAbstand;
            z.Lagen.Add((spalte, start, gegenlage));
            z.Spalten[spalte].Add(index);
            z.Ende[spalte] = start + gegenlage;
        }
    }

    /// <summary>Liefert die Spalte mit dem kuerzesten Stand, die erste bei Gleichstand.</summary>
    private static int Kuerzeste(Zustand z)
    {
        var kuerzeste = 0;
        for (var i = 1; i < z.Ende.Length; i++)
            if (z.Ende[i] < z.Ende[kuerzeste])
                kuerzeste = i;
        return kuerzeste;
    }

    /// <summary>Elemente aller Spalten, die den Bereich von <paramref name="von" /> bis <paramref name="bis" />
    /// schneiden, nach Index geordnet.</summary>
    private static List<int> Sichtbare(Zustand z, double von, double bis)
    {
        var sichtbare = new List<int>();
        foreach (var spalte in z.Spalten)
        {
            var unten = 0;
            var oben = spalte.Count - 1;
            var schneidet = spalte.Count;               // erstes Element mit Lage + Hoehe > von wird Schranke
            while (unten <= oben)
            {
                var mitte = (unten + oben) >>> 1;
                var (_, lage, hoehe) = z.Lagen[spalte[mitte]];
                if (lage + hoehe > von)
                {
                    schneidet = mitte;
                    oben = mitte - 1;
                }
                else
                    unten = mitte + 1;
            }
            for (var i = schneidet; i < spalte.Count && z.Lagen[spalte[i]].Laengs < bis && sichtbare.Count < 2000; i++)
                sichtbare.Add(spalte[i]);
        }
        sichtbare.Sort();
        return sichtbare;
    }

    /// <summary>Blendet das Ziel ein, sofern seine Lage bereits feststeht.</summary>
    private static void ZeigeZiel(LayoutKontext k, Zustand z, int ziel)
    {
        if (ziel >= z.Lagen.Count)
            return;         // steht der Stand noch nicht fest, wird das Element spaeter eingerichtet
        var (_, laengs, hoehe) = z.Lagen[ziel];
        k.Zeige(laengs, laengs + hoehe);
    }

    /// <summary>Gesamtausmass: die laengste Spalte und geschaetzt so viel mehr, wie Elemente fehlen, je
    /// mittlerem Stand.</summary>
    private void Gesamt(LayoutKontext k, Zustand z, int n)
    {
        var spalten = z.Spalten.Length;
        k.GesamtQuer = (spalten * z.Breite) + ((spalten - 1) * _spaltenAbstand);

        var genau = z.Ende.Length == 0 ? 0d : z.Ende.Max();
        var befragt = z.Lagen.Count;
        if (befragt >= n || befragt == 0)
        {
            k.GesamtLaengs = genau;
            return;
        }
        var mittel = 0d;
        foreach (var h in z.Ende)
            mittel += h + _zeilenAbstand;
        k.GesamtLaengs = genau + ((n - befragt) * (mittel / befragt) / spalten);
    }
}

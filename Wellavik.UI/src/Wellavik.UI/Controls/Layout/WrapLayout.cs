using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Reiht die Elemente nebeneinander ein und bricht am Rand der sichtbaren Fläche um — die
/// gerollte <b>Verpackung</b>. Jedes Element behält seine eigengemessene Größe; die
/// Zeilen- bzw. Spaltenhöhe richtet sich jeweils nach dem höchsten Element in dieser
/// Zeile. Die Rollrichtung wählt sich aus der Orientierung: <see cref="Orientation.Horizontal"/> bringt Zeilen,
/// die nach unten durchrollen, <see cref="Orientation.Vertical"/> bildet entsprechend
/// Spalten, die nach rechts durchrollen.
/// </summary>
/// <remarks>
/// Die Zeilenbildung wird fortlaufend aufgebaut und nur bis zum Ende der Sicht gemessen;
/// für noch nicht gemessene Elemente wird die Gesamtlänge aus den bisherigen Zeilen
/// geschätzt. Eine geänderte Querausdehnung baut die Zeilen neu.
/// </remarks>
public sealed class WrapLayout : VirtualizingLayout
{
  /// <summary>
  /// Der Messstand einer Ansicht: die gemessenen Größen je Element (<c>Q</c>/<c>L</c>), die
  /// Querlage je Element (<c>LageQ</c>), die Zeilen des Umbruchs und die Querausdehnung
  /// der laufenden Zeile (<c>ZeileQ</c>).
  /// </summary>
  private sealed class Zustand()
  {
    /// <summary>
    /// Q and L hold one entry per measured element, from index 0 on without gaps. LageQ and Zeilen
    /// cover a prefix of these entries and are rebuilt by Ordne.
    /// </summary>
    public readonly List<double> Q = [];
    public readonly List<double> L = [];
    public readonly List<double> LageQ = [];
    /// <summary>
    /// Die Zeilen des Umbruchs — der Index des ersten Elements, die Oberkante und die
    /// Höhe je Zeile. Damit findet sich die Zeile eines Elements über eine binäre Suche.
    /// </summary>
    public readonly List<(int Index, double Oben, double Hoehe)> Zeilen = [];
    public double ZeileQ;
    /// <summary>
    /// NaN compares unequal to every value, so the first Miss always rebuilds the rows.
    /// </summary>
    public double Quer = double.NaN;

    /// <summary>
    /// Verwirft die Messungen ab dem Index <paramref name="ab"/> und die ganze Zeilenbildung.
    /// </summary>
    public void Kuerze(int ab)
    {
      // Measurements before ab are kept. The rows are cleared completely, because every row after
      // a changed element may break differently.
      ab = Math.Clamp(ab, 0, Q.Count);
      Q.RemoveRange(ab, Q.Count - ab);
      L.RemoveRange(ab, L.Count - ab);
      Zeilen.Clear();
      LageQ.Clear();
      ZeileQ = 0;
    }
  }

  private Orientation _orientation;
  private double _abstandWaagrecht;
  private double _abstandSenkrecht;

  /// <summary>Gibt die Rollrichtung der Zeilenbildung vor — siehe <see cref="WrapLayout"/>.</summary>
  public Orientation Orientation
  {
    get => _orientation;
    set => Setze(ref _orientation, value);
  }

  /// <summary>Gibt den waagrechten Abstand der Elemente vor.</summary>
  public double HorizontalSpacing
  {
    get => _abstandWaagrecht;
    set => Setze<double>(ref _abstandWaagrecht, value);
  }

  /// <summary>Gibt den senkrechten Abstand der Elemente vor.</summary>
  public double VerticalSpacing
  {
    get => _abstandSenkrecht;
    set => Setze<double>(ref _abstandSenkrecht, value);
  }

  #region Anordnung

  internal override bool RolltWaagrecht => _orientation == Orientation.Vertical;

  internal override object? NeuerZustand() => new Zustand();

  internal override void ElementeGeaendert(object?
    zustand,
    int ab)
  {
    // Verwirft die Messungen ab dem geänderten Index; ein negativer Wert verwirft den
    // ganzen Stand.
    if (zustand is Zustand z)
      z.Kuerze(ab < 0 ? 0 : ab);
  }

  internal override void Miss(LayoutKontext k)
  {
    var z = (Zustand)k.Zustand!;
    int n = k.Anzahl;

    // Entfallene Elemente fallen aus dem Stand.
    if (z.Q.Count > n)
      z.Kuerze(n);

    if (n == 0)
    {
      k.GesamtLaengs = k.GesamtQuer = k.Versatz = 0;
      return;
    }

    bool waagrecht = _orientation == Orientation.Horizontal;
    double abstandQ = waagrecht ? _abstandWaagrecht : _abstandSenkrecht;
    double abstandL = waagrecht ? _abstandSenkrecht : _abstandWaagrecht;

    // Eine geänderte Querausdehnung baut die Zeilenbildung neu: die alten Zeilenbrüche
    // gelten nicht mehr.
    if (z.Quer != k.Quer)
    {
      z.Quer = k.Quer;
      z.Zeilen.Clear();
      z.LageQ.Clear();
    }

    // Ordne has to catch up first. MissNaechstes appends the next element and expects LageQ to
    // cover every measured element.
    Ordne(z, abstandQ, abstandL);
    if (k.Ziel >= 0)
      ErweitereBisIndex(k, z, abstandQ, abstandL, Math.Min(k.Ziel, n - 1));
    ErweitereBisLage(k, z, abstandQ, abstandL, k.FensterBis);
    Gesamt(k, z, abstandL, n);

    if (k.Ziel >= 0)
      ZeigeZiel(k, z, Math.Min(k.Ziel, n - 1));
    k.BegrenzeVersatz();
    // The rows are extended again because ZeigeZiel and BegrenzeVersatz ran in between and
    // FensterBis is read anew.
    ErweitereBisLage(k, z, abstandQ, abstandL, k.FensterBis);

    // Ab der ersten sichtbaren Zeile die Elemente im Fenster neu messen.
    int erste = ZeileBei(z, Math.Max(k.FensterVon, 0));
    int von = z.Zeilen.Count == 0 ? 0 : z.Zeilen[erste].Index;
    int bis = von;
    int erneut = -1;
    // The loop stops at the window end, at the last measured element, or after 2000 elements.
    // erneut keeps the first index whose size differed.
    while (bis < z.Q.Count && bis - von < 2000 && ZeilenOben(z, bis) < k.FensterBis)
    {
      var (q, l) = k.Miss(bis, double.PositiveInfinity, double.PositiveInfinity);
      if (q != z.Q[bis] || l != z.L[bis])
        if (erneut < 0)
          erneut = bis;
      (z.Q[bis], z.L[bis]) = (q, l);
      bis++;
    }

    // Hat sich eine Messung verändert, werden die Zeilen aus den neuen Größen neu gebildet.
    if (erneut >= 0)
    {
      // The rows are rebuilt from index 0, so the placement below uses positions derived from the
      // new sizes.
      z.Zeilen.Clear();
      z.LageQ.Clear();
      Ordne(z, abstandQ, abstandL);
    }

    for (int i = von; i < bis; i++)
      k.Platziere(i, z.LageQ[i], ZeilenOben(z, i), z.Q[i], z.L[i]);
    Gesamt(k, z, abstandL, n);

    // This is repeated because rebuilt row heights can move the target row.
    if (k.Ziel >= 0)
      ZeigeZiel(k, z, Math.Min(k.Ziel, n - 1));
    k.BegrenzeVersatz();
  }

  #region Zeilen

  /// <summary>
  /// Erweitert die Zeilenbildung, bis die letzte Zeile die Lage <paramref name="bis"/>
  /// erreicht (oder alle Elemente gemessen sind; bei unendlicher Lage höchstens 2000 weitere).
  /// </summary>
  private static void ErweitereBisLage(
    LayoutKontext k,
    Zustand z,
    double abstandQ,
    double abstandL,
    double bis)
  {
    int bemessen = 0;
    // The 2000 count only advances when bis is infinite, because the short-circuit skips it
    // otherwise. With a finite bis, only the row tops and the element count end the loop.
    while (z.Q.Count < k.Anzahl
      && (z.Zeilen.Count == 0 || z.Zeilen[^1].Oben < bis)
      && (double.IsFinite(bis) || bemessen++ < 2000))
      MissNaechstes(k, z, abstandQ, abstandL);
  }

  /// <summary>
  /// Erweitert die Zeilenbildung, bis das Element am Index <paramref name="ziel"/> gemessen ist.
  /// </summary>
  private static void ErweitereBisIndex(
    LayoutKontext k,
    Zustand z,
    double abstandQ,
    double abstandL,
    int ziel)
  {
    // ziel is inclusive.
    while (z.Q.Count < k.Anzahl && z.Q.Count <= ziel)
      MissNaechstes(k, z, abstandQ, abstandL);
  }

  /// <summary>
  /// Misst das jeweils nächste Element und reiht es in die Zeilenbildung ein.
  /// </summary>
  private static void MissNaechstes(
    LayoutKontext k,
    Zustand z,
    double abstandQ,
    double abstandL)
  {
    int i = z.Q.Count;
    var (q, l) = k.Groesse(i, double.PositiveInfinity, double.PositiveInfinity);
    z.Q.Add(q);
    z.L.Add(l);
    Setze(z, i, abstandQ, abstandL);
  }

  /// <summary>
  /// Reiht die noch nicht eingereihten Elemente ein: Passt das Element in die laufende
  /// Zeile, wird sie fortgesetzt; sonst fängt eine neue an.
  /// </summary>
  private static void Ordne(
    Zustand z,
    double abstandQ,
    double abstandL)
  {
    if (z.LageQ.Count == 0)
    {
      z.Zeilen.Clear();
      z.ZeileQ = 0;
    }
    for (int i = z.LageQ.Count; i < z.Q.Count; i++)
      Setze(z, i, abstandQ, abstandL);
  }

  /// <summary>
  /// This expects i to equal LageQ.Count, so elements are placed strictly in order.
  /// </summary>
  private static void Setze(
    Zustand z,
    int i,
    double abstandQ,
    double abstandL)
  {
    double q = z.Q[i];
    double l = z.L[i];
    if (z.Zeilen.Count == 0)
    {
      z.Zeilen.Add((i, 0, l));
      z.ZeileQ = q;
      z.LageQ.Add(0);
      return;
    }
    var zeile = z.Zeilen[^1];
    // The 1e-9 tolerance keeps an element that fills the row exactly in that row despite rounding.
    // Example: at 300 across with spacing 10, widths of 100 lie at 0 and 110, and a third would
    // end at 320 and so starts a new row. The first element of a row is taken even when it is
    // wider than Quer.
    if (z.ZeileQ + abstandQ + q <= z.Quer + 1e-9)
    { // Einreihen in die laufende Zeile
      z.LageQ.Add(z.ZeileQ + abstandQ);
      z.ZeileQ += abstandQ + q;
      z.Zeilen[^1] = zeile with { Hoehe = Math.Max(zeile.Hoehe, l) };
    }
    else
    { // neue Zeile unterhalb der letzten
      // The new row's top is the previous top plus that row's height plus the spacing.
      z.Zeilen.Add((i, zeile.Oben + zeile.Hoehe + abstandL, l));
      z.ZeileQ = q;
      z.LageQ.Add(0);
    }
  }

  /// <summary>Binäre Suche der letzten Zeile, deren Oberkante höchstens <paramref name="laengs"/> ist.</summary>
  private static int ZeileBei(Zustand z,
    double laengs)
  {
    // This relies on Oben rising with each row. It returns 0 for an empty list or for a position
    // above the first row.
    int von = 0,
      bis = z.Zeilen.Count - 1,
      erste = 0;
    while (von <= bis)
    {
      // The unsigned shift gives the right midpoint even if von + bis overflows int.
      int mitte = (von + bis) >>> 1;
      if (z.Zeilen[mitte].Oben <= laengs)
      {
        erste = mitte;
        von = mitte + 1;
      }
      else
        bis = mitte - 1;
    }
    return erste;
  }

  /// <summary>Binäre Suche der Zeile, in der das Element am Index <paramref name="index"/> liegt.</summary>
  private static int ZeileVon(Zustand z,
    int index)
  {
    // This relies on Index rising with each row. It returns 0 for an empty list, so ZeilenOben
    // needs at least one row.
    int von = 0,
      bis = z.Zeilen.Count - 1,
      erste = 0;
    while (von <= bis)
    {
      int mitte = (von + bis) >>> 1;
      if (z.Zeilen[mitte].Index <= index)
      {
        erste = mitte;
        von = mitte + 1;
      }
      else
        bis = mitte - 1;
    }
    return erste;
  }

  private static double ZeilenOben(Zustand z,
    int index) => z.Zeilen[ZeileVon(z, index)].Oben;

  /// <summary>
  /// Zeigt die ganze Zeile des Ziel-Elements — Oberkante bis Unterkante.
  /// </summary>
  private static void ZeigeZiel(LayoutKontext k,
    Zustand z,
    int ziel)
  {
    // A target that has not been measured yet has no row, so it is skipped.
    if (ziel >= z.Q.Count)
      return;
    var zeile = z.Zeilen[ZeileVon(z, ziel)];
    k.Zeige(zeile.Oben, zeile.Oben + zeile.Hoehe);
  }

  #endregion

  /// <summary>
  /// Die Gesamtgröße: quer die verfügbare Ausdehnung (oder die breiteste Zeile), längs die
  /// Zeilen — bei noch nicht gemessenen Elementen geschätzt.
  /// </summary>
  private void Gesamt(LayoutKontext k,
    Zustand z,
    double abstandL,
    int n)
  {
    double q = 0;
    // This needs a cross position for every measured element.
    for (int i = 0; i < z.Q.Count; i++)
      q = Math.Max(q, z.LageQ[i] + z.Q[i]);
    k.GesamtQuer = double.IsFinite(k.Quer) ? Math.Max(k.Quer, 0) : q;

    if (z.Zeilen.Count == 0)
    {
      k.GesamtLaengs = 0;
      return;
    }
    var letzte = z.Zeilen[^1];
    if (z.Q.Count >= n)
    {
      k.GesamtLaengs = letzte.Oben + letzte.Hoehe;
      return;
    }
    // Noch nicht alle Elemente gemessen: die übrigen in Zeilen wie die bisherigen schätzen.
    int zeilen = z.Zeilen.Count - 1,
      bemessen = letzte.Index;
    // With a single row, its element count serves as the elements per row. Example: 5 measured
    // elements and n = 23 give ceil(18 / 5) = 4 more rows of its height plus spacing.
    if (zeilen == 0)
      k.GesamtLaengs = letzte.Oben + letzte.Hoehe + Math.Ceiling((n - z.Q.Count) / (double)z.Q.Count) * (letzte.Hoehe + abstandL);
    else
    {
      // bemessen counts the elements in the finished rows before the last, and letzte.Oben /
      // zeilen is their average height including spacing. Example: 12 elements in 3 rows,
      // letzte.Oben 330 and n = 50 give 4 per row and 110 per row, so ceil(38 / 4) = 10 and the
      // length is 330 + 1100 - 10 = 1420.
      double proZeile = bemessen / (double)zeilen,
        hoehe = letzte.Oben / zeilen;
      k.GesamtLaengs = letzte.Oben + Math.Ceiling((n - bemessen) / proZeile) * hoehe - abstandL;
    }
  }
  #endregion
}

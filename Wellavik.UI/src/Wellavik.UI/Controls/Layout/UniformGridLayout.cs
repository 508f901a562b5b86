using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Reiht die Elemente in gleich große, geordnet angeordnete Zellen ein — wie eine
/// <b>Tabelle</b>. Die Anzahl der Spalten (bzw. Zeilen) wird aus der verfügbaren Breite (bzw.
/// Höhe), der Mindestgröße einer Zelle und den Abständen <b>errechnet</b>;
/// <see cref="MaximumRowsOrColumns"/> begrenzt sie.
/// </summary>
/// <remarks>
/// Mit <see cref="Orientation.Horizontal"/> werden Spalten gebildet, die nach unten
/// durchrollen (tabellenartig von oben nach unten); mit
/// <see cref="Orientation.Vertical"/> entsprechend Zeilen, die nach rechts durchrollen.
/// </remarks>
public sealed class UniformGridLayout : VirtualizingLayout
{
  private Orientation _orientation;
  private double _minBreite;
  private double _minHoehe;
  private double _zeilenAbstand;
  private double _spaltenAbstand;
  private int _hoechstens;
  private UniformGridLayoutItemsStretch _streckung = UniformGridLayoutItemsStretch.None;

  /// <summary>
  /// Gibt die Rollrichtung vor: <see cref="Orientation.Horizontal"/> baut Spalten und
  /// rollt nach unten; <see cref="Orientation.Vertical"/> baut Zeilen und rollt nach
  /// rechts.
  /// </summary>
  public Orientation Orientation
  {
    get => _orientation;
    set => Setze(ref _orientation, value);
  }

  /// <summary>
  /// Gibt die Mindestbreite einer Zelle vor.
  /// </summary>
  public double MinItemWidth
  {
    get => _minBreite;
    set => Setze<double>(ref _minBreite, value);
  }

  /// <summary>
  /// Gibt die Mindesthöhe einer Zelle vor.
  /// </summary>
  public double MinItemHeight
  {
    get => _minHoehe;
    set => Setze<double>(ref _minHoehe, value);
  }

  /// <summary>
  /// Gibt den Mindestabstand zwischen zwei Zeilen vor.
  /// </summary>
  public double MinRowSpacing
  {
    get => _zeilenAbstand;
    set => Setze<double>(ref _zeilenAbstand, value);
  }

  /// <summary>
  /// Gibt den Mindestabstand zwischen zwei Spalten vor.
  /// </summary>
  public double MinColumnSpacing
  {
    get => _spaltenAbstand;
    set => Setze<double>(ref _spaltenAbstand, value);
  }

  /// <summary>
  /// Gibt die Höchstzahl der Spalten (horizontal) bzw. Zeilen (vertikal) vor.
  /// </summary>
  /// <remarks>
  /// Der Wert ist eine echte <b>Höchstgrenze</b>: Die Spalten- bzw. Zeilenzahl
  /// passt sich der tatsächlichen Breite bzw. Höhe an, geht aber nie über
  /// diesen Wert hinaus. <c>0</c> hebt die Grenze auf — so viele, wie passen.
  /// Die andere Dimension ergibt sich dann aus der Mindestgröße und den Abständen.
  /// </remarks>
  public int MaximumRowsOrColumns
  {
    get => _hoechstens;
    set
    {
      // 0 stays allowed and lifts the limit.
      ArgumentOutOfRangeException.ThrowIfNegative(value);
      Setze(ref _hoechstens, value);
    }
  }

  /// <summary>
  /// Regelt, wie die Zellen in die verfügbare Breite bzw. Höhe eingepasst werden.
  /// </summary>
  /// <remarks>
  /// •  <see cref="UniformGridLayoutItemsStretch.None"/> (Vorgabe): Jede Zelle hat die bemessene
  ///    Mindestbreite; am rechten Rand kann ein ungenutzter Restbereich entstehen.
  /// •  <see cref="UniformGridLayoutItemsStretch.Fill"/>: Die Breite jeder Zelle wird
  ///    vergrößert, sodass die Zellen die verfügbare Breite vollständig ausfüllen. Die Höhe
  ///    jeder Zelle bleibt dabei unverändert.
  /// •  <see cref="UniformGridLayoutItemsStretch.Uniform"/>: Die Breite jeder Zelle wird
  ///    vergrößert, und die Höhe jeder Zelle wird im selben Verhältnis vergrößert, sodass
  ///    das Seitenverhältnis der Zelle erhalten bleibt. Die verfügbare Breite wird
  ///    vollständig ausgefüllt.
  /// </remarks>
  public UniformGridLayoutItemsStretch ItemsStretch
  {
    get => _streckung;
    set
    {
      // Casting to uint turns negative values into large ones, so this one comparison rejects
      // values below zero as well as values above Uniform.
      if ((uint)value > (uint)UniformGridLayoutItemsStretch.Uniform)
        throw new ArgumentOutOfRangeException(nameof(value));
      Setze(ref _streckung, value);
    }
  }

  /// <summary>
  /// Die Zellgröße des Rasters, aus dem ersten Element gemessen.
  /// </summary>
  /// <remarks>
  /// <see cref="ElementeGeaendert"/> verwirft sie, sobald sich die Elemente ab dem ersten
  /// ändern; die nächste Anordnung misst sie dann neu.
  /// </remarks>
  private sealed class Zustand
  {
    /// <summary>
    /// NaN marks a cell size that has not been measured yet. Miss then measures element 0 again.
    /// </summary>
    public double ZelleQuer = double.NaN;
    public double ZelleLaengs = double.NaN;
  }

  #region Anordnung

  internal override bool RolltWaagrecht => _orientation == Orientation.Vertical;

  internal override object NeuerZustand() => new Zustand();

  /// <summary>
  /// A negative index counts as a change at the start, so it also discards the cell size. Changes
  /// from index 1 on keep it.
  /// </summary>
  internal override void ElementeGeaendert(object zustand,
    int ab)
  {
    // Ein Wechsel ab dem ersten Element könnte eine neue Zellgröße mitbringen — die
    // Zellgröße also neu messen.
    if (zustand is Zustand z && ab <= 0)
      z.ZelleQuer = z.ZelleLaengs = double.NaN;
  }

  internal override void Miss(LayoutKontext k)
  {
    var z = (Zustand)k.Zustand;
    int n = k.Anzahl;

    // With no elements there is no element 0 to measure, so the totals are zeroed before the cell
    // size is read.
    if (n == 0)
    {
      k.GesamtLaengs = k.GesamtQuer = k.Versatz = 0;
      return;
    }

    bool waagrecht = _orientation == Orientation.Horizontal;
    double minQ = waagrecht ? _minBreite : _minHoehe;
    double minL = waagrecht ? _minHoehe : _minBreite;
    double spaltenAbstand = waagrecht ? _spaltenAbstand : _zeilenAbstand;
    double reihenAbstand = waagrecht ? _zeilenAbstand : _spaltenAbstand;

    if (double.IsNaN(z.ZelleQuer))
      (z.ZelleQuer, z.ZelleLaengs) = k.Groesse(0, double.PositiveInfinity,
        double.PositiveInfinity);

    // The floor of 1 keeps the divisions below finite even when the measured size, the minimum and
    // the spacing are all 0.
    double zelleQ = Math.Max(Math.Max(z.ZelleQuer, minQ), 1);
    double zelleL = Math.Max(Math.Max(z.ZelleLaengs, minL), 1);

    // So viele Zellen passen in den verfügbaren Querraum — eine echte
    // Höchstgrenze, die nie überschritten wird.
    bool quer = double.IsFinite(k.Quer);
    // Example: 330 across, cell 100 and spacing 10 give floor(340 / 110) = 3 columns, which take
    // 320. Without a finite cross space, every element gets its own column.
    long spalten =
      quer
      ? Math.Max(1, (long)Math.Floor((k.Quer + spaltenAbstand) / (zelleQ + spaltenAbstand)))
      : n;
    if (_hoechstens > 0)
      spalten = Math.Min(spalten, _hoechstens);
    // n is at least 1 here, so the count ends between 1 and n and fits in an int.
    spalten = Math.Clamp(spalten, 1, Math.Max(n, 1));
    int spaltenI = (int)spalten;

    // Einpassen in die verfügbare Größe: Die Zellen werden um einen bruchteiligen
    // Rest gestreckt, sodass die Zellen die verfügbare Breite bzw. Höhe ausfüllen.
    if (quer && _streckung != UniformGridLayoutItemsStretch.None)
    {
      // Example: 330 across, 3 columns and spacing 10 give (330 - 20) / 3 ≈ 103.3. With Uniform, a
      // 100 by 50 cell becomes about 103.3 by 51.7.
      double breite = Math.Max(
        (k.Quer - spaltenAbstand * (spaltenI - 1)) / spaltenI, 1);
      if (_streckung == UniformGridLayoutItemsStretch.Uniform)
        zelleL *= breite / zelleQ; // Seitenverhältnis der Zelle bleibt erhalten
      zelleQ = breite;
    }

    // This rounds up: 7 elements in 3 columns give 3 rows, and the last row is only partly filled.
    long zeilen = (n + spalten - 1) / spalten;
    double reihe = zelleL + reihenAbstand;

    // The last row has no spacing after it, hence one spacing less.
    k.GesamtLaengs = zeilen * reihe - reihenAbstand;
    k.GesamtQuer = spaltenI * zelleQ + (spaltenI - 1) * spaltenAbstand;

    if (k.Ziel >= 0)
    {
      // A target beyond the last element is treated as the last element. The whole row of the
      // target is brought into view.
      long zeile = Math.Min(k.Ziel, n - 1) / spaltenI;
      k.Zeige(zeile * reihe, zeile * reihe + zelleL);
    }
    // This runs after Zeige and before the window is read below.
    k.BegrenzeVersatz();

    long von = (long)Math.Floor(Math.Max(k.FensterVon, 0) / reihe);
    long bisZeile =
      double.IsFinite(k.FensterBis) ? (long)Math.Floor(k.FensterBis / reihe) : zeilen - 1;
    bisZeile = Math.Min(bisZeile, zeilen - 1);

    // Nur sichtbare ODER vorgeladene Zeilen bemessen und anordnen.
    int miss = 0;
    // The limit is checked once per row, so a started row is always finished. Up to spaltenI - 1
    // more elements than MaxElemente can therefore be measured.
    for (long zeile = von; zeile <= bisZeile && miss < LayoutKontext.MaxElemente; zeile++)
      for (int sp = 0; sp < spaltenI; sp++)
      {
        long i = zeile * spaltenI + sp;
        // This stops at the end of a partly filled last row.
        if (i >= n)
          break;
        k.Miss((int)i, zelleQ, zelleL);
        k.Platziere((int)i, sp * (zelleQ + spaltenAbstand), zeile * reihe, zelleQ, zelleL);
        miss++;
      }
  }

  #endregion
}

namespace Wellavik.UI.Layout;

/// <summary>
/// Was ein Wert einer Spurlänge bedeutet: ein fester Platz in Pixeln, ein automatischer
/// Platz oder ein Anteil am übrigen Platz.
/// </summary>
public enum GridUnitType : byte
{
  /// <summary>Der beanspruchte Platz des Inhalts entscheidet.</summary>
  Auto,
  /// <summary>Ein fester Platz in Pixeln.</summary>
  Pixel,
  /// <summary>Ein Anteil am übrigen Platz.</summary>
  Star
}

/// <summary>
/// Die Länge einer Spur des Grids: Art und Wert. Pixel in Pixeln, Auto nach dem, was der
/// Inhalt verlangt, Star ein Gewicht.
/// </summary>
public readonly record struct GridLength : IEquatable<GridLength>
{
  /// <summary>
  /// default(GridLength) is Auto with Value 0, because Auto is the first enum member.
  /// </summary>
  private readonly double _wert;
  /// <summary>
  /// Record equality compares both value and kind, so Auto and Star(1) differ although both have
  /// Value 1.
  /// </summary>
  private readonly GridUnitType _art;

  private GridLength(double wert, GridUnitType art)
  {
    _wert = wert;
    _art = art;
  }

  /// <summary>Der Wert: Pixel, Gewicht oder, bei Auto, 1.</summary>
  public double Value => _wert;

  /// <summary>Was der Wert bedeutet.</summary>
  public GridUnitType GridUnitType => _art;

  /// <summary>Ob die Länge fest in Pixeln gilt.</summary>
  public bool IsAbsolute => GridUnitType == GridUnitType.Pixel;

  /// <summary>Ob der beanspruchte Platz des Inhalts entscheidet.</summary>
  public bool IsAuto => GridUnitType == GridUnitType.Auto;

  /// <summary>Ob ein Anteil am übrigen Platz gilt.</summary>
  public bool IsStar => GridUnitType == GridUnitType.Star;

  /// <summary>Automatische Länge: so viel Platz wie der Inhalt verlangt.</summary>
  public static GridLength Auto => new(1, GridUnitType.Auto);

  /// <summary>Feste Länge in Pixeln; negativ oder keine endliche Zahl löst eine <see cref="ArgumentException"/> aus.</summary>
  public static GridLength Pixel(double einheiten) => new(Pruefe(einheiten, nameof(einheiten)), GridUnitType.Pixel);

  /// <summary>Anteilige Länge; Standard 1. Negativ oder keine endliche Zahl löst eine <see cref="ArgumentException"/> aus.</summary>
  public static GridLength Star(double gewicht = 1) => new(Pruefe(gewicht, nameof(gewicht)), GridUnitType.Star);

  private static double Pruefe(double wert, string name)
  {
    // Rejects NaN and both infinities. Zero is allowed, so Star(0) gets no share and only its
    // lower bound.
    if (!double.IsFinite(wert) || wert < 0)
      throw new ArgumentException($"Der Wert {wert} ist keine gültige Länge (endlich, ≥ 0).", name);
    return wert;
  }
}

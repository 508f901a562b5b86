using Wellavik.UI.Layout;

namespace Wellavik.UI.Layout;

/// <summary>
/// Beschreibt eine Spalte eines <see cref="Grid"/>: ihre Länge, ihre Grenzen und, nach dem Anordnen,
/// wohin sie kam. Ohne Definitionen gibt es genau eine Spalte mit Gewicht 1 – alle Kinder in der ganzen Breite.
/// </summary>
public sealed class ColumnDefinition : DefinitionBase
{
  /// <summary>
  /// Die Länge: fest in Pixeln, automatisch oder ein Anteil am übrigen Platz (Standard: Anteil mit Gewicht
  /// 1).
  /// </summary>
  public GridLength Width
  {
    // Setting an equal length returns early without a new measure. A change on a row already owned
    // by a grid invalidates that grid's measure.
    get => Laenge;
    set => Laenge = value;
  }

  /// <summary>Die Breite, die das Raster für diese Spalte beim letzten Anordnen vergeben hat.</summary>
  public double ActualWidth => Aktuell;

  /// <summary>Der Versatz der Spalte im Raster beim letzten Anordnen (linke Kante).</summary>
  public double Offset => Lage;

  /// <summary>Die Untergrenze der Spaltenbreite; darunter lässt sie sich nicht klemmen.</summary>
  public double MinWidth
  {
    get => Min;
    // Values that are NaN, infinite or below zero throw ArgumentException.
    set => Min = value;
  }

  /// <summary>Die Obergrenze der Spaltenbreite; darüber lässt sie sich nicht klemmen.</summary>
  public double MaxWidth
  {
    get => Max;
    // Positive infinity is allowed. A maximum below the minimum is raised to the minimum when the
    // grid measures.
    set => Max = value;
  }
}
